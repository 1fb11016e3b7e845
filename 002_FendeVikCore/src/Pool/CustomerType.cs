namespace FendeVik.Core.Pool;

/// <summary>Müşteri tipi (PLAN §10).</summary>
public enum CustomerType
{
    /// <summary>Türkiye Vatandaşı.</summary>
    TurkishCitizen = 1,
    /// <summary>Yabancı.</summary>
    Foreigner = 2,
    /// <summary>Vatandaş (Yabancı Ehliyetli).</summary>
    CitizenWithForeignLicense = 3
}
