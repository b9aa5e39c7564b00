/*
 * Drives the launcher's main window: WPF-bound properties and commands cover client download and
 * verification, login and game launch, launcher self-update, translation patching and mod
 * management. InitializeAsync restores the saved account and install folder, starts a background
 * update check and a launcher-update check, then loads news, translation status and server
 * polling. Downloads go through VerifyAndDownloadClientAsync, which owns the shared _downloadCts
 * token source and, after success, re-applies the translation and recorded mods to the archives
 * that were replaced. _updateCheckGeneration lets a finished download win over a slower startup
 * check, and _isPatchingInProgress keeps mod and translation operations from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DDO_Launcher.Models;
using DDO_Launcher.Services;
using DDO_Launcher.Mods;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Arrowgene.Ddon.Client;
using Arrowgene.Ddon.Shared.Csv;

namespace DDO_Launcher.ViewModels
{
    public class MainViewModel : BaseViewModel
    {
        /// <summary>
        /// One client instance is shared by the news, server-health, download and translation
        /// services, by news image loading and by the account requests, so they all use the
        /// certificate rule set up in the constructor.
        /// </summary>
        private readonly HttpClient _http;
        private bool _isSetupComplete;
        private bool _isDownloading;
        private double _downloadProgress;
        private double _fileProgress;
        private bool _showDownloadBar;
        private string _installPath = "";
        private string _setupButtonText = "START";
        private bool _isClientReady;
        private int _totalPlayersOnline;
        private bool _rememberMe;
        private bool _isLoggedIn;
        private bool _isProfileOpen;
        private bool _isTranslationOpen;
        private bool _isModsOpen;
        private bool _isSettingsOpen;
        /// <summary>
        /// Set by mod install, mod re-apply, translation install and translation retry for their
        /// whole run. It is a plain bool with no lock; each method tests and sets it before its
        /// first await, so a second call made while one is still running sees it set.
        /// </summary>
        private bool _isPatchingInProgress;
        private bool _isLauncherUpdateAvailable;
        private bool _isDownloadingLauncher;
        private double _launcherDownloadProgress;
        /// <summary>
        /// Captured by the startup update check and incremented after a successful verify/download.
        /// If the generation has changed by the time the check finishes, its result is discarded.
        /// Example: the check captures 0, the user downloads and the counter becomes 1, so the
        /// check's late "needs update" no longer resets IsClientReady.
        /// </summary>
        private int _updateCheckGeneration;
        /// <summary>
        /// Token source for the verify/download run in progress, or null when none is running. Each
        /// new run cancels and replaces it, and CancelDownload cancels and clears it.
        /// </summary>
        private CancellationTokenSource? _downloadCts;
        private bool _hasInstalledMods;

        public ObservableCollection<CarouselItem> NewsCards { get; } = new();

        private string _downloadStatus = "Checking files…";
        private double _downloadMax = 100;
        private string _currentFileName = "";
        private string _downloadPercentText = "";
        /// <summary>
        /// Starts true so the Play button shows "Checking…" and stays disabled until
        /// InitializeAsync decides whether a check runs.
        /// </summary>
        private bool _isCheckingForUpdates = true;

        public ObservableCollection<ServerStatus> ServerStatuses { get; } = new();

        public NewsService NewsService { get; }
        public ServerHealthService ServerHealthService { get; }
        public ClientDownloadService ClientDownloadService { get; }
        public Services.TranslationService TranslationService { get; }
        public ICommand PlayCommand { get; }
        public ICommand StartDownloadCommand { get; }
        public ICommand CancelDownloadCommand { get; }
        public ICommand BrowsePathCommand { get; }
        public ICommand MinimizeCommand { get; }
        public ICommand CloseCommand { get; }
        public ICommand OpenNewsUrlCommand { get; }
        public ICommand OpenSecondary1NewsUrlCommand { get; }
        public ICommand OpenSecondary2NewsUrlCommand { get; }
        public ICommand OpenWebsiteCommand { get; }
        public ICommand UpdateLauncherCommand { get; }

        private string _account = "";
        private string _password = "";
        private string _profileTooltip = "Not logged in";
        private string _loginStatus = "";
        private string _translationTooltip = "Translation: not installed";
        /// <summary>
        /// Starts with the same colour used for the "not installed" state in
        /// CheckAndApplyTranslationAsync.
        /// </summary>
        private SolidColorBrush _translationIconColor = new SolidColorBrush(Color.FromRgb(244, 67, 54));
        /// <summary>
        /// Entries parsed by the last InstallTranslationAsync call.
        /// DownloadAndRetryTranslationAsync packs a subset of them again and throws while this is
        /// still null.
        /// </summary>
        private List<Arrowgene.Ddon.Shared.Csv.GmdCsv.Entry>? _lastTranslationEntries;
        private string _launcherDownloadStatus = "";

        public bool HasInstalledMods
        {
            get => _hasInstalledMods;
            set => SetProperty(ref _hasInstalledMods, value);
        }

        public ObservableCollection<InstalledMod> InstalledMods { get; } = new();

        private string _modsStatusText = "";
        public string ModsStatusText
        {
            get => _modsStatusText;
            set => SetProperty(ref _modsStatusText, value);
        }

        /// <summary>
        /// Language that goes with _lastTranslationEntries; both are set together in
        /// InstallTranslationAsync.
        /// </summary>
        private string _lastTranslationLanguage = "English";

        public MainViewModel()
        {
            var httpHandler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (message, cert, chain, sslPolicyErrors) =>
                {
                    if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
                        return true;

                    var host = message?.RequestUri?.Host ?? "";
                    if (host == "localhost" || host == "127.0.0.1")
                        return true;

                    return false;
                }
            };
            _http = new HttpClient(httpHandler);
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("SyteNor_Launcher/2.0");

            // Async lambdas inside RelayCommand are not awaited by the command itself, so the
            // command returns at the first await of the action.
            PlayCommand = new RelayCommand(async _ => await PlayButtonActionAsync());
            StartDownloadCommand = new RelayCommand(async _ => await StartDownloadAsync());
            CancelDownloadCommand = new RelayCommand(_ => CancelDownload());
            BrowsePathCommand = new RelayCommand(_ => BrowseInstallPath());
            // Minimizes the application's main window rather than any window the command was
            // raised from.
            MinimizeCommand = new RelayCommand(_ => Application.Current.MainWindow.WindowState = System.Windows.WindowState.Minimized);
            CloseCommand = new RelayCommand(_ => Application.Current.Shutdown());
            OpenNewsUrlCommand = new RelayCommand(_ => OpenNewsUrl(FeaturedItem?.NewsUrl));
            OpenSecondary1NewsUrlCommand = new RelayCommand(_ => OpenNewsUrl(SecondaryItem1?.NewsUrl));
            OpenSecondary2NewsUrlCommand = new RelayCommand(_ => OpenNewsUrl(SecondaryItem2?.NewsUrl));
            OpenWebsiteCommand = new RelayCommand(_ => OpenWebsite());
            UpdateLauncherCommand = new RelayCommand(async _ => await DownloadAndSwapLauncherAsync());
            NewsService = new NewsService(_http);
            ServerHealthService = new ServerHealthService(_http);
            ClientDownloadService = new ClientDownloadService(_http);
            TranslationService = new Services.TranslationService(_http);
            // The sum is recomputed on every add, remove or reset of ServerStatuses. A LoginNum
            // change on an item already in the collection raises no CollectionChanged, so it shows
            // up only at the next change to the collection itself.
            ServerStatuses.CollectionChanged += (_, _) =>
                TotalPlayersOnline = ServerStatuses.Sum(s => s.LoginNum);
        }

        public string InstallPath
        {
            get => _installPath;
            set
            {
                // SetProperty reports whether the value changed, so the setting is saved only when
                // the path actually differs from the current one.
                if (SetProperty(ref _installPath, value))
                {
                    AppSettings.InstallPath = value;
                    AppSettings.Save();
                }
            }
        }
        public bool IsSetupComplete { get => _isSetupComplete; set => SetProperty(ref _isSetupComplete, value); }
        public string SetupButtonText { get => _setupButtonText; set => SetProperty(ref _setupButtonText, value); }
        /// <summary>
        /// These three are computed from NewsCards and raise no notification when the collection
        /// changes; LoadNewsCardsAsync raises them by hand after refilling it.
        /// </summary>
        public CarouselItem? FeaturedItem => NewsCards.Count > 0 ? NewsCards[0] : null;
        public CarouselItem? SecondaryItem1 => NewsCards.Count > 1 ? NewsCards[1] : null;
        public CarouselItem? SecondaryItem2 => NewsCards.Count > 2 ? NewsCards[2] : null;
        /// <summary>
        /// PlayButtonText depends on this flag, so its change is announced here as well.
        /// </summary>
        public bool IsDownloading { get => _isDownloading; set { SetProperty(ref _isDownloading, value); OnPropertyChanged(nameof(PlayButtonText)); } }
        public string DownloadStatus { get => _downloadStatus; set => SetProperty(ref _downloadStatus, value); }
        public double DownloadProgress { get => _downloadProgress; set => SetProperty(ref _downloadProgress, value); }
        public double DownloadMax { get => _downloadMax; set => SetProperty(ref _downloadMax, value); }
        public string CurrentFileName { get => _currentFileName; set => SetProperty(ref _currentFileName, value); }
        public double FileProgress { get => _fileProgress; set => SetProperty(ref _fileProgress, value); }
        public string DownloadPercentText { get => _downloadPercentText; set => SetProperty(ref _downloadPercentText, value); }
        public bool ShowDownloadBar { get => _showDownloadBar; set => SetProperty(ref _showDownloadBar, value); }
        /// <summary>
        /// Precedence is downloading, then checking, then ready. Example: while a download runs and
        /// a check is also pending, the text is "Cancel"; once both end with the client not ready,
        /// it becomes "Update".
        /// </summary>
        public string PlayButtonText
        {
            get
            {
                if (IsDownloading) return "Cancel";
                if (IsCheckingForUpdates) return "Checking…";
                if (IsClientReady) return "Play";
                return "Update";
            }
        }
        /// <summary>
        /// Only the update check disables the button; during a download it stays pressable so it
        /// can act as Cancel.
        /// </summary>
        public bool CanPressPlayButton => !IsCheckingForUpdates;
        public bool IsCheckingForUpdates
        {
            get => _isCheckingForUpdates;
            set
            {
                if (SetProperty(ref _isCheckingForUpdates, value))
                {
                    OnPropertyChanged(nameof(PlayButtonText));
                    OnPropertyChanged(nameof(CanPressPlayButton));
                }
            }
        }
        /// <summary>
        /// Also announces PlayButtonText, which switches between "Play" and "Update" on this flag.
        /// </summary>
        public bool IsClientReady { get => _isClientReady; set { SetProperty(ref _isClientReady, value); OnPropertyChanged(nameof(PlayButtonText)); } }
        public int TotalPlayersOnline { get => _totalPlayersOnline; set => SetProperty(ref _totalPlayersOnline, value); }

        /// <summary>
        /// AccountDisplayText is derived from Account and is announced on every assignment.
        /// </summary>
        public string Account { get => _account; set { SetProperty(ref _account, value); OnPropertyChanged(nameof(AccountDisplayText)); } }
        public string Password { get => _password; set => SetProperty(ref _password, value); }
        public bool RememberMe { get => _rememberMe; set => SetProperty(ref _rememberMe, value); }
        /// <summary>
        /// A whitespace-only account displays as an empty string instead of the blanks.
        /// </summary>
        public string AccountDisplayText
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Account))
                    return Account;
                return "";
            }
        }
        public string ProfileTooltip { get => _profileTooltip; set => SetProperty(ref _profileTooltip, value); }
        public string LoginStatus { get => _loginStatus; set => SetProperty(ref _loginStatus, value); }
        public bool IsLoggedIn
        {
            get => _isLoggedIn;
            // Tooltip and status are built from the current Account, so Account has to be assigned
            // before this flag; InitializeAsync and LoginAsync both follow that order.
            set { SetProperty(ref _isLoggedIn, value); ProfileTooltip = value ? $"Logged in as: {Account}" : "Not logged in"; LoginStatus = value ? $"Logged in as {Account}" : ""; }
        }
        public string TranslationTooltip { get => _translationTooltip; set => SetProperty(ref _translationTooltip, value); }
        public SolidColorBrush TranslationIconColor { get => _translationIconColor; set => SetProperty(ref _translationIconColor, value); }
        public bool IsProfileOpen { get => _isProfileOpen; set => SetProperty(ref _isProfileOpen, value); }
        public bool IsTranslationOpen { get => _isTranslationOpen; set => SetProperty(ref _isTranslationOpen, value); }
        public bool IsModsOpen { get => _isModsOpen; set => SetProperty(ref _isModsOpen, value); }
        public bool IsSettingsOpen { get => _isSettingsOpen; set => SetProperty(ref _isSettingsOpen, value); }
        public bool IsLauncherUpdateAvailable { get => _isLauncherUpdateAvailable; set => SetProperty(ref _isLauncherUpdateAvailable, value); }
        /// <summary>
        /// The update button text, its enabled state and the progress visibility all derive from
        /// this flag, so all three are announced with it.
        /// </summary>
        public bool IsDownloadingLauncher { get => _isDownloadingLauncher; set { SetProperty(ref _isDownloadingLauncher, value); OnPropertyChanged(nameof(LauncherUpdateButtonText)); OnPropertyChanged(nameof(CanUpdateLauncher)); OnPropertyChanged(nameof(ShowLauncherProgress)); } }
        public double LauncherDownloadProgress { get => _launcherDownloadProgress; set => SetProperty(ref _launcherDownloadProgress, value); }
        public string LauncherDownloadStatus { get => _launcherDownloadStatus; set => SetProperty(ref _launcherDownloadStatus, value); }
        public bool ShowLauncherProgress => IsDownloadingLauncher;
        public bool CanUpdateLauncher => !IsDownloadingLauncher;
        public string LauncherUpdateButtonText => IsDownloadingLauncher ? "Downloading…" : "Update Now";

        /// <summary>
        /// Order matters: saved credentials first, so the login tooltip has the account name, then
        /// the install folder decision that sets the check state, then news, translation status and
        /// server polling. Each of the last three is wrapped so a failure in one does not stop the
        /// rest.
        /// </summary>
        public async Task InitializeAsync()
        {
            // Credentials are restored only when both parts were saved; IsLoggedIn here reflects
            // saved values, not a server round trip.
            if (!string.IsNullOrWhiteSpace(AppSettings.AccountText) && !string.IsNullOrWhiteSpace(AppSettings.PasswordText))
            {
                Account = AppSettings.AccountText;
                Password = AppSettings.PasswordText;
                IsLoggedIn = true;
            }

            var savedPath = AppSettings.InstallPath;
            // The saved folder is used only while it still exists; otherwise the launcher falls
            // back to its own folder or to Documents.
            if (!string.IsNullOrEmpty(savedPath) && Directory.Exists(savedPath))
            {
                InstallPath = savedPath;
                IsSetupComplete = true;
                SetupButtonText = "START";

                // The background update check runs only when this marker file is present in the
                // install folder; without it IsClientReady stays false and the button offers
                // "Update".
                var completeMarker = Path.Combine(InstallPath, ".install_complete");
                if (File.Exists(completeMarker))
                {
                    // Captured before the task starts so the result can be compared with the
                    // counter when the check completes.
                    var myGeneration = _updateCheckGeneration;
                    IsCheckingForUpdates = true;
                    _ = Task.Run(async () =>
                    {
                        var checkWatch = System.Diagnostics.Stopwatch.StartNew();
                        try
                        {
                            // The last sync timestamp is passed in so the service can compare
                            // against the previous successful sync.
                            var result = await ClientDownloadService.CheckForUpdatesAsync(
                                AppSettings.LastSyncTimestamp);
                            checkWatch.Stop();
                            LauncherLog.Info(
                                $"startup check: {checkWatch.Elapsed.TotalSeconds:F1}s, " +
                                $"needsUpdate={result.NeedsUpdate}, " +
                                $"patchFiles={result.NewerPatchPaths.Count}, " +
                                $"listing={(ClientDownloadService.ManifestGeneratedAt is { } mg ? $"manifest {mg:yyyy-MM-dd HH:mm:ss}Z" : "directory walk")}");

                            // A download that finished meanwhile has already set IsClientReady and
                            // the sync timestamp, so the older result is dropped.
                            if (myGeneration != _updateCheckGeneration) return;
                            IsClientReady = !result.NeedsUpdate;
                            // The timestamp advances only when nothing needs updating, stored in
                            // round-trip "O" format so it parses back to the same instant.
                            if (!result.NeedsUpdate && result.MaxLastModified is { } newTs)
                            {
                                AppSettings.LastSyncTimestamp = newTs.ToString("O");
                                AppSettings.Save();
                            }
                        }
                        catch (Exception ex)
                        {
                            checkWatch.Stop();
                            LauncherLog.Warn($"startup check failed after {checkWatch.Elapsed.TotalSeconds:F1}s: {ex.Message}");
                            if (myGeneration != _updateCheckGeneration) return;
                            // When the check itself fails, the client is treated as ready, so Play
                            // stays usable with whatever files are on disk.
                            IsClientReady = true;
                        }
                        finally
                        {
                            // Runs even when the result was discarded as stale, so the button
                            // never stays stuck on "Checking…".
                            IsCheckingForUpdates = false;
                        }
                    });
                }
                else
                {
                    IsCheckingForUpdates = false;
                }

                // Fire-and-forget check for a newer launcher; the flag is set through the
                // dispatcher because this runs on a pool thread, and any failure just leaves the
                // banner hidden.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        if (await ClientDownloadService.CheckForLauncherUpdateAsync())
                            Application.Current.Dispatcher.Invoke(() => IsLauncherUpdateAvailable = true);
                    }
                    catch { }
                });
            }
            else
            {
                // With no usable saved folder, a copy of the game executable beside the launcher
                // makes the launcher's own folder the install path.
                var exeDir = AppContext.BaseDirectory;
                if (File.Exists(Path.Combine(exeDir, "ddo.exe")))
                {
                    InstallPath = exeDir;
                    IsSetupComplete = true;
                    SetupButtonText = "START";
                    IsCheckingForUpdates = false;
                }
                else
                {
                    // Assigning through InstallPath also saves Documents as the install path, so
                    // on the next start the saved-path branch is taken because that folder exists.
                    InstallPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                    IsSetupComplete = false;
                    SetupButtonText = "SELECT FOLDER & START";
                    IsCheckingForUpdates = false;
                }
            }

            try { await LoadNewsCardsAsync(); } catch { }
            try { await CheckAndApplyTranslationAsync(); } catch { }
            // Polling is started without awaiting, so InitializeAsync completes while
            // ServerStatuses keeps being updated in the background.
            try { _ = Task.Run(async () => await ServerHealthService.StartPollingAsync(ServerStatuses)); } catch { }
        }

        public void BrowseInstallPath()
        {
            // A file dialog is used to pick a folder: CheckFileExists is off and a placeholder
            // file name is prefilled, so the user can confirm while inside the wanted folder and
            // only the directory part of the returned path is kept.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Select your DDON installation folder (pick any file inside it)",
                Filter = "All Files|*.*",
                CheckFileExists = false,
                FileName = "Select Folder",
                InitialDirectory = !string.IsNullOrEmpty(InstallPath) ? InstallPath : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            };
            if (dialog.ShowDialog() == true)
            {
                var dir = Path.GetDirectoryName(dialog.FileName);
                if (dir != null) InstallPath = dir;
            }
        }

        /// <summary>
        /// Cancels the running download, if any, and resets the progress UI at once rather than
        /// waiting for the download task to unwind; VerifyAndDownloadClientAsync then sees the
        /// cancellation and leaves _downloadCts alone because it no longer matches.
        /// </summary>
        public void CancelDownload()
        {
            _downloadCts?.Cancel();
            _downloadCts?.Dispose();
            _downloadCts = null;
            CurrentFileName = "";
            DownloadPercentText = "";
            IsDownloading = false;
            ShowDownloadBar = false;
        }

        /// <summary>
        /// First-time setup path: checks the chosen folder, saves it, downloads and verifies the
        /// client, then refreshes translation status.
        /// </summary>
        public async Task StartDownloadAsync()
        {
            if (string.IsNullOrEmpty(InstallPath) || !Directory.Exists(InstallPath))
            {
                System.Windows.MessageBox.Show("Please select a valid install folder first.", "Setup",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            AppSettings.InstallPath = InstallPath;
            AppSettings.Save();
            IsSetupComplete = true;
            SetupButtonText = "DOWNLOADING…";

            await VerifyAndDownloadClientAsync();
            await CheckAndApplyTranslationAsync();

            // Set after the awaits regardless of outcome, because VerifyAndDownloadClientAsync
            // catches cancellation and errors itself and reports them through CurrentFileName.
            SetupButtonText = "COMPLETE";
        }

        /// <summary>
        /// Fetches up to three news items and downloads their images before putting them into
        /// NewsCards; when no items come back, a single welcome card is shown instead.
        /// </summary>
        private async Task LoadNewsCardsAsync()
        {
            var items = await NewsService.FetchLatestNewsItemsAsync(3);

            if (items.Count > 0)
            {
                // Images load in parallel; a failed image download leaves that item's CachedImage
                // unset but keeps the item.
                await Task.WhenAll(items.Where(it => !string.IsNullOrWhiteSpace(it.ImageUrl)).Select(async it =>
                {
                    try
                    {
                        var bytes = await _http.GetByteArrayAsync(it.ImageUrl);
                        var bmp = new BitmapImage();
                        using (var ms = new MemoryStream(bytes))
                        {
                            bmp.BeginInit();
                            bmp.StreamSource = ms;
                            // OnLoad makes EndInit read the whole stream, so the MemoryStream can
                            // be disposed right after; Freeze then allows the bitmap created on a
                            // pool thread to be used by the UI.
                            bmp.CacheOption = BitmapCacheOption.OnLoad;
                            bmp.EndInit();
                        }
                        bmp.Freeze();
                        it.CachedImage = bmp;
                    }
                    catch { }
                }));

                // The collection is replaced only after all image downloads finished, so the cards
                // appear with their images already attached.
                NewsCards.Clear();
                foreach (var it in items) NewsCards.Add(it);
            }
            else
            {
                NewsCards.Clear();
                NewsCards.Add(new CarouselItem(
                    date: DateTime.Now.ToString("MMMM dd, yyyy"),
                    title: "Welcome to SyteNor",
                    body: "Download the client and join the adventure.",
                    imageUrl: "",
                    newsUrl: "https://game-server.example/"));
            }

            // The featured and secondary items are derived from NewsCards, so they are announced
            // after the refill.
            OnPropertyChanged(nameof(FeaturedItem));
            OnPropertyChanged(nameof(SecondaryItem1));
            OnPropertyChanged(nameof(SecondaryItem2));
        }

        /// <summary>
        /// Opens the URL with the shell's default handler; empty URLs are ignored and a failure to
        /// start is swallowed.
        /// </summary>
        private static void OpenNewsUrl(string? url)
        {
            if (!string.IsNullOrWhiteSpace(url))
            {
                try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
            }
        }

        private static void OpenWebsite()
        {
            try { Process.Start(new ProcessStartInfo(ServerConfig.DLBaseUrl) { UseShellExecute = true }); } catch { }
        }

        /// <summary>
        /// Runs one verify/download pass with a fresh token source. On success it marks the client
        /// ready, invalidates any pending startup check, records the newest server timestamp,
        /// copies the launcher into the game folder and re-applies translation and mods to the
        /// archives that were downloaded.
        /// </summary>
        private async Task VerifyAndDownloadClientAsync()
        {
            // Any previous run is cancelled first; the new source is kept in a local so the
            // finally block disposes this run's source even if _downloadCts is replaced meanwhile.
            _downloadCts?.Cancel();
            _downloadCts?.Dispose();
            _downloadCts = new CancellationTokenSource();
            var cts = _downloadCts;
            var ct = cts.Token;
            IsDownloading = true;

            // An empty InstallPath falls back to the launcher's folder, and the folder is created
            // if it does not exist yet.
            var installDir = string.IsNullOrEmpty(InstallPath) ? AppContext.BaseDirectory : InstallPath;
            Directory.CreateDirectory(installDir);
            var progress = CreateProgressHandler();

            try
            {
                // The service returns the paths of files it actually downloaded; these drive the
                // selective translation and mod re-apply below.
                var downloadedFiles = await ClientDownloadService.VerifyAndDownloadAsync(
                    installDir, progress, ct, lastSyncUtc: ClientDownloadService.ParseSyncTimestamp(AppSettings.LastSyncTimestamp));
                IsClientReady = true;
                Interlocked.Increment(ref _updateCheckGeneration);
                // Uses the newest server modification time seen by the service when available,
                // otherwise the current UTC time.
                var max = ClientDownloadService.CachedMaxLastModified is { } ts ? ts : DateTime.UtcNow;
                AppSettings.LastSyncTimestamp = max.ToString("O");
                AppSettings.Save();
                // Translation is re-applied before mods, so mod files are written after the
                // translated archives are repacked.
                CopyLauncherToGameFolder(installDir);
                await ReapplyTranslationToDownloadedArcsAsync(downloadedFiles, installDir);
                await ReapplyModsToDownloadedArcsAsync(downloadedFiles, installDir);
            }
            catch (OperationCanceledException)
            {
                // Cancellation leaves the sync timestamp unchanged, so the next check still
                // compares against the previous successful sync.
                CurrentFileName = "Download cancelled";
                DownloadPercentText = "";
            }
            catch (Exception ex)
            {
                CurrentFileName = $"Error: {ex.Message}";
                DownloadPercentText = "Failed";
                DownloadStatus = ex.Message;
                {
                    // The error path still records a sync timestamp, the same way as the success
                    // path.
                    var max = ClientDownloadService.CachedMaxLastModified is { } ts ? ts : DateTime.UtcNow;
                    AppSettings.LastSyncTimestamp = max.ToString("O");
                    AppSettings.Save();
                }
                try
                {
                    var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyteNor");
                    Directory.CreateDirectory(dir);
                    // Appends the full exception, including stack trace, to a log file under the
                    // user's local application data folder; a failure to write the log is ignored.
                    File.AppendAllText(Path.Combine(dir, "launcher_error.log"),
                        $"[{DateTime.UtcNow:O}] Download error: {ex}\n");
                }
                catch { }
            }
            finally
            {
                IsDownloading = false;
                // An error message is left visible with the bar still shown; any other outcome
                // clears the progress display.
                if (string.IsNullOrEmpty(CurrentFileName) || !CurrentFileName.StartsWith("Error"))
                {
                    ShowDownloadBar = false;
                    DownloadPercentText = "";
                    CurrentFileName = "";
                }
                cts.Dispose();
                // A download started after this one was cancelled keeps its own token source.
                if (_downloadCts == cts)
                    _downloadCts = null;
            }
        }

        /// <summary>
        /// Only updates the translation tooltip and icon colour; it does not patch files. Nothing
        /// is shown when no patch URL has been chosen, and the server request is made before the
        /// first-install flag is tested.
        /// </summary>
        private async Task CheckAndApplyTranslationAsync()
        {
            var patchUrl = AppSettings.TranslationPatchUrl;
            if (string.IsNullOrEmpty(patchUrl)) return;
            try
            {
                // The service's result is negated, so hasUpdate is true when CheckForUpdateAsync
                // returns false for the stored ETag.
                var hasUpdate = !await TranslationService.CheckForUpdateAsync(patchUrl, AppSettings.InstalledTranslationPatchETag);
                // A translation never installed shows "not installed" whatever the server reports.
                if (!AppSettings.FirstInstalledTranslation)
                {
                    TranslationTooltip = "Translation: not installed";
                    TranslationIconColor = new SolidColorBrush(Color.FromRgb(244, 67, 54));
                    return;
                }
                if (hasUpdate)
                {
                    TranslationTooltip = "Translation update available";
                    TranslationIconColor = new SolidColorBrush(Color.FromRgb(255, 193, 7));
                    return;
                }
                TranslationTooltip = "Translation: up to date";
                TranslationIconColor = new SolidColorBrush(Color.FromRgb(224, 224, 224));
            }
            catch
            {
                // A failed check displays the same "up to date" state as a successful one.
                TranslationTooltip = "Translation: up to date";
                TranslationIconColor = new SolidColorBrush(Color.FromRgb(224, 224, 224));
            }
        }

        /// <summary>
        /// Repacks translation text only into archives that the last download replaced, because
        /// those files came back from the server without the translation. Skipped when nothing was
        /// downloaded, no translation was ever installed, or no patch URL is stored.
        /// </summary>
        private async Task ReapplyTranslationToDownloadedArcsAsync(List<string> downloadedPaths, string installDir)
        {
            if (downloadedPaths.Count == 0) return;
            if (!AppSettings.FirstInstalledTranslation) return;
            var patchUrl = AppSettings.TranslationPatchUrl;
            if (string.IsNullOrEmpty(patchUrl)) return;

            // Archives are matched by file name alone, case-insensitively. Example: a download of
            // "a/stage.ARC" makes every entry whose ArcPath ends in "stage.arc" count, whatever
            // its folder.
            var downloadedArcNames = downloadedPaths
                .Where(p => p.EndsWith(".arc", StringComparison.OrdinalIgnoreCase))
                .Select(p => Path.GetFileName(p))
                .Where(n => !string.IsNullOrEmpty(n))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            if (downloadedArcNames.Count == 0) return;

            var language = AppSettings.TranslationLanguage;
            // With no saved language, the patch URL decides: one ending in "main/gmd.csv" is
            // packed as Japanese, anything else as English.
            if (string.IsNullOrEmpty(language))
                language = patchUrl.EndsWith("main/gmd.csv") ? "Japanese" : "English";

            CurrentFileName = "Re-applying translation…";
            DownloadStatus = "";

            try
            {
                using var stream = await TranslationService.DownloadTranslationAsync(patchUrl);
                var gmdCsv = new Arrowgene.Ddon.Shared.Csv.GmdCsv();
                var entries = gmdCsv.Read(stream);

                // Entries without an ArcPath are dropped, and the rest are kept only when their
                // archive is among the downloaded names.
                var relevantEntries = entries
                    .Where(e => !string.IsNullOrEmpty(e.ArcPath) && downloadedArcNames.Contains(Path.GetFileName(e.ArcPath)))
                    .ToList();

                if (relevantEntries.Count == 0) return;

                var romDir = Path.Combine(installDir, "nativePC", "rom");

                // Packing runs on a pool thread with no progress reporting, so the UI stays
                // responsive while archives are rewritten.
                await Task.Run(() =>
                {
                    Arrowgene.Ddon.Client.GmdActions.Pack(relevantEntries, romDir, language, null);
                });
            }
            catch (Exception ex)
            {
                // A failed re-apply shows the "update available" colour and asks the user to
                // reinstall, and the exception is appended to the log file.
                TranslationTooltip = "Translation: re-apply failed — reinstall translation";
                TranslationIconColor = new SolidColorBrush(Color.FromRgb(255, 193, 7));
                try
                {
                    var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyteNor");
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "launcher_error.log"),
                        $"[{DateTime.UtcNow:O}] Translation re-apply error: {ex}\n");
                }
                catch { }
            }
        }

        /// <summary>
        /// Uses IsNullOrWhiteSpace, while several other methods test IsNullOrEmpty, so a
        /// whitespace-only InstallPath resolves to the launcher folder here but is used as-is
        /// there.
        /// </summary>
        private string ResolveInstallDirectory()
        {
            if (!string.IsNullOrWhiteSpace(InstallPath)) return InstallPath;
            return AppContext.BaseDirectory;
        }

        /// <summary>
        /// Reloads the mod list from disk and clears the old status text before showing the panel.
        /// </summary>
        public void OpenMods()
        {
            RefreshInstalledMods();
            ModsStatusText = "";
            IsModsOpen = true;
        }

        public void CloseMods() => IsModsOpen = false;

        /// <summary>
        /// Rebuilds the list from ModStore each time instead of editing it in place, so the panel
        /// always matches what is recorded for the current install folder.
        /// </summary>
        public void RefreshInstalledMods()
        {
            InstalledMods.Clear();
            foreach (var mod in ModStore.Enumerate(ResolveInstallDirectory()))
                InstalledMods.Add(mod);
            HasInstalledMods = InstalledMods.Count > 0;
        }

        /// <summary>
        /// Only drops the mod from ModStore after confirmation; the game files it changed stay as
        /// they are until an update replaces them.
        /// </summary>
        public void RemoveMod(InstalledMod mod)
        {
            var confirm = System.Windows.MessageBox.Show(
                $"Remove \"{mod.DisplayName}\"?\n\nIt will no longer be re-applied. Run Update to restore the server's versions of the files it changed.",
                "Remove Mod", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes) return;
            ModStore.Remove(mod);
            RefreshInstalledMods();
            ModsStatusText = $"Removed \"{mod.DisplayName}\".";
        }

        /// <summary>
        /// Re-applies every recorded mod on request. Unlike InstallModAsync, a busy state is
        /// reported with a message box instead of an exception.
        /// </summary>
        public async Task ReapplyAllModsAsync()
        {
            if (_isPatchingInProgress)
            {
                System.Windows.MessageBox.Show("Another patch operation is already in progress.",
                    "Mods", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            _isPatchingInProgress = true;
            try
            {
                ModsStatusText = "Re-applying mods…";
                // An empty download list with force set asks SelectForReplay for every mod; status
                // goes to the mods panel instead of the download file label.
                var count = await ReapplyModsToDownloadedArcsAsync(new List<string>(), ResolveInstallDirectory(), force: true, status: msg => ModsStatusText = msg);
                ModsStatusText = count == 0 ? "No mods to re-apply." : $"Re-applied {count} mod(s).";
            }
            finally
            {
                _isPatchingInProgress = false;
            }
        }

        /// <summary>
        /// Installs recorded mods again after files were replaced and returns how many succeeded.
        /// Without force it does nothing when no files were downloaded; the choice of mods is left
        /// to ModStore.SelectForReplay.
        /// </summary>
        public async Task<int> ReapplyModsToDownloadedArcsAsync(List<string> downloadedPaths, string installDir, bool force = false, Action<string>? status = null)
        {
            // Routes progress text to the caller's callback when one is given, otherwise to the
            // download bar's file label.
            void ReportStatus(string text)
            {
                if (status != null)
                    status(text);
                else
                    CurrentFileName = text;
            }

            var mods = ModStore.Enumerate(installDir);
            if (mods.Count == 0) return 0;
            if (!force && downloadedPaths.Count == 0) return 0;

            var selected = ModStore.SelectForReplay(mods, downloadedPaths, force);
            if (selected.Count == 0) return 0;

            var nativePcPath = Path.Combine(installDir, "nativePC");
            var modManager = new ModManager();

            var failures = new List<string>();
            int applied = 0;
            // Mods install one after another with a single ModManager; a failure is recorded and
            // the loop continues. Example: three selected, one throws, so 2 is returned and the
            // status reads "Error: 1 mod(s) failed to re-apply".
            foreach (var mod in selected)
            {
                ReportStatus($"Re-applying mod: {mod.DisplayName}…");
                try
                {
                    // NullProgress discards the name and author reports, which are only needed
                    // when a mod is first installed.
                    await modManager.InstallMod(mod.ZipPath, NullProgress<ModInstallProgress>.Instance, nativePcPath);
                    applied++;
                }
                catch (Exception ex)
                {
                    failures.Add($"{mod.DisplayName}: {ex.Message}");
                }
            }

            if (failures.Count > 0)
            {
                ReportStatus($"Error: {failures.Count} mod(s) failed to re-apply");
                LogLauncherError("Mod re-apply error: " + string.Join(" | ", failures));
            }

            return applied;
        }

        /// <summary>
        /// Progress sink that ignores every report, shared through one static instance per type
        /// argument.
        /// </summary>
        private sealed class NullProgress<T> : IProgress<T>
        {
            public static readonly NullProgress<T> Instance = new NullProgress<T>();
            public void Report(T value) { }
        }

        /// <summary>
        /// Appends one timestamped line to the launcher error log under local application data; any
        /// I/O failure is ignored so logging never interrupts the caller.
        /// </summary>
        private static void LogLauncherError(string message)
        {
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyteNor");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "launcher_error.log"), $"[{DateTime.UtcNow:O}] {message}\n");
            }
            catch { }
        }

        /// <summary>
        /// Posts the credentials as JSON to the account endpoint; a response with a non-empty Token
        /// counts as success, saves the account and password to settings and, when launchGame is
        /// set, starts the game with that token.
        /// </summary>
        public async Task<bool> LoginAsync(string account, string password, bool launchGame = true)
        {
            var payload = new { Service = "login", Account = account, Password = password, Email = "", Provider = "Legacy" };
            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            try
            {
                var resp = await _http.PostAsync("http://" + ServerConfig.DLIP + ":" + ServerConfig.DLPort + ServerConfig.AccountApiPath, content);
                var json = await resp.Content.ReadAsStringAsync();
                // Default System.Text.Json options match property names case-sensitively, so the
                // response must use the exact names Error, Message and Token.
                var result = JsonSerializer.Deserialize<ServerResponse>(json);

                if (result != null && !string.IsNullOrEmpty(result.Token))
                {
                    Account = account;
                    Password = password;
                    IsLoggedIn = true;
                    LoginStatus = $"Logged in as {account}";
                    AppSettings.AccountText = account;
                    AppSettings.PasswordText = password;
                    AppSettings.Save();
                    if (launchGame)
                    {
                        await LaunchGameAsync(result.Token);
                    }
                    return true;
                }
                else
                {
                    // A server Error takes precedence; otherwise Message is shown, falling back to
                    // "Unknown error" when the body deserialized to null.
                    if (result?.Error != null)
                    {
                        LoginStatus = $"Login failed: {result.Error}";
                        MessageBox.Show(result.Error, "Login Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                        return false;
                    }
                    LoginStatus = "Login failed: unknown error";
                    MessageBox.Show(result?.Message ?? "Unknown error", "Login", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (HttpRequestException ex)
            {
                LoginStatus = $"Login failed: {ex.Message}";
                MessageBox.Show($"Server not reachable!\nError: {ex.Message}", "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return false;
        }

        /// <summary>
        /// Same request shape as LoginAsync with Service set to "create"; a returned token logs the
        /// user in and saves the credentials, but the game is not launched. Blank account or
        /// password is rejected before any request.
        /// </summary>
        public async Task<bool> RegisterAsync(string account, string password, string email)
        {
            if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(password))
            {
                LoginStatus = "Account and password required";
                return false;
            }
            var payload = new { Service = "create", Account = account, Password = password, Email = email, Provider = "Legacy" };
            var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            try
            {
                var resp = await _http.PostAsync("http://" + ServerConfig.DLIP + ":" + ServerConfig.DLPort + ServerConfig.AccountApiPath, content);
                var json = await resp.Content.ReadAsStringAsync();
                var result = JsonSerializer.Deserialize<ServerResponse>(json);

                if (result != null && !string.IsNullOrEmpty(result.Token))
                {
                    Account = account;
                    Password = password;
                    IsLoggedIn = true;
                    LoginStatus = $"Logged in as {account}";
                    AppSettings.AccountText = account;
                    AppSettings.PasswordText = password;
                    AppSettings.Save();
                    return true;
                }

                if (result?.Error != null)
                {
                    LoginStatus = $"Registration failed: {result.Error}";
                    MessageBox.Show(result.Error, "Registration Failed", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                LoginStatus = "Registration failed";
                MessageBox.Show(result?.Message ?? "Unknown error", "Register", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }
            catch (HttpRequestException ex)
            {
                LoginStatus = $"Registration failed: {ex.Message}";
                MessageBox.Show($"Server not reachable!\nError: {ex.Message}", "Connection Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>
        /// One button, four outcomes: cancel a running download, ignore presses during the update
        /// check, log in and launch when the client is ready, or start a download otherwise.
        /// Missing credentials or a failed login open the profile panel.
        /// </summary>
        private async Task PlayButtonActionAsync()
        {
            if (IsDownloading)
            {
                CancelDownload();
                return;
            }

            if (IsCheckingForUpdates) return;

            if (IsClientReady)
            {
                if (string.IsNullOrWhiteSpace(Account) || string.IsNullOrWhiteSpace(Password))
                {
                    IsProfileOpen = true;
                    return;
                }
                if (!await LoginAndLaunchAsync())
                {
                    IsProfileOpen = true;
                }
            }
            else
            {
                await VerifyAndDownloadClientAsync();
            }
        }

        private async Task<bool> LoginAndLaunchAsync()
        {
            return await LoginAsync(Account, Password, launchGame: true);
        }

        /// <summary>
        /// Downloads the new launcher to a fixed temp path, moves the running executable aside to
        /// ".old", moves the new file into its place, starts it and shuts this instance down. A
        /// failure of the first move is ignored; if the old file is then still in place, the second
        /// move throws and the error dialog is shown.
        /// </summary>
        private async Task DownloadAndSwapLauncherAsync()
        {
            IsDownloadingLauncher = true;
            LauncherDownloadStatus = "Downloading launcher…";

            try
            {
                var newExePath = Path.Combine(Path.GetTempPath(), "DDO_Launcher.exe");
                var oldExePath = Environment.ProcessPath!;
                var oldExeBackupPath = oldExePath + ".old";

                // Progress<int> raises its callback on the context it was created on, so these
                // properties are set from the UI thread.
                var progress = new Progress<int>(pct =>
                {
                    LauncherDownloadProgress = pct;
                    LauncherDownloadStatus = $"Downloading launcher… {pct}%";
                });

                await ClientDownloadService.DownloadNewLauncherAsync(newExePath, progress);

                LauncherDownloadStatus = "Installing…";

                try { File.Move(oldExePath, oldExeBackupPath); }
                catch { }

                File.Move(newExePath, oldExePath);

                Process.Start(new ProcessStartInfo(oldExePath) { UseShellExecute = true });
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                IsDownloadingLauncher = false;
                LauncherDownloadStatus = "";
                System.Windows.MessageBox.Show($"Launcher update failed: {ex.Message}", "Update Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Starts the game synchronously and shuts the launcher down; the Task return only fits the
        /// async call site. Only "file not found" is handled here, other start failures propagate
        /// to the caller.
        /// </summary>
        private Task LaunchGameAsync(string token)
        {
            try
            {
                var exe = Path.Combine(InstallPath, "ddo.exe");
                var psi = new ProcessStartInfo
                {
                    FileName = exe,
                    WorkingDirectory = InstallPath,
                    Arguments = $" addr={ServerConfig.LobbyIP} port={ServerConfig.LPort} token={token} DL=http://{ServerConfig.DLIP}:{ServerConfig.DLPort}{ServerConfig.DownloadWinPath} LVer=03.04.003.20181115.0 RVer=3040008",
                    UseShellExecute = false,
                    EnvironmentVariables = { ["__COMPAT_LAYER"] = "RUNASINVOKER" },
                };
                Process.Start(psi);
                Application.Current.Shutdown();
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 2)
            {
                System.Windows.MessageBox.Show($"Launcher couldn't find ddo.exe in:\n{InstallPath}\n\nMake sure the game is installed there.",
                    "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Lets the user pick a mod zip, installs it into the nativePC folder and records it in
        /// ModStore so later downloads re-apply it. A concurrent patch operation makes this throw
        /// instead of waiting.
        /// </summary>
        public async Task InstallModAsync()
        {
            if (_isPatchingInProgress)
                throw new InvalidOperationException("Another patch operation is already in progress.");
            _isPatchingInProgress = true;
            try
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = "DDON Mod Zip Files (*.zip)|*.zip",
                    FilterIndex = 0,
                    RestoreDirectory = true,
                };
                if (dialog.ShowDialog() != true) return;
                try
                {
                    var modManager = new ModManager();
                    string modName = "", modAuthor = "";
                    // A blank install path passes null to ModManager, while the record is saved
                    // under the folder ResolveInstallDirectory returns.
                    var nativePcPath = string.IsNullOrWhiteSpace(InstallPath) ? null : Path.Combine(InstallPath, "nativePC");
                    await modManager.InstallMod(dialog.FileName, new Progress<ModInstallProgress>(p => { modName = p.Name; modAuthor = p.Author; }), nativePcPath);
                    // The zip is recorded only after InstallMod returned without throwing, so a
                    // failed install is never replayed.
                    ModStore.Save(ResolveInstallDirectory(), dialog.FileName);
                    RefreshInstalledMods();
                    System.Windows.MessageBox.Show($"Successfully installed \"{modName}\" by {modAuthor}\n\n" +
                        "It will be re-applied automatically after future updates.",
                        "Mod Installed", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show(ex.Message, "Mod Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally
            {
                _isPatchingInProgress = false;
            }
        }

        /// <summary>
        /// Downloads and parses the translation CSV, caches the entries for retries and packs them
        /// into the rom folder. Returns null on success, or the install-relative paths of archives
        /// the packer listed as failed.
        /// </summary>
        public async Task<List<string>?> InstallTranslationAsync(string url, string language, IProgress<Arrowgene.Ddon.Client.GmdActions.PackProgressReport>? progress = null, Action<string>? statusCallback = null)
        {
            if (_isPatchingInProgress)
                throw new InvalidOperationException("Another patch operation is already in progress.");
            _isPatchingInProgress = true;
            try
            {
                // URL and language are assigned before the download, but reach disk only at the
                // Save call below or at some later Save.
                AppSettings.TranslationPatchUrl = url;
                AppSettings.TranslationLanguage = language;

                statusCallback?.Invoke("Downloading translation data...");
                using (var stream = await TranslationService.DownloadTranslationAsync(url))
                {
                    statusCallback?.Invoke("Parsing translation CSV...");
                    var gmdCsv = new Arrowgene.Ddon.Shared.Csv.GmdCsv();
                    var entries = gmdCsv.Read(stream);
                    _lastTranslationEntries = entries;
                    _lastTranslationLanguage = language;

                    statusCallback?.Invoke("Patching game files...");
                    var romDir = Path.Combine(InstallPath, "nativePC", "rom");
                    try
                    {
                        await Task.Run(() =>
                        {
                            Arrowgene.Ddon.Client.GmdActions.Pack(entries, romDir, language, progress);
                        });
                    }
                    catch (Exception ex)
                    {
                        var failed = new List<string>();
                        // Failed archives are read from bullet lines in the exception message.
                        // Example: "Pack failed\n• ui/a.arc\n• b.arc" yields
                        // "nativePC/rom/ui/a.arc" and "nativePC/rom/b.arc".
                        foreach (var line in ex.Message.Split('\n'))
                        {
                            var trimmed = line.Trim();
                            if (trimmed.StartsWith("•"))
                            {
                                var file = trimmed.TrimStart('•', ' ').Trim();
                                if (!string.IsNullOrWhiteSpace(file))
                                    failed.Add("nativePC/rom/" + file);
                            }
                        }
                        // A failure whose message has no bullet lines returns null, the same value
                        // returned on success, and the first-install flag stays unchanged.
                        return failed.Count > 0 ? failed : null;
                    }
                    AppSettings.FirstInstalledTranslation = true;
                    AppSettings.Save();
                    TranslationTooltip = "Translation: up to date";
                    TranslationIconColor = new SolidColorBrush(Color.FromRgb(224, 224, 224));
                    return null;
                }
            }
            finally
            {
                _isPatchingInProgress = false;
            }
        }

        /// <summary>
        /// Re-downloads the archives that failed to pack, then packs only the cached entries
        /// belonging to those archives, with the language of the last install. Returns null on
        /// success or when no cached entry matches, otherwise the archives that still failed,
        /// parsed as in InstallTranslationAsync.
        /// </summary>
        public async Task<List<string>?> DownloadAndRetryTranslationAsync(List<string> failedRelativePaths, IProgress<Arrowgene.Ddon.Client.GmdActions.PackProgressReport>? progress = null, Action<string>? statusCallback = null)
        {
            if (_isPatchingInProgress)
                throw new InvalidOperationException("Another patch operation is already in progress.");
            _isPatchingInProgress = true;
            try
            {
                if (_lastTranslationEntries == null)
                    throw new InvalidOperationException("No translation data available. Run InstallTranslationAsync first.");

                var installDir = string.IsNullOrEmpty(InstallPath) ? AppContext.BaseDirectory : InstallPath;

                statusCallback?.Invoke("Downloading files...");
                // Downloads go to installDir, which falls back to the launcher folder, while
                // packing below uses InstallPath directly.
                await ClientDownloadService.DownloadSpecificFilesAsync(installDir, failedRelativePaths,
                    new Progress<DownloadProgressReport>(report =>
                    {
                        statusCallback?.Invoke($"Downloading: {report.StatusText}  ({report.Current}/{report.Total})");
                    }));

                statusCallback?.Invoke("Retrying translation patch...");
                var romDir = Path.Combine(InstallPath, "nativePC", "rom");

                // Entries are matched by archive file name only, case-insensitively, the same rule
                // as ReapplyTranslationToDownloadedArcsAsync.
                var failedFilenames = new HashSet<string>(
                    failedRelativePaths.Select(p => Path.GetFileName(p)),
                    StringComparer.OrdinalIgnoreCase);
                var filteredEntries = _lastTranslationEntries
                    .Where(e => !string.IsNullOrEmpty(e.ArcPath) && failedFilenames.Contains(Path.GetFileName(e.ArcPath)))
                    .ToList();

                if (filteredEntries.Count == 0) return null;

                try
                {
                    await Task.Run(() =>
                    {
                        Arrowgene.Ddon.Client.GmdActions.Pack(filteredEntries, romDir, _lastTranslationLanguage, progress);
                    });
                }
                catch (Exception ex)
                {
                    var failed = new List<string>();
                    foreach (var line in ex.Message.Split('\n'))
                    {
                        var trimmed = line.Trim();
                        if (trimmed.StartsWith("•"))
                        {
                            var file = trimmed.TrimStart('•', ' ').Trim();
                            if (!string.IsNullOrWhiteSpace(file))
                                failed.Add("nativePC/rom/" + file);
                        }
                    }
                    return failed.Count > 0 ? failed : null;
                }
                AppSettings.FirstInstalledTranslation = true;
                AppSettings.Save();
                TranslationTooltip = "Translation: up to date";
                TranslationIconColor = new SolidColorBrush(Color.FromRgb(224, 224, 224));
                return null;
            }
            finally
            {
                _isPatchingInProgress = false;
            }
        }

        /// <summary>
        /// Deletes the install-complete marker before a full verify pass. With the marker gone,
        /// InitializeAsync skips its startup update check unless the marker is written again.
        /// </summary>
        public async Task CheckFilesAsync()
        {
            var installDir = string.IsNullOrEmpty(InstallPath) ? AppContext.BaseDirectory : InstallPath;
            var markerPath = Path.Combine(installDir, ".install_complete");
            if (File.Exists(markerPath)) File.Delete(markerPath);
            await VerifyAndDownloadClientAsync();
        }

        /// <summary>
        /// Re-downloads every client file after confirmation. Unlike VerifyAndDownloadClientAsync,
        /// it does not advance the sync timestamp or the check generation, and does not re-apply
        /// the translation or mods.
        /// </summary>
        public async Task RepairClientAsync()
        {
            var result = System.Windows.MessageBox.Show(
                "This will re-download ALL game files. This may take a while.\n\nContinue?",
                "Repair Client", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes) return;

            IsDownloading = true;
            var installDir = string.IsNullOrEmpty(InstallPath) ? AppContext.BaseDirectory : InstallPath;
            var progress = CreateProgressHandler();

            try
            {
                // Any running download is cancelled and its source replaced, so CancelDownload and
                // the Play button can stop the repair too.
                _downloadCts?.Cancel();
                _downloadCts?.Dispose();
                _downloadCts = new CancellationTokenSource();
                await ClientDownloadService.ForceDownloadAllAsync(installDir, progress, _downloadCts.Token);
                IsClientReady = true;
                CopyLauncherToGameFolder(installDir);
            }
            catch (Exception ex)
            {
                // Cancellation also lands here and is shown as an error line with the cancellation
                // message.
                CurrentFileName = $"Error: {ex.Message}";
                DownloadPercentText = "";
            }
            finally
            {
                IsDownloading = false;
                ShowDownloadBar = false;
            }
        }

        /// <summary>
        /// Each call creates its own stopwatch and start-byte baseline captured by the callback, so
        /// speed is measured per run. Byte-based reports drive the bar by bytes; reports without a
        /// byte total fall back to file counts.
        /// </summary>
        private Progress<DownloadProgressReport> CreateProgressHandler()
        {
            var watch = Stopwatch.StartNew();
            long startBytes = -1;
            return new Progress<DownloadProgressReport>(report =>
            {
                ShowDownloadBar = true;
                if (report.IsFileStart)
                    CurrentFileName = $"Downloading {report.StatusText}";

                if (report.BytesTotal > 0)
                {
                    // The first byte report fixes the baseline and restarts the timer, so bytes
                    // already present when the run started do not inflate the speed.
                    if (startBytes < 0) { startBytes = report.BytesCurrent; watch.Restart(); }
                    DownloadProgress = report.BytesCurrent;
                    DownloadMax = report.BytesTotal;
                    // Capped at 100 so a current value above the total never shows more than 100%.
                    var pct = Math.Min(100, report.BytesCurrent * 100.0 / report.BytesTotal);
                    DownloadPercentText = $"{pct:F0}%";
                    // Speed appears only after half a second. Example: baseline 100 MiB, 120 MiB
                    // after 2.0 s gives (20 MiB / 1048576) / 2.0 = 10.0 MB/s.
                    var speed = watch.Elapsed.TotalSeconds > 0.5
                        ? (report.BytesCurrent - startBytes) / 1048576.0 / watch.Elapsed.TotalSeconds
                        : 0;
                    DownloadStatus = $"{FormatBytes(report.BytesCurrent)} / {FormatBytes(report.BytesTotal)}  ·  {report.Current:F0}/{report.Total:F0} files" +
                        (speed > 0 ? $"  ·  {speed:F1} MB/s" : "");
                }
                else
                {
                    DownloadProgress = report.Current;
                    DownloadMax = report.Total;
                    // An empty text is used when the total is zero, so no division by zero reaches
                    // the display.
                    DownloadPercentText = report.Total > 0 ? $"{report.Current / report.Total * 100:F0}%" : "";
                    DownloadStatus = report.BytesText;
                }
            });
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or the largest unit is reached.
        /// Example: 1536 gives "1.5 KB", 5 gives "5.0 B", and sizes past the TB range stay in TB.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            string[] units = ["B", "KB", "MB", "GB", "TB"];
            double size = bytes;
            int unitIndex = 0;
            while (size >= 1024 && unitIndex < units.Length - 1)
            {
                size /= 1024;
                unitIndex++;
            }
            return $"{size:0.0} {units[unitIndex]}";
        }

        /// <summary>
        /// Copies the running executable into the game folder and gives the copy the source's
        /// modification time; any failure, such as the launcher already running from that folder,
        /// is ignored.
        /// </summary>
        private static void CopyLauncherToGameFolder(string installDir)
        {
            var current = Environment.ProcessPath;
            if (current == null) return;
            var dest = Path.Combine(installDir, "DDO_Launcher.exe");
            try
            {
                File.Copy(current, dest, overwrite: true);
                File.SetLastWriteTimeUtc(dest, File.GetLastWriteTimeUtc(current));
            }
            catch { }
        }

        /// <summary>
        /// Shape of the account endpoint's JSON reply; login and registration treat a non-empty
        /// Token as success and show Error or Message otherwise.
        /// </summary>
        public class ServerResponse
        {
            public string? Error { get; set; }
            public string? Message { get; set; }
            public string? Token { get; set; }
        }
    }
}
