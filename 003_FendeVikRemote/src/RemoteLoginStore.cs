/*
 * Declares the storage contract for remote login tickets and the immutable records that move
 * ticket data in and out of it: a creation request, a stored ticket with its cipher fields and
 * expiry flag, and a browser-facing view with the seconds left and whether the computer is online.
 */
using System.Text.Json;
using MySqlConnector;

namespace FendeVik.Remote;

public interface IRemoteLoginStore
{
    Task<long> CreateAsync(NewRemoteLogin request, CancellationToken ct = default);

    Task<RemoteLoginRecord?> GetAsync(long sn, CancellationToken ct = default);

    Task<string?> TakeCipherAsync(long sn, string expectedStatus, CancellationToken ct = default);

    Task SetStatusAsync(long sn, string status, string? message, TimeSpan? extend = null, CancellationToken ct = default);
}

public sealed record NewRemoteLogin(
    string TokenHash,
    string LicenseNo,
    string Firm,
    string Branch,
    string Computer,
    string Portal,
    string PublicKey,
    TimeSpan Lifetime);

public sealed record RemoteLoginRecord(
    long Sn,
    string Status,
    string? CredentialsCipher,
    string? CodeCipher,
    string? Message,
    bool Expired);

public sealed record RemoteLoginView(
    long Sn,
    string Status,
    string? Message,
    string? Firm,
    string? Branch,
    string? Computer,
    string? Portal,
    string PublicKey,
    int SecondsLeft,
    bool ComputerOnline);

/// <summary>Çözülmüş kullanıcı adı ve şifre; metin hâlinde şifre görünmez.</summary>
public sealed record RemoteCredentials(string UserName, string Password)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would print both the user name and the
    /// password; only the user name's length appears, so a 4-character name gives
    /// "RemoteCredentials(4 karakter kullanıcı adı)".
    /// </summary>
    public override string ToString() => $"RemoteCredentials({UserName.Length} karakter kullanıcı adı)";
}
