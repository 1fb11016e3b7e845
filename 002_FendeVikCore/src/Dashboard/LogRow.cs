namespace FendeVik.Core.Dashboard;

/// <summary>
/// Log tablosundan okunan bir satır — izlenebilirlik ekranında gösterilen.
/// </summary>
/// <param name="Sn">Satırın anahtarı.</param>
/// <param name="Time">Satırın yazıldığı an.</param>
/// <param name="Level">Seviye: <c>AYRINTI</c>/<c>BILGI</c>/<c>UYARI</c>/<c>HATA</c>.</param>
/// <param name="Category">Satırın kategorisi.</param>
/// <param name="Event">Satırın olay adı.</param>
/// <param name="Message">İnsan için okunan mesaj.</param>
/// <param name="Detail">Ayrıntı metni; boş olabilir.</param>
/// <param name="PoolSn">
/// Satır bir havuz satırına aitse o satırın SN'i, yoksa <see langword="null"/>.
/// </param>
/// <param name="Plate">İlgili kiralamanın plakası; boş olabilir.</param>
/// <param name="Computer">Loglayan makine.</param>
public sealed record LogRow
{
    public long Sn { get; init; }
    public DateTime Time { get; init; }
    /// <summary>
    /// Level is matched exactly and case-sensitively. "bilgi" or " BILGI" falls through and is
    /// shown as stored, and only an exact "AYRINTI" counts as noise.
    /// </summary>
    public string Level { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public string Event { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public string? Detail { get; init; }
    /// <summary>
    /// This is null when the entry belongs to no pool row. Otherwise it holds the pool row's Sn, an
    /// int, while this row's own Sn is a long.
    /// </summary>
    public int? PoolSn { get; init; }
    public string? Plate { get; init; }
    public string? Computer { get; init; }

    /// <summary>Seviyenin panoda gösterilen hali.</summary>
    public string LevelText => Level switch
    {
        "AYRINTI" => "Ayrıntı",
        "BILGI" => "Bilgi",
        "UYARI" => "Uyarı",
        "HATA" => "Hata",
        _ => Level,
    };

    /// <summary>Ayrıntı seviyesindeki satırlar gürültü sayılır.</summary>
    public bool IsNoise => Level == "AYRINTI";
}
