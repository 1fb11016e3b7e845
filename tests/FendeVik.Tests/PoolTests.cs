/*
 * Runs the pool repository and the pool processor against a test MySQL database that holds
 * kabis_havuz rows. ClaimNextAsync picks the next eligible row for a branch and returns a lease
 * that keeps the row locked until the lease is disposed. The lease writes completion or failure,
 * and disposing it without a write leaves the row as it was. PoolProcessor claims a row, builds
 * its form, hands the form to an IKabisDriver and turns the driver's outcome into row updates,
 * events and log entries. A fake clock and a scripted driver make every outcome and time window
 * reproducible.
 */
using FendeVik.Core.Logging;
using FendeVik.Core.Pool;
using Microsoft.Extensions.Time.Testing;

namespace FendeVik.Tests;

public sealed class PoolRepositoryTests : IDisposable
{
    private readonly TestDatabase _db = TestDatabase.Firm();
    private readonly MySqlPoolRepository _repo;
    /// <summary>
    /// A fixed clock, against which the attempt timestamps written below are measured.
    /// </summary>
    private static readonly DateTime Now = new(2026, 5, 1, 10, 0, 0);

    public PoolRepositoryTests() => _repo = new MySqlPoolRepository(_db.ConnectionString);

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Shared with PoolProcessorTests. The row defaults to a pending rental (DURUM and ISLEM "0")
    /// in branch 1001 with a return km of 1800. The newest SN is returned, which relies on rows
    /// being added one at a time.
    /// </summary>
    internal static int AddRow(TestDatabase db, string branch = "1001", string durum = "0", string islem = "0",
        int attempts = 0, string? lastAttempt = null, string plate = "34 ABC 123", string identity = "10000000146", int? outKm = 1500)
    {
        db.Execute("""
            INSERT INTO kabis_havuz (KONTRATNO, PLAKA, DURUM, ISLEM, KIMLIK, CIKIS_KM, DONUS_KM, SUBE_KODU, DENEME_SAYISI, SON_DENEMEZAMANI, ADI, SOYADI)
            VALUES ('K-1', @plate, @durum, @islem, @kimlik, @km, 1800, @branch, @attempts, @last, 'Ali', 'Veli')
            """,
            ("@plate", plate), ("@durum", durum), ("@islem", islem), ("@kimlik", identity), ("@km", outKm),
            ("@branch", branch), ("@attempts", attempts), ("@last", lastAttempt));
        return Convert.ToInt32(db.Scalar("SELECT MAX(SN) FROM kabis_havuz"));
    }

    /// <summary>
    /// The column name is written into the SQL text, while the row number is bound as a parameter.
    /// Values come back as strings or null.
    /// </summary>
    private string? Col(int sn, string column) => _db.Scalar($"SELECT {column} FROM kabis_havuz WHERE SN = @sn", ("@sn", sn))?.ToString();

    [Fact]
    public async Task Claim_takes_the_eligible_row_and_a_second_claim_skips_the_locked_one()
    {
        // A row in another branch, a row with DURUM "1" and a row still inside its wait are never
        // claimed. skipped is kept out through the exclusion list.
        AddRow(_db, branch: "2002");
        AddRow(_db, durum: "1");
        AddRow(_db, attempts: 3, lastAttempt: "2026-05-01 09:57:00");   // 5-minute backoff not over
        var skipped = AddRow(_db);
        // Two attempts made two minutes before Now are already past their wait, so this row is
        // eligible and has the lowest SN still free.
        var first = AddRow(_db, attempts: 2, lastAttempt: "2026-05-01 09:58:00");
        // A timestamp that cannot be parsed does not hold the row back.
        var second = AddRow(_db, attempts: 1, lastAttempt: "bozuk");

        // lease stays open until the method ends, so its row stays locked and the second claim has
        // to move on to second.
        await using var lease = await _repo.ClaimNextAsync("1001", Now, [skipped]);
        Assert.Equal(first, lease!.Record.Sn);
        Assert.Equal(2, lease.Record.Attempts);
        Assert.True(lease.Record.IsRental);

        await using var next = await _repo.ClaimNextAsync("1001", Now, [skipped]);
        Assert.Equal(second, next!.Record.Sn);
        // With both eligible rows held, a third claim finds nothing and returns null.
        Assert.Null(await _repo.ClaimNextAsync("1001", Now, [skipped]));
    }

