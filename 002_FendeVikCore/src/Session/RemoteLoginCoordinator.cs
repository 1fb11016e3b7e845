/*
 * Runs a remote login for a session that has dropped. It opens one request record in the store
 * with a hashed one-time token and a fresh key's public key, sends the link through the notify
 * callback, and on later ticks polls that record. It decrypts the credentials or code the page
 * sends and types them into the browser. The open request is held as the _sn/_key pair; Drop
 * clears both, and FinishAsync or CloseForExitAsync also write a closing status. TickAsync is the
 * periodic entry point, and OnSessionState must be fed session changes so the wait clock and send
 * counters stay current.
 */
using System.Globalization;
using FendeVik.Core.Logging;
using FendeVik.Core.Notifications;
using FendeVik.Remote;

namespace FendeVik.Core.Session;

/// <summary>Oturum kapandığında uzaktan giriş bağlantısı gönderir ve sayfadan gelen kullanıcı adı / şifre ile doğrulama kodunu KABİS'e girer; süre dolumu, yeniden gönderim ve günlük hatırlatmayı da yönetir.</summary>
public sealed class RemoteLoginCoordinator
{
    /// <summary>Kod beklenirken kod ekranı art arda bu kadar yoklamada görülmezse kullanıcı adı / şifre yeniden istenir.</summary>
    public const int CodeScreenMissLimit = 2;

    /// <summary>
    /// Passed as the window argument with each status that starts a code wait or a credential
    /// re-entry after a code-screen timeout; the other "BEKLIYOR" updates pass null.
    /// </summary>
    public static readonly TimeSpan CodeWindow = TimeSpan.FromMinutes(5);

    /// <summary>
    /// While _startupPending, ShouldAutoRequest caps the notify-after wait at this value: a policy
    /// of 10 minutes becomes 1 minute right after launch, while a policy of 0 stays 0.
    /// </summary>
    public static readonly TimeSpan StartupDelay = TimeSpan.FromMinutes(1);

    /// <summary>Kod ekranı kapandığında sayfada gösterilen mesaj.</summary>
    public const string CodeScreenExpiredMessage = """
        KABİS doğrulama kodu ekranının süresi doldu (KABİS oturumu zaman aşımına uğradı). Kullanıcı adı ve şifreyi yeniden giriniz; ardından Authenticator kodunu hemen giriniz.
        """;

    /// <summary>
    /// Written as the "IPTAL" message by CloseForExitAsync.
    /// </summary>
    public const string ClosedForExitMessage = """
        Bilgisayardaki RentPro KABİS Asistanı kapatıldı; bu bağlantı artık kullanılamaz. Uygulama yeniden açıldığında yeni bağlantı gönderilir.
        """;

    private readonly IRemoteLoginStore _store;
    private readonly IRemoteLoginBrowser _browser;
    /// <summary>
    /// Returns one result per channel; StartAsync counts a send as delivered when at least one
    /// result reports Success.
    /// </summary>
    private readonly Func<NotificationMessage, CancellationToken, Task<IReadOnlyList<NotificationResult>>> _notify;
    private readonly RemoteLoginOptions _options;
    /// <summary>
    /// Policy and context are read through these functions at each use, so a changed policy applies
    /// from the next decision on.
    /// </summary>
    private readonly Func<RemoteLoginPolicy> _policy;
    private readonly Func<RemoteLoginContext> _context;
    private readonly TimeProvider _time;
    private readonly IAppLogger _log;

