/*
 * Integration tests against the firm test database. They cover how branches are read and chosen,
 * the dashboard's pending rows, log list and summary, how the MySQL log sink writes and cuts
 * values, and how the retention job deletes old rows for one license title. Log rows are written
 * through MySqlLogSink with the Entry helper and then checked with raw SQL.
 */
using FendeVik.Core.Dashboard;
using FendeVik.Core.Firm;
using FendeVik.Core.Logging;
using Microsoft.Extensions.Time.Testing;

namespace FendeVik.Tests;

public sealed class FirmAndLogTests : IDisposable
{
    private readonly TestDatabase _db = TestDatabase.Firm();

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// RunId is 40 characters so the sink test can show it stored cut to 32.
    /// </summary>
    private static LogEntry Entry(LogLevel level, string evt, DateTime at, string title = "PC-1", PoolRecordRef? record = null) =>
        new(level, "KABIS", evt, "mesaj " + evt, null, record, at)
        {
            BranchCode = "1001", MachineName = "MAKINE", LicenseTitle = title, RunId = new string('a', 40),
        };

    [Fact]
    public async Task Branches_are_read_once_per_code_and_resolved()
    {
        var repo = new MySqlFirmRepository(_db.ConnectionString);
        // An empty firm table resolves to Empty with no branch.
        Assert.Equal((BranchResolution.Empty, null), BranchSelector.Resolve(await repo.GetBranchesAsync(), "1001"));

        // The code with a leading space matches 1001, the repeated code keeps MERKEZ and drops the
        // second name, and the empty code is dropped, leaving one branch.
        _db.Execute("INSERT INTO firma (SUBE_KODU, SUBE) VALUES (' 1001', 'MERKEZ'), ('1001', 'İKİNCİ'), ('', 'BOŞ')");
        var single = await repo.GetBranchesAsync();
        Assert.Equal([new Branch("1001", "MERKEZ")], single);
        // A single branch is chosen automatically even when the previous code is unknown.
        Assert.Equal(BranchResolution.AutoSelected, BranchSelector.Resolve(single, "9").Kind);

        _db.Execute("INSERT INTO firma (SUBE_KODU, SUBE) VALUES ('2002', NULL)");
        var two = await repo.GetBranchesAsync();
        // A NULL name shows only the code, while a named branch shows "NAME (CODE)".
        Assert.Equal("2002", two[1].DisplayName);
        Assert.Equal("MERKEZ (1001)", two[0].DisplayName);
        // A known previous code is kept, while an unknown or null one needs the user to choose.
        Assert.Equal((BranchResolution.KeptPrevious, two[1]), BranchSelector.Resolve(two, "2002"));
        Assert.Equal((BranchResolution.NeedsChoice, null), BranchSelector.Resolve(two, "3003"));
        Assert.Equal((BranchResolution.NeedsChoice, null), BranchSelector.Resolve(two, null));
    }

    [Fact]
    public async Task Dashboard_lists_pending_rows_and_logs_and_sums_them_up()
    {
        var today = new DateTime(2026, 5, 1, 12, 0, 0);
        PoolRepositoryTests.AddRow(_db);
        PoolRepositoryTests.AddRow(_db, islem: "1", attempts: 2);
        // The rows with status "1" and with branch 2002 are left out of the pending list, so only
        // the first two remain.
        PoolRepositoryTests.AddRow(_db, durum: "1");
        PoolRepositoryTests.AddRow(_db, branch: "2002");
        // All rows get the same departure time, and a return date that the assertions expect to
        // read back as null.
        _db.Execute("UPDATE kabis_havuz SET CIKIS_TARIH = '2026-04-30', CIKIS_SAAT = '09:15:00', DONUS_TARIH = '1900-01-01'");

        var sink = new MySqlLogSink(_db.ConnectionString);
        await sink.WriteAsync([
            Entry(LogLevel.Bilgi, "CIKIS_BILDIRILDI", today.AddHours(-1)),
            Entry(LogLevel.Hata, "BEKLENMEYEN_HATA", today.AddHours(-2)),
            Entry(LogLevel.Ayrinti, "SAYFA_YUKLENDI", today.AddHours(-3)),
            Entry(LogLevel.Hata, "ESKI_HATA", today.AddDays(-1)),
        ]);
        _db.Execute("UPDATE kabis_log SET SUBE_KODU = '2002' WHERE OLAY = 'ESKI_HATA'");

        var dashboard = new DashboardRepository(_db.ConnectionString);
        var pending = await dashboard.ListPendingAsync("1001", 10);
        Assert.Equal([PoolRowState.RentalWaiting, PoolRowState.ReturnWaiting], pending.Select(p => p.State));
        Assert.Equal("Dönüş tekrar denenecek (2)", pending[1].StateText);
        Assert.Equal(new DateTime(2026, 4, 30, 9, 15, 0), pending[0].OutAt);
        Assert.Null(pending[0].ReturnAt);
        Assert.Equal("Ali Veli", pending[0].CustomerName);

        // Without detail, the detail-level entry is left out, and the rest come oldest first.
        var logs = await dashboard.ListLogsAsync("1001", "MAKINE", 10, includeDetail: false);
        Assert.Equal(["ESKI_HATA", "BEKLENMEYEN_HATA", "CIKIS_BILDIRILDI"], logs.Select(l => l.Event));
        Assert.Equal("Bilgi", logs[2].LevelText);
        var other = await dashboard.ListLogsAsync("1001", "BASKA", 10, includeDetail: true, categories: ["KABIS"]);
        Assert.Equal(3, other.Count);
        // Every entry here has category KABIS, so filtering by HAVUZ leaves nothing.
        Assert.Empty(await dashboard.ListLogsAsync("1001", "BASKA", 10, includeDetail: true, categories: ["HAVUZ"]));

        Assert.Equal(new DashboardSummary(1, 1, 1, 1, 1), DashboardSummary.From(pending, logs, today));
    }

