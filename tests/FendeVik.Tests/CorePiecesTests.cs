/*
 * Tests settings persistence across store instances, recipient normalization and de-duplication,
 * the email channel against a local SMTP server, the logger's buffering while its sink fails, and
 * the keep-alive scheduler's timing under fake time. The settings tests write real files in
 * temporary folders. The logger test needs the firm test database.
 */
using FendeVik.Core.Firm;
using FendeVik.Core.Logging;
using FendeVik.Core.Notifications;
using FendeVik.Core.Pool;
using FendeVik.Core.Session;
using FendeVik.Core.Settings;
using Microsoft.Extensions.Time.Testing;

namespace FendeVik.Tests;

public sealed class SettingsTests
{
    /// <summary>
    /// xUnit builds a new class instance per test, so each test gets its own temporary folder; the
    /// extra subfolder does not exist yet, which forces Set to create it.
    /// </summary>
    private readonly string _path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "ayarlar", "settings.json");

    [Fact]
    public void Settings_survive_a_new_store_and_unset_values_read_as_defaults()
    {
        var store = new SettingsStore(_path);
        // A fresh store must give the fallbacks: no branch, zeros and falses, no firm database and
        // the default policy.
        Assert.Null(AppSettings.GetBranch(store));
        Assert.Equal((0, false, 0, false), (AppSettings.GetMaxRetry(store), AppSettings.GetConfirmBeforeSubmit(store),
            AppSettings.GetLogRetentionDays(store), AppSettings.IsSetupCompleted(store)));
        Assert.Null(AppSettings.GetFirmDatabase(store));
        Assert.Equal(RemoteLoginPolicy.Default, RemoteLoginSettings.GetRemoteLoginPolicy(store));

        AppSettings.SetBranch(store, new Branch("1001", "MERKEZ"));
        AppSettings.SetMaxRetry(store, 5);
        AppSettings.SetConfirmBeforeSubmit(store, true);
        AppSettings.SetLogRetentionDays(store, 30);
        AppSettings.MarkSetupCompleted(store);
        var policy = new RemoteLoginPolicy(15, 20, 4, false, null);
        RemoteLoginSettings.SetRemoteLoginPolicy(store, policy);
        // The firm database keys are written straight to the store; no password is set, so
        // GetFirmDatabase later reads it as empty.
        store.Set(SettingsKeys.FirmDbHost, "db.firma.test");
        store.SetInt(SettingsKeys.FirmDbPort, 3307);
        store.Set(SettingsKeys.FirmDbName, "magaza");
        store.Set(SettingsKeys.FirmDbUser, "kabis");

        // A second store on the same path proves the values come from the file, not from the first
        // instance's memory.
        var reopened = new SettingsStore(_path);
        Assert.Equal(new Branch("1001", "MERKEZ"), AppSettings.GetBranch(reopened));
        Assert.Equal((5, true, 30, true), (AppSettings.GetMaxRetry(reopened), AppSettings.GetConfirmBeforeSubmit(reopened),
            AppSettings.GetLogRetentionDays(reopened), AppSettings.IsSetupCompleted(reopened)));
        Assert.Equal(policy, RemoteLoginSettings.GetRemoteLoginPolicy(reopened));
        // The null DailyAt was saved as an empty string, not removed.
        Assert.Equal("", reopened.Get(SettingsKeys.RemoteDailyAt));
        // The expected text joins user, host, port and database name, showing the stored port 3307
        // overrode the 3306 default.
        Assert.Equal("kabis@db.firma.test:3307/magaza", AppSettings.GetFirmDatabase(reopened)!.ToString());

        RemoteLoginSettings.SetRemoteLoginPolicy(reopened, policy with { DailyAt = new TimeOnly(7, 5) });
        Assert.Equal("07:05", reopened.Get(SettingsKeys.RemoteDailyAt));
        Assert.Equal(new TimeOnly(7, 5), RemoteLoginSettings.GetRemoteLoginPolicy(reopened).DailyAt);

        // Null removes the key; SetSecret with null removes without calling DPAPI, and a third
        // store confirms the removal reached the file.
        reopened.Set(SettingsKeys.FirmDbUser, null);
        reopened.SetSecret(SettingsKeys.FirmDbPassword, null);
        Assert.Null(new SettingsStore(_path).Get(SettingsKeys.FirmDbUser));
    }

    [Fact]
    public void Recipients_are_normalized_filtered_by_kind_and_kept_once_per_value()
    {
        // A leading 0, a bare ten-digit number with punctuation and a spaced +90 form all give the
        // same plus-prefixed value; a different country code written with + keeps its own digits.
        Assert.Equal("+905321112233", new NotificationRecipient("0532 111 22 33", null, true, true).Normalize()!.Value);
        Assert.Equal("+905321112233", new NotificationRecipient("(532) 111-22-33", null, true, true).Normalize()!.Value);
        Assert.Equal("+905321112233", new NotificationRecipient("+90 532 111 22 33", null, true, true).Normalize()!.Value);
        Assert.Equal("+491701234567", new NotificationRecipient("+49 170 1234567", null, true, true).Normalize()!.Value);
        // The email is trimmed and lowercased and the blank name becomes null; the first flag
        // allows SessionDropped and the second allows RetryExhausted.
        var mail = new NotificationRecipient(" Ali@Firma.Test ", "  ", true, false).Normalize()!;
        Assert.Equal(("ali@firma.test", null, true), (mail.Value, mail.Name, mail.IsEmail));
        Assert.True(mail.Accepts(NotificationKind.SessionDropped));
        Assert.False(mail.Accepts(NotificationKind.RetryExhausted));
        // Each of these malformed phones or emails normalizes to null.
        foreach (var bad in new[] { "0212 111", "ali@firma", "ali firma.test", "12345678901", "+90+532", "05x2 111 22 33" })
            Assert.Null(new NotificationRecipient(bad, null, true, true).Normalize());

        var store = new SettingsStore(_path);
        Assert.Empty(NotificationRecipientList.Load(store));
        // Two emails differing only in case count as one value; the first entry is kept with its
        // name and flags, and the second is dropped.
        NotificationRecipientList.Save(store, [
            new("ali@firma.test", "Ali", true, false),
            new("ALI@firma.test", "Ali 2", false, true),
            new("+905321112233", null, false, true),
        ]);
        var loaded = NotificationRecipientList.Load(new SettingsStore(_path));
        Assert.Equal([new("ali@firma.test", "Ali", true, false), new("+905321112233", null, false, true)], loaded);
    }
}

