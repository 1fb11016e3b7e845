/*
 * Adds per-level shortcuts over IAppLogger.Log, a logger that discards everything, and the rules
 * for how long logs are kept. Cutoff counts back from midnight, e.g. with 30 days, any time on 31
 * March gives 1 March, and rows older than that are deleted.
 */
namespace FendeVik.Core.Logging;

/// <summary><see cref="IAppLogger.Log"/> için düzey başına kısayollar.</summary>
public static class AppLoggerExtensions
{
    /// <summary>
    /// Only Warn and Error fill the detail column; Detail and Info always pass null.
    /// </summary>
    public static void Detail(this IAppLogger log, string category, string evt, string message, PoolRecordRef? record = null) =>
        log.Log(LogLevel.Ayrinti, category, evt, message, null, record);

    public static void Info(this IAppLogger log, string category, string evt, string message, PoolRecordRef? record = null) =>
        log.Log(LogLevel.Bilgi, category, evt, message, null, record);

    public static void Warn(this IAppLogger log, string category, string evt, string message, string? detail = null, PoolRecordRef? record = null) =>
        log.Log(LogLevel.Uyari, category, evt, message, detail, record);

    /// <summary>Hatanın metni DETAY sütununa gider.</summary>
    public static void Error(this IAppLogger log, string category, string evt, string message, Exception? ex = null, PoolRecordRef? record = null) =>
        log.Log(LogLevel.Hata, category, evt, message, ex?.ToString(), record);
}

/// <summary>Hiçbir şey yazmayan kaydedici.</summary>
public sealed class NullAppLogger : IAppLogger
{
    /// <summary>
    /// One shared instance is enough, since the class holds no state.
    /// </summary>
    public static NullAppLogger Instance { get; } = new();

    public void Log(LogLevel level, string category, string evt, string message,
                    string? detail = null, PoolRecordRef? record = null)
    {
    }
}

/// <summary>Log saklama süresi kuralları (gün; 0 = silinmez).</summary>
public static class LogRetention
{
    public const int MinDays = 7;
    public const int MaxDays = 3650;

    /// <summary>
    /// 0 keeps logs forever; otherwise 7 to 3650 days, e.g. 5 is rejected and 30 accepted.
    /// </summary>
    public static bool IsValid(int days) => days == 0 || days is >= MinDays and <= MaxDays;

    /// <summary>Bu tarihten (gün başı) eski satırlar silinir.</summary>
    public static DateTime Cutoff(DateTime now, int days) => now.Date.AddDays(-days);
}
