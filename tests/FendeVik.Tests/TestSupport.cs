/*
 * Supplies test doubles: a logger that records entries under a lock, a WMI reader that answers
 * from a fixed dictionary so hardware keys are reproducible, and an in-process SMTP server. The
 * server takes a free loopback port, starts in the background, and its constructor waits until the
 * port accepts connections. Received messages and refused recipients are shared collections that
 * tests read and fill, and Options returns client settings matching the one login the server
 * accepts.
 */
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using FendeVik.Core.Licensing;
using FendeVik.Core.Licensing.Hardware;
using FendeVik.Core.Logging;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace FendeVik.Tests;

/// <summary>Keeps what the code under test logs.</summary>
public sealed class ListLogger : IAppLogger
{
    public List<(LogLevel Level, string Category, string Event, string Message, string? Detail, PoolRecordRef? Record)> Entries { get; } = [];

    public void Log(LogLevel level, string category, string evt, string message, string? detail = null, PoolRecordRef? record = null)
    {
        // Adding and reading both lock the list, so logging from other threads doesn't race the
        // test's checks.
        lock (Entries) Entries.Add((level, category, evt, message, detail, record));
    }

    public bool Has(string evt) { lock (Entries) return Entries.Any(e => e.Event == evt); }
}

/// <summary>Fixed WMI answers, one list per class.</summary>
public sealed class FakeWmi(Dictionary<string, string[]> values) : IWmiReader
{
    public IReadOnlyList<string> ReadAll(string wmiClass, string property) =>
        values.TryGetValue(wmiClass, out var v) ? v : throw new InvalidOperationException("WMI yok: " + wmiClass);

    /// <summary>
    /// The suffix alters only the BIOS value, so two calls with different suffixes differ in that
    /// one input.
    /// </summary>
    public static HardwareLicenseKeys Keys(string suffix = "") => new HardwareKeyService(new FakeWmi(new()
    {
        ["Win32_BIOS"] = ["BIOS1" + suffix],
        ["Win32_Processor"] = ["CPU1"],
        ["Win32_BaseBoard"] = ["BOARD1"],
        ["Win32_PhysicalMedia"] = ["DISK1"],
    })).GetKeys();
}

/// <summary>An SMTP server inside the test process on a free loopback port; keeps what it receives.</summary>
public sealed class TestSmtpServer : IDisposable
{
    private readonly CancellationTokenSource _stop = new();

    public TestSmtpServer()
    {
        // Port 0 lets the OS pick a free port; the listener is stopped at once so the SMTP server
        // can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var options = new SmtpServerOptionsBuilder()
            .ServerName("localhost")
            .Endpoint(b => b.Endpoint(new IPEndPoint(IPAddress.Loopback, Port)).AllowUnsecureAuthentication(true))
            .Build();
        var services = new ServiceProvider();
        services.Add(new Store(Messages));
        services.Add(new Authenticator());
        services.Add(new Filter(Refused));
        var server = new SmtpServer.SmtpServer(options, services);
        // StartAsync runs until the token is cancelled and isn't awaited, so the loop polls up to
        // 50 times, 100 ms apart, about 5 seconds, and the constructor returns even if no attempt
        // connects.
        _ = server.StartAsync(_stop.Token);
        for (var i = 0; i < 50; i++)
        {
            try { using var probe = new TcpClient("127.0.0.1", Port); break; }
            catch (SocketException) { Thread.Sleep(100); }
        }
    }

    public int Port { get; }
    public List<MimeMessage> Messages { get; } = [];
    /// <summary>Recipient addresses that the server refuses at RCPT TO.</summary>
    public HashSet<string> Refused { get; } = [];

    public SmtpOptions Options() => new()
    {
        Server = "127.0.0.1", Port = Port, UserName = "posta", Password = "gizli",
        SenderEmail = "gonderen@firma.test", UseSsl = false,
    };

    public void Dispose() => _stop.Cancel();

    private sealed class Store(List<MimeMessage> messages) : MessageStore
    {
        public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
            ReadOnlySequence<byte> buffer, CancellationToken ct)
        {
            using var stream = new MemoryStream(buffer.ToArray());
            // MimeMessage.Load parses the raw message bytes, and the lock guards the list tests
            // read.
            lock (messages) messages.Add(MimeMessage.Load(stream));
            return Task.FromResult(SmtpResponse.Ok);
        }
    }

    private sealed class Filter(HashSet<string> refused) : MailboxFilter
    {
        /// <summary>
        /// Matching uses AsAddress, so entries in Refused must be full addresses.
        /// </summary>
        public override Task<bool> CanDeliverToAsync(ISessionContext context, IMailbox to, IMailbox from, CancellationToken ct) =>
            Task.FromResult(!refused.Contains(to.AsAddress()));
    }

    private sealed class Authenticator : UserAuthenticator
    {
        /// <summary>
        /// These credentials match those returned by Options.
        /// </summary>
        public override Task<bool> AuthenticateAsync(ISessionContext context, string user, string password, CancellationToken ct) =>
            Task.FromResult(user == "posta" && password == "gizli");
    }
}
