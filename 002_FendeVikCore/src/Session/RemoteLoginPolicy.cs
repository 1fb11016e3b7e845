/*
 * Holds the rules for resending remote login links after a session drops: it parses the daily
 * resend time, checks the numeric settings against fixed bounds, and builds the operator-facing
 * description. Link numbers start at 1. IsUnlimited decides, for each number, whether LifetimeFor
 * and LifetimeText give the fixed thirty-day span or LifetimeMinutes. Construction does not call
 * Validate, so an out-of-range record exists until Validate is called.
 */
using System.Globalization;
using System.Text;

namespace FendeVik.Core.Session;

/// <summary>
/// Oturum düştüğünde gönderilen uzaktan giriş bağlantılarının kuralları:
/// ilk gecikme, bağlantı süresi, gönderim sayısı ve günlük yeniden gönderim saati.
/// </summary>
public sealed record RemoteLoginPolicy(int NotifyAfterMinutes, int LifetimeMinutes, int Sends, bool LastUnlimited, TimeOnly? DailyAt = null)
{
    /// <summary>
    /// These bounds are used both by the checks in Validate and by its error messages.
    /// </summary>
    public const int MaxNotifyAfterMinutes = 240;
    public const int MinLifetimeMinutes = 3;
    public const int MaxLifetimeMinutes = 120;
    public const int MaxSends = 20;

    /// <summary>
    /// The default sends the first link immediately, gives each link 10 minutes, sends three,
    /// leaves the third unlimited and resends daily at 09:00.
    /// </summary>
    public static readonly RemoteLoginPolicy Default = new(0, 10, 3, true, new TimeOnly(9, 0));
    public static readonly TimeSpan DailySkipWindow = TimeSpan.FromHours(1);
    public static readonly TimeSpan UnlimitedLifetime = TimeSpan.FromDays(30);
    public static readonly TimeSpan RetryAfterFailure = TimeSpan.FromMinutes(5);

    /// <summary>Bu sıradaki bağlantı süresiz mi (son bağlantı ve sonrası).</summary>
    public bool IsUnlimited(int number) => LastUnlimited && number >= Sends;

    /// <summary>Bu sıradaki bağlantının geçerlilik süresi.</summary>
    public TimeSpan LifetimeFor(int number) =>
        IsUnlimited(number) ? UnlimitedLifetime : TimeSpan.FromMinutes(LifetimeMinutes);

    /// <summary>Bu sıradaki bağlantının süresinin okunur hâli.</summary>
    public string LifetimeText(int number) =>
        IsUnlimited(number)
            ? "süresiz (KABİS'e giriş yapılana kadar)"
            : LifetimeMinutes.ToString(CultureInfo.InvariantCulture) + " dakika";

    /// <summary>
    /// Günlük gönderim saatini okur: boş metin saat yok demektir; "9" gibi tek saat
    /// ya da "9:30" / "09.30" biçimleri kabul edilir.
    /// </summary>
    public static bool TryParseDailyAt(string? text, out TimeOnly? at)
    {
        at = null;
        var trimmed = text?.Trim() ?? string.Empty;
        // Empty or whitespace input succeeds with at set to null, which means no daily time.
        if (trimmed.Length == 0) return true;

        // NumberStyles.None rejects signs and spaces, so "9" gives 09:00, while "24" or "-1" falls
        // through to the time formats and fails there.
        if (int.TryParse(trimmed, NumberStyles.None, CultureInfo.InvariantCulture, out var hour) && hour is >= 0 and <= 23)
        {
            at = new TimeOnly(hour, 0);
            return true;
        }

        // Dots become colons, so "09.30" and "9:30" both give 09:30. Seconds are not accepted.
        if (TimeOnly.TryParseExact(trimmed.Replace('.', ':'), new[] { "H:mm", "HH:mm" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
        {
            at = parsed;
            return true;
        }
        return false;
    }

    /// <summary>Ayarlar geçerliyse null, değilse hata metni.</summary>
    public string? Validate()
    {
        // Rules are checked in order and only the first failing message is returned. DailyAt is
        // never checked.
        if (NotifyAfterMinutes is < 0 or > MaxNotifyAfterMinutes)
            return $"İlk bağlantı gecikmesi 0 ile {MaxNotifyAfterMinutes} dakika arasında olmalı.";
        if (LifetimeMinutes is < MinLifetimeMinutes or > MaxLifetimeMinutes)
            return $"Bağlantı süresi {MinLifetimeMinutes} ile {MaxLifetimeMinutes} dakika arasında olmalı.";
        if (Sends is < 1 or > MaxSends)
            return $"Gönderim sayısı 1 ile {MaxSends} arasında olmalı.";
        return null;
    }

    /// <summary>Kuralın operatöre gösterilen açıklaması.</summary>
    public string Describe()
    {
        var sb = new StringBuilder(NotifyAfterMinutes == 0 ? "Oturum düşünce hemen" : $"Oturum düştükten {NotifyAfterMinutes} dk sonra");
        sb.Append(": ");

        // At most four links are listed. With Sends 6, the loop prints 1, 2 and 3, then puts "…"
        // before the fourth slot, which shows 6: "1 → 2 → 3 → … → 6".
        var shown = Math.Min(Sends, 4);
        for (var i = 1; i <= shown; i++)
        {
            if (i > 1) sb.Append(" → ");
            var number = i == shown ? Sends : i;
            if (i == shown && Sends > shown) sb.Append("… → ");
            sb.Append(CultureInfo.InvariantCulture, $"{number}. bağlantı ({(IsUnlimited(number) ? "süresiz" : $"{LifetimeMinutes} dk")})");
        }

        // The total adds the initial delay to every link's lifetime; for example, 5 minutes plus 3
        // sends of 10 minutes gives 35.
        sb.Append(LastUnlimited
            ? ". Son bağlantı KABİS'e giriş yapılana kadar geçerlidir."
            : $". Son bağlantının da süresi dolarsa toplam yaklaşık {Sends * LifetimeMinutes + NotifyAfterMinutes} dk sonra bildirim durur (elle yeniden gönderilebilir).");
        sb.Append(" Uygulama her açıldığında (giriş yoksa) yeni bağlantı gider");
        sb.Append(DailyAt is { } at
            ? "; giriş yapılmadıysa her gün saat " + at.ToString("HH:mm", CultureInfo.InvariantCulture) + "'da baştan gönderilir."
            : ".");
        return sb.ToString();
    }
}
