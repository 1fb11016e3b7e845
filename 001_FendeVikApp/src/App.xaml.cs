/*
 * Starts the tray application in a fixed order, then keeps background jobs running until exit.
 * OnStartup loads settings and the logger, registers autostart, and shows the licence dialog,
 * which must be accepted before the firm connection string can be read. Setup runs while it has
 * never been completed. The session monitor, portal window and dashboard are then wired together.
 * The pool loop, the log-retention loop and, when remote options load, the remote-login timer all
 * stop on _exit, which ExitAsync cancels. A missing licence-server file, a refused licence dialog
 * or a cancelled first setup goes straight to Quit.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using FendeVik.Core.Dashboard;
using FendeVik.Core.Firm;
using FendeVik.Core.Licensing;
using FendeVik.Core.Licensing.Hardware;
using FendeVik.Core.Logging;
using FendeVik.Core.Notifications;
using FendeVik.Core.Pool;
using FendeVik.Core.Session;
using FendeVik.Core.Settings;
using FendeVik.Remote;
using Forms = System.Windows.Forms;

namespace FendeVik.App;

/// <summary>
/// Başlangıç: ayarlar ve günlük, lisans, firma veritabanı, kurulum, KABİS penceresi, panel ve
/// bildirim alanı; ardından havuz döngüsü, uzaktan giriş ve log temizliği.
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Wait between pool passes that found nothing, and after a pool error before trying again.
    /// </summary>
    private static readonly TimeSpan PoolIdleDelay = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Period of the DispatcherTimer that drives the remote-login coordinator's TickAsync.
    /// </summary>
    private static readonly TimeSpan RemoteTickInterval = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Cancelled by ExitAsync; the pool loop, the retention loop and the remote-login timer all
    /// watch this token.
    /// </summary>
    private readonly CancellationTokenSource _exit = new();
    /// <summary>
    /// Three-part version (major.minor.build); falls back to 0.0.0 when the assembly carries no
    /// version.
    /// </summary>
    private readonly string _version = typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    /// <summary>
    /// Assigned at the very start of OnStartup; every other member that uses it runs after that.
    /// </summary>
    private SettingsStore _settings = null!;
    private AppLogger _log = null!;
    /// <summary>
    /// Set only after the licence dialog succeeds; the dashboard, pool, log sink, setup and
    /// retention job all build their repositories from it.
    /// </summary>
    private string _firmConnection = string.Empty;
    /// <summary>
    /// Stays null when its file can't be read, which turns off remote login and leaves SendAsync
    /// with no channel.
    /// </summary>
    private RemoteLoginOptions? _remoteOptions;
    private SessionMonitor? _monitor;
    private EgmWindow? _egm;
    private MainWindow? _main;
    private RemoteLoginCoordinator? _remote;
    private Forms.NotifyIcon? _tray;
    /// <summary>
    /// Makes ShowTrayHint's balloon appear only the first time a window hides to the tray in this
    /// run.
    /// </summary>
    private bool _trayHintShown;

    /// <summary>
    /// Each early return calls Quit, so a failed or refused step ends the process instead of
    /// leaving it running with no window.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Settings and the logger's data live under the user's local application-data folder, in a
        // FendeVik subfolder.
        var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FendeVik");
        _settings = new SettingsStore(Path.Combine(dataDir, "settings.json"));
        // The logger queues entries from here on but writes nowhere until AttachLogSinkAsync hands
        // it the firm-database sink.
        _log = new AppLogger(_settings, _version);
        // Runs on every start, so the Run entry always points at the executable path currently in
        // use.
        AutoStart.Register();
        _log.Info("UYGULAMA", "UYGULAMA_BASLADI", $"Sürüm {_version} başladı.");

        // ------------------------------------------------------------ Lisans
        LicenseServerOptions server;
        try
        {
            // Without licence-server settings nothing can be checked, so a missing or malformed
            // file shows the reason and ends the app.
            server = LicenseServerOptions.Load(Path.Combine(AppContext.BaseDirectory, LicenseServerOptions.LocalFileName));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or System.Text.Json.JsonException)
        {
            _log.Error("LISANS", "LISANS_AYARI_YOK", "Lisans sunucusu yapılandırması okunamadı", ex);
            MessageBox.Show(ex.Message, "KABİS Asistanı", MessageBoxButton.OK, MessageBoxImage.Error);
            Quit();
            return;
        }

        // A missing or bad SMTP file is only logged as a warning; a NotConfiguredCodeSender built
        // from the error message takes its place.
        IConfirmationCodeSender codeSender;
        try
        {
            codeSender = new SmtpConfirmationCodeSender(SmtpOptions.Load(Path.Combine(AppContext.BaseDirectory, SmtpOptions.LocalFileName)));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or System.Text.Json.JsonException)
        {
            _log.Warn("LISANS", "SMTP_AYARI_YOK", "Onay kodu e-postası gönderilemeyecek", ex.Message);
            codeSender = new NotConfiguredCodeSender(ex.Message);
        }

        // Hardware keys are read through the lambda each time the service calls it, not once here.
        var licenseService = new LicenseService(new MySqlLicenseRepository(server.ToConnectionString()), codeSender,
            () => new HardwareKeyService().GetKeys(), TimeProvider.System, _log);
        // autoContinue is on whenever a licence number is already stored in settings.
        var licenseWindow = new LicenseWindow(licenseService, _settings,
            autoContinue: _settings.Get(SettingsKeys.LicenseNo) is not null);
        // Any dialog result other than true (cancel or close) ends the app.
        if (licenseWindow.ShowDialog() != true)
        {
            Quit();
            return;
        }

        // ------------------------------------------------------------ Firma veritabanı ve kurulum
        // The licence window is accepted only with a firm database, which SaveLicense stored.
        _firmConnection = AppSettings.GetFirmDatabase(_settings)!.ToConnectionString();
        // Read before setup so the setup window can be told whether remote login is available.
        LoadRemoteOptions();
        // Setup is forced only while it has never been completed; cancelling it on that first run
        // quits.
        if (!AppSettings.IsSetupCompleted(_settings) && !ShowSetup(firstRun: true))
        {
            Quit();
            return;
        }

        // ------------------------------------------------------------ Oturum, pencereler, tepsi
        _monitor = new SessionMonitor(PortalProfile.Kabis);
        _egm = new EgmWindow(PortalProfile.Kabis, _monitor, _log);
        _main = new MainWindow(new DashboardRepository(_firmConnection),
            () => AppSettings.GetBranch(_settings)?.Code, () => Environment.MachineName, Subtitle(), _version);
        _main.LoginRequested += () => _egm.ShowAndActivate();
        _main.SettingsRequested += () => ShowSetup(firstRun: false);
        _main.HiddenToTray += ShowTrayHint;
        _egm.HiddenToTray += ShowTrayHint;
        // Keeps the dashboard's session display in step with every later monitor change.
        _monitor.StateChanged += (_, to, _) => _main.SetSession(to);
        // Needs _monitor, _egm and _main already built, because it subscribes to the monitor and
        // enables the dashboard's remote-login button.
        StartRemoteLogin(server);
        // Pushes the current state once, since StateChanged only fires on later changes.
        _main.SetSession(_monitor.State);
        CreateTray();
        _egm.ShowAndActivate();

        // Both loops are started without awaiting and their tasks discarded; they end when _exit
        // is cancelled.
        await AttachLogSinkAsync();
        _ = RunPoolAsync(_exit.Token);
        _ = RunLogRetentionAsync(_exit.Token);
    }

    private string Company => _settings.Get(SettingsKeys.CompanyName) ?? string.Empty;

    private string BranchName => AppSettings.GetBranch(_settings)?.DisplayName ?? string.Empty;

    /// <summary>
    /// Company and branch names joined by a middle dot; either side is empty when its setting is
    /// missing.
    /// </summary>
    private string Subtitle() => $"{Company} · {BranchName}";

    /// <summary>
    /// When the archive table is missing the sink is never attached, so entries stay queued in
    /// memory; a connection error still attaches it, because the logger keeps failed lines and
    /// retries.
    /// </summary>
    private async Task AttachLogSinkAsync()
    {
        var sink = new MySqlLogSink(_firmConnection);
        try
        {
            if (!await sink.TableExistsAsync())
            {
                _main!.SetActivity($"Firma veritabanında {MySqlLogSink.TableName} tablosu yok; loglar arşive yazılmıyor.", false);
                return;
            }
        }
        catch (Exception ex)
        {
            // An unreachable server may come back; the writer keeps the lines and retries.
            _main!.SetActivity("Log arşivine bağlanılamadı: " + ex.Message, false);
        }
        _log.AttachSink(sink);
    }

    /// <summary>
    /// Missing remote options only switch features off, so the failure is logged at info level and
    /// not raised.
    /// </summary>
    private void LoadRemoteOptions()
    {
        try
        {
            _remoteOptions = RemoteLoginOptions.Load(Path.Combine(AppContext.BaseDirectory, RemoteLoginOptions.LocalFileName));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or System.Text.Json.JsonException)
        {
            _log.Info("UZAK_GIRIS", "UZAK_GIRIS_KAPALI", "Uzaktan giriş ve bildirimler kapalı: " + ex.Message);
        }
    }

    /// <summary>Kurulum penceresi; kaydedilirse true.</summary>
    private bool ShowSetup(bool firstRun)
    {
        // SendTestAsync lets the setup window send a test notification to a single recipient.
        var window = new SetupWindow(new MySqlFirmRepository(_firmConnection), _settings, _log, firstRun)
        {
            TestSender = SendTestAsync,
            RemoteLoginAvailable = _remoteOptions is not null,
        };
        // Parented to the dashboard only while it is visible; during the first-run setup _main is
        // still null.
        if (_main is { IsVisible: true }) window.Owner = _main;
        return window.ShowDialog() == true;
    }

    // ------------------------------------------------------------ Bildirimler
    /// <summary>Mesajı her kanaldan verilen alıcılara gönderir; kanal yoksa (SMTP bölümü yok) boş liste.</summary>
    private async Task<IReadOnlyList<NotificationResult>> SendAsync(
        NotificationMessage message, Func<IReadOnlyList<NotificationRecipient>> recipients, CancellationToken ct)
    {
        // E-mail is the only channel, and only when the remote options include an SMTP section;
        // otherwise the loop is skipped and an empty list comes back.
        INotificationChannel[] channels = _remoteOptions?.Smtp is { } smtp ? [new EmailNotificationChannel(smtp, recipients)] : [];
        var results = new List<NotificationResult>();
        foreach (var channel in channels)
            results.Add(await channel.SendAsync(message, ct));
        return results;
    }

    /// <summary>
    /// Real notifications go to the recipient list saved in settings, read at the moment of
    /// sending.
    /// </summary>
    private Task<IReadOnlyList<NotificationResult>> NotifyAsync(NotificationMessage message, CancellationToken ct) =>
        SendAsync(message, () => NotificationRecipientList.Load(_settings), ct);

    /// <summary>
    /// Test sends skip the saved list and use the one given recipient, wrapped in a one-item list.
    /// </summary>
    private Task<IReadOnlyList<NotificationResult>> SendTestAsync(NotificationKind kind, NotificationRecipient recipient) =>
        SendAsync(NotificationTemplates.Test(kind, Company, BranchName), () => [recipient], CancellationToken.None);

    // ------------------------------------------------------------ Havuz
    private async Task RunPoolAsync(CancellationToken ct)
    {
        var repository = new MySqlPoolRepository(_firmConnection);
        IReadOnlyDictionary<string, string> phoneCodes;
        try
        {
            // Maps phone country prefixes to Egm country codes for the country map built below.
            phoneCodes = await repository.LoadPhoneToEgmCountryAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Warn("HAVUZ", "ULKE_KODLARI_OKUNAMADI", "Telefon ülke kodları okunamadı; yalnız Türkiye eşlenecek.", ex.Message);
            // Fallback maps only prefix 90 to the Turkey code, so Turkish numbers still resolve.
            phoneCodes = new Dictionary<string, string> { ["90"] = KabisFormBuilder.TurkeyCode };
        }

        // The driver reaches the dashboard through a lambda and re-reads the confirm-before-submit
        // setting on each call.
        var driver = new KabisDriver(_egm!, () => _main, () => AppSettings.GetConfirmBeforeSubmit(_settings), HumanPacer.Default, _log);
        // Portal dialogs are routed to the driver so it can capture them while it drives the page.
        _egm!.DialogInterceptor = driver.TryCaptureDialog;
        // Branch code, retry limit and logged-in state are lambdas, so setting changes and session
        // drops apply to the next record without rebuilding the processor.
        var processor = new PoolProcessor(repository, driver, new CountryCodeMap(EgmCodes.CountryCodes, phoneCodes),
            () => AppSettings.GetBranch(_settings)?.Code ?? string.Empty, () => AppSettings.GetMaxRetry(_settings),
            () => _monitor!.State == SessionState.LoggedIn, TimeProvider.System, _log);
        // A null record means idle; the flag passed with the text is true only while a record is
        // being submitted.
        processor.Busy += record => _main!.SetActivity(record is null
            ? "Boşta — havuz izleniyor"
            : $"KABİS'e bildiriliyor: {record.OperationName}, plaka {record.Plate}", record is not null);
        processor.Alert += alert =>
        {
            // Shown for 10 seconds (10 000 ms); held records get the error icon, other alerts the
            // warning icon.
            _tray?.ShowBalloonTip(10_000, alert.Title, alert.Message, alert.Held ? Forms.ToolTipIcon.Error : Forms.ToolTipIcon.Warning);
            System.Media.SystemSounds.Exclamation.Play();
        };
        // The handler is async, so the notification runs without the processor waiting for it; its
        // outcome is only logged.
        processor.Held += async hold =>
        {
            var results = await NotifyAsync(NotificationTemplates.RetryExhausted(hold, Company, BranchName), CancellationToken.None);
            // Each result reads as "E-posta (2)" on success or "E-posta: reason" on failure, with
            // "alıcı yok" when the channel gave no error text, as it does when no recipient
            // matched.
            _log.Info("HAVUZ", "DENEME_DOLDU_BILDIRIMI", results.Count == 0
                ? "Deneme doldu bildirimi: etkin kanal yok (remote.local.json)."
                : "Deneme doldu bildirimi: " + string.Join(", ", results.Select(r => r.Success ? $"{r.Channel} ({r.Sent})" : $"{r.Channel}: {r.Error ?? "alıcı yok"}")),
                hold.Record.Ref);
        };

        // Runs on the UI thread: KabisDriver drives WebView2.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // true means a record was handled, so the next pass follows after the pacer's
                // between-records pause; false means nothing to do and the loop sleeps 15 seconds.
                if (await processor.RunOnceAsync(ct))
                    await HumanPacer.Default.PauseAsync(PaceStep.BetweenRecords, ct);
                else
                    await Task.Delay(PoolIdleDelay, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this loop's own token ends it; any other cancellation falls
                // to the general handler below and is retried.
                return;
            }
            catch (Exception ex)
            {
                // Other errors are logged and the pass is tried again after the idle delay, so one
                // failing pass does not end the loop.
                _log.Error("HAVUZ", "HAVUZ_HATASI", "Havuz okunamadı", ex);
                try { await Task.Delay(PoolIdleDelay, ct); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    // ------------------------------------------------------------ Uzaktan giriş
    private void StartRemoteLogin(LicenseServerOptions server)
    {
        // Without remote options there is no coordinator and no timer, and RemoteLoginEnabled is
        // never set.
        if (_remoteOptions is null) return;
        // Remote-login records use the licence-server database, not the firm database.
        _remote = new RemoteLoginCoordinator(new MySqlRemoteLoginRepository(server.ToConnectionString()), _egm!, NotifyAsync,
            _remoteOptions, () => RemoteLoginSettings.GetRemoteLoginPolicy(_settings),
            () => new RemoteLoginContext(_settings.Get(SettingsKeys.LicenseNo) ?? string.Empty, Company, BranchName,
                _settings.Get(SettingsKeys.LicenseTitle) ?? Environment.MachineName, PortalProfile.Kabis.DisplayName),
            TimeProvider.System, _log);
        _remote.StatusChanged += text => _main!.SetActivity(text, false);
        // A second StateChanged subscriber; the next line sends the current state once because no
        // change has fired yet.
        _monitor!.StateChanged += (_, to, _) => _remote.OnSessionState(to);
        _remote.OnSessionState(_monitor.State);
        _main!.RemoteLoginEnabled = true;
        // Manual send failures are logged and shown on the dashboard; cancellation is not caught
        // here.
        _main.RemoteLoginRequested += async () =>
        {
            try
            {
                await _remote.RequestManuallyAsync(_exit.Token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.Error("UZAK_GIRIS", "UZAK_GIRIS_HATASI", "Uzaktan giriş bağlantısı elle gönderilemedi", ex);
                _main.SetActivity("Uzaktan giriş bağlantısı gönderilemedi: " + ex.Message, false);
            }
        };

        // DispatcherTimer ticks on the UI thread, where the portal window is driven.
        var timer = new DispatcherTimer { Interval = RemoteTickInterval };
        timer.Tick += async (_, _) =>
        {
            // The timer stops itself on its first tick after exit begins.
            if (_exit.IsCancellationRequested) { timer.Stop(); return; }
            await _remote.TickAsync(_monitor.State, _exit.Token);
        };
        timer.Start();
    }

    // ------------------------------------------------------------ Log temizliği
    private async Task RunLogRetentionAsync(CancellationToken ct)
    {
        // Retention days and licence title are read on each run, so changed settings apply on the
        // next daily pass.
        var job = new LogRetentionJob(new MySqlLogCleaner(_firmConnection), () => AppSettings.GetLogRetentionDays(_settings),
            () => _settings.Get(SettingsKeys.LicenseTitle) ?? string.Empty, TimeProvider.System, _log);
        try
        {
            while (true)
            {
                // The first pass runs at start-up, then once a day; cancellation during either
                // await ends the loop silently.
                await job.RunOnceAsync(ct);
                await Task.Delay(TimeSpan.FromDays(1), ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    // ------------------------------------------------------------ Tepsi ve çıkış
    private void CreateTray()
    {
        // Menu items and a double-click reopen the windows; "Çıkış" is the only path here that
        // runs ExitAsync.
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Panel", null, (_, _) => _main?.ShowAndActivate());
        menu.Items.Add("KABİS penceresi", null, (_, _) => _egm?.ShowAndActivate());
        menu.Items.Add("Ayarlar", null, (_, _) => ShowSetup(firstRun: false));
        menu.Items.Add(new Forms.ToolStripSeparator());
        menu.Items.Add("Çıkış", null, async (_, _) => await ExitAsync());
        _tray = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "KABİS Asistanı",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _tray.DoubleClick += (_, _) => _main?.ShowAndActivate();
    }

    private void ShowTrayHint()
    {
        // Only the first hide in a run shows the balloon.
        if (_trayHintShown) return;
        _trayHintShown = true;
        _tray?.ShowBalloonTip(5_000, "KABİS Asistanı", "Uygulama bildirim alanında çalışmaya devam ediyor.", Forms.ToolTipIcon.Info);
    }

    private async Task ExitAsync()
    {
        _log.Info("UYGULAMA", "UYGULAMA_KAPANIYOR", "Uygulama kapatılıyor.");
        // Remote login is closed and awaited while _exit is still live; the loops and timer are
        // cancelled only after that.
        if (_remote is not null)
            await _remote.CloseForExitAsync();
        _exit.Cancel();
        _main?.CloseForExit();
        _egm?.CloseForExit();
        Quit();
    }

    /// <summary>
    /// Also the early-exit path of OnStartup, so the tray may not exist yet; the icon is hidden
    /// before disposal so it leaves the notification area.
    /// </summary>
    private void Quit()
    {
        if (_tray is not null)
        {
            _tray.Visible = false;
            _tray.Dispose();
        }
        _log?.Dispose();
        Shutdown();
    }
}
