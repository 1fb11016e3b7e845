/*
 * Drives RemoteLoginCoordinator through a dropped portal session, using a test database store, a
 * scripted browser, a recording notifier and a fake clock. After a drop the coordinator opens a
 * request row and sends a link that carries a token. On each TickAsync it reads what the page
 * stored for that row, passes credentials or a code to the browser, and moves the row through its
 * statuses. The tests cover the delay before the first link, login by credentials and code,
 * rejected credentials, a lost code screen, expiry, failed delivery, store failure, the daily
 * reminder, and closing on login or exit.
 */
using FendeVik.Core.Licensing;
using FendeVik.Core.Notifications;
using FendeVik.Core.Session;
using FendeVik.Remote;
using Microsoft.Extensions.Time.Testing;

namespace FendeVik.Tests;

public sealed class RemoteLoginCoordinatorTests : IDisposable
{
    private readonly TestDatabase _db = TestDatabase.License();
    private readonly MySqlRemoteLoginRepository _store;
    /// <summary>
    /// The clock starts at 08:00 UTC, one hour before the reminder time used in the daily reminder
    /// test.
    /// </summary>
    private readonly FakeTimeProvider _time = new(new DateTimeOffset(2026, 5, 1, 8, 0, 0, TimeSpan.Zero));
    private readonly TestBrowser _browser = new();
    private readonly ListLogger _log = new();
    private readonly List<NotificationMessage> _sent = [];
    /// <summary>
    /// The first number is the minutes after a drop before the first link, and the second appears
    /// in the message as "10 dakika". The policy is passed as a delegate, so replacing this field
    /// changes what the coordinator sees.
    /// </summary>
    private RemoteLoginPolicy _policy = new(5, 10, 3, true);
    /// <summary>
    /// Switches the fake notifier between a delivered result and a failed one.
    /// </summary>
    private bool _deliver = true;
    private readonly RemoteLoginCoordinator _coordinator;

    public RemoteLoginCoordinatorTests()
    {
        _store = new MySqlRemoteLoginRepository(_db.ConnectionString);
        var options = new RemoteLoginOptions { PageUrl = "https://uzak.firma.test/giris" };
        // The options supply the page URL that links are built from. The context's values reach
        // the message parameters and the stored row, for example Computer "PC-1".
        _coordinator = new RemoteLoginCoordinator(_store, _browser, Notify, options, () => _policy,
            () => new RemoteLoginContext("LIS-1", "Örnek Oto", "MERKEZ", "PC-1", PortalProfile.Kabis.DisplayName),
            _time, _log);
    }

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Records each message and reports one e-mail channel result whose success and delivered count
    /// follow _deliver.
    /// </summary>
    private Task<IReadOnlyList<NotificationResult>> Notify(NotificationMessage message, CancellationToken ct)
    {
        _sent.Add(message);
        return Task.FromResult<IReadOnlyList<NotificationResult>>(
            [new NotificationResult("E-posta", _deliver, null, _deliver ? 1 : 0)]);
    }

    /// <summary>
    /// Each submission dequeues the next queued attempt, so a test must enqueue one before every
    /// tick that submits, or Dequeue throws. Received holds "user/password" for credentials and the
    /// bare code for codes, Step is what CurrentStepAsync returns, and Restarts counts RestartAsync
    /// calls.
    /// </summary>
    private sealed class TestBrowser : IRemoteLoginBrowser
    {
        public LoginStep Step = LoginStep.Credentials;
        public Queue<LoginAttempt> Attempts { get; } = new();
        public List<string> Received { get; } = [];
        public int Restarts;

        public Task<LoginAttempt> SubmitCredentialsAsync(RemoteCredentials credentials, CancellationToken ct)
        {
            Received.Add(credentials.UserName + "/" + credentials.Password);
            return Task.FromResult(Attempts.Dequeue());
        }

        public Task<LoginAttempt> SubmitCodeAsync(string code, CancellationToken ct)
        {
            Received.Add(code);
            return Task.FromResult(Attempts.Dequeue());
        }

