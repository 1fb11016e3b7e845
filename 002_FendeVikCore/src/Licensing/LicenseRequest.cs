namespace FendeVik.Core.Licensing;

/// <summary>Remote.Functions GetNewLicenseRequest dönüşü.</summary>
public sealed record LicenseRequest(int Sn, string ConfirmationCode);
