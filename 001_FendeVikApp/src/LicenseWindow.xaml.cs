/*
 * A license dialog that checks the license off the UI thread when it loads, then shows exactly one
 * of five panels depending on the result: licensed, request form, code entry or error. The user
 * submits an e-mail and computer title to request a license, then enters a code, and a successful
 * verification reruns the check. In auto-continue mode, a licensed result with a company database
 * closes the dialog as accepted, and an error schedules repeated retries. A version counter makes
 * any pending delayed retry stand down once a newer check has started.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using FendeVik.Core.Licensing;
using FendeVik.Core.Settings;

namespace FendeVik.App;

public partial class LicenseWindow : Window
{
    private static readonly TimeSpan AutoRetryDelay = TimeSpan.FromSeconds(15);
    private readonly LicenseService _licenseService;
    private readonly SettingsStore _settings;
    private readonly bool _autoContinue;
    private const int MaxAutoRetries = 40;
    /// <summary>
    /// Never reset, so the retry limit applies to the whole life of the window: at most 40 retries
    /// of 15 seconds each, about ten minutes.
    /// </summary>
    private int _autoRetries;
    /// <summary>
    /// Set by either the request or the have-code path; the verify step sends this value, not the
    /// current e-mail box text.
    /// </summary>
    private string _requestedEmail = string.Empty;
    /// <summary>
    /// Incremented by every check; a delayed retry compares its captured value with this to see
    /// whether it is still the latest check.
    /// </summary>
    private int _checkVersion;

    public LicenseWindow(LicenseService licenseService, SettingsStore settings, bool autoContinue)
    {
        _licenseService = licenseService;
        _settings = settings;
        _autoContinue = autoContinue;
        InitializeComponent();
        EmailBox.Text = settings.Get("Lisans.Eposta") ?? string.Empty;
        ComputerTitleBox.Text = string.Empty;
        Loaded += async (_, _) => await CheckLicenseAsync();
    }

    private async Task CheckLicenseAsync()
    {
        var version = ++_checkVersion;
        ShowPanel(CheckingPanel);
        HideMessage();

        // The service call runs on a pool thread, and the continuation resumes on the UI thread,
        // so the controls below can be set directly.
        var result = await Task.Run(() => _licenseService.CheckAsync());
        KeyText.Text = "Donanım anahtarı: " + result.RegistrationKey;

        switch (result.Status)
        {
            case LicenseStatus.Licensed:
                _settings.SaveLicense(result, DateTime.Now);
                CompanyText.Text = string.IsNullOrEmpty(result.Company?.Name)
                    ? "E-posta: " + result.License.Email
                    : "Firma: " + result.Company!.Name;
                LicenseTitleText.Text = "Bilgisayar: " + result.License.Title;
                DatabaseWarningText.Visibility = result.Company?.Database is null
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                // Continuing needs a company database; without one, only the warning is shown and
                // the user stays on this panel.
                ContinueButton.IsEnabled = result.Company?.Database is not null;
                ShowPanel(LicensedPanel);
                if (_autoContinue && ContinueButton.IsEnabled)
                    DialogResult = true;
                break;

            case LicenseStatus.NotLicensed:
                ShowPanel(RequestPanel);
                EmailBox.Focus();
                break;

            default:
                ErrorText.Text = result.Message;
                ShowPanel(ErrorPanel);
                if (_autoContinue && _autoRetries < MaxAutoRetries)
                {
                    _autoRetries++;
                    ErrorText.Text += $"\n\n{AutoRetryDelay.TotalSeconds:0} saniye sonra otomatik tekrar denenecek ({_autoRetries}/{MaxAutoRetries}).";
                    await Task.Delay(AutoRetryDelay);
                    // If Retry or Verify started a newer check during the delay, the versions
                    // differ and this retry stops; it also stops after the window has closed.
                    if (version == _checkVersion && IsLoaded)
                        await CheckLicenseAsync();
                }
                break;
        }
    }

    private async void RequestButton_Click(object sender, RoutedEventArgs e)
    {
        // Control text is read on the UI thread before the work moves to the pool thread.
        var email = EmailBox.Text;
        var title = ComputerTitleBox.Text;
        SetBusy(true);
        var result = await Task.Run(() => _licenseService.RequestAsync(email, title));
        SetBusy(false);

        if (!result.Success)
        {
            ShowMessage(result.Message, isError: true);
            return;
        }

        // The request was sent with the untrimmed text; only the stored copy used for verification
        // is trimmed.
        _requestedEmail = email.Trim();
        VerifyInfoText.Text = result.CompanyName + " için lisans talebi oluşturuldu.";
        ShowPanel(VerifyPanel);
        ShowMessage(result.Message, isError: false);
        CodeBox.Clear();
        CodeBox.Focus();
    }

    private void HaveCodeButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(EmailBox.Text))
        {
            ShowMessage("Önce talep oluşturduğunuz e-posta adresini giriniz.", isError: true);
            return;
        }

        // Lets a user who already has a code skip the request step, provided an e-mail is entered.
        _requestedEmail = EmailBox.Text.Trim();
        VerifyInfoText.Text = _requestedEmail + " adresine gönderilen kodu giriniz.";
        HideMessage();
        ShowPanel(VerifyPanel);
        CodeBox.Clear();
        CodeBox.Focus();
    }

    private async void VerifyButton_Click(object sender, RoutedEventArgs e)
    {
        var code = CodeBox.Text;
        SetBusy(true);
        var result = await Task.Run(() => _licenseService.VerifyAsync(_requestedEmail, code));
        SetBusy(false);

        if (!result.Success)
        {
            ShowMessage(result.Message, isError: true);
            return;
        }

        // The success message is shown after the check because CheckLicenseAsync hides any message
        // when it starts.
        await CheckLicenseAsync();
        ShowMessage(result.Message, isError: false);
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        HideMessage();
        ShowPanel(RequestPanel);
    }

    private async void RetryButton_Click(object sender, RoutedEventArgs e)
    {
        await CheckLicenseAsync();
    }

    private void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void ShowPanel(FrameworkElement panel)
    {
        // A panel not in this list would leave every panel collapsed.
        foreach (FrameworkElement child in new FrameworkElement[] { CheckingPanel, LicensedPanel, RequestPanel, VerifyPanel, ErrorPanel })
            child.Visibility = ReferenceEquals(child, panel) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetBusy(bool busy)
    {
        // The Retry and Continue buttons are not disabled while busy.
        RequestButton.IsEnabled = !busy;
        HaveCodeButton.IsEnabled = !busy;
        VerifyButton.IsEnabled = !busy;
        BackButton.IsEnabled = !busy;
        // A null cursor returns the window to its inherited cursor.
        Cursor = busy ? Cursors.Wait : null;
    }

    private void ShowMessage(string text, bool isError)
    {
        MessageText.Text = text;
        MessageText.Foreground = isError ? System.Windows.Media.Brushes.Firebrick : System.Windows.Media.Brushes.ForestGreen;
        MessageText.Visibility = Visibility.Visible;
    }

    private void HideMessage()
    {
        MessageText.Visibility = Visibility.Collapsed;
    }
}
