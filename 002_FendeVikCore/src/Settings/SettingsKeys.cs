/*
 * Gives each small setting a fixed string key, so every place that reads or writes a setting uses
 * the same text. Each value is a dotted name whose first part marks its group, such as licence,
 * firm database, branch, notifications, remote login or logs.
 */
namespace FendeVik.Core.Settings;

/// <summary>
/// Küçük ayarların sabit anahtarları.
/// </summary>
public static class SettingsKeys
{
    // --- Lisans ---
    public const string LicenseNo = "Lisans.No";
    public const string LicenseEmail = "Lisans.Eposta";
    public const string LicenseTitle = "Lisans.Baslik";
    public const string LicenseCheckedAt = "Lisans.SonKontrol";

    // --- Firma / firma veritabanı ---
    public const string CompanyName = "Firma.Adi";
    /// <summary>
    /// The five firm database keys share the "FirmaDb." prefix, separate from the single "Firma."
    /// company name key above.
    /// </summary>
    public const string FirmDbHost = "FirmaDb.Host";
    public const string FirmDbPort = "FirmaDb.Port";
    public const string FirmDbName = "FirmaDb.Veritabani";
    public const string FirmDbUser = "FirmaDb.Kullanici";
    public const string FirmDbPassword = "FirmaDb.Sifre";

    // --- Şube ---
    public const string BranchCode = "Sube.Kodu";
    public const string BranchName = "Sube.Adi";

    // --- Genel çalışma tercihleri ---
    public const string ConfirmBeforeSubmit = "Islem.OnayIste";
    public const string MaxRetry = "Islem.AzamiDeneme";

    // --- Bildirim alıcıları ---
    public const string NotifyRecipients = "Bildirim.Alicilar";
    /// <summary>
    /// The e-mail and phone keys sit beside the recipients key under the same "Bildirim." prefix.
    /// </summary>
    public const string NotifyEmails = "Bildirim.Eposta";
    public const string NotifyPhones = "Bildirim.Telefon";

    // --- Uzaktan giriş politikası ---
    public const string RemoteNotifyAfterMinutes = "UzakGiris.GecikmeDk";
    /// <summary>
    /// As their names say, this key and the notify-after key hold minutes.
    /// </summary>
    public const string RemoteLifetimeMinutes = "UzakGiris.SureDk";
    public const string RemoteSends = "UzakGiris.GonderimSayisi";
    public const string RemoteLastUnlimited = "UzakGiris.SonSuresiz";
    public const string RemoteDailyAt = "UzakGiris.GunlukSaat";

    // --- Uygulama içi günlük dosyaları ---
    public const string LogRetentionDays = "Log.SaklamaGun";

    // --- Kurulum ---
    public const string SetupCompleted = "Kurulum.Tamamlandi";
}
