/*
 * Typed accessors over SettingsStore, each reading or writing one or more string keys from
 * SettingsKeys and turning them into a Branch, int, bool or FirmDatabaseInfo. Ints go through
 * GetInt/SetInt, booleans through the internal GetBool/SetBool pair that RemoteLoginSettings also
 * uses, and the database password through the DPAPI-backed GetSecret. A missing or unparsable
 * value falls back to 0, false or null instead of throwing, which the settings test checks on a
 * fresh store.
 */
using System.Globalization;
using FendeVik.Core.Firm;
using FendeVik.Core.Licensing;

namespace FendeVik.Core.Settings;

/// <summary>Uygulama tercihleri, <see cref="SettingsStore"/> üzerinde. Kayıtsız değerler 0 / false okunur.</summary>
public static class AppSettings
{
    /// <summary>
    /// A branch exists only when the code key holds a non-empty string; a missing name then reads
    /// as empty, while a name stored without a code still gives null.
    /// </summary>
    public static Branch? GetBranch(SettingsStore store) =>
        store.Get(SettingsKeys.BranchCode) is { Length: > 0 } code
            ? new Branch(code, store.Get(SettingsKeys.BranchName) ?? string.Empty)
            : null;

    public static void SetBranch(SettingsStore store, Branch branch)
    {
        // Each Set rewrites the settings file, so storing a branch writes the file twice, code
        // first.
        store.Set(SettingsKeys.BranchCode, branch.Code);
        store.Set(SettingsKeys.BranchName, branch.Name);
    }

    /// <summary>
    /// A missing or non-numeric value reads as 0, the same as an explicit zero.
    /// </summary>
    public static int GetMaxRetry(SettingsStore store) => store.GetInt(SettingsKeys.MaxRetry) ?? 0;

    public static void SetMaxRetry(SettingsStore store, int value) => store.SetInt(SettingsKeys.MaxRetry, value);

    public static bool GetConfirmBeforeSubmit(SettingsStore store) => GetBool(store, SettingsKeys.ConfirmBeforeSubmit);

    public static void SetConfirmBeforeSubmit(SettingsStore store, bool value) => SetBool(store, SettingsKeys.ConfirmBeforeSubmit, value);

    public static int GetLogRetentionDays(SettingsStore store) => store.GetInt(SettingsKeys.LogRetentionDays) ?? 0;

    public static void SetLogRetentionDays(SettingsStore store, int days) => store.SetInt(SettingsKeys.LogRetentionDays, days);

    public static bool IsSetupCompleted(SettingsStore store) => GetBool(store, SettingsKeys.SetupCompleted);

    public static void MarkSetupCompleted(SettingsStore store) => SetBool(store, SettingsKeys.SetupCompleted, true);

    /// <summary>Lisansla kaydedilen firma veritabanı (<see cref="LicenseSettingsExtensions.SaveLicense"/>); yoksa null.</summary>
    public static FirmDatabaseInfo? GetFirmDatabase(SettingsStore store)
    {
        var host = store.Get(SettingsKeys.FirmDbHost);
        // The host alone decides whether a firm database is configured; a blank or whitespace host
        // means none.
        if (string.IsNullOrWhiteSpace(host)) return null;
        // The port defaults to 3306 when unset or unparsable, the other text fields default to
        // empty, and the password is decrypted by GetSecret.
        return new FirmDatabaseInfo(
            host,
            store.GetInt(SettingsKeys.FirmDbPort) ?? 3306,
            store.Get(SettingsKeys.FirmDbName) ?? string.Empty,
            store.Get(SettingsKeys.FirmDbUser) ?? string.Empty,
            store.GetSecret(SettingsKeys.FirmDbPassword) ?? string.Empty);
    }

    /// <summary>
    /// Only text that bool.TryParse reads as true ("true" in any casing) gives true; a missing or
    /// unreadable value gives false.
    /// </summary>
    internal static bool GetBool(SettingsStore store, string key) =>
        bool.TryParse(store.Get(key), out var value) && value;

    /// <summary>
    /// Written in lowercase, so the file holds "true" or "false".
    /// </summary>
    internal static void SetBool(SettingsStore store, string key, bool value) =>
        store.Set(key, value.ToString(CultureInfo.InvariantCulture).ToLowerInvariant());
}
