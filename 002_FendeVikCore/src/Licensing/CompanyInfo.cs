namespace FendeVik.Core.Licensing;

/// <summary>Remote.Functions GetCompanyInfo dönüşü.</summary>
public sealed record CompanyInfo(
    string Name, string Web, string Phone, string Address, string LogoBase64,
    FirmDatabaseInfo Database);
