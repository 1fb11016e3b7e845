/*
 * Keeps remote login requests in one MySQL table and moves them through their states, with one set
 * of calls for the computer (create, poll, take cipher text, set status) and one for the panel,
 * keyed by token hash (find, submit, cancel). Each public method opens its own connection through
 * OpenAsync and disposes it before returning, so no connection or transaction is shared between
 * calls. A request starts with CreateAsync, which returns its SN. The panel then submits cipher
 * text, the computer sees it through GetAsync, claims it with TakeCipherAsync and reports progress
 * with SetStatusAsync. Status-changing updates carry DURUM in their WHERE clause, so a call made
 * in the wrong state changes nothing.
 */
using System.Data;
using System.Globalization;
using MySqlConnector;

namespace FendeVik.Remote;

/// <summary>
/// Uzak ekip talepleri için <c>kabis_uzak_giris</c> deposu.
///
/// Kimlik ve kod bilgileri satırda yalnızca şifreli metin olarak tutulur ve bilgisayar
/// tarafından alındığı anda silinir. Durum geçişleri koşullu <c>UPDATE</c> sorgularıyla
/// yapılır: beklenen durum tutmazsa yazma 0 etkilenen satırla sonuçlanır ve hiç satır
/// değişmez.
///
/// Zaman hesapları veritabanının <c>UTC_TIMESTAMP()</c> değeri üzerinden yapılır.
/// </summary>
public sealed class MySqlRemoteLoginRepository : IRemoteLoginStore
{
    /// <summary>
    /// Kept as given; every call builds a fresh MySqlConnection from it instead of holding one
    /// open.
    /// </summary>
    private readonly string m_ConnectionString;

    /// <summary>
    /// Concatenated into every SQL text, including the const strings below, so the table name is
    /// set only here.
    /// </summary>
    public const string TableName = "kabis_uzak_giris";

    /// <summary>Bir talep için kabul edilen en fazla gönderim denemesi.</summary>
    public const int MaxSubmits = 10;

    /// <summary>Son sinyalden bu yana geçen süre makinenin çevrimdışı sayılması için.</summary>
    public const int OnlineSeconds = 90;

    /// <summary>Çevrimiçi sayılan eşiğin SQL karşılığı.</summary>
    private const string OnlineCondition =
        "SON_SINYAL >= UTC_TIMESTAMP() - INTERVAL 90 SECOND";

    /// <summary>«Açık» sayılan, yeni bir talep oluşturmadan önce bitirilmesi gereken durumlar.</summary>
    private const string OpenStatuses =
        "'BEKLIYOR','KIMLIK_GELDI','ISLENIYOR','KOD_BEKLENIYOR','KOD_GELDI'";

    /// <summary>
    /// Nothing is validated here, so a bad connection string only surfaces when the first call
    /// reaches OpenAsync.
    /// </summary>
    public MySqlRemoteLoginRepository(string connectionString)
    {
        m_ConnectionString = connectionString;
    }

    #region Bilgisayar tarafı

