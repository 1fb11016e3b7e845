/*
 * Drives a dashboard window that loads pending pool rows, general logs and pool-process logs from
 * DashboardRepository and shows summary counters from them. A refresh can be started by the timer,
 * by the window becoming visible, by SetActivity, by the detail checkbox or by the refresh button,
 * and the _refreshing flag stops them from overlapping. Each refresh swaps new default views into
 * the three grids, and their filters read SearchBox at evaluation time. The process-log view is
 * also narrowed to the selected pool row. Closing only hides the window until CloseForExit is
 * called, and the host is told about login, settings and hide requests through events.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using FendeVik.Core.Dashboard;
using FendeVik.Core.Session;

namespace FendeVik.App;

// Panel — bildirim alanından açılan izleme ekranı. Görünürken veritabanını
// 5 saniyede bir okur; arama filtreleri görünüm üzerinde uygulanır ve seçili
// satırlar yenilemeden sonra korunur.
public partial class MainWindow : Window
{
    /// <summary>
    /// Row caps passed to the repository for the pending pool query and the two log queries.
    /// </summary>
    private const int PoolLimit = 300;
    private const int LogLimit = 500;
    private const int ProcessLogLimit = 300;
    /// <summary>
    /// Category filter passed only to the process-log query.
    /// </summary>
    private static readonly string[] ProcessCategories = ["HAVUZ", "KABIS"];

    private readonly DashboardRepository _repository;
    /// <summary>
    /// Branch and computer title are read through delegates on every refresh, so the current values
    /// are used without rebuilding the window.
    /// </summary>
    private readonly Func<string?> _branchCode;
    private readonly Func<string?> _computerTitle;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(5) };
    private ICollectionView? _poolView;
    private ICollectionView? _logView;
    private ICollectionView? _processLogView;
    /// <summary>
    /// Set while a refresh is running so a timer tick, button click or SetActivity call arriving
    /// mid-refresh returns at once.
    /// </summary>
    private bool _refreshing;
    /// <summary>
    /// Only CloseForExit sets this; while false, OnClosing turns a close into a hide.
    /// </summary>
    private bool _allowClose;
    private readonly string _version;

    public event Action? LoginRequested;
    public event Action? RemoteLoginRequested;

    // Uzak masaüstü girişi ayarla açılır/kapanır; kapalıyken düğme görünmez.
    public bool RemoteLoginEnabled { get; set; }

    public event Action? SettingsRequested;
    public event Action? HiddenToTray;

    public MainWindow(
        DashboardRepository repository,
        Func<string?> branchCode,
        Func<string?> computerTitle,
        string subtitle,
        string version)
    {
        _repository = repository;
        _branchCode = branchCode;
        _computerTitle = computerTitle;
        _version = version;
        InitializeComponent();

        SubtitleText.Text = subtitle;
        FooterRight.Text = "Sürüm " + version;

        _timer.Tick += async (_, _) => await RefreshAsync();
        // Refreshing right after the window appears means data shows up without waiting up to 5
        // seconds for the first tick. Stopping the timer while hidden stops database polling.
        IsVisibleChanged += async (_, _) =>
        {
            if (IsVisible)
            {
                _timer.Start();
                await RefreshAsync();
            }
            else
            {
                _timer.Stop();
            }
        };
    }

    /// <summary>
    /// Any state other than LoggedIn or Dropped falls to the waiting texts and amber colours.
    /// RemoteLoginEnabled is read only here, so a later change to it takes effect on the next
    /// SetSession call.
    /// </summary>
    public void SetSession(SessionState state)
    {
        (string text, string dot, string pill) = state switch
        {
            SessionState.LoggedIn => ("KABİS oturumu açık", "#22C55E", "#14532D"),
            SessionState.Dropped => ("Oturum düştü — giriş gerekiyor", "#F87171", "#7F1D1D"),
            _ => ("KABİS girişi bekleniyor", "#FBBF24", "#78350F")
        };
        SessionText.Text = text;
        SessionDot.Fill = Brush(dot);
        SessionPill.Background = Brush(pill);
        LoginButton.Visibility = state == SessionState.LoggedIn ? Visibility.Collapsed : Visibility.Visible;

        // Uzak masaüstü girişi: ayar açıkken ve oturum açık değilken görünür.
        RemoteLoginButton.Visibility = state != SessionState.LoggedIn && RemoteLoginEnabled
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    public void SetActivity(string text, bool busy)
    {
        ActivityText.Text = text;
        ActivityDot.Fill = Brush(busy ? "#2563EB" : "#22C55E");

        // Meşgulken ya da pencere görünürken ekranı hemen tazele.
        if (busy || IsVisible)
        {
            // The task is discarded. RefreshAsync returns at once while hidden or already running,
            // and it catches errors from its queries itself.
            _ = RefreshAsync();
        }
    }

    public void ShowAndActivate()
    {
        Show();
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
        // Setting Topmost and then clearing it brings the window in front of other windows without
        // leaving it pinned above them.
        Topmost = true;
        Topmost = false;
    }

    public void CloseForExit()
    {
        // This must be set before Close so OnClosing lets the close go through.
        _allowClose = true;
        _timer.Stop();
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_allowClose)
        {
            // A user close is cancelled and becomes a hide, and HiddenToTray tells the host the
            // window went to the tray.
            e.Cancel = true;
            Hide();
            HiddenToTray?.Invoke();
            return;
        }
        base.OnClosing(e);
    }

    public async Task RefreshAsync()
    {
        if (_refreshing || !IsVisible)
        {
            return;
        }
        _refreshing = true;
        try
        {
            var branch = _branchCode();
            // With no branch code the pool list is empty, but both log queries still run with a
            // null branch.
            var pool = branch == null
                ? []
                : await _repository.ListPendingAsync(branch, PoolLimit);
            var computer = _computerTitle();
            // The detail checkbox only affects the general log query. The process-log query always
            // passes false.
            var showDetails = DetailCheck.IsChecked == true;
            var logs = await _repository.ListLogsAsync(branch, computer, LogLimit, showDetails);
            var processLogs = await _repository.ListLogsAsync(branch, computer, ProcessLogLimit, false, ProcessCategories);

            // Selections are captured by Sn before ItemsSource is replaced and are restored by
            // matching Sn in the new lists. If a row is gone, FirstOrDefault yields null and the
            // selection is cleared.
            var selectedPool = (PoolGrid.SelectedItem as PoolRow)?.Sn;
            var selectedLog = (LogGrid.SelectedItem as LogRow)?.Sn;
            var selectedProcessLog = (ProcessLogGrid.SelectedItem as LogRow)?.Sn;

            _poolView = CollectionViewSource.GetDefaultView(pool);
            _poolView.Filter = o => Matches((PoolRow)o);
            PoolGrid.ItemsSource = _poolView;
            // The pool selection is restored before the process-log view is built, so that view's
            // filter already sees the restored pool row.
            PoolGrid.SelectedItem = pool.FirstOrDefault(r => r.Sn == selectedPool);
            // Uses the unfiltered count, so rows hidden by a search do not show the empty marker.
            PoolEmpty.Visibility = pool.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            _logView = CollectionViewSource.GetDefaultView(logs);
            _logView.Filter = o => Matches((LogRow)o);
            LogGrid.ItemsSource = _logView;
            LogGrid.SelectedItem = logs.FirstOrDefault(r => r.Sn == selectedLog);

            _processLogView = CollectionViewSource.GetDefaultView(processLogs);
            _processLogView.Filter = o => MatchesProcess((LogRow)o);
            ProcessLogGrid.ItemsSource = _processLogView;
            ProcessLogGrid.SelectedItem = processLogs.FirstOrDefault(r => r.Sn == selectedProcessLog);
            UpdateProcessLogTitle();

            // Counters come from the unfiltered pool and general log lists, so the search box does
            // not change them.
            var summary = DashboardSummary.From(pool, logs, DateTime.Now);
            RentalsValue.Text = summary.WaitingRentals.ToString();
            ReturnsValue.Text = summary.WaitingReturns.ToString();
            RetryValue.Text = summary.Retrying.ToString();
            ReportedValue.Text = summary.ReportedToday.ToString();
            ErrorsValue.Text = summary.ErrorsToday.ToString();
            FooterRight.Text = $"Son yenileme {DateTime.Now:HH:mm:ss}   ·   Sürüm {_version}";
        }
        catch (Exception ex)
        {
            // On failure the grids keep their previous data and only the activity line shows the
            // error.
            ActivityText.Text = "Veritabanı okunamadı: " + ex.Message;
            ActivityDot.Fill = Brush("#EF4444");
        }
        finally
        {
            _refreshing = false;
        }
    }

    /// <summary>
    /// A blank search matches every row. Otherwise a row matches if any listed field contains the
    /// query.
    /// </summary>
    private bool Matches(PoolRow r)
    {
        var q = Search();
        return q == null
               || Contains(r.Plate, q) || Contains(r.ContractNo, q) || Contains(r.Identity, q)
               || Contains(r.CustomerName, q) || Contains(r.Description, q) || Contains(r.StateText, q);
    }

    private bool Matches(LogRow r)
    {
        var q = Search();
        return q == null
               || Contains(r.Plate, q) || Contains(r.Event, q) || Contains(r.Message, q) || Contains(r.Category, q);
    }

    /// <summary>
    /// With no pool row selected every process log passes. Otherwise only logs whose PoolSn equals
    /// the selected row's Sn pass, and they must also match the search.
    /// </summary>
    private bool MatchesProcess(LogRow r) =>
        (PoolGrid.SelectedItem is not PoolRow pool || r.PoolSn == pool.Sn) && Matches(r);

    private void UpdateProcessLogTitle()
    {
        if (PoolGrid.SelectedItem is PoolRow pool)
        {
            ProcessLogTitle.Text = $"İşlem logları — SN {pool.Sn} · {pool.Plate}";
            ShowAllProcessLogs.Visibility = Visibility.Visible;
        }
        else
        {
            ProcessLogTitle.Text = "İşlem logları — tüm kayıtlar";
            ShowAllProcessLogs.Visibility = Visibility.Collapsed;
        }
    }

    private void ShowAllProcessLogs_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the pool selection raises PoolGrid_SelectionChanged, which removes the
        // process-log narrowing and resets the title.
        PoolGrid.SelectedItem = null;
    }

    private void ProcessLogGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ProcessLogGrid.SelectedItem is LogRow row)
        {
            // When the selection is cleared, the tooltip keeps the last row's text.
            ProcessLogGrid.ToolTip = row.Message +
                                     (string.IsNullOrEmpty(row.Detail) ? "" : "\n" + row.Detail);
        }
    }

    /// <summary>
    /// Whitespace-only input counts as no search, and other input is trimmed before matching.
    /// </summary>
    private string? Search() => string.IsNullOrWhiteSpace(SearchBox.Text) ? null : SearchBox.Text.Trim();

    /// <summary>
    /// A plain case-insensitive substring test is tried first, then a test on normalized forms of
    /// both strings. For example, text "34 ABC 123" with query "34abc" fails the first test because
    /// of the spaces. Normalized, it becomes "34ABC123" and contains "34ABC", so it matches.
    /// </summary>
    private static bool Contains(string? text, string q) =>
        text != null && (text.Contains(q, StringComparison.CurrentCultureIgnoreCase)
                         || Normalize(text).Contains(Normalize(q), StringComparison.Ordinal));

    /// <summary>
    /// Drops every character that is not a letter or digit, then uppercases with Turkish casing
    /// rules, so 'i' becomes 'İ'.
    /// </summary>
    private static string Normalize(string s) => new string(s.Where(char.IsLetterOrDigit).ToArray())
        .ToUpper(new System.Globalization.CultureInfo("tr-TR"));

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // The hint hides on any text, but whitespace alone still filters nothing because Search
        // returns null.
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        _poolView?.Refresh();
        _logView?.Refresh();
        _processLogView?.Refresh();
    }

    /// <summary>
    /// SelectionChanged also bubbles up from the grids inside the tabs. The Source check ignores
    /// those, and the detail checkbox is shown only on the tab at index 1.
    /// </summary>
    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ReferenceEquals(e.Source, Tabs))
        {
            DetailCheck.Visibility = Tabs.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private async void DetailCheck_Changed(object sender, RoutedEventArgs e) => await RefreshAsync();

    private void PoolGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PoolGrid.SelectedItem is PoolRow row)
        {
            PoolDetailText.Text = $"SN {row.Sn} · {row.Plate} · {row.StateText} · deneme {row.Attempts}" +
                                  (string.IsNullOrEmpty(row.LastAttempt) ? "" : " · son deneme " + row.LastAttempt) +
                                  (string.IsNullOrEmpty(row.Description) ? "" : "\n" + row.Description);
            PoolDetail.Visibility = Visibility.Visible;
        }
        else
        {
            PoolDetail.Visibility = Visibility.Collapsed;
        }
        // The process-log filter depends on the selected pool row, so it is re-evaluated on every
        // pool selection change.
        _processLogView?.Refresh();
        UpdateProcessLogTitle();
    }

    private void LogGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LogGrid.SelectedItem is LogRow row)
        {
            LogDetailText.Text = $"{row.Time:dd.MM.yyyy HH:mm:ss} · {row.LevelText} · {row.Category} · {row.Event}" +
                                 (row.PoolSn is { } sn ? $" · havuz SN {sn}" : "") +
                                 (row.Computer is null ? "" : " · " + row.Computer) +
                                 "\n" + row.Message +
                                 (string.IsNullOrEmpty(row.Detail) ? "" : "\n" + row.Detail);
            LogDetail.Visibility = Visibility.Visible;
        }
        else
        {
            LogDetail.Visibility = Visibility.Collapsed;
        }
    }

    private void LoginButton_Click(object sender, RoutedEventArgs e) => LoginRequested?.Invoke();
    private void RemoteLoginButton_Click(object sender, RoutedEventArgs e) => RemoteLoginRequested?.Invoke();
    private void SettingsButton_Click(object sender, RoutedEventArgs e) => SettingsRequested?.Invoke();
    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    /// <summary>
    /// Parses a hex colour string. The cast relies on BrushConverter returning a SolidColorBrush
    /// for plain colour strings.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush Brush(string hex) =>
        (System.Windows.Media.SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
}
