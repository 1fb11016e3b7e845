namespace FendeVik.Core.Dashboard;

/// <summary>
/// Havuzun (JOB_POOL) panoda gösterilen bir satırı.
///
/// Satırın ne durumda olduğunu gösterir — bekleyen, gönderilmiş ya da
/// tamamlanmış bir hareket.
/// </summary>
/// <param name="Sn">Havuz satırının anahtarı — panodaki işlem komutları buna bakar.</param>
/// <param name="ContractNo">Aynı kiralamanın satırlarını eşleştirmek için ortak alan.</param>
/// <param name="Plate">Havuzdaki biçimiyle plaka.</param>
/// <param name="Status">STATUS sütunu.</param>
/// <param name="Operation">OPERATION sütunu.</param>
/// <param name="Identity">Müşterinin kimlik numarası; boş olabilir.</param>
/// <param name="CustomerName">Müşterinin adı.</param>
/// <param name="OutKm">Çıkış kilometresi; boş olabilir.</param>
/// <param name="ReturnKm">Dönüş kilometresi; boş olabilir.</param>
/// <param name="OutAt">Çıkışın olduğu an.</param>
/// <param name="ReturnAt">Dönüşün olduğu an.</param>
/// <param name="Attempts">Gönderim deneme sayısı.</param>
/// <param name="LastAttempt">Son denemenin zamanı.</param>
/// <param name="Description">Gönderimdeki açıklama.</param>
public sealed record PoolRow
{
    public int Sn { get; init; }
    public string? ContractNo { get; init; }
    public string? Plate { get; init; }
    /// <summary>
    /// State compares Status and Operation as trimmed text, so " 0" counts as "0". Any pair outside
    /// the five mapped ones, null included, gives Unknown, and the raw values are shown as
    /// "Bilinmeyen (Status,Operation)".
    /// </summary>
    public string? Status { get; init; }
    public string? Operation { get; init; }
    public string? Identity { get; init; }
    public string? CustomerName { get; init; }
    public int? OutKm { get; init; }
    public int? ReturnKm { get; init; }
    public DateTime? OutAt { get; init; }
    /// <summary>
    /// LastMovementAt takes ReturnAt whenever it is set, even if OutAt is later. It is null only
    /// when both are null.
    /// </summary>
    public DateTime? ReturnAt { get; init; }
    /// <summary>
    /// Attempts above zero marks a retry only while the row is RentalWaiting or ReturnWaiting. For
    /// example, Attempts 3 with Status "0" and Operation "1" reads "Dönüş tekrar denenecek (3)",
    /// while a Completed row with 3 attempts reads just "Tamamlandı".
    /// </summary>
    public int Attempts { get; init; }
    public string? LastAttempt { get; init; }
    public string? Description { get; init; }

    /// <summary>
    /// Satırdaki iki sütunun (STATUS/OPERATION) çapraz kombinasyonu.
    /// </summary>
    public PoolRowState State => (Status?.Trim(), Operation?.Trim()) switch
    {
        ("0", "0") => PoolRowState.RentalWaiting,
        ("1", "1") => PoolRowState.Rented,
        ("0", "1") => PoolRowState.ReturnWaiting,
        ("2", "2") => PoolRowState.Completed,
        ("1", "0") => PoolRowState.Held,
        _ => PoolRowState.Unknown,
    };

    /// <summary>
    /// Bu gönderim daha önce denendi ve hâlâ bekliyor —
    /// operatör bunun bir <b>tekrar deneme</b> mi yoksa ilk gönderim mi olduğunu
    /// ayırt edebilsin diye.
    /// </summary>
    public bool IsRetrying => Attempts > 0 && State is PoolRowState.RentalWaiting or PoolRowState.ReturnWaiting;

    /// <summary>Panoda gösterilen durum metni.</summary>
    public string StateText
        => State switch
        {
            PoolRowState.RentalWaiting => IsRetrying ? $"Çıkış tekrar denenecek ({Attempts})" : "Çıkış bekliyor",
            PoolRowState.Rented => "Kirada",
            PoolRowState.ReturnWaiting => IsRetrying ? $"Dönüş tekrar denenecek ({Attempts})" : "Dönüş bekliyor",
            PoolRowState.Completed => "Tamamlandı",
            PoolRowState.Held => "Bekletmede",
            _ => $"Bilinmeyen ({Status},{Operation})",
        };

    /// <summary>Satırın son hareket zamanı — önce dönüş, yoksa çıkış.</summary>
    public DateTime? LastMovementAt => ReturnAt ?? OutAt;
}
