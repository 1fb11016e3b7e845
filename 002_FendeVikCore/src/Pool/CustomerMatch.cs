namespace FendeVik.Core.Pool;

/// <summary>
/// Havuzdaki müşteri ile KABİS'te bulunan müşterinin Ad Soyad/Unvan
/// karşılaştırma sonucu (PLAN §10).
/// </summary>
public enum CustomerMatch
{
    /// <summary>Aynı kişi.</summary>
    Same,
    /// <summary>Farklı kişi.</summary>
    Different,
    /// <summary>KABİS'te bulunmadı.</summary>
    Unknown
}
