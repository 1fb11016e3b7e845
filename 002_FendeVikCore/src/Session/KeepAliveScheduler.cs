namespace FendeVik.Core.Session;

/// <summary>Oturumu açık tutan istekleri, iki süre arasında rastgele aralıklarla çalıştırır.</summary>
public sealed class KeepAliveScheduler
{
    private readonly TimeProvider _time;

    public KeepAliveScheduler(TimeProvider time) => _time = time;

    public TimeSpan MinInterval { get; } = TimeSpan.FromSeconds(90);
    public TimeSpan MaxInterval { get; } = TimeSpan.FromSeconds(240);

    /// <summary>
    /// Rastgele bekler ve <paramref name="tick"/>'i çalıştırır; hatalı turun istisnasını
    /// <paramref name="onError"/>'a verip devam eder. <paramref name="ct"/> iptal edilince sessizce biter.
    /// </summary>
    public async Task RunAsync(Func<CancellationToken, Task> tick, Action<Exception> onError, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var wait = MinInterval + (MaxInterval - MinInterval) * Random.Shared.NextDouble();
            try
            {
                await Task.Delay(wait, _time, ct);
                await tick(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                onError(ex);
            }
        }
    }
}
