/*
 * Code-behind for the main window, which forwards clicks to MainViewModel and shows or hides its
 * overlay panels. Changes to view model properties drive the setup, mods and profile panels, while
 * this class shows and hides the settings and translation panels itself. First-run setup moves
 * from step 1 to step 2 when the user registers, or when the user logs in through the profile
 * panel, which the _profileFromSetup flag ties back to setup. A translation install picks a CSV
 * source and shows a progress panel. It then shows a retry panel for as long as the view model
 * keeps reporting failed files.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DDO_Launcher.Mods;
using DDO_Launcher.Services;
using DDO_Launcher.ViewModels;

namespace DDO_Launcher;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;
    /// <summary>
    /// Set when the profile panel is opened from setup step 1. A successful save or register then
    /// moves setup to step 2, and cancel or a background click shows step 1 again. Each of those
    /// paths clears the flag.
    /// </summary>
    private bool _profileFromSetup;
    /// <summary>
    /// Paths of the files that the last translation attempt reported as failed. The retry button
    /// uses them, and the list is cleared on retry success or on retry cancel.
    /// </summary>
    private List<string>? _pendingFailedFiles;

    /// <summary>
    /// The source and language chosen in the translation panel are kept in fields so
    /// RunTranslationWithProgressAsync can read them after the switch in TranslationModal_Install.
    /// </summary>
    private string _translationUrl = "";
    private string _translationLang = "English";

    public MainWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        _vm = viewModel;
        DataContext = _vm;

        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // The order of these entries must match the case numbers in TranslationModal_Install. The
        // last entry, at index 6, opens the custom URL dialog.
        TranslationLanguageCombo.ItemsSource = new[] { "English", "日本語 (Japanese)", "Português (Brasil)", "Español", "中文（繁體）", "Tiếng Việt", "Custom URL…" };
        TranslationLanguageCombo.SelectedIndex = 0;

        // Only the setup, mods and profile panels follow view model properties. This handler only
        // hides setup, when IsSetupComplete becomes true, and never shows it again.
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.IsSetupComplete) && _vm.IsSetupComplete)
                SetupOverlay.Visibility = Visibility.Collapsed;
            if (e.PropertyName == nameof(MainViewModel.IsModsOpen))
                ModsModal.Visibility = _vm.IsModsOpen ? Visibility.Visible : Visibility.Collapsed;
            if (e.PropertyName == nameof(MainViewModel.IsProfileOpen))
            {
                if (_vm.IsProfileOpen)
                {
                    // Each opening refills the fields from the view model's account and password
                    // and the saved email, so edits abandoned by a cancel are discarded.
                    ProfileAccountBox.Text = _vm.Account;
                    ProfilePasswordBox.Password = _vm.Password;
                    ProfileEmailBox.Text = AppSettings.EmailText;
                    _vm.LoginStatus = "";
                    ProfileModal.Visibility = Visibility.Visible;
                }
                else
                {
                    ProfileModal.Visibility = Visibility.Collapsed;
                }
            }
        };

        // Whether the setup overlay is shown is decided only after InitializeAsync finishes.
        Loaded += async (_, _) =>
        {
            await _vm.InitializeAsync();
            SetupOverlay.Visibility = _vm.IsSetupComplete ? Visibility.Collapsed : Visibility.Visible;
        };
    }

    /// <summary>
    /// Credentials are written to AppSettings only when RegisterAsync returns true. A false result
    /// keeps the user on step 1 with its reason; any exception, with a generic message.
    /// </summary>
    private async void SetupStep1_Next(object sender, RoutedEventArgs e)
    {
        var account = SetupAccountBox.Text.Trim();
        var password = SetupPasswordBox.Password;
        var email = SetupEmailBox.Text.Trim();

        // A blank or whitespace-only account or password is rejected before any call to the view
        // model, but the email may be empty. Unlike the account and email, the password is not
        // trimmed.
        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(password))
        {
            SetupError.Text = "Username and password are required.";
            SetupError.Visibility = Visibility.Visible;
            return;
        }

        SetupError.Visibility = Visibility.Collapsed;
        try
        {
            if (!await _vm.RegisterAsync(account, password, email))
            {
                SetupError.Text = _vm.LoginStatus;
                SetupError.Visibility = Visibility.Visible;
                return;
            }
            AppSettings.AccountText = account;
            AppSettings.PasswordText = password;
            AppSettings.EmailText = email;
            AppSettings.Save();

            // The switch to step 2 happens only after the settings have been saved.
            SetupStep1.Visibility = Visibility.Collapsed;
            SetupStep2.Visibility = Visibility.Visible;
        }
        catch
        {
            SetupError.Text = "Registration failed. Check your connection and try again.";
            SetupError.Visibility = Visibility.Visible;
        }
    }

    private void SetupStep1_SkipToLogin(object sender, RoutedEventArgs e)
    {
        // The profile panel is reused for login, and the flag tells its save, register and cancel
        // handlers to return to the setup flow rather than just close.
        _profileFromSetup = true;
        ProfileAccountBox.Text = "";
        ProfilePasswordBox.Password = "";
        ProfileEmailBox.Text = "";
        _vm.LoginStatus = "";
        _vm.IsProfileOpen = true;
    }

    private void Window_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Marking the right button handled at the preview (tunnelling) stage stops the press from
        // reaching any element inside the window.
        e.Handled = true;
    }

    private void DragWindow_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is called only while the button that raised the event is still pressed.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    // ── Icon bar ──────────────────────────────────────────────
    private void SettingsIcon_Click(object sender, RoutedEventArgs e) =>
        SettingsModal.Visibility = Visibility.Visible;

    private void ModsIcon_Click(object sender, RoutedEventArgs e) =>
        _vm.OpenMods();

    private void TranslationIcon_Click(object sender, RoutedEventArgs e) =>
        TranslationModal.Visibility = Visibility.Visible;

    private void ProfileIcon_Click(object sender, RoutedEventArgs e) =>
        _vm.IsProfileOpen = true;

    // ── Mods modal ────────────────────────────────────────────
    private void ModsModalBackground_Click(object sender, MouseButtonEventArgs e) =>
        _vm.CloseMods();

    private void ModsModal_Close(object sender, RoutedEventArgs e) =>
        _vm.CloseMods();

    private async void ModsModal_AddMod(object sender, RoutedEventArgs e) =>
        await _vm.InstallModAsync();

    private async void ModsModal_Reapply(object sender, RoutedEventArgs e) =>
        await _vm.ReapplyAllModsAsync();

    private void ModRemove_Click(object sender, RoutedEventArgs e)
    {
        // The remove button's DataContext is the list item it was templated for, and any other
        // context is ignored.
        if ((sender as FrameworkElement)?.DataContext is InstalledMod mod)
            _vm.RemoveMod(mod);
    }

    // ── Profile modal ─────────────────────────────────────────
    private async void ProfileModal_Save(object sender, RoutedEventArgs e)
    {
        var account = ProfileAccountBox.Text.Trim();
        var password = ProfilePasswordBox.Password;

        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(password))
        {
            MessageBox.Show("Username and password are required.", "Save", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // This path only logs in. After success, only the email is written to AppSettings
            // here, not the account or password.
            var success = await _vm.LoginAsync(account, password, false);
            if (!success)
            {
                _vm.LoginStatus = "Login failed — check your credentials.";
                return;
            }
        }
        catch (Exception ex)
        {
            _vm.LoginStatus = $"Login error: {ex.Message}";
            return;
        }

        // The email is saved untrimmed here, whereas setup and register trim it.
        AppSettings.EmailText = ProfileEmailBox.Text;
        AppSettings.Save();
        _vm.IsProfileOpen = false;

        if (_profileFromSetup)
        {
            _profileFromSetup = false;
            SetupStep1.Visibility = Visibility.Collapsed;
            SetupStep2.Visibility = Visibility.Visible;
        }
    }

    private async void ProfileModal_Register(object sender, RoutedEventArgs e)
    {
        var account = ProfileAccountBox.Text.Trim();
        var password = ProfilePasswordBox.Password;
        var email = ProfileEmailBox.Text.Trim();

        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(password))
        {
            MessageBox.Show("Username and password are required.", "Register", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // Unlike SetupStep1_Next, this handler does not write the credentials to AppSettings.
            // On a false result the panel stays open and this method shows no message.
            var success = await _vm.RegisterAsync(account, password, email);
            if (success)
            {
                _vm.IsProfileOpen = false;
                if (_profileFromSetup)
                {
                    _profileFromSetup = false;
                    SetupStep1.Visibility = Visibility.Collapsed;
                    SetupStep2.Visibility = Visibility.Visible;
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Registration failed: {ex.Message}", "Register", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ProfileModal_Cancel(object sender, RoutedEventArgs e)
    {
        _vm.IsProfileOpen = false;
        // Cancel and a background click behave the same way: both close the panel and, if it was
        // opened from setup, bring step 1 back.
        if (_profileFromSetup)
        {
            _profileFromSetup = false;
            SetupStep1.Visibility = Visibility.Visible;
        }
    }

    private void ProfileModalBackground_Click(object sender, MouseButtonEventArgs e)
    {
        _vm.IsProfileOpen = false;
        if (_profileFromSetup)
        {
            _profileFromSetup = false;
            SetupStep1.Visibility = Visibility.Visible;
        }
    }

    // ── Translation modal ─────────────────────────────────────
    private async void TranslationModal_Install(object sender, RoutedEventArgs e)
    {
        // The panel closes first, so a cancelled custom dialog or an unknown index leaves no
        // translation panel open and starts nothing.
        TranslationModal.Visibility = Visibility.Collapsed;
        var idx = TranslationLanguageCombo.SelectedIndex;

        // Each index maps to a fixed CSV source and a language value that is passed to the view
        // model. Index 6 asks the user for a URL instead.
        switch (idx)
        {
            case 0:
                _translationUrl = "https://translations.example/DDON-translation/refs/heads/main/English/gmd.csv";
                _translationLang = "English";
                break;
            case 1:
                _translationUrl = "https://translations.example/DDON-translation/refs/heads/main/gmd.csv";
                _translationLang = "Japanese";
                break;
            case 2:
                _translationUrl = "https://translations.example/DDON-translation/refs/heads/main/Portuguese%20(Brazil)/gmd.csv";
                _translationLang = "English";
                break;
            case 3:
                _translationUrl = "https://translations.example/DDON-translation/refs/heads/main/Spanish/gmd.csv";
                _translationLang = "English";
                break;
            case 4:
                _translationUrl = "https://translations.example/DDON-translation/refs/heads/main/Traditional%20Chinese/gmd.csv";
                _translationLang = "English";
                break;
            case 5:
                _translationUrl = "https://translations.example/DDON-translation/refs/heads/main/Viet/gmd.csv";
                _translationLang = "English";
                break;
            case 6:
                // Builds a small owned modal dialog in code with a prompt, a text box prefilled
                // from AppSettings.TranslationPatchUrl, and Cancel and OK buttons.
                var dialog = new Window
                {
                    Title = "Custom Translation URL",
                    Width = 480,
                    Height = 150,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    WindowStyle = WindowStyle.ToolWindow,
                    Owner = this
                };
                dialog.Content = new StackPanel { Margin = new Thickness(16) };
                var customUrlBox = new TextBox { Text = AppSettings.TranslationPatchUrl, Height = 26, Margin = new Thickness(0, 0, 0, 8) };
                var dialogButtons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
                dialogButtons.Children.Add(new System.Windows.Controls.Button { Content = "Cancel", Width = 70, Height = 28, Margin = new Thickness(4) });
                dialogButtons.Children.Add(new System.Windows.Controls.Button { Content = "OK", Width = 70, Height = 28, Margin = new Thickness(4) });
                ((StackPanel)dialog.Content).Children.Add(new TextBlock { Text = "Enter translation CSV URL:", Margin = new Thickness(0, 0, 0, 6) });
                ((StackPanel)dialog.Content).Children.Add(customUrlBox);
                ((StackPanel)dialog.Content).Children.Add(dialogButtons);
                // This stays null if the dialog is closed from its title bar, which the check
                // below treats as a cancel.
                bool? customResult = null;
                // The indices follow the order the buttons were added: Cancel first, OK second.
                var okButton = (System.Windows.Controls.Button)dialogButtons.Children[1];
                var cancelButton = (System.Windows.Controls.Button)dialogButtons.Children[0];
                okButton.Click += (_, _) => { customResult = true; dialog.Close(); };
                cancelButton.Click += (_, _) => { customResult = false; dialog.Close(); };
                dialog.ShowDialog();
                // Only OK with a non-blank URL continues. The URL is used untrimmed and is not
                // written back to settings here.
                if (customResult != true || string.IsNullOrWhiteSpace(customUrlBox.Text))
                    return;
                _translationUrl = customUrlBox.Text;
                _translationLang = "English";
                break;
            default:
                return;
        }

        await RunTranslationWithProgressAsync();
    }

    private async Task RunTranslationWithProgressAsync()
    {
        // The bar stays indeterminate until the first report with a non-negative Current arrives.
        ShowTranslationProgress("Preparing...", indeterminate: true);

        // Reports with a negative Current change nothing. For example, Current 40, Total 200 and
        // Path "a/b.gmd" set the bar to 40 of 200 and the detail to "40/200  a/b.gmd".
        var progress = new Progress<Arrowgene.Ddon.Client.GmdActions.PackProgressReport>(report =>
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (report.Current >= 0)
                {
                    TranslationProgressBar.IsIndeterminate = false;
                    TranslationProgressBar.Maximum = report.Total;
                    TranslationProgressBar.Value = report.Current;
                    TranslationProgressMessage.Text = $"Patching entries...";
                    TranslationProgressDetail.Text = $"{report.Current}/{report.Total}  {report.Path}";
                }
            });
        });

        try
        {
            // The status callback is also run on the UI thread, and its text can replace the
            // message between progress reports.
            var result = await _vm.InstallTranslationAsync(_translationUrl, _translationLang, progress,
                msg => Application.Current.Dispatcher.Invoke(() => { TranslationProgressMessage.Text = msg; }));

            // A null result means nothing failed; otherwise the list holds the paths that failed.
            if (result == null)
            {
                TranslationProgressModal.Visibility = Visibility.Collapsed;
                TranslationSuccessMessage.Text = "Translation applied successfully.";
                TranslationSuccessModal.Visibility = Visibility.Visible;
            }
            else
            {
                _pendingFailedFiles = result;
                TranslationProgressModal.Visibility = Visibility.Collapsed;

                // Only file names are shown, one bullet per line, while the full paths stay in
                // _pendingFailedFiles for the retry.
                TranslationFailedFilesList.Text = string.Join("\n",
                    result.Select(f => $"  • {Path.GetFileName(f)}"));
                TranslationRetryModal.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex)
        {
            TranslationProgressModal.Visibility = Visibility.Collapsed;
            MessageBox.Show($"Error: {ex.Message}", "Translation Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void TranslationRetryModal_Retry(object sender, RoutedEventArgs e)
    {
        // Without a failed list there is nothing to retry, so the retry panel stays as it is.
        if (_pendingFailedFiles == null || _pendingFailedFiles.Count == 0) return;

        TranslationRetryModal.Visibility = Visibility.Collapsed;
        ShowTranslationProgress("Downloading files...", indeterminate: true);

        var progress = new Progress<Arrowgene.Ddon.Client.GmdActions.PackProgressReport>(report =>
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (report.Current >= 0)
                {
                    TranslationProgressBar.IsIndeterminate = false;
                    TranslationProgressBar.Maximum = report.Total;
                    TranslationProgressBar.Value = report.Current;
                    TranslationProgressMessage.Text = $"Retrying patch...";
                    TranslationProgressDetail.Text = $"{report.Current}/{report.Total}  {report.Path}";
                }
            });
        });

        try
        {
            // Only the failed paths are passed. A non-null result replaces the list, so retries
            // repeat through the retry panel until success or cancel.
            var result = await _vm.DownloadAndRetryTranslationAsync(_pendingFailedFiles, progress,
                msg => Application.Current.Dispatcher.Invoke(() => { TranslationProgressMessage.Text = msg; }));

            if (result == null)
            {
                TranslationProgressModal.Visibility = Visibility.Collapsed;
                _pendingFailedFiles = null;
                TranslationSuccessMessage.Text = "Translation applied successfully after re-downloading files.";
                TranslationSuccessModal.Visibility = Visibility.Visible;
            }
            else
            {
                _pendingFailedFiles = result;
                TranslationProgressModal.Visibility = Visibility.Collapsed;

                TranslationFailedFilesList.Text = string.Join("\n",
                    result.Select(f => $"  • {Path.GetFileName(f)}"));
                TranslationRetryModal.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex)
        {
            TranslationProgressModal.Visibility = Visibility.Collapsed;
            MessageBox.Show($"Error: {ex.Message}", "Translation Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Text, bar value and bar mode are reset before the panel is shown, so values from an earlier
    /// run do not appear.
    /// </summary>
    private void ShowTranslationProgress(string message, bool indeterminate)
    {
        TranslationProgressMessage.Text = message;
        TranslationProgressDetail.Text = "";
        TranslationProgressBar.IsIndeterminate = indeterminate;
        TranslationProgressBar.Value = 0;
        TranslationProgressModal.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// This has no effect: unlike the other panels' background handlers, it does not hide its
    /// panel.
    /// </summary>
    private void TranslationProgressModal_Click(object sender, MouseButtonEventArgs e) { }

    private void TranslationSuccessModal_Close(object sender, RoutedEventArgs e) =>
        TranslationSuccessModal.Visibility = Visibility.Collapsed;

    private void TranslationRetryModal_Cancel(object sender, RoutedEventArgs e)
    {
        TranslationRetryModal.Visibility = Visibility.Collapsed;
        _pendingFailedFiles = null;
    }

    private void TranslationModal_Cancel(object sender, RoutedEventArgs e) =>
        TranslationModal.Visibility = Visibility.Collapsed;

    private void TranslationModalBackground_Click(object sender, MouseButtonEventArgs e) =>
        TranslationModal.Visibility = Visibility.Collapsed;

    // ── Settings modal ────────────────────────────────────────
    private async void SettingsModal_Repair(object sender, RoutedEventArgs e)
    {
        // The panel is hidden before the await, so it stays closed while the operation runs.
        SettingsModal.Visibility = Visibility.Collapsed;
        await _vm.RepairClientAsync();
    }

    private async void SettingsModal_CheckFiles(object sender, RoutedEventArgs e)
    {
        SettingsModal.Visibility = Visibility.Collapsed;
        await _vm.CheckFilesAsync();
    }


    private void SettingsModal_Cancel(object sender, RoutedEventArgs e) =>
        SettingsModal.Visibility = Visibility.Collapsed;

    private void SettingsModalBackground_Click(object sender, MouseButtonEventArgs e) =>
        SettingsModal.Visibility = Visibility.Collapsed;
}
