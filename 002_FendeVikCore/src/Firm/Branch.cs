namespace FendeVik.Core.Firm;

/// <summary>
/// Bir iş yerini (şube) temsil eder.
/// </summary>
/// <param name="Code">SUBE_KODU — şubenin kodu (örn. "1001").</param>
/// <param name="Name">SUBE — şube adı (örn. "MERKEZ"); boş olabilir.</param>
public sealed record Branch(string Code, string Name)
{
    /// <summary>
    /// Ekranda gösterilen etiket: ad doluysa "ŞUBE ADI (kod)", yoksa yalnız kod.
    /// </summary>
    public string DisplayName
        => string.IsNullOrWhiteSpace(Name) ? Code : $"{Name} ({Code})";
}