        public Task<LoginStep> CurrentStepAsync(CancellationToken ct) => Task.FromResult(Step);

        public Task RestartAsync(CancellationToken ct)
        {
            Restarts++;
            return Task.CompletedTask;
        }
    }

    private string Status(long sn) => (string)_db.Scalar("SELECT DURUM FROM kabis_uzak_giris WHERE SN = @sn", ("@sn", sn))!;

    /// <summary>The session was up, then dropped, and the first link went out after the policy's delay.</summary>
    private async Task<long> DropAndSendAsync()
    {
        // LoggedIn before Dropped makes this the drop of a running session, which is timed from
        // NotifyAfterMinutes. A Dropped with no earlier LoggedIn waits StartupDelay instead, as in
        // the store failure test.
        _coordinator.OnSessionState(SessionState.LoggedIn);
        _coordinator.OnSessionState(SessionState.Dropped);
        _time.Advance(TimeSpan.FromMinutes(_policy.NotifyAfterMinutes));
        await _coordinator.TickAsync(SessionState.Dropped);
        // ActiveSn is the SN of the request row that is now open.
        return _coordinator.ActiveSn!.Value;
    }

    [Fact]
    public async Task The_link_goes_out_after_the_delay_and_carries_a_token_the_page_can_find()
    {
        _coordinator.OnSessionState(SessionState.LoggedIn);
        _coordinator.OnSessionState(SessionState.Dropped);
        // Four minutes is one short of the policy's five, so no link goes out yet. The fifth
        // minute sends it.
        _time.Advance(TimeSpan.FromMinutes(4));
        await _coordinator.TickAsync(SessionState.Dropped);
        Assert.Empty(_sent);

        _time.Advance(TimeSpan.FromMinutes(1));
        await _coordinator.TickAsync(SessionState.Dropped);
        var message = Assert.Single(_sent);
        Assert.Equal(NotificationKind.SessionDropped, message.Kind);
        // The link is the page URL with the raw token as parameter t, and the stored row is found
        // through the token's hash.
        Assert.Equal("https://uzak.firma.test/giris?t=" + message.LinkToken, message.Link);
        // The parameters are the context's company, branch and computer values followed by the
        // policy's second number as minutes.
        Assert.Equal(["Örnek Oto", "MERKEZ", "PC-1", "10 dakika"], message.Parameters);
        var view = await _store.FindAsync(RemoteLoginToken.Hash(message.LinkToken!));
        Assert.Equal((_coordinator.ActiveSn, "BEKLIYOR", "PC-1"), (view!.Sn, view.Status, view.Computer));
        Assert.Equal(1, _coordinator.SendCount);

        // Only the first automatic link of a drop is sent by the tick itself.
        await _coordinator.TickAsync(SessionState.Dropped);
        Assert.Single(_sent);
    }

    [Fact]
    public async Task Credentials_and_then_a_code_from_the_page_log_in()
    {
        var sn = await DropAndSendAsync();
        var hash = RemoteLoginToken.Hash(_sent[0].LinkToken!);
        var publicKey = (await _store.FindAsync(hash))!.PublicKey;

        // The page encrypts a JSON body with u and p under the row's public key. The next tick
        // turns it into the "ali/s1" submission the browser receives.
        Assert.True(await _store.SubmitCredentialsAsync(hash, RemoteLoginKey.Encrypt(publicKey, """{"u":"ali","p":"s1"}""")));
        _browser.Attempts.Enqueue(new LoginAttempt(LoginStep.Code, null));
        // A Code step from the browser moves the row to KOD_BEKLENIYOR.
        await _coordinator.TickAsync(SessionState.Dropped);
        Assert.Equal("KOD_BEKLENIYOR", Status(sn));

        _browser.Step = LoginStep.Code;
        // A code screen with no code submitted yet leaves the row waiting and takes no queued
        // attempt.
        await _coordinator.TickAsync(SessionState.Dropped);   // the code screen is still there
        Assert.True(await _store.SubmitCodeAsync(hash, RemoteLoginKey.Encrypt(publicKey, """{"c":"123456"}""")));
        _browser.Attempts.Enqueue(new LoginAttempt(LoginStep.LoggedIn, null));
        // Reaching LoggedIn marks the row TAMAM and clears ActiveSn.
        await _coordinator.TickAsync(SessionState.Dropped);

        Assert.Equal("TAMAM", Status(sn));
        Assert.Equal(["ali/s1", "123456"], _browser.Received);
        Assert.Null(_coordinator.ActiveSn);
        Assert.True(_log.Has("UZAK_GIRIS_TAMAM"));
    }