    [Fact]
    public async Task Lease_writes_completion_and_failure_and_rolls_back_when_left_open()
    {
        // Each claim below takes the lowest eligible SN, so the leases get the rows in insertion
        // order. failed is excluded after its failure so that the next claims reach held and then
        // open.
        var rental = AddRow(_db);
        var ret = AddRow(_db, islem: "1");
        var failed = AddRow(_db, plate: "06 XY 111");
        var held = AddRow(_db, plate: "06 XY 222");
        var open = AddRow(_db, plate: "06 XY 333");

        await using (var l = await _repo.ClaimNextAsync("1001", Now, []))
            await l!.CompleteRentalAsync("bildirildi", Now);
        await using (var l = await _repo.ClaimNextAsync("1001", Now, []))
            await l!.CompleteReturnAsync("dönüş", Now);
        await using (var l = await _repo.ClaimNextAsync("1001", Now, []))
            await l!.FailAsync(new string('x', 600), Now, hold: false);
        await using (var l = await _repo.ClaimNextAsync("1001", Now, [failed]))
            await l!.FailAsync("bekletme", Now, hold: true);
        // This lease is disposed without a write, so the rollback leaves open with DURUM "0", no
        // attempts and no description.
        await using (var l = await _repo.ClaimNextAsync("1001", Now, [failed]))
            Assert.Equal(open, l!.Record.Sn);

        Assert.Equal(("1", "1", "0"), (Col(rental, "DURUM"), Col(rental, "ISLEM"), Col(rental, "DENEME_SAYISI")));
        // A completed return sets both DURUM and ISLEM to "2".
        Assert.Equal(("2", "2"), (Col(ret, "DURUM"), Col(ret, "ISLEM")));
        Assert.Equal(("0", "1", 500), (Col(failed, "DURUM"), Col(failed, "DENEME_SAYISI"), Col(failed, "ACIKLAMA")!.Length));
        Assert.Equal("2026-05-01 10:00:00", Col(failed, "SON_DENEMEZAMANI"));
        Assert.Equal(("1", "0", "1"), (Col(held, "DURUM"), Col(held, "ISLEM"), Col(held, "DENEME_SAYISI")));
        Assert.Equal(("0", "0", null), (Col(open, "DURUM"), Col(open, "DENEME_SAYISI"), Col(open, "ACIKLAMA")));
    }

    [Fact]
    public async Task Phone_codes_come_from_both_tables_and_a_missing_table_is_passed_over()
    {
        // "+49" is taken without its plus, and "44" is dropped because "999" is not a known code.
        _db.Execute("INSERT INTO ulke_kodlari (ULKE_GSM_KODU, KABIS_ULKE_KODU) VALUES ('+49', '1'), ('44', '999')");
        _db.Execute("INSERT INTO ulke_tablo (ALANKODU, KABIS_ULKEKODU) VALUES (49, '5'), (33, '1')");
        // "90" appears in the result even though neither table holds it.
        var map = await _repo.LoadPhoneToEgmCountryAsync();
        // Only codes known to egm-kodlar.json are taken; the first source wins.
        Assert.Equal(new Dictionary<string, string> { ["49"] = "1", ["33"] = "1", ["90"] = "1" }, map);

        // Dropping the first table raises no error and the second table still loads. Its 49 → "5"
        // entry stays out because "5" is not a known code.
        _db.Execute("DROP TABLE ulke_kodlari");
        map = await _repo.LoadPhoneToEgmCountryAsync();
        Assert.Equal(new Dictionary<string, string> { ["33"] = "1", ["90"] = "1" }, map);
    }
}

