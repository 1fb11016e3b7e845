/*
 * Log stamps each entry with settings and machine details, appends it under a lock and releases
 * the semaphore. LoopAsync wakes on that signal or every 5 seconds and calls FlushAsync unless a
 * retry pause is running. FlushAsync copies up to 200 entries, writes them and removes them only
 * after success, so a failed batch stays at the head of the queue. Dispose cancels the loop and
 * makes one last flush, waiting at most 15 seconds.
 */
using FendeVik.Core.Settings;

namespace FendeVik.Core.Logging;

/// <summary>
/// Programın günlük kaydedicisi: <see cref="Log"/> yalnız kuyruğa ekler, arka plandaki döngü kuyruğu
/// parça parça <see cref="ILogSink"/>'e yazar. Firma veritabanı bilinene kadar satırlar bekler; yazılamayan
/// parça kuyrukta kalır ve sonra <see cref="LogEntry.FromBuffer"/> işaretiyle yazılır.
/// </summary>
public sealed class AppLogger : IAppLogger, IDisposable
{
    private const int BatchSize = 200;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(30);

    private readonly SettingsStore _settings;
    private readonly string _appVersion;
    private readonly List<LogEntry> _queue = [];
    /// <summary>
    /// Each release lets one wait return; with an empty queue the resulting flush just returns.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;
    private ILogSink? _sink;
    /// <summary>
    /// UTC time before which no flush is tried; its default value lets the first flush run at once.
    /// </summary>
    private DateTime _retryAt;

    public AppLogger(SettingsStore settings, string appVersion)
    {
        _settings = settings;
        _appVersion = appVersion;
        _loop = Task.Run(LoopAsync);
    }

    /// <summary>Bu çalıştırmanın kimliği (32 karakter).</summary>
    public string RunId { get; } = Guid.NewGuid().ToString("N");

    public void Log(LogLevel level, string category, string evt, string message,
                    string? detail = null, PoolRecordRef? record = null)
    {
        // Branch code and licence title are read per entry, so a settings change affects only
        // later entries.
        var entry = new LogEntry(level, category, evt, message, detail, record, DateTime.Now)
        {
            BranchCode = _settings.Get(SettingsKeys.BranchCode),
            LicenseTitle = _settings.Get(SettingsKeys.LicenseTitle),
            MachineName = Environment.MachineName,
            WindowsUser = Environment.UserName,
            AppVersion = _appVersion,
            RunId = RunId,
        };
        lock (_queue) _queue.Add(entry);
        _signal.Release();
    }

    /// <summary>Firma veritabanı bilinince satırların yazılacağı yer; o ana kadar gelenler de yazılır.</summary>
    public void AttachSink(ILogSink sink)
    {
        _sink = sink;
        _signal.Release();
    }

    private async Task LoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                await _signal.WaitAsync(TimeSpan.FromSeconds(5), _stop.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            // Skipped during the 30-second pause after a failed write; the 5-second wait timeout
            // keeps checking until the pause ends.
            if (DateTime.UtcNow >= _retryAt)
                await FlushAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Kuyruktakileri yazar; başarısız parça kuyrukta kalır.</summary>
    private async Task FlushAsync()
    {
        // Repeats until the queue is empty, a write fails or no sink is attached; without a sink
        // entries keep accumulating.
        while (_sink is { } sink)
        {
            List<LogEntry> batch;
            lock (_queue) batch = _queue.Take(BatchSize).ToList();
            if (batch.Count == 0) return;
            try
            {
                await sink.WriteAsync(batch).ConfigureAwait(false);
                // Removes exactly the written count from the front; entries logged during the
                // write went to the end and stay.
                lock (_queue) _queue.RemoveRange(0, batch.Count);
            }
            catch (Exception)
            {
                lock (_queue)
                {
                    // Marks the failed batch in place, so when it is written later the rows show
                    // they came from the buffer.
                    for (var i = 0; i < batch.Count; i++)
                        _queue[i] = _queue[i] with { FromBuffer = true };
                }
                _retryAt = DateTime.UtcNow + RetryDelay;
                return;
            }
        }
    }

    /// <summary>Döngüyü durdurur ve kalanları bir kez daha yazmayı dener.</summary>
    public void Dispose()
    {
        _stop.Cancel();
        // Runs on the thread pool and is bounded to 15 seconds, so disposing on the UI thread
        // waits at most that long for the loop and final flush.
        Task.Run(async () =>
        {
            try { await _loop.ConfigureAwait(false); } catch (OperationCanceledException) { }
            await FlushAsync().ConfigureAwait(false);
        }).Wait(TimeSpan.FromSeconds(15));
    }
}
