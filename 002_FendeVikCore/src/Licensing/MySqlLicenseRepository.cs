/*
 * Reads and writes license and company rows in a MySQL-compatible database through MySqlConnector.
 * Each public method opens its own connection with OpenAsync, runs parameterized commands and
 * disposes everything on return; only CreateRequestAsync wraps its two commands in a transaction.
 * Rows in lisans_users_win move through DURUM values: CreateRequestAsync inserts 1,
 * FindLatestRequestAsync reads the newest row with 1, ActivateAsync sets 2, and FindActiveAsync
 * matches only 2. Column values are read through GetString, which maps NULL to an empty string.
 */
using System.Globalization;
using MySqlConnector;

namespace FendeVik.Core.Licensing;

/// <summary>
/// <see cref="ILicenseRepository"/>'nin MariaDB (MySqlConnector) üzerindeki gerçeklemesi.
/// </summary>
public sealed class MySqlLicenseRepository : ILicenseRepository
{
    /// <summary>
    /// Written unchanged into PROGRAM_KODU of every request row.
    /// </summary>
    public const string ProgramCode = "R000001";

    private readonly string _connectionString;

    public MySqlLicenseRepository(string connectionString)
    {
        _connectionString = connectionString;
    }

    public async Task<ActiveLicense?> FindActiveAsync(string licenseNo, CancellationToken ct = default)
    {
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        await using var command = new MySqlCommand(
            "SELECT E_POSTA, LISANS_BASLIK\n" +
            "FROM lisans_users_win\n" +
            "WHERE LISANS_NO = @lisansNo AND DURUM = '2'\n" +
            "LIMIT 1", connection);
        command.Parameters.AddWithValue("@lisansNo", licenseNo);
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);

        // If no row with DURUM '2' exists for this number, the result is null; a matched row with
        // a blank E_POSTA also gives null below.
        if (!await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            return null;
        }

        string email = GetString(reader, "E_POSTA");
        if (string.IsNullOrWhiteSpace(email))
        {
            return null;
        }

