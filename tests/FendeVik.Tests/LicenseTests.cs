/*
 * Exercises the licence service against a test MySQL database, a local SMTP server that records
 * messages, and a fake WMI source of hardware keys. CheckAsync reports a status together with the
 * registration key taken from the hardware. RequestAsync looks up the company by its mail, writes
 * a pending row and mails a confirmation code, and VerifyAsync checks that code while counting
 * wrong guesses. A second class checks how hardware serials are joined into keys and how the
 * server and SMTP option files load or are rejected.
 */
using FendeVik.Core.Licensing;
using FendeVik.Core.Licensing.Hardware;

namespace FendeVik.Tests;

public sealed class LicenseTests : IDisposable
{
    private readonly TestDatabase _db = TestDatabase.License();
    private readonly TestSmtpServer _smtp = new();
    private readonly ListLogger _log = new();

    /// <summary>
    /// The SMTP server is stopped first and the test database is disposed last.
    /// </summary>
    public void Dispose()
    {
        _smtp.Dispose();
        _db.Dispose();
    }

    /// <summary>
    /// Tests swap only the connection string or the code sender. Hardware keys always come from
    /// FakeWmi.Keys(), so every service built here derives the same registration key.
    /// </summary>
    private LicenseService Service(string? connectionString = null, IConfirmationCodeSender? sender = null) =>
        new(new MySqlLicenseRepository(connectionString ?? _db.ConnectionString),
            sender ?? new SmtpConfirmationCodeSender(_smtp.Options()),
            () => FakeWmi.Keys(), TimeProvider.System, _log);

    /// <summary>
    /// RequestAsync finds the company through this row, so every test that expects a request to
    /// succeed calls this first.
    /// </summary>
    private void RegisterCompany() =>
        _db.Execute("INSERT INTO `user` (COMPANY_NAME, COMPANY_MAIL) VALUES ('Örnek Oto', 'yetkili@ornek.test')");

    [Fact]
    public async Task Check_without_licence_gives_registration_key_and_unreachable_server_gives_error()
    {
        // Even with an empty licence table the result carries the hardware registration key, so
        // there is a key to register with.
        var result = await Service().CheckAsync();
        Assert.Equal(LicenseStatus.NotLicensed, result.Status);
        Assert.Equal(FakeWmi.Keys().RegistrationKey, result.RegistrationKey);

        // Port 1 with a two-second timeout makes the connection fail quickly. The result becomes
        // Error, yet it keeps the same registration key, and the failure is logged.
        var down = await Service("Server=127.0.0.1;Port=1;User ID=x;ConnectionTimeout=2").CheckAsync();
        Assert.Equal(LicenseStatus.Error, down.Status);
        Assert.Equal(result.RegistrationKey, down.RegistrationKey);
        Assert.True(_log.Has("LISANS_SUNUCU_HATASI"));
    }

    [Fact]
    public async Task Request_for_registered_company_stores_pending_row_and_mails_the_code()
    {
        RegisterCompany();
        // The address is trimmed and matched against the stored lower-case mail regardless of
        // case, yet the mail goes to the trimmed address exactly as it was typed.
        var result = await Service().RequestAsync(" Yetkili@Ornek.test ", "Merkez PC");

        Assert.True(result.Success, result.Message);
        Assert.Equal("Örnek Oto", result.CompanyName);
        // The pending row is keyed by the registration key and has DURUM "1".
        Assert.Equal("1", _db.Scalar("SELECT DURUM FROM lisans_users_win WHERE LISANS_NO = @k", ("@k", FakeWmi.Keys().RegistrationKey)));
        var code = (string)_db.Scalar("SELECT ONAY_KODU FROM lisans_users_win")!;
        var mail = Assert.Single(_smtp.Messages);
        Assert.Contains(code, mail.Subject);
        Assert.Equal("Yetkili@Ornek.test", mail.To.Mailboxes.Single().Address);
        // The licence stays refused until the code is confirmed.
        Assert.Equal(LicenseStatus.NotLicensed, (await Service().CheckAsync()).Status);
    }

    [Fact]
    public async Task Request_is_refused_for_unknown_company_bad_email_or_empty_title()
    {
        RegisterCompany();
        var service = Service();
        // An unknown company, an address without "@" and a blank title are all refused before
        // anything is written or mailed, as the last two assertions check.
        Assert.False((await service.RequestAsync("baska@firma.test", "PC")).Success);
        Assert.False((await service.RequestAsync("yetkili.ornek.test", "PC")).Success);
        Assert.False((await service.RequestAsync("yetkili@ornek.test", "  ")).Success);
        Assert.Equal(0L, _db.Scalar("SELECT COUNT(*) FROM lisans_users_win"));
        Assert.Empty(_smtp.Messages);
    }

    [Fact]
    public async Task Request_is_kept_when_the_code_mail_cannot_be_sent()
    {
        RegisterCompany();
        // The sender reports that it is not configured. The pending row is still kept and the
        // result still succeeds, with a message saying the mail could not be sent.
        var result = await Service(sender: new NotConfiguredCodeSender("yok")).RequestAsync("yetkili@ornek.test", "PC");
        Assert.True(result.Success);
        Assert.Contains("gönderilemedi", result.Message);
        Assert.Equal(1L, _db.Scalar("SELECT COUNT(*) FROM lisans_users_win"));
    }

