namespace FendeVik.Core.Licensing;

/// <summary>
/// Lisans veritabanı erişimi: ag01.FendeVik (PLAN §3).
/// Sorgular salt okuma + istek satırı ekleme dışında veri yazmaz; oluşturma
/// yetkisi yoksa (1142) bkd_create_license yordamına düşülür (PLAN §5.4).
/// </summary>
public interface ILicenseRepository
{
    /// <summary>Etkin, süresi geçmemiş lisansı getirir; yoksa null.</summary>
    Task<ActiveLicense?> FindActiveAsync(string licenseNo, CancellationToken ct = default);

    /// <summary>
    /// E-postaya göre eski uygulamanın son lisans kaydını getirir (eski lisansa
    /// dönüşüm, PLAN §5.3); yoksa null. Firma alanları okunamıyorsa null döner.
    /// </summary>
    Task<CompanyInfo?> GetCompanyAsync(string email, CancellationToken ct = default);

    /// <summary>E-postaya göre firma adı (bkd_create_license ve istek satırı için).</summary>
    Task<string?> FindCompanyNameAsync(string email, CancellationToken ct = default);

    /// <summary>Onay isteği satırı yazar (SENDCOUNT=1, RECORDDATE=şimdi).</summary>
    Task CreateRequestAsync(
        string licenseNo, string computerTitle, string email,
        string confirmationCode, DateTime now, CancellationToken ct = default);

    /// <summary>Aynı lisans/e-posta için en son isteği getirir (kalan süre için).</summary>
    Task<LicenseRequest?> FindLatestRequestAsync(
        string licenseNo, string email, CancellationToken ct = default);

    /// <summary>Lisansı etkinleştirir: STATUS='1', LASTUSEDATE=şimdi (varsa).</summary>
    Task ActivateAsync(int sn, CancellationToken ct = default);
}

/// <summary>Onay kodunu kullanıcıya ileten kanal (e-posta, PLAN §5.3).</summary>
public interface IConfirmationCodeSender
{
    /// <summary>Kodu firma yetkilisine iletir; teslim başarısız olursa hata.</summary>
    Task SendAsync(
        string email, string companyName, string computerTitle,
        string code, CancellationToken ct = default);
}
