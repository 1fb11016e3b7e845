/*
 * Lets the remote-login coordinator operate the portal's login page in the WebView2 browser.
 * CurrentStepAsync classifies the page using the session monitor, the gateway's session-ended
 * address and a probe of the form fields. SubmitCredentialsAsync reloads the start page when the
 * credential form isn't showing, then FillAndSubmitAsync injects a script that fills and submits
 * the form and reads back any visible warning. Actions that may navigate go through
 * NavigateAndWaitAsync, which waits for NavigationCompleted or 30 seconds, then one more second.
 */
using System.Text.Json;
using FendeVik.Core.Session;
using FendeVik.Remote;

namespace FendeVik.App;

/// <summary>KABİS'e giriş yapan tarayıcının uzaktan giriş yüzü: sayfadan gelen bilgileri giriş formuna yazar.</summary>
public partial class EgmWindow : IRemoteLoginBrowser
{
    /// <summary>
    /// Upper bound on waiting for a page load; reaching it is not an error, and the caller simply
    /// continues.
    /// </summary>
    private static readonly TimeSpan LoginPageTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Giriş formuna değer yazıp gönderir. __FIELDS__: [[tür, değer], ...]; tür 'user', 'password' ya da 'otp'.</summary>
    private const string FillLoginScript = """
        ((fields) => {
          const vis = e => !!(e.offsetWidth || e.offsetHeight || e.getClientRects().length);
          const inputs = [...document.querySelectorAll('input')].filter(vis);
          const isOtp = e => e.type !== 'hidden' && e.type !== 'password' && (
            e.autocomplete === 'one-time-code' ||
            /(sms|otp|totp|mfa|2fa|authenticator|challenge|dogrulama|doğrulama)/i.test([e.name, e.id, e.placeholder, e.getAttribute('aria-label')].join(' ')));
          const pw = inputs.find(e => e.type === 'password');
          const pick = kind => kind === 'password' ? pw
            : kind === 'otp' ? inputs.find(isOtp)
            : inputs.filter(e => ['text', 'email', ''].includes(e.type) && !isOtp(e) && (!pw || e.form === pw.form))[0];
          let last = null;
          for (const [kind, value] of fields) {
            const e = pick(kind);
            if (!e) return 'yok: ' + kind;
            e.focus(); e.value = value;
            e.dispatchEvent(new Event('input', { bubbles: true }));
            e.dispatchEvent(new Event('change', { bubbles: true }));
            last = e;
          }
          const form = last.form;
          const button = form && form.querySelector('button[type=submit], input[type=submit], button:not([type])');
          if (button) button.click(); else if (form && form.requestSubmit) form.requestSubmit(); else if (form) form.submit();
          else return 'form yok';
          return 'ok';
        })(__FIELDS__)
        """;

    /// <summary>Sayfada görünen uyarı / hata metni.</summary>
    private const string PageMessageScript = """
        (() => {
          const vis = e => !!(e.offsetWidth || e.offsetHeight || e.getClientRects().length);
          const e = [...document.querySelectorAll('[class*="error" i], [id*="error" i], [class*="message" i], [id*="mesaj" i], .alert, font[color="red" i]')]
            .find(x => vis(x) && (x.innerText || '').trim().length > 0);
          return e ? e.innerText.trim().replace(/\s+/g, ' ').slice(0, 300) : '';
        })()
        """;

    /// <summary>
    /// A logged-in monitor wins, then the session-ended address; after probing, an OTP field
    /// outranks a password field, and no probe result or neither field gives Unknown.
    /// </summary>
    public async Task<LoginStep> CurrentStepAsync(CancellationToken ct)
    {
        if (_monitor.State == SessionState.LoggedIn) return LoginStep.LoggedIn;
        if (Browser.CoreWebView2 is { } core && AccessGateway.IsSessionEnded(core.Source)) return LoginStep.Message;
        // The probe also tells the monitor about the page, so a completed login shows as LoggedIn.
        var probe = await ProbeAsync();
        return _monitor.State == SessionState.LoggedIn ? LoginStep.LoggedIn
            : probe is null ? LoginStep.Unknown
            : probe.HasOtpField ? LoginStep.Code
            : probe.HasPasswordField ? LoginStep.Credentials
            : LoginStep.Unknown;
    }

