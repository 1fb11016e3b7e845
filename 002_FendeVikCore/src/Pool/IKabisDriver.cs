namespace FendeVik.Core.Pool;

/// <summary>
/// KABİS otomasyonu soyutlaması (PLAN §10).
/// </summary>
public interface IKabisDriver
{
    /// <summary>Çıkış satırını bildirir.</summary>
    Task<KabisResult> ReportRentalAsync(PoolRecord record, RentalForm form, CancellationToken ct);

    /// <summary>Dönüş satırını bildirir.</summary>
    Task<KabisResult> ReportReturnAsync(PoolRecord record, ReturnForm form, CancellationToken ct);
}
