using FendeVik.Core.Logging;

namespace FendeVik.Core.Pool;

/// <summary>
/// Havuzu işleyen döngünün bir turu: kayıt → form → sonuç →
/// <see cref="IPoolLease"/> zinciri. Ekran olaylar (<see cref="Busy"/>,
/// <see cref="Alert"/>, <see cref="Held"/>) üzerinden haberdar edilir.
/// </summary>
/// <param name="branchCode">Şube kodu — boşsa döngü turu atlanır.</param>
/// <param name="maxRetry">KABİS red sonrası bekletme eşiği (0 = sınırsız deneme).</param>
/// <param name="isSessionReady">Oturum hazır mı — değilse alım yapılmaz.</param>
public sealed class PoolProcessor(
    IPoolRepository repository,
    IKabisDriver driver,
    CountryCodeMap countries,
    Func<string> branchCode,
    Func<int> maxRetry,
    Func<bool> isSessionReady,
    TimeProvider time,
    IAppLogger log)
{
    /// <summary>Operatör gönderişi onaylamayan kayıt için bekleme süresi.</summary>
    public static readonly TimeSpan CancelledCooldown = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Sn of records the operator declined to send, mapped to the local time they may be offered
    /// again; only this instance remembers them, so a restart forgets them.
    /// </summary>
    private readonly Dictionary<int, DateTime> _cooldown = [];

    /// <summary>Kayıt kilitlenince / serbest kalınca (null = boş). Ekran "Devam eden" satırını bununla yönetir.</summary>
    public event Action<PoolRecord?>? Busy;

    /// <summary>KABİS bildirimi gönderilemedi. Ekran sesli+görsel uyarır.</summary>
    public event Action<PoolAlert>? Alert;

    /// <summary>Kayıt azami deneme sayısına ulaşıp bekletmeye alındı — ekran "KABİS bildirilemedi" uyarısı verir.</summary>
    public event Action<PoolHold>? Held;

    /// <summary>Bir tur. <c>true</c> — bir kaydı işlediği için bir sonraki turu beklemeden hemen tekrar çağrılmalı.</summary>
    public async Task<bool> RunOnceAsync(CancellationToken ct)
    {
        string branch = branchCode();
        if (string.IsNullOrWhiteSpace(branch) || !isSessionReady()) return false;

        DateTime now = time.GetLocalNow().DateTime;
        // Expired cooldowns are dropped before the claim, so a record whose ten minutes have
        // passed can be claimed again in this same round.
        foreach (int sn in _cooldown.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList())
            _cooldown.Remove(sn);

        // Records still cooling down are passed as exclusions; the lease is disposed when the
        // round ends, whether it completed, failed or threw.
        await using IPoolLease? lease = await repository.ClaimNextAsync(branch, now, _cooldown.Keys, ct);
        if (lease is null) return false;

        PoolRecord rec = lease.Record;

        // Kayıt kilitlendi — ekran "Devam eden" satırını verir; finally null ile söndürür.
        Busy?.Invoke(rec);
        KabisResult? result = null;
        try
        {
            log.Info("HAVUZ", rec.IsReturn ? "DONUS_ALINDI" : "CIKIS_ALINDI",
                $"Havuzdan alındı: {rec.OperationName}, plaka {rec.Plate}, " +
                $"kontrat {rec.ContractNo}, deneme {rec.Attempts}", rec.Ref);

            result = rec.IsReturn
                ? await ReturnAsync(rec, ct)
                : await RentalAsync(rec, ct);

            await ApplyAsync(lease, result);
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Uygulama kapanıyor: kayıt değişmeden bırakılır, sonraki oturumda tekrar denenir.
            log.Info("HAVUZ", "ISLEM_IPTAL",
                "Uygulama kapanırken işlem yarıda kaldı; kayıt değişmeden bırakıldı.", rec.Ref);
            // Rethrown without ApplyAsync, so a shutdown never counts as an attempt and leaves no
            // note on the record.
            throw;
        }
        catch (Exception ex) when (result is null)
        {
            // Beklenmeyen hata: KABİS reddi gibi işlenir (deneme sayılır).
            log.Error("KABIS", "BEKLENMEYEN_HATA", rec.OperationName + " bildiriminde beklenmeyen hata", ex, rec.Ref);
            // Any other exception before a result goes through the same Rejected path, so it
            // raises Attempts and can put the record on hold. A failure writing a result is not
            // an attempt: it reaches the caller and the lease leaves the record unchanged.
            await ApplyAsync(lease, new KabisResult(KabisOutcome.Rejected, "Beklenmeyen hata: " + ex.Message));
            return true;
        }
        finally
        {
            // Runs on every exit, including cancellation and early returns after claim, so the
            // screen's in-progress row is always cleared.
            Busy?.Invoke(null);
        }
    }

    private async Task<KabisResult> RentalAsync(PoolRecord rec, CancellationToken ct)
    {
        FormResult<RentalForm> built = KabisFormBuilder.BuildRental(rec, countries.Normalize);
        // A form that cannot be built is a Rejected outcome, so a bad record uses up attempts like
        // a rejection.
        if (built.Form is not { } form)
            return new KabisResult(KabisOutcome.Rejected, "Kayıt eksik/hatalı: " + built.Error);

        // Newlines are replaced so the form summary stays on a single log line.
        log.Detail("KABIS", "CIKIS_FORMU", form.Summary("Kimlik").Replace('\n', ' '), rec.Ref);
        return await driver.ReportRentalAsync(rec, form, ct);
    }

    private async Task<KabisResult> ReturnAsync(PoolRecord rec, CancellationToken ct)
    {
        FormResult<ReturnForm> built = KabisFormBuilder.BuildReturn(rec);
        if (built.Form is not { } form)
            return new KabisResult(KabisOutcome.Rejected, "Kayıt eksik/hatalı: " + built.Error);

        log.Detail("KABIS", "DONUS_FORMU", form.Summary().Replace('\n', ' '), rec.Ref);
        return await driver.ReportReturnAsync(rec, form, ct);
    }

    private async Task ApplyAsync(IPoolLease lease, KabisResult result)
    {
        PoolRecord rec = lease.Record;
        DateTime now = time.GetLocalNow().DateTime;
        // Minute-precision prefix for the note written back, e.g. "[2024-05-01 09:07] ".
        string stamp = $"[{now:yyyy-MM-dd HH:mm}] ";
        switch (result.Outcome)
        {
            case KabisOutcome.Success:
            // An operation already present remotely is completed like a success, only the note
            // text differs.
            case KabisOutcome.AlreadyDone:
            {
                string note = stamp + (result.Outcome == KabisOutcome.AlreadyDone
                    ? "KABİS'te zaten yapılmış: " : "KABİS'e bildirildi: ") + result.Message;
                if (rec.IsReturn) await lease.CompleteReturnAsync(note, now);
                else await lease.CompleteRentalAsync(note, now);
                log.Info("KABIS", rec.IsReturn ? "DONUS_BILDIRILDI" : "CIKIS_BILDIRILDI", note, rec.Ref);
                break;
            }

            case KabisOutcome.Rejected:
            {
                int attempts = rec.Attempts + 1;
                int max = maxRetry();
                // A max of 0 or below never holds; otherwise the record is held on the attempt
                // that reaches max, e.g. max 3 holds on the third failure, not after it.
                bool hold = max > 0 && attempts >= max;
                string failText = stamp + $"Deneme {attempts}{(max > 0 ? "/" + max : "")}: {result.Message}" +
                    (hold ? " — azami deneme aşıldı, bekletmeye alındı (DURUM=1)." : "");
                await lease.FailAsync(failText, now, hold);
                log.Warn("KABIS", hold ? "BEKLETMEYE_ALINDI" : "BILDIRIM_BASARISIZ", failText, null, rec.Ref);
                Alert?.Invoke(hold
                    ? new PoolAlert("KABİS " + rec.OperationName + " bildirilemedi — bekletmede",
                        $"{rec.Plate} · kontrat {rec.ContractNo}\n{attempts} denemede gönderilemedi, elle müdahale gerekli.\n{result.Message}", true)
                    : new PoolAlert("KABİS " + rec.OperationName + " gönderilemedi",
                        $"{rec.Plate} · kontrat {rec.ContractNo}\nDeneme {attempts}{(max > 0 ? "/" + max : "")}; tekrar denenecek.\n{result.Message}", false));
                // Held fires in addition to the Alert above, only when the record has just been
                // put on hold.
                if (hold) Held?.Invoke(new PoolHold(rec, attempts, max, result.Message));
                break;
            }

            case KabisOutcome.Cancelled:
                // Not counted as an attempt; the record is skipped for ten minutes from now, then
                // offered again.
                _cooldown[rec.Sn] = now + CancelledCooldown;
                log.Info("KABIS", "OPERATOR_ONAYLAMADI",
                    $"Operatör göndermeyi onaylamadı; {CancelledCooldown.TotalMinutes:0} dk sonra tekrar sorulacak.", rec.Ref);
                break;

            // Neither the lease nor the attempt count is changed, so the record is claimed again
            // on a later round.
            case KabisOutcome.SessionLost:
                log.Warn("KABIS", "OTURUM_YOK", "Oturum düştüğü için gönderilemedi (deneme sayılmadı): " + result.Message, null, rec.Ref);
                break;
        }
    }
}
