using System.Text.Json;
using FendeVik.Core.Licensing;

namespace FendeVik.Core.Session;

/// <summary>Uzaktan giriş talebinin bilgileri (talep satırına yazılır).</summary>
public sealed record RemoteLoginContext(string LicenseNo, string Firm, string Branch, string Computer, string Portal);

/// <summary>
/// Uzaktan giriş ayarları; <c>remote.local.json</c> dosyasından okunur: sayfa adresi ve
/// bildirimlerin gönderildiği isteğe bağlı SMTP hesabı.
/// </summary>
public sealed class RemoteLoginOptions
{
    public const string LocalFileName = "remote.local.json";

    /// <summary>Uzaktan giriş sayfasının adresi; bağlantı belirteci buna eklenir.</summary>
    public required string PageUrl { get; init; }

    /// <summary>Bildirim e-postalarının hesabı; yoksa e-posta kanalı yoktur.</summary>
    public SmtpOptions? Smtp { get; init; }

    /// <summary>Belirteci taşıyan sayfa bağlantısı.</summary>
    public string LinkFor(string token) =>
        PageUrl + (PageUrl.Contains('?') ? "&" : "?") + "t=" + Uri.EscapeDataString(token);

    public static RemoteLoginOptions Load(string path)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException(
                $"Uzaktan giriş yapılandırması bulunamadı: {path}. remote.example.json dosyasını {LocalFileName} adıyla kopyalayıp doldurun.", path);
        }

        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
        };
        var result = JsonSerializer.Deserialize<RemoteLoginOptions>(File.ReadAllText(path), options)
            ?? throw new InvalidDataException(path + " boş veya geçersiz.");

        if (!Uri.TryCreate(result.PageUrl, UriKind.Absolute, out var page) || page.Scheme is not ("https" or "http"))
            throw new InvalidDataException(path + ": PageUrl mutlak bir http(s) adresi olmalı.");
        if (result.Smtp is { } smtp && (string.IsNullOrWhiteSpace(smtp.Server) || string.IsNullOrWhiteSpace(smtp.SenderEmail)))
            throw new InvalidDataException(path + ": Smtp bölümünde Server ve SenderEmail dolu olmalı.");

        return result;
    }
}