        // The license number is the caller's argument, not a value read back from the row.
        return new ActiveLicense(licenseNo, email, GetString(reader, "LISANS_BASLIK"));
    }

    /// <summary>
    /// Firma bilgilerini ve varsa firma veritabanı bağlantı ayarlarını döndürür; kayıt bulunamazsa <c>null</c>.
    /// </summary>
    public async Task<CompanyInfo?> GetCompanyAsync(string email, CancellationToken ct = default)
    {
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        // The LEFT JOIN still returns the company when no lisans_users row matches. ORDER BY puts
        // rows with a non-empty DATABASE_IP first and then sorts by highest SN, so joined rows SN
        // 5 with an empty IP and SN 3 with an IP yield SN 3.
        await using var command = new MySqlCommand(
            "SELECT u.COMPANY_NAME, u.COMPANY_WEB, u.COMPANY_PHONE, u.COMPANY_ADRESS, u.LOGO_BASE64,\n" +
            "       l.DATABASE_IP, l.DATABASE_PORT, l.DATABASE_ADI, l.DATABASE_USERNAME, l.DATABASE_PASSWORD\n" +
            "FROM `user` u\n" +
            "LEFT JOIN lisans_users l ON l.E_POSTA = u.COMPANY_MAIL\n" +
            "WHERE u.COMPANY_MAIL = @mail\n" +
            "ORDER BY (l.DATABASE_IP IS NULL OR l.DATABASE_IP = '') ASC, l.SN DESC\n" +
            "LIMIT 1", connection);
        command.Parameters.AddWithValue("@mail", email);
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);

        if (!await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            return null;
        }

        FirmDatabaseInfo? database = null;
        string host = GetString(reader, "DATABASE_IP");
        // A NULL or blank host, including the case of no joined row, leaves Database null; only
        // the host is trimmed, while name, user and password pass as read.
        if (!string.IsNullOrWhiteSpace(host))
        {
            // Port boş ya da geçersizse varsayılan 3306 kullanılır.
            int port = int.TryParse(GetString(reader, "DATABASE_PORT"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsedPort) && parsedPort is > 0 and <= 65535
                ? parsedPort
                : 3306;
            database = new FirmDatabaseInfo(
                host.Trim(),
                port,
                GetString(reader, "DATABASE_ADI"),
                GetString(reader, "DATABASE_USERNAME"),
                GetString(reader, "DATABASE_PASSWORD"));
        }

        return new CompanyInfo(
            Name: GetString(reader, "COMPANY_NAME"),
            Web: GetString(reader, "COMPANY_WEB"),
            Phone: GetString(reader, "COMPANY_PHONE"),
            Address: GetString(reader, "COMPANY_ADRESS"),
            LogoBase64: GetString(reader, "LOGO_BASE64"),
            Database: database);
    }

    public async Task<string?> FindCompanyNameAsync(string email, CancellationToken ct = default)
    {
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        // Unlike GetCompanyAsync, the mail match ignores surrounding spaces and letter case on
        // both sides.
        await using var command = new MySqlCommand(
            "SELECT COMPANY_NAME FROM `user`\n" +
            "WHERE LOWER(TRIM(COMPANY_MAIL)) = LOWER(TRIM(@mail))\n" +
            "LIMIT 1", connection);
        command.Parameters.AddWithValue("@mail", email);
        object? value = await command.ExecuteScalarAsync(ct).ConfigureAwait(false);

        // No row, a NULL or a blank name all give null.
        string? name = value is null or DBNull ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        return string.IsNullOrWhiteSpace(name) ? null : name;
    }

    public async Task CreateRequestAsync(string licenseNo, string computerTitle, string email, string confirmationCode, DateTime now, CancellationToken ct = default)
    {
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        // The delete and insert share one transaction. If either fails before CommitAsync, the
        // uncommitted transaction is rolled back on disposal and earlier rows stay in place.
        await using var transaction = await connection.BeginTransactionAsync(ct).ConfigureAwait(false);

        // Removes earlier rows for this license whose DURUM is not '2', leaving rows with '2'
        // untouched.
        await using (var delete = new MySqlCommand(
            "DELETE FROM lisans_users_win\n" +
            "WHERE LISANS_NO = @lisansNo AND DURUM <> '2'", connection, transaction))
        {
            delete.Parameters.AddWithValue("@lisansNo", licenseNo);
            await delete.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        await using (var insert = new MySqlCommand(
            "INSERT INTO lisans_users_win\n" +
            "    (LISANS_NO, LISANS_BASLIK, E_POSTA, TALEP_TARIH, TALEP_SAAT, ONAY_KODU, PROGRAM_KODU, DURUM)\n" +
            "VALUES\n" +
            "    (@lisansNo, @baslik, @eposta, @talepTarih, @talepSaat, @onayKodu, @programKodu, 1)", connection, transaction))
        {
            insert.Parameters.AddWithValue("@lisansNo", licenseNo);
            insert.Parameters.AddWithValue("@baslik", computerTitle);
            insert.Parameters.AddWithValue("@eposta", email);
            // Date and time are stored as separate invariant strings in yyyy-MM-dd and HH:mm:ss
            // form, taken from now as given with no time zone conversion.
            insert.Parameters.AddWithValue("@talepTarih", now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            insert.Parameters.AddWithValue("@talepSaat", now.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
            insert.Parameters.AddWithValue("@onayKodu", confirmationCode);
            insert.Parameters.AddWithValue("@programKodu", ProgramCode);
            await insert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
        }

        await transaction.CommitAsync(ct).ConfigureAwait(false);
    }

    public async Task<LicenseRequest?> FindLatestRequestAsync(string licenseNo, string email, CancellationToken ct = default)
    {
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        // Picks the newest pending row for this license by highest SN, with the mail compared
        // after trimming and lowercasing both sides.
        await using var command = new MySqlCommand(
            "SELECT SN, ONAY_KODU\n" +
            "FROM lisans_users_win\n" +
            "WHERE LISANS_NO = @lisansNo\n" +
            "  AND LOWER(TRIM(E_POSTA)) = LOWER(TRIM(@mail))\n" +
            "  AND DURUM = '1'\n" +
            "ORDER BY SN DESC\n" +
            "LIMIT 1", connection);
        command.Parameters.AddWithValue("@lisansNo", licenseNo);
        command.Parameters.AddWithValue("@mail", email);
        await using var reader = await command.ExecuteReaderAsync(ct).ConfigureAwait(false);

        if (!await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            return null;
        }

        return new LicenseRequest(
            Sn: Convert.ToInt32(reader["SN"], CultureInfo.InvariantCulture),
            ConfirmationCode: GetString(reader, "ONAY_KODU"));
    }

    public async Task ActivateAsync(int sn, CancellationToken ct = default)
    {
        await using var connection = await OpenAsync(ct).ConfigureAwait(false);
        // The affected row count is not checked, so an unknown sn completes without error.
        await using var command = new MySqlCommand(
            "UPDATE lisans_users_win SET DURUM = 2 WHERE SN = @sn", connection);
        command.Parameters.AddWithValue("@sn", sn);
        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    private async Task<MySqlConnection> OpenAsync(CancellationToken ct)
    {
        // The caller owns the connection once it opens; if opening fails, the connection is
        // disposed here before the exception is rethrown.
        MySqlConnection connection = new(_connectionString);
        try
        {
            await connection.OpenAsync(ct).ConfigureAwait(false);
            return connection;
        }
        catch
        {
            await connection.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private static string GetString(MySqlDataReader reader, string column)
    {
        // Non-string values are converted with the invariant culture; e.g. a numeric DATABASE_PORT
        // of 3307 becomes "3307" before GetCompanyAsync parses it.
        object value = reader[column];
        return value is null or DBNull ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
    }
}
