/*
 * Holds every setting in one string dictionary, loaded from the JSON file when constructed and
 * rewritten in full on each Set. Get and Set share a lock over the dictionary and the file write.
 * GetInt, SetInt and the secret methods all go through Get and Set, so passing null to a setter
 * removes the key. Secrets are encrypted with DPAPI for the current Windows user and saved as
 * Base64.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FendeVik.Core.Settings;

/// <summary>
/// Küçük ayarlar: <see cref="SettingsKeys"/> anahtarları altında metin değerler, tek JSON dosyasında.
/// Gizli değerler (şifre) Windows kullanıcısına bağlı DPAPI ile korunarak saklanır.
/// </summary>
public sealed class SettingsStore
{
    private readonly string _path;
    private readonly object _gate = new();
    private readonly Dictionary<string, string> _values;

    public SettingsStore(string path)
    {
        _path = path;
        // A missing file, or one holding JSON null, gives an empty dictionary; a malformed file
        // throws from the constructor.
        _values = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
            : new();
    }

    public string? Get(string key)
    {
        lock (_gate)
            return _values.TryGetValue(key, out var value) ? value : null;
    }

    /// <summary>Değeri yazar ve dosyayı kaydeder; null anahtarı siler.</summary>
    public void Set(string key, string? value)
    {
        lock (_gate)
        {
            if (value is null) _values.Remove(key);
            else _values[key] = value;
            // The parent folder is created on every save, so a path under a folder that does not
            // exist yet works, as the settings test's nested path needs.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_values, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>
    /// Parsing uses the invariant culture and accepts surrounding whitespace and a sign; a missing
    /// key makes TryParse fail and gives null.
    /// </summary>
    public int? GetInt(string key) =>
        int.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null;

    public void SetInt(string key, int? value) =>
        Set(key, value?.ToString(CultureInfo.InvariantCulture));

    public string? GetSecret(string key)
    {
        var stored = Get(key);
        if (stored is null) return null;
        // Windows-only API; the caller runs on Windows.
#pragma warning disable CA1416
        var plain = ProtectedData.Unprotect(Convert.FromBase64String(stored), null, DataProtectionScope.CurrentUser);
#pragma warning restore CA1416
        return Encoding.UTF8.GetString(plain);
    }

    public void SetSecret(string key, string? value)
    {
        if (value is null)
        {
            Set(key, null);
            return;
        }
#pragma warning disable CA1416
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
#pragma warning restore CA1416
        // The encrypted bytes become Base64 because the store holds only strings.
        Set(key, Convert.ToBase64String(protectedBytes));
    }
}
