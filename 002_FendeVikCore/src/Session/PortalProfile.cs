namespace FendeVik.Core.Session;

/// <summary>Raporlanan portal: adı, başlangıç adresi ve önünde erişim ağ geçidi olup olmadığı.</summary>
public sealed record PortalProfile(string DisplayName, Uri StartUri, bool HasAccessGateway)
{
    /// <summary>Emniyet KABİS portalı; <see cref="AccessGateway"/> ağ geçidinin arkasında.</summary>
    public static PortalProfile Kabis { get; } =
        new("KABİS (Emniyet)", new Uri("https://arackiralama.egm.gov.tr/"), HasAccessGateway: true);

    /// <summary>Adres portalın sunucusunda mı (yalnız mutlak adresler).</summary>
    public bool IsPortalUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        string.Equals(uri.Host, StartUri.Host, StringComparison.OrdinalIgnoreCase);

    /// <summary>Sorgu ve parça olmadan adres; portalın csrt belirteci günlüğe düşmez.</summary>
    public static string SafeUrl(string? url)
    {
        if (string.IsNullOrEmpty(url)) return string.Empty;
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri)) return uri.GetLeftPart(UriPartial.Path);
        var cut = url.IndexOfAny(['?', '#']);
        return cut < 0 ? url : url[..cut];
    }
}
