namespace FendeVik.Core.Licensing;

/// <summary>E-posta gönderimi yapılandırılmamışken kullanılan gönderici — her çağrıda hata verir.</summary>
public sealed class NotConfiguredCodeSender : IConfirmationCodeSender
{
    private readonly string _reason;

    public NotConfiguredCodeSender(string reason = "E-posta gönderimi yapılandırılmadı.") => _reason = reason;

    /// <summary>
    /// Throws synchronously at the call rather than returning a faulted task, so a caller sees the
    /// exception even before awaiting.
    /// </summary>
    public Task SendAsync(
        string email, string companyName, string computerTitle, string code, CancellationToken ct = default) =>
        throw new NotSupportedException(_reason);
}
