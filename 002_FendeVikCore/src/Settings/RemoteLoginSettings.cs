/*
 * Stores a RemoteLoginPolicy as five separate keys. When reading, each missing key falls back to
 * the matching field of RemoteLoginPolicy.Default, so a fresh store returns exactly Default.
 */
using System.Globalization;
using FendeVik.Core.Session;

namespace FendeVik.Core.Settings;

/// <summary>Uzaktan giriş kuralının ayarlardaki yeri (UzakGiris.*). Kayıtsız değer <see cref="RemoteLoginPolicy.Default"/>'tan gelir.</summary>
public static class RemoteLoginSettings
{
    public static RemoteLoginPolicy GetRemoteLoginPolicy(SettingsStore store)
    {
        var d = RemoteLoginPolicy.Default;
        var daily = store.Get(SettingsKeys.RemoteDailyAt);
        // There are three cases. An absent key gives Default's time, and "HH:mm" text gives that
        // time, so "07:05" gives 07:05. Any other text, including the empty string saved for no
        // time, gives null.
        TimeOnly? dailyAt = daily is null ? d.DailyAt
            : TimeOnly.TryParseExact(daily, "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) ? at : null;
        // The ints fall back per key through ??; LastUnlimited uses the default only when its key
        // is absent, so a present but unparsable value reads as false.
        return new RemoteLoginPolicy(
            store.GetInt(SettingsKeys.RemoteNotifyAfterMinutes) ?? d.NotifyAfterMinutes,
            store.GetInt(SettingsKeys.RemoteLifetimeMinutes) ?? d.LifetimeMinutes,
            store.GetInt(SettingsKeys.RemoteSends) ?? d.Sends,
            store.Get(SettingsKeys.RemoteLastUnlimited) is null ? d.LastUnlimited : AppSettings.GetBool(store, SettingsKeys.RemoteLastUnlimited),
            dailyAt);
    }

    public static void SetRemoteLoginPolicy(SettingsStore store, RemoteLoginPolicy policy)
    {
        store.SetInt(SettingsKeys.RemoteNotifyAfterMinutes, policy.NotifyAfterMinutes);
        store.SetInt(SettingsKeys.RemoteLifetimeMinutes, policy.LifetimeMinutes);
        store.SetInt(SettingsKeys.RemoteSends, policy.Sends);
        AppSettings.SetBool(store, SettingsKeys.RemoteLastUnlimited, policy.LastUnlimited);
        // A null DailyAt is saved as an empty string rather than removed, so reading it back gives
        // null instead of Default's time.
        store.Set(SettingsKeys.RemoteDailyAt, policy.DailyAt?.ToString("HH:mm", CultureInfo.InvariantCulture) ?? string.Empty);
    }
}
