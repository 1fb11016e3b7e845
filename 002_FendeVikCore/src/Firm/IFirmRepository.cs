namespace FendeVik.Core.Firm;

/// <summary>
/// Firma/şube erişimi (PLAN §4.2). IxviRex veritabanı "magazam"dır.
/// </summary>
public interface IFirmRepository
{
    /// <summary>
    /// Firmanın şubelerini getirir.
    /// </summary>
    Task<IReadOnlyList<Branch>> GetBranchesAsync(CancellationToken ct = default);
}
