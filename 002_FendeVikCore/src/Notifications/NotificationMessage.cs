namespace FendeVik.Core.Notifications;

/// <param name="Subject">Kısa başlık.</param>
/// <param name="Text">Ana metin.</param>
/// <param name="Link">İsteğe bağlı bağlantı; varsa kısa metnin sonuna eklenir.</param>
public sealed record NotificationMessage(string Subject, string Text, string? Link = null)
{
    /// <summary>Bildirimin türü.</summary>
    public NotificationKind Kind { get; init; }

    /// <summary>Şablondaki yer tutucular için değerler.</summary>
    public IReadOnlyList<string> Parameters { get; init; }

    /// <summary>Bağlantıya ait belirteç.</summary>
    public string? LinkToken { get; init; }

    /// <summary>Metin ve varsa bağlantı, alt alta.</summary>
    public string ShortText => Link is null ? Text : $"{Text}\n{Link}";
}
