/*
 * Runs this machine's licensing flow against ILicenseRepository. CheckAsync looks for an active
 * license under each hardware key candidate. RequestAsync validates the input, confirms the email
 * belongs to a registered company, stores a request with a random six-digit code, and emails the
 * code. VerifyAsync matches an entered code against the latest stored request and activates it.
 * Hardware keys are computed lazily, and a wrong-code counter in the instance limits verification
 * attempts until the next successful request. Repository and mail failures, except cancellation,
 * are returned as Error or unsuccessful results instead of being thrown.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using FendeVik.Core.Licensing.Hardware;
using FendeVik.Core.Logging;

namespace FendeVik.Core.Licensing;

/// <summary>
/// Bu bilgisayarın lisans kontrolünü, lisans talebini ve e-posta onay kodu doğrulamasını yürütür.
/// </summary>
public sealed class LicenseService
{
    /// <summary>
    /// Once this many wrong codes have been entered, VerifyAsync refuses every code until
    /// RequestAsync resets the counter.
    /// </summary>
    public const int MaxWrongCodeAttempts = 5;

    private ILicenseRepository repository;
    private IConfirmationCodeSender codeSender;
    private TimeProvider timeProvider;

    private readonly Lazy<HardwareLicenseKeys> _keys;
    private const string Cat = "LISANS";
    private readonly IAppLogger _log;
    /// <summary>
    /// The counter lives only in memory and belongs to the service instance, not to an email
    /// address. A new instance starts again at zero.
    /// </summary>
    private int _wrongCodeAttempts;

    public LicenseService(
        ILicenseRepository repository,
        IConfirmationCodeSender codeSender,
        Func<HardwareLicenseKeys> keyProvider,
        TimeProvider timeProvider,
        IAppLogger? logger = null)
    {
        this.repository = repository;
        this.codeSender = codeSender;
        this.timeProvider = timeProvider;
        _log = logger ?? NullAppLogger.Instance;
        // Donanım anahtarları ilk kullanımda bir kez hesaplanır.
        _keys = new Lazy<HardwareLicenseKeys>(keyProvider);
    }

    /// <summary>Bu bilgisayarın lisans anahtar kümesi.</summary>
    public HardwareLicenseKeys Keys => _keys.Value;

    public async Task<LicenseCheckResult> CheckAsync(CancellationToken ct = default)
    {
        var keys = Keys;
        try
        {
            // Candidates are tried in order and the first one with an active license wins; later
            // candidates are not queried. The log line marks a match whose LicenseNo differs from
            // RegistrationKey.
            foreach (var candidate in keys.Candidates)
            {
                var license = await repository.FindActiveAsync(candidate, ct);
                if (license is null)
                {
                    continue;
                }

                var company = await repository.GetCompanyAsync(license.Email, ct);
                _log.Info(Cat, "LISANS_DOGRULANDI",
                    $"Lisans doğrulandı. Firma: {company?.Name}, e-posta: {license.Email}, bilgisayar: {license.Title}, " +
                    $"anahtar: {license.LicenseNo}" + (license.LicenseNo == keys.RegistrationKey ? "" : " (RentProLoader varyantı)"));
                // The result is still Licensed when the company or its database info is missing,
                // so callers must handle a null Company or a null Company.Database.
                if (company?.Database is null)
                {
                    _log.Warn(Cat, "FIRMA_DB_BILGISI_YOK", $"'{license.Email}' için lisans_users'ta veritabanı bilgisi yok.");
                }
                return new LicenseCheckResult(LicenseStatus.Licensed, "Lisans doğrulandı.", keys.RegistrationKey, license, company);
            }

            // This is reached when no candidate matched, including when there are no candidates at
            // all.
            _log.Warn(Cat, "LISANS_BULUNAMADI", $"Bu bilgisayar için aktif lisans yok. Anahtar: {keys.RegistrationKey}, denenen aday: {keys.Candidates.Count}");
            return new LicenseCheckResult(LicenseStatus.NotLicensed, "Bu bilgisayar için aktif bir lisans bulunamadı.", keys.RegistrationKey);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure other than cancellation becomes Error. This includes a GetCompanyAsync
            // failure after a license was already found. Cancellation propagates to the caller.
            _log.Error(Cat, "LISANS_SUNUCU_HATASI", "Lisans kontrolünde lisans sunucusuna bağlanılamadı", ex);
            return new LicenseCheckResult(LicenseStatus.Error,
                "Lisans sunucusuna bağlanılamadı: " + ex.Message, keys.RegistrationKey);
        }
    }

    public async Task<LicenseOperationResult> RequestAsync(string email, string computerTitle, CancellationToken ct = default)
    {
        var cleanEmail = (email ?? string.Empty).Trim();
        var cleanTitle = (computerTitle ?? string.Empty).Trim();

        // The email check is minimal: it only needs the text to be non-empty and contain '@', so
        // "a@" passes.
        if (cleanEmail.Length == 0 || !cleanEmail.Contains('@'))
        {
            return new LicenseOperationResult(false, "Lütfen geçerli bir kurumsal e-posta adresi giriniz.");
        }

        if (cleanTitle.Length == 0)
        {
            return new LicenseOperationResult(false, "Lütfen bu bilgisayar için bir isim giriniz (ör. Merkez Ofis PC).");
        }

        // The upper bound is exclusive, so the code is always 100000–999999. That is six digits
        // with no leading zero, which matches the format VerifyAsync accepts.
        var code = RandomNumberGenerator.GetInt32(100_000, 1_000_000).ToString(CultureInfo.InvariantCulture);

        string? companyName;
        try
        {
            // Talep yalnızca lisans_users'ta kayıtlı bir firmanın e-postası için oluşturulur.
            companyName = await repository.FindCompanyNameAsync(cleanEmail, ct);
            if (companyName is null)   // null = e-postanın karşılığı olan firma yok
            {
                _log.Warn(Cat, "LISANS_TALEP_FIRMA_YOK", $"Lisans talebi reddedildi: '{cleanEmail}' ile kayıtlı firma yok.");
                return new LicenseOperationResult(false,
                    $"'{cleanEmail}' adresine ait kayıtlı bir firma bulunamadı. Firmanıza ait kayıtlı e-postayı giriniz " +
                    "veya Mitatec Yazılım ile iletişime geçiniz.");
            }

            // The request is stored only under RegistrationKey, with the local time from
            // timeProvider. VerifyAsync, however, searches every candidate.
            await repository.CreateRequestAsync(Keys.RegistrationKey, cleanTitle, cleanEmail, code, timeProvider.GetLocalNow().DateTime, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Error(Cat, "LISANS_TALEP_HATASI", "Lisans talebi oluşturulamadı", ex);
            return new LicenseOperationResult(false, "Lisans sunucusuna bağlanılamadı: " + ex.Message);
        }

        // The counter is reset only after the request has been stored. A request that fails
        // earlier leaves the old count in place.
        _wrongCodeAttempts = 0;
        _log.Info(Cat, "LISANS_TALEP_OLUSTURULDU",
            $"Lisans talebi oluşturuldu. Firma: {companyName}, e-posta: {cleanEmail}, bilgisayar: {cleanTitle}, anahtar: {Keys.RegistrationKey}");

        try
        {
            await codeSender.SendAsync(cleanEmail, companyName, cleanTitle, code, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Error(Cat, "ONAY_KODU_GONDERILEMEDI", $"Onay kodu e-postası '{cleanEmail}' adresine gönderilemedi", ex);
            // Success is true here because the request row exists. Only the email failed, so the
            // user can ask for the code to be resent without creating a duplicate.
            return new LicenseOperationResult(true,
                "Talep oluşturuldu ancak onay kodu e-postası gönderilemedi: " + ex.Message, companyName);
        }

        _log.Info(Cat, "ONAY_KODU_GONDERILDI", $"Onay kodu e-postası '{cleanEmail}' adresine gönderildi.");
        return new LicenseOperationResult(true, $"6 haneli onay kodu '{cleanEmail}' adresine gönderildi.", companyName);
    }

    public async Task<LicenseOperationResult> VerifyAsync(string email, string enteredCode, CancellationToken ct = default)
    {
        var cleanEmail = (email ?? string.Empty).Trim();
        var cleanCode = (enteredCode ?? string.Empty).Trim();

        // The format is checked before the attempt limit, so malformed input is never counted as a
        // wrong attempt.
        if (cleanCode.Length != 6 || !cleanCode.All(char.IsAsciiDigit))
        {
            return new LicenseOperationResult(false, "Lütfen e-postanıza gönderilen 6 haneli onay kodunu giriniz.");
        }

        // This check runs before any repository call, so a blocked instance makes no server
        // round-trips.
        if (_wrongCodeAttempts >= MaxWrongCodeAttempts)
        {
            _log.Warn(Cat, "ONAY_COK_FAZLA_DENEME", $"'{cleanEmail}' için çok fazla hatalı onay kodu denemesi; yeni talep gerekiyor.");
            return new LicenseOperationResult(false, "Çok fazla hatalı deneme yapıldı. Lütfen yeni bir onay kodu isteyiniz.");
        }

        try
        {
            LicenseRequest? request = null;
            // The first candidate that has a matching request for this email is used.
            foreach (var candidate in Keys.Candidates)
            {
                request = await repository.FindLatestRequestAsync(candidate, cleanEmail, ct);
                if (request is not null)
                {
                    break;
                }
            }
            if (request is null)
            {
                _log.Warn(Cat, "LISANS_TALEBI_YOK", $"'{cleanEmail}' için bekleyen lisans talebi bulunamadı.");
                return new LicenseOperationResult(false, "Bekleyen bir lisans talebi bulunamadı. Lütfen yeniden talep oluşturunuz.");
            }

            // FixedTimeEquals takes the same time wherever the bytes differ, and it returns false
            // when the lengths differ. The stored code is trimmed before comparing.
            if (!CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(request.ConfirmationCode.Trim()),
                    Encoding.ASCII.GetBytes(cleanCode)))
            {
                // Only a mismatch increments the counter. A missing request or a server error does
                // not.
                _wrongCodeAttempts++;
                _log.Warn(Cat, "ONAY_KODU_HATALI", $"'{cleanEmail}' için hatalı onay kodu ({_wrongCodeAttempts}/{MaxWrongCodeAttempts}).");
                return new LicenseOperationResult(false, "Girdiğiniz onay kodu hatalı. Lütfen e-postanızı kontrol edip tekrar deneyiniz.");
            }

            await repository.ActivateAsync(request.Sn, ct);

            _log.Info(Cat, "LISANS_ONAYLANDI", $"Lisans onaylandı ve aktif edildi. E-posta: {cleanEmail}, talep SN: {request.Sn}");
            return new LicenseOperationResult(true, "Lisansınız onaylandı ve aktif edildi.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Error(Cat, "LISANS_ONAY_HATASI", "Onay kodu doğrulanırken lisans sunucusuna bağlanılamadı", ex);
            return new LicenseOperationResult(false, "Lisans sunucusuna bağlanılamadı: " + ex.Message);
        }
    }
}
