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
}
