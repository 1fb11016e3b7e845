namespace FendeVik.Core.Session;

/// <summary>Portaldaki son sayfanın, oturum açısından okunmuş hâli.</summary>
public sealed record PageProbe(string Url, bool HasPasswordField, bool HasOtpField)
{
    public bool LooksLikeLogin => HasPasswordField || HasOtpField;
}

/// <summary>Boştaki KeepAlive isteğinin sonucu.</summary>
public sealed record KeepAliveResult(int Status, string FinalUrl, bool LooksLikeLogin, string? Error = null)
{
    /// <summary>ağ/zaman aşımı — oturum hakkında hiçbir şey söylemez.</summary>
    public bool NetworkError => Status == 0 || Error is not null;

    /// <summary>
    /// Ağ geçidinin oturumu kapattığı geri bildirimi: giriş sayfasına düşmek,
    /// giriş ya da oturum sonu adresine yönlenmek veya 401/403. 404 bunlara
    /// girmez.
    /// </summary>
    public bool SessionLost =>
        !NetworkError && (LooksLikeLogin || Status is 401 or 403 || LoginUrlHint(FinalUrl));

    /// <summary>
    /// Falls back to path keywords when the URL is not a known gateway page. SafeUrl's output is
    /// matched in lower case.
    /// </summary>
    private static bool LoginUrlHint(string url)
    {
        if (AccessGateway.IsLoginFlow(url) || AccessGateway.IsSessionEnded(url)) return true;
        var path = PortalProfile.SafeUrl(url).ToLowerInvariant();
        return path.Contains("login") || path.Contains("giris") || path.Contains("signin") || path.Contains("oturumac");
    }
}

/// <summary>
/// Portal oturumunun durum motoru: portal sayfalarını ve KeepAlive sonuçlarını
/// izleyerek oturumun <c>LoggedIn</c> ya da <c>Dropped</c> olduğuna karar verir.
/// </summary>
public sealed class SessionMonitor
{
    /// <summary>Üst üste bu kadar ulaşılamama oturumu düşmüş sayar.</summary>
    public const int MaxConsecutiveNetworkErrors = 3;

    /// <summary>
    /// Set when a login form was seen, so the next ordinary portal page while waiting or dropped
    /// counts as a successful login.
    /// </summary>
    private bool _sawLoginForm;
    private int _networkErrors;

    public SessionMonitor(PortalProfile portal)
    {
        Portal = portal;
        Reason = "Giriş bekleniyor.";
    }

    public PortalProfile Portal { get; }
    public SessionState State { get; private set; }
    public string Reason { get; private set; }

    public event Action<SessionState, SessionState, string>? StateChanged;

    /// <summary>Portal sayfasına yapılan her gezintide çağrılır.</summary>
    public void OnPage(PageProbe page)
    {
        // Pages outside the portal never change state.
        if (!Portal.IsPortalUrl(page.Url)) return;

        var loginSeen = page.LooksLikeLogin || AccessGateway.IsLoginFlow(page.Url);
        var ended = AccessGateway.IsSessionEnded(page.Url);

        switch (State)
        {
            case SessionState.WaitingForLogin:
            case SessionState.Dropped:
                // A login form is remembered but does not move the state yet. Only a later
                // non-login page confirms the login.
                if (loginSeen) { _sawLoginForm = true; break; }
                if (ended) { _sawLoginForm = false; break; }
                // Without a seen form, a plain page counts as logged in only when the portal has
                // an access gateway.
                if (_sawLoginForm || Portal.HasAccessGateway)
                    SetState(SessionState.LoggedIn, "Giriş algılandı: " + PortalProfile.SafeUrl(page.Url));
                break;

            case SessionState.LoggedIn:
                if (ended)
                {
                    _sawLoginForm = false;
                    SetState(SessionState.Dropped, "Portal oturumu sona erdi / açılamadı.");
                }
                else if (page.HasPasswordField || AccessGateway.IsLoginFlow(page.Url))
                {
                    _sawLoginForm = true;
                    SetState(SessionState.Dropped, "Portal giriş ekranına döndü.");
                }
                break;
        }
    }

    /// <summary>Operatör "giriş yaptım"a bastı (ağ geçidi gözlenemiyor).</summary>
    public void ConfirmLoginManually()
    {
        if (State != SessionState.LoggedIn)
            SetState(SessionState.LoggedIn, "Giriş operatör tarafından onaylandı.");
    }

    /// <summary>Portala yapılan boş KeepAlive isteğinin değerlendirmesi.</summary>
    public void OnKeepAlive(KeepAliveResult result)
    {
        // KeepAlive results matter only while logged in. Errors are not counted in other states.
        if (State != SessionState.LoggedIn) return;

        if (result.NetworkError)
        {
            // Only consecutive failures count: any non-network result resets the counter. The
            // third one in a row drops the session.
            if (++_networkErrors >= MaxConsecutiveNetworkErrors)
                SetState(SessionState.Dropped, $"Portala {_networkErrors} kez üst üste ulaşılamadı: {result.Error}");
            return;
        }
        _networkErrors = 0;

        if (result.SessionLost)
        {
            _sawLoginForm = true;
            SetState(SessionState.Dropped, $"Oturum düştü (HTTP {result.Status}).");
        }
    }

    private void SetState(SessionState next, string reason)
    {
        var old = State;
        State = next;
        Reason = reason;
        // Every transition clears the error count, even a change into the same state.
        _networkErrors = 0;
        // Handlers run synchronously after State and Reason are already updated.
        StateChanged?.Invoke(old, next, reason);
    }
}
