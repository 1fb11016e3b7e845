using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using MailKit.Security;

namespace FendeVik.Core.Licensing;

/// <summary>
/// Lisans onay kodu e-postası için SMTP hesabı ayarları; <c>smtp.local.json</c> dosyasından okunur.
/// </summary>
public sealed class SmtpOptions
{
    public const string LocalFileName = "smtp.local.json";

    public required string Server { get; init; }
    public int Port { get; init; } = 587;
    public required string UserName { get; init; }
    public required string Password { get; init; }
    public required string SenderEmail { get; init; }
    public string SenderName { get; init; } = "Kestane Bilişim";

    /// <summary>
    /// <c>true</c> (varsayılan) = sunucu destekliyorsa STARTTLS (<c>SecureSocketOptions.StartTlsWhenAvailable</c>).
    /// <c>false</c> = şifrelemesiz bağlantı (<c>SecureSocketOptions.None</c>).
    /// </summary>
    public bool UseSsl { get; init; } = true;

    /// <summary><c>true</c> ise sunucu sertifikası hiç denetlenmez; yalnızca test sunucuları içindir.</summary>
    public bool AllowInvalidCertificate { get; init; }

    /// <summary>
    /// With StartTlsWhenAvailable the session stays unencrypted when the server does not offer
    /// STARTTLS.
    /// </summary>
    public SecureSocketOptions SocketOptions => UseSsl ? SecureSocketOptions.StartTlsWhenAvailable : SecureSocketOptions.None;

    /// <summary>
    /// Doluysa, sertifikada yalnızca ad uyuşmazlığı hatası varken sertifikanın bu adla eşleşmesi yeterli sayılır.
    /// </summary>
    public string? CertificateHostName { get; init; }

    /// <summary>
    /// <see cref="AllowInvalidCertificate"/> ile <see cref="CertificateHostName"/>'den türetilen sertifika doğrulama
    /// geri çağırımı; özel bir doğrulama gerekmiyorsa <c>null</c>.
    /// </summary>
    public RemoteCertificateValidationCallback? CertificateValidator()
    {
        // This option overrides CertificateHostName.
        if (AllowInvalidCertificate)
        {
            return (_, _, _, _) => true;
        }

        if (!string.IsNullOrWhiteSpace(CertificateHostName))
        {
            string host = CertificateHostName.Trim();
            // Flags are compared with ==, so only a lone name mismatch is forgiven. For example,
            // RemoteCertificateNameMismatch together with RemoteCertificateChainErrors is
            // rejected.
            return (_, certificate, _, errors) =>
                errors == SslPolicyErrors.None
                || (errors == SslPolicyErrors.RemoteCertificateNameMismatch
                    && certificate is not null
                    && X509CertificateLoader.LoadCertificate(certificate.GetRawCertData()).MatchesHostname(host, allowWildcards: true));
        }

        return null;
    }

    /// <summary>SMTP ayarlarını verilen JSON dosyasından okur ve doğrular.</summary>
    public static SmtpOptions Load(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"SMTP yapılandırması bulunamadı: {path}. smtp.example.json dosyasını {LocalFileName} adıyla kopyalayıp doldurun.", path);
        }

        string json = File.ReadAllText(path);
        // Property names match case-insensitively, and comments are allowed in the file.
        JsonSerializerOptions options = new()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip
        };

        // A JSON literal null deserializes to null and is rejected here.
        SmtpOptions config = JsonSerializer.Deserialize<SmtpOptions>(json, options)
            ?? throw new InvalidDataException($"{path} boş veya geçersiz.");
        // Password is not checked and may be empty.
        if (string.IsNullOrWhiteSpace(config.Server) || string.IsNullOrWhiteSpace(config.UserName) || string.IsNullOrWhiteSpace(config.SenderEmail))
        {
            throw new InvalidDataException($"{path}: Server, UserName ve SenderEmail dolu olmalı.");
        }
        // An omitted Port keeps the default 587, which passes this range check.
        if (config.Port is <= 0 or > 65535)
        {
            throw new InvalidDataException($"{path}: Port 1-65535 arasında olmalı.");
        }
        return config;
    }

    public override string ToString() => $"{UserName}@{Server}:{Port}";
}
