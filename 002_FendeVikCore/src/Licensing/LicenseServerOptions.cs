/*
 * Loads the license server's MySQL connection settings from a JSON file, checks them, and builds a
 * connection string from them. Load reads and validates the file and returns the options.
 * ToConnectionString turns the stored fields into a MySqlConnector string that prefers TLS, times
 * out after 10 seconds and uses utf8mb4.
 */
using System.Text.Json;
using MySqlConnector;

namespace FendeVik.Core.Licensing;

/// <summary>
/// Lisans sunucusu veritabanı bağlantı bilgisi. JSON yapılandırma dosyasından okunur.
/// </summary>
public sealed class LicenseServerOptions
{
    /// <summary>Lisans sunucusu host adı/IP'si.</summary>
    public required string Host { get; init; }

    /// <summary>MySQL portu (varsayılan 3306).</summary>
    public int Port { get; init; } = 3306;

    /// <summary>Lisans veritabanı adı.</summary>
    public required string Database { get; init; }

    /// <summary>MySQL kullanıcı adı.</summary>
    public required string UserName { get; init; }

    /// <summary>MySQL şifresi.</summary>
    public required string Password { get; init; }

    /// <summary>
    /// MySQL bağlantı dizesi. Sunucu destekliyorsa SSL/TLS kullanılır.
    /// </summary>
    public string ToConnectionString()
    {
        // When the options come from Load, Port is already limited to 1–65535, so casting it to
        // uint keeps its value.
        return new MySqlConnectionStringBuilder
        {
            Server = Host,
            Port = (uint)Port,
            Database = Database,
            UserID = UserName,
            Password = Password,
            SslMode = MySqlSslMode.Preferred,
            ConnectionTimeout = 10,
            CharacterSet = "utf8mb4",
        }.ConnectionString;
    }

    /// <summary>Yapılandırma dosyasını okuyup lisans sunucusu bağlantı bilgisini üretir.</summary>
    public static LicenseServerOptions Load(string path)
    {
        // A missing file is reported with a message that tells the user to create LocalFileName by
        // copying the example file.
        if (!File.Exists(path))
        {
            throw new FileNotFoundException(
                $"Lisans sunucusu yapılandırması bulunamadı: {path}. " +
                $"licenseserver.example.json dosyasını {LocalFileName} adıyla kopyalayıp doldurun.", path);
        }

        var json = File.ReadAllText(path);
        // Property names match in any letter case, so "host" and "Host" both bind. JSON comments
        // are skipped instead of causing a parse error.
        var options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
        };
        // A file whose JSON is the literal null deserializes to null, and that is turned into
        // InvalidDataException here.
        var result = JsonSerializer.Deserialize<LicenseServerOptions>(json, options)
            ?? throw new InvalidDataException(path + " boş veya geçersiz.");

        // The required modifier only makes the properties present. This check also rejects blank
        // values. Password is not checked, so an empty password passes.
        if (string.IsNullOrWhiteSpace(result.Host)
            || string.IsNullOrWhiteSpace(result.Database)
            || string.IsNullOrWhiteSpace(result.UserName))
        {
            throw new InvalidDataException(path + ": Host, Database ve UserName dolu olmalı.");
        }

        // If the JSON has no Port, the default of 3306 applies and passes. A Port of 0, a negative
        // value or 70000 is rejected.
        if (result.Port is <= 0 or > 65535)
            throw new InvalidDataException(path + ": Port 1-65535 arasında olmalı.");

        return result;
    }

    public override string ToString() => $"{UserName}@{Host}:{Port}/{Database}";

    public const string LocalFileName = "licenseserver.local.json";
}
