/*
 * Reads pending pool rows and published log rows from MySQL for the overview dashboard, and never
 * writes. Each list method opens its own connection, runs one parameterized query and maps every
 * record into a PoolRow or LogRow. The pool query reads columns by name through the Str, Int and
 * Combine helpers. The log query reads columns by position, so its SELECT order must match the
 * reader indexes.
 */
using System.Data;
using System.Text;
using MySqlConnector;
using FendeVik.Core.Firm;
using FendeVik.Core.Logging;

namespace FendeVik.Core.Dashboard;

/// <summary>
/// Genel Bakış için salt-okunur sorgular (PLAN §7): bekleyen satırlar ve
/// yayımlanan günlükler. Yazma yapmaz — ana harici etki sınırlı kalır.
/// </summary>
public sealed class DashboardRepository
{
    private string _cs;

    /// <param name="connectionString">Havuz bağlantısı (kabisuser).</param>
    public DashboardRepository(string connectionString) => _cs = connectionString;

    /// <summary>Zamanı gelmiş bekleyen satırlar: giriş önce, blok içinde sıra.</summary>
    public async Task<IReadOnlyList<PoolRow>> ListPendingAsync(
        string branchCode, int limit, CancellationToken ct = default)
    {
        List<PoolRow> rows = [];
        await using MySqlConnection connection = new(_cs);
        await connection.OpenAsync(ct);
        // Only rows of the given branch whose DURUM is the text '0' are returned. They come in
        // ascending SN order and are capped at limit.
        await using MySqlCommand command = new(
            """
            SELECT SN, KONTRATNO, PLAKA, DURUM, ISLEM, KIMLIK, ADISOYADI, ADI, SOYADI, CIKIS_KM, DONUS_KM,
                   CIKIS_TARIH, CIKIS_SAAT, DONUS_TARIH, DONUS_SAAT, DENEME_SAYISI, SON_DENEMEZAMANI, ACIKLAMA
            FROM kabis_havuz
            WHERE SUBE_KODU = @branch AND DURUM = '0'
            ORDER BY SN
            LIMIT @limit
            """, connection);
        command.Parameters.AddWithValue("@branch", branchCode);
        command.Parameters.AddWithValue("@limit", limit);
        await using MySqlDataReader r = await command.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // The full-name column wins. If it is null or blank, the first and last name columns
            // are joined instead. For example, "Ali" with a null last name gives "Ali " and trims
            // to "Ali". Two nulls trim to an empty string, which CustomerName stores as null.
            string? name = Str(r, "ADISOYADI")?.Trim();
            if (string.IsNullOrEmpty(name))
                name = $"{Str(r, "ADI")?.Trim()} {Str(r, "SOYADI")?.Trim()}".Trim();
            // Attempts falls back to 0 when DENEME_SAYISI is null. A null km value stays null.
            rows.Add(new PoolRow
            {
                Sn = r.GetInt32(r.GetOrdinal("SN")),
                ContractNo = Str(r, "KONTRATNO"),
                Plate = Str(r, "PLAKA"),
                Status = Str(r, "DURUM"),
                Operation = Str(r, "ISLEM"),
                Identity = Str(r, "KIMLIK"),
                CustomerName = string.IsNullOrEmpty(name) ? null : name,
                OutKm = Int(r, "CIKIS_KM"),
                ReturnKm = Int(r, "DONUS_KM"),
                OutAt = Combine(r, "CIKIS_TARIH", "CIKIS_SAAT"),
                ReturnAt = Combine(r, "DONUS_TARIH", "DONUS_SAAT"),
                Attempts = Int(r, "DENEME_SAYISI") ?? 0,
                LastAttempt = Str(r, "SON_DENEMEZAMANI"),
                Description = Str(r, "ACIKLAMA")
            });
        }
        return rows;
    }

    /// <summary>
    /// Bir firmaya ait son günlükler: havuzdan geçenler + işlemsiz ama o firmanın
    /// bilgisayarından gelenler; en yeni önce.
    /// </summary>
    /// <param name="computer">Bilgisayar filtresi.</param>
    /// <param name="limit">Üst sınır.</param>
    public async Task<IReadOnlyList<LogRow>> ListLogsAsync(
        string branchCode, string computer, int limit, bool includeDetail,
        IReadOnlyCollection<string>? categories = null, CancellationToken ct = default)
    {
        // Kategori filtresi isteğe bağlı — boşsa tüm kategoriler.
        List<LogRow> rows = [];
        await using MySqlConnection connection = new(_cs);
        await connection.OpenAsync(ct);
        // Only fixed fragments are interpolated into the SQL. One drops AYRINTI rows unless
        // includeDetail is true. The other is an IN list of placeholders @c0…@cN-1, built only
        // when categories is non-empty. A row matches on either branch or computer, so rows from
        // that computer appear whatever their branch code.
        await using MySqlCommand command = new(
            $"""
            SELECT SN, TARIH, SEVIYE, KATEGORI, OLAY, MESAJ, DETAY, HAVUZ_SN, PLAKA, BILGISAYAR
            FROM kabis_log
            WHERE (SUBE_KODU = @branch OR BILGISAYAR = @computer) {(includeDetail ? string.Empty : "AND SEVIYE <> 'AYRINTI'")}
              {(categories is not null && categories.Count > 0
                ? "AND KATEGORI IN (" + string.Join(",",
                    categories.Select((_, i) => $"@c{i}")) + ")"
                : string.Empty)}
            ORDER BY SN DESC
            LIMIT @limit
            """, connection);
        command.Parameters.AddWithValue("@branch", branchCode ?? string.Empty);
        // A blank computer is bound as an empty string.
        command.Parameters.AddWithValue("@computer",
            string.IsNullOrWhiteSpace(computer) ? string.Empty : computer);
        // Kategori adları parametreli eklenir.
        int catIndex = 0;
        // Placeholder names are numbered in the same enumeration order as the IN list built above.
        // Every @cN in the SQL therefore gets exactly one value.
        foreach (string c in categories ?? Array.Empty<string>())
            command.Parameters.AddWithValue($"@c{catIndex++}", c);
        command.Parameters.AddWithValue("@limit", limit);
        await using MySqlDataReader r = await command.ExecuteReaderAsync(ct);
        while (await r.ReadAsync(ct))
        {
            // Indexes 0–9 follow the SELECT column order. Level, Category, Event and Message are
            // read without a null check, so a NULL in those columns makes the read throw.
            rows.Add(new LogRow
            {
                Sn = r.GetInt64(0),
                Time = r.GetDateTime(1),
                Level = r.GetString(2),
                Category = r.GetString(3),
                Event = r.GetString(4),
                Message = r.GetString(5),
                Detail = r.IsDBNull(6) ? null : r.GetString(6),
                PoolSn = r.IsDBNull(7) ? (int?)null : r.GetInt32(7),
                Plate = r.IsDBNull(8) ? null : r.GetString(8),
                Computer = r.IsDBNull(9) ? null : r.GetString(9)
            });
        }
        return rows;
    }

    /// <summary>
    /// Returns null for a null date, for a value the reader cannot convert (such as a zero date) or
    /// for a year before 1950. Otherwise, when the time column holds a TimeSpan, it replaces the
    /// date's time of day: day D with 14:30 gives D at 14:30. A null or non-TimeSpan time keeps the
    /// date as read.
    /// </summary>
    private static DateTime? Combine(MySqlDataReader r, string dateColumn, string timeColumn)
    {
        int d = r.GetOrdinal(dateColumn);
        if (r.IsDBNull(d)) return null;
        DateTime date;
        try { date = r.GetDateTime(d); }
        catch (Exception ex) when (ex is InvalidCastException or MySqlConversionException)
        {
            return null; // sıfır / bozuk tarih gelebilir — alan yok sayılır
        }
        if (date.Year < 1950) return null;
        int t = r.GetOrdinal(timeColumn);
        if (!r.IsDBNull(t) && r.GetValue(t) is TimeSpan ts)
            date = date.Date + ts;
        return date;
    }

    /// <summary>
    /// Values are formatted with the invariant culture, so numbers carry no locale-specific
    /// separators.
    /// </summary>
    private static string? Str(MySqlDataReader r, string name)
    {
        int i = r.GetOrdinal(name);
        return r.IsDBNull(i) ? null : Convert.ToString(r.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Convert.ToInt32 throws on text that is not numeric, so a malformed km or attempt value
    /// aborts the whole listing.
    /// </summary>
    private static int? Int(MySqlDataReader r, string name)
    {
        int i = r.GetOrdinal(name);
        return r.IsDBNull(i) ? null : Convert.ToInt32(r.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
    }
}