    [Fact]
    public async Task Rejected_credentials_keep_the_request_and_a_lost_code_screen_asks_again()
    {
        var sn = await DropAndSendAsync();
        var hash = RemoteLoginToken.Hash(_sent[0].LinkToken!);
        var publicKey = (await _store.FindAsync(hash))!.PublicKey;

        await _store.SubmitCredentialsAsync(hash, RemoteLoginKey.Encrypt(publicKey, """{"u":"ali","p":"yanlis"}"""));
        // The browser's error text is stored on the row, which goes back to BEKLIYOR so the page
        // can send credentials again.
        _browser.Attempts.Enqueue(new LoginAttempt(LoginStep.Credentials, "Hatalı şifre"));
        await _coordinator.TickAsync(SessionState.Dropped);
        Assert.Equal("BEKLIYOR", Status(sn));
        Assert.Contains("Hatalı şifre", (await _store.GetAsync(sn))!.Message);

        await _store.SubmitCredentialsAsync(hash, RemoteLoginKey.Encrypt(publicKey, """{"u":"ali","p":"s1"}"""));
        _browser.Attempts.Enqueue(new LoginAttempt(LoginStep.Code, null));
        await _coordinator.TickAsync(SessionState.Dropped);
        // The browser no longer shows the code screen. After CodeScreenMissLimit such ticks the
        // row returns to BEKLIYOR with the expiry message, and the browser is restarted once.
        _browser.Step = LoginStep.Message;
        for (var i = 0; i < RemoteLoginCoordinator.CodeScreenMissLimit; i++)
            await _coordinator.TickAsync(SessionState.Dropped);
        Assert.Equal("BEKLIYOR", Status(sn));
        Assert.Equal(RemoteLoginCoordinator.CodeScreenExpiredMessage, (await _store.GetAsync(sn))!.Message);
        Assert.Equal(1, _browser.Restarts);
    }

    [Fact]
    public async Task An_expired_link_is_renewed_and_a_failed_delivery_closes_the_request()
    {
        var first = await DropAndSendAsync();
        // SON_GECERLILIK is compared in UTC, so setting it one second in the past expires the
        // link.
        _db.Execute("UPDATE kabis_uzak_giris SET SON_GECERLILIK = UTC_TIMESTAMP() - INTERVAL 1 SECOND");
        // The expired row becomes SURE_DOLDU, a new row and link replace it, and the browser is
        // restarted.
        await _coordinator.TickAsync(SessionState.Dropped);

        Assert.Equal("SURE_DOLDU", Status(first));
        var second = _coordinator.ActiveSn!.Value;
        Assert.NotEqual(first, second);
        Assert.Equal(2, _coordinator.SendCount);
        Assert.Equal(1, _browser.Restarts);

        _deliver = false;
        _db.Execute("UPDATE kabis_uzak_giris SET SON_GECERLILIK = UTC_TIMESTAMP() - INTERVAL 1 SECOND WHERE SN = @sn", ("@sn", second));
        // When no channel delivers, the new row is marked HATA and ActiveSn is cleared. SendCount
        // stays at 2, so it counts only delivered sends.
        await _coordinator.TickAsync(SessionState.Dropped);
        Assert.Null(_coordinator.ActiveSn);
        Assert.Equal("HATA", (string)_db.Scalar("SELECT DURUM FROM kabis_uzak_giris ORDER BY SN DESC LIMIT 1")!);
        Assert.Equal(2, _coordinator.SendCount);
        // The log detail names the channel and adds the text used when the result carries no
        // error.
        Assert.Contains(_log.Entries, e => e.Event == "UZAK_GIRIS_BILDIRIM_GITMEDI" && e.Detail == "E-posta: alıcı yok");

        // A failed send is tried again after RetryAfterFailure.
        _deliver = true;
        _time.Advance(RemoteLoginPolicy.RetryAfterFailure);
        await _coordinator.TickAsync(SessionState.Dropped);
        Assert.NotNull(_coordinator.ActiveSn);
        Assert.Equal(3, _coordinator.SendCount);
    }

