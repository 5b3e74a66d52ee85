/*
 * Runs the client's self-update and exposes its progress to data binding. StartUpdateAsync picks
 * one of two paths. The download path fetches an installer into the updates folder, checks its
 * signature and embedded version, writes an UpdateMarker and starts the installer. The handover
 * path mirrors the running app into the "PririDex.Temp" sibling folder, starts that copy and quits
 * once it signals. Both paths share one CancellationTokenSource, a per-run flag that blocks
 * overlapping runs, and the update state directory. That directory is guarded by an
 * UpdateDirectoryLease, which Cleanup also needs before it removes markers and downloaded
 * installers.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Net;
using System.Diagnostics;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Security;
using Microsoft.Extensions.Configuration;
using Microsoft.Maui.Storage;
using PririDex.ClientMaui.Platforms.Windows;
using PririDex.ClientMaui.Services;
using PririDex.Common.Http;
using PririDex.Common.Models.Identity;
using PririDex.Infrastructure.Updates;

namespace PririDex.ClientMaui.Components
{
    /// <summary>
    /// View model for the client self-update. One run at a time is tracked through the cancellation
    /// source. A run either downloads, verifies and starts the installer (doDownload), or copies
    /// the app into the "PririDex.Temp" sibling folder and hands over to that copy. Status, progress
    /// and phase are raised for binding.
    /// </summary>
    public sealed class UpdateViewModel : INotifyPropertyChanged
    {
        // Signer subject of the genuine installer.
        private const string ExpectedSignerCn = "Example Vendor Inc";
        /// <summary>
        /// Used as the HttpClient timeout. When it elapses, HttpClient throws a
        /// TaskCanceledException, which StartUpdateAsync reports as a cancelled update.
        /// </summary>
        private static readonly TimeSpan InstallerDownloadTimeout = TimeSpan.FromMinutes(20);
        /// <summary>
        /// CleanupTempCopyAsync waits this long between delete attempts, so with a 60 second limit
        /// it makes about 60 attempts before giving up.
        /// </summary>
        private static readonly TimeSpan TempCopyCleanupInterval = TimeSpan.FromSeconds(1);
        private static readonly TimeSpan TempCopyCleanupLimit = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Built once per instance in the constructor, with the certificate callback and the Sentry
        /// handler, and used for every installer download.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// Non-null only between SetRunning(true) and SetRunning(false). IsRunning and the cancel
        /// command's CanExecute are derived from it.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// The download path stores a fraction from 0 to 1 here, not a percentage. The code assigns
        /// -1 after a download and while the handover copy is prepared.
        /// </summary>
        private double _progressPercent;
        private string _statusText;
        private UpdatePhase _phase;

        /// <summary>
        /// The constructor passes this to ServerCertificatePolicy.GetCallback, so it must be
        /// assigned before the first instance is created.
        /// </summary>
        public static IConfiguration Configuration { get; set; } = default!;
        //Ziel für den Update
        public static string TargetVersion;
        /// <summary>
        /// TargetVersion and this URL are shared by all instances. StartUpdateAsync copies both
        /// into locals when a run starts, so changes made later do not affect that run.
        /// RestorePendingSelection can overwrite them from the marker.
        /// </summary>
        public static string DownloadUrl = "https://updates.example/web/CC/PririDex.ClientMaui.exe";

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged through OnPropertyChanged, which takes the property name from
        /// CallerMemberName.
        /// </summary>
        public double ProgressPercent
        {
            get => _progressPercent;
            private set { _progressPercent = value; OnPropertyChanged(); }
        }
        public string StatusText
        {
            get => _statusText;
            private set { _statusText = value; OnPropertyChanged(); }
        }
        /// <summary>
        /// Setting the phase also raises IsDownloading, because that property is computed from
        /// Phase and would not notify on its own.
        /// </summary>
        public UpdatePhase Phase
        {
            get => _phase;
            private set { _phase = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsDownloading)); }
        }
        /// <summary>
        /// The cancel command is enabled only while a run holds a CancellationTokenSource.
        /// </summary>
        bool CanCancel() { return IsRunning; }
        public bool IsDownloading => Phase == UpdatePhase.Downloading;
        /// <summary>
        /// Set just before the application is asked to quit, so other code can tell a deliberate
        /// shutdown from other states.
        /// </summary>
        public bool HasQuit { get; private set; }

        /// <summary>
        /// If Application.Current is null, only the HasQuit flag changes and nothing is asked to
        /// quit.
        /// </summary>
        private void QuitApplication()
        {
            HasQuit = true;
            Application.Current?.Quit();
        }

        public bool IsRunning => _cts is not null;

        /// <summary>
        /// Both flags are reset at the start of every run. A failed signature check sets both,
        /// while a file that cannot be read or a version mismatch sets only
        /// InstallerVerificationFailed.
        /// </summary>
        public bool SignatureCheckFailed { get; private set; }
        public bool InstallerVerificationFailed { get; private set; }

        /// <summary>
        /// Calls Cancel, which trips the run's token. Cancellation takes effect at the download
        /// reads, the awaited delays and the explicit token checks.
        /// </summary>
        public Command CancelCommand { get; }

        /// <summary>
        /// Returns true only when a marker exists and TryGetRetryDownload yields both a version and
        /// a URL, which then replace the shared static values. In every other case TargetVersion
        /// becomes null, so a later download run fails Version.TryParse and stops with the
        /// incomplete-target message.
        /// </summary>
        internal static bool RestorePendingSelection()
        {
            var marker = UpdateMarker.TryRead(UpdateStateDirectory);
            if (marker is not null && marker.TryGetRetryDownload(out var targetVersion, out var downloadUrl))
            {
                TargetVersion = targetVersion;
                DownloadUrl = downloadUrl;
                return true;
            }
            // Ein nicht aufloesbares Primaerziel darf nicht mit dem Default kombinierbar bleiben.
            TargetVersion = null;
            DownloadUrl = string.Empty;
            return false;
        }

        /// <summary>
        /// UI tests can redirect the state root through UiTestLaunchSettings; otherwise the
        /// platform app data folder is used. Markers, leases and the updates folder all live under
        /// this root.
        /// </summary>
        internal static string UpdateStateDirectory =>
            UiTestLaunchSettings.UpdateStateRoot ?? FileSystem.AppDataDirectory;

        /// <summary>
        /// Downloaded installers are written here. PurgeUpdatesDirectory clears only its top-level
        /// files.
        /// </summary>
        private static string UpdatesDirectory => Path.Combine(UpdateStateDirectory, "updates");

        /// <summary>
        /// True when the executable's own folder is named "PririDex.Temp" (any case), which is the
        /// folder the handover copy is placed in.
        /// </summary>
        internal static bool IsRunningFromTempCopy =>
            string.Equals(
                Path.GetFileName(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName ?? "") ?? string.Empty),
                "PririDex.Temp",
                StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Maps installer exit codes to German user messages. Any code not listed, including 0,
        /// gets the generic "ended unexpectedly" text.
        /// </summary>
        private static string InstallerExitReason(int exitCode) => exitCode switch
        {
            3 => "Version bereits aktuell.",
            4 => "Keine Schreibrechte im Installationsverzeichnis.",
            5 => "Programmdatei ist gesperrt.",
            6 => "MCP-Programmdatei ist gesperrt.",
            2 => "Die Programmdateien konnten nicht entpackt werden.",
            9 => "Ein anderer Installer verwendet das Installationsverzeichnis.",
            13 => "Die Aktualisierung konnte nicht abgeschlossen werden.",
            _ => "Der Installer wurde unerwartet beendet.",
        };

        /// <summary>
        /// Removes every character the platform forbids in file names. For example, on Windows
        /// "1.2:3" becomes "1.23". A null, blank or fully stripped version yields "unknown".
        /// </summary>
        private static string SanitizeVersionForFileName(string? version)
        {
            if (string.IsNullOrWhiteSpace(version)) return "unknown";
            var safe = string.Concat(version.Split(Path.GetInvalidFileNameChars()));
            return safe.Length == 0 ? "unknown" : safe;
        }

        /// <summary>
        /// Deletes the top-level files of the updates folder, skipping the one path passed in,
        /// compared case-insensitively. Passing null protects no file. Every error is swallowed, so
        /// a locked file simply stays.
        /// </summary>
        private static void PurgeUpdatesDirectory(string? protectedInstallerPath = null)
        {
            try
            {
                if (!Directory.Exists(UpdatesDirectory)) return;
                foreach (var file in Directory.GetFiles(UpdatesDirectory))
                {
                    if (string.Equals(file, protectedInstallerPath, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    try { File.Delete(file); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Sets up the HTTP client for installer downloads. Connecting is capped at 10 seconds, and
        /// certificates are checked by the configured policy callback.
        /// </summary>
        public UpdateViewModel()
        {
            // Prefer HTTP/2, fall back to HTTP/1.1 where the server does not support it.
            var socketsHandler = new SocketsHttpHandler();
            socketsHandler.SslOptions.RemoteCertificateValidationCallback = ServerCertificatePolicy.GetCallback(Configuration);
            socketsHandler.ConnectTimeout = TimeSpan.FromSeconds(10);
            _http = new HttpClient(new Sentry.SentryHttpMessageHandler(socketsHandler))
            {
                DefaultRequestVersion = System.Net.HttpVersion.Version20,
                DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower,
                Timeout = InstallerDownloadTimeout
            };

            _statusText = "Idle.";
            CancelCommand = new Command(Cancel, ()=> CanCancel());
        }

        /// <summary>
        /// Has no effect when no run is active, because _cts is null then.
        /// </summary>
        private void Cancel() => _cts?.Cancel();

        /// <summary>
        /// Creates a token source only when none exists and drops the reference when stopping. It
        /// then refreshes the cancel command and IsRunning so the UI reflects the change.
        /// </summary>
        private void SetRunning(bool running)
        {
            if (running && _cts is null) _cts = new CancellationTokenSource();
            else if (!running && _cts is not null) _cts = null;

            CancelCommand.ChangeCanExecute();
            OnPropertyChanged(nameof(IsRunning));
        }
        /// <summary>
        /// Removes update leftovers only when it is safe to do so. It returns early if another
        /// process holds the lease, if a marker shows the current version has not yet reached its
        /// target, or if the marker's installer is still in use. Only IO and access errors are
        /// caught here, and they are logged as deferred cleanup.
        /// </summary>
        public void Cleanup(bool includeLegacyCaches = true)
        {
            try
            {
                // The lease is held until the method returns, so no download run can start while
                // files are being deleted.
                using var lease = UpdateDirectoryLease.TryAcquire(UpdateStateDirectory);
                if (lease is null) return;
                var marker = UpdateMarker.TryRead(UpdateStateDirectory);
                // A marker whose target this build has not reached belongs to a pending update and
                // must stay for a retry, so cleanup stops here. When no marker exists, cleanup
                // continues.
                if (marker is not null && !marker.ReachedTarget(Common.Constants.Version.Value)) return;
                if (!lease.IsInstallerAvailable(marker)) return;

                CleanupUnderLease(includeLegacyCaches);
            }
            catch (IOException exception)
            {
                Common.Logging.Log4NetLogger.Debug(typeof(UpdateViewModel), "[AutoUpdate] Cleanup deferred because updater state is unavailable", exception);
            }
            catch (UnauthorizedAccessException exception)
            {
                Common.Logging.Log4NetLogger.Debug(typeof(UpdateViewModel), "[AutoUpdate] Cleanup deferred because updater state is inaccessible", exception);
            }
        }

        /// <summary>
        /// Deletes the marker first and then all downloaded installers. Legacy caches are cleared
        /// only when asked to and when no UI-test state root is set.
        /// </summary>
        private void CleanupUnderLease(bool includeLegacyCaches)
        {
            UpdateMarker.Delete(UpdateStateDirectory);
            PurgeUpdatesDirectory();

            if (!includeLegacyCaches || UiTestLaunchSettings.UpdateStateRoot is not null)
            {
                // UI-Tests laufen neben der installierten Anwendung; deren Cache ist kein
                // Testartefakt und wird hier nicht geloescht.
                return;
            }

            CleanupLegacyCaches();
        }

        /// <summary>
        /// Deletes the "PririDex.Temp" folder next to the install folder. It retries while files are
        /// still locked, for example while the temp copy is exiting, and gives up after
        /// TempCopyCleanupLimit. It never throws.
        /// </summary>
        internal static async Task CleanupTempCopyAsync()
        {
            try
            {
                // The executable's folder is taken first, then its parent. "PririDex.Temp" is
                // looked up as a sibling of the executable's folder, not inside it.
                var main = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName ?? "");
                var installDir = string.IsNullOrEmpty(main) ? null : Path.GetDirectoryName(main);
                if (string.IsNullOrEmpty(installDir)) return;

                var tempCopyDirectory = Path.Combine(installDir, "PririDex.Temp");
                var stopwatch = Stopwatch.StartNew();
                // Loops until the folder is gone. Each failed delete checks the elapsed time and
                // then waits one interval before the next attempt.
                while (Directory.Exists(tempCopyDirectory))
                {
                    try
                    {
                        Directory.Delete(tempCopyDirectory, recursive: true);
                    }
                    catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                    {
                        // Checked only after a failure, so one more attempt is always made after
                        // the limit has passed before the method gives up.
                        if (stopwatch.Elapsed >= TempCopyCleanupLimit)
                        {
                            Common.Logging.Log4NetLogger.Info(typeof(UpdateViewModel),
                                $"[AutoUpdate] PririDex.Temp still locked after {TempCopyCleanupLimit.TotalSeconds:0} s: {exception.Message}");
                            return;
                        }

                        await Task.Delay(TempCopyCleanupInterval);
                    }
                }

                Common.Logging.Log4NetLogger.Info(typeof(UpdateViewModel),
                    $"[AutoUpdate] PririDex.Temp removed after {stopwatch.Elapsed.TotalSeconds:0.0} s");
            }
            catch (Exception exception)
            {
                Common.Logging.Log4NetLogger.Debug(typeof(UpdateViewModel), "[AutoUpdate] PririDex.Temp cleanup failed", exception);
            }
        }

        /// <summary>
        /// Clears three caches from older versions. It deletes and recreates the images folder so
        /// an empty one exists, deletes the *.db files at the top of the configuration path, and
        /// removes a cached executable from the cache directory. Every error is swallowed.
        /// </summary>
        private static void CleanupLegacyCaches()
        {
            //delete images
            var imageDir = Path.Combine(FileSystem.AppDataDirectory, "images");
            if (!string.IsNullOrEmpty(imageDir) && Directory.Exists(imageDir))
            {
                try
                {
                    var di = new DirectoryInfo(imageDir);
                    di.Delete(recursive: true);
                }
                catch
                {
                    // ignore
                }
                // Runs whether or not the delete succeeded, so the images folder exists afterwards
                // unless creating it fails too.
                if (!Directory.Exists(imageDir))
                {
                    try
                    {
                        Directory.CreateDirectory(imageDir);
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }

            //delete database cache
            imageDir = ConfigurationHelper.ConfigurationPath;
            // imageDir now holds the configuration path, not the image folder.
            if (!string.IsNullOrEmpty(imageDir) && Directory.Exists(imageDir))
            {
                var di = new DirectoryInfo(imageDir);
                // delete ONLY *.db in THIS root (not subfolders)
                foreach (var file in di.GetFiles("*.db"))
                {
                    try { file.Delete(); } catch { /* ignore */ }
                }
            }

            //delete Shared Cache
            try
            {
                var sharedName = Path.Combine(FileSystem.CacheDirectory, "PririDex.ClientMaui.exe");
                if (File.Exists(sharedName))
                {
                    File.Delete(sharedName);
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Does nothing if a run is already active. With doDownload, it validates the target, takes
        /// the directory lease, downloads, verifies and launches the installer. Without it, it
        /// builds the "PririDex.Temp" copy and hands over to it. Each failure sets a German status
        /// message and Phase Failed, and the finally block always clears the running state and
        /// finishes the Sentry transaction.
        /// </summary>
        public async Task StartUpdateAsync(bool doDownload, bool silent = true)
        {
            if (IsRunning) return;
            SignatureCheckFailed = false;
            InstallerVerificationFailed = false;
            // Snapshots the shared statics so that changes made while the run awaits cannot mix
            // values from two targets.
            var targetVersion = UpdateViewModel.TargetVersion;
            var downloadUrl = UpdateViewModel.DownloadUrl;
            var transaction = Sentry.SentrySdk.StartTransaction("update", "download");
            Sentry.SentrySdk.ConfigureScope(scope => scope.Transaction = transaction);

            try
            {
                SetRunning(true);
                ProgressPercent = 0;

                if (doDownload)
                {
                    if (!Version.TryParse(targetVersion, out var target)
                        || target.Revision < 0
                        || !Uri.TryCreate(downloadUrl, UriKind.Absolute, out var installerUri)
                        || (installerUri.Scheme != Uri.UriSchemeHttps && installerUri.Scheme != Uri.UriSchemeHttp))
                    {
                        StatusText = "Das Updateziel ist unvollstaendig. Bitte laden Sie die gewuenschte Version manuell herunter.";
                        Phase = UpdatePhase.Failed;
                        return;
                    }

                    // Held until the download branch ends, so a second window or Cleanup cannot
                    // touch the marker or the updates folder at the same time.
                    using var directoryLease = UpdateDirectoryLease.TryAcquire(UpdateStateDirectory);
                    if (directoryLease is null)
                    {
                        StatusText = "Ein anderes Fenster verarbeitet bereits ein Update. Bitte warten Sie.";
                        Phase = UpdatePhase.Failed;
                        return;
                    }

                    var existingMarker = UpdateMarker.TryRead(UpdateStateDirectory);
                    // A marker whose installer is still in use blocks a new download.
                    if (!directoryLease.IsInstallerAvailable(existingMarker))
                    {
                        StatusText = "Der vorherige Installer ist noch aktiv. Bitte warten Sie.";
                        Phase = UpdatePhase.Failed;
                        return;
                    }

                    StatusText = "Starte Download...";
                    Phase = UpdatePhase.Downloading;
                    // Keeps the installer file that the existing marker points to and deletes the
                    // other old downloads.
                    PurgeUpdatesDirectory(existingMarker?.InstallerPath);

                    var attemptId = Guid.NewGuid().ToString("N");
                    var updatesDir = UpdatesDirectory;
                    var localName = $"PririDex.ClientMaui.Setup_{SanitizeVersionForFileName(targetVersion)}_{attemptId}.exe";
                    var localFile = Path.Combine(updatesDir, localName);

                    // Non-success HTTP responses throw here. A 409 response is handled by the
                    // Conflict catch below.
                    await DownloadWithProgressAsync(new Uri(downloadUrl), localFile, _cts!.Token, p =>
                    {
                        ProgressPercent = p.Progress;
                        StatusText = p.ToStatus();
                    });
                    // The progress value is fixed at -1 for the verification phases that follow.
                    ProgressPercent = -1;

                    FileStream? installerHandle = null;
                    try
                    {
                        // FileShare.Read keeps other handles from opening the file for writing or
                        // deleting until this handle is disposed. That spans the signature check,
                        // the version read and the launch.
                        installerHandle = new FileStream(localFile, FileMode.Open, FileAccess.Read, FileShare.Read);
                    }
                    catch (IOException)
                    {
                        // Ohne lesenden Handle darf keine Signatur bestätigt werden.
                        InstallerVerificationFailed = true;
                        StatusText = "Die heruntergeladene Installationsdatei konnte nicht gelesen werden - das Update wurde nicht gestartet.";
                        Phase = UpdatePhase.Failed;
                        return;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        InstallerVerificationFailed = true;
                        StatusText = "Die heruntergeladene Installationsdatei konnte nicht gelesen werden - das Update wurde nicht gestartet.";
                        Phase = UpdatePhase.Failed;
                        return;
                    }

                    try
                    {
                        // A configuration switch can skip the Authenticode check. The version
                        // check below runs in either case.
                        if (!ConfigurationHelper.SkipInstallerSignatureCheck)
                        {
                            StatusText = "Signatur wird geprüft...";
                            Phase = UpdatePhase.Verifying;
                            // Yields once so the new status can reach the UI before the
                            // synchronous verification starts.
                            await Task.Delay(1);
                            var (ok, reason) = AuthenticodeVerifier.Verify(localFile, ExpectedSignerCn);
                            if (!ok)
                            {
                                Common.Logging.Log4NetLogger.Debug(typeof(UpdateViewModel), $"[AutoUpdate] Installer signature check failed: {reason} ({localFile})");
                                Sentry.SentrySdk.CaptureMessage("[AutoUpdate] Installer signature check failed: " + reason);
                                SignatureCheckFailed = true;
                                InstallerVerificationFailed = true;
                                StatusText = "Signaturprüfung fehlgeschlagen - das Update wurde nicht gestartet.";
                                Phase = UpdatePhase.Failed;
                                return;
                            }
                        }

                        StatusText = "Installerversion wird geprüft...";
                        await Task.Delay(1);
                        // The version is read through the held handle, so it comes from the same
                        // file that was just verified.
                        var artifactVersion = InstallerArtifactVersion.TryRead(installerHandle);
                        if (artifactVersion is null)
                        {
                            InstallerVerificationFailed = true;
                            StatusText = "Die Installerversion konnte nicht gelesen werden - das Update wurde nicht gestartet.";
                            Phase = UpdatePhase.Failed;
                            return;
                        }
                        // Parsed with InstallerArtifactVersion so both sides are compared in the
                        // same form, not as raw strings.
                        if (!InstallerArtifactVersion.TryParse(targetVersion, out var expectedVersion))
                        {
                            InstallerVerificationFailed = true;
                            StatusText = "Die erwartete Updateversion ist ungültig - das Update wurde nicht gestartet.";
                            Phase = UpdatePhase.Failed;
                            return;
                        }
                        if (!artifactVersion.Equals(expectedVersion))
                        {
                            InstallerVerificationFailed = true;
                            StatusText = "Die Installerversion stimmt nicht mit der erwarteten Updateversion überein - das Update wurde nicht gestartet.";
                            Phase = UpdatePhase.Failed;
                            return;
                        }

                        // From here on the marker and messages use the normalized form of the
                        // target version.
                        targetVersion = expectedVersion.ToString();
                        StatusText = "Update wird verarbeitet...";
                        Phase = UpdatePhase.Installing;
                        await Task.Delay(1);

                        // This is the last cancellation point. Once the marker has been written
                        // and the installer started, cancelling no longer stops the update.
                        _cts.Token.ThrowIfCancellationRequested();
                        var marker = new UpdateMarker
                        {
                            TargetVersion = targetVersion,
                            PreviousVersion = Common.Constants.Version.Value,
                            InstallerPath = localFile,
                            DownloadUrl = downloadUrl,
                            StartedUtc = DateTime.UtcNow,
                            Attempts = existingMarker is not null
                                && string.Equals(existingMarker.TargetVersion, targetVersion, StringComparison.Ordinal)
                                    ? existingMarker.Attempts + 1
                                    : 1,
                            AttemptId = attemptId
                        };
                        // The installer is never started without a persisted marker.
                        if (!UpdateMarker.Write(UpdateStateDirectory, marker))
                        {
                            StatusText = "Das Update konnte nicht vorbereitet werden. Bitte versuchen Sie es erneut.";
                            Phase = UpdatePhase.Failed;
                            return;
                        }

                        // A hosted UI is used only for silent runs from the temp copy. This window
                        // then stays open and waits for the installer. In every other case the app
                        // quits right after launch.
                        var hostedUi = silent && IsRunningFromTempCopy;
                        var (launched, installer) = await LaunchInstallerAsync(localFile, silent, hostedUi, attemptId);
                        // Released only after the launch attempt. The finally block below covers
                        // every early return.
                        installerHandle.Dispose();
                        installerHandle = null;
                        // LaunchInstallerAsync has already set the failure status when launched is
                        // false.
                        if (!launched) return;
                        if (!hostedUi)
                        {
                            QuitApplication();
                            return;
                        }
                        // installer is non-null here, because a successful hosted launch always
                        // returns the process.
                        await WaitForInstallerAsync(installer!);
                    }
                    finally
                    {
                        installerHandle?.Dispose();
                    }
                }
                else
                {
                    // The handover path downloads nothing. The overload called next builds the
                    // local "PririDex.Temp" copy.
                    Phase = UpdatePhase.Preparing;
                    ProgressPercent = -1;
                    // This overload does not download anything. It refreshes the "PririDex.Temp"
                    // copy of the running app for the handover.
                    await DownloadWithProgressAsync(_cts!.Token, p =>
                    {
                        ProgressPercent = p.Progress;
                        StatusText = p.ToStatus();
                        OnPropertyChanged(nameof(StatusText));
                        OnPropertyChanged(nameof(ProgressPercent));
                    });

                    //Copy Temp location
                    var tempFile = string.Empty;
                    // The temp copy is expected at <parent of the exe
                    // folder>\PririDex.Temp\PririDex.ClientMaui.exe, the same place the copy step
                    // writes it.
                    var main = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName ?? "");
                    var installDir = string.IsNullOrEmpty(main) ? null : Path.GetDirectoryName(main);
                    if (!string.IsNullOrEmpty(installDir))
                    {
                        tempFile = Path.Combine(installDir, "PririDex.Temp", "PririDex.ClientMaui.exe");
                    }

                    // On non-Windows platforms the run ends after the copy, without a handover or
                    // a status change.
                    if (!OperatingSystem.IsWindows())
                    {
                        return;
                    }
                    else if (tempFile == null || !File.Exists(tempFile))
                    {
                        Common.Logging.Log4NetLogger.Debug(typeof(UpdateViewModel), $"[AutoUpdate] Temp copy missing: {tempFile}");
                        StatusText = "Der Installer konnte nicht gestartet werden – möglicherweise durch Virenschutz oder eine Richtlinie blockiert.";
                        Phase = UpdatePhase.Failed;
                    }
                    else
                    {
                        // Auf das Signal warten, erst danach beenden - kein fester Timer-Exit.
                        var handoffName = UpdateHandoffSignal.CreateName();
                        // The signal is created before the copy starts, so it exists whenever the
                        // copy tries to set it. It is disposed when this block ends.
                        using var handoff = UpdateHandoffSignal.Create(handoffName);

                        // If the copy cannot be started, the app stays open and shows the failure.
                        if (!LaunchSeltavanUpdater(tempFile, handoffName))
                        {
                            StatusText = "Der Installer konnte nicht gestartet werden – möglicherweise durch Virenschutz oder eine Richtlinie blockiert.";
                            Phase = UpdatePhase.Failed;
                            return;
                        }

                        StatusText = "Update wird gestartet...";
                        Phase = UpdatePhase.HandingOver;

                        // The app quits after the wait whether the copy signalled or the timeout
                        // elapsed. The outcome is only logged.
                        var temporaryReady = await UpdateHandoffSignal.WaitAsync(handoff, UpdateHandoffSignal.DefaultTimeout);
                        Common.Logging.Log4NetLogger.Info(typeof(UpdateViewModel),
                            $"[AutoUpdate] Handoff to the Temp copy: {(temporaryReady ? "signaled" : "timeout")}");
                        QuitApplication();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // This also catches the TaskCanceledException that HttpClient throws when its
                // timeout elapses, so a timeout is reported as a cancelled update.
                StatusText = "Update abgebrochen.";
                Phase = UpdatePhase.Failed;
            }
            catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Conflict)
            {
                // A 409 from the download server means it has no installer for this target yet.
                // This is logged as info, not sent to Sentry.
                Common.Logging.Log4NetLogger.Info(typeof(UpdateViewModel),
                    $"[AutoUpdate] The server has no installer for target {targetVersion} yet");
                StatusText = "Die angeforderte Version ist auf dem Server noch nicht verfügbar. Bitte versuchen Sie es später erneut.";
                Phase = UpdatePhase.Failed;
            }
            catch (Exception ex)
            {
                // Any other failure is logged, sent to Sentry, and its message is shown in the
                // status.
                Common.Logging.Log4NetLogger.Debug(typeof(UpdateViewModel), "[AutoUpdate] Update failed", ex);
                Sentry.SentrySdk.CaptureException(ex);
                StatusText = $"Error: {ex.Message}";
                Phase = UpdatePhase.Failed;
            }
            finally
            {
                // Runs on every exit from the try block, including the early returns, so the
                // cancel command is always disabled again.
                SetRunning(false);
                transaction.Finish();
            }
        }

        // Start the signed installer. Returns whether it was launched and the started process.
        private async Task<(bool Launched, Process? Installer)> LaunchInstallerAsync(string installerPath, bool silent, bool hostedUi, string attemptId)
        {
            // On other platforms it returns without changing the status.
            if (!OperatingSystem.IsWindows()) return (false, null);

            // Example arguments for a silent, non-hosted run: "/S /AUTOUPDATE /PID=1234
            // /ATTEMPTID=abc…". A hosted run adds "/HOSTEDUI " after "/AUTOUPDATE ".
            // UseShellExecute starts the installer through the shell.
            var psi = new ProcessStartInfo
            {
                FileName = installerPath,
                WorkingDirectory = Path.GetDirectoryName(installerPath),
                Arguments = $"{(silent ? "/S " : "")}/AUTOUPDATE {(hostedUi ? "/HOSTEDUI " : "")}/PID={Environment.ProcessId} /ATTEMPTID={attemptId}",
                UseShellExecute = true
            };

            Process? p;
            try { p = Process.Start(psi); }
            catch (Exception ex)
            {
                Common.Logging.Log4NetLogger.Debug(typeof(UpdateViewModel), "[AutoUpdate] Installer launch failed: " + installerPath, ex);
                Sentry.SentrySdk.CaptureException(ex);
                StatusText = $"Der Installer konnte nicht gestartet werden – möglicherweise durch Virenschutz oder eine Richtlinie blockiert.";
                Phase = UpdatePhase.Failed;
                return (false, null);
            }

            if (p is null)
            {
                Common.Logging.Log4NetLogger.Debug(typeof(UpdateViewModel), "[AutoUpdate] Process.Start returned null for installer: " + installerPath, null);
                Sentry.SentrySdk.CaptureMessage("[AutoUpdate] Process.Start returned null for installer: " + installerPath);
                StatusText = $"Der Installer konnte nicht gestartet werden – möglicherweise durch Virenschutz oder eine Richtlinie blockiert.";
                Phase = UpdatePhase.Failed;
                return (false, null);
            }

            // In hosted mode WaitForInstallerAsync takes over watching the process, so no
            // early-exit check is made here.
            if (hostedUi) return (true, p);

            // Waits 1.5 seconds to catch an installer that stops at once. If it has already
            // exited, the run counts as failed and the reason for its exit code is shown.
            await Task.Delay(1500);
            if (p.HasExited)
            {
                var reason = InstallerExitReason(p.ExitCode);
                StatusText = $"Update fehlgeschlagen: {reason} (Code {p.ExitCode})";
                Phase = UpdatePhase.Failed;
                Common.Logging.Log4NetLogger.Debug(typeof(UpdateViewModel), $"[AutoUpdate] Installer exited early with code {p.ExitCode}: {installerPath}");
                Sentry.SentrySdk.CaptureMessage($"[AutoUpdate] Installer exited early with code {p.ExitCode}");
                return (false, p);
            }

            return (true, p);
        }

        // Hosted UI: show the progress until the installer has finished, then quit.
        private async Task WaitForInstallerAsync(Process installer)
        {
            StatusText = "Update wird installiert...";
            Phase = UpdatePhase.Installing;

            // Stays true unless the ten-minute wait is cancelled.
            bool exited = true;
            try
            {
                // Only the wait is limited. When the time runs out, the installer process keeps
                // running.
                using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(10));
                await installer.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                exited = false;
            }

            // After a timeout the window quits without relaunching the installed client.
            if (!exited)
            {
                Common.Logging.Log4NetLogger.Debug(typeof(UpdateViewModel), "[AutoUpdate] Installer still running after 10 min - closing the hosted update window");
                Sentry.SentrySdk.CaptureMessage("[AutoUpdate] Installer timeout in hosted mode");
                QuitApplication();
                return;
            }

            // Exit code 0 is the only success. Any other code shows its reason, relaunches the
            // installed client and quits.
            if (installer.ExitCode == 0)
            {
                Phase = UpdatePhase.HandingOver;
                QuitApplication();
            }
            else
            {
                var reason = InstallerExitReason(installer.ExitCode);
                StatusText = $"Update fehlgeschlagen: {reason} (Code {installer.ExitCode})";
                Phase = UpdatePhase.Failed;
                Common.Logging.Log4NetLogger.Debug(typeof(UpdateViewModel), $"[AutoUpdate] Installer exited with code {installer.ExitCode} in hosted mode");
                Sentry.SentrySdk.CaptureMessage($"[AutoUpdate] Installer exited with code {installer.ExitCode} in hosted mode");
                // Leaves the failure message on screen for 2.5 seconds before the relaunch and
                // quit.
                await Task.Delay(2500);
                TryRelaunchInstalledApp();
                QuitApplication();
            }
        }

        /// <summary>
        /// Starts the installed client again after a failed hosted install. The registry install
        /// folder is used first, then an "PririDex.ClientMaui" folder beside the running copy's
        /// folder. Errors are logged and never thrown.
        /// </summary>
        internal static void TryRelaunchInstalledApp()
        {
            try
            {
                // Prefer the install directory from the registry; otherwise use the
                // application folder next to the running copy.
                var installDir = PririDex.ClientMaui.Platforms.Windows.UpdateStatusRegistry.TryReadInstallDir();
                if (string.IsNullOrEmpty(installDir))
                {
                    var main = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName ?? "");
                    var installDirParent = string.IsNullOrEmpty(main) ? null : Path.GetDirectoryName(main);
                    if (!string.IsNullOrEmpty(installDirParent))
                    {
                        // For example, a copy running from C:\Apps\PririDex.Temp falls back to
                        // C:\Apps\PririDex.ClientMaui\PririDex.ClientMaui.exe.
                        installDir = Path.Combine(installDirParent, "PririDex.ClientMaui");
                    }
                }

                if (string.IsNullOrEmpty(installDir)) return;

                var installed = Path.Combine(installDir, "PririDex.ClientMaui.exe");
                if (File.Exists(installed))
                {
                    Process.Start(new ProcessStartInfo { FileName = installed, UseShellExecute = true });
                }
            }
            catch (Exception ex)
            {
                Common.Logging.Log4NetLogger.Debug(typeof(UpdateViewModel), "[AutoUpdate] Relaunch of the installed client failed", ex);
                Sentry.SentrySdk.CaptureException(ex);
            }
        }

        /// <summary>
        /// Starts the temp copy with the start info built by TempCopyStartInfo, which receives the
        /// handoff signal name. It returns false on non-Windows platforms, when Process.Start
        /// returns null, or when starting throws. Only a thrown exception is also sent to Sentry.
        /// </summary>
        private static bool LaunchSeltavanUpdater(string tempCopyExe, string handoffName)
        {
            if (!OperatingSystem.IsWindows()) return false;

            var psi = TempCopyStartInfo.Create(tempCopyExe, handoffName);

            try
            {
                if (Process.Start(psi) is null)
                {
                    Common.Logging.Log4NetLogger.Debug(typeof(UpdateViewModel), "[AutoUpdate] Process.Start returned null for the Temp copy: " + tempCopyExe);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                Common.Logging.Log4NetLogger.Debug(typeof(UpdateViewModel), "[AutoUpdate] Temp copy start failed: " + tempCopyExe, ex);
                Sentry.SentrySdk.CaptureException(ex);
                return false;
            }
        }

        /// <summary>
        /// Immutable snapshot passed to the progress callbacks. Progress is a fraction from 0 to 1,
        /// or -1 where no byte count exists.
        /// </summary>
        private readonly struct DownloadProgress
        {
            public long BytesReceived { get; }
            public long? TotalBytes { get; }
            /// <summary>
            /// Set to 0 while the total size is unknown and to 1.0 in the final report.
            /// </summary>
            public double Progress { get; }
            public double BytesPerSecond { get; }
            public TimeSpan? Eta { get; }
            public string? Text { get; }

            public DownloadProgress(long bytesReceived, long? totalBytes, double progress, double bytesPerSecond, TimeSpan? eta, string? text = null)
            {
                BytesReceived = bytesReceived;
                TotalBytes = totalBytes;
                Progress = progress;
                BytesPerSecond = bytesPerSecond;
                Eta = eta;
                Text = text;
            }

            public string ToStatus()
            {
                var to4 = (long v) =>
                {
                    if (v < 1024L) return $"{v} B";
                    if (v < 1048576L) return $"{v / 1024.0:0.0} KB";
                    if (v < 1073741824L) return $"{v / 1048576.0:0.00} MB";
                    return $"{v / 1073741824.0:0.00} GB";
                };

                var speed = BytesPerSecond > 0 ? $"{to4((long)BytesPerSecond)}/s" : null;
                var size = TotalBytes.HasValue ? to4(TotalBytes.Value) : null;
                var eta = Eta.HasValue ? $"{(int)Eta.Value.TotalSeconds}s verbleiben" : null;

                // A non-empty Text overrides everything. Otherwise the status is the fixed
                // downloading message.
                if (!string.IsNullOrEmpty(Text)) return Text!;
                return "Update wird heruntergeladen...";
            }
        }

        /// <summary>
        /// Mirrors the executable's folder into the "PririDex.Temp" sibling. It first deletes all old
        /// files and top-level subfolders there, then copies every file. Single failures are
        /// ignored, so the copy can be incomplete. The caller later only checks that the executable
        /// exists.
        /// </summary>
        private async Task DownloadWithProgressAsync(CancellationToken token, Action<DownloadProgress> report)
        {
            // The first report sets the preparing message. The token-aware delay lets a cancel
            // that is already pending stop the run before any files are touched.
            report(new DownloadProgress(0, 0, -1, 0, null, "Update wird vorbereitet..."));
            await Task.Delay(1, token);

            //Get main folder
            var main = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName ?? "");
            // If the executable's path or its parent folder cannot be found, the method returns
            // without copying, and the caller then reports a missing temp copy.
            if (string.IsNullOrEmpty(main)) return;
            //Parrent
            var mainDir = new DirectoryInfo(main);
            if (mainDir.Parent == null) return;
            // Example: an exe in C:\Apps\PririDex.ClientMaui leads to the target
            // C:\Apps\PririDex.Temp.
            var installationDir = new DirectoryInfo(Path.Combine(mainDir.Parent?.FullName ?? "", "PririDex.Temp"));
            List<FileInfo> allFiles = new();
            List<DirectoryInfo> dirToDelete = new List<DirectoryInfo>();
            if (!installationDir.Exists)
            {
                //create
                installationDir.Create();
            }
            else
            {
                //cleen
                FindFiles(installationDir, ref allFiles);
                // Old contents are gathered as every file at any depth plus each top-level
                // subfolder. The subfolders are later removed recursively.
                FindDirToDelete(installationDir, ref dirToDelete);
            }
            //fill temp
            List<FileInfo> newFilesToCopy = new();
            // The file list is collected before any copying, so files created later are not
            // included.
            FindFiles(mainDir,ref newFilesToCopy);

            for (var i = 0; i < allFiles.Count; i++)
            {
                try
                {
                    File.Delete(allFiles[i].FullName);
                }
                catch
                {
                    //ignore
                }
            }
            // Checks Exists again, because a subfolder may already be gone after its files were
            // deleted.
            for (var i = 0; i < dirToDelete.Count; i++)
            {
                if (dirToDelete[i].Exists)
                {
                    try
                    {
                        dirToDelete[i].Delete(true);
                    }
                    catch
                    {
                        //ignore;
                    }
                }
            }

            for (var i = 0; i < newFilesToCopy.Count; i++)
            {
                var directory = Path.GetDirectoryName(newFilesToCopy[i].FullName)??"";
                // Turns the absolute folder into a path relative to the exe folder by removing the
                // exe folder's path case-insensitively. For example, C:\Apps\App\sub becomes
                // "\SUB", which is appended to the temp folder's full path. Files directly in the
                // exe folder give an empty string and land at the temp root.
                directory = directory.ToUpper().Replace(main.ToUpper(), string.Empty);
                var dirInfo = new DirectoryInfo(installationDir.FullName + directory);
                if(!dirInfo.Exists)
                {
                    try
                    {
                        dirInfo.Create();
                    }
                    catch { /*ignore*/ }
                }
                try
                {
                    // File.Copy is called without overwrite, which is why the old files are
                    // deleted first.
                    File.Copy(newFilesToCopy[i].FullName, Path.Combine(dirInfo.FullName, Path.GetFileName(newFilesToCopy[i].FullName)));
                }
                catch { /*ignore*/ }
            }
            // The final report repeats the preparing message, and the delay gives one more chance
            // to cancel before the handover.
            report(new DownloadProgress(0, 0, -1, 0, null, "Update wird vorbereitet..."));
            await Task.Delay(1, token);
        }

        /// <summary>
        /// Collects only the immediate subfolders. Their contents are handled by the recursive
        /// delete.
        /// </summary>
        private void FindDirToDelete(DirectoryInfo directory, ref List<DirectoryInfo> dirToDelete)
        {
            foreach (var subDir in directory.GetDirectories())
            {
                dirToDelete.Add(subDir);
            }
        }

        /// <summary>
        /// Collects files depth-first. Subfolders are walked before the folder's own files, so the
        /// list holds every file at any depth.
        /// </summary>
        private void FindFiles(DirectoryInfo directory, ref List<FileInfo> filesToDelete)
        {
            foreach (var subDir in directory.GetDirectories())
            {
                FindFiles(subDir, ref filesToDelete);
            }

            foreach (var file in directory.GetFiles())
            {
                filesToDelete.Add(file);
            }
            return;
        }

        /// <summary>
        /// Streams the response body into a uniquely named ".download" file beside the destination,
        /// and reports progress at most every 100 ms. The file is moved to the destination only
        /// after the whole body has been read. The finally block deletes the partial file on any
        /// failure or cancellation.
        /// </summary>
        private async Task DownloadWithProgressAsync(Uri uri, string destinationFile, CancellationToken token, Action<DownloadProgress> report)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, uri);
            // ResponseHeadersRead returns once the headers arrive, so the body can be streamed and
            // reported instead of buffered in memory.
            using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, token);
            // Throws an HttpRequestException that carries the status code, which StartUpdateAsync
            // matches for 409.
            resp.EnsureSuccessStatusCode();

            // Null when the server sends no Content-Length. Progress then stays at 0 and no
            // remaining time is computed.
            long? total = resp.Content.Headers.ContentLength;

            Directory.CreateDirectory(Path.GetDirectoryName(destinationFile)!);
            // Fester Name im gemeinsamen AppData-Ordner wuerde paralleles Aktualisieren
            // (zweite Instanz, Retry) korrumpieren.
            string tempFile = destinationFile + "." + Guid.NewGuid().ToString("N") + ".download";

            // The stopwatch drives both the report throttle and the speed calculation.
            var sw = Stopwatch.StartNew();
            long bytes = 0;

            try
            {
                // FileMode.CreateNew fails if the file exists. The GUID suffix makes a clash
                // between parallel attempts practically impossible.
                using (var httpStream = await resp.Content.ReadAsStreamAsync(token))
                using (var fs = new FileStream(tempFile, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                {
                    var buffer = new byte[81920];
                    int read;

                    var lastReport = TimeSpan.Zero;

                    while ((read = await httpStream.ReadAsync(buffer.AsMemory(0, buffer.Length), token)) > 0)
                    {
                        await fs.WriteAsync(buffer.AsMemory(0, read), token);
                        bytes += read;

                        // Reports only when more than 100 ms have passed since the last report, so
                        // fast downloads do not flood the UI thread.
                        if (sw.Elapsed - lastReport > TimeSpan.FromMilliseconds(100)) //throttle UI updates
                        {
                            var seconds = sw.Elapsed.TotalSeconds;
                            var bytesPerSecond = seconds > 0 ? bytes / seconds : 0;
                            // Example: 2,000,000 of 10,000,000 bytes gives 0.2.
                            var progress = (total.HasValue && total.Value > 0) ? (double)bytes / total.Value : 0d;
                            // Remaining bytes divided by the average speed so far. For example,
                            // 2,000,000 bytes after 4 s is 500,000 B/s, so the remaining 8,000,000
                            // bytes give 16 s.
                            TimeSpan? eta = (bytesPerSecond > 0 && total.HasValue)
                                ? TimeSpan.FromSeconds((total.Value - bytes) / bytesPerSecond)
                                : (TimeSpan?)null;

                            report(new DownloadProgress(bytes, total, progress, bytesPerSecond, eta));

                            lastReport = sw.Elapsed;
                        }
                    }
                }

                // Checked before the move, so a cancellation that arrives right after the last
                // read leaves no installer at the destination.
                token.ThrowIfCancellationRequested();
                // File.Move without overwrite throws if the destination exists. The attempt id in
                // the destination name keeps it unique.
                File.Move(tempFile, destinationFile);

                report(new DownloadProgress(bytes, total, 1.0, 0, TimeSpan.Zero));
            }
            finally
            {
                // After a successful move the temporary path no longer exists, so this only
                // removes partial files left by a failure or cancellation.
                try { File.Delete(tempFile); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        /// <summary>
        /// Called with no argument from a property setter, CallerMemberName supplies that
        /// property's name. The other calls pass names explicitly for derived properties.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