    /// <summary>
    /// Aynı lisans/bilgisayar için açık talep varsa iptal edip yeni talebi oluşturur.
    /// Dönen değer eklenen satırın SN değeridir.
    /// </summary>
    public async Task<long> CreateAsync(NewRemoteLogin request, CancellationToken ct = default)
    {
        await using var connection = await OpenAsync(ct);
        // The cancel and the insert commit together; if either throws, the transaction is disposed
        // without a commit and neither change lands.
        await using var transaction = await connection.BeginTransactionAsync(ct);

        // The <=> operator is null-safe equality, so a request with no computer name still cancels
        // older open rows whose BILGISAYAR is NULL, which plain = would never match.
        const string cancelSql =
            "UPDATE " + TableName + "\n" +
            "SET DURUM = 'IPTAL', KIMLIK_SIFRELI = NULL, KOD_SIFRELI = NULL,\n" +
            "    MESAJ = 'Yeni bir bağlantı gönderildi; bu bağlantı geçersiz.', GUNCELLEME = UTC_TIMESTAMP()\n" +
            "WHERE LISANS_NO = @lisans AND BILGISAYAR <=> @bilgisayar AND DURUM IN (" + OpenStatuses + ")";

        const string insertSql =
            "INSERT INTO " + TableName + "\n" +
            "    (TOKEN_OZET, LISANS_NO, FIRMA, SUBE, BILGISAYAR, PORTAL, DURUM, ACIK_ANAHTAR,\n" +
            "     OLUSTURMA, SON_GECERLILIK, GUNCELLEME, SON_SINYAL)\n" +
            "VALUES\n" +
            "    (@ozet, @lisans, @firma, @sube, @bilgisayar, @portal, 'BEKLIYOR', @anahtar,\n" +
            "     UTC_TIMESTAMP(), UTC_TIMESTAMP() + INTERVAL @saniye SECOND, UTC_TIMESTAMP(), UTC_TIMESTAMP())";

        await using (var cancel = new MySqlCommand(cancelSql, connection, transaction))
        {
            cancel.Parameters.AddWithValue("@lisans", request.LicenseNo);
            // Cut to the same 100 characters as the insert below, so the match compares against
            // the value that was actually stored.
            cancel.Parameters.AddWithValue("@bilgisayar", Truncate(request.Computer, 100));
            await cancel.ExecuteNonQueryAsync(ct);
        }

        long sn;
        await using (var insert = new MySqlCommand(insertSql, connection, transaction))
        {
            insert.Parameters.AddWithValue("@ozet", request.TokenHash);
            insert.Parameters.AddWithValue("@lisans", request.LicenseNo);
            insert.Parameters.AddWithValue("@firma", Truncate(request.Firm, 200));
            insert.Parameters.AddWithValue("@sube", Truncate(request.Branch, 200));
            insert.Parameters.AddWithValue("@bilgisayar", Truncate(request.Computer, 100));
            insert.Parameters.AddWithValue("@portal", Truncate(request.Portal, 30));
            insert.Parameters.AddWithValue("@anahtar", request.PublicKey);
            // The cast drops fractional seconds, so a Lifetime of 90.9 s gives 90, and the expiry
            // is counted from the database clock.
            insert.Parameters.AddWithValue("@saniye", (int)request.Lifetime.TotalSeconds);
            await insert.ExecuteNonQueryAsync(ct);
            // Read before the commit; it is the generated key of the row just inserted and becomes
            // the SN that the computer polls with.
            sn = insert.LastInsertedId;
        }

        await transaction.CommitAsync(ct);
        return sn;
    }

    /// <summary>
    /// Açık talebin son sinyal zamanını yeniler ve talebin durumunu, şifreli metinlerini,
    /// mesajını ve süresinin geçip geçmediğini döndürür.
    /// </summary>
    public async Task<RemoteLoginRecord?> GetAsync(long sn, CancellationToken ct = default)
    {
        // The heartbeat moves only while the request is open, so polling a closed request leaves
        // SON_SINYAL unchanged and the panel shows the computer as offline once the window passes.
        const string signalSql =
            "UPDATE " + TableName + " SET SON_SINYAL = UTC_TIMESTAMP() WHERE SN = @sn AND DURUM IN (" + OpenStatuses + ")";

        // The expiry test runs in SQL as a 1/0 value, so it uses the database clock; the row is
        // returned whatever its status.
        const string sql =
            "SELECT SN, DURUM, KIMLIK_SIFRELI, KOD_SIFRELI, MESAJ, (SON_GECERLILIK < UTC_TIMESTAMP()) AS SURESI_GECTI\n" +
            "FROM " + TableName + " WHERE SN = @sn";

        await using var connection = await OpenAsync(ct);

        await using (var signal = new MySqlCommand(signalSql, connection))
        {
            signal.Parameters.AddWithValue("@sn", sn);
            await signal.ExecuteNonQueryAsync(ct);
        }

        await using var command = new MySqlCommand(sql, connection);
        command.Parameters.AddWithValue("@sn", sn);
        await using var reader = await command.ExecuteReaderAsync(ct);
        // Null means no row has this SN.
        if (!await reader.ReadAsync(ct))
            return null;

        return new RemoteLoginRecord(
            reader.GetInt64("SN"),
            reader.GetString("DURUM"),
            NullableString(reader, "KIMLIK_SIFRELI"),
            NullableString(reader, "KOD_SIFRELI"),
            NullableString(reader, "MESAJ"),
            Convert.ToInt64(reader["SURESI_GECTI"], CultureInfo.InvariantCulture) == 1);
    }

