namespace FendeVik.Core.Licensing;

/// <summary>
/// Error means the server could not be reached, not that the license is missing. Callers should not
/// send the user to registration on Error.
/// </summary>
public enum LicenseStatus
{
    /// <summary>Bilgisayarda aktif lisans var.</summary>
    Licensed,

    /// <summary>Bilgisayarda henüz lisans yok — register ekranı.</summary>
    NotLicensed,

    /// <summary>Lisans sunucusuna ulaşılamadı.</summary>
    Error,
}

/// <summary>
/// RegistrationKey is filled for every status, so the register screen can show it even after an
/// error. License and Company are set only when Status is Licensed.
/// </summary>
public sealed record LicenseCheckResult(
    LicenseStatus Status,
    string Message,
    string RegistrationKey,
    ActiveLicense? License = null,
    CompanyInfo? Company = null);
