/*
 * Reads the embedded JSON resource into a map from country code to name and exposes that map
 * together with a set of its codes. CountryCodes is built in the static initializer, so the
 * resource is read as soon as the type is first used, not on first access to CountryNames.
 */
using System.Text.Json;

namespace FendeVik.Core.Pool;

/// <summary>
/// EGM ülke kodu → ad tablosu. Gömülü <c>egm-kodlar.json</c> kaynağından okunur.
/// </summary>
public static class EgmCodes
{
    private static readonly Lazy<IReadOnlyDictionary<string, string>> Countries = new(Load);

    /// <summary>EGM ülke kodu → ad.</summary>
    public static IReadOnlyDictionary<string, string> CountryNames => Countries.Value;

    /// <summary>Bilinen ülke kodları.</summary>
    public static IReadOnlySet<string> CountryCodes { get; } =
        new HashSet<string>(CountryNames.Keys);

    private static IReadOnlyDictionary<string, string> Load()
    {
        // A missing resource throws here. Because this runs during static initialization, callers
        // see it wrapped in a TypeInitializationException.
        using var stream = typeof(EgmCodes).Assembly.GetManifestResourceStream("egm-kodlar.json")
            ?? throw new InvalidOperationException("egm-kodlar.json gömülü kaynağı bulunamadı.");
        using var doc = JsonDocument.Parse(stream);
        var map = new Dictionary<string, string>();
        foreach (var entry in doc.RootElement.GetProperty("uyruk_ve_ehliyet_ulkesi").EnumerateArray())
        {
            var code = entry.GetProperty("kod").GetString();
            // Null, empty and "0" codes are skipped. TryAdd keeps the first name when a code
            // repeats, and a null name is stored as an empty string.
            if (!string.IsNullOrEmpty(code) && code != "0") map.TryAdd(code, entry.GetProperty("ad").GetString() ?? string.Empty);
        }
        return map;
    }
}
