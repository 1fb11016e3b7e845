namespace FendeVik.Core.Logging;

/// <summary>
/// Asenkron, UI iş parçacığını bloke etmeyen günlük kaydedici (PLAN §7.5).
/// </summary>
public interface IAppLogger
{
    /// <summary>Bir kayıt satırı ekler.</summary>
    void Log(LogLevel level, string category, string evt, string message,
             string? detail = null, PoolRecordRef? record = null);
}

/// <summary>Havuz kaydı bağı.</summary>
public sealed record PoolRecordRef(int? Sn, string? ContractNo, string? Plate, string? Identity = null);

/// <summary>Bir günlük satırı.</summary>
public readonly record struct LogEntry(
    LogLevel Level, string Category, string Event,
    string Message, string? Detail, PoolRecordRef? Record, DateTime At)
{
    public DateTime Time => At;
    public int? PoolSn => Record?.Sn;
    public string? ContractNo => Record?.ContractNo;
    public string? Plate => Record?.Plate;
    public string? IdentityNo => Record?.Identity;

    public string? BranchCode { get; init; }
    public string? MachineName { get; init; }
    public string? LicenseTitle { get; init; }
    public string? WindowsUser { get; init; }
    public string? AppVersion { get; init; }
    public string? RunId { get; init; }

    /// <summary>Satır, önce yazılamayıp tamponda bekledikten sonra yazıldı.</summary>
    public bool FromBuffer { get; init; }

    /// <summary>SEVIYE sütununa yazılan kod; pano bu kodları okur.</summary>
    public static string LevelCode(LogLevel level) => level switch
    {
        LogLevel.Ayrinti => "AYRINTI",
        LogLevel.Uyari => "UYARI",
        LogLevel.Hata => "HATA",
        _ => "BILGI",
    };
}

/// <summary>Günlük teslim noktası.</summary>
public interface ILogSink
{
    /// <summary>
    /// Verilen toplu satırları veritabanına yazar.
    /// </summary>
    Task WriteAsync(IReadOnlyList<LogEntry> entries, CancellationToken ct = default);
}

/// <summary>Gün aşımı temizliği.</summary>
public interface ILogCleaner
{
    /// <summary>Eskimiş satırları siler.</summary>
    Task<long> DeleteOlderThanAsync(
        string licenseTitle, DateTime cutoff, CancellationToken ct = default);
}

/// <summary>Dashboard günlük filtresi ve uygulamanın iç kategorileri.</summary>
public static class LogCategories
{
    /// <summary>Uygulama genel olayı.</summary>
    public const string App = "UYGULAMA";
    /// <summary>Lisans/onay akışı.</summary>
    public const string License = "LISANS";
    /// <summary>Kurulum sihirbazı.</summary>
    public const string Setup = "KURULUM";
    /// <summary>KABİS oturumu.</summary>
    public const string Session = "OTURUM";
    /// <summary>Oturum koruma olayları.</summary>
    public const string KeepAlive = "KEEPALIVE";
    /// <summary>Havuz okuma/tamamlama.</summary>
    public const string Pool = "HAVUZ";
    /// <summary>Rapor otomasyonu.</summary>
    public const string Kabis = "KABIS";
    /// <summary>Sürüm denetimi.</summary>
    public const string Update = "GUNCELLEME";
    /// <summary>Uzaktan erişim.</summary>
    public const string Remote = "UZAK_GIRIS";
}
