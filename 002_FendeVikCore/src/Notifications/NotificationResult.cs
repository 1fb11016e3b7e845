namespace FendeVik.Core.Notifications;

/// <summary>
/// Bir kanalın gönderim sonucu. Başarısız ve <paramref name="Error"/> boşsa kanalın alıcısı yoktu.
/// </summary>
/// <param name="Sent">Mesajın gittiği alıcı sayısı.</param>
public sealed record NotificationResult(string Channel, bool Success, string? Error, int Sent);
