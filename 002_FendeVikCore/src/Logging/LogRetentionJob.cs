namespace FendeVik.Core.Logging;

/// <summary>
/// Arşivde kaç gün log tutulacağına göre bu cihazın eski loglarını siler.
/// 0: sınırsız (silinmez).
/// </summary>
public sealed class LogRetentionJob
{
    private readonly ILogCleaner _cleaner;
    private readonly Func<int> _days;
    private readonly Func<string> _licenseTitle;
    private readonly TimeProvider _time;
    private readonly IAppLogger _log;

    public LogRetentionJob(
        ILogCleaner cleaner, Func<int> days, Func<string> licenseTitle,
        TimeProvider time, IAppLogger log)
    {
        _cleaner = cleaner;
        _days = days;
        _licenseTitle = licenseTitle;
        _time = time;
        _log = log;
    }

    /// <summary>Tek koşu — eski satırları siler; silinen sayısını, hiç çalışmadıysa
    /// (sınırsız ayarı, lisans başlığı yok veya hata) null döner.</summary>
    public async Task<long?> RunOnceAsync(CancellationToken ct)
    {
        int keep = _days();
        string title = _licenseTitle();
        // Zero or a negative day count means keep forever, and an empty title would match no
        // device's rows, so neither reaches the database.
        if (keep <= 0 || string.IsNullOrWhiteSpace(title))
            return null;

        // Local time is used, so the cutoff compares against TARIH in the same clock the entries
        // were written with.
        DateTime cutoff = LogRetention.Cutoff(_time.GetLocalNow().DateTime, keep);
        try
        {
            long deleted = await _cleaner.DeleteOlderThanAsync(title, cutoff, ct);
            if (deleted > 0)
                _log.Info("UYGULAMA", "LOG_TEMIZLENDI",
                    $"Bu cihazın ({title}) {cutoff:yyyy-MM-dd} öncesi {deleted} log satırı silindi (saklama: {keep} gün).");
            return deleted;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Failure is logged and swallowed so a down archive server never stops the caller;
            // null tells it nothing ran.
            _log.Warn("UYGULAMA", "LOG_TEMIZLEME_HATASI",
                "Eski loglar silinemedi: " + ex.Message);
            return null;
        }
    }
}
