namespace FendeVik.Core.Pool;

/// <summary>
/// Normalizes a Pool country code to an EGM <c>&lt;select&gt;</c> code: a known EGM
/// code is kept, a phone dial code is mapped, anything else gives <c>null</c> —
/// never a guess, never a throw.
/// </summary>
public sealed class CountryCodeMap(
    IReadOnlySet<string> egmCodes,
    IReadOnlyDictionary<string, string> phoneToEgm)
{
    public string? Normalize(string? code)
    {
        // A leading plus is dropped, so "+90" and "90" look up the same dial code.
        var c = (code ?? string.Empty).Trim().TrimStart('+');
        // "0" is treated as no code rather than as a lookup key.
        if (c.Length == 0 || c == "0") return null;
        // Known EGM codes win over dial codes, so a string present in both sets is kept as an EGM
        // code unchanged.
        if (egmCodes.Contains(c)) return c;
        return phoneToEgm.TryGetValue(c, out var egm) ? egm : null;
    }

    /// <summary>Turkey only.</summary>
    public static CountryCodeMap Minimal { get; } = new(
        new HashSet<string> { "1" },
        new Dictionary<string, string> { ["90"] = "1" });
}
