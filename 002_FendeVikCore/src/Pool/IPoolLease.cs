namespace FendeVik.Core.Pool;

/// <summary>
/// Bir müşteri havuzu işinin sahipliği. <see cref="IPoolRepository.ClaimNextAsync"/> bir işi sahiplenip
/// buradaki nesneyi verir — gerisi bu sözleşme üzerinden konuşulur.
/// </summary>
public interface IPoolLease : IAsyncDisposable
{
    /// <summary>Sahip olunan kayıt.</summary>
    PoolRecord Record { get; }

    /// <summary>Kiralama işi yollandı.</summary>
    Task CompleteRentalAsync(string message, DateTime now);

    /// <summary>İade işi yollandı.</summary>
    Task CompleteReturnAsync(string message, DateTime now);

    /// <summary>Göndermedik; ileti yazılıyor. <c>hold</c> kaydın bekletilip bekletilmeyeceğini söyler.</summary>
    Task FailAsync(string message, DateTime now, bool hold);
}