public sealed class EmailChannelTests : IDisposable
{
    private readonly TestSmtpServer _smtp = new();

    public void Dispose() => _smtp.Dispose();

    /// <summary>
    /// The hold's record uses plate 34ABC123 and contract K-3, and its attempt count gives the "4
    /// denemede" the body must contain.
    /// </summary>
    private static PoolHold Hold() => new(new PoolRecord { Sn = 3, Plate = "34ABC123", ContractNo = "K-3", Status = "0", Operation = "1" },
        4, 4, "Araç bulunamadı");

    [Fact]
    public async Task Email_goes_to_the_recipients_that_accept_the_kind()
    {
        // Only the first entry is an email that accepts RetryExhausted; the second refuses that
        // kind and the phone is not an email, so exactly one mail goes out.
        var channel = new EmailNotificationChannel(_smtp.Options(), () => [
            new("ali@firma.test", "Ali", true, true),
            new("veli@firma.test", null, true, false),
            new("+905321112233", null, true, true),
        ]);
        var message = NotificationTemplates.RetryExhausted(Hold(), "Örnek Oto", "MERKEZ");

        var result = await channel.SendAsync(message);

        Assert.Equal(new NotificationResult("E-posta", true, null, 1), result);
        var mail = Assert.Single(_smtp.Messages);
        Assert.Equal("ali@firma.test", mail.To.Mailboxes.Single().Address);
        Assert.Contains("34ABC123", mail.Subject);
        Assert.Contains("4 denemede", mail.TextBody);
        Assert.Contains("Araç bulunamadı", mail.TextBody);
    }

    [Fact]
    public async Task A_refused_address_is_skipped_and_the_others_still_get_the_mail()
    {
        // The server refuses one address; the channel still reports success, counts the one
        // delivered mail and names the refused address in Error.
        _smtp.Refused.Add("yok@firma.test");
        var channel = new EmailNotificationChannel(_smtp.Options(), () => [
            new("yok@firma.test", null, true, true),
            new("ali@firma.test", null, true, true),
        ]);

        var result = await channel.SendAsync(NotificationTemplates.Test(NotificationKind.SessionDropped, "Örnek Oto", "MERKEZ"));

        Assert.True(result.Success);
        Assert.Equal(1, result.Sent);
        Assert.Contains("yok@firma.test", result.Error);
        Assert.Equal("ali@firma.test", Assert.Single(_smtp.Messages).To.Mailboxes.Single().Address);
    }

    [Fact]
    public async Task No_recipient_fails_without_error_and_a_failed_send_carries_its_message()
    {
        var test = NotificationTemplates.Test(NotificationKind.SessionDropped, "Örnek Oto", "MERKEZ");
        // No recipient accepts SessionDropped, so the result is a failure with a null error and
        // zero sent, the "no recipient" case NotificationResult describes.
        var none = new EmailNotificationChannel(_smtp.Options(), () => [new("ali@firma.test", null, false, true)]);
        Assert.Equal(new NotificationResult("E-posta", false, null, 0), await none.SendAsync(test));

        // A wrong password makes the server reject the login, so the result fails with error text
        // and no mail is delivered.
        var wrongPassword = new EmailNotificationChannel(
            new() { Server = "127.0.0.1", Port = _smtp.Port, UserName = "posta", Password = "yanlis", SenderEmail = "a@b.test", UseSsl = false },
            () => [new("ali@firma.test", null, true, true)]);
        var failed = await wrongPassword.SendAsync(test);
        Assert.False(failed.Success);
        Assert.False(string.IsNullOrEmpty(failed.Error));
        Assert.Empty(_smtp.Messages);
    }
}

