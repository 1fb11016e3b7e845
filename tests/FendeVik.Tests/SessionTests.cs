/*
 * Checks how SessionMonitor derives a session state from the pages the browser visits and from
 * keep-alive answers, then the remote login policy arithmetic and the loading of remote login
 * options from a JSON file. The Monitor helper subscribes to StateChanged and records each (from,
 * to) pair, so tests can assert both the final state and the exact sequence of transitions. A
 * monitor starts in WaitingForLogin; page probes and keep-alive results move it between LoggedIn
 * and Dropped, and ConfirmLoginManually lets the operator skip detection.
 */
using FendeVik.Core.Session;

namespace FendeVik.Tests;

public sealed class SessionTests
{
    private const string Portal = "https://arackiralama.egm.gov.tr";

    private static (SessionMonitor Monitor, List<(SessionState From, SessionState To)> Changes) Monitor(PortalProfile? portal = null)
    {
        var monitor = new SessionMonitor(portal ?? PortalProfile.Kabis);
        var changes = new List<(SessionState, SessionState)>();
        // The third event argument is ignored; only the transition pair is kept.
        monitor.StateChanged += (from, to, _) => changes.Add((from, to));
        return (monitor, changes);
    }

    [Fact]
    public void Monitor_sees_login_drop_and_relogin_from_portal_pages()
    {
        var (monitor, changes) = Monitor();
        // A page on another host and the policy page with the first flag set both leave the
        // monitor waiting.
        monitor.OnPage(new PageProbe("https://baska.site/frm_genel.aspx", false, false));
        monitor.OnPage(new PageProbe(Portal + "/my.policy", true, false));
        Assert.Equal(SessionState.WaitingForLogin, monitor.State);

        // Reaching frm_genel.aspx on the portal host logs in, and Reason must not echo the query
        // value.
        monitor.OnPage(new PageProbe(Portal + "/frm_genel.aspx?csrt=GIZLI", false, false));
        Assert.Equal(SessionState.LoggedIn, monitor.State);
        Assert.DoesNotContain("GIZLI", monitor.Reason);

        // hangup.php3 drops the session; the four probes that follow must add exactly one re-login
        // and one further drop, ending the recorded sequence.
        monitor.OnPage(new PageProbe(Portal + "/vdesk/hangup.php3", false, false));
        Assert.Equal(SessionState.Dropped, monitor.State);
        monitor.OnPage(new PageProbe(Portal + "/my.logout.php3", false, false));
        monitor.OnPage(new PageProbe(Portal + "/logon.php3", false, false));
        monitor.OnPage(new PageProbe(Portal + "/", false, false));
        monitor.OnPage(new PageProbe(Portal + "/frm_genel.aspx", true, false));

        // The whole sequence is compared in order, so any extra or missing transition fails.
        Assert.Equal([(SessionState.WaitingForLogin, SessionState.LoggedIn), (SessionState.LoggedIn, SessionState.Dropped),
            (SessionState.Dropped, SessionState.LoggedIn), (SessionState.LoggedIn, SessionState.Dropped)], changes);
    }

    [Fact]
    public void Without_a_gateway_only_a_seen_login_form_counts_and_the_operator_can_confirm()
    {
        // Without an access gateway a portal page alone doesn't log in; only after a probe with
        // the third flag set, a login form, does the next portal page count.
        var (monitor, _) = Monitor(new PortalProfile("Deneme", new Uri(Portal + "/"), HasAccessGateway: false));
        monitor.OnPage(new PageProbe(Portal + "/frm_genel.aspx", false, false));
        Assert.Equal(SessionState.WaitingForLogin, monitor.State);
        monitor.OnPage(new PageProbe(Portal + "/giris.aspx", false, true));
        monitor.OnPage(new PageProbe(Portal + "/frm_genel.aspx", false, false));
        Assert.Equal(SessionState.LoggedIn, monitor.State);

        var (manual, changes) = Monitor();
        // A second confirmation while already logged in fires no event.
        manual.ConfirmLoginManually();
        manual.ConfirmLoginManually();
        Assert.Single(changes);
    }

