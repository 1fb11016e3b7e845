namespace FendeVik.Core.Logging;

/// <summary>
/// Günlük düzeyi: ayrıntı / bilgi / uyarı / hata.
/// Dashboard günlük bölümü ayrıntı satırlarını yalnız ayrıntı modunda gösterir (PLAN §7.3.2).
/// </summary>
public enum LogLevel
{
    /// <summary>Ayrıntı (ayrıntı modunda görünür).</summary>
    Ayrinti = 0,
    /// <summary>Bilgi.</summary>
    Bilgi = 1,
    /// <summary>Uyarı.</summary>
    Uyari = 2,
    /// <summary>Hata.</summary>
    Hata = 3
}