    public async Task<LoginAttempt> SubmitCredentialsAsync(RemoteCredentials credentials, CancellationToken ct)
    {
        // Credentials can come long after the link went out, when the portal shows another page
        // (often the gateway's session-ended page); the login form is loaded again first.
        if (await CurrentStepAsync(ct) != LoginStep.Credentials)
            await RestartAsync(ct);
        // Filled in this order, so the password's form is the one the script submits.
        return await FillAndSubmitAsync([["user", credentials.UserName], ["password", credentials.Password]], ct);
    }

    /// <summary>
    /// Unlike credentials, the code goes into whatever page is open, without reloading the start
    /// page.
    /// </summary>
    public Task<LoginAttempt> SubmitCodeAsync(string code, CancellationToken ct) =>
        FillAndSubmitAsync([["otp", code]], ct);

    public async Task RestartAsync(CancellationToken ct)
    {
        var core = Browser.CoreWebView2;
        // Without an initialised browser there is nothing to reload.
        if (core == null) return;
        await NavigateAndWaitAsync(() =>
        {
            core.Navigate(_portal.StartUri.ToString());
            return Task.CompletedTask;
        }, ct);
    }

    private async Task<LoginAttempt> FillAndSubmitAsync(string[][] fields, CancellationToken ct)
    {
        var core = Browser.CoreWebView2;
        if (core == null) return new LoginAttempt(LoginStep.Unknown, "Tarayıcı hazır değil.");
        string? result = null;
        // The field array is embedded as a JSON array literal, e.g. [["otp","123456"]], and the
        // script's result comes back JSON-encoded, hence the Deserialize.
        await NavigateAndWaitAsync(async () =>
            result = JsonSerializer.Deserialize<string>(await core.ExecuteScriptAsync(
                FillLoginScript.Replace("__FIELDS__", JsonSerializer.Serialize(fields)))), ct);
        // On failure the step is read again so the caller sees where the page actually is, and the
        // script's reason goes into the message.
        if (result != "ok")
            return new LoginAttempt(await CurrentStepAsync(ct), "Giriş formu doldurulamadı (" + result + ").");
        var step = await CurrentStepAsync(ct);
        // An empty page message becomes null, so null means no visible warning was found.
        var message = JsonSerializer.Deserialize<string>(await core.ExecuteScriptAsync(PageMessageScript));
        return new LoginAttempt(step, string.IsNullOrEmpty(message) ? null : message);
    }

    /// <summary>Bir eylemi çalıştırır ve sayfa yüklenene kadar (en çok 30 sn) bekler; biraz da oturmasını bekler.</summary>
    private async Task NavigateAndWaitAsync(Func<Task> action, CancellationToken ct)
    {
        var core = Browser.CoreWebView2;
        // RunContinuationsAsynchronously keeps the navigation event from running the awaiting code
        // inline.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnCompleted(object? s, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e) => done.TrySetResult();
        // Subscribed before the action runs so a fast navigation cannot complete unseen.
        core.NavigationCompleted += OnCompleted;
        try
        {
            await action();
            // Whichever finishes first; cancelling ct ends the delay, and the next line turns that
            // into an exception.
            await Task.WhenAny(done.Task, Task.Delay(LoginPageTimeout, ct));
            ct.ThrowIfCancellationRequested();
            await Task.Delay(1000, ct);
        }
        finally
        {
            // Removed in every case so later navigations don't complete this call's task.
            core.NavigationCompleted -= OnCompleted;
        }
    }
}
