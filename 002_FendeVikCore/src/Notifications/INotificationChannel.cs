namespace FendeVik.Core.Notifications;

/// <summary>
/// Bildirim kanalı soyutlaması (PLAN §8): bugün e-posta.
/// </summary>
public interface INotificationChannel
{
    /// <summary>Kanal adı (tanılama için).</summary>
    string Name { get; }

    /// <summary>Mesajı iletir.</summary>
    Task<NotificationResult> SendAsync(NotificationMessage message, CancellationToken ct = default);
}

/// <summary>Bildirim olay türü.</summary>
public enum NotificationKind
{
    /// <summary>Oturum düştü ve sessiz yeniden kurma da başarısız.</summary>
    SessionDropped,
    /// <summary>Bir havuz satırının deneme hakkı tükendi.</summary>
    RetryExhausted
}
