/*
 * Exercises the MySQL-backed remote login store against its own database, using a real key pair so
 * ciphers made with its public key can be decrypted in assertions. Each test starts requests
 * through CreateAsync, which stores only the hash of a newly generated token. It then drives
 * submissions, status changes and reads through the store, sometimes editing rows with SQL to
 * force expiry, a stale signal or a used-up submit count. Page-side calls (FindAsync, Submit*,
 * CancelAsync) look a request up by token hash, while calls on the computer's side (GetAsync,
 * TakeCipherAsync, SetStatusAsync) use its serial number.
 */
using System.Security.Cryptography;
using FendeVik.Remote;

namespace FendeVik.Tests;

public sealed class RemoteStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets a fresh database with the license
    /// and remote schemas, dropped again in Dispose.
    /// </summary>
    private readonly TestDatabase _db = TestDatabase.License();
    private readonly MySqlRemoteLoginRepository _store;
    private readonly RemoteLoginKey _key = new();

    public RemoteStoreTests() => _store = new MySqlRemoteLoginRepository(_db.ConnectionString);

    public void Dispose()
    {
        _key.Dispose();
        _db.Dispose();
    }

    /// <summary>
    /// Defaults put every request on PC-1 with a 600-second lifetime; tests pass another computer
    /// name when an earlier open request must survive, because creating one for a computer cancels
    /// that computer's open request.
    /// </summary>
    private async Task<(long Sn, string Hash)> CreateAsync(string computer = "PC-1", int seconds = 600)
    {
        var hash = RemoteLoginToken.Hash(RemoteLoginToken.Generate());
        var sn = await _store.CreateAsync(new NewRemoteLogin(hash, "LIS-1", "Örnek Oto", "MERKEZ", computer,
            "KABİS (Emniyet)", _key.PublicKey, TimeSpan.FromSeconds(seconds)));
        return (sn, hash);
    }

    [Fact]
    public async Task Create_cancels_the_open_request_of_the_same_computer_and_the_page_finds_it()
    {
        var (old, oldHash) = await CreateAsync();
        var (other, _) = await CreateAsync(computer: "PC-2");
        // This third request is again for PC-1, so it cancels the first while the PC-2 request
        // stays BEKLIYOR.
        var (sn, hash) = await CreateAsync();

        Assert.Equal("IPTAL", (await _store.GetAsync(old))!.Status);
        Assert.Equal("BEKLIYOR", (await _store.GetAsync(other))!.Status);
        var view = (await _store.FindAsync(hash))!;
        // The page view must already report the computer online straight after creation.
        Assert.Equal((sn, "BEKLIYOR", "MERKEZ", "PC-1", _key.PublicKey, true), (view.Sn, view.Status, view.Branch, view.Computer, view.PublicKey, view.ComputerOnline));
        // A range rather than 600 because a few seconds may pass between creation and the read.
        Assert.InRange(view.SecondsLeft, 590, 600);
        // The cancelled request refuses credentials, and an unknown hash finds nothing.
        Assert.False(await _store.SubmitCredentialsAsync(oldHash, "x"));
        Assert.Null(await _store.FindAsync("yok"));
    }

    [Fact]
    public async Task Credentials_and_code_travel_encrypted_and_are_taken_once()
    {
        var (sn, hash) = await CreateAsync();
        // The padded values show that decryption trims the user name but keeps the password's
        // spaces exactly.
        var cipher = RemoteLoginKey.Encrypt(_key.PublicKey, """{"u":" kullanici ","p":" s1fre "}""");
        Assert.True(await _store.SubmitCredentialsAsync(hash, cipher));
        // Once credentials are in, a second credentials submit and a code submit are both refused.
        Assert.False(await _store.SubmitCredentialsAsync(hash, cipher));
        Assert.False(await _store.SubmitCodeAsync(hash, cipher));

        // TakeCipherAsync names the state whose cipher it wants: asking for KOD_GELDI while
        // credentials are pending yields null, and a taken cipher is cleared, so a second take is
        // null and the status becomes ISLENIYOR.
        Assert.Null(await _store.TakeCipherAsync(sn, "KOD_GELDI"));
        var taken = await _store.TakeCipherAsync(sn, "KIMLIK_GELDI");
        Assert.Equal(new RemoteCredentials("kullanici", " s1fre "), _key.DecryptCredentials(taken!));
        Assert.Null(await _store.TakeCipherAsync(sn, "KIMLIK_GELDI"));
        var record = (await _store.GetAsync(sn))!;
        Assert.Equal(("ISLENIYOR", null), (record.Status, record.CredentialsCipher));

        // KOD_BEKLENIYOR with 30 minutes reopens the request for a code and moves its deadline to
        // about 1800 seconds ahead.
        await _store.SetStatusAsync(sn, "KOD_BEKLENIYOR", "kod", TimeSpan.FromMinutes(30));
        Assert.InRange((await _store.FindAsync(hash))!.SecondsLeft, 1790, 1800);
        // The code is sent as "123 456"; DecryptCode hands it back without the space.
        Assert.True(await _store.SubmitCodeAsync(hash, RemoteLoginKey.Encrypt(_key.PublicKey, """{"c":"123 456"}""")));
        Assert.Equal("123456", _key.DecryptCode((await _store.TakeCipherAsync(sn, "KOD_GELDI"))!));
        // Any state other than the two arrival states throws ArgumentOutOfRangeException, surfaced
        // synchronously here through GetResult.
        Assert.Throws<ArgumentOutOfRangeException>(() => _store.TakeCipherAsync(sn, "BEKLIYOR").GetAwaiter().GetResult());

        // TAMAM is final: the later BEKLIYOR update is ignored and both status and message keep
        // the TAMAM values.
        await _store.SetStatusAsync(sn, "TAMAM", "bitti");
        await _store.SetStatusAsync(sn, "BEKLIYOR", "geri");
        Assert.Equal(("TAMAM", "bitti"), ((await _store.GetAsync(sn))!.Status, (await _store.GetAsync(sn))!.Message));
    }

    [Fact]
    public async Task Expired_cancelled_offline_or_overused_requests_refuse_submissions()
    {
        var (sn, hash) = await CreateAsync();
        // Moves the deadline one second into the past on the server's UTC clock.
        _db.Execute("UPDATE kabis_uzak_giris SET SON_GECERLILIK = UTC_TIMESTAMP() - INTERVAL 1 SECOND WHERE SN = @sn", ("@sn", sn));
        Assert.True((await _store.GetAsync(sn))!.Expired);
        Assert.False(await _store.SubmitCredentialsAsync(hash, "x"));
        // After that refused submit the request reads SURE_DOLDU, and in that state it can no
        // longer be cancelled.
        Assert.Equal("SURE_DOLDU", (await _store.FindAsync(hash))!.Status);
        Assert.False(await _store.CancelAsync(hash));

        var (offline, offlineHash) = await CreateAsync(computer: "PC-3");
        // A signal two minutes old makes the computer count as offline, and submissions are
        // refused until it polls again.
        _db.Execute("UPDATE kabis_uzak_giris SET SON_SINYAL = UTC_TIMESTAMP() - INTERVAL 2 MINUTE WHERE SN = @sn", ("@sn", offline));
        Assert.False((await _store.FindAsync(offlineHash))!.ComputerOnline);
        Assert.False(await _store.SubmitCredentialsAsync(offlineHash, "x"));
        await _store.GetAsync(offline);   // the computer's poll is its signal
        Assert.True(await _store.SubmitCredentialsAsync(offlineHash, "x"));

        var (used, usedHash) = await CreateAsync(computer: "PC-4");
        // With DENEME at MaxSubmits the request refuses further credentials but can still be
        // cancelled.
        _db.Execute("UPDATE kabis_uzak_giris SET DENEME = @max WHERE SN = @sn", ("@max", MySqlRemoteLoginRepository.MaxSubmits), ("@sn", used));
        Assert.False(await _store.SubmitCredentialsAsync(usedHash, "x"));
        Assert.True(await _store.CancelAsync(usedHash));
        Assert.Equal("IPTAL", (await _store.GetAsync(used))!.Status);
    }

    [Fact]
    public void Key_and_token_round_trips()
    {
        // Encrypt needs only the public key; Decrypt needs the private key of the same instance,
        // so a fresh key pair throws a CryptographicException.
        var cipher = RemoteLoginKey.Encrypt(_key.PublicKey, "merhaba");
        Assert.True(RemoteLoginKey.LooksLikeCipher(cipher));
        Assert.False(RemoteLoginKey.LooksLikeCipher("merhaba"));
        Assert.Equal("merhaba", _key.Decrypt(cipher));
        using (var other = new RemoteLoginKey())
            Assert.ThrowsAny<CryptographicException>(() => other.Decrypt(cipher));
        // Decrypted payloads are validated as well: a code containing a dash and a blank user name
        // both raise InvalidDataException.
        Assert.Throws<InvalidDataException>(() => _key.DecryptCode(RemoteLoginKey.Encrypt(_key.PublicKey, """{"c":"1-2"}""")));
        Assert.Throws<InvalidDataException>(() => _key.DecryptCredentials(RemoteLoginKey.Encrypt(_key.PublicKey, """{"u":" ","p":"x"}""")));
        // ToString of credentials must not reveal the user name.
        Assert.DoesNotContain("kullanici", new RemoteCredentials("kullanici", "sifre").ToString());

        var token = RemoteLoginToken.Generate();
        Assert.True(RemoteLoginToken.LooksValid(token));
        // A trailing = fails the format check; Hash ignores surrounding whitespace and always
        // yields 64 characters.
        Assert.False(RemoteLoginToken.LooksValid(token + "="));
        Assert.Equal(RemoteLoginToken.Hash(token), RemoteLoginToken.Hash(" " + token + "\n"));
        Assert.Equal(64, RemoteLoginToken.Hash(token).Length);
        Assert.True(RemoteLoginStatus.IsFinal("SURE_DOLDU"));
        Assert.DoesNotContain("TAMAM", RemoteLoginStatus.Open);
    }
}
