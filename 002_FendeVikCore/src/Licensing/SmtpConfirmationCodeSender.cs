/*
 * Delivers a license confirmation code as an HTML and plain-text email through MailKit. SendAsync
 * gets the message from BuildMessage, which touches no network, then uses a new SmtpClient for
 * each call. It attaches the certificate callback from SmtpOptions when one is returned, connects
 * with the configured socket options, authenticates, sends and disconnects. The options object is
 * the only state the class keeps.
 */
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace FendeVik.Core.Licensing;

/// <summary>
/// <see cref="IConfirmationCodeSender"/>'in MailKit ile SMTP üzerinden gönderen gerçeklemesi.
/// </summary>
public sealed class SmtpConfirmationCodeSender : IConfirmationCodeSender
{
    private readonly SmtpOptions _options;

    public SmtpConfirmationCodeSender(SmtpOptions options)
    {
        _options = options;
    }

    public async Task SendAsync(string email, string companyName, string computerTitle, string code, CancellationToken ct = default)
    {
        MimeMessage message = BuildMessage(_options, email, companyName, computerTitle, code);

        using SmtpClient client = new();
        // A null callback leaves MailKit's default certificate validation in place.
        System.Net.Security.RemoteCertificateValidationCallback? certValidator = _options.CertificateValidator();
        if (certValidator is not null)
        {
            client.ServerCertificateValidationCallback = certValidator;
        }
        // These steps must run in this order; if one throws, the later ones, including
        // DisconnectAsync, are skipped and the using declaration disposes the client.
        await client.ConnectAsync(_options.Server, _options.Port, _options.SocketOptions, ct).ConfigureAwait(false);
        await client.AuthenticateAsync(_options.UserName, _options.Password, ct).ConfigureAwait(false);
        await client.SendAsync(message, ct).ConfigureAwait(false);
        // quit: true sends the SMTP QUIT command before closing the connection.
        await client.DisconnectAsync(quit: true, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Gönderilecek onay kodu e-postasını ağa bağlanmadan oluşturur.
    /// </summary>
    public static MimeMessage BuildMessage(SmtpOptions options, string email, string companyName, string computerTitle, string code)
    {
        MimeMessage message = new();
        message.From.Add(new MailboxAddress(options.SenderName, options.SenderEmail));
        // A blank company name falls back to a fixed display name for the recipient.
        message.To.Add(new MailboxAddress(string.IsNullOrWhiteSpace(companyName) ? "Yetkili" : companyName, email));
        // The subject carries the code unescaped, since it is not HTML.
        message.Subject = $"RentPro360 KABİS Asistanı - Lisans Onay Kodunuz: {code}";

        // Kod ve bilgisayar adı HTML'e gömülmeden önce kodlanır.
        string escapedCode = System.Net.WebUtility.HtmlEncode(code);
        string escapedTitle = System.Net.WebUtility.HtmlEncode(computerTitle);

        // Replace swaps every occurrence of each placeholder in the HTML, while TextBody takes the
        // raw values; e.g. a computer title "PC<1>" appears as "PC&lt;1&gt;" in the HTML source
        // and unchanged in the text part.
        BodyBuilder body = new()
        {
            HtmlBody = HtmlTemplate
                .Replace("{dogrulama_kodu}", escapedCode, StringComparison.Ordinal)
                .Replace("{bilgisayar}", escapedTitle, StringComparison.Ordinal),
            TextBody =
                $"RentPro360 KABİS Asistanı lisans talebiniz için doğrulama kodunuz: {code}\n" +
                $"Talep eden bilgisayar: {computerTitle}\n\n" +
                "Bu talebi siz yapmadıysanız kodu kimseyle paylaşmayınız.\n\n" +
                "Kestane Bilişim\nwww.kestanebilisim.example\n+90 850 555 00 00"
        };
        // With both HtmlBody and TextBody set, ToMessageBody produces a multipart/alternative body
        // holding both parts.
        message.Body = body.ToMessageBody();
        return message;
    }

    /// <summary>
    /// This is a raw string literal without a $ prefix, so the braced placeholders {dogrulama_kodu}
    /// and {bilgisayar} are plain text that BuildMessage replaces by ordinal match.
    /// </summary>
    private const string HtmlTemplate =
        """
        <!DOCTYPE html>
        <html lang="tr">
        <head>
        <meta charset="UTF-8">
        <title>Doğrulama Kodu</title>
        </head>
        <body style="font-family: Arial, sans-serif; background-color: #f6f6f6; padding: 20px; margin: 0;">
        <div style="max-width: 600px; margin: auto; background-color: #ffffff; border-radius: 8px; box-shadow: 0 0 10px rgba(0,0,0,0.05); overflow: hidden;">

        <div style="background-color: #004b8d; color: white; padding: 20px; text-align: center; font-size: 20px; font-weight: bold;">
        Doğrulama Kodunuz
        </div>

        <div style="padding: 30px; font-size: 16px; color: #333;">
          RentPro360 KABİS Asistanı lisans talebiniz için oluşturulan doğrulama kodunuz aşağıda yer almaktadır.
          Bu kodu ilgili alana girerek işleminizi tamamlayabilirsiniz.

          <div style="margin: 30px 0; padding: 15px; text-align: center; font-size: 28px; letter-spacing: 4px; font-weight: bold; background-color: #f0f4f8; border: 1px dashed #004b8d; color: #004b8d;">
            {dogrulama_kodu}
          </div>

          <div style="font-size: 14px; color: #555; margin-bottom: 20px;">
            Talep eden bilgisayar: <strong>{bilgisayar}</strong><br>
            Bu talebi siz yapmadıysanız kodu kimseyle paylaşmayınız.
          </div>

        Herhangi bir sorun yaşarsanız bizimle iletişime geçebilirsiniz.<br><br>
        Saygılarımızla,<br>
        <strong>Kestane Bilişim</strong>
        </div>

        <div style="background-color: #f9f9f9; padding: 20px; text-align: center; font-size: 12px; color: #777;">
          <strong>Kestane Bilişim</strong><br>
          <a href="https://www.kestanebilisim.example" style="color: #007acc; text-decoration: none;">www.kestanebilisim.example</a><br>
          <a href="mailto:destek@kestanebilisim.example" style="color: #007acc; text-decoration: none;">destek@kestanebilisim.example</a><br>
          +90 850 555 00 00<br><br>
          <span style="font-size: 11px; color: #aaa;">Bu sistem Kestane Bilişim tarafından hazırlanmıştır.</span>
        </div>
        </div>
        </body>
        </html>
        """;
}
