/*
 * Decides at startup whether the launcher executable or the updater itself is out of date, then
 * either hands off to the launcher or waits for the user to download the new files. The
 * constructor takes named mutexes, reads command-line overrides and starts InitializeAsync, which
 * sends HEAD requests for remote metadata and compares them with the local files. If an update is
 * needed, the window switches to the download layout and auto-launch is blocked until
 * ButtonStartDownload_Click succeeds. Otherwise the logo fill animation runs, and when it ends it
 * calls StartLauncherAndWatch, which starts the launcher and shuts the updater down. A delayed
 * fallback timer also calls StartLauncherAndWatch, and the launcherStarted flag makes sure only
 * one of the two actually starts the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace launcher2_updater {
    /// <summary>
    /// Interaction logic for MainWindow.xaml.
    /// </summary>
    public partial class MainWindow : Window {
        /// <summary>
        /// Each URL is used twice: a HEAD request reads its metadata during the startup check, and
        /// a GET request downloads the file when the user starts the update.
        /// </summary>
        private const string LauncherExeUrl = "https://legion-gta.example/launcher/LEGION%20GTA.exe";
        private const string UpdaterExeUrl = "https://legion-gta.example/launcher/updater.exe";
        private const string UserAgent = "LEGION-GTA Launcher updater";

        /// <summary>
        /// Builds the multi-line text that is shown in the failure message box: the stage always
        /// appears, and the file and reason lines are added only when they are non-blank. Later
        /// calls overwrite earlier ones, so the message shows the most recent failure.
        /// </summary>
        private void SetUpdateError(string stage, string filePath, string details) {
            string fileInfo = string.IsNullOrWhiteSpace(filePath) ? string.Empty : "\nФайл: " + filePath;
            string detailsInfo = string.IsNullOrWhiteSpace(details) ? string.Empty : "\nПричина: " + details;
            lastUpdateError = "Етап: " + stage + fileInfo + detailsInfo;
        }

        /// <summary>
        /// The updater mutex is held for the whole life of the window, so a second updater instance
        /// fails its WaitOne(0) check and exits.
        /// </summary>
        private readonly Mutex updaterMutex;
        private readonly Mutex launcherMutex;
        private readonly HttpClient httpClient = new HttpClient();

        /// <summary>
        /// Guards against starting a download twice; ButtonStartDownload_Click clears it only when
        /// the update fails.
        /// </summary>
        private bool isDownloading;
        /// <summary>
        /// Set once a launcher start succeeds; StartLauncherAndWatch returns early when it is set,
        /// which keeps the animation and the fallback timer from both launching.
        /// </summary>
        private bool launcherStarted;
        /// <summary>
        /// While true, the delayed fallback in StartLauncherAfterDelayAsync does nothing, so the
        /// launcher cannot start until the user finishes the update.
        /// </summary>
        private bool autoLaunchBlockedByUpdate;
        private string updaterDirectory = string.Empty;
        private string launcherDirectory = string.Empty;

        /// <summary>
        /// These defaults apply when no command-line overrides are given; launcherProcessName is
        /// recomputed from the executable name in ParseArguments.
        /// </summary>
        private string launcherExecutableName = "BRAVALIA.exe";
        private string launcherArguments = "--from-updater";
        private string launcherProcessName = "BRAVALIA";
        private string lastUpdateError = string.Empty;

        public MainWindow() {
            if (!EnsureAdministrator()) {
                CloseAndExit();
                return;
            }

            // The mutexes are created before InitializeComponent, so a duplicate instance exits
            // before any UI is built.
            updaterMutex = new Mutex(false, "BRAVALIA_UPDATER");
            launcherMutex = new Mutex(false, "BRAVALIA_LAUNCHER");

            // WaitOne(0) does not block. Because of short-circuiting, if the updater mutex is
            // already held, the launcher mutex is never tested. If either mutex is owned
            // elsewhere, this instance closes.
            if (!updaterMutex.WaitOne(0) || !launcherMutex.WaitOne(0)) {
                CloseAndExit();
                return;
            }

            // The launcher mutex is only probed to check whether the launcher is running, then
            // disposed, so only the updater mutex object is kept.
            launcherMutex.Dispose();
            InitializeComponent();
            // The ready layout is applied first, so the window has a size and position before the
            // asynchronous update check decides which layout to keep.
            ShowReadyUi();

            // BaseDirectory is the default launcher directory as well; ParseArguments reads it, so
            // it must be set first.
            updaterDirectory = AppDomain.CurrentDomain.BaseDirectory;
            ParseArguments();
            LoadLogoImagesFromDisk();

            // The header is added once on the shared client; both HEAD and GET requests send it.
            httpClient.DefaultRequestHeaders.Add("User-Agent", UserAgent);
            // Not awaited: the constructor returns, and the check continues on the UI thread's
            // context after each await.
            InitializeAsync();
        }

        /// <summary>
        /// Each logo is loaded only if its file exists next to the updater; if a file is missing,
        /// the image source from the XAML stays in place. Any failure is swallowed so the window
        /// still opens.
        /// </summary>
        private void LoadLogoImagesFromDisk() {
            try {
                string coloredPath = Path.Combine(updaterDirectory, "logo_colored.png");
                string uncoloredPath = Path.Combine(updaterDirectory, "logo_uncolored.png");

                if (File.Exists(uncoloredPath)) {
                    LogoUncolored.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(uncoloredPath, UriKind.Absolute));
                }

                if (File.Exists(coloredPath)) {
                    LogoColored.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(coloredPath, UriKind.Absolute));
                }
            }
            catch (Exception exception) {
                Log("LoadLogoImagesFromDisk failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Recognises three flag/value pairs. A flag given as the last argument, with no value
        /// after it, is ignored; unknown arguments are skipped.
        /// </summary>
        private void ParseArguments() {
            launcherDirectory = updaterDirectory;
            string[] args = Environment.GetCommandLineArgs();

            // The loop starts at 1 because element 0 of GetCommandLineArgs is the program path.
            // When a flag matches, ++i consumes its value, so the value is not parsed again as a
            // flag.
            for (int i = 1; i < args.Length; i++) {
                string arg = args[i];

                if (string.Equals(arg, "--launcher", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) {
                    launcherDirectory = args[++i];
                }
                else if (string.Equals(arg, "--launcher-exe", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) {
                    launcherExecutableName = args[++i];
                }
                else if (string.Equals(arg, "--launcher-args", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length) {
                    launcherArguments = args[++i];
                }
            }

            // An empty value such as --launcher "" would leave the directory blank, so both fields
            // fall back to their defaults.
            if (string.IsNullOrWhiteSpace(launcherDirectory)) {
                launcherDirectory = updaterDirectory;
            }

            if (string.IsNullOrWhiteSpace(launcherExecutableName)) {
                launcherExecutableName = "BRAVALIA.exe";
            }

            // Gives the name used for process lookups, e.g. "--launcher-exe Game.exe" yields
            // "Game".
            launcherProcessName = Path.GetFileNameWithoutExtension(launcherExecutableName);
            Log("Args parsed. launcherDirectory=" + launcherDirectory + "; launcherExecutableName=" + launcherExecutableName);
        }

        private void Log(string message) {
            // no logging needed
        }

        /// <summary>
        /// Any exception in the check or UI update skips the animation and starts the launcher
        /// directly.
        /// </summary>
        private async Task InitializeAsync() {
            try {
                Log("InitializeAsync started.");
                bool shouldUpdate = await GetShouldUpdateSafeAsync();
                Log("InitializeAsync shouldUpdate=" + shouldUpdate);

                // Returns without starting the fallback timer, so only a successful download can
                // lead to launching.
                if (shouldUpdate) {
                    await Dispatcher.InvokeAsync(() => {
                        autoLaunchBlockedByUpdate = true;
                        ShowUpdateRequiredUi();
                        Log("Update required UI shown.");
                    });

                    return;
                }

                await Dispatcher.InvokeAsync(() => {
                    autoLaunchBlockedByUpdate = false;
                    ShowReadyUi();
                    Log("Ready UI shown. Starting logo animation.");
                    // Fills the logo to a height of 128 over about 2.2 s; when the animation
                    // completes, it starts the launcher.
                    AnimateProgressTo(128, 2200);
                });

                // Fallback: якщо анімація не спрацює — запустимо лаунчер пізніше.
                StartLauncherAfterDelayAsync(4500);
            }
            catch (Exception exception) {
                Log("InitializeAsync failed: " + exception.Message);
                StartLauncherAndWatch();
            }
        }

        /// <summary>
        /// After the delay, both flags are checked again inside the dispatcher call, because the
        /// animation may have started the launcher in the meantime.
        /// </summary>
        private async Task StartLauncherAfterDelayAsync(int delayMs) {
            try {
                await Task.Delay(delayMs);

                if (autoLaunchBlockedByUpdate || launcherStarted) {
                    return;
                }

                await Dispatcher.InvokeAsync(() => {
                    if (!launcherStarted) {
                        StartLauncherAndWatch();
                    }
                });
            }
            catch {
                // ignored
            }
        }

        /// <summary>
        /// Limits the whole update check to 4 s. A timeout, a failed HEAD request or any other
        /// exception counts as "no update needed", so the local launcher still starts.
        /// </summary>
        private async Task<bool> GetShouldUpdateSafeAsync() {
            try {
                Task<bool> updateTask = ShouldUpdateLauncherAsync();
                Task timeoutTask = Task.Delay(TimeSpan.FromSeconds(4));
                Task firstTask = await Task.WhenAny(updateTask, timeoutTask);

                if (firstTask == updateTask) {
                    // The task has already completed here, so Result does not block; if the task
                    // faulted, Result throws, and the catch below turns that into false.
                    return updateTask.Result;
                }
            }
            catch {
                // ignore and continue with local launcher
            }

            return false;
        }

        /// <summary>
        /// The two HEAD requests run one after the other, each with its own 15 s limit, but the
        /// caller stops waiting after 4 s in total.
        /// </summary>
        private async Task<bool> ShouldUpdateLauncherAsync() {
            string launcherExePath = Path.Combine(launcherDirectory, launcherExecutableName);
            string updaterPrimaryPath = Path.Combine(updaterDirectory, "updater.exe");
            string updaterBackupPath = Path.Combine(updaterDirectory, "updater_backup.exe");
            string updaterNextPath = Path.Combine(updaterDirectory, "updater.new.exe");

            SetupMetadata launcherRemote = await FetchSetupMetadataAsync(LauncherExeUrl);
            SetupMetadata updaterRemote = await FetchSetupMetadataAsync(UpdaterExeUrl);

            bool launcherNeedsUpdate = IsFileUpdateRequired(launcherExePath, launcherRemote);
            // All three local updater copies are checked against the same remote metadata.
            bool updaterNeedsUpdate = IsUpdaterUpdateRequired(updaterRemote, updaterPrimaryPath, updaterBackupPath, updaterNextPath);

            return launcherNeedsUpdate || updaterNeedsUpdate;
        }

        /// <summary>
        /// Returns false when remote metadata is missing or when any existing local copy is up to
        /// date; returns true only if every existing copy is outdated, or if none of the paths
        /// exist.
        /// </summary>
        private static bool IsUpdaterUpdateRequired(SetupMetadata remote, params string[] localPaths) {
            if (remote == null) {
                return false;
            }

            foreach (string localPath in localPaths) {
                if (string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath)) {
                    continue;
                }

                if (!IsFileUpdateRequired(localPath, remote)) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A missing local file always needs an update, and missing remote metadata never triggers
        /// one. Otherwise the file is compared first by size and then by timestamp, and any IO
        /// error counts as needing an update.
        /// </summary>
        private static bool IsFileUpdateRequired(string localPath, SetupMetadata remote) {
            if (remote == null) {
                return false;
            }

            if (!File.Exists(localPath)) {
                return true;
            }

            try {
                FileInfo localInfo = new FileInfo(localPath);

                // A ContentLength of 0 means the server sent no length, so the size check is
                // skipped.
                if (remote.ContentLength > 0 && localInfo.Length != remote.ContentLength) {
                    return true;
                }

                DateTimeOffset remoteLastModified;

                // LastModified is either empty, which fails to parse and skips this check, or the
                // round-trip "o" string written by FetchSetupMetadataAsync.
                if (DateTimeOffset.TryParse(
                    remote.LastModified,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind,
                    out remoteLastModified)) {
                    DateTime localLastWriteUtc = localInfo.LastWriteTimeUtc;

                    // One minute of tolerance: a remote time of 12:05:00 against a local write
                    // time of 12:03:30 gives 12:04:30 < 12:05:00, so an update is needed; a local
                    // time of 12:04:10 gives 12:05:10, so no update is needed.
                    if (remoteLastModified.UtcDateTime > localLastWriteUtc.AddMinutes(1)) {
                        return true;
                    }
                }
            }
            catch {
                return true;
            }

            return false;
        }

        /// <summary>
        /// HEAD request with a 15 s cancellation. A non-success status throws, which the callers
        /// treat as "no update". Missing headers become an empty string or 0.
        /// </summary>
        private async Task<SetupMetadata> FetchSetupMetadataAsync(string url) {
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15)))
            using (var request = new HttpRequestMessage(HttpMethod.Head, url))
            using (HttpResponseMessage response = await httpClient.SendAsync(request, cts.Token)) {
                response.EnsureSuccessStatusCode();

                return new SetupMetadata {
                    ETag = response.Headers.ETag != null ? response.Headers.ETag.Tag : string.Empty,
                    LastModified = response.Content.Headers.LastModified.HasValue
                        ? response.Content.Headers.LastModified.Value.UtcDateTime.ToString("o")
                        : string.Empty,
                    ContentLength = response.Content.Headers.ContentLength.GetValueOrDefault(0)
                };
            }
        }

        /// <summary>
        /// Switches to the larger download layout and centres it on the primary screen, e.g. (1920
        /// - 417) / 2 = 751.5 for Left.
        /// </summary>
        private void ShowUpdateRequiredUi() {
            Width = 417d;
            Height = 454d;
            Left = (SystemParameters.PrimaryScreenWidth - Width) / 2.0;
            Top = (SystemParameters.PrimaryScreenHeight - Height) / 2.0;

            NeedDownload.Visibility = Visibility.Visible;
            AllReady.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Restores the smaller ready layout, re-centred, with both logos fully visible and the
        /// colour fill reset to empty, so the animation always starts from zero.
        /// </summary>
        private void ShowReadyUi() {
            Width = 352d;
            Height = 370d;
            Left = (SystemParameters.PrimaryScreenWidth - Width) / 2.0;
            Top = (SystemParameters.PrimaryScreenHeight - Height) / 2.0;

            NeedDownload.Visibility = Visibility.Hidden;
            AllReady.Visibility = Visibility.Visible;

            // Гарантуємо видимість логотипів при будь-якому сценарії (кнопка/повернення).
            LogoUncolored.Visibility = Visibility.Visible;
            LogoUncolored.Opacity = 1.0;
            LogoColored.Visibility = Visibility.Visible;
            LogoColored.Opacity = 1.0;

            // Початковий стан логотипу
            LogoColoredMask.Height = 0.0;
        }

        /// <summary>
        /// async void event handler: the UI stays responsive during the download, and isDownloading
        /// with the disabled button keeps a second click from starting another download.
        /// </summary>
        private async void ButtonStartDownload_Click(object sender, RoutedEventArgs e) {
            if (isDownloading) {
                return;
            }

            isDownloading = true;
            ButtonStartDownload.IsEnabled = false;

            ((System.Windows.Media.Animation.Storyboard)Resources["RotateAnimation"]).Begin(IconDownload);

            bool updateApplied = await DownloadAndApplyLauncherUpdateAsync();

            // On failure, the button and flag are reset so the user can retry, and the last
            // recorded stage/file/reason is appended to the message.
            if (!updateApplied) {
                ((System.Windows.Media.Animation.Storyboard)Resources["RotateAnimation"]).Stop(IconDownload);
                ButtonStartDownload.IsEnabled = true;
                isDownloading = false;

                string errorSuffix = string.IsNullOrWhiteSpace(lastUpdateError) ? string.Empty : "\n\nДеталі: " + lastUpdateError;

                MessageBox.Show(
                    "Не вдалося оновити лаунчер. Перевірте доступ до сайту або спробуйте пізніше.\n\nМожливо антивірус блокує оновлення файлів BRAVALIA.exe або updater.exe." + errorSuffix,
                    "Помилка",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return;
            }

            // Clearing the block before the animation lets the launch path proceed; the animation
            // ends by calling StartLauncherAndWatch.
            autoLaunchBlockedByUpdate = false;
            ((System.Windows.Media.Animation.Storyboard)Resources["RotateAnimation"]).Stop(IconDownload);
            ShowReadyUi();
            AnimateProgressTo(128, 2500);
        }

        /// <summary>
        /// Downloads both executables into a "downloaded" temp folder, validates that each is
        /// non-empty, and copies them into place. Up to 3 attempts are made, waiting 1, 2 and then
        /// 3 s after each failed attempt, including after the last one before returning false.
        /// </summary>
        private async Task<bool> DownloadAndApplyLauncherUpdateAsync() {
            string downloadedDirectory = Path.Combine(updaterDirectory, "downloaded");
            string launcherTempPath = Path.Combine(downloadedDirectory, "BRAVALIA.exe.tmp");
            string updaterTempPath = Path.Combine(downloadedDirectory, "updater.exe.tmp");
            lastUpdateError = string.Empty;

            try {
                Directory.CreateDirectory(downloadedDirectory);
            }
            catch (Exception ex) {
                SetUpdateError("Оновлення файлів лаунчера", downloadedDirectory, ex.Message);
                return false;
            }

            // The paths are rebuilt on each attempt; the running updater's own path is used to
            // avoid overwriting the executable that is currently running.
            for (int attempt = 1; attempt <= 3; attempt++) {
                try {
                    string launcherTargetPath = Path.Combine(launcherDirectory, launcherExecutableName);
                    string updaterPrimaryPath = Path.Combine(updaterDirectory, "updater.exe");
                    string updaterBackupPath = Path.Combine(updaterDirectory, "updater_backup.exe");
                    string updaterNextPath = Path.Combine(updaterDirectory, "updater.new.exe");
                    string currentUpdaterPath = GetCurrentExecutablePathSafe();

                    // Removes leftovers from an earlier attempt; if a delete fails,
                    // FileMode.Create in DownloadFileAsync still truncates the file.
                    TryDeleteFile(launcherTempPath);
                    TryDeleteFile(updaterTempPath);

                    try {
                        // The launcher is replaced first, so if the updater download then fails,
                        // the new launcher is already in place.
                        await DownloadFileAsync(LauncherExeUrl, launcherTempPath, TimeSpan.FromMinutes(3));
                        EnsureValidDownloadedFile(launcherTempPath);
                        File.Copy(launcherTempPath, launcherTargetPath, true);
                    } catch (Exception ex) {
                        SetUpdateError("Оновлення launcher.exe", launcherTargetPath, ex.Message);
                        throw;
                    }

                    try {
                        await DownloadFileAsync(UpdaterExeUrl, updaterTempPath, TimeSpan.FromMinutes(3));
                        EnsureValidDownloadedFile(updaterTempPath);

                        // If the running executable is one of these target paths, that copy is
                        // skipped. An empty current path never matches, so all copies are then
                        // attempted.
                        if (!PathEquals(currentUpdaterPath, updaterNextPath)) {
                            File.Copy(updaterTempPath, updaterNextPath, true);
                        }

                        if (!PathEquals(currentUpdaterPath, updaterBackupPath)) {
                            File.Copy(updaterTempPath, updaterBackupPath, true);
                        }
                    } catch (Exception ex) {
                        SetUpdateError("Оновлення updater.exe", updaterPrimaryPath, ex.Message);
                        throw;
                    }

                    // updater.exe may be locked during execution.
                    try {
                        // Failure to replace the primary updater is swallowed and still counts as
                        // success, because the new and backup copies were already written.
                        if (!PathEquals(currentUpdaterPath, updaterPrimaryPath)) {
                            File.Copy(updaterTempPath, updaterPrimaryPath, true);
                        }
                    }
                    catch {
                        // ignore and rely on updater.new.exe/updater_backup.exe fallback
                    }

                    return true;
                }
                catch (Exception ex) {
                    // The inner catches record a specific stage first; this generic stage is used
                    // only when no stage was recorded.
                    if (string.IsNullOrWhiteSpace(lastUpdateError)) {
                        SetUpdateError("Оновлення файлів лаунчера", launcherTempPath, ex.Message);
                    }
                }

                await Task.Delay(1000 * attempt);
            }

            return false;
        }

        /// <summary>
        /// Streams the body instead of buffering it, because ResponseHeadersRead returns as soon as
        /// the headers arrive. The same token limits the request, the reads and the copy.
        /// </summary>
        private async Task DownloadFileAsync(string url, string destinationPath, TimeSpan timeout) {
            using (var cts = new CancellationTokenSource(timeout))
            using (HttpResponseMessage response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token)) {
                response.EnsureSuccessStatusCode();

                // Registering source.Dispose on cancellation ends a read that is stuck on the
                // network when the timeout expires; without it, the copy could wait past the
                // timeout.
                using (Stream source = await response.Content.ReadAsStreamAsync())
                using (FileStream destination = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (cts.Token.Register(source.Dispose)) {
                    await source.CopyToAsync(destination, 81920, cts.Token);
                }
            }
        }

        /// <summary>
        /// Only rejects a missing or zero-length file; the content is not otherwise checked.
        /// </summary>
        private static void EnsureValidDownloadedFile(string path) {
            FileInfo info = new FileInfo(path);

            if (!info.Exists || info.Length <= 0) {
                throw new InvalidOperationException("Файл порожній або відсутній після завантаження.");
            }
        }

        /// <summary>
        /// Best-effort delete; any failure is ignored.
        /// </summary>
        private static void TryDeleteFile(string path) {
            try {
                if (File.Exists(path)) {
                    File.Delete(path);
                }
            }
            catch {
                // ignore
            }
        }

        /// <summary>
        /// Returns an empty string when the location cannot be read or is blank; PathEquals treats
        /// an empty string as matching nothing.
        /// </summary>
        private static string GetCurrentExecutablePathSafe() {
            try {
                string currentExePath = Assembly.GetExecutingAssembly().Location;

                if (!string.IsNullOrWhiteSpace(currentExePath)) {
                    return Path.GetFullPath(currentExePath);
                }
            }
            catch {
                // ignore
            }

            return string.Empty;
        }

        /// <summary>
        /// Compares full paths case-insensitively and ignores trailing separators. A blank input is
        /// never equal to anything; if normalisation throws, the raw strings are compared.
        /// </summary>
        private static bool PathEquals(string left, string right) {
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) {
                return false;
            }

            try {
                string normalizedLeft = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string normalizedRight = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                return string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase);
            }
            catch {
                return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Lets the user drag the window by its body. DragMove throws if the mouse button is no
        /// longer down, so the exception is ignored.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            try {
                DragMove();
            }
            catch {
                // ignored
            }
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e) {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// async void. The loop awaits on the UI thread, so each Height change is made on the
        /// dispatcher. Whether it succeeds or fails, it ends by calling StartLauncherAndWatch,
        /// which means every completed animation leads to a launch attempt and a shutdown.
        /// </summary>
        public async void AnimateProgressTo(double progress, double durationMilliseconds) {
            try {
                LogoColored.Visibility = Visibility.Visible;
                LogoColored.Opacity = 1.0;

                LogoUncolored.Visibility = Visibility.Visible;
                LogoUncolored.Opacity = 1.0;

                // Логотип має заповнюватись кольоровою "маскою".
                LogoColoredMask.Height = 0.0;

                int frames = 70;
                // The delay is at least 10 ms: 2200 / 70 gives 31 ms per frame and 2500 / 70 gives
                // 35 ms, so the total is close to the requested duration.
                int delay = (int)Math.Max(10.0, durationMilliseconds / frames);

                // 71 steps from t = 0 to t = 1; with progress 128, each step raises the mask by
                // about 1.83.
                for (int i = 0; i <= frames; i++) {
                    double t = (double)i / frames;
                    double visible = progress * t;
                    LogoColoredMask.Height = visible;
                    await Task.Delay(delay);
                }

                // Sets the exact final value, so rounding in the loop cannot leave the fill short.
                LogoColoredMask.Height = progress;

                Log("Logo animation completed.");
                StartLauncherAndWatch();
            }
            catch (Exception exception) {
                Log("AnimateProgressTo failed: " + exception.Message);
                StartLauncherAndWatch();
            }
        }

        /// <summary>
        /// Returns early if the launcher has already started. On every other path the application
        /// shuts down: when the executable is missing, when starting fails, and after a successful
        /// start.
        /// </summary>
        private void StartLauncherAndWatch() {
            if (launcherStarted) {
                return;
            }

            string launcherPath = Path.Combine(launcherDirectory, launcherExecutableName);

            if (!File.Exists(launcherPath)) {
                Application.Current.Shutdown();
                return;
            }

            // Running instances with the same process name are killed first, so the new instance
            // starts fresh.
            StopExistingLauncherProcesses();

            try {
                // Shell execute is tried first, then a direct start. If the first attempt throws,
                // the catch below shuts down without trying the second.
                launcherStarted = TryStartLauncherProcess(true);

                if (!launcherStarted) {
                    launcherStarted = TryStartLauncherProcess(false);
                }
            }
            catch (Exception exception) {
                Log("Launcher start failed: " + exception.Message);
                Application.Current.Shutdown();
                return;
            }

            if (!launcherStarted) {
                Log("Launcher start failed: unable to start process.");
                Application.Current.Shutdown();
                return;
            }

            Application.Current.Shutdown();
        }

        /// <summary>
        /// Any exception from Process.Start is passed to the caller. A null result, which shell
        /// execute can return when no new process object is created, is treated as a possible
        /// success and confirmed by polling for the process name.
        /// </summary>
        private bool TryStartLauncherProcess(bool useShellExecute) {
            string launcherPath = Path.Combine(launcherDirectory, launcherExecutableName);

            var startInfo = new ProcessStartInfo {
                FileName = launcherPath,
                Arguments = launcherArguments,
                WorkingDirectory = launcherDirectory,
                UseShellExecute = useShellExecute,
                CreateNoWindow = !useShellExecute
            };

            Process startedProcess = Process.Start(startInfo);

            if (startedProcess != null) {
                return true;
            }

            // Polls on the calling thread, which is the UI thread, for up to 6 s.
            return WaitForLauncherProcessStart(TimeSpan.FromSeconds(6));
        }

        /// <summary>
        /// Kills every process that matches the launcher's name. Failures for a single process, or
        /// for the whole lookup, are ignored.
        /// </summary>
        private void StopExistingLauncherProcesses() {
            try {
                Process[] existing = Process.GetProcessesByName(launcherProcessName);

                foreach (Process p in existing) {
                    try {
                        p.Kill();
                    }
                    catch {
                        // ignored
                    }
                }
            }
            catch {
                // ignored
            }
        }

        /// <summary>
        /// Checks about every 120 ms, so a 6 s timeout gives about 50 checks before it returns
        /// false.
        /// </summary>
        private bool WaitForLauncherProcessStart(TimeSpan timeout) {
            DateTime deadline = DateTime.UtcNow.Add(timeout);

            while (DateTime.UtcNow < deadline) {
                if (IsProcessRunning(launcherProcessName)) {
                    return true;
                }

                Thread.Sleep(120);
            }

            return false;
        }

        private static bool IsProcessRunning(string processName) {
            Process[] processes = Process.GetProcessesByName(processName);
            return processes.Length > 0;
        }

        private static bool EnsureAdministrator() {
            // Лаунчер буде запущений без підвищення прав.
            return true;
        }

        /// <summary>
        /// In the constructor, Application.Current is already the App created in Main, so Shutdown
        /// is used; Environment.Exit runs only when no Application object exists.
        /// </summary>
        private static void CloseAndExit() {
            if (Application.Current != null) {
                Application.Current.Shutdown();
            }
            else {
                // Фолбек, якщо код виконується до ініціалізації WPF Application.
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Carries the HEAD response headers; a ContentLength of 0 means the header was absent and
        /// disables the size comparison.
        /// </summary>
        [DataContract]
        private sealed class SetupMetadata {
            [DataMember(Name = "etag")]
            public string ETag { get; set; }

            [DataMember(Name = "last_modified")]
            public string LastModified { get; set; }

            [DataMember(Name = "content_length")]
            public long ContentLength { get; set; }
        }
    }
}
