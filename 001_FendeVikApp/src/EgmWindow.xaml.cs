/*
 * Hosts an embedded WebView2 browser in which the user signs into the portal by hand, and reports
 * what the page shows to a SessionMonitor. Until a login is detected, a 3-second timer and every
 * successful navigation run ProbeAsync, which reads the current URL and whether visible password
 * or one-time-code fields are present. The monitor's StateChanged event then drives the window. On
 * LoggedIn, probing stops, the keep-alive loop starts and the window hides to the tray. On
 * Dropped, the loop stops, probing restarts and the window returns to the start page in front.
 * Other code can pause keep-alive requests with EnterBusy and answer portal script dialogs through
 * DialogInterceptor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using FendeVik.Core.Logging;
using FendeVik.Core.Session;

namespace FendeVik.App;

/// <summary>
/// Oturum penceresi. Bir WebView2 barındırır: kullanıcı KABİS'e kendisi girer, uygulama yalnızca izler.
/// Tarayıcının şifre kaydetme ve otomatik doldurma özellikleri kapalıdır.
/// </summary>
public partial class EgmWindow : Window
{
    /// <summary>Sayfadaki görünür şifre ve doğrulama kodu alanlarını yoklar. JSON döner.</summary>
    private const string ProbeScript = """
        (() => {
          const vis = e => !!(e.offsetWidth || e.offsetHeight || e.getClientRects().length);
          const inputs = [...document.querySelectorAll('input')].filter(vis);
          const pw = inputs.some(e => e.type === 'password');
          const otp = inputs.some(e => e.type !== 'hidden' && e.type !== 'password' && (
            e.autocomplete === 'one-time-code' ||
            /(sms|otp|totp|mfa|2fa|authenticator|challenge|dogrulama|doğrulama)/i.test([e.name, e.id, e.placeholder, e.getAttribute('aria-label')].join(' '))));
          return JSON.stringify({ url: location.href, pw, otp });
        })()
        """;

    /// <summary>
    /// Oturum açıkken periyodik istek: aynı sayfaya çerezli JS fetch.
    /// Yanıtta şifre alanı varsa (giriş sayfası döndüyse) oturum düşmüş demektir.
    /// </summary>
    private const string KeepAliveScript = """
        (async () => {
          try {
            const r = await fetch(location.href, { credentials: 'include', cache: 'no-store', redirect: 'follow' });
            const t = await r.text();
            return JSON.stringify({ s: r.status, u: r.url, l: /type\s*=\s*["']?password/i.test(t) });
          } catch (e) {
            return JSON.stringify({ s: 0, u: '', l: false, e: String(e) });
          }
        })()
        """;

    /// <summary>
    /// Runs KeepAliveTickAsync repeatedly after a login until the token from _keepAliveCts is
    /// cancelled; its MinInterval and MaxInterval appear only in the start log message here.
    /// </summary>
    private readonly KeepAliveScheduler _keepAlive = new(TimeProvider.System);

    private readonly PortalProfile _portal;
    private readonly SessionMonitor _monitor;
    private readonly IAppLogger _log;
    /// <summary>
    /// Started after the first navigation and again on Dropped, stopped on LoggedIn and on exit, so
    /// probing only runs while no session is held.
    /// </summary>
    private readonly DispatcherTimer _probeTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    /// <summary>
    /// Non-null only while a keep-alive loop is running; StopKeepAlive uses null as "nothing to
    /// stop".
    /// </summary>
    private CancellationTokenSource? _keepAliveCts;
    /// <summary>
    /// Set only by CloseForExit; while it is false, OnClosing turns every close attempt into a
    /// hide.
    /// </summary>
    private bool _allowClose;

    public EgmWindow(PortalProfile portal, SessionMonitor monitor, IAppLogger log)
    {
        _portal = portal;
        _monitor = monitor;
        _log = log;

        InitializeComponent();
        Title = "IxviRex KABİS Asistanı — " + portal.DisplayName;

        _monitor.StateChanged += OnSessionStateChanged;
        _probeTimer.Tick += async (_, _) => await ProbeAsync();
        Loaded += async (_, _) => await InitializeBrowserAsync();
    }

    /// <summary>Pencere kapatıldı/gizlendi (tepsiye inildi).</summary>
    public event Action? HiddenToTray;

    public PortalProfile Portal => _portal;
    public SessionMonitor Monitor => _monitor;
    public CoreWebView2? Core => Browser.CoreWebView2;
    /// <summary>
    /// Incremented on every NavigationCompleted, including failed loads.
    /// </summary>
    public int NavigationCount { get; private set; }

    // ------------------------------------------------------------ Yaşam döngüsü
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // The title-bar close button lands here with the flag false, so the window is hidden and
        // the tray listener is told, while timers and the browser keep running.
        if (!_allowClose)
        {
            // Çarpı yalnızca gizler; uygulama tepside çalışmaya devam eder.
            e.Cancel = true;
            Hide();
            HiddenToTray?.Invoke();
            return;
        }

        base.OnClosing(e);
    }

    /// <summary>Uygulamadan çıkış: pencereyi gerçekten kapatır.</summary>
    public void CloseForExit()
    {
        _allowClose = true;
        // The keep-alive loop and the probe timer are stopped before Close, so no tick touches the
        // browser after the window goes away.
        StopKeepAlive();
        _probeTimer.Stop();
        Close();
    }

    /// <summary>Tepsiden/ikinci açılıştan geri getirme: görünür yap ve öne al.</summary>
    public void ShowAndActivate()
    {
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
        // Setting and clearing Topmost pulls a window that Activate alone left behind other
        // windows to the front, without leaving it pinned on top.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    // ------------------------------------------------------------ Tarayıcı
    private async Task InitializeBrowserAsync()
    {
        try
        {
            // Tarayıcı profili %LocalAppData% altında tutulur.
            var userData = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FendeVik", "WebView2");
            // A null browser folder uses the installed WebView2 runtime, and the per-user folder
            // keeps cookies between runs, so a session can survive an application restart.
            var env = await CoreWebView2Environment.CreateAsync(null, userData);
            await Browser.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex)
        {
            _log.Error("OTURUM", "WEBVIEW2_BASLATILAMADI", "WebView2 başlatılamadı", ex);
            BrowserError.Text = "Tarayıcı bileşeni (Microsoft Edge WebView2) başlatılamadı.\n\n" + ex.Message +
                                "\n\nWebView2 Runtime kurulu olmalı: https://go.microsoft.com/fwlink/p/?LinkId=2124703";
            BrowserError.Visibility = Visibility.Visible;
            SetStatus("Tarayıcı başlatılamadı", ex.Message, warning: true);
            // Returning leaves Browser.CoreWebView2 null; ProbeAsync, KeepAliveTickAsync and the
            // Reload button all check for that and do nothing.
            return;
        }

        var core = Browser.CoreWebView2;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        // With the built-in dialogs off, every alert, confirm, prompt and beforeunload reaches
        // OnScriptDialogOpening, so the page waits for this window's answer.
        core.Settings.AreDefaultScriptDialogsEnabled = false; // alert/confirm/prompt → ScriptDialogOpening
        core.ScriptDialogOpening += OnScriptDialogOpening;
        core.Settings.AreDevToolsEnabled = false;

        core.NavigationCompleted += async (_, args) =>
        {
            NavigationCount++;
            if (!args.IsSuccess)
            {
                _log.Warn("OTURUM", "SAYFA_YUKLENEMEDI", $"Sayfa yüklenemedi: {PortalProfile.SafeUrl(core.Source)} ({args.WebErrorStatus})");
                // Failed loads only change the status while no session is held, so a passing
                // network error does not overwrite the logged-in status.
                if (_monitor.State != SessionState.LoggedIn)
                {
                    SetStatus("Portal açılamadı", $"Bağlantı hatası: {args.WebErrorStatus}. İnternet bağlantısını kontrol edip Yenile'ye basınız.", warning: true);
                }
                return;
            }

            _log.Detail("OTURUM", "SAYFA_YUKLENDI", PortalProfile.SafeUrl(core.Source));
            if (_monitor.State != SessionState.LoggedIn)
            {
                // When the gateway reports the loaded URL as an ended-session page, the user is
                // told to start over instead of just being asked to log in.
                if (AccessGateway.IsSessionEnded(core.Source))
                {
                    SetStatus("Portal oturumu açılamadı / sona erdi",
                        "Yeni oturum için sayfadaki bağlantıya veya Yenile'ye basıp tekrar giriş yapınız.", warning: true);
                }
                else
                {
                    SetStatus("KABİS'e giriş yapınız", "Kullanıcı adı, şifre ve Authenticator doğrulama kodunu siz girersiniz; uygulama bunları kaydetmez.");
                }
            }
            // A probe runs right after each page load, so a login is noticed without waiting up to
            // 3 seconds for the timer.
            await ProbeAsync();
        };

        core.NewWindowRequested += (_, args) =>
        {
            // Marking the request handled stops WebView2 from opening its own popup window; portal
            // links are loaded in this view and any other target is only logged.
            args.Handled = true;
            if (_portal.IsPortalUrl(args.Uri)) // portal içi yeni pencereler aynı pencerede açılır
            {
                core.Navigate(args.Uri);
            }
            else
            {
                _log.Info("OTURUM", "PORTAL_DISI_PENCERE_ENGELLENDI", PortalProfile.SafeUrl(args.Uri));
            }
        };

        _log.Info("OTURUM", "EGM_PENCERESI_ACILDI", $"{_portal.DisplayName} portalı açılıyor: {_portal.StartUri}");
        SetStatus("KABİS'e giriş yapınız", "Kullanıcı adı, şifre ve Authenticator doğrulama kodunu siz girersiniz; uygulama bunları kaydetmez.");
        core.Navigate(_portal.StartUri.ToString());
        _probeTimer.Start();
    }

    /// <summary>Portal JS diyalogları (alert/confirm/prompt).</summary>
    private void OnScriptDialogOpening(object? sender, CoreWebView2ScriptDialogOpeningEventArgs e)
    {
        // Every dialog is logged before anyone answers it, including those accepted by the
        // interceptor.
        _log.Info("KABIS", "PORTAL_UYARISI", $"{e.Kind}: {e.Message}");
        // Süren bir yazılım işleminin beklediği diyaloglar otomatik onaylanır.
        if (DialogInterceptor?.Invoke(e.Message) == true)
        {
            // An accepted dialog returns at once without a deferral, so the page continues without
            // showing anything to the user.
            e.Accept();
            return;
        }
        // Yanıt verilene kadar sayfa bekletilir.
        var deferral = e.GetDeferral();
        // The deferral is taken before the try so that the finally always completes it; otherwise
        // the page would stay blocked if showing a message box threw.
        try
        {
            switch (e.Kind)
            {
                case CoreWebView2ScriptDialogKind.Confirm:
                // For beforeunload, accepting lets the page leave; pressing Cancel skips Accept,
                // and the page stays where it is.
                case CoreWebView2ScriptDialogKind.Beforeunload:
                    if (MessageBox.Show(this, e.Message, "KABİS", MessageBoxButton.OKCancel,
                            MessageBoxImage.Question) == MessageBoxResult.OK)
                    {
                        e.Accept();
                    }
                    break;
                case CoreWebView2ScriptDialogKind.Prompt:
                    // Prompts are never shown to the user; they are answered with the page's own
                    // default text.
                    e.ResultText = e.DefaultText;
                    e.Accept();
                    break;
                default: // alert
                    MessageBox.Show(this, e.Message, "KABİS", MessageBoxButton.OK, MessageBoxImage.Information);
                    e.Accept();
                    break;
            }
        }
        finally
        {
            deferral.Complete();
        }
    }

    // ------------------------------------------------------------ Sonda
    /// <summary>
    /// Sayfa durumunu okur ve oturum izleyicisine iletir. Oturum açılana kadar periyodik çağrılır.
    /// </summary>
    public async Task<PageProbe?> ProbeAsync()
    {
        var core = Browser.CoreWebView2;
        // After login the window is hidden, so the probe does nothing until the window is shown
        // again, for example by ShowAndActivate on Dropped.
        if (core == null || (_monitor.State == SessionState.LoggedIn && !IsVisible))
        {
            return null; // oturum açıkken gizli pencerede yoklama yapılmaz
        }

        try
        {
            // ExecuteScriptAsync returns the script result as JSON; the script returns a string,
            // so this first unwraps the JSON string literal, and the inner text is parsed as the
            // probe object below.
            var json = JsonSerializer.Deserialize<string>(await core.ExecuteScriptAsync(ProbeScript));
            if (json == null)
            {
                // A script result of null or undefined arrives as the JSON null and yields no
                // probe.
                return null;
            }

            using var doc = JsonDocument.Parse(json);
            var probe = new PageProbe(
                doc.RootElement.GetProperty("url").GetString() ?? string.Empty,
                doc.RootElement.GetProperty("pw").GetBoolean(),
                doc.RootElement.GetProperty("otp").GetBoolean());
            // The monitor receives every successful probe and decides whether the state changes,
            // which may raise StateChanged while this call is still running.
            _monitor.OnPage(probe);
            return probe;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException)
        {
            return null;
        }
    }

    private void OnSessionStateChanged(SessionState from, SessionState to, string reason)
    {
        // Only LoggedIn and Dropped change the window; transitions to any other state are ignored
        // here.
        switch (to)
        {
            case SessionState.LoggedIn:
                // Coming back from Dropped is logged under a different code than a first login,
                // with the monitor's reason as the message.
                _log.Info("OTURUM", from == SessionState.Dropped ? "YENIDEN_GIRIS_YAPILDI" : "GIRIS_ALGILANDI", reason);
                SetStatus("Giriş yapıldı — arka planda çalışıyor", reason);
                _probeTimer.Stop();
                StartKeepAlive();
                Hide(); // oturum açıkken pencere gizlenir; uygulama tepside çalışır
                HiddenToTray?.Invoke();
                break;

            case SessionState.Dropped:
                _log.Warn("OTURUM", "OTURUM_DUSTU", reason);
                StopKeepAlive();
                SetStatus("Oturum düştü — lütfen KABİS'e yeniden giriş yapınız", reason, warning: true);
                // Probing restarts and the start page is loaded so that the next login is noticed
                // through the same path as the first one.
                _probeTimer.Start();
                Browser.CoreWebView2?.Navigate(_portal.StartUri.ToString());
                ShowAndActivate();
                System.Media.SystemSounds.Exclamation.Play();
                break;
        }
    }

    // ------------------------------------------------------------ Keep-alive
    private void StartKeepAlive()
    {
        // Stopping first ensures that only one keep-alive loop runs at a time, even if LoggedIn
        // is raised twice.
        StopKeepAlive();
        _keepAliveCts = new CancellationTokenSource();
        var token = _keepAliveCts.Token;
        _log.Info("KEEPALIVE", "KEEPALIVE_BASLADI", $"Oturum {_keepAlive.MinInterval.TotalSeconds:0}-{_keepAlive.MaxInterval.TotalSeconds:0} sn arası rastgele isteklerle açık tutulacak.");
        // The returned task is not awaited, so StartKeepAlive returns at once; the loop is ended
        // only by cancelling the token, and tick failures reach the error callback, which logs
        // them.
        _keepAlive.RunAsync(KeepAliveTickAsync, ex => _log.Error("KEEPALIVE", "KEEPALIVE_HATA", "Keep-alive isteği çalıştırılamadı", ex), token);
    }


    private void StopKeepAlive()
    {
        if (_keepAliveCts == null)
        {
            return;
        }
        // Cancel comes before Dispose so that a tick still awaiting the browser sees the
        // cancellation at its ThrowIfCancellationRequested check.
        _keepAliveCts.Cancel();
        _keepAliveCts.Dispose();
        _keepAliveCts = null;
        _log.Info("KEEPALIVE", "KEEPALIVE_DURDU", "Keep-alive durduruldu.");
    }

    private async Task KeepAliveTickAsync(CancellationToken ct)
    {
        var core = Browser.CoreWebView2;
        // Ticks are skipped while the session is not LoggedIn or while an EnterBusy scope is open,
        // so no request runs during a software operation.
        if (core == null || _monitor.State != SessionState.LoggedIn || IsBusy)
        {
            return;
        }

        if (!_portal.IsPortalUrl(core.Source))
        {
            _log.Warn("KEEPALIVE", "KEEPALIVE_ATLANDI", "Tarayıcı portal dışında: " + PortalProfile.SafeUrl(core.Source));
            // Only a navigation happens on this tick; the request resumes on a later tick once the
            // browser is back on a portal URL.
            core.Navigate(_portal.StartUri.ToString());
            return; // bu turda istek yok; sayfa dönünce normal akışa girer
        }

        // Promise sonucunun beklenebilmesi için DevTools Protocol (awaitPromise) kullanılır.
        var rpc = JsonSerializer.Serialize(new { expression = KeepAliveScript, awaitPromise = true, returnByValue = true });
        // Runtime.evaluate with awaitPromise waits for the async script, and returnByValue returns
        // its JSON string under result.value, which is parsed a second time below.
        var raw = await core.CallDevToolsProtocolMethodAsync("Runtime.evaluate", rpc);
        // If keep-alive was stopped while the request ran, the result is dropped here instead of
        // being reported to the monitor.
        ct.ThrowIfCancellationRequested();

        using var doc = JsonDocument.Parse(raw);
        using var inner = JsonDocument.Parse(doc.RootElement.GetProperty("result").GetProperty("value").GetString() ?? "{}");

        var r = inner.RootElement;
        // Fields follow the script: s is the HTTP status (0 when fetch threw), u is the final URL
        // after redirects, l is true when the body contains a password input, and e is present
        // only when fetch failed.
        var result = new KeepAliveResult(
            r.GetProperty("s").GetInt32(),
            r.GetProperty("u").GetString() ?? string.Empty,
            r.GetProperty("l").GetBoolean(),
            r.TryGetProperty("e", out var err) ? err.GetString() : null);

        if (result.NetworkError)
        {
            _log.Warn("KEEPALIVE", "KEEPALIVE_AG_HATASI", "Keep-alive isteği başarısız: " + result.Error);
        }
        else
        {
            _log.Detail("KEEPALIVE", "KEEPALIVE_OK", $"HTTP {result.Status} {PortalProfile.SafeUrl(result.FinalUrl)}" + (result.SessionLost ? " — giriş sayfası döndü" : ""));
        }

        // The monitor gets every parsed result, including network failures, and decides whether
        // the session has dropped.
        _monitor.OnKeepAlive(result);
    }

    // ------------------------------------------------------------ Düğmeler
    private void ReloadButton_Click(object sender, RoutedEventArgs e)
    {
        var core = Browser.CoreWebView2;
        if (core != null)
        {
            // A reload is used only on a portal page that is not an ended-session page; in every
            // other case the start page is loaded.
            if (_portal.IsPortalUrl(core.Source) && !AccessGateway.IsSessionEnded(core.Source))
            {
                core.Reload();
            }
            else // portal dışı ya da oturumu sona ermiş sayfa: giriş sayfasına git
            {
                core.Navigate(_portal.StartUri.ToString());
            }
        }
    }

    private void HideButton_Click(object sender, RoutedEventArgs e)
    {
        // With a session already detected, the button only hides the window to the tray.
        if (_monitor.State == SessionState.LoggedIn)
        {
            Hide();
            HiddenToTray?.Invoke();
            return;
        }

        // Oturum henüz algılanmadı: girişin yapıldığı kullanıcıya onaylatılır.
        var result = MessageBox.Show(
            "KABİS'e giriş yaptığınızdan emin misiniz?\n\nUygulama arka plana alınacak ve oturumu açık tutmaya başlayacak.",
            Title,
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (result == MessageBoxResult.Yes)
        {
            // The window is not hidden here. Hiding follows only if the monitor raises
            // StateChanged with LoggedIn.
            _monitor.ConfirmLoginManually();
        }
    }

    private void SetStatus(string status, string detail, bool warning = false)
    {
        // A new brush is created on each call; the warning flag only picks which of the two
        // background colours is used.
        StatusText.Text = status;
        DetailText.Text = detail;
        StatusBar.Background = warning
            ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFD, 0xEC, 0xEA))
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xF3, 0xF6, 0xFA));
    }

    /// <summary>Bir yazılım işlemi sürerken keep-alive isteklerini askıya alır.</summary>
    public IDisposable EnterBusy()
    {
        // The flag is a plain bool, so disposing any returned scope clears it.
        IsBusy = true;
        return new BusyScope(this);
    }
    public bool IsBusy { get; private set; }
    /// <summary>
    /// Called with the dialog message before anything is shown; returning true accepts the dialog
    /// silently.
    /// </summary>
    public Func<string, bool>? DialogInterceptor { get; set; }
    private sealed class BusyScope(EgmWindow owner) : IDisposable
    {
        /// <summary>
        /// Disposing the scope, usually at the end of a using block, lets keep-alive ticks run
        /// again on their next turn.
        /// </summary>
        public void Dispose() => owner.IsBusy = false;
    }
}