public sealed class AppLoggerTests : IDisposable
{
    private readonly TestDatabase _db = TestDatabase.Firm();

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Counts write attempts, failed ones included, through finally; Interlocked is used because
    /// the logger calls the sink off the test thread.
    /// </summary>
    private sealed class CountingSink(ILogSink inner) : ILogSink
    {
        public int Calls;

        public async Task WriteAsync(IReadOnlyList<LogEntry> entries, CancellationToken ct = default)
        {
            try { await inner.WriteAsync(entries, ct); }
            finally { Interlocked.Increment(ref Calls); }
        }
    }

    [Fact]
    public async Task Lines_wait_for_the_sink_and_a_failed_batch_lands_later_from_the_buffer()
    {
        var settings = new SettingsStore(Path.Combine(Directory.CreateTempSubdirectory().FullName, "s.json"));
        // The branch code and license title are stamped on each entry, and the assertions later
        // find them in the database row.
        settings.Set(SettingsKeys.BranchCode, "1001");
        settings.Set(SettingsKeys.LicenseTitle, "Merkez PC");
        var sink = new CountingSink(new MySqlLogSink(_db.ConnectionString));
        var logger = new AppLogger(settings, "1.2.3");

        // This line is logged before any sink is attached, so the logger must hold it.
        logger.Info("UYGULAMA", "BASLADI", "önce", new PoolRecordRef(5, "K-5", "34ABC123", "10000000146"));
        await Task.Delay(200);
        // Renaming the table makes the first batch write fail.
        _db.Execute("RENAME TABLE kabis_log TO kabis_log_yok");
        logger.AttachSink(sink);
        // Waits up to 100 × 50 ms, or 5 s, for the first write attempt.
        for (var i = 0; i < 100 && sink.Calls == 0; i++) await Task.Delay(50);
        Assert.Equal(1, sink.Calls);
        logger.Error("KABIS", "HATA_OLDU", "sonra", new InvalidOperationException("bozuk"));
        // With the table restored, Dispose must write both the held line and the error line.
        _db.Execute("RENAME TABLE kabis_log_yok TO kabis_log");
        logger.Dispose();

        // The early line arrives with TAMPONDAN set to 1, which marks that it was written from the
        // buffer after the failed batch.
        Assert.Equal("BILGI|önce|5|10000000146|1001|Merkez PC|1.2.3|1|" + Environment.MachineName, _db.Scalar(
            "SELECT CONCAT_WS('|', SEVIYE, MESAJ, HAVUZ_SN, KIMLIK, SUBE_KODU, LISANS_BASLIK, UYGULAMA_SURUMU, TAMPONDAN, BILGISAYAR) FROM kabis_log WHERE OLAY = 'BASLADI'"));
        Assert.Equal(logger.RunId, _db.Scalar("SELECT CALISMA_ID FROM kabis_log WHERE OLAY = 'BASLADI'"));
        Assert.Equal(32, logger.RunId.Length);
        Assert.Contains("bozuk", (string)_db.Scalar("SELECT DETAY FROM kabis_log WHERE OLAY = 'HATA_OLDU'")!);
        Assert.Equal("HATA", _db.Scalar("SELECT SEVIYE FROM kabis_log WHERE OLAY = 'HATA_OLDU'"));
    }
}

public sealed class KeepAliveSchedulerTests
{
    [Fact]
    public async Task Ticks_come_between_the_intervals_errors_are_reported_and_cancel_ends_quietly()
    {
        // Delays created with this provider finish only when Advance moves the fake clock past
        // them.
        var time = new FakeTimeProvider();
        var scheduler = new KeepAliveScheduler(time);
        var ticks = new List<DateTimeOffset>();
        var errors = new List<Exception>();
        using var cts = new CancellationTokenSource();
        var run = scheduler.RunAsync(_ =>
        {
            ticks.Add(time.GetUtcNow());
            // The first tick fails, so the error must reach onError while the loop goes on.
            return ticks.Count == 1 ? Task.FromException(new InvalidOperationException("ilk")) : Task.CompletedTask;
        }, errors.Add, cts.Token);

        // Moving to 89 s, which is below the 90 s minimum, cannot end any random wait.
        time.Advance(scheduler.MinInterval - TimeSpan.FromSeconds(1));
        await Task.Delay(50);
        Assert.Empty(ticks);
        // This adds 151 s, for 240 s in all; NextDouble is below 1, so every wait is shorter than
        // 240 s and the first tick must fire.
        time.Advance(scheduler.MaxInterval - scheduler.MinInterval + TimeSpan.FromSeconds(1));
        for (var n = 0; n < 500 && ticks.Count == 0; n++) await Task.Delay(10);
        Assert.Single(ticks);
        // Another 240 s covers any second wait, however it was drawn.
        time.Advance(scheduler.MaxInterval);
        for (var n = 0; n < 500 && ticks.Count == 1; n++) await Task.Delay(10);
        Assert.Equal(2, ticks.Count);
        Assert.Equal("ilk", Assert.Single(errors).Message);

        // Cancelling during the delay throws OperationCanceledException, which the filter turns
        // into a plain return, so the task completes successfully.
        cts.Cancel();
        await run.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(run.IsCompletedSuccessfully);
    }
}