    [Fact]
    public async Task Verify_counts_wrong_codes_ignores_malformed_ones_and_stops_after_five()
    {
        RegisterCompany();
        var service = Service();
        await service.RequestAsync("yetkili@ornek.test", "PC");
        var code = (string)_db.Scalar("SELECT ONAY_KODU FROM lisans_users_win")!;
        // Picks a six-digit code that differs from the stored one, whichever code was stored.
        var wrong = code == "111111" ? "222222" : "111111";

        // Ten malformed codes are refused without being counted, because the full allowance of
        // wrong codes is still available in the loop below.
        for (var i = 0; i < 10; i++)
            Assert.False((await service.VerifyAsync("yetkili@ornek.test", "12ab")).Success);
        // Each allowed wrong code gets the "hatalı" reply and exactly one log entry.
        for (var i = 1; i <= LicenseService.MaxWrongCodeAttempts; i++)
        {
            var wrongResult = await service.VerifyAsync("yetkili@ornek.test", wrong);
            Assert.Contains("hatalı", wrongResult.Message);
        }
        // One more wrong code is blocked without being logged, and the row keeps DURUM "1", so it
        // is not confirmed.
        var blocked = await service.VerifyAsync("yetkili@ornek.test", wrong);
        Assert.Contains("Çok fazla", blocked.Message);
        Assert.Equal(LicenseService.MaxWrongCodeAttempts,
            _log.Entries.Count(e => e.Event == "ONAY_KODU_HATALI"));
        Assert.Equal("1", _db.Scalar("SELECT DURUM FROM lisans_users_win"));
    }
}

public sealed class HardwareAndOptionsTests
{
    [Fact]
    public void Hardware_keys_join_serials_and_list_distinct_candidates()
    {
        // In the candidate keys every value is trimmed, the empty baseboard value is skipped, and
        // the repeated disk serial "D1" is used only once.
        var keys = new HardwareKeyService(new FakeWmi(new()
        {
            ["Win32_BIOS"] = [" B1 "],
            ["Win32_Processor"] = [" C1"],
            ["Win32_BaseBoard"] = ["", "M1"],
            ["Win32_PhysicalMedia"] = ["D1", " D2 ", "D1"],
        })).GetKeys();

        // The registration key takes each first value; only the processor id keeps its spaces.
        Assert.Equal("B1 C1D1", keys.RegistrationKey);
        // The registration key comes first, then BIOS, processor, baseboard and each distinct
        // disk, and finally the same parts without a disk.
        Assert.Equal(["B1 C1D1", "B1C1M1D1", "B1C1M1D2", "B1C1M1"], keys.Candidates);
    }

    [Fact]
    public void Hardware_keys_carry_the_error_text_of_a_failing_wmi_class()
    {
        // FakeWmi has no data for the processor here, so the key continues after "B1" with text
        // that begins "Hata: ".
        var keys = new HardwareKeyService(new FakeWmi(new() { ["Win32_BIOS"] = ["B1"] })).GetKeys();
        Assert.StartsWith("B1Hata: ", keys.RegistrationKey);
        // Control characters and spaces are removed from both ends.
        Assert.Equal("x", HardwareKeyService.DelphiTrim("\u0001 x \u001f"));
    }

    [Fact]
    public void Server_and_smtp_options_load_from_json_and_refuse_bad_files()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var server = Path.Combine(dir, "licenseserver.local.json");
        // The file begins with a comment line, so the loader has to accept JSON comments.
        File.WriteAllText(server, """
            // yorum
            { "host": "127.0.0.1", "database": "lisans", "userName": "u", "password": "p" }
            """);
        var options = LicenseServerOptions.Load(server);
        // Port falls back to 3306 when the file leaves it out. ToString shows user, host, port and
        // database but not the password.
        Assert.Equal(3306, options.Port);
        Assert.Equal("u@127.0.0.1:3306/lisans", options.ToString());
        Assert.Contains("Database=lisans", options.ToConnectionString());

        // A port of 0 is refused as invalid data, and a missing file surfaces as
        // FileNotFoundException.
        File.WriteAllText(server, """{ "host": "h", "database": "d", "userName": "u", "password": "p", "port": 0 }""");
        Assert.Throws<InvalidDataException>(() => LicenseServerOptions.Load(server));
        Assert.Throws<FileNotFoundException>(() => LicenseServerOptions.Load(Path.Combine(dir, "yok.json")));

        var smtp = Path.Combine(dir, "smtp.local.json");
        // Port falls back to 587. Setting useSsl to false gives no socket encryption and no
        // certificate validator.
        File.WriteAllText(smtp, """{ "server": "posta", "userName": "u", "password": "p", "senderEmail": "a@b", "useSsl": false }""");
        var mail = SmtpOptions.Load(smtp);
        Assert.Equal(587, mail.Port);
        Assert.Equal(MailKit.Security.SecureSocketOptions.None, mail.SocketOptions);
        Assert.Null(mail.CertificateValidator());
        // A blank server name is refused.
        File.WriteAllText(smtp, """{ "server": " ", "userName": "u", "password": "p", "senderEmail": "a@b" }""");
        Assert.Throws<InvalidDataException>(() => SmtpOptions.Load(smtp));
    }
}
