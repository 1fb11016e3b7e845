/*
 * Models a notification recipient, turns typed-in values into one canonical form, and stores the
 * list as JSON under a single settings key. Load gives an empty list for a missing or empty
 * setting, and Save deduplicates by value, ignoring case, keeping the first occurrence.
 */
using System.Net.Mail;
using System.Text.Json;
using FendeVik.Core.Settings;

namespace FendeVik.Core.Notifications;

/// <summary>Bir bildirim alıcısı: telefon ya da e-posta, ve hangi olaylardan haberdar edileceği.</summary>
public sealed record NotificationRecipient(string Value, string? Name, bool SessionDropped, bool RetryExhausted)
{
    public bool IsEmail => Value.Contains('@');

    /// <summary>
    /// Kinds other than the two listed are never accepted.
    /// </summary>
    public bool Accepts(NotificationKind kind) => kind switch
    {
        NotificationKind.SessionDropped => SessionDropped,
        NotificationKind.RetryExhausted => RetryExhausted,
        _ => false,
    };

    /// <summary>
    /// Değeri tek biçime getirir: e-posta küçük harfle, telefon uluslararası biçimde
    /// (0532 111 22 33 → +905321112233). Telefon da e-posta da değilse null.
    /// </summary>
    public NotificationRecipient? Normalize()
    {
        var value = (Value ?? string.Empty).Trim();
        var name = string.IsNullOrWhiteSpace(Name) ? null : Name.Trim();
        if (value.Contains('@'))
        {
            // The address must parse back to exactly the trimmed text and have a dotted host, e.g.
            // "a@b" is rejected; accepted addresses are lower-cased.
            return MailAddress.TryCreate(value, out var mail) && mail.Address == value && mail.Host.Contains('.')
                ? this with { Value = value.ToLowerInvariant(), Name = name }
                : null;
        }

        var plus = value.StartsWith('+');
        // Strips spaces, dashes, brackets, dots and plus signs; a '+' anywhere but first fails the
        // next check.
        var digits = new string(value.Where(c => !(c is ' ' or '-' or '(' or ')' or '.' or '+')).ToArray());
        if (digits.Length == 0 || !digits.All(char.IsAsciiDigit) || value.LastIndexOf('+') > 0) return null;
        // E.g. "+49 30 123456" gives +4930123456 (8 to 15 digits after '+'), 5321112233 and
        // 05321112233 and 905321112233 all give +905321112233, and any other shape gives null.
        string? phone = digits switch
        {
            _ when plus => digits.Length is >= 8 and <= 15 ? "+" + digits : null,
            { Length: 10 } when digits[0] == '5' => "+90" + digits,
            { Length: 11 } when digits.StartsWith("05", StringComparison.Ordinal) => "+9" + digits,
            { Length: 12 } when digits.StartsWith("905", StringComparison.Ordinal) => "+" + digits,
            _ => null,
        };
        return phone is null ? null : this with { Value = phone, Name = name };
    }
}

/// <summary>Alıcı listesinin ayarlardaki yeri (<see cref="SettingsKeys.NotifyRecipients"/>).</summary>
public static class NotificationRecipientList
{
    /// <summary>
    /// An empty setting skips deserialising; JSON null also yields an empty list.
    /// </summary>
    public static IReadOnlyList<NotificationRecipient> Load(SettingsStore store) =>
        store.Get(SettingsKeys.NotifyRecipients) is { Length: > 0 } json
            ? JsonSerializer.Deserialize<List<NotificationRecipient>>(json) ?? []
            : [];

    /// <summary>
    /// Cleaned before saving, so values differing only in letter case collapse to the first one.
    /// </summary>
    public static void Save(SettingsStore store, IEnumerable<NotificationRecipient> recipients) =>
        store.Set(SettingsKeys.NotifyRecipients, JsonSerializer.Serialize(Clean(recipients)));

    /// <summary>Her değer için bir satır; ilk geçen kalır.</summary>
    public static IReadOnlyList<NotificationRecipient> Clean(IEnumerable<NotificationRecipient> recipients) =>
        recipients.DistinctBy(r => r.Value, StringComparer.OrdinalIgnoreCase).ToList();
}