public sealed class PoolProcessorTests : IDisposable
{
    private readonly TestDatabase _db = TestDatabase.Firm();
    /// <summary>
    /// The fake clock starts at the same moment as Now in the repository tests, so descriptions
    /// carry that time.
    /// </summary>
    private readonly FakeTimeProvider _time = new(new DateTimeOffset(2026, 5, 1, 10, 0, 0, TimeSpan.Zero));
    private readonly ListLogger _log = new();
    private readonly ScriptedDriver _driver = new();

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Records every form it receives and answers with Next, so a test sets Next before
    /// RunOnceAsync to choose the outcome.
    /// </summary>
    private sealed class ScriptedDriver : IKabisDriver
    {
        public KabisResult Next = new(KabisOutcome.Success, "tamam");
        public List<object> Forms { get; } = [];

        public Task<KabisResult> ReportRentalAsync(PoolRecord record, RentalForm form, CancellationToken ct)
        {
            Forms.Add(form);
            return Task.FromResult(Next);
        }

        public Task<KabisResult> ReportReturnAsync(PoolRecord record, ReturnForm form, CancellationToken ct)
        {
            Forms.Add(form);
            // A Cancelled result with the message "throw" makes the return path throw, which
            // simulates an unexpected error. The rental path never throws.
            return Next.Outcome == KabisOutcome.Cancelled && Next.Message == "throw"
                ? throw new InvalidOperationException("sayfa bozuk")
                : Task.FromResult(Next);
        }
    }

    /// <summary>
    /// The branch "1001", the retry maximum and session readiness are passed as delegates. The
    /// country map is CountryCodeMap.Minimal.
    /// </summary>
    private PoolProcessor Processor(int maxRetry = 2, bool ready = true) =>
        new(new MySqlPoolRepository(_db.ConnectionString), _driver, CountryCodeMap.Minimal,
            () => "1001", () => maxRetry, () => ready, _time, _log);

    private string? Col(int sn, string column) => _db.Scalar($"SELECT {column} FROM kabis_havuz WHERE SN = @sn", ("@sn", sn))?.ToString();

    [Fact]
    public async Task Success_and_already_done_complete_the_record()
    {
        var rental = PoolRepositoryTests.AddRow(_db);
        var ret = PoolRepositoryTests.AddRow(_db, islem: "1");
        var busy = new List<PoolRecord?>();
        var processor = Processor();
        // Busy is raised with the claimed record before the work and with null after it.
        processor.Busy += busy.Add;

        // RunOnceAsync returns true when it claimed a row and false when no row was eligible. The
        // rental has the lower SN, so it goes first.
        Assert.True(await processor.RunOnceAsync(default));
        _driver.Next = new KabisResult(KabisOutcome.AlreadyDone, "zaten");
        Assert.True(await processor.RunOnceAsync(default));
        Assert.False(await processor.RunOnceAsync(default));

        Assert.Equal("1", Col(rental, "DURUM"));
        Assert.Equal("2", Col(ret, "DURUM"));
        // AlreadyDone completes the return just as success would, and its description starts with
        // the clock time in brackets.
        Assert.StartsWith("[2026-05-01 10:00] KABİS'te zaten yapılmış", Col(ret, "ACIKLAMA"));
        Assert.IsType<RentalForm>(_driver.Forms[0]);
        // The return form gets the normalised plate and the return km 1800 that AddRow writes.
        Assert.Equal(new ReturnForm("34ABC123", "1800"), _driver.Forms[1]);
        // Two events per processed row, and none for the run that found nothing.
        Assert.Equal([rental, null, ret, null], busy.Select(b => (int?)b?.Sn));
        Assert.True(_log.Has("CIKIS_BILDIRILDI") && _log.Has("DONUS_BILDIRILDI"));
    }

