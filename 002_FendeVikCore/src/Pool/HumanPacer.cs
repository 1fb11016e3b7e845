namespace FendeVik.Core.Pool;

/// <summary>Adımlar arası bekleme türü.</summary>
public enum PaceStep
{
    None,
    Navigate,
    Field,
    Submit,
    BetweenRecords,
}

/// <summary>
/// Otomasyon adımları arasında, adım türünün aralığından rastgele seçilen süre kadar bekler.
/// </summary>
public sealed class HumanPacer
{
    /// <summary>Gerçekten bekleyen varsayılan örnek.</summary>
    public static HumanPacer Default { get; } =
        new(Random.Shared, Task.Delay);

    /// <summary>Beklemeyen örnek; <see cref="Next"/> süreleri yine hesaplanır.</summary>
    public static HumanPacer None { get; } =
        new(Random.Shared, (_, _) => Task.CompletedTask);

    private readonly Random _random;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    /// <summary>
    /// The delay function is injected so tests can record waits without sleeping.
    /// </summary>
    public HumanPacer(Random random, Func<TimeSpan, CancellationToken, Task> delay)
    {
        _random = random;
        _delay = delay;
    }

    /// <summary>Adım türünün bekleme aralığı.</summary>
    public static (TimeSpan Min, TimeSpan Max) Range(PaceStep step) => step switch
    {
        PaceStep.Navigate => (TimeSpan.FromSeconds(2.0), TimeSpan.FromSeconds(5.0)),
        PaceStep.Field => (TimeSpan.FromSeconds(0.7), TimeSpan.FromSeconds(2.0)),
        PaceStep.Submit => (TimeSpan.FromSeconds(2.0), TimeSpan.FromSeconds(4.0)),
        PaceStep.BetweenRecords => (TimeSpan.FromSeconds(20.0), TimeSpan.FromSeconds(45.0)),
        _ => (TimeSpan.Zero, TimeSpan.Zero),
    };

    /// <summary>Bir adım için ne kadar beklemek gerektiği.</summary>
    public TimeSpan Next(PaceStep step)
    {
        var (min, max) = Range(step);
        // Uniform in [min, max). For example Field with NextDouble 0.5 gives 0.7 + 1.3 × 0.5 =
        // 1.35 s.
        return min + (max - min) * _random.NextDouble();
    }

    /// <summary>Bir adımlık bekleme yapar.</summary>
    public Task PauseAsync(PaceStep step, CancellationToken ct = default) => _delay(Next(step), ct);
}
