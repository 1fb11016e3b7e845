namespace FendeVik.Core.Licensing;

/// <summary>
/// Remote.Functions ValidateLicense(email, licenseNo) dönüşü.
/// </summary>
public sealed record ActiveLicense(string LicenseNo, string Email, string Title);
