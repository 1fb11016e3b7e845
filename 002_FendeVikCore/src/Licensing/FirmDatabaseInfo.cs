using MySqlConnector;

namespace FendeVik.Core.Licensing;

/// <summary>
/// Lisans'tan gelen firma veritabanı bağlantı bilgisi. Lisanslı istemcinin ayarlarına kaydedilir.
/// </summary>
public sealed record FirmDatabaseInfo(
    string Host,
    int Port,
    string Database,
    string UserName,
    string Password)
{
    /// <summary>
    /// Firma veritabanı için MySQL bağlantı dizesi. Sunucu destekliyorsa SSL/TLS kullanılır.
    /// </summary>
    public string ToConnectionString()
    {
        // Preferred SSL falls back to an unencrypted connection when the server offers no TLS. A
        // 10-second connect timeout keeps an unreachable firm server from stalling startup for
        // long.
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

    /// <summary>
    /// The password is left out so this text can go into logs and messages.
    /// </summary>
    public override string ToString() => $"{UserName}@{Host}:{Port}/{Database}";
}
