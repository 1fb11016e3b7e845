/*
 * Hands out one queued `kabis_havuz` row at a time for a branch. The row stays locked inside an
 * open ReadCommitted transaction, wrapped in a lease that owns its connection. The caller writes
 * an outcome through the lease, which commits, or disposes it, which rolls back so the row can be
 * claimed again. A separate method reads two country tables into a map from phone prefix to
 * country code.
 */
using System.Globalization;
using MySqlConnector;
using static FendeVik.Core.Pool.EgmCodes;

namespace FendeVik.Core.Pool;

/// <summary>
/// MySQL bağlantılı kuyruk. <c>SELECT ... FOR UPDATE SKIP LOCKED</c> ile satır kilidi:
/// teslim almayı bekleyen bir <b>Lease</b> açık tutulduğu için bu okuyucuyu arayan başka örnek
/// aynı kaydı alamaz. Kilit dış hizmetin (KABİS) çalıştığı <b>boyunca</b> sürer.
/// </summary>
public sealed class MySqlPoolRepository : IPoolRepository
{
    /// <summary>
    /// Each claim and each map load opens its own connection from this string, so leases never
    /// share a connection.
    /// </summary>
    private readonly string _connectionString;

    public MySqlPoolRepository(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// <c>SON_DENEMEZAMANI</c> sütununa yazılan zamanın biçimi.
    /// </summary>
    public const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

    // Deneme sayısına göre artan bekleme: 1, 2, 5, sonra 15 dakika. Deneme 0 olan ya da
    // tarihi boş veya okunamayan satırlar beklemez.
    private const string ClaimSql = """
        SELECT SN, KONTRATNO, PLAKA, DURUM, ISLEM, KIMLIK, CIKIS_KM, DONUS_KM, ADISOYADI, ADI, SOYADI, UYRUK,
               DOGUM_YERI, DOGUM_YILI, ULKE_KODU, EHLIYET_NO, EHLIYET_ULKE_KODU, SUBE_KODU, DENEME_SAYISI, SON_DENEMEZAMANI
        FROM kabis_havuz
        WHERE DURUM = '0' AND ISLEM IN ('0', '1') AND SUBE_KODU = @branch {0}
          AND (IFNULL(DENEME_SAYISI, 0) = 0
               OR STR_TO_DATE(SON_DENEMEZAMANI, '%Y-%m-%d %H:%i:%s') IS NULL
               OR STR_TO_DATE(SON_DENEMEZAMANI, '%Y-%m-%d %H:%i:%s')
                  + INTERVAL (CASE IFNULL(DENEME_SAYISI, 0) WHEN 1 THEN 1 WHEN 2 THEN 2 WHEN 3 THEN 5 ELSE 15 END) MINUTE <= @now)
        ORDER BY SN
        LIMIT 1
        FOR UPDATE SKIP LOCKED
        """;

    /// <summary>
    /// Returns null when no row passes the filters, and otherwise a lease whose row lock lasts
    /// until the lease commits or is disposed. Row numbers in skip are left out, and rows locked by
    /// other callers are passed over by SKIP LOCKED.
    /// </summary>
    public async Task<IPoolLease?> ClaimNextAsync(
        string branchCode, DateTime now, IReadOnlyCollection<int> skip, CancellationToken ct = default)
    {
        // This is not a using declaration because on success the Lease takes ownership of the
        // connection and disposes it later.
        var connection = new MySqlConnection(_connectionString);
        MySqlTransaction? transaction = null;
        try
        {
            await connection.OpenAsync(ct);
            // ReadCommitted: tüketici gap lock almaz; REPEATABLE READ ile SKIP LOCKED birlikte
            // kilit beklemesine (Hata 1205) yol açıyordu.
            transaction = await connection.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted, ct);
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // For skip {7, 9} this gives "AND SN NOT IN (@s0,@s1)", which goes into the {0} slot.
            // The numbers themselves are bound as parameters further down. An empty skip adds
            // nothing.
            var skipSql = skip.Count > 0
                ? "AND SN NOT IN (" + string.Join(",", skip.Select((_, i) => $"@s{i}")) + ")"
                : string.Empty;
            command.CommandText =
                string.Format(System.Globalization.CultureInfo.InvariantCulture, ClaimSql, skipSql);
            command.Parameters.AddWithValue("@branch", branchCode);
            command.Parameters.AddWithValue("@now", now);
            if (skip.Count > 0)
            {
                // The counter mirrors the index used to build the placeholders above; both walk
                // skip in the same order, so each @sN gets the matching value.
                var i = 0;
                foreach (var sn in skip) command.Parameters.AddWithValue($"@s{i++}", sn);
            }

            PoolRecord? record = null;
            // The reader is closed before the lease is returned, because the UPDATE on this same
            // connection cannot run while a reader is still open.
            await using (var reader = await command.ExecuteReaderAsync(ct))
            {
                if (await reader.ReadAsync(ct)) record = Read(reader);
            }

            // With no row there is nothing to lock, so the transaction and connection are released
            // here and the caller gets null.
            if (record is null)
            {
                await transaction.RollbackAsync(ct);
                await transaction.DisposeAsync();
                await connection.DisposeAsync();
                return null;
            }

            // Row lock, transaction and connection now belong to the lease.
            return new Lease(connection, transaction, record);
        }
        catch
        {
            // On any failure, including cancellation, the resources are released and the exception
            // is passed on unchanged.
            if (transaction is not null) await transaction.DisposeAsync();
            await connection.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Telefon ülke öneki → KABİS ülke kodu eşlemesi; <c>ulke_kodlari</c> ve <c>ulke_tablo</c>
    /// tablolarından sırayla okunur. Önekteki <c>+</c> ayıklanır, <c>TryAdd</c> ilk eşlemeyi tutar,
    /// yalnız bilinen KABİS ülke kodları alınır. <c>"90"</c> yoksa <c>"1"</c> olarak eklenir.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>> LoadPhoneToEgmCountryAsync(CancellationToken ct = default)
    {
        var result = new Dictionary<string, string>();
        var connection = new MySqlConnection(_connectionString);
        try
        {
            await connection.OpenAsync(ct);
            // The order of the sources matters: TryAdd keeps the first value, so ulke_kodlari wins
            // when both tables give the same prefix.
            string[] sources =
            {
                "SELECT REPLACE(ULKE_GSM_KODU, '+', ''), KABIS_ULKE_KODU FROM ulke_kodlari ORDER BY SN",
                "SELECT CAST(ALANKODU AS CHAR), KABIS_ULKEKODU FROM ulke_tablo ORDER BY SN",
            };
            foreach (var sql in sources)
            {
                try
                {
                    await using var command = new MySqlCommand(sql, connection);
                    await using var reader = await command.ExecuteReaderAsync(ct);
                    while (await reader.ReadAsync(ct))
                    {
                        // Rows with a null or blank prefix or country are skipped.
                        var prefix = reader.IsDBNull(0) ? null : reader.GetString(0).Trim();
                        var country = reader.IsDBNull(1) ? null : reader.GetString(1).Trim();
                        if (!string.IsNullOrEmpty(prefix) && !string.IsNullOrEmpty(country)
                            && CountryCodes.Contains(country))
                        {
                            result.TryAdd(prefix, country);
                        }
                    }
                }
                catch (MySqlException ex)
                    when (ex.ErrorCode is MySqlErrorCode.BadFieldError or MySqlErrorCode.NoSuchTable)
                {
                    // Tablo ya da sütun yoksa sonraki kaynağa geçilir.
                }
            }
            // Added only when neither table supplied "90".
            result.TryAdd("90", "1");
            return result;
        }
        finally
        {
            await connection.DisposeAsync();
        }
    }

    /// <summary>
    /// Columns are read by name, so the order of the SELECT list does not matter. Values of any
    /// column type become invariant-culture strings or ints, and a null attempt count becomes 0.
    /// </summary>
    private static PoolRecord Read(MySqlDataReader r)
    {
        return new()
        {
            Sn = r.GetInt32(r.GetOrdinal("SN")),
            ContractNo = Str("KONTRATNO"),
            Plate = Str("PLAKA"),
            Status = Str("DURUM")?.Trim(),
            Operation = Str("ISLEM")?.Trim(),
            Identity = Str("KIMLIK")?.Trim(),
            OutKm = Int("CIKIS_KM"),
            ReturnKm = Int("DONUS_KM"),
            FullName = Str("ADISOYADI"),
            FirstName = Str("ADI"),
            LastName = Str("SOYADI"),
            Nationality = Str("UYRUK"),
            BirthPlace = Str("DOGUM_YERI"),
            BirthYear = Str("DOGUM_YILI"),
            CountryCode = Str("ULKE_KODU"),
            LicenseNo = Str("EHLIYET_NO"),
            LicenseCountryCode = Str("EHLIYET_ULKE_KODU"),
            BranchCode = Str("SUBE_KODU"),
            Attempts = Int("DENEME_SAYISI") ?? 0,
            LastAttempt = Str("SON_DENEMEZAMANI"),
        };

        string? Str(string name) => r.IsDBNull(r.GetOrdinal(name))
            ? null
            : Convert.ToString(r.GetValue(r.GetOrdinal(name)), CultureInfo.InvariantCulture);

        int? Int(string name) => r.IsDBNull(r.GetOrdinal(name))
            ? null
            : Convert.ToInt32(r.GetValue(r.GetOrdinal(name)), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Alınan satırın kilidini tutar. Sonuç yazılınca işlem onaylanır; yazılmadan kapatılırsa
    /// geri alınır ve satır kuyruğa döner.
    /// </summary>
    private sealed class Lease : IPoolLease, IAsyncDisposable
    {
        private readonly MySqlConnection _connection;
        private readonly MySqlTransaction _transaction;
        /// <summary>
        /// Becomes true only after a commit succeeds. If the UPDATE or the commit throws, it stays
        /// false and DisposeAsync rolls back.
        /// </summary>
        private bool _done;

        public Lease(MySqlConnection connection, MySqlTransaction transaction, PoolRecord record)
        {
            _connection = connection;
            _transaction = transaction;
            Record = record;
        }

        public PoolRecord Record { get; }

        /// <summary>
        /// A rental or return outcome changes DURUM away from '0', so the claim query no longer
        /// selects the row. The attempt count is left as it is.
        /// </summary>
        public Task CompleteRentalAsync(string message, DateTime now) =>
            UpdateAsync("DURUM = '1', ISLEM = '1'", message, now, incrementAttempts: false);

        public Task CompleteReturnAsync(string message, DateTime now) =>
            UpdateAsync("DURUM = '2', ISLEM = '2'", message, now, incrementAttempts: false);

        /// <summary>
        /// With hold, DURUM becomes '1', which takes the row out of the queue. Without hold, the
        /// row stays queued and its attempt count goes up, which drives the backoff. For example,
        /// after a third failure the count is 3, so the row can be claimed again 5 minutes after
        /// SON_DENEMEZAMANI.
        /// </summary>
        public Task FailAsync(string message, DateTime now, bool hold) =>
            UpdateAsync(hold ? "DURUM = '1'" : null, message, now, incrementAttempts: true);

        private async Task UpdateAsync(string? setStatus, string message, DateTime now, bool incrementAttempts)
        {
            // The status clause, when given, is placed first; the message and time are always
            // written.
            var sets = new List<string> { "ACIKLAMA = @msg", "SON_DENEMEZAMANI = @time" };
            if (setStatus is not null) sets.Insert(0, setStatus);
            if (incrementAttempts) sets.Add("DENEME_SAYISI = IFNULL(DENEME_SAYISI, 0) + 1");

            await using var command = _connection.CreateCommand();
            command.Transaction = _transaction;
            command.CommandText = "UPDATE kabis_havuz SET " + string.Join(", ", sets) + " WHERE SN = @sn";
            // The stored message is cut to its first 500 characters.
            command.Parameters.AddWithValue("@msg", message.Length > 500 ? message.Substring(0, 500) : message);
            // TimeFormat matches the '%Y-%m-%d %H:%i:%s' pattern in the claim query. A time
            // written in any other layout would parse as NULL there, and the row would skip its
            // wait.
            command.Parameters.AddWithValue("@time", now.ToString(TimeFormat, CultureInfo.InvariantCulture));
            command.Parameters.AddWithValue("@sn", Record.Sn);
            await command.ExecuteNonQueryAsync();
            // The commit makes the outcome permanent and releases the row lock.
            await _transaction.CommitAsync();
            _done = true;
        }

        /// <summary>
        /// If no outcome was committed, the transaction is rolled back so the row returns to the
        /// queue unchanged. Disposal then continues even if the rollback fails.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (!_done)
            {
                try
                {
                    await _transaction.RollbackAsync();
                }
                catch
                {
                    // Geri alma başarısız olsa da bağlantı kapatılır.
                }
            }
            await _transaction.DisposeAsync();
            await _connection.DisposeAsync();
        }
    }
}
