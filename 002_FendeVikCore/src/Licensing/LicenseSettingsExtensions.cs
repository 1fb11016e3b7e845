/*
 * Writes a verified license check into SettingsStore as flat keys, including the company database
 * connection fields. Results that are not Licensed, or that carry no license, are rejected with
 * ArgumentException.
 */
using System.Globalization;
using FendeVik.Core.Settings;

namespace FendeVik.Core.Licensing;

public static class LicenseSettingsExtensions
{
    /// <summary>Doğrulanmış lisansı ve firma veritabanı bağlantı bilgisini EXE ayarlarına kaydeder.</summary>
    public static void SaveLicense(this SettingsStore store, LicenseCheckResult result, DateTime now)
    {
        if (result.Status != LicenseStatus.Licensed || result.License is null)
        {
            throw new ArgumentException("Yalnızca doğrulanmış lisans kaydedilebilir.", nameof(result));
        }

        store.Set("Lisans.No", result.License.LicenseNo);
        store.Set("Lisans.Eposta", result.License.Email);
        store.Set("Lisans.Baslik", result.License.Title);
        // The timestamp uses a fixed year-month-day 24-hour pattern with invariant culture, so the
        // stored text does not vary with the system locale.
        store.Set("Lisans.SonKontrol", now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));

        // If Company or its Database is null, the null-conditional chain passes null for each
        // company field.
        store.Set("Firma.Adi", result.Company?.Name);
        var db = result.Company?.Database;
        store.Set("FirmaDb.Host", db?.Host);
        store.SetInt("FirmaDb.Port", db?.Port);
        store.Set("FirmaDb.Veritabani", db?.Database);
        store.Set("FirmaDb.Kullanici", db?.UserName);
        // The password goes through SetSecret instead of the plain Set used for the other fields.
        store.SetSecret("FirmaDb.Sifre", db?.Password);
    }
}
