namespace FendeVik.Core.Pool;

/// <summary>
/// Havuzdaki bir kaydı yansıtır (dbo.PR_DAYAT_KIYAS). Alanlar KABİS
/// formunun ihtiyaç duyduğu anlamlı adlarla tutulur; tüketicileri
/// <see cref="PoolProcessor"/> ve KABİS formlarıdır (<see cref="Remote.RentalForm"/>,
/// <see cref="Remote.ReturnForm"/>).
/// </summary>
public sealed record PoolRecord
{
    /// <summary>PR_SN — kaydın kimliği; KABİS bildiriminin korelasyon kimliği.</summary>
    public required int Sn { get; init; }

    public string ContractNo  { get; init; }   // PR_SOZLESMEID
    public string Plate       { get; init; }   // PR_PLAKA

    /// <summary>PR_DURUMU: <c>0</c> bildirilmeyi bekliyor, <c>1</c> bekletmede (azami deneme aşıldı).</summary>
    public string Status      { get; init; }

    /// <summary>PR_ISLEM: <c>0</c> çıkış, <c>1</c> dönüş.</summary>
    public string Operation   { get; init; }

    public string Identity    { get; init; }   // PR_KIMLIKNO
    /// <summary>
    /// Only filled for pick-ups; null on return records.
    /// </summary>
    public int? OutKm         { get; init; }   // PR_CIKISKM  — yalnız çıkış
    /// <summary>
    /// Only filled for return records; null on pick-ups.
    /// </summary>
    public int? ReturnKm      { get; init; }   // PR_DONUSKM  — yalnız dönüş

    public string FullName       { get; init; } // PR_ADISOYADI
    public string FirstName      { get; init; } // PR_ADI
    public string LastName       { get; init; } // PR_SOYADI
    public string Nationality    { get; init; } // PR_UYRUK
    public string BirthPlace     { get; init; } // PR_DOGUMYERI
    /// <summary>
    /// Kept as text, as read from the pool column, not as a number.
    /// </summary>
    public string BirthYear      { get; init; } // PR_DOGUMYIL

    public string CountryCode        { get; init; } // PR_ULKE
    public string LicenseNo          { get; init; } // PR_SURUCUBELGENO
    public string LicenseCountryCode { get; init; } // PR_SUBELGEULKE
    public string BranchCode         { get; init; } // PR_SUBEKOD

    /// <summary>
    /// Yapılmış deneme sayısı: KABİS bildirimi başarısız olursa artırılır,
    /// kayıt havuzda kalır ve bir sonraki turda tekrar denenir.
    /// </summary>
    public int Attempts { get; init; }

    /// <summary>PR_SONDENEME — son denemenin sonucu (<c>[yyyy-MM-dd HH:mm] …</c>, metinde).</summary>
    public string LastAttempt { get; init; }

    /// <summary>
    /// Both flags require Status "0"; a held record (Status "1") is neither a rental nor a return.
    /// </summary>
    public bool IsRental => Status == "0" && Operation == "0";
    public bool IsReturn => Status == "0" && Operation == "1";

    /// <summary>Kayıt referansı — log satırlarına bu biçimde düşülür.</summary>
    public Logging.PoolRecordRef Ref => new(Sn, ContractNo, Plate, Identity);
    /// <summary>
    /// Anything that is not a pending return, including a held record, is named as a pick-up.
    /// </summary>
    public string OperationName => IsReturn ? "Dönüş" : "Çıkış";
}

/// <param name="Record">KABİS'e gönderilemeyen kayıt.</param>
/// <param name="Attempts">Yapılan deneme sayısı.</param>
/// <param name="MaxRetry">Bekletme eşiği (0 ise hiç bekletmeye alınmaz).</param>
/// <param name="Message">KABİS red nedeni.</param>
public sealed record PoolHold(PoolRecord Record, int Attempts, int MaxRetry, string Message);

/// <param name="Title">Pencere başlığı (örn. "KABİS Çıkış gönderilemedi").</param>
/// <param name="Message">Açıklama ve KABİS'in red nedeni.</param>
/// <param name="Held">Kayıt "bekletmede" — elle müdahale gerekir bayrağı.</param>
public sealed record PoolAlert(string Title, string Message, bool Held);