    [Fact]
    public async Task A_store_failure_on_an_automatic_send_gives_the_slot_back_and_is_retried()
    {
        // With no earlier LoggedIn, the drop is timed from StartupDelay.
        _coordinator.OnSessionState(SessionState.Dropped);
        _time.Advance(RemoteLoginCoordinator.StartupDelay);
        // Renaming the table makes the store fail during this one tick only.
        _db.Execute("RENAME TABLE kabis_uzak_giris TO kabis_uzak_giris_yok");
        await _coordinator.TickAsync(SessionState.Dropped);
        _db.Execute("RENAME TABLE kabis_uzak_giris_yok TO kabis_uzak_giris");
        // The failure counts no send and leaves no open request. The next automatic send is then
        // tried after RetryAfterFailure.
        Assert.Null(_coordinator.ActiveSn);
        Assert.Equal(0, _coordinator.SendCount);

        _time.Advance(RemoteLoginPolicy.RetryAfterFailure);
        await _coordinator.TickAsync(SessionState.Dropped);
        Assert.NotNull(_coordinator.ActiveSn);
        Assert.Equal(1, _coordinator.SendCount);
    }

    [Fact]
    public async Task The_daily_reminder_replaces_an_idle_link()
    {
        // NotifyAfterMinutes 0 sends the first link at once, at 08:00. The extra argument sets a
        // daily reminder at 09:00.
        _policy = new RemoteLoginPolicy(0, 10, 3, true, new TimeOnly(9, 0));
        var first = await DropAndSendAsync();
        // With the browser on Unknown and nothing submitted, the open link sits idle.
        _browser.Step = LoginStep.Unknown;

        // 25 hours after 08:00 is 09:00 on the next day, the reminder time.
        _time.Advance(TimeSpan.FromHours(25));   // next day, 09:00
        // The idle row is cancelled as IPTAL, a new row is opened and sent, and the browser is
        // restarted.
        await _coordinator.TickAsync(SessionState.Dropped);

        Assert.Equal("IPTAL", Status(first));
        Assert.Equal("BEKLIYOR", Status(_coordinator.ActiveSn!.Value));
        Assert.Equal(1, _browser.Restarts);
        Assert.Equal(2, _sent.Count);
        await _coordinator.TickAsync(SessionState.Dropped);
        Assert.Equal(2, _sent.Count);   // once a day
    }

    [Fact]
    public async Task Login_closes_the_open_request_and_exit_cancels_it()
    {
        var first = await DropAndSendAsync();
        // Login closes the request without waiting for it, so the status is polled up to 250 times
        // at 20 ms intervals, five seconds in all.
        _coordinator.OnSessionState(SessionState.LoggedIn);
        Assert.Null(_coordinator.ActiveSn);
        for (var i = 0; i < 250 && Status(first) != "TAMAM"; i++) await Task.Delay(20);
        Assert.Equal("TAMAM", Status(first));

        // RequestManuallyAsync opens a new request even while the session is logged in.
        Assert.True(await _coordinator.RequestManuallyAsync());
        var manual = _coordinator.ActiveSn!.Value;
        // Closing for exit cancels the open row with ClosedForExitMessage and clears ActiveSn.
        await _coordinator.CloseForExitAsync();
        Assert.Equal("IPTAL", Status(manual));
        Assert.Equal(RemoteLoginCoordinator.ClosedForExitMessage, (await _store.GetAsync(manual))!.Message);
        Assert.Null(_coordinator.ActiveSn);
    }
}