    [Fact]
    public async Task Log_sink_writes_a_batch_with_codes_and_cut_values()
    {
        var sink = new MySqlLogSink(_db.ConnectionString);
        Assert.True(await sink.TableExistsAsync());
        var at = new DateTime(2026, 5, 1, 10, 0, 0);
        await sink.WriteAsync([
            Entry(LogLevel.Uyari, new string('E', 70), at, record: new PoolRecordRef(7, "K-7", "34ABC123", "10000000146")) with { FromBuffer = true },
            Entry(LogLevel.Ayrinti, "X", at) with { MachineName = "" },
        ]);

        Assert.Equal("UYARI", _db.Scalar("SELECT SEVIYE FROM kabis_log ORDER BY SN LIMIT 1"));
        Assert.Equal(60, _db.Scalar("SELECT LENGTH(OLAY) FROM kabis_log ORDER BY SN LIMIT 1"));
        Assert.Equal("7|K-7|34ABC123|10000000146|1|32", _db.Scalar(
            "SELECT CONCAT_WS('|', HAVUZ_SN, KONTRATNO, PLAKA, KIMLIK, TAMPONDAN, LENGTH(CALISMA_ID)) FROM kabis_log ORDER BY SN LIMIT 1"));
        Assert.Equal("AYRINTI", _db.Scalar("SELECT SEVIYE FROM kabis_log WHERE BILGISAYAR IS NULL"));

        _db.Execute("DROP TABLE kabis_log");
        Assert.False(await sink.TableExistsAsync());
    }

    [Fact]
    public async Task Retention_deletes_only_this_titles_rows_before_the_cutoff_day()
    {
        // The offset comes from the local time zone so GetLocalNow returns 15:00 on the fake day.
        var time = new FakeTimeProvider(new DateTimeOffset(2026, 5, 31, 15, 0, 0, TimeZoneInfo.Local.GetUtcOffset(new DateTime(2026, 5, 31))));
        var now = time.GetLocalNow().DateTime;
        await new MySqlLogSink(_db.ConnectionString).WriteAsync([
            Entry(LogLevel.Bilgi, "ESKI", now.Date.AddDays(-8)),
            Entry(LogLevel.Bilgi, "SINIRDA", now.Date.AddDays(-7)),
            Entry(LogLevel.Bilgi, "BASKA_PC", now.AddDays(-30), title: "PC-2"),
        ]);
        var log = new ListLogger();
        var days = 7;
        // The padded title still matches PC-1, because one row is deleted.
        var title = " PC-1 ";
        var job = new LogRetentionJob(new MySqlLogCleaner(_db.ConnectionString), () => days, () => title, time, log);

        Assert.Equal(1L, await job.RunOnceAsync(default));
        Assert.Equal("SINIRDA,BASKA_PC", _db.Scalar("SELECT GROUP_CONCAT(OLAY ORDER BY SN) FROM kabis_log"));
        Assert.True(log.Has("LOG_TEMIZLENDI"));

        // Zero days or an empty title gives null and deletes nothing.
        days = 0;
        Assert.Null(await job.RunOnceAsync(default));
        days = 7;
        title = "";
        Assert.Null(await job.RunOnceAsync(default));

        // Valid retention is 0, meaning off, or from 7 to 3650 days.
        Assert.True(LogRetention.IsValid(0) && LogRetention.IsValid(7) && LogRetention.IsValid(3650));
        Assert.False(LogRetention.IsValid(6) || LogRetention.IsValid(3651) || LogRetention.IsValid(-1));

        // An unreachable port makes the run return null and log LOG_TEMIZLEME_HATASI instead of
        // throwing.
        var failing = new LogRetentionJob(new MySqlLogCleaner("Server=127.0.0.1;Port=1;ConnectionTimeout=2"), () => 7, () => "PC-1", time, log);
        Assert.Null(await failing.RunOnceAsync(default));
        Assert.True(log.Has("LOG_TEMIZLEME_HATASI"));
    }
}
