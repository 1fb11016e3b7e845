namespace FendeVik.Remote;

/// <summary>
/// Uzak giriş bilet durumları.
/// </summary>
public static class RemoteLoginStatus
{
    /// <summary>Tarayıcı henüz kimlik göndermedi.</summary>
    public const string Waiting = "BEKLIYOR";

    /// <summary>Kimlik geldi; bilgisayardaki eklenti henüz almadı.</summary>
    public const string CredentialsReceived = "KIMLIK_GELDI";

    /// <summary>Ofisteki eklenti kimliği aldı, Kabis'e girdiriyor.</summary>
    public const string Processing = "ISLENIYOR";

    /// <summary>Kabis İKİ AŞAMALI DOĞRULAMA sordu; kod bekleniyor.</summary>
    public const string WaitingForCode = "KOD_BEKLENIYOR";

    /// <summary>Kod geldi; bilgisayardaki eklenti henüz girdirmedi.</summary>
    public const string CodeReceived = "KOD_GELDI";

    /// <summary>
    /// Final states; IsFinal and Open must be kept in step when a status is added.
    /// </summary>
    public const string Done = "TAMAM";
    public const string Failed = "HATA";
    public const string Cancelled = "IPTAL";
    public const string Expired = "SURE_DOLDU";

    /// <summary>Bilet bitmiş bir durumda mı.</summary>
    public static bool IsFinal(string status)
        => status is Done or Failed or Cancelled or Expired;

    /// <summary>Henüz bitmemiş durumlar.</summary>
    public static readonly IReadOnlyList<string> Open =
        [Waiting, CredentialsReceived, Processing, WaitingForCode, CodeReceived];
}
