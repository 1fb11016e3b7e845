using MySqlConnector;

namespace FendeVik.Core.Logging;

/// <summary>
/// Firma MySQL arşivindeki ESKİ logları parça parça siler — bir DELETE tek seferde
/// milyonlarca satır silip tablo kilidini saatlerce tutarsa program donar.
/// </summary>
public sealed class MySqlLogCleaner : ILogCleaner
{
    // Parça sayısı değil KOMUT başına satır sayısı: her koşu en çok bu kadar silinir,
    // aradaki küçük bekleme arşiv sunucusuna nefes aldırır.
    private const int BatchSize = 5000;

    /// <summary>
    /// MySQL accepts LIMIT on a single-table DELETE, so each command removes at most BatchSize rows
    /// and releases its locks before the next one runs.
    /// </summary>
    private const string Sql = """
                               DELETE FROM kabis_log
                               WHERE LISANS_BASLIK = @title AND TARIH < @cutoff
                               LIMIT @batch
                               """;

    private readonly string _cs;

    public MySqlLogCleaner(string connectionString) => _cs = connectionString;

    /// <summary>Bu lisanstan, cutoff'tan eski tüm satırları parça parça siler; silinen satır sayısını döner.</summary>
    public async Task<long> DeleteOlderThanAsync(
        string licenseTitle, DateTime cutoff, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(licenseTitle))
            return 0;

        long total = 0;
        await using var connection = new MySqlConnection(_cs);
        await connection.OpenAsync(ct);

        while (true)
        {
            int affected;
            await using (var command = new MySqlCommand(Sql, connection))
            {
                // Trimmed here so a padded title still matches the stored LISANS_BASLIK; the blank
                // check above already returned 0 without opening a connection.
                command.Parameters.AddWithValue("@title", licenseTitle.Trim());
                command.Parameters.AddWithValue("@cutoff", cutoff);
                command.Parameters.AddWithValue("@batch", BatchSize);
                affected = await command.ExecuteNonQueryAsync(ct);
            }

            total += affected;
            // A short batch means no older rows were left for this title; a batch of exactly 5000
            // forces one more round that deletes zero and stops.
            if (affected < BatchSize) break;                 // son parça silindi

            // Cancellation during this pause throws, and rows already deleted stay deleted, since
            // each batch is its own command.
            await Task.Delay(TimeSpan.FromMilliseconds(200), ct);   // sunucuya nefes payı
        }

        return total;
    }
}