    /// <summary>
    /// Set together with _sn in StartAsync and cleared together in Drop; its private half decrypts
    /// what the page sends for the current request.
    /// </summary>
    private RemoteLoginKey? _key;
    private long? _sn;
    /// <summary>
    /// First moment the session was seen not logged in; kept by ??= until a login clears it. The
    /// auto-send wait is measured from it, and CanRenew needs it set.
    /// </summary>
    private DateTimeOffset? _notLoggedInSince;
    /// <summary>
    /// Time of the last automatic attempt, delivered or not; used to space retries and by the daily
    /// skip check.
    /// </summary>
    private DateTimeOffset? _lastAutoRequest;
    private bool _lastSendFailed;
    /// <summary>
    /// Counts delivered automatic sends only; RequestManuallyAsync never changes it. Reset on login
    /// and by the daily reminder.
    /// </summary>
    private int _sends;
    /// <summary>
    /// Makes a TickAsync that arrives while another is running return at once instead of working
    /// the same request twice.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Consecutive "KOD_BEKLENIYOR" polls in which the browser was not on the code screen.
    /// </summary>
    private int _codeScreenMisses;
    /// <summary>
    /// True until the first login or the first delivered automatic send; it shortens the wait,
    /// picks the reason text and suppresses the daily reminder.
    /// </summary>
    private bool _startupPending = true;
    /// <summary>
    /// Local date on which the daily reminder was already evaluated, so it is considered at most
    /// once per day.
    /// </summary>
    private DateOnly? _dailyDoneFor;

    public RemoteLoginCoordinator(
        IRemoteLoginStore store, IRemoteLoginBrowser browser,
        Func<NotificationMessage, CancellationToken, Task<IReadOnlyList<NotificationResult>>> notify,
        RemoteLoginOptions options, Func<RemoteLoginPolicy> policy, Func<RemoteLoginContext> context, TimeProvider time, IAppLogger log)
    {
        _store = store;
        _browser = browser;
        _notify = notify;
        _options = options;
        _policy = policy;
        _context = context;
        _time = time;
        _log = log;
    }

    /// <summary>
    /// Number of the open request, or null when none is open.
    /// </summary>
    public long? ActiveSn => _sn;

    public event Action<string>? StatusChanged;

    /// <summary>Oturum durumu değiştiğinde çağrılır: giriş yapılmışsa sayaçları sıfırlar ve açık talebi başarılı kapatır, aksi hâlde oturumun kapandığı anı tutar.</summary>
    public void OnSessionState(SessionState state)
    {
        if (state == SessionState.LoggedIn)
        {
            _notLoggedInSince = null;
            _sends = 0;
            _lastAutoRequest = null;
            _lastSendFailed = false;
            _startupPending = false;
            // The task is discarded; FinishAsync logs its own store errors and calls Drop before
            // its first await, so _sn is already cleared when this method returns.
            if (_sn is { } sn)
            {
                _ = FinishAsync(sn, "TAMAM", "KABİS girişi yapıldı. Uygulama çalışmaya devam ediyor; bu sayfayı kapatabilirsiniz.");
            }
        }
        else
        {
            // ??= keeps the first timestamp, so repeated not-logged-in reports do not restart the
            // wait.
            _notLoggedInSince ??= _time.GetUtcNow();
        }
    }

    /// <summary>Gönderim sayacı (arayüzde gösterim).</summary>
    public int SendCount => _sends;

    /// <summary>Elle, koşullara bakmadan yeni uzaktan giriş bağlantısı gönderir.</summary>
    public Task<bool> RequestManuallyAsync(CancellationToken ct = default)
    {
        var p = _policy();
        // Bypasses ShouldAutoRequest and leaves _sends unchanged. The lifetime number is the next
        // slot capped at the policy count: with _sends 2 and Sends 3 it is 3, and with _sends 3 it
        // is still 3.
        return StartAsync("elle istendi", Math.Min(_sends + 1, p.Sends), p, ct);
    }

