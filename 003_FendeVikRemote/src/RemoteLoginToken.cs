using System.Security.Cryptography;
using System.Text;

namespace FendeVik.Remote;

public static class RemoteLoginToken
{
    /// <summary>
    /// 32 byte rastgele = 43 karakter Base64url. Oturum süresince URL'de durur;
    /// sadece özeti veritabanına yazılır, düz hâli hiçbir yerde saklanmaz.
    /// </summary>
    public static string Generate()
        => Base64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Trims before hashing, so a token copied with stray spaces or a newline still matches the
    /// stored hash; Generate never emits whitespace.
    /// </summary>
    public static string Hash(string token)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(token.Trim())));

    /// <summary>
    /// 32 bytes encode to 44 Base64 characters with one '=' pad; dropping it leaves exactly 43.
    /// </summary>
    public static bool LooksValid(string token)
        => token is { Length: 43 } && token.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '_');

    private static string Base64Url(byte[] bytes)
        => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
