using System.Globalization;
using MySqlConnector;

namespace FendeVik.Core.Firm;

/// <summary>
/// <see cref="IFirmRepository"/>'nin MySQL implementasyonu.
///
/// Şubeler <c>firma</c> tablosunun <c>SUBE_KODU</c> ve <c>SUBE</c> sütunlarından okunur.
/// </summary>
public sealed class MySqlFirmRepository : IFirmRepository
{
    /// <summary>
    /// Şube koda göre tekildir, ad değil: aynı kod birden çok satırda gelirse
    /// yalnız ilki alınır.
    /// </summary>
    private const string SelectBranches =
        "SELECT SUBE_KODU, SUBE FROM firma";

    private readonly string _connectionString;

    public MySqlFirmRepository(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<Branch>> GetBranchesAsync(CancellationToken ct = default)
    {
        await using var connection = new MySqlConnection(_connectionString);
        await connection.OpenAsync(ct);

        await using var command = new MySqlCommand(SelectBranches, connection);
        await using MySqlDataReader reader = await command.ExecuteReaderAsync(ct);

        var branches = new List<Branch>();
        while (await reader.ReadAsync(ct))
        {
            // Codes are trimmed before the duplicate check, so " 1001" and "1001" count as one
            // branch. Blank or NULL codes are dropped.
            string code = AsString(reader["SUBE_KODU"]).Trim();
            // The first row read for a code wins. With no ORDER BY, which row that is depends on
            // the order the server returns.
            if (code.Length == 0 || branches.Any(b => b.Code == code))
                continue;
            // The name may end up empty. DisplayName then shows the code alone.
            branches.Add(new Branch(code, AsString(reader["SUBE"]).Trim()));
        }
        // This is empty when the table has no usable code, and BranchSelector reports that as
        // Empty.
        return branches;
    }

    /// <summary>
    /// NULL ya da DBNull değeri boş metne, diğerlerini değişmez kültürle metne çevirir.
    /// </summary>
    private static string AsString(object value)
        => value is null or DBNull ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
}
