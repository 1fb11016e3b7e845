/*
 * Builds the notification messages the channels send. Each factory sets a subject and a Turkish
 * body through the constructor, then uses an object initializer to set Kind and a Parameters list
 * that repeats the values placed in the text. SessionDropped also passes the link that
 * RemoteLoginOptions.LinkFor builds from the token, and keeps the raw token in LinkToken.
 * RetryExhausted takes the plate, contract and operation from the held pool record, along with the
 * attempt count and the portal's reply. Test words the trigger event by kind.
 */
using System.Globalization;
using FendeVik.Core.Pool;
using FendeVik.Core.Session;

namespace FendeVik.Core.Notifications;

/// <summary>Bildirim metinleri.</summary>
public static class NotificationTemplates
{
    /// <summary>Oturum kapandı: belirteçli uzaktan giriş bağlantısı.</summary>
    public static NotificationMessage SessionDropped(
        RemoteLoginContext context, RemoteLoginOptions options, string token, string lifetimeText) =>
        new($"KABİS oturumu kapalı — {context.Firm} / {context.Branch}",
            $"{context.Firm} firmasının {context.Branch} şubesindeki {context.Computer} bilgisayarında KABİS oturumu kapalı. " +
            $"Bağlantıyı açıp KABİS kullanıcı adı, şifre ve doğrulama kodunu girerek uzaktan giriş yapabilirsiniz. " +
            $"Bağlantı süresi: {lifetimeText}.",
            options.LinkFor(token))
        {
            Kind = NotificationKind.SessionDropped,
            LinkToken = token,
            Parameters = [context.Firm, context.Branch, context.Computer, lifetimeText],
        };

    /// <summary>Bir havuz kaydı azami denemede gönderilemedi ve bekletmeye alındı.</summary>
    public static NotificationMessage RetryExhausted(PoolHold hold, string firm, string branch)
    {
        // The count is formatted with the invariant culture so the body and Parameters carry the
        // same digits on any machine culture; an attempt count of 4 becomes "4", which the email
        // test looks for as "4 denemede".
        var attempts = hold.Attempts.ToString(CultureInfo.InvariantCulture);
        // Only the body lowercases the operation name, and it uses Turkish casing rules, so "I"
        // becomes "ı" and "İ" becomes "i"; the subject keeps the name's original casing.
        return new($"KABİS {hold.Record.OperationName} bildirilemedi — {hold.Record.Plate}",
            $"{firm} / {branch}: {hold.Record.Plate} plakalı aracın {hold.Record.OperationName.ToLower(new CultureInfo("tr-TR"))} bildirimi " +
            $"(kontrat {hold.Record.ContractNo}) {attempts} denemede KABİS'e gönderilemedi ve bekletmeye alındı; elle müdahale gerekli. " +
            $"KABİS'in cevabı: {hold.Message}")
        {
            Kind = NotificationKind.RetryExhausted,
            Parameters = [firm, branch, hold.Record.Plate, hold.Record.ContractNo, attempts, hold.Message],
        };
    }

    /// <summary>Kurulum ekranındaki deneme bildirimi.</summary>
    public static NotificationMessage Test(NotificationKind kind, string firm, string branch)
    {
        // Any kind other than SessionDropped gets the held-record wording, so RetryExhausted falls
        // into the second branch.
        var what = kind == NotificationKind.SessionDropped ? "KABİS oturumu kapandığında" : "bir kayıt KABİS'e gönderilemeyip bekletmeye alındığında";
        // Only a subject and a body are passed here; unlike SessionDropped, no link is given.
        return new($"Deneme bildirimi — {firm} / {branch}",
            $"Bu bir deneme bildirimidir. {firm} / {branch} için {what} bu adrese bildirim gönderilecek.")
        {
            Kind = kind,
            Parameters = [firm, branch],
        };
    }
}
