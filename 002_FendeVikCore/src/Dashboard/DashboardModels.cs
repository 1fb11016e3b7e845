namespace FendeVik.Core.Dashboard;

/// <summary>
/// Genel Bakış kartlarının özeti (PLAN §7).
/// </summary>
public sealed record DashboardSummary(
    int WaitingRentals, int WaitingReturns, int Retrying, int ReportedToday, int ErrorsToday)
{
    /// <summary>Havuz satırlarından + günlük loglardan özeti çıkarır.</summary>
    public static DashboardSummary From(
        IEnumerable<PoolRow> pending, IEnumerable<LogRow> logs, DateTime today)
    {
        // Materialized once because it is counted three times; a lazy source would otherwise be
        // enumerated repeatedly.
        var p = pending.ToList();
        // Only log rows on the same calendar day as today count; the time of day is ignored on
        // both sides.
        var l = logs.Where(x => x.Time.Date == today.Date).ToList();
        // A row that is retrying is also counted under its waiting state, so the cards can
        // overlap.
        return new DashboardSummary(
            p.Count(r => r.State == PoolRowState.RentalWaiting),
            p.Count(r => r.State == PoolRowState.ReturnWaiting),
            p.Count(r => r.IsRetrying),
            l.Count(x => x.Event is "CIKIS_BILDIRILDI" or "DONUS_BILDIRILDI"),
            l.Count(x => x.Level is "HATA"));
    }
}

/// <summary>Havuz satırının durumu.</summary>
public enum PoolRowState
{
    /// <summary>Çıkış bildirimi bekliyor.</summary>
    RentalWaiting = 0,
    /// <summary>Kirada.</summary>
    Rented = 1,
    /// <summary>Dönüş bildirimi bekliyor.</summary>
    ReturnWaiting = 2,
    /// <summary>Tamamlandı.</summary>
    Completed = 3,
    /// <summary>Bekletiliyor.</summary>
    Held = 4,
    /// <summary>Bilinmiyor.</summary>
    Unknown = 5
}
