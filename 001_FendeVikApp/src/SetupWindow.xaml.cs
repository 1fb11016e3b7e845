/*
 * A settings dialog for both first-run setup and later changes. The constructor fills the form
 * from the SettingsStore. On Loaded, the handler shows or hides the test button and the
 * remote-login note, then fetches the firm's branches off the UI thread. BranchSelector decides
 * whether a single branch is locked in, a list is offered, or an error panel is shown. Save checks
 * the branch, max retry, log retention, remote policy and recipients in that order, then writes
 * everything and sets DialogResult. The recipient grid edits RecipientRow objects, and the test
 * button sends sample notifications through TestSender.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FendeVik.Core.Firm;
using FendeVik.Core.Logging;
using FendeVik.Core.Notifications;
using FendeVik.Core.Session;
using FendeVik.Core.Settings;

namespace FendeVik.App;

/// <summary>
/// Kurulum ekranı. Üç sekme: GENEL (şube, azami deneme, göndermeden önce onay, log saklama),
/// BİLDİRİM ALICILARI (alıcı başına hangi olayın haber verileceği) ve UZAKTAN GİRİŞ.
/// Hatırlanan şube varsa listede önceden seçili gelir.
/// </summary>
public partial class SetupWindow : Window
{
    private readonly IFirmRepository _firm;
    private readonly SettingsStore _settings;
    private readonly IAppLogger _log;
    /// <summary>
    /// Affects only the subtitle and which event name Save logs.
    /// </summary>
    private readonly bool _firstRun;

    /// <summary>Deneme bildirimini gönderen işlev; yoksa deneme düğmesi gizlenir.</summary>
    public Func<NotificationKind, NotificationRecipient, Task<IReadOnlyList<NotificationResult>>>? TestSender { get; init; }
    /// <summary>
    /// Init-only, so it is assigned after the constructor body has run; it is therefore read in
    /// Window_Loaded rather than in the constructor.
    /// </summary>
    public bool RemoteLoginAvailable { get; init; }

    /// <summary>Çalışılacak şube — tek şubede otomatik seçilip kilitlenir, çoklukta açılır liste.</summary>
    private Branch? _singleBranch;

    /// <summary>
    /// Serves as the grid's ItemsSource, so Remove in RemoveRecipient_Click updates the grid
    /// directly, and cell edits write back into these same row objects.
    /// </summary>
    private readonly ObservableCollection<RecipientRow> _recipients = new();

    public SetupWindow(IFirmRepository firm, SettingsStore settings, IAppLogger log, bool firstRun)
    {
        _firm = firm;
        _settings = settings;
        _log = log;
        _firstRun = firstRun;
        InitializeComponent();

        // Values are written with the invariant culture because Save and TryParseInt parse them
        // back with the invariant culture and NumberStyles.None.
        MaxRetryBox.Text = AppSettings.GetMaxRetry(settings).ToString(CultureInfo.InvariantCulture);
        ConfirmBox.IsChecked = AppSettings.GetConfirmBeforeSubmit(settings);
        LogRetentionBox.Text = AppSettings.GetLogRetentionDays(settings).ToString(CultureInfo.InvariantCulture);

        foreach (var recipient in NotificationRecipientList.Load(settings))
            _recipients.Add(RecipientRow.From(recipient));
        RecipientGrid.ItemsSource = _recipients;

        var policy = RemoteLoginSettings.GetRemoteLoginPolicy(settings);
        RemoteDelayBox.Text = policy.NotifyAfterMinutes.ToString(CultureInfo.InvariantCulture);
        RemoteLifetimeBox.Text = policy.LifetimeMinutes.ToString(CultureInfo.InvariantCulture);
        RemoteSendsBox.Text = policy.Sends.ToString(CultureInfo.InvariantCulture);
        RemoteLastUnlimitedBox.IsChecked = policy.LastUnlimited;
        // The daily checkbox reflects whether DailyAt is set. When it is not set, the time box
        // still shows 09:00, so ticking the box later starts from a valid time.
        RemoteDailyBox.IsChecked = policy.DailyAt is not null;
        RemoteDailyTimeBox.Text = (policy.DailyAt ?? new TimeOnly(9, 0)).ToString("HH:mm", CultureInfo.InvariantCulture);
        // Runs once all remote boxes are filled. Calls that happen earlier, during
        // InitializeComponent, are stopped by the null guard in UpdateRemoteSummary.
        UpdateRemoteSummary();

        SubtitleText.Text = firstRun
            ? "İlk kurulum: bu bilgisayarın çalışacağı şubeyi ve çalışma tercihlerini seçiniz."
            : "Ayarlar: şube, çalışma tercihleri, bildirim alıcıları ve uzaktan giriş.";
        // Branch loading is async and needs TestSender and RemoteLoginAvailable, which are only
        // set after construction, so it is deferred to Loaded.
        Loaded += Window_Loaded;
    }

    /// <summary>Bildirim alıcısı tablosunun bir satırı (XAML'de çalışma zamanı tipi).</summary>
    public sealed class RecipientRow : INotifyPropertyChanged
    {
        public string? Name { get; set; }
        public string? Value { get; set; }
        /// <summary>
        /// A row built with the parameterless constructor rather than From starts with both event
        /// kinds enabled.
        /// </summary>
        private bool _sessionDropped = true;
        private bool _retryExhausted = true;

        /// <summary>Oturum düştü.</summary>
        public bool SessionDropped
        {
            get => _sessionDropped;
            set { _sessionDropped = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SessionDropped))); }
        }

        /// <summary>Deneme doldu.</summary>
        public bool RetryExhausted
        {
            get => _retryExhausted;
            set { _retryExhausted = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RetryExhausted))); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Setting the properties here raises PropertyChanged, but no handler is attached yet at
        /// this point.
        /// </summary>
        public static RecipientRow From(NotificationRecipient r) => new()
        {
            Name = r.Name,
            Value = r.Value,
            SessionDropped = r.SessionDropped,
            RetryExhausted = r.RetryExhausted,
        };

        /// <summary>
        /// A null Value becomes an empty string, while Name may stay null. The constructor takes
        /// the value first and the name second.
        /// </summary>
        public NotificationRecipient ToRecipient() =>
            new(Value ?? string.Empty, Name, SessionDropped, RetryExhausted);
    }

    /// <summary>
    /// Shows the loading panel and clears any earlier message. It then ends on exactly one of the
    /// error panel or the form panel. RetryButton_Click calls it again after a failure.
    /// </summary>
    private async Task LoadBranchesAsync()
    {
        ShowPanel(LoadingPanel);
        MessageText.Visibility = Visibility.Collapsed;

        IReadOnlyList<Branch> branches;
        try
        {
            // Task.Run keeps even a synchronous start of GetBranchesAsync off the UI thread. The
            // await resumes on the UI thread, so the control updates below are allowed.
            branches = await Task.Run(() => _firm.GetBranchesAsync());
        }
        catch (Exception ex)
        {
            _log.Error("KURULUM", "SUBE_LISTESI_HATASI",
                "Şube listesi firma veritabanından alınamadı", ex);
            ErrorText.Text = "Firma veritabanına bağlanılamadı: " + ex.Message;
            ShowPanel(ErrorPanel);
            return;
        }

        // The remembered branch code, or null when none is stored, lets the resolver preselect the
        // previous branch.
        var (resolution, preselected) = BranchSelector.Resolve(branches, AppSettings.GetBranch(_settings)?.Code);
        _log.Info("KURULUM", "SUBE_LISTESI_ALINDI",
            $"{branches.Count} şube alındı: " +
            $"{string.Join(", ", branches.Select(b => b.DisplayName))}. Sonuç: {resolution}");

        switch (resolution)
        {
            case BranchResolution.AutoSelected:
                // AutoSelected guarantees a non-null preselected branch, which the ! relies on.
                // Storing it in _singleBranch makes Save use it directly and ignore the hidden
                // combo.
                _singleBranch = preselected!;
                SingleBranchText.Text = preselected!.DisplayName + " — tek şube olduğu için otomatik seçildi.";
                SingleBranchText.Visibility = Visibility.Visible;
                BranchCombo.Visibility = Visibility.Collapsed;
                BranchHintText.Visibility = Visibility.Collapsed;
                break;
            case BranchResolution.Empty:
                _log.Error("KURULUM", "SUBE_YOK",
                    "Firma veritabanındaki 'firma' tablosunda şube yok.");
                ErrorText.Text = "Firma veritabanındaki 'firma' tablosunda şube bulunamadı. " +
                                 "Mitatec Yazılım ile iletişime geçiniz.";
                ShowPanel(ErrorPanel);
                return;
            // Any other result shows the combo, which holds the remembered branch or nothing.
            // Clearing _singleBranch makes Save read the combo.
            default:
                _singleBranch = null;
                BranchCombo.ItemsSource = branches;
                BranchCombo.SelectedItem = preselected; // hatırlanan şube yoksa null = "seçiniz"
                BranchCombo.Visibility = Visibility.Visible;
                BranchHintText.Visibility = Visibility.Visible;
                SingleBranchText.Visibility = Visibility.Collapsed;
                break;
        }

        // Only the AutoSelected and default paths reach this point; Empty has already returned
        // with the error panel.
        ShowPanel(FormPanel);
    }

    /// <summary>
    /// Each check that fails selects the relevant tab, shows a message and returns before any
    /// setting is written. Settings are only changed once every field is valid.
    /// </summary>
    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // _singleBranch takes precedence. Otherwise the "as" cast yields null when nothing is
        // selected in the combo.
        var branch = _singleBranch ?? BranchCombo.SelectedItem as Branch;
        if (branch is null)
        {
            Tabs.SelectedItem = GeneralTab;
            ShowError("Lütfen bu bilgisayarın çalışacağı şubeyi seçiniz.");
            return;
        }

        // NumberStyles.None rejects signs and separators, so negatives fail to parse and the range
        // becomes 0..100. For example, "-1" fails, " 100 " passes after Trim, and "101" fails.
        if (!int.TryParse(MaxRetryBox.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var maxRetry)
            || maxRetry > 100)
        {
            Tabs.SelectedItem = GeneralTab;
            ShowError($"Azami deneme sayısı 0 ile {100} arasında bir sayı olmalı (0 = sınırsız).");
            return;
        }

        // The allowed range is decided by LogRetention.IsValid; the message below describes it to
        // the user.
        if (!int.TryParse(LogRetentionBox.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var logRetention)
            || !LogRetention.IsValid(logRetention))
        {
            Tabs.SelectedItem = GeneralTab;
            ShowError("Log saklama süresi 0 (silinmez) veya 7 ile 3650 gün arasında olmalı.");
            return;
        }

        // On failure, remoteError holds the reason, which is why the null-forgiving operator below
        // is used.
        var remotePolicy = ReadRemotePolicy(out var remoteError);
        if (remotePolicy is null)
        {
            Tabs.SelectedItem = RemoteTab;
            ShowError(remoteError!);
            return;
        }

        // Checked last, because ReadRecipients shows its own message and selects the offending
        // row.
        var recipients = ReadRecipients();
        if (recipients is null)
        {
            Tabs.SelectedItem = RecipientsTab;
            return; // ReadRecipients kendi uyarısını gösterdi ve satırı seçti
        }

        // Read before SetBranch overwrites it, so the log can mention a branch change.
        var previousBranch = AppSettings.GetBranch(_settings);
        AppSettings.SetBranch(_settings, branch);
        AppSettings.SetMaxRetry(_settings, maxRetry);
        AppSettings.SetConfirmBeforeSubmit(_settings, ConfirmBox.IsChecked == true);
        AppSettings.SetLogRetentionDays(_settings, logRetention);
        NotificationRecipientList.Save(_settings, recipients);
        RemoteLoginSettings.SetRemoteLoginPolicy(_settings, remotePolicy);
        // Marked only after every value above has been written.
        AppSettings.MarkSetupCompleted(_settings);

        // The log records each choice in readable form. For example, maxRetry 0 is logged as
        // "sınırsız" and logRetention 30 as "30 gün".
        _log.Info("KURULUM",
            _firstRun ? "KURULUM_TAMAMLANDI" : "AYARLAR_KAYDEDILDI",
            $"Şube: {branch.DisplayName}" +
            (previousBranch is not null && previousBranch.Code != branch.Code
                ? $" (önceki: {previousBranch.DisplayName})"
                : "") +
            $", azami deneme: {(maxRetry == 0 ? "sınırsız" : maxRetry.ToString(CultureInfo.InvariantCulture))}" +
            $", göndermeden önce onay: {(ConfirmBox.IsChecked == true ? "açık" : "kapalı")}" +
            $", log saklama: {(logRetention == 0 ? "silinmez" : logRetention.ToString(CultureInfo.InvariantCulture) + " gün")}" +
            $", bildirim alıcısı: {recipients.Count(r => r.IsEmail)} e-posta, {recipients.Count(r => !r.IsEmail)} telefon " +
            $"(oturum: {recipients.Count(r => r.SessionDropped)}, deneme doldu: {recipients.Count(r => r.RetryExhausted)}). " +
            $"Uzaktan giriş: {remotePolicy.Describe()}");
        // Closes a window opened with ShowDialog and returns true to the caller.
        DialogResult = true;
    }

    /// <summary>Tablodaki alıcıları normalleştirir. Geçersiz değer varsa aynı satırı seçer,
    /// uyarır ve null döner.</summary>
    private IReadOnlyList<NotificationRecipient>? ReadRecipients()
    {
        // Commits any cell still in edit mode, so typed text reaches the row object before it is
        // read.
        RecipientGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        var list = new List<NotificationRecipient>();
        // Rows with a blank value are skipped silently rather than reported as invalid.
        foreach (var row in _recipients.Where(r => !string.IsNullOrWhiteSpace(r.Value)))
        {
            // Normalize returns null for an invalid value. The first such row stops the loop and
            // the method.
            var normalized = row.ToRecipient().Normalize();
            if (normalized is null)
            {
                ShowError($"Bildirim alıcısı geçersiz: \"{row.Value}\" " +
                          "(telefon ör. 0532 111 22 33 veya e-posta).");
                RecipientGrid.SelectedItem = row;
                return null;
            }
            list.Add(normalized);
        }
        // The normalized list gets a final pass through NotificationRecipientList.Clean before it
        // is returned.
        return NotificationRecipientList.Clean(list);
    }

    /// <summary>Uzaktan giriş kutularından ilkesi okur; geçersizse sebebi <paramref name="error"/>e yazar ve null döner.</summary>
    private RemoteLoginPolicy? ReadRemotePolicy(out string? error)
    {
        // TryParseInt returns null for text that is not a plain non-negative integer. The "is not
        // int" patterns bind delay, lifetime and sends only when all three parse.
        if (TryParseInt(RemoteDelayBox.Text) is not int delay
            || TryParseInt(RemoteLifetimeBox.Text) is not int lifetime
            || TryParseInt(RemoteSendsBox.Text) is not int sends)
        {
            error = "Uzaktan giriş: ilk bağlantı, bağlantı süresi ve gönderim sayısı sayı olmalı.";
            return null;
        }

        // The time text is parsed only when the daily box is ticked; otherwise dailyAt stays null
        // whatever the text holds. The "dailyAt is null" check also rejects a successful parse
        // that produced no time.
        TimeOnly? dailyAt = null;
        if (RemoteDailyBox.IsChecked == true &&
            (!RemoteLoginPolicy.TryParseDailyAt(RemoteDailyTimeBox.Text, out dailyAt) || dailyAt is null))
        {
            error = "Uzaktan giriş: günlük gönderim saati SS:dd biçiminde olmalı (ör. 09:00).";
            return null;
        }

        var parsed = new RemoteLoginPolicy(delay, lifetime, sends,
            RemoteLastUnlimitedBox.IsChecked == true, dailyAt);
        // Range rules live in RemoteLoginPolicy.Validate. Any problem it reports is prefixed here
        // so the message names the tab.
        var problem = parsed.Validate();
        error = problem is null ? null : "Uzaktan giriş: " + problem;
        return problem is null ? parsed : null;
    }

    /// <summary>
    /// Shared change handler for the remote-login boxes, so the summary refreshes on every edit.
    /// </summary>
    private void RemoteBox_Changed(object sender, RoutedEventArgs e) => UpdateRemoteSummary();

    /// <summary>Uzaktan giriş ilkesinin Türkçe özetini anlık gösterir.</summary>
    private void UpdateRemoteSummary()
    {
        // XAML change events can fire during InitializeComponent, before later named elements are
        // assigned.
        if (RemoteSummaryText is null || RemoteDelayBox is null || RemoteLifetimeBox is null ||
            RemoteSendsBox is null || RemoteLastUnlimitedBox is null || RemoteDailyBox is null ||
            RemoteDailyTimeBox is null)
        {
            return; // InitializeComponent sırasında ilk çağrı
        }
        // Uses the same parsing as Save, so the summary shows exactly the policy Save would store,
        // or the error that would block it.
        var policy = ReadRemotePolicy(out var error);
        RemoteSummaryText.Text = policy?.Describe() ?? error;
        // Invalid input shows its error in red; a valid policy shows its description in a dark
        // colour.
        RemoteSummaryText.Foreground = policy is null
            ? Brushes.Firebrick
            : new SolidColorBrush(Color.FromRgb(0x1D, 0x27, 0x33));
    }

    private void RemoveRecipient_Click(object sender, RoutedEventArgs e)
    {
        if (RecipientGrid.SelectedItem is RecipientRow row)
        {
            // Cancels any pending cell edit before its row is removed from the collection.
            RecipientGrid.CancelEdit();
            _recipients.Remove(row);
        }
    }

    /// <summary>Tablodaki seçili alıcıya, işaretli bildirim türlerinin her biri için deneme gönderir.</summary>
    private async void TestRecipient_Click(object sender, RoutedEventArgs e)
    {
        // Commits pending edits so the test uses the value currently typed in the selected row.
        RecipientGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        if (TestSender is null ||
            RecipientGrid.SelectedItem is not RecipientRow row ||
            string.IsNullOrWhiteSpace(row.Value))
        {
            MessageBox.Show(this, "Önce tablodan bir alıcı seçiniz.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var recipient = row.ToRecipient().Normalize();
        if (recipient is null)
        {
            MessageBox.Show(this, $"\"{row.Value}\" geçerli bir telefon / e-posta değil.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Keeps only the kinds whose checkbox is ticked for this recipient, so at most two sends
        // are made.
        var kinds = new[] { NotificationKind.SessionDropped, NotificationKind.RetryExhausted }
            .Where(recipient.Accepts).ToList();
        if (kinds.Count == 0)
        {
            MessageBox.Show(this, "Bu alıcı için hiçbir bildirim türü işaretli değil.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The button stays disabled for the whole run, so a second click cannot start an
        // overlapping set of sends. The finally block re-enables it even if TestSender throws. In
        // that case the error is logged and shown as a line of the result.
        TestRecipientButton.IsEnabled = false;
        var lines = new List<string>();
        try
        {
            foreach (var kind in kinds)
            {
                var kindName = kind == NotificationKind.SessionDropped ? "Oturum düştü" : "Deneme doldu";
                var results = await TestSender(kind, recipient);
                // An empty result list means no channel is enabled, which is reported instead of a
                // per-channel line.
                if (results.Count == 0)
                    lines.Add(kindName + ": etkin kanal yok (remote.local.json).");
                else
                    lines.Add(kindName + ": " +
                              string.Join(", ", results.Select(r => r.Success
                                  ? r.Channel + " gönderildi"
                                  : r.Channel + " HATA — " + r.Error)));
            }
        }
        catch (Exception ex)
        {
            _log.Error("KURULUM", "BILDIRIM_DENEMESI_HATASI", "Deneme bildirimi gönderilemedi", ex);
            lines.Add("HATA — " + ex.Message);
        }
        finally
        {
            TestRecipientButton.IsEnabled = true;
        }
        // Logs the outcome whether the sends succeeded, failed or threw.
        _log.Info("KURULUM", "BILDIRIM_DENEMESI", string.Join(" | ", lines));
        // The icon is chosen by text match: any line containing "HATA" or "yok", including the
        // no-channel line, gives a warning.
        MessageBox.Show(this, string.Join("\n\n", lines), "Deneme bildirimi", MessageBoxButton.OK,
            lines.Any(l => l.Contains("HATA") || l.Contains("yok")) ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }

    /// <summary>
    /// Reruns the full load, which shows the loading panel again and clears the message.
    /// </summary>
    private async void RetryButton_Click(object sender, RoutedEventArgs e) => await LoadBranchesAsync();

    /// <summary>
    /// Makes exactly one of the three panels visible.
    /// </summary>
    private void ShowPanel(FrameworkElement panel)
    {
        LoadingPanel.Visibility = panel == LoadingPanel ? Visibility.Visible : Visibility.Collapsed;
        FormPanel.Visibility = panel == FormPanel ? Visibility.Visible : Visibility.Collapsed;
        ErrorPanel.Visibility = panel == ErrorPanel ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The message stays visible until LoadBranchesAsync hides it again.
    /// </summary>
    private void ShowError(string text)
    {
        MessageText.Text = text;
        MessageText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Uses the same rules as the Save checks. For example, " 15 " gives 15, while "-5" and "1,5"
    /// give null.
    /// </summary>
    internal static int? TryParseInt(string text) =>
        int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : null;

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // TestSender and RemoteLoginAvailable are init-only, so they are read here, after
        // construction, rather than in the constructor.
        TestRecipientButton.Visibility = TestSender is null ? Visibility.Collapsed : Visibility.Visible;
        RemoteDisabledNote.Visibility = RemoteLoginAvailable ? Visibility.Collapsed : Visibility.Visible;
        await LoadBranchesAsync();
    }
}
