using FendeVik.Core.Config;

namespace FendeVik.Core.Licensing;

/// <summary>Lisans sonuç durumu (PLAN §5.2).</summary>
public enum LicenseStatus
{
    /// <summary>Lisans geçerli — ana uygulamaya geçilebilir.</summary>
    Licensed,
    /// <summary>Lisans yok/onay bekliyor/süresi dolmuş — sihirbaz gerekir.</summary>
    NotLicensed,
    /// <summary>Veritabanına bağlanılamadı.</summary>
    Error
}