    [Fact]
    public void Keep_alive_drops_the_session_on_a_lost_answer_or_three_network_errors_in_a_row()
    {
        var (monitor, _) = Monitor();
        monitor.OnKeepAlive(new KeepAliveResult(401, Portal + "/", false));
        Assert.Equal(SessionState.WaitingForLogin, monitor.State);   // only counts while logged in

        monitor.ConfirmLoginManually();
        // The 404 and the 200 interrupt the run of network errors, so the session survives until
        // three errors arrive back to back.
        monitor.OnKeepAlive(new KeepAliveResult(0, "", false, "ağ"));
        monitor.OnKeepAlive(new KeepAliveResult(0, "", false, "ağ"));
        monitor.OnKeepAlive(new KeepAliveResult(404, Portal + "/yok", false));
        monitor.OnKeepAlive(new KeepAliveResult(0, "", false, "ağ"));
        monitor.OnKeepAlive(new KeepAliveResult(200, Portal + "/frm_genel.aspx", false));
        Assert.Equal(SessionState.LoggedIn, monitor.State);
        monitor.OnKeepAlive(new KeepAliveResult(0, "", false, "ağ"));
        monitor.OnKeepAlive(new KeepAliveResult(0, "", false, "ağ"));
        monitor.OnKeepAlive(new KeepAliveResult(0, "", false, "ağ"));
        Assert.Equal(SessionState.Dropped, monitor.State);

        // SessionLost is decided from the result alone: a login or policy page path, a 403, or the
        // third flag mean lost.
        Assert.True(new KeepAliveResult(200, Portal + "/Login.aspx?x=1", false).SessionLost);
        Assert.True(new KeepAliveResult(200, Portal + "/my.policy", false).SessionLost);
        Assert.True(new KeepAliveResult(403, Portal + "/", false).SessionLost);
        Assert.True(new KeepAliveResult(200, Portal + "/", true).SessionLost);
        // Giris only in the query doesn't count, and a result carrying an error message is not
        // lost even with a 401 and the flag set.
        Assert.False(new KeepAliveResult(200, Portal + "/rapor?giris=1", false).SessionLost);
        Assert.False(new KeepAliveResult(401, "", true, "zaman aşımı").SessionLost);
    }

    [Fact]
    public void Remote_login_policy_rules()
    {
        // Read against the names used below: NotifyAfterMinutes 0, LifetimeMinutes 10, Sends 3,
        // LastUnlimited true and a daily time of 09:00.
        var policy = new RemoteLoginPolicy(0, 10, 3, true, new TimeOnly(9, 0));
        Assert.Null(policy.Validate());
        // Sends before the last get LifetimeMinutes; the third send, being the last with
        // LastUnlimited set, gets UnlimitedLifetime.
        Assert.Equal(TimeSpan.FromMinutes(10), policy.LifetimeFor(2));
        Assert.Equal(RemoteLoginPolicy.UnlimitedLifetime, policy.LifetimeFor(3));
        Assert.Equal("10 dakika", policy.LifetimeText(1));
        Assert.Contains("1. bağlantı (10 dk) → 2. bağlantı (10 dk) → 3. bağlantı (süresiz)", policy.Describe());
        Assert.Contains("09:00", policy.Describe());
        // With six sends the description shortens the middle of the chain to an ellipsis.
        Assert.Contains("… → 6. bağlantı", (policy with { Sends = 6 }).Describe());
        // Worked total: 5 minutes before notifying plus three 10-minute sends gives 5 + 3 × 10 =
        // 35 minutes.
        Assert.Contains("toplam yaklaşık 35 dk", (policy with { LastUnlimited = false, NotifyAfterMinutes = 5 }).Describe());

        // Each of these, 241 notification minutes, a 2-minute lifetime and zero sends, makes
        // Validate return a non-null message.
        Assert.NotNull((policy with { NotifyAfterMinutes = 241 }).Validate());
        Assert.NotNull((policy with { LifetimeMinutes = 2 }).Validate());
        Assert.NotNull((policy with { Sends = 0 }).Validate());

        // Blank input parses as success with no time; a bare hour and a dot separator are
        // accepted, while hour 24 and negatives are rejected.
        Assert.True(RemoteLoginPolicy.TryParseDailyAt(" ", out var none) && none is null);
        Assert.True(RemoteLoginPolicy.TryParseDailyAt("9", out var nine) && nine == new TimeOnly(9, 0));
        Assert.True(RemoteLoginPolicy.TryParseDailyAt("09.30", out var half) && half == new TimeOnly(9, 30));
        Assert.False(RemoteLoginPolicy.TryParseDailyAt("24", out _));
        Assert.False(RemoteLoginPolicy.TryParseDailyAt("-1", out _));
    }

    [Fact]
    public void Remote_options_load_with_or_without_an_smtp_section_and_refuse_a_bad_page_address()
    {
        // One temp file is rewritten between the cases and loaded again each time.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "remote.local.json");
        File.WriteAllText(path, """{ "pageUrl": "https://uzak.firma.test/giris?dil=tr" }""");
        var bare = RemoteLoginOptions.Load(path);
        Assert.Null(bare.Smtp);
        // LinkFor adds the token as t with an ampersand, because the page address already carries
        // a query.
        Assert.Equal("https://uzak.firma.test/giris?dil=tr&t=a-b", bare.LinkFor("a-b"));

        // This version has PascalCase keys and a leading comment line, so loading must accept
        // both.
        File.WriteAllText(path, """
            // yorum
            { "PageUrl": "https://uzak.firma.test/", "Smtp": { "Server": "posta", "UserName": "u", "Password": "p", "SenderEmail": "a@b.test" } }
            """);
        Assert.Equal("posta", RemoteLoginOptions.Load(path).Smtp!.Server);

        File.WriteAllText(path, """{ "PageUrl": "uzak/giris" }""");
        // A relative page address is refused, and a missing file surfaces as
        // FileNotFoundException.
        Assert.Throws<InvalidDataException>(() => RemoteLoginOptions.Load(path));
        Assert.Throws<FileNotFoundException>(() => RemoteLoginOptions.Load(path + ".yok"));
    }
}
