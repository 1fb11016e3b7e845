/*
 * Reports vehicle rentals and returns to the KABİS portal by driving the window's WebView2 browser
 * under the window's busy guard. Each report gets the csrt session token, opens a list page and
 * searches its rows with an injected script. It then opens the row's form and fills fields through
 * page scripts, asks the operator to confirm, and clicks save while page dialogs are captured. The
 * result is judged by searching the rented-vehicles list again, and every report's finally block
 * calls GoHomeAsync. After each navigation and submit, Gateway turns a login or session-end
 * address into a SessionLost result.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using FendeVik.Core.Logging;
using FendeVik.Core.Pool;
using FendeVik.Core.Session;

namespace FendeVik.App;

/// <summary>
/// Executes the KABİS report flow in the shared operator browser: navigates the portal
/// pages (human pacing), searches DataTables rows for the plate, fills the form, captures
/// page dialogs and reads the portal's own feedback after submit.
///
/// Every report runs behind the shared EgmWindow busy lock; when confirmation is enabled,
/// KAYDET only fires after the operator approves. Login/session-end pages are checked
/// after every navigation.
/// </summary>
public sealed class KabisDriver : IKabisDriver
{
    /// <summary>Reads the portal's list in the page and locates the row. jQuery DataTable
    /// rows matter: the visible DOM may hold one page while the operator's target sits on
    /// another, so every DataTable instance's full node set is searched.</summary>
    private const string FindRowScript = """
        ((plate) => {
          const norm = s => (s || '').replace(/[^0-9A-Za-zÇĞİÖŞÜçğıöşü]/g, '').toLocaleUpperCase('tr-TR');
          let rows = [];
          try {
            const $ = window.jQuery;
            if ($ && $.fn && $.fn.dataTable) {
              const tables = $.fn.dataTable.fnTables ? $.fn.dataTable.fnTables() : $('table').toArray();
              for (const t of tables) { try { const n = $(t).dataTable().fnGetNodes(); if (n) rows.push(...n); } catch (e) {} }
            }
          } catch (e) {}
          rows.push(...document.querySelectorAll('tr'));
          const row = rows.find(tr => [...(tr.cells || [])].some(td => norm(td.innerText || td.textContent) === plate));
          if (!row) return JSON.stringify({ found: false });
          const href = sel => { const a = row.querySelector(sel); return a ? a.href : null; };
          return JSON.stringify({ found: true,
            kirala: href('a[href*="frm_arac_kirala.aspx?id="]'),
            iade: href('a[href*="frm_arac_iade.aspx?aracId="]'),
            text: [...row.cells].map(td => (td.innerText || td.textContent || '').trim()).join(' | ') });
        })(__PLATE__)
        """;

    // Post-submit feedback: visible message elements, failed validators and red text only,
    // rather than the whole page text.
    private const string MessagesScript = """
        (() => {
          const vis = e => !!(e.offsetWidth || e.offsetHeight || e.getClientRects().length);
          const texts = new Set();
          const add = e => { const t = (e.innerText || '').trim().replace(/\s+/g, ' '); if (t && t.length < 400) texts.add(t); };
          document.querySelectorAll('[id*="lbl" i], [id*="label" i], [id*="mesaj" i], [id*="sonuc" i], .alert, .error, .success, .validation-summary-errors, [class*="formError"], [class*="message"]').forEach(e => vis(e) && add(e));
          (window.Page_Validators || []).forEach(v => { if (!v.isvalid && vis(v)) add(v); });
          document.querySelectorAll('span[style*="color:Red" i], span[style*="color: red" i], font[color="red" i]').forEach(e => vis(e) && add(e));
          return JSON.stringify([...texts].slice(0, 10));
        })()
        """;

    /// <summary>
    /// Upper bound for one navigation in NavigateAsync; when it runs out, the report is Rejected
    /// with the limit shown in whole seconds, as "45 sn".
    /// </summary>
    private static readonly TimeSpan NavigationTimeout = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Polling budget for WaitForAsync: with its 300 ms delay between checks this allows about 66
    /// polls at most, fewer as each script evaluation also takes time.
    /// </summary>
    private static readonly TimeSpan FieldTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Provides the WebView2 core, the portal's start address, the session monitor and the busy
    /// guard used by every report.
    /// </summary>
    private readonly EgmWindow _window;
    /// <summary>
    /// Called only when confirmation is shown, to pick the owner of the message box; it may return
    /// null.
    /// </summary>
    private readonly Func<Window?> _confirmOwner;
    /// <summary>
    /// Evaluated anew for every confirmation, so a changed setting applies to the next report
    /// without rebuilding the driver.
    /// </summary>
    private readonly Func<bool> _confirmBeforeSubmit;
    /// <summary>
    /// Supplies the waits taken before navigations, field entries and submits.
    /// </summary>
    private readonly HumanPacer _pacer;
    private readonly IAppLogger _log;

    /// <summary>
    /// Dialog texts gathered by TryCaptureDialog; SubmitAsync clears it before clicking and reads
    /// it after its waits.
    /// </summary>
    private readonly List<string> _dialogs = new();
    /// <summary>
    /// True only inside SubmitAsync's try block; at any other time TryCaptureDialog returns false
    /// and keeps nothing.
    /// </summary>
    private bool _capturing;

    /// <summary>
    /// Only stores its dependencies; the browser is not touched until a report runs.
    /// </summary>
    public KabisDriver(
        EgmWindow window,
        Func<Window?> confirmOwner,
        Func<bool> confirmBeforeSubmit,
        HumanPacer pacer,
        IAppLogger log)
    {
        _window = window;
        _confirmOwner = confirmOwner;
        _confirmBeforeSubmit = confirmBeforeSubmit;
        _pacer = pacer;
        _log = log;
    }

    /// <summary>
    /// Every browser call goes through this property, so a window without a ready core makes the
    /// operation throw InvalidOperationException instead of returning a result.
    /// </summary>
    private CoreWebView2 Core => _window.Core ?? throw new InvalidOperationException("Tarayıcı hazır değil.");

    /// <summary>Records page dialog messages while a submit is in progress.</summary>
    public bool TryCaptureDialog(string message)
    {
        // Outside a submit the message is declined; during one its trimmed text is kept, and empty
        // texts are dropped later in SubmitAsync.
        if (!_capturing) return false;
        _dialogs.Add(message.Trim());
        return true;
    }

    public async Task<KabisResult> ReportRentalAsync(PoolRecord record, RentalForm form, CancellationToken ct)
    {
        // The guard is disposed when the method exits, after the finally block's GoHomeAsync has
        // finished, so the home navigation also runs under it.
        using var _guard = _window.EnterBusy();
        try
        {
            // A plate already on the rented list is handed to AlreadyRentedAsync and is never
            // reported a second time.
            var rented = await FindInRentedListAsync(form.Plate, ct);
            if (rented.Lost is not null) return rented.Lost;
            if (rented.Row.Found) return await AlreadyRentedAsync(record, rented.Row, ct);

            // Second lookup, on the free-vehicle page; only a row carrying a frm_arac_kirala link
            // can be rented.
            var available = await GoAndFindAsync("/frm_arac_kirala.aspx", form.Plate, ct);
            if (available.Lost is not null) return available.Lost;
            if (!available.Row.Found || available.Row.Kirala is null)
                return new KabisResult(KabisOutcome.Rejected,
                    "Araç KABİS'teki boş araçlar listesinde yok (firmaya kayıtlı değil veya başka durumda).");

            var nav = await NavigateAsync(available.Row.Kirala, ct);
            if (nav is not null) return nav;
            // The page text, stripped of all whitespace and upper-cased in Turkish culture, must
            // contain SEÇİLENPLAKA: followed by the plate; "Seçilen Plaka: 34 ABC 12" becomes
            // "SEÇİLENPLAKA:34ABC12", so this matches only when form.Plate has that same compact
            // form.
            if (!await WaitForAsync(
                    $"document.body.innerText.replace(/\\s/g,'').toLocaleUpperCase('tr-TR').includes('SEÇİLENPLAKA:{form.Plate}')", ct))
                return new KabisResult(KabisOutcome.Rejected, "Kiralama sayfasında araç seçilemedi.");

            // Customer type: select radio → the portal enables that type's field set after
            // its own ajax/script runs.
            await _pacer.PauseAsync(PaceStep.Field, ct);
            await EvalAsync($"document.getElementById({Js(form.RadioId)}).click(); 'ok'");
            // The first key of Fields is the probe for the customer type's field set; LINQ First
            // throws if Fields is empty.
            var first = form.Fields.Keys.First();
            // The probe field must exist and have a nonzero width or height, which shows that the
            // portal has revealed that type's fields.
            if (!await WaitForAsync(
                    $"(() => {{ const e = document.getElementsByName({Js(first)})[0]; return !!e && !!(e.offsetWidth || e.offsetHeight); }})()", ct))
                return Gateway() ?? new KabisResult(KabisOutcome.Rejected,
                    "Müşteri türü seçildikten sonra form alanları gelmedi.");

            // Fields are filled in enumeration order, each after a pause; the first field the page
            // refuses ends the report as Rejected with FillAsync's message.
            foreach (var (name, value) in form.Fields)
            {
                await _pacer.PauseAsync(PaceStep.Field, ct);
                var problem = await FillAsync(name, value);
                if (problem is not null) return new KabisResult(KabisOutcome.Rejected, problem);
            }

            // The summary is logged as one line here and shown with its line breaks in the
            // confirmation.
            _log.Info("KABIS", "CIKIS_FORMU_DOLDURULDU", form.Summary("Kimlik").Replace('\n', ' '), record.Ref);
            if (!Confirm("KABİS'e ARAÇ ÇIKIŞI (kiralama) bildirilecek:", form.Summary("Kimlik"), record))
                return new KabisResult(KabisOutcome.Cancelled, "Operatör onaylamadı.");

            // The submit pause and the click happen only after approval, or straight away when
            // confirmation is switched off.
            await _pacer.PauseAsync(PaceStep.Submit, ct);
            var messages = await SubmitAsync(form.SubmitName, ct);
            // Checked straight after submit, because the post-back may land on a login or
            // session-end page.
            var afterGateway = Gateway();
            if (afterGateway is not null) return afterGateway;

            // Success is judged only by the rented list; portal messages are merely prefixed to
            // the text by Describe.
            var verify = await FindInRentedListAsync(form.Plate, ct);
            if (verify.Lost is not null) return verify.Lost;
            return verify.Row.Found
                ? new KabisResult(KabisOutcome.Success, Describe(messages, "Araç KABİS'te kiradaki araçlar listesinde."))
                : new KabisResult(KabisOutcome.Rejected,
                    Describe(messages, "KAYDET sonrası araç kiradaki araçlarda görünmüyor; bildirim yapılamadı."));
        }
        finally
        {
            // Runs on success, on early returns and on exceptions alike.
            await GoHomeAsync();
        }
    }

    public async Task<KabisResult> ReportReturnAsync(PoolRecord record, ReturnForm form, CancellationToken ct)
    {
        using var _guard = _window.EnterBusy();
        try
        {
            var rented = await FindInRentedListAsync(form.Plate, ct);
            if (rented.Lost is not null) return rented.Lost;
            // A missing row and a row without a return link both end as AlreadyDone, with no
            // change made on the portal.
            if (!rented.Row.Found || rented.Row.Iade is null)
                return new KabisResult(KabisOutcome.AlreadyDone,
                    "Araç KABİS'te kirada görünmüyor; dönüş daha önce yapılmış.");

            var nav = await NavigateAsync(rented.Row.Iade, ct);
            if (nav is not null) return nav;
            // Waits for the btn_kaydet element; on timeout a session drop takes precedence over
            // the generic rejection.
            if (!await WaitForAsync("!!document.getElementsByName('btn_kaydet')[0]", ct))
                return Gateway() ?? new KabisResult(KabisOutcome.Rejected, "Dönüş sayfası açılamadı.");

            // The customer gate: the rented customer's (masked) identity is read from the row
            // text, falling back to the page text. Anything other than the same customer
            // stops the return.
            var rentedIdentity = RentedCustomer.FindMaskedIdentity(rented.Row.Text)
                ?? RentedCustomer.FindMaskedIdentity(await EvalAsync("document.body.innerText"));
            // Only Same lets the return go on; Different ends as AlreadyDone, and any other result
            // ends as Rejected, so a rental that cannot be matched is never closed.
            if (RentedCustomer.Compare(rentedIdentity, record.Identity) != CustomerMatch.Same)
            {
                // Compare is run again here and below with the same inputs, only to choose the log
                // wording and the result.
                _log.Info("KABIS", "DONUS_BASKA_MUSTERI",
                    $"Dönüş yapılmadı. Kirada görünen müşteri: {rentedIdentity ?? "(okunamadı)"}, havuzdaki: {record.Identity}, sonuç: " +
                    (RentedCustomer.Compare(rentedIdentity, record.Identity) == CustomerMatch.Different ? "başka müşteri" : "belirlenemedi"),
                    record.Ref);
                return RentedCustomer.Compare(rentedIdentity, record.Identity) == CustomerMatch.Different
                    ? new KabisResult(KabisOutcome.AlreadyDone,
                        $"Araç KABİS'te BAŞKA bir müşteriye ({rentedIdentity}) kirada; bu kiralamanın dönüşü daha önce yapılmış. Yeni kiralamaya dokunulmadı.")
                    : new KabisResult(KabisOutcome.Rejected,
                        "Araç KABİS'te kirada ama kirada görünen müşteri bu kayıtla karşılaştırılamadı (kimlik okunamadı veya havuzda KIMLIK boş); yanlış kiralamayı kapatmamak için dönüş yapılmadı. Portaldan kontrol ediniz.");
            }

            // The plate field is corrected only if the page shows a different plate.
            var observedPlate = KabisFormBuilder.NormalizePlate(
                await EvalAsync("(document.getElementsByName('txt_aracplaka')[0] || {}).value || ''"));
            // The field value is normalized and compared with form.Plate; an already matching
            // plate field is left untouched.
            if (observedPlate != form.Plate)
            {
                await _pacer.PauseAsync(PaceStep.Field, ct);
                var problem = await FillAsync("txt_aracplaka", form.Plate);
                if (problem is not null) return new KabisResult(KabisOutcome.Rejected, problem);
            }
            // A null ReturnKm skips the km field, leaving whatever value the page already holds.
            if (form.ReturnKm is not null)
            {
                await _pacer.PauseAsync(PaceStep.Field, ct);
                var problem = await FillAsync("txt_donuskm", form.ReturnKm);
                if (problem is not null) return new KabisResult(KabisOutcome.Rejected, problem);
            }

            _log.Info("KABIS", "DONUS_FORMU_DOLDURULDU", form.Summary().Replace('\n', ' '), record.Ref);
            if (!Confirm("KABİS'e ARAÇ DÖNÜŞÜ bildirilecek:", form.Summary(), record))
                return new KabisResult(KabisOutcome.Cancelled, "Operatör onaylamadı.");

            await _pacer.PauseAsync(PaceStep.Submit, ct);
            // The same fixed button name that WaitForAsync waited for above.
            var messages = await SubmitAsync("btn_kaydet", ct);
            var afterGateway = Gateway();
            if (afterGateway is not null) return afterGateway;

            var verify = await FindInRentedListAsync(form.Plate, ct);
            if (verify.Lost is not null) return verify.Lost;
            // The reverse of the rental check: success means the plate no longer appears in the
            // rented list.
            return !verify.Row.Found
                ? new KabisResult(KabisOutcome.Success, Describe(messages, "Araç artık kiradaki araçlarda değil."))
                : new KabisResult(KabisOutcome.Rejected, Describe(messages, "KAYDET sonrası araç hâlâ kirada görünüyor; dönüş yapılamadı."));
        }
        finally
        {
            await GoHomeAsync();
        }
    }

    /// <summary>Araç zaten KABİS'te kirada: müşteri kirada görünen kimlikle seçilen müşteri
    /// karşılaştırılır (satırda kimlik yoksa iade sayfasındaki metin dahil). Aynı müşteri → çıkış
    /// daha önce bildirilmiş; farklı müşteri → önceki kiralamanın dönüşü eksik.</summary>
    private async Task<KabisResult> AlreadyRentedAsync(PoolRecord record, RowInfo row, CancellationToken ct)
    {
        // The row text is tried first; the return page is opened only when that text has no
        // identity and the row has a return link.
        var rentedIdentity = RentedCustomer.FindMaskedIdentity(row.Text);
        if (rentedIdentity is null && row.Iade is not null)
        {
            var nav = await NavigateAsync(row.Iade, ct);
            if (nav is not null) return nav;
            // The wait's result is ignored; the body text is read even if the page is not complete
            // within FieldTimeout.
            await WaitForAsync("document.readyState === 'complete'", ct);
            rentedIdentity = RentedCustomer.FindMaskedIdentity(await EvalAsync("document.body.innerText"));
        }
        var match = RentedCustomer.Compare(rentedIdentity, record.Identity);
        _log.Info("KABIS", "ARAC_ZATEN_KIRADA",
            $"Araç KABİS'te zaten kirada. Kirada görünen müşteri: {rentedIdentity ?? "(okunamadı)"}, havuzdaki: {record.Identity}, sonuç: " +
            (match == CustomerMatch.Same ? "aynı müşteri" : match == CustomerMatch.Different ? "başka müşteri" : "belirlenemedi"),
            record.Ref);
        // Same ends as AlreadyDone; Different ends as Rejected because the earlier rental's return
        // is missing; an unreadable identity ends as Rejected for a manual check.
        return match switch
        {
            CustomerMatch.Same =>
                new KabisResult(KabisOutcome.AlreadyDone,
                    $"Araç KABİS'te zaten bu müşteriye ({rentedIdentity}) kirada; çıkış daha önce bildirilmiş."),
            CustomerMatch.Different =>
                new KabisResult(KabisOutcome.Rejected,
                    $"Araç KABİS'te BAŞKA bir müşteriye ({rentedIdentity}) kirada. Önceki kiralamanın dönüşü KABİS'e yapılmamış; önce dönüşü yapınız (RentPro'dan veya portaldan)."),
            _ => new KabisResult(KabisOutcome.Rejected,
                "Araç KABİS'te zaten kirada; kirada görünen müşteri okunamadı. Portaldan kontrol ediniz.")
        };
    }

    /// <summary>Dönüş/kirada listesini okur ve plakanın satırını arar (işlem yapmadan).</summary>
    private Task<FindResult> FindInRentedListAsync(string plate, CancellationToken ct)
        => GoAndFindAsync("/frm_kiradakiaraclar.aspx", plate, ct);

    /// <summary>
    /// The links are the row's hrefs, null when the row lacks them; Text holds the trimmed cell
    /// texts joined by " | ".
    /// </summary>
    private sealed record RowInfo(bool Found, string? Kirala, string? Iade, string? Text = null);
    /// <summary>
    /// Lost is set when the token lookup or the navigation failed; Row is then an empty not-found
    /// row, and callers return Lost first.
    /// </summary>
    private sealed record FindResult(RowInfo Row, KabisResult? Lost);
    private sealed record CsrtResult(string? Value, KabisResult? Lost);

    /// <summary>Gets the portal's session token: from the current address, else from the
    /// start page's address or one of its links.</summary>
    private async Task<CsrtResult> GetCsrtAsync(CancellationToken ct)
    {
        // Fast path: the token is taken from the current address without any navigation.
        var current = ReadCsrt();
        if (!string.IsNullOrEmpty(current)) return new CsrtResult(current, null);
        // Loading the start address may land on an address that carries csrt.
        var nav = await NavigateAsync(_window.Portal.StartUri.ToString(), ct);
        if (nav is not null) return new CsrtResult(null, nav);
        var after = ReadCsrt();
        if (!string.IsNullOrEmpty(after)) return new CsrtResult(after, null);
        // Last resort: the first link on the page whose href contains csrt=, parsed with
        // URL.searchParams.
        var fromPage = await EvalAsync(
            "(() => { const a = document.querySelector('a[href*=\"csrt=\"]'); return a ? new URL(a.href).searchParams.get('csrt') : ''; })()");
        // An empty string from the page counts as not found; a session drop is then preferred over
        // the generic SessionLost.
        return fromPage.Length > 0
            ? new CsrtResult(fromPage, null)
            : new CsrtResult(null,
                Gateway() ?? new KabisResult(KabisOutcome.SessionLost, "Portal oturum anahtarı (csrt) bulunamadı."));
    }

    private async Task<FindResult> GoAndFindAsync(string path, string plate, CancellationToken ct)
    {
        var csrt = await GetCsrtAsync(ct);
        if (csrt.Lost is not null) return new FindResult(new RowInfo(false, null, null), csrt.Lost);
        // The path starts with a slash, so it replaces the whole path of the start address and
        // keeps only its scheme and host; the token is appended unescaped.
        var url = new Uri(_window.Portal.StartUri, path + "?csrt=" + csrt.Value).ToString();

        var nav = await NavigateAsync(url, ct);
        if (nav is not null) return new FindResult(new RowInfo(false, null, null), nav);
        // The wait's result is ignored; the row search runs regardless.
        await WaitForAsync("document.readyState === 'complete'", ct);
        await Task.Delay(500, ct); // jQuery/DataTable initialize after load

        // Js turns the plate into a quoted string literal for the placeholder; the script
        // normalizes cell text by removing every non-alphanumeric and upper-casing in tr-TR, so
        // the plate matches only when it is already in that form.
        using var doc = JsonDocument.Parse(await EvalAsync(FindRowScript.Replace("__PLATE__", Js(plate))));
        var root = doc.RootElement;
        var found = root.GetProperty("found").GetBoolean();
        // The links and the row text are read only for a found row; otherwise all three stay null.
        return new FindResult(new RowInfo(found,
            found && root.TryGetProperty("kirala", out var k) ? k.GetString() : null,
            found && root.TryGetProperty("iade", out var i) ? i.GetString() : null,
            found && root.TryGetProperty("text", out var t) ? t.GetString() : null), null);
    }

    /// <summary>Navigates and waits for NavigationCompleted within the timeout, then checks
    /// whether the portal dropped the session.</summary>
    private async Task<KabisResult?> NavigateAsync(string url, CancellationToken ct)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // WebView2 event callback.
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        await _pacer.PauseAsync(PaceStep.Navigate, ct);
        // TrySetResult keeps only the first completion's IsSuccess; later completions are ignored.
        void OnCompleted(object? s, CoreWebView2NavigationCompletedEventArgs e) => done.TrySetResult(e.IsSuccess);
        // Attached before Navigate so that a fast completion is not missed; detached again in
        // finally.
        Core.NavigationCompleted += OnCompleted;
        try
        {
            Core.Navigate(url);
            // The delay is tied to ct; on cancellation WhenAny returns the cancelled delay and the
            // next line throws OperationCanceledException.
            var finished = await Task.WhenAny(done.Task, Task.Delay(NavigationTimeout, ct));
            ct.ThrowIfCancellationRequested();
            // A timeout is reported as Rejected rather than SessionLost, with the address passed
            // through SafeUrl.
            if (finished != done.Task)
                return new KabisResult(KabisOutcome.Rejected, $"Sayfa {NavigationTimeout.TotalSeconds:0} sn içinde yüklenmedi: {PortalProfile.SafeUrl(url)}");
            // A failed navigation may still have landed on a login or session-end page. Gateway is
            // checked first so that case is reported as SessionLost.
            if (!await done.Task)
                return Gateway() ?? new KabisResult(KabisOutcome.Rejected, "Sayfa yüklenemedi (bağlantı hatası): " + PortalProfile.SafeUrl(url));
            // A load that succeeded can still be a login page; null means the page is usable.
            return Gateway();
        }
        finally { Core.NavigationCompleted -= OnCompleted; }
    }

    private KabisResult? Gateway()
    {
        var url = Core.Source;
        // Null unless the current address is a login-flow or session-end address.
        if (!AccessGateway.IsLoginFlow(url) && !AccessGateway.IsSessionEnded(url)) return null;
        // The session monitor is told about the page before SessionLost is returned, so it can react
        // to the lost session.
        _window.Monitor.OnPage(new PageProbe(url, AccessGateway.IsLoginFlow(url), false));
        return new KabisResult(KabisOutcome.SessionLost, "KABİS oturumu düştü: " + PortalProfile.SafeUrl(url));
    }

    private async Task<bool> WaitForAsync(string condition, CancellationToken ct)
    {
        // The deadline is measured on the UTC clock.
        var until = DateTime.UtcNow + FieldTimeout;
        while (DateTime.UtcNow < until)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // The condition is wrapped so that a throw inside it counts as false and the
                // result is always '1' or '0'; "!!document.getElementsByName('btn_kaydet')[0]"
                // gives '1' once the button exists.
                if (await EvalAsync("(() => { try { return !!(" + condition + ") ? '1' : '0'; } catch (e) { return '0'; } })()") == "1")
                    return true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Page mid-navigation; keep waiting.
            }
            // 300 ms between polls; ct also cancels this delay.
            await Task.Delay(300, ct);
        }
        // False on timeout; each caller chooses its own result.
        return false;
    }

    /// <summary>Sets a field the way the operator's keyboard would: focus, value,
    /// input+change events (an element that silently keeps its old value fails loudly).</summary>
    private async Task<string?> FillAsync(string name, string value)
    {
        // Every value passes through Js, so quotes in names or values stay inside string literals.
        // A SELECT accepts only an existing option value and gets no input event; other elements
        // get focus, the value and an input event. Both get change and blur, then the value is
        // read back, so a handler that rewrites it is reported as "farklı: " plus the new value.
        var script =
            $$"""
            (() => {
              const e = document.getElementsByName({{Js(name)}})[0];
              if (!e) return 'yok';
              if (e.tagName === 'SELECT') {
                if (![...e.options].some(o => o.value === {{Js(value)}})) return 'seçenek yok';
                e.value = {{Js(value)}};
              } else {
                e.focus(); e.value = {{Js(value)}};
                e.dispatchEvent(new Event('input', { bubbles: true }));
              }
              e.dispatchEvent(new Event('change', { bubbles: true }));
              e.blur && e.blur();
              return e.value === {{Js(value)}} ? 'ok' : 'farklı: ' + e.value;
            })()
            """;
        var result = await EvalAsync(script);
        // Null means success; otherwise the message names the field and the page's answer, for
        // example "'txt_donuskm' alanı doldurulamadı (yok)." when the element is missing.
        return result == "ok" ? null : $"'{name}' alanı doldurulamadı ({result}).";
    }

    /// <summary>Clicks the submit button and lets the portal react: page dialogs raised
    /// meanwhile are captured, then the page's own feedback text is read back.</summary>
    private async Task<List<string>> SubmitAsync(string submitName, CancellationToken ct)
    {
        // Cleared before capturing starts, so dialogs from an earlier submit cannot mix in.
        _dialogs.Clear();
        _capturing = true;
        // Any completion counts, whether it succeeded or failed.
        var navigated = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnCompleted(object? s, CoreWebView2NavigationCompletedEventArgs e) => navigated.TrySetResult();
        Core.NavigationCompleted += OnCompleted;
        try
        {
            var clicked = await EvalAsync(
                $"(() => {{ const b = document.getElementsByName({Js(submitName)})[0]; if (!b) return 'yok'; b.click(); return 'ok'; }})()");
            // Throws rather than returning a result; the finally block below still ends capturing,
            // and the caller's finally still runs GoHomeAsync.
            if (clicked != "ok") throw new InvalidOperationException("KAYDET düğmesi bulunamadı: " + clicked);

            // Wait for the post-back navigation (or 30 s), then give the page time to settle.
            await Task.WhenAny(navigated.Task, Task.Delay(TimeSpan.FromSeconds(30), ct));
            // The 1.5 s settle time is always spent, even when the post-back finished at once.
            await Task.Delay(1500, ct);

            // Non-empty, distinct dialog texts in their order of arrival.
            var fromCapture = _dialogs
                .Where(m => m.Length > 0)
                .Distinct()
                .ToList();

            var messages = new List<string>();
            // Any failure to read or parse the page messages except cancellation is swallowed,
            // leaving the list empty.
            try
            {
                var raw = await EvalAsync(MessagesScript);
                messages.AddRange((JsonSerializer.Deserialize<List<string>>(raw) ?? new List<string>())
                    .Where(m => m.Length > 0).Distinct());
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { }

            // Dialog texts take precedence; page messages are returned only when no dialog
            // appeared, though both are logged.
            var shown = fromCapture.Count > 0 ? fromCapture : messages;
            _log.Log(LogLevel.Bilgi, "KABIS", "KAYDET_SONUCU",
                shown.Count > 0 ? string.Join(" | ", shown) : "(portal mesaj göstermedi)",
                "Adres: " + PortalProfile.SafeUrl(Core.Source)
                + (fromCapture.Count > 0 && messages.Count > 0 ? "\nSayfa: " + string.Join(" | ", messages) : ""));
            return shown;
        }
        finally
        {
            // Capturing ends and the handler is removed on every exit, including the throw above.
            _capturing = false;
            Core.NavigationCompleted -= OnCompleted;
        }
    }

    private bool Confirm(string title, string summary, PoolRecord record)
    {
        // With confirmation switched off, every submit counts as approved.
        if (!_confirmBeforeSubmit()) return true;

        var owner = _confirmOwner();
        // Only a MainWindow owner is brought forward; any other owner, or null, is passed to
        // MessageBox as it is.
        if (owner is MainWindow w) w.ShowAndActivate();
        // The default button is No, so pressing Enter declines.
        var answer = MessageBox.Show(
            owner,
            $"{title}\n\n{summary}\n\nKontrat: {record.ContractNo}\nHavuz SN: {record.Sn}\n\n" +
            "Form KABİS'te bu bilgilerle dolduruldu. KAYDET'e basılsın mı?",
            "RentPro KABİS Asistanı — Onay",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No);
        // Only Yes approves the submit.
        return answer == MessageBoxResult.Yes;
    }

    /// <summary>Best-effort navigation to the portal's home page so the next check starts
    /// from a known page.</summary>
    private async Task GoHomeAsync()
    {
        try
        {
            // Nothing is done unless the monitor reports LoggedIn.
            if (_window.Monitor.State != SessionState.LoggedIn) return;
            // CancellationToken.None lets even a cancelled report still return to the home page.
            var csrt = await GetCsrtAsync(CancellationToken.None);
            if (csrt.Value is not null)
                await NavigateAsync(new Uri(_window.Portal.StartUri, "/frm_genel.aspx?csrt=" + csrt.Value).ToString(), CancellationToken.None);
        }
        catch
        {
            // The monitor re-establishes state; the next cycle decides.
        }
    }

    private async Task<string> EvalAsync(string script)
    {
        // ExecuteScriptAsync hands back the script's result as JSON; every script here returns a
        // string, so the result is a JSON string literal.
        var json = await Core.ExecuteScriptAsync(script);
        // A "null" result, from null or undefined, becomes an empty string; a non-string JSON
        // result would make Deserialize throw.
        return json is null or "null"
            ? string.Empty
            : JsonSerializer.Deserialize<string>(json) ?? string.Empty;
    }

    /// <summary>
    /// Messages ["Kayıt başarılı"] with verification "X" give "Portal: Kayıt başarılı. X"; with no
    /// messages only "X" is returned.
    /// </summary>
    private static string Describe(List<string> messages, string verification)
        => (messages.Count > 0 ? "Portal: " + string.Join(" | ", messages) + ". " : string.Empty) + verification;

    /// <summary>
    /// The value 34ABC12 becomes "34ABC12" with its quotes, which is a valid JavaScript string
    /// literal.
    /// </summary>
    private static string Js(string value) => JsonSerializer.Serialize(value);

    /// <summary>Reads the csrt token from the browser's current address, without touching
    /// the DOM.</summary>
    private string? ReadCsrt()
    {
        // An empty or relative address yields null.
        if (!Uri.TryCreate(Core.Source, UriKind.Absolute, out var uri)) return null;
        // A missing parameter gives null and an empty csrt= gives an empty string; GetCsrtAsync
        // treats both as not found.
        return System.Web.HttpUtility.ParseQueryString(uri.Query)["csrt"];
    }
}
