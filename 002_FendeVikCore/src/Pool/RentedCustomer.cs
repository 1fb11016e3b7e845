using System.Linq;
using System.Text.RegularExpressions;

namespace FendeVik.Core.Pool;

/// <summary>
/// KABIS'in kiralanan kişiye döndürdüğü maskeli kimlikle yereldeki kimliğin eşleşmesi.
/// </summary>
public static partial class RentedCustomer
{
    /// <summary>
    /// Maskelenmiş kimlik: 1-5 görünen baş karakteri, en az iki yıldız, 1-5 görünen uç karakteri.
    /// Etrafında başka alfasayısal karakter ya da yıldız olmamalı.
    /// </summary>
    [GeneratedRegex(@"(?<![0-9A-Za-z*])([0-9A-Za-z]{1,5})(\*{2,})([0-9A-Za-z]{1,5})(?![0-9A-Za-z*])")]
    private static partial Regex MaskedIdentityRegex();

    /// <summary>
    /// Returns the first qualifying match. Example: "AB***123" passes (2+3 visible), while "A**12"
    /// (1+2) is skipped and scanning continues.
    /// </summary>
    public static string? FindMaskedIdentity(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        foreach (Match m in MaskedIdentityRegex().Matches(text))
        {
            // Baş ve uçta toplam en az dört görünen karakter gerekir.
            if (m.Groups[1].Length + m.Groups[3].Length >= 4) return m.Value;
        }
        return null;
    }

    /// <summary>
    /// Maskeli kimliğin görünen başı ve ucu yerel kimlikle karşılaştırılır. Görünen kısım
    /// dörtten azsa ya da maskede yıldız yoksa sonuç bilinmez.
    /// </summary>
    public static CustomerMatch Compare(string? maskedIdentity, string? identity)
    {
        if (string.IsNullOrWhiteSpace(maskedIdentity) || string.IsNullOrWhiteSpace(identity))
            return CustomerMatch.Unknown;
        var mask = maskedIdentity.Trim().ToUpperInvariant();
        // The head is everything before the first '*' and the tail everything after the last '*'.
        // Anything between them is ignored. Example: "123*****901" gives "123" and "901".
        var head = new string(mask.TakeWhile(c => c != '*').ToArray());
        var tail = new string(mask.Reverse().TakeWhile(c => c != '*').Reverse().ToArray());
        // When head.Length equals mask.Length, the mask has no '*'.
        if (head.Length + tail.Length < 4 || head.Length == mask.Length) return CustomerMatch.Unknown;
        // The identity is stripped to letters and digits and upper-cased, so case and separators
        // do not affect the result.
        var d = new string(identity.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (d.Length < head.Length + tail.Length) return CustomerMatch.Different;
        // 11 haneli maske (TC kimlik uzunluğu) yalnız 11 haneli kimlikle eşleşebilir.
        if (d.Length != mask.Length && mask.Length == 11 && d.Length != 11)
            return CustomerMatch.Different;
        return d.StartsWith(head, StringComparison.Ordinal) && d.EndsWith(tail, StringComparison.Ordinal)
            ? CustomerMatch.Same
            : CustomerMatch.Different;
    }
}