    /// <summary>
    /// Beklenen durumdaki (KIMLIK_GELDI / KOD_GELDI) şifreli metni alır, sütunu temizler
    /// ve talebi ISLENIYOR durumuna geçirir. Geçiş yapılamazsa null döner.
    /// </summary>
    public async Task<string?> TakeCipherAsync(long sn, string expectedStatus, CancellationToken ct = default)
    {
        // The switch picks the column and also limits the name spliced into the SQL to two fixed
        // values; any other status throws before a connection is opened.
        var column = expectedStatus switch
        {
            "KIMLIK_GELDI" => "KIMLIK_SIFRELI",
            "KOD_GELDI" => "KOD_SIFRELI",
            _ => throw new ArgumentOutOfRangeException(nameof(expectedStatus), expectedStatus, "Yalnızca KIMLIK_GELDI / KOD_GELDI alınır.")
        };

        await using var connection = await OpenAsync(ct);
        await using var transaction = await connection.BeginTransactionAsync(ct);

        // FOR UPDATE locks the row for the transaction, so two concurrent takers are serialised:
        // the second sees DURUM already at ISLENIYOR, matches no row and gets null.
        var selectSql = "SELECT " + column + " FROM " + TableName +
                        " WHERE SN = @sn AND DURUM = @durum FOR UPDATE";
        string? cipher;
        await using (var select = new MySqlCommand(selectSql, connection, transaction))
        {
            select.Parameters.AddWithValue("@sn", sn);
            select.Parameters.AddWithValue("@durum", expectedStatus);
            var value = await select.ExecuteScalarAsync(ct);
            // Cipher is also null when the row matches but the column is NULL; in that case the
            // update below still moves the request to ISLENIYOR.
            cipher = value is null or DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        var updateSql = "UPDATE " + TableName + "\n" +
                        "SET " + column + " = NULL, DURUM = 'ISLENIYOR', MESAJ = @mesaj, GUNCELLEME = UTC_TIMESTAMP()\n" +
                        "WHERE SN = @sn AND DURUM = @durum";
        await using (var update = new MySqlCommand(updateSql, connection, transaction))
        {
            update.Parameters.AddWithValue("@sn", sn);
            update.Parameters.AddWithValue("@durum", expectedStatus);
            update.Parameters.AddWithValue("@mesaj",
                expectedStatus == "KOD_GELDI"
                    ? "Doğrulama kodu KABİS'e giriliyor…"
                    : "Bilgiler KABİS'e giriliyor…");
            // Zero rows means the status no longer matched, so the text is not handed out without
            // the state change that goes with it.
            if (await update.ExecuteNonQueryAsync(ct) == 0)
                cipher = null;
        }

        // The commit releases the row lock; the returned text no longer exists in the table.
        await transaction.CommitAsync(ct);
        return cipher;
    }

    /// <summary>
    /// Açık talebin durumunu ve mesajını günceller. Son durumlarda şifre sütunları
    /// silinir; <paramref name="extend"/> verildiğinde son geçerlilik uzatılır.
    /// </summary>
    public async Task SetStatusAsync(
        long sn,
        string status,
        string? message,
        TimeSpan? extend = null,
        CancellationToken ct = default)
    {
        // Decides which fixed SET clauses are spliced in; the values themselves stay parameters.
        var isFinal = RemoteLoginStatus.IsFinal(status);
        // GREATEST keeps an extension from shortening the deadline: with 10 minutes left and
        // extend at 5 minutes, SON_GECERLILIK stays where it was.
        var sql =
            "UPDATE " + TableName + "\n" +
            "SET DURUM = @durum, MESAJ = @mesaj, GUNCELLEME = UTC_TIMESTAMP()\n" +
            $"    {(isFinal ? ", KIMLIK_SIFRELI = NULL, KOD_SIFRELI = NULL" : string.Empty)}\n" +
            $"    {(extend is null ? string.Empty : ", SON_GECERLILIK = GREATEST(SON_GECERLILIK, UTC_TIMESTAMP() + INTERVAL @saniye SECOND)")}\n" +
            "WHERE SN = @sn AND DURUM IN (" + OpenStatuses + ")";

        await using var connection = await OpenAsync(ct);
        await using var command = new MySqlCommand(sql, connection);
        command.Parameters.AddWithValue("@sn", sn);
        command.Parameters.AddWithValue("@durum", status);
        command.Parameters.AddWithValue("@mesaj", Truncate(message, 500));
        if (extend is not null)
            command.Parameters.AddWithValue("@saniye", (int)extend.Value.TotalSeconds);
        // The affected count is ignored, so a call for a missing or already closed request does
        // nothing and reports nothing.
        await command.ExecuteNonQueryAsync(ct);
    }
    #endregion

    #region Yönetici paneli

    /// <summary>
    /// Süresi geçmiş açık talebi önce <c>SURE_DOLDU</c> yapar, ardından talebin
    /// görünümünü (kalan süre ve çevrimiçi bilgisiyle) döndürür.
    /// </summary>
    public async Task<RemoteLoginView?> FindAsync(string tokenHash, CancellationToken ct = default)
    {
        // Runs first so that the select below shows SURE_DOLDU instead of a stale open status, and
        // the cipher columns are cleared at the same time.
        const string expireSql =
            "UPDATE " + TableName + "\n" +
            "SET DURUM = 'SURE_DOLDU', KIMLIK_SIFRELI = NULL, KOD_SIFRELI = NULL,\n" +
            "    MESAJ = 'Bağlantının süresi doldu.', GUNCELLEME = UTC_TIMESTAMP()\n" +
            "WHERE TOKEN_OZET = @ozet AND DURUM IN (" + OpenStatuses + ") AND SON_GECERLILIK < UTC_TIMESTAMP()";

        // KALAN is clamped at 0, so a request that expired 30 s ago gives -30 and then 0; COALESCE
        // turns a NULL comparison, such as a NULL SON_SINYAL, into 0, which means offline.
        const string selectSql =
            "SELECT SN, DURUM, MESAJ, FIRMA, SUBE, BILGISAYAR, PORTAL, ACIK_ANAHTAR,\n" +
            "       GREATEST(0, TIMESTAMPDIFF(SECOND, UTC_TIMESTAMP(), SON_GECERLILIK)) AS KALAN,\n" +
            $"       COALESCE({OnlineCondition}, 0) AS CEVRIMICI\n" +
            "FROM " + TableName + " WHERE TOKEN_OZET = @ozet";

        await using var connection = await OpenAsync(ct);

        await using (var expire = new MySqlCommand(expireSql, connection))
        {
            expire.Parameters.AddWithValue("@ozet", tokenHash);
            await expire.ExecuteNonQueryAsync(ct);
        }

        await using var select = new MySqlCommand(selectSql, connection);
        select.Parameters.AddWithValue("@ozet", tokenHash);
        await using var reader = await select.ExecuteReaderAsync(ct);
        if (!await reader.ReadAsync(ct))
            return null;

        // Math.Min keeps the int cast in range: any remaining count above int.MaxValue seconds is
        // reported as int.MaxValue.
        return new RemoteLoginView(
            reader.GetInt64("SN"),
            reader.GetString("DURUM"),
            NullableString(reader, "MESAJ"),
            NullableString(reader, "FIRMA"),
            NullableString(reader, "SUBE"),
            NullableString(reader, "BILGISAYAR"),
            NullableString(reader, "PORTAL"),
            reader.GetString("ACIK_ANAHTAR"),
            (int)Math.Min(int.MaxValue, Convert.ToInt64(reader["KALAN"], CultureInfo.InvariantCulture)),
            Convert.ToInt64(reader["CEVRIMICI"], CultureInfo.InvariantCulture) == 1);
    }

    /// <summary>Panelden gelen şifreli kimlik bilgisi: BEKLIYOR → KIMLIK_GELDI.</summary>
    public Task<bool> SubmitCredentialsAsync(string tokenHash, string cipher, CancellationToken ct = default)
    {
        // Accepted only while the request is still BEKLIYOR; the result is false when any
        // condition in SubmitAsync fails.
        return SubmitAsync(tokenHash, "BEKLIYOR",
            "KIMLIK_GELDI", "KIMLIK_SIFRELI", cipher,
            "Bilgiler bilgisayara iletildi…", ct);
    }

    /// <summary>Panelden gelen şifreli doğrulama kodu: KOD_BEKLENIYOR → KOD_GELDI.</summary>
    public Task<bool> SubmitCodeAsync(string tokenHash, string cipher, CancellationToken ct = default)
    {
        // Accepted only after the computer has set KOD_BEKLENIYOR, so a code sent too early is
        // refused.
        return SubmitAsync(tokenHash, "KOD_BEKLENIYOR",
            "KOD_GELDI", "KOD_SIFRELI", cipher,
            "Doğrulama kodu bilgisayara iletildi…", ct);
    }

    /// <summary>Sayfadan vazgeçilen açık talebi iptal eder.</summary>
    public async Task<bool> CancelAsync(string tokenHash, CancellationToken ct = default)
    {
        const string sql =
            "UPDATE " + TableName + "\n" +
            "SET DURUM = 'IPTAL', KIMLIK_SIFRELI = NULL, KOD_SIFRELI = NULL,\n" +
            "    MESAJ = 'Talep sayfadan iptal edildi.', GUNCELLEME = UTC_TIMESTAMP()\n" +
            "WHERE TOKEN_OZET = @ozet AND DURUM IN (" + OpenStatuses + ")";

        await using var connection = await OpenAsync(ct);
        await using var command = new MySqlCommand(sql, connection);
        command.Parameters.AddWithValue("@ozet", tokenHash);
        // True only when an open request was cancelled; an unknown hash or an already closed
        // request gives false.
        return await command.ExecuteNonQueryAsync(ct) > 0;
    }
    #endregion

    #region Yardımcılar
    /// <summary>
    /// A single conditional update in which every condition must hold: the expected old status, an
    /// unexpired deadline, DENEME below MaxSubmits, and a signal within the online window. DENEME
    /// grows only on success, so a request accepts at most 10 submissions. A false result does not
    /// say which condition failed. The column name is concatenated into the SQL and comes only from
    /// the two fixed callers above.
    /// </summary>
    private async Task<bool> SubmitAsync(
        string tokenHash,
        string from,
        string to,
        string column,
        string cipher,
        string message,
        CancellationToken ct)
    {
        var sql =
            "UPDATE " + TableName + "\n" +
            "SET " + column + " = @sifreli, DURUM = @yeni, MESAJ = @mesaj, DENEME = DENEME + 1, GUNCELLEME = UTC_TIMESTAMP()\n" +
            "WHERE TOKEN_OZET = @ozet AND DURUM = @eski AND SON_GECERLILIK > UTC_TIMESTAMP() AND DENEME < @azami\n" +
            "  AND " + OnlineCondition;

        await using var connection = await OpenAsync(ct);
        await using var command = new MySqlCommand(sql, connection);
        command.Parameters.AddWithValue("@sifreli", cipher);
        command.Parameters.AddWithValue("@yeni", to);
        command.Parameters.AddWithValue("@mesaj", message);
        command.Parameters.AddWithValue("@ozet", tokenHash);
        command.Parameters.AddWithValue("@eski", from);
        command.Parameters.AddWithValue("@azami", MaxSubmits);
        return await command.ExecuteNonQueryAsync(ct) > 0;
    }

    /// <summary>
    /// The caller owns the returned connection and must dispose it; if opening fails, it is
    /// disposed here before the exception is rethrown.
    /// </summary>
    private async Task<MySqlConnection> OpenAsync(CancellationToken ct)
    {
        var connection = new MySqlConnection(m_ConnectionString);
        try
        {
            await connection.OpenAsync(ct);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// The reader gives DBNull for SQL NULL, which is mapped to null; other values are converted
    /// with the invariant culture.
    /// </summary>
    private static string? NullableString(MySqlDataReader reader, string column)
    {
        var value = reader[column];
        return value is null or DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Keeps the first max characters, so "abcdef" with max 3 gives "abc"; null and shorter strings
    /// are returned unchanged.
    /// </summary>
    private static string? Truncate(string? value, int max)
    {
        return value is null || value.Length <= max ? value : value[..max];
    }
    #endregion
}
