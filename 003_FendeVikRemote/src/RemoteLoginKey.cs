using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FendeVik.Remote;

/// <summary>
/// Kullanıcı adı ve şifrenin geçici anahtarı. Açık anahtar tarayıcıda paylaşılır;
/// şifrenin açık hâli ofisin dışına hiç çıkmaz. Anahtar sabit değil, her oturumda
/// yeniden üretilir: eski kodlar şifreyi çözemez.
/// </summary>
public sealed class RemoteLoginKey : IDisposable
{
    private readonly RSA _rsa = RSA.Create(2048);

    public string PublicKey => Convert.ToBase64String(_rsa.ExportSubjectPublicKeyInfo());

    /// <summary>RSA-OAEP (SHA-256) içindeki en fazla çözülebilen düz veri.</summary>
    public const int MaxPlainBytes = 190;

    /// <summary>RSA-2048 çıktısının base64 uzunluğu; şifrenin uzunluğunu da açığa vurmaz.</summary>
    public const int CipherBase64Length = 344;

    /// <summary>
    /// The byte array holding the decrypted text is zeroed after decoding, but the returned string
    /// stays in memory until collected.
    /// </summary>
    public string Decrypt(string cipherBase64)
    {
        // Throws CryptographicException when the ciphertext was made for another session's key, so
        // old tickets cannot be replayed.
        var plain = _rsa.Decrypt(Convert.FromBase64String(cipherBase64), RSAEncryptionPadding.OaepSHA256);
        try { return Encoding.UTF8.GetString(plain); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>Tek şifreli kimlik; kullanıcı adı ve şifre JSON içinde gider.</summary>
    public RemoteCredentials DecryptCredentials(string cipherBase64)
    {
        // Credentials travel as one JSON object with "u" and "p"; a missing property throws
        // KeyNotFoundException.
        using var json = JsonDocument.Parse(Decrypt(cipherBase64));
        // Only the username is trimmed; spaces in the password are kept as typed.
        var u = json.RootElement.GetProperty("u").GetString()?.Trim();
        var p = json.RootElement.GetProperty("p").GetString();
        if (string.IsNullOrEmpty(u) || string.IsNullOrEmpty(p))
            throw new InvalidDataException("Kullanıcı adı veya şifre boş.");
        return new RemoteCredentials(u, p);
    }

    public string DecryptCode(string cipherBase64)
    {
        using var json = JsonDocument.Parse(Decrypt(cipherBase64));
        var kod = json.RootElement.GetProperty("c").GetString() ?? string.Empty;
        // Drops spaces, dashes and other separators before the length check, so "123 456" becomes
        // six characters.
        kod = new string(kod.Where(char.IsLetterOrDigit).ToArray());
        if (kod.Length is < 4 or > 12)
            throw new InvalidDataException("Doğrulama kodu 4-12 karakter olmalı.");
        return kod;
    }

    /// <summary>
    /// Uses OAEP SHA-256, matching Decrypt; a plaintext over MaxPlainBytes (256 - 2*32 - 2 = 190)
    /// throws.
    /// </summary>
    public static string Encrypt(string publicKeyBase64, string plain)
    {
        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeyBase64), out _);
        return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(plain), RSAEncryptionPadding.OaepSHA256));
    }

    /// <summary>Tarayıcıdan gelen değer RSA-2048 şifreli mi; düz metne dönüşmeden önce bakılır.</summary>
    public static bool LooksLikeCipher(string? value)
    {
        // 256 bytes of RSA-2048 output become 344 Base64 characters including one '=' pad, so the
        // length check comes first and is cheap.
        if (value is not { Length: CipherBase64Length }) return false;
        Span<byte> bytes = stackalloc byte[256];
        // Also rejects strings that decode to a different byte count.
        return Convert.TryFromBase64String(value, bytes, out var written) && written == 256;
    }

    public void Dispose() => _rsa.Dispose();
}
