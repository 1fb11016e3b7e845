using System.Data.Common;
using System.Text;
using MySqlConnector;

namespace FendeVik.Core.Logging;

/// <summary>
/// Logları firmanın kendi MySQL sunucusundaki arşiv tablosuna yazar.
/// </summary>
public sealed class MySqlLogSink : ILogSink
{
    /// <summary>Arşiv tablosunun adı.</summary>
    public const string TableName = "kabis_log";

    private const string Columns =
        "TARIH, SEVIYE, KATEGORI, OLAY, MESAJ, DETAY, HAVUZ_SN, KONTRATNO, PLAKA, KIMLIK, SUBE_KODU, "
        + "BILGISAYAR, LISANS_BASLIK, WINDOWS_KULLANICI, UYGULAMA_SURUMU, CALISMA_ID, TAMPONDAN";

    private readonly string _cs;

    public MySqlLogSink(string connectionString) => _cs = connectionString;

    /// <summary>Parçayı tek çok-satırlı parametreli INSERT olarak gönderir.</summary>
    public async Task WriteAsync(IReadOnlyList<LogEntry> entries, CancellationToken ct = default)
    {
        if (entries.Count == 0)
            return;

        await using var connection = new MySqlConnection(_cs);
        await connection.OpenAsync(ct);
        await using var command = connection.CreateCommand();

        // One round trip per batch: row i gets parameters with suffix i, e.g. entry 2 uses @t2
        // through @f2, so 17 parameters per row keep names unique in the single command.
        var sb = new StringBuilder($"INSERT INTO {TableName} ({Columns}) VALUES ");
        for (int i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            if (i > 0) sb.Append(',');
            sb.Append('(');
            // This list must stay in the same order as Columns; a mismatch writes values into the
            // wrong fields without an error.
            sb.Append($"@t{i},@l{i},@c{i},@o{i},@m{i},@d{i},@hs{i},@k{i},@p{i},@ki{i},@s{i},@b{i},@lb{i},@w{i},@v{i},@r{i},@f{i}");
            sb.Append(')');

            command.Parameters.AddWithValue($"@t{i}", e.Time);
            command.Parameters.AddWithValue($"@l{i}", LogEntry.LevelCode(e.Level));
            // Cut lengths are meant to follow the column widths so a long value is shortened
            // instead of failing the whole multi-row insert.
            command.Parameters.AddWithValue($"@c{i}", Cut(e.Category, 30));
            command.Parameters.AddWithValue($"@o{i}", Cut(e.Event, 60));
            command.Parameters.AddWithValue($"@m{i}", e.Message);            // TEXT — kırpma yok
            // Null becomes DBNull because a plain null parameter is not sent as SQL NULL.
            command.Parameters.AddWithValue($"@d{i}", (object?)e.Detail ?? DBNull.Value);
            command.Parameters.AddWithValue($"@hs{i}", (object?)e.PoolSn ?? DBNull.Value);
            command.Parameters.AddWithValue($"@k{i}", Nullable(e.ContractNo, 30));
            command.Parameters.AddWithValue($"@p{i}", Nullable(e.Plate, 20));
            command.Parameters.AddWithValue($"@ki{i}", Nullable(e.IdentityNo, 20));
            command.Parameters.AddWithValue($"@s{i}", Nullable(e.BranchCode, 25));
            command.Parameters.AddWithValue($"@b{i}", Nullable(e.MachineName, 100));
            command.Parameters.AddWithValue($"@lb{i}", Nullable(e.LicenseTitle, 100));
            command.Parameters.AddWithValue($"@w{i}", Nullable(e.WindowsUser, 100));
            command.Parameters.AddWithValue($"@v{i}", Nullable(e.AppVersion, 30));
            command.Parameters.AddWithValue($"@r{i}", Nullable(e.RunId, 32));
            // The flag is stored as 1 or 0 rather than a bool.
            command.Parameters.AddWithValue($"@f{i}", e.FromBuffer ? 1 : 0);
        }

        command.CommandText = sb.ToString();
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>Arşiv veritabanında bu uygulamanın tablosu var mı.</summary>
    public async Task<bool> TableExistsAsync(CancellationToken ct = default)
    {
        await using var connection = new MySqlConnection(_cs);
        await connection.OpenAsync(ct);
        await using var command = new MySqlCommand(
            "SELECT COUNT(*) FROM information_schema.TABLES WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @t",
            connection);
        command.Parameters.AddWithValue("@t", TableName);
        object? result = await command.ExecuteScalarAsync(ct);
        // The count is read as long since MySQL returns COUNT(*) as a 64-bit value.
        return Convert.ToInt64(result) > 0;
    }

    private static string Cut(string value, int max) =>
        value.Length <= max ? value : value[..max];

    /// <summary>
    /// Empty strings are stored as NULL, not as empty text, for the optional columns.
    /// </summary>
    private static object Nullable(string? value, int max) =>
        string.IsNullOrEmpty(value) ? DBNull.Value : Cut(value, max);
}
