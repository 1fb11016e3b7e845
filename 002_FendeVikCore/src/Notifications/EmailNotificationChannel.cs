/*
 * Sends one plain-text e-mail per matching recipient over a single authenticated SMTP connection
 * and reports how many went out. Recipients are read when SendAsync runs and filtered to e-mail
 * addresses that accept the message's kind; with none, the result is a failure with no error text
 * and zero sent. A recipient the server refuses is noted and the rest are still tried; any other
 * failure except cancellation ends the run and reports the count already sent.
 */
using FendeVik.Core.Licensing;
using MailKit.Net.Smtp;
using MimeKit;

namespace FendeVik.Core.Notifications;

/// <summary>
/// Bildirimleri remote.local.json'daki SMTP hesabından, mesajın türünü kabul eden e-posta alıcılarına gönderir.
/// </summary>
public sealed class EmailNotificationChannel : INotificationChannel
{
    private readonly SmtpOptions _smtp;
    private readonly Func<IReadOnlyList<NotificationRecipient>> _recipients;

    public EmailNotificationChannel(SmtpOptions smtp, Func<IReadOnlyList<NotificationRecipient>> recipients)
    {
        _smtp = smtp;
        _recipients = recipients;
    }

    public string Name => "E-posta";

    public async Task<NotificationResult> SendAsync(NotificationMessage message, CancellationToken ct = default)
    {
        var to = _recipients().Where(r => r.IsEmail && r.Accepts(message.Kind)).ToList();
        if (to.Count == 0)
            return new NotificationResult(Name, false, null, 0);

        var sent = 0;
        string? refused = null;
        try
        {
            using SmtpClient client = new();
            // A custom certificate check is installed only when the options supply one.
            if (_smtp.CertificateValidator() is { } validator)
                client.ServerCertificateValidationCallback = validator;
            await client.ConnectAsync(_smtp.Server, _smtp.Port, _smtp.SocketOptions, ct).ConfigureAwait(false);
            await client.AuthenticateAsync(_smtp.UserName, _smtp.Password, ct).ConfigureAwait(false);
            foreach (var recipient in to)
            {
                var mail = new MimeMessage();
                mail.From.Add(new MailboxAddress(_smtp.SenderName, _smtp.SenderEmail));
                mail.To.Add(new MailboxAddress(recipient.Name ?? string.Empty, recipient.Value));
                mail.Subject = message.Subject;
                mail.Body = new TextPart("plain") { Text = message.ShortText };
                try
                {
                    await client.SendAsync(mail, ct).ConfigureAwait(false);
                    sent++;
                }
                catch (SmtpCommandException ex) when (ex.ErrorCode == SmtpErrorCode.RecipientNotAccepted)
                {
                    var error = recipient.Value + ": " + ex.Message;
                    // Refusals accumulate as "address: reason; address: reason".
                    refused = refused == null ? error : refused + "; " + error;
                }
            }
            await client.DisconnectAsync(quit: true, ct).ConfigureAwait(false);
            // Success means at least one mail went out, e.g. 2 sent and 1 refused still reports
            // success, carrying the refusal text.
            return new NotificationResult(Name, sent > 0, refused, sent);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new NotificationResult(Name, false, ex.Message, sent);
        }
    }
}
