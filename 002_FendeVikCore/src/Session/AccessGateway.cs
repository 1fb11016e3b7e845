using System;
using System.Linq;

namespace FendeVik.Core.Session;

/// <summary>
/// Portalın önündeki erişim ağ geçidinin yolları. Giriş akışı ve oturum sonu
/// sayfaları tek yerde tutulur.
/// </summary>
public static class AccessGateway
{
    /// <summary>Giriş akışı yolları.</summary>
    private static readonly string[] LoginFlowPaths = { "/my.policy", "/my.logon.php3", "/logon.php3" };

    /// <summary>
    /// Oturumun sona erdiğini gösteren sayfalar.
    /// </summary>
    private static readonly string[] SessionEndedPaths = { "/vdesk/hangup.php3", "/my.logout.php3", "/vdesk/timeoutagent-i.php" };

    /// <summary>
    /// True when the URL's path is one of the gateway's login-flow pages.
    /// </summary>
    public static bool IsLoginFlow(string? url) => PathIn(url, LoginFlowPaths);

    /// <summary>
    /// True when the URL's path is one of the pages shown after the gateway ends a session.
    /// </summary>
    public static bool IsSessionEnded(string? url) => PathIn(url, SessionEndedPaths);

    /// <summary>
    /// Only the absolute path is compared, ignoring case. Query strings, hosts and relative or null
    /// URLs never match, so a relative URL counts as neither login flow nor session end.
    /// </summary>
    private static bool PathIn(string? url, string[] paths) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        paths.Any(p => uri.AbsolutePath.Equals(p, StringComparison.OrdinalIgnoreCase));
}