    /// <summary>Periyodik denetim: önce günlük hatırlatmayı, sonra açık talebi yoklar; talep yoksa otomatik bildirimi dener. İptal dışındaki hataları günlüğe yazar.</summary>
    public async Task TickAsync(SessionState state, CancellationToken ct = default)
    {
        if (_busy)
        {
            return;
        }
        _busy = true;
        try
        {
            // A tick in which the daily reminder started a send does nothing else.
            if (await DailyReminderAsync(state, ct))
            {
                return;
            }
            // While a request is open, ticks only poll it and never start another.
            if (_sn is not null)
            {
                await PollAsync(ct);
                return;
            }
            if (ShouldAutoRequest(state))
            {
                // A pending retry wins over the startup reason when choosing the text.
                await StartAutoAsync(_lastSendFailed ? "bildirim yeniden deneniyor" : _startupPending ? "uygulama açıldı, oturum kapalı" : "oturum kapalı", ct);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // The filter lets OperationCanceledException escape only when this tick's token was
            // cancelled; any other failure, including a cancellation from elsewhere, is logged and
            // swallowed.
            _log.Error("UZAK_GIRIS", "UZAK_GIRIS_HATASI", "Uzaktan giriş talebi işlenemedi", ex);
        }
        finally
        {
            // Cleared in finally so a thrown or cancelled tick does not block later ones.
            _busy = false;
        }
    }

    /// <summary>Otomatik bildirimin şimdi gönderilip gönderilmeyeceği: oturum kapalı, açık talep yok, gönderim hakkı var ve bekleme süresi dolmuşsa.</summary>
    public bool ShouldAutoRequest(SessionState state)
    {
        var p = _policy();
        // No auto send while logged in, while a request is open, before a not-logged-in time
        // exists, or once the policy's send count is used up.
        if (state == SessionState.LoggedIn || _sn is not null || _notLoggedInSince is not { } since || _sends >= p.Sends)
        {
            return false;
        }
        var now = _time.GetUtcNow();
        var wait = TimeSpan.FromMinutes(p.NotifyAfterMinutes);
        if (_startupPending && wait > StartupDelay)
        {
            wait = StartupDelay;
        }
        if (now - since < wait)
        {
            return false;
        }
        // After a failed attempt the next one waits RetryAfterFailure from that attempt, not from
        // the session drop.
        if (_lastSendFailed && _lastAutoRequest is { } last)
        {
            return now - last >= RemoteLoginPolicy.RetryAfterFailure;
        }
        // Otherwise ticks send only the first link; later automatic sends come from
        // RenewAfterExpiryAsync or the daily reminder.
        return _sends == 0;
    }

    private async Task StartAutoAsync(string reason, CancellationToken ct)
    {
        var p = _policy();
        // The slot is taken before awaiting so the message text and the lifetime use this send's
        // number. It is given back below if nothing was delivered, also when StartAsync throws.
        _sends++;
        // Stamped before the await so retry spacing counts from the start of the attempt.
        _lastAutoRequest = _time.GetUtcNow();
        var sent = false;
        try
        {
            sent = await StartAsync($"{reason}, gönderim {_sends}/{p.Sends}", _sends, p, ct);
        }
        finally
        {
            // Runs also when StartAsync throws: sent stays false, the slot is given back and a
            // retry is flagged, while the exception still reaches TickAsync's logging.
            _lastSendFailed = !sent;
            if (!sent)
            {
                _sends--;
            }
            else
            {
                _startupPending = false;
            }
        }
    }

    /// <summary>
    /// Returns true only when it started a reminder send, which ends the current tick.
    /// </summary>
    private async Task<bool> DailyReminderAsync(SessionState state, CancellationToken ct)
    {
        var p = _policy();
        if (p.DailyAt is not { } at)
        {
            return false;
        }
        var now = _time.GetLocalNow();
        var today = DateOnly.FromDateTime(now.DateTime);
        // Fires on the first tick at or after DailyAt on a local date: with DailyAt 09:00, a tick
        // at 08:59 returns false and a tick at 09:00:30 goes on.
        if (_dailyDoneFor == today || TimeOnly.FromDateTime(now.DateTime) < at)
        {
            return false;
        }
        // Marked before the checks below, so a day on which the reminder is skipped still counts
        // as done.
        _dailyDoneFor = today;
        if (state == SessionState.LoggedIn || _startupPending)
        {
            return false;
        }
        var target = new DateTimeOffset(today.ToDateTime(at), now.Offset);
        // A successful automatic send within DailySkipWindow before the target time, or any time
        // after it, makes the reminder unnecessary.
        if (!_lastSendFailed && _lastAutoRequest is { } last && last >= target - RemoteLoginPolicy.DailySkipWindow)
        {
            return false;
        }
        if (_sn is { } open)
        {
            var record = await _store.GetAsync(open, ct);
            // A request the page is already working through is left alone; any other open request
            // is cancelled and replaced.
            if (record?.Status is "KIMLIK_GELDI" or "ISLENIYOR"
                or "KOD_BEKLENIYOR" or "KOD_GELDI")
            {
                return false;
            }
            await FinishAsync(open, "IPTAL", "Bu bağlantının yerine yeni (günlük) bağlantı gönderildi; lütfen yeni bildirimi açınız.");
        }
        // Resets the allowance so the reminder and any renewals after it get the full policy
        // count, with this send numbered 1.
        _sends = 0;
        _lastSendFailed = false;
        // Makes sure CanRenew can later renew this reminder's link.
        _notLoggedInSince ??= _time.GetUtcNow();
        var step = await _browser.CurrentStepAsync(ct);
        // A browser left on any other screen is restarted before the new link goes out.
        if (step is not (LoginStep.Message or LoginStep.LoggedIn))
        {
            await _browser.RestartAsync(ct);
        }
        // Returns true even if delivery fails; StartAutoAsync has then flagged a retry.
        await StartAutoAsync("günlük hatırlatma " + at.ToString("HH:mm", CultureInfo.InvariantCulture), ct);
        return true;
    }

    private async Task<bool> StartAsync(string reason, int number, RemoteLoginPolicy p, CancellationToken ct)
    {
        // Forgets any open request locally; its store record is not updated here.
        Drop();
        var info = _context();
        var key = new RemoteLoginKey();
        // Only the token's hash and the public key go to the store; the plain token travels in the
        // notification message.
        var token = RemoteLoginToken.Generate();
        long sn;
        try
        {
            sn = await _store.CreateAsync(new NewRemoteLogin(RemoteLoginToken.Hash(token), info.LicenseNo, info.Firm, info.Branch, info.Computer, info.Portal, key.PublicKey, p.LifetimeFor(number)), ct);
        }
        catch
        {
            // When the record cannot be created the new key is disposed and the exception
            // propagates, leaving no request open.
            key.Dispose();
            throw;
        }
        _key = key;
        _sn = sn;

        // Lifetime text and stored lifetime both come from the send number, so later sends can
        // carry different lifetimes.
        var message = NotificationTemplates.SessionDropped(info, _options, token, p.LifetimeText(number));
        reason += p.IsUnlimited(number) ? ", süresiz" : $", {p.LifetimeMinutes} dk";
        var results = await _notify(message, ct);
        var sent = results.Where(r => r.Success).Select(r => $"{r.Channel} ({r.Sent})").ToList();
        var failed = results.Where(r => !r.Success).Select(r => r.Channel + ": " + (r.Error ?? "alıcı yok")).ToList();
        // Nothing delivered: the just-created record is closed as "HATA" and false tells
        // StartAutoAsync to give the slot back.
        if (sent.Count == 0)
        {
            _log.Warn("UZAK_GIRIS", "UZAK_GIRIS_BILDIRIM_GITMEDI", $"Uzaktan giriş talebi açıldı (SN {sn}, {reason}) ama bildirim gönderilemedi.", failed.Count == 0 ? "Etkin bildirim kanalı / alıcı yok." : string.Join("\n", failed));
            Raise("Uzaktan giriş bağlantısı gönderilemedi (bildirim kanalı yok / hata)");
            await FinishAsync(sn, "HATA", "Bildirim gönderilemedi.");
            return false;
        }
        // A send counts as successful even when some channels failed; those are listed in the same
        // log line.
        _log.Info("UZAK_GIRIS", "UZAK_GIRIS_TALEBI", $"Uzaktan giriş bağlantısı gönderildi (SN {sn}, {reason}): {string.Join(", ", sent)}" + (failed.Count == 0 ? string.Empty : ". Gönderilemeyen: " + string.Join("; ", failed)));
        Raise("Uzaktan giriş bağlantısı gönderildi: " + string.Join(", ", sent));
        return true;
    }

    private async Task PollAsync(CancellationToken ct)
    {
        // Needs both halves of the open request.
        if (_sn is not { } sn || _key is not { } key)
        {
            return;
        }
        var record = await _store.GetAsync(sn, ct);
        // A missing or final record ends the local request.
        if (record is null || RemoteLoginStatus.IsFinal(record.Status))
        {
            if (record is not null)
            {
                _log.Info("UZAK_GIRIS", "UZAK_GIRIS_BITTI", $"Uzaktan giriş talebi kapandı (SN {sn}): {record.Status}");
            }
            Drop();
            // Renewal is also triggered when the record reached "SURE_DOLDU" outside this
            // coordinator.
            if (record?.Status == "SURE_DOLDU")
            {
                // Sayfa kendiliğinden kapatmasa da süre dolduğu anda yenisi istenir (otomatik hâl yoksa dokunmaz).
                await RenewAfterExpiryAsync(sn, ct);
            }
            return;
        }
        if (record.Expired)
        {
            // CanRenew is read before FinishAsync so the closing message matches what
            // RenewAfterExpiryAsync will do; FinishAsync must run first because renewal refuses
            // while _sn is set.
            var renew = CanRenew;
            await FinishAsync(sn, "SURE_DOLDU", renew
                ? "Bağlantının süresi doldu. Yeni bağlantı gönderiliyor; lütfen yeni bildirimi açınız."
                : "Bağlantının süresi doldu.");
            _log.Info("UZAK_GIRIS", "UZAK_GIRIS_SURE_DOLDU", $"Uzaktan giriş bağlantısının süresi doldu (SN {sn}).");
            Raise("Uzaktan giriş bağlantısının süresi doldu");
            await RenewAfterExpiryAsync(sn, ct);
            return;
        }

        // Resetting on any other status keeps the miss count limited to consecutive code-wait
        // polls.
        if (record.Status != "KOD_BEKLENIYOR")
        {
            _codeScreenMisses = 0;
        }
        // Other statuses need no action from the coordinator on this tick.
        switch (record.Status)
        {
            case "KOD_BEKLENIYOR":
                await WatchCodeScreenAsync(sn, ct);
                break;
            case "KIMLIK_GELDI":
                await HandleCredentialsAsync(sn, key, ct);
                break;
            case "KOD_GELDI":
                await HandleCodeAsync(sn, key, ct);
                break;
        }
    }

    /// <summary>Kod beklenirken tarayıcıdaki ekranı izler: giriş yapılmışsa talebi başarılı kapatır; kod ekranı art arda CodeScreenMissLimit kez görülmezse kullanıcı adı / şifre yeniden istenir.</summary>
    private async Task WatchCodeScreenAsync(long sn, CancellationToken ct)
    {
        var step = await _browser.CurrentStepAsync(ct);
        if (step == LoginStep.LoggedIn)
        {
            await FinishAsync(sn, "TAMAM", "KABİS girişi yapıldı. Bu sayfayı kapatabilirsiniz.");
            return;
        }
        if (step == LoginStep.Code)
        {
            _codeScreenMisses = 0;
            return;
        }
        // With the limit at 2, the first miss only counts and the second sends the page back to
        // credentials.
        if (++_codeScreenMisses < CodeScreenMissLimit)
        {
            return;
        }
        _codeScreenMisses = 0;
        await BackToCredentialsAsync(sn, CodeScreenExpiredMessage,
            $"KABİS kod ekranı kapandı ({step})", ct);
    }

    /// <summary>Aynı talebi yeniden kullanıcı adı / şifre beklemeye döndürür ve tarayıcıyı baştan başlatır.</summary>
    private async Task BackToCredentialsAsync(long sn, string message, string reason, CancellationToken ct)
    {
        _log.Info("UZAK_GIRIS", "UZAK_GIRIS_BASTAN", $"Uzaktan giriş baştan başlıyor (SN {sn}): {reason}.");
        // Keeps the same request number and gives the page a fresh CodeWindow; the browser restart
        // follows the status write.
        await _store.SetStatusAsync(sn, "BEKLIYOR", message, CodeWindow, ct);
        Raise("Uzaktan giriş: KABİS zaman aşımı — kullanıcı adı / şifre yeniden bekleniyor");
        await _browser.RestartAsync(ct);
    }

    /// <summary>Oturum kapalıysa ve gönderim hakkı kaldıysa süresi dolan bağlantının yerine yenisi gönderilebilir.</summary>
    private bool CanRenew => _notLoggedInSince is not null && _policy().Sends > _sends;

    private async Task RenewAfterExpiryAsync(long expiredSn, CancellationToken ct)
    {
        // Does nothing when the request opened in the meantime would be replaced, or when no send
        // slot is left.
        if (!CanRenew || _sn is not null)
        {
            return;
        }
        var step = await _browser.CurrentStepAsync(ct);
        if (step is not (LoginStep.Message or LoginStep.LoggedIn))
        {
            await _browser.RestartAsync(ct);
        }
        // Uses one more send slot, which is given back if delivery fails.
        await StartAutoAsync($"SN {expiredSn} süresi doldu", ct);
    }

    private async Task HandleCredentialsAsync(long sn, RemoteLoginKey key, CancellationToken ct)
    {
        // The expected status is passed with the take; a null result leaves nothing to process
        // this tick.
        var cipher = await _store.TakeCipherAsync(sn, "KIMLIK_GELDI", ct);
        if (cipher is null)
        {
            return;
        }
        RemoteCredentials credentials;
        try
        {
            credentials = key.DecryptCredentials(cipher);
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or FormatException or System.Text.Json.JsonException or InvalidDataException or KeyNotFoundException)
        {
            // Only the exception type is logged, never the received content.
            _log.Warn("UZAK_GIRIS", "UZAK_GIRIS_COZULEMEDI", $"Sayfadan gelen bilgiler çözülemedi (SN {sn}).", ex.GetType().Name);
            // Decryption failure puts the request back to waiting for credentials without a time
            // window.
            await _store.SetStatusAsync(sn, "BEKLIYOR", "Bilgiler okunamadı; sayfayı yenileyip tekrar deneyiniz.", null, ct);
            return;
        }
        _log.Info("UZAK_GIRIS", "UZAK_GIRIS_KIMLIK_ALINDI", $"Uzaktan kullanıcı adı / şifre alındı, KABİS'e giriliyor (SN {sn}).");
        Raise("Uzaktan giriş: kullanıcı adı / şifre KABİS'e giriliyor");

        var attempt = await _browser.SubmitCredentialsAsync(credentials, ct);
        _log.Info("UZAK_GIRIS", "UZAK_GIRIS_KIMLIK_SONUC", $"Kullanıcı adı / şifre sonrası: {attempt.Step}" + PageNote(attempt));
        // Login steps outside these three get a generic retry message.
        switch (attempt.Step)
        {
            case LoginStep.Code:
                await _store.SetStatusAsync(sn, "KOD_BEKLENIYOR", "KABİS doğrulama kodu istiyor. Authenticator uygulamasındaki güncel kodu giriniz.", CodeWindow, ct);
                Raise("Uzaktan giriş: doğrulama kodu bekleniyor");
                break;
            case LoginStep.LoggedIn:
                await FinishAsync(sn, "TAMAM", "KABİS girişi yapıldı. Bu sayfayı kapatabilirsiniz.");
                break;
            case LoginStep.Credentials:
                await _store.SetStatusAsync(sn, "BEKLIYOR", "KABİS girişi kabul etmedi" + (attempt.PageMessage is { } m ? ": " + m : ".") + " Kullanıcı adı ve şifreyi kontrol edip tekrar deneyiniz.", null, ct);
                Raise("Uzaktan giriş: KABİS kullanıcı adı / şifreyi kabul etmedi");
                break;
            default:
                await _store.SetStatusAsync(sn, "BEKLIYOR", "KABİS sayfası beklenen ekrana geçmedi. Biraz sonra tekrar deneyiniz.", null, ct);
                break;
        }
    }

    private async Task HandleCodeAsync(long sn, RemoteLoginKey key, CancellationToken ct)
    {
        var cipher = await _store.TakeCipherAsync(sn, "KOD_GELDI", ct);
        if (cipher is null)
        {
            return;
        }
        string code;
        try
        {
            // Same take-and-decrypt pattern as for credentials, but a failure keeps the request in
            // the code-wait status.
            code = key.DecryptCode(cipher);
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or FormatException or System.Text.Json.JsonException or InvalidDataException or KeyNotFoundException)
        {
            _log.Warn("UZAK_GIRIS", "UZAK_GIRIS_COZULEMEDI", $"Sayfadan gelen doğrulama kodu çözülemedi (SN {sn}).", ex.GetType().Name);
            await _store.SetStatusAsync(sn, "KOD_BEKLENIYOR", "Kod okunamadı; tekrar giriniz.", null, ct);
            return;
        }
        _log.Info("UZAK_GIRIS", "UZAK_GIRIS_KOD_ALINDI", $"Uzaktan doğrulama kodu alındı, KABİS'e giriliyor (SN {sn}).");
        Raise("Uzaktan giriş: doğrulama kodu KABİS'e giriliyor");

        var attempt = await _browser.SubmitCodeAsync(code, ct);
        _log.Info("UZAK_GIRIS", "UZAK_GIRIS_KOD_SONUC", $"Doğrulama kodu sonrası: {attempt.Step}" + PageNote(attempt));
        switch (attempt.Step)
        {
            case LoginStep.LoggedIn:
                await FinishAsync(sn, "TAMAM", "KABİS girişi yapıldı. Bu sayfayı kapatabilirsiniz.");
                break;
            case LoginStep.Code:
                // A rejected code keeps the code screen and grants a new CodeWindow for the next
                // code.
                await _store.SetStatusAsync(sn, "KOD_BEKLENIYOR", "KABİS kodu kabul etmedi" + (attempt.PageMessage is { } m ? ": " + m : ".") + " Uygulamadaki yeni kodu giriniz.", CodeWindow, ct);
                Raise("Uzaktan giriş: doğrulama kodu kabul edilmedi");
                break;
            default:
                // Any other step means the code screen is gone, so the browser restarts and
                // credentials are asked again under the same request.
                await BackToCredentialsAsync(sn, "KABİS kodu kabul etmedi veya doğrulama ekranının süresi doldu. Kullanıcı adı ve şifreyi baştan giriniz.", $"kod sonrası {attempt.Step}", ct);
                break;
        }
    }

    /// <summary>Uygulama kapanırken açık uzaktan giriş talebini iptal eder.</summary>
    public async Task CloseForExitAsync(CancellationToken ct = default)
    {
        if (_sn is not { } sn)
        {
            return;
        }
        // Dropped before the await so no tick can pick the request up while it is being closed;
        // store errors are logged, not thrown.
        Drop();
        try
        {
            await _store.SetStatusAsync(sn, "IPTAL", ClosedForExitMessage, null, ct);
            _log.Info("UZAK_GIRIS", "UZAK_GIRIS_KAPATILDI", $"Uygulama kapanırken açık uzaktan giriş talebi kapatıldı (SN {sn}).");
        }
        catch (Exception ex)
        {
            _log.Warn("UZAK_GIRIS", "UZAK_GIRIS_DURUM_YAZILAMADI", $"Kapanışta uzaktan giriş talebi kapatılamadı (SN {sn}).", ex.Message);
        }
    }

    /// <summary>Talebi yalnız hâlâ açık olan talepse verilen durumla kapatır; arada başka bir talep açılmışsa dokunmaz.</summary>
    private async Task FinishAsync(long sn, string status, string message)
    {
        // Guards against closing a request that has since been replaced by a newer one.
        if (_sn != sn)
        {
            return;
        }
        // Cleared before the store write, so the request is closed locally even if the write
        // fails.
        Drop();
        try
        {
            // Called without a cancellation token or time window.
            await _store.SetStatusAsync(sn, status, message);
            // Only success raises an event here; callers that close with other statuses raise
            // their own.
            if (status == "TAMAM")
            {
                _log.Info("UZAK_GIRIS", "UZAK_GIRIS_TAMAM", $"Uzaktan giriş tamamlandı (SN {sn}).");
                Raise("Uzaktan giriş tamamlandı");
            }
        }
        catch (Exception ex)
        {
            _log.Warn("UZAK_GIRIS", "UZAK_GIRIS_DURUM_YAZILAMADI", $"Uzaktan giriş durumu yazılamadı (SN {sn}, {status}).", ex.Message);
        }
    }

    private void Drop()
    {
        // Disposes the private key so a closed request's data can no longer be decrypted.
        _key?.Dispose();
        _key = null;
        _sn = null;
    }

    private void Raise(string text) => StatusChanged?.Invoke(text);

    /// <summary>
    /// Empty when the page showed no message, so log lines end at the step name.
    /// </summary>
    private static string PageNote(LoginAttempt a) => a.PageMessage is null ? string.Empty : " — sayfa: " + a.PageMessage;
}
