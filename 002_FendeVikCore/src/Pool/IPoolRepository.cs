namespace FendeVik.Core.Pool;

/// <summary>Müşteri havuzu kayıtlarını okuyup sahipleniyor.</summary>
public interface IPoolRepository
{
    /// <summary>Birini sahiplenip sahip döner — iş yoksa <c>null</c>.</summary>
    /// <remarks>
    /// <paramref name="skip"/> tekrar çekilmeyecek kayıtların id'leridir.
    /// </remarks>
    Task<IPoolLease?> ClaimNextAsync(string branchCode, DateTime now, IReadOnlyCollection<int> skip, CancellationToken ct = default);

    /// <summary>Telefon numarasından EGM ülke değerine giden eşleme.</summary>
    Task<IReadOnlyDictionary<string, string>> LoadPhoneToEgmCountryAsync(CancellationToken ct = default);
}