    [Fact]
    public async Task Rejection_counts_an_attempt_and_holds_at_the_maximum()
    {
        // One earlier attempt an hour before the clock keeps the row eligible, and the rejection
        // brings the count to 2.
        var sn = PoolRepositoryTests.AddRow(_db, attempts: 1, lastAttempt: "2026-05-01 09:00:00");
        _driver.Next = new KabisResult(KabisOutcome.Rejected, "KABİS reddetti");
        var alerts = new List<PoolAlert>();
        var holds = new List<PoolHold>();
        var processor = Processor(maxRetry: 2);
        processor.Alert += alerts.Add;
        processor.Held += holds.Add;

        // The second attempt equals maxRetry 2, so the row is held. It gets DURUM "1", an alert
        // flagged Held, and a PoolHold carrying both counts and the driver's message.
        Assert.True(await processor.RunOnceAsync(default));

        Assert.Equal(("1", "2"), (Col(sn, "DURUM"), Col(sn, "DENEME_SAYISI")));
        Assert.True(Assert.Single(alerts).Held);
        var hold = Assert.Single(holds);
        Assert.Equal((2, 2, "KABİS reddetti"), (hold.Attempts, hold.MaxRetry, hold.Message));
        Assert.True(_log.Has("BEKLETMEYE_ALINDI"));
    }

    [Fact]
    public async Task A_record_that_cannot_be_built_or_throws_is_rejected_without_hold_below_the_maximum()
    {
        // A null out km makes BuildRental fail, so this row never reaches the driver and only the
        // return form is recorded.
        var bad = PoolRepositoryTests.AddRow(_db, outKm: null);
        var ret = PoolRepositoryTests.AddRow(_db, islem: "1");
        _driver.Next = new KabisResult(KabisOutcome.Cancelled, "throw");
        var alerts = new List<PoolAlert>();
        // With maxRetry 0 neither failure holds its row, and both rows stay at DURUM "0" with one
        // attempt.
        var processor = Processor(maxRetry: 0);
        processor.Alert += alerts.Add;

        Assert.True(await processor.RunOnceAsync(default));
        Assert.True(await processor.RunOnceAsync(default));

        Assert.Equal(("0", "1"), (Col(bad, "DURUM"), Col(bad, "DENEME_SAYISI")));
        Assert.Contains("Çıkış KM boş", Col(bad, "ACIKLAMA"));
        Assert.Equal(("0", "1"), (Col(ret, "DURUM"), Col(ret, "DENEME_SAYISI")));
        // The exception text becomes the row's description and is logged as an unexpected error.
        Assert.Contains("sayfa bozuk", Col(ret, "ACIKLAMA"));
        Assert.All(alerts, a => Assert.False(a.Held));
        Assert.True(_log.Has("BEKLENMEYEN_HATA"));
        Assert.Single(_driver.Forms);
    }

    [Fact]
    public async Task Cancelled_cools_the_record_down_and_session_lost_leaves_it_untouched()
    {
        var sn = PoolRepositoryTests.AddRow(_db);
        var processor = Processor();

        // SessionLost still counts as a processed run but writes nothing to the row.
        _driver.Next = new KabisResult(KabisOutcome.SessionLost, "oturum yok");
        Assert.True(await processor.RunOnceAsync(default));
        Assert.Equal(("0", "0", null), (Col(sn, "DURUM"), Col(sn, "DENEME_SAYISI"), Col(sn, "ACIKLAMA")));

        _driver.Next = new KabisResult(KabisOutcome.Cancelled, "onaylanmadı");
        // Cancelled counts no attempt, yet the row is not claimed again until CancelledCooldown
        // has passed on the clock.
        Assert.True(await processor.RunOnceAsync(default));
        Assert.False(await processor.RunOnceAsync(default));   // cooling down
        _time.Advance(PoolProcessor.CancelledCooldown);
        _driver.Next = new KabisResult(KabisOutcome.Success, "tamam");
        // After the cooldown the row is claimed again and succeeds, still with zero attempts.
        Assert.True(await processor.RunOnceAsync(default));
        Assert.Equal("1", Col(sn, "DURUM"));
        Assert.Equal("0", Col(sn, "DENEME_SAYISI"));
    }

    [Fact]
    public async Task Nothing_is_claimed_while_the_session_is_not_ready()
    {
        PoolRepositoryTests.AddRow(_db);
        // When the session is not ready, RunOnceAsync returns false without claiming a row or
        // calling the driver, even though an eligible row exists.
        Assert.False(await Processor(ready: false).RunOnceAsync(default));
        Assert.Empty(_driver.Forms);
    }
}
