/*
 * Builds the MAUI application. CreateMauiApp first turns UI-test launch settings into WebView2
 * environment variables, then picks per-platform data, work, temp and settings folders and layers
 * the embedded appsettings.json, a live appsettings.json and an optional dev file into the
 * builder's configuration. Next it sets the API address, decides whether to register Sentry,
 * starts a background HTTP/3 probe, registers services, builds the app and starts a deep-link pipe
 * listener. The probe methods share a lock-guarded cancellation source and generation counter, so
 * only the newest probe can publish its result to Http3State.
 */
using Microsoft.AspNetCore.Components.Authorization;
using MudBlazor.Services;
using CommunityToolkit.Maui;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.LifecycleEvents;
using Microsoft.Maui.Storage;
using SkiaSharp.Views.Maui.Controls.Hosting;
using Telerik.Maui.Controls.Compatibility;
using PririDex.ClientApp.Identity;
using PririDex.ClientMaui.Components;
using PririDex.Common.Constants;
using PririDex.Common.Enum;
using PririDex.Common.Http;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects;
using PririDex.Common.Services;
using PririDex.Common.Settings;
using PririDex.Infrastructure.LocalStorage;
using PririDex.Infrastructure.LocalStorage.StorageOptions;
using PririDex.Infrastructure.Service;
using PririDex.Infrastructure.SignalRClient;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Objects.Language;
using PririDex.Common.DisplaySettings;
using PririDex.SharedComponents;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Services;
using PririDex.SharedComponents.Grid;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.Infrastructure.LlmSetup;
using PririDex.SharedComponents.Scheduler;
using PririDex.McpIntegration;
using PririDex.Common.Hotkeys;
using Toolbelt.Blazor.Extensions.DependencyInjection;
using PririDex.Common.Icons;
using PririDex.Common.Splash;
using PririDex.SharedComponents.Loading;
using PririDex.ClientMaui.Components.SplashOverlay;
using PririDex.ClientMaui.Logging;
using PririDex.ClientMaui.Services;
using System.Diagnostics;
using System.Reflection;
using Sentry.Maui;
using Sentry;
using Exception = System.Exception;

namespace PririDex.ClientMaui
{
    public static partial class MauiProgram
    {
        /// <summary>
        /// Name of the .NET runtime AppContext switch for HTTP/3 in SocketsHttpHandler; a switch
        /// that is present and set to false counts as an explicit opt-out in
        /// IsHttp3RuntimeExplicitlyDisabled.
        /// </summary>
        private const string Http3SupportSwitchName = "System.Net.SocketsHttpHandler.Http3Support";
        /// <summary>
        /// Environment variable the runtime reads for the same setting; the values "0" or "false"
        /// (any case) count as an opt-out.
        /// </summary>
        private const string Http3SupportEnvironmentVariable = "DOTNET_SYSTEM_NET_HTTP_SOCKETSHTTPHANDLER_HTTP3SUPPORT";
        /// <summary>
        /// Guards _http3ProbeCancellationSource and _http3ProbeGeneration together, so a probe
        /// start, a cancel and a probe completion always see a consistent pair.
        /// </summary>
        private static readonly object Http3ProbeSync = new object();
        /// <summary>
        /// Source of the probe currently in flight, or null when none is running. Each new probe
        /// replaces it, and a cancel or the current probe's completion clears it.
        /// </summary>
        private static CancellationTokenSource? _http3ProbeCancellationSource;
        /// <summary>
        /// Incremented by every probe start and every cancel. A finishing probe publishes its
        /// result only if this value still equals the generation it was started with.
        /// </summary>
        private static long _http3ProbeGeneration;

        /// <summary>
        /// Reads app, available and total memory plus the low-memory flag. It writes them both as
        /// string tags and as a typed "memory" context on the global Sentry scope, so later events
        /// carry the latest figures. Runs once after Build and then from the ten-second timer; any
        /// exception is swallowed so the timer callback never throws.
        /// </summary>
        private static void RefreshMemoryScope()
        {
            try
            {
                int appKb = _scopeMemoryInfo.GetAppMemoryUsage();
                int availKb = _scopeMemoryInfo.GetAvailableMemory();
                int totalKb = _scopeMemoryInfo.GetTotalMemory();
                bool low = _scopeMemoryInfo.HasLowMemory();
                SentrySdk.ConfigureScope(scope =>
                {
                    scope.SetTag("memory.app_kb", appKb.ToString());
                    scope.SetTag("memory.available_kb", availKb.ToString());
                    scope.SetTag("memory.total_kb", totalKb.ToString());
                    scope.SetTag("memory.low", low ? "true" : "false");
                    scope.Contexts["memory"] = new Dictionary<string, object?>
                    {
                        ["app_kb"] = appKb,
                        ["available_kb"] = availKb,
                        ["total_kb"] = totalKb,
                        ["low_memory"] = low,
                    };
                });
            }
            catch
            {
                // Intentionally empty
            }
        }

        /// <summary>
        /// Returns the text after the first argument that starts with prefix, compared
        /// case-insensitively, with double quotes removed and whitespace trimmed. Example: prefix
        /// "/DATADIR=" and argument /datadir="D:\Data" yields D:\Data. Returns null when no
        /// argument matches or reading the arguments throws; an argument equal to the prefix alone
        /// yields an empty string.
        /// </summary>
        private static string? GetCommandLineValue(string prefix)
        {
            try
            {
                foreach (var cmd in UiTestLaunchSettings.GetEffectiveCommandLineArgs())
                {
                    if (string.IsNullOrEmpty(cmd)) continue;
                    var c = cmd.Trim();
                    if (c.ToUpper().StartsWith(prefix.ToUpper()))
                    {
                        return c.Substring(prefix.Length).Replace("\"", "").Trim();
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// True only when some argument equals flag as a whole, ignoring case and surrounding
        /// spaces; "/DEVMODE=1" does not match "/DEVMODE". A failure while reading the arguments
        /// counts as false.
        /// </summary>
        private static bool HasCommandLineFlag(string flag)
        {
            try
            {
                return UiTestLaunchSettings.GetEffectiveCommandLineArgs()
                    .Any(cmd => !string.IsNullOrEmpty(cmd) && cmd.Trim().Equals(flag, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Entry point of the HTTP/3 check, called once from CreateMauiApp after
        /// ConfigurationHelper.ApiAddress is set, because StartHttp3Probe reads that address. An
        /// explicit opt-out pins the mode to ExplicitlyDisabled and skips the reprobe subscription,
        /// so later reprobe requests have no effect. The opt-out is either the Http3 setting equal
        /// to exactly "0" or the runtime switch or environment variable.
        /// </summary>
        private static void ConfigureHttp3Probe(IConfiguration configuration)
        {
            try
            {
                if (string.Equals(configuration.GetValue<string>("SeltavanConfiguration:Http3"), "0", StringComparison.Ordinal) ||
                    IsHttp3RuntimeExplicitlyDisabled())
                {
                    CancelHttp3Probe();
                    SetHttp3Mode(Http3Mode.ExplicitlyDisabled);
                    LogHttp3("[Http3] HTTP/3 is explicitly disabled; using HTTP/2.");
                    return;
                }

                // Each reprobe request starts a fresh probe with the same configuration.
                // BeginHttp3Probe cancels any probe still running, so with overlapping requests
                // only the newest can set the mode.
                Http3State.ReprobeRequested += (_, _) => StartHttp3Probe(configuration);
                StartHttp3Probe(configuration);
            }
            catch
            {
                // If setup itself fails, HTTP/3 falls back to Disabled rather than
                // ExplicitlyDisabled, the same outcome as a failed probe.
                CancelHttp3Probe();
                SetHttp3Mode(Http3Mode.Disabled);
                LogHttp3("[Http3] Probe setup failed; using HTTP/2.");
            }
        }

        /// <summary>
        /// Starts one probe without waiting for it: the mode becomes Probing at once and
        /// CompleteHttp3ProbeAsync sets the result later. The stopwatch travels with the probe, so
        /// the completion log reports the total time from this call.
        /// </summary>
        private static void StartHttp3Probe(IConfiguration configuration)
        {
            var stopwatch = Stopwatch.StartNew();
            try
            {
                // An address that is not an absolute URI, such as an empty string or a relative
                // path, disables HTTP/3 without any network attempt. The cancel also invalidates
                // any earlier probe, so that probe cannot overwrite this result.
                if (!Uri.TryCreate(ConfigurationHelper.ApiAddress, UriKind.Absolute, out var apiAddress))
                {
                    CancelHttp3Probe();
                    SetHttp3Mode(Http3Mode.Disabled);
                    LogHttp3($"[Http3] Probe disabled in {stopwatch.ElapsedMilliseconds} ms because the API address is invalid.");
                    return;
                }

                var (generation, cancellationSource) = BeginHttp3Probe();
                SetHttp3Mode(Http3Mode.Probing);
                // The task is discarded. CompleteHttp3ProbeAsync catches exceptions from creating
                // the client and from the probe itself, and the helpers it calls in its finally
                // block swallow their own errors.
                _ = CompleteHttp3ProbeAsync(apiAddress, generation, cancellationSource, stopwatch, configuration);
            }
            catch
            {
                CancelHttp3Probe();
                SetHttp3Mode(Http3Mode.Disabled);
                LogHttp3($"[Http3] Probe startup failed in {stopwatch.ElapsedMilliseconds} ms; using HTTP/2.");
            }
        }

        /// <summary>
        /// Registers a new probe. Under the lock it swaps in a fresh source that cancels itself
        /// after three seconds and takes the next generation number, then cancels the previous
        /// source outside the lock. Example: with the generation 4 probe running, a reprobe gets
        /// generation 5 and cancels the source of 4, so the later result of 4 is ignored.
        /// </summary>
        private static (long Generation, CancellationTokenSource CancellationSource) BeginHttp3Probe()
        {
            CancellationTokenSource? previousCancellationSource;
            CancellationTokenSource cancellationSource = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            long generation;

            lock (Http3ProbeSync)
            {
                previousCancellationSource = _http3ProbeCancellationSource;
                _http3ProbeCancellationSource = cancellationSource;
                generation = ++_http3ProbeGeneration;
            }

            // Cancel runs token callbacks synchronously. Calling it after the lock is released
            // keeps those callbacks from running while Http3ProbeSync is held.
            CancelProbe(previousCancellationSource);
            return (generation, cancellationSource);
        }

        /// <summary>
        /// Runs the probe and publishes its outcome. Any exception counts as HTTP/3 unavailable,
        /// including cancellation by the three-second timeout or by a newer probe. The finally
        /// block applies the result only if this probe's generation and source are still current; a
        /// superseded or cancelled probe just disposes its source and logs nothing.
        /// </summary>
        private static async Task CompleteHttp3ProbeAsync(
            Uri apiAddress,
            long generation,
            CancellationTokenSource cancellationSource,
            Stopwatch stopwatch,
            IConfiguration configuration)
        {
            bool isEnabled = false;
            try
            {
                using HttpClient probeClient = new HttpClient(CreateHttp3ProbeHandler(configuration))
                {
                    Timeout = Timeout.InfiniteTimeSpan
                };

                // The client's own timeout is infinite, so only the token limits the probe: three
                // seconds from BeginHttp3Probe, or less if a newer probe or CancelHttp3Probe
                // cancels it. Disposing the client at the end of the try block also disposes the
                // handler it was given.
                isEnabled = await Http3Probe.ProbeAsync(probeClient, apiAddress, cancellationSource.Token).ConfigureAwait(false);
            }
            catch
            {
                isEnabled = false;
            }
            finally
            {
                bool logCompletion = false;
                lock (Http3ProbeSync)
                {
                    if (generation == _http3ProbeGeneration && ReferenceEquals(cancellationSource, _http3ProbeCancellationSource))
                    {
                        // Clearing the field records that no probe is in flight, so a later
                        // CancelHttp3Probe or BeginHttp3Probe does not touch the source disposed
                        // just below.
                        _http3ProbeCancellationSource = null;
                        SetHttp3Mode(isEnabled ? Http3Mode.Enabled : Http3Mode.Disabled);
                        logCompletion = generation == _http3ProbeGeneration;
                    }
                }

                // Disposed in every case. BeginHttp3Probe may be cancelling this same source
                // concurrently, and CancelProbe swallows the exception that can follow.
                cancellationSource.Dispose();

                if (logCompletion)
                {
                    LogHttp3($"[Http3] Probe {(isEnabled ? "enabled" : "disabled")} in {stopwatch.ElapsedMilliseconds} ms.");
                }
            }
        }

        /// <summary>
        /// Handler used only by the probe client. The callback that ServerCertificatePolicy builds
        /// from the configuration checks server certificates, and connecting may take at most three
        /// seconds, the same limit as the probe's overall token.
        /// </summary>
        private static SocketsHttpHandler CreateHttp3ProbeHandler(IConfiguration configuration)
        {
            return new SocketsHttpHandler
            {
                SslOptions =
                {
                    RemoteCertificateValidationCallback = ServerCertificatePolicy.GetCallback(configuration),
                },
                ConnectTimeout = TimeSpan.FromSeconds(3),
            };
        }

        /// <summary>
        /// Stops any probe in flight and bumps the generation even when none is running. A probe
        /// that finishes afterwards then fails the generation check and leaves untouched the mode
        /// the caller sets next.
        /// </summary>
        private static void CancelHttp3Probe()
        {
            CancellationTokenSource? cancellationSource;
            lock (Http3ProbeSync)
            {
                cancellationSource = _http3ProbeCancellationSource;
                _http3ProbeCancellationSource = null;
                _http3ProbeGeneration++;
            }

            CancelProbe(cancellationSource);
        }

        /// <summary>
        /// Cancels a source that may be null. Exceptions are swallowed, for example
        /// ObjectDisposedException when the probe has already disposed that source.
        /// </summary>
        private static void CancelProbe(CancellationTokenSource? cancellationSource)
        {
            try
            {
                cancellationSource?.Cancel();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// True when the runtime HTTP/3 switch exists and is false, or when the environment
        /// variable is "0" or "false" in any case. An unset switch falls through to the environment
        /// check; values such as "1" or "no", or an unset variable, do not count as disabled.
        /// </summary>
        private static bool IsHttp3RuntimeExplicitlyDisabled()
        {
            if (AppContext.TryGetSwitch(Http3SupportSwitchName, out bool switchValue) && !switchValue)
            {
                return true;
            }

            string? envValue = Environment.GetEnvironmentVariable(Http3SupportEnvironmentVariable);
            return string.Equals(envValue, "0", StringComparison.Ordinal) ||
                   string.Equals(envValue, "false", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes the shared mode. Exceptions are swallowed because this is called from catch and
        /// finally blocks, where a throw would escape the probe's fallback handling.
        /// </summary>
        private static void SetHttp3Mode(Http3Mode mode)
        {
            try
            {
                Http3State.Mode = mode;
            }
            catch
            {
                // Intentionally empty
            }
        }

        /// <summary>
        /// Info-level log through Log4NetLogger; failures are swallowed for the same reason as in
        /// SetHttp3Mode.
        /// </summary>
        private static void LogHttp3(string message)
        {
            try
            {
                Log4NetLogger.Info(typeof(MauiProgram), message);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns UI-test settings into WebView2 environment variables before any WebView2
        /// environment is prepared, which is why CreateMauiApp calls it first. For each value the
        /// launch settings win and a command-line switch is the fallback. The user-data folder set
        /// here also beats /DATADIR and /WORKFOLDER later, because those set
        /// WEBVIEW2_USER_DATA_FOLDER only while it is still empty.
        /// </summary>
        private static void ApplyUiTestWebViewOverrides()
        {
            var userDataRoot = UiTestLaunchSettings.UserDataRoot
                ?? GetCommandLineValue("/UITESTWEBVIEWROOT=");
            if (!string.IsNullOrWhiteSpace(userDataRoot))
            {
                var fullPath = Path.GetFullPath(Environment.ExpandEnvironmentVariables(userDataRoot));
                Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", fullPath);
            }

            var cdpPort = UiTestLaunchSettings.CdpPort?.ToString()
                ?? GetCommandLineValue("/UITESTCDPPORT=");
            // Only ports 1 to 65535 are used; a missing, non-numeric or out-of-range value leaves
            // the browser arguments unchanged.
            if (int.TryParse(cdpPort, out var cdpPortValue) && cdpPortValue > 0 && cdpPortValue <= 65535)
            {
                var browserArg = $"--remote-debugging-port={cdpPortValue}";
                var existing = Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS");
                // Appends the debugging argument unless it is already present and keeps the
                // existing arguments. Example: "--foo" with port 9222 becomes "--foo
                // --remote-debugging-port=9222", and a second call adds nothing.
                if (existing?.Contains(browserArg, StringComparison.OrdinalIgnoreCase) != true)
                {
                    Environment.SetEnvironmentVariable(
                        "WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS",
                        string.IsNullOrWhiteSpace(existing) ? browserArg : existing + " " + browserArg);
                }
            }

            if (UiTestLaunchSettings.EnableDevTools || HasCommandLineFlag("/UITESTDEVTOOLS"))
            {
                // Read again in CreateMauiApp to decide whether to add the Blazor WebView
                // developer tools.
                Environment.SetEnvironmentVariable("SELTAVAN_UITEST_DEVTOOLS", "1");
            }

            if (UiTestLaunchSettings.EnableDeepLinkTrigger)
            {
                // Only the launch settings enable this; there is no command-line fallback.
                Environment.SetEnvironmentVariable("SELTAVAN_UITEST_DEEPLINK", "1");
            }
        }

        /// <summary>
        /// Builds the app in a fixed order: UI-test overrides, culture, builder and plugins,
        /// folders and configuration, API address, Sentry, HTTP/3 probe, services, Build, then the
        /// deep-link listener and memory timer. Errors during folder and configuration setup are
        /// swallowed, so the app still builds with whatever configuration was loaded before the
        /// failure.
        /// </summary>
        public static MauiApp CreateMauiApp()
        {
            ApplyUiTestWebViewOverrides();

            // Set German culture
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = new System.Globalization.CultureInfo("de-DE");
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("de-DE");

            var builder = MauiApp.CreateBuilder();
            builder.UseTelerik()
                .UseMauiApp<App>()
                .UseMauiCommunityToolkit()
                .ConfigureFonts(fonts =>
                {
                    fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                    fonts.AddFont("tahoma.ttf", "Tahoma");
                }).ConfigureLifecycleEvents(events =>
                {
                })
                .UseSkiaSharp()
                ;

            // Lade appsettings.json aus eingebetteter Ressource
            Stream? fs = null;
            string databasePath = string.Empty;
            // /DEVMODE must appear as a whole argument. It enables the work-folder switch below,
            // turns off database selection and feeds the Sentry decision.
            bool devMode = HasCommandLineFlag("/DEVMODE");
            ConfigurationHelper.IsDevMode = devMode;
            string? devWorkFolder = null;
            string programDirectoryPath = string.Empty;
            try
            {
                // Versuche eingebettete appsettings.json zu laden
                Assembly? a = Assembly.GetExecutingAssembly();
                // Embedded defaults are added first; configuration sources added later to the
                // builder override earlier ones key by key.
                fs = a.GetManifestResourceStream("PririDex.ClientMaui.wwwroot.appsettings.json");
                if (fs != null)
                {
                    IConfigurationRoot configuration = (new ConfigurationBuilder()).AddJsonStream(fs).Build();
                    builder.Configuration.AddConfiguration(configuration);
                    fs.Dispose();
                    fs = null;
                    // Kein "vorläufiger SettingsFilePath" hier - wird später korrekt gesetzt nach OsType-Check
                }

                // On Windows the data folder defaults to an app-specific subfolder of the roaming
                // application data folder. Temporary files go to an app-specific folder under the
                // system temp path, which is passed to CleanupTemp at every start.
                if (OsTypeHelper.OsType == OsType.Windows)
                {
                    string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    appDataPath = Path.Combine(appDataPath, "PririDex");
                    string tempPath = Path.Combine(Path.GetTempPath(), "PririDex");
                    if (!Directory.Exists(tempPath))
                    {
                        try
                        {
                            Directory.CreateDirectory(tempPath);
                        }
                        catch
                        {

                        }
                    }
                    ConfigurationHelper.TempPath = tempPath;
                    ConfigurationHelper.CleanupTemp(tempPath);

                    // Überschreiben Data-Ordner falls Kommandozeilenparameter angegeben
                    string? dataDirCommandLine = GetCommandLineValue("/DATADIR=");
                    // /DATADIR replaces the data folder. The path is made absolute relative to the
                    // current directory and created if possible, with creation errors ignored.
                    if (!string.IsNullOrWhiteSpace(dataDirCommandLine))
                    {
                        appDataPath = Path.GetFullPath(dataDirCommandLine);
                        try
                        {
                            Directory.CreateDirectory(appDataPath);
                        }
                        catch { }

                        // WebView2 UserDataFolder auch auf dieselbe Instanz setzen
                        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER")))
                        {
                            Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", appDataPath);
                        }
                    }

                    // Captured before the dev work folder can replace appDataPath, so in dev mode
                    // the live appsettings.json is still looked up in the real data folder.
                    programDirectoryPath = appDataPath;

                    if (devMode)
                    {
                        string? devWf = GetCommandLineValue("/WORKFOLDER=");
                        if (!string.IsNullOrWhiteSpace(devWf))
                        {
                            // In dev mode, /WORKFOLDER (resolved by DevWorkfolder.Resolve) moves
                            // the configuration, database and Work folders there. It also becomes
                            // the WebView2 data folder unless one is already set.
                            devWorkFolder = DevWorkfolder.Resolve(devWf);
                            appDataPath = devWorkFolder;
                            try
                            {
                                Directory.CreateDirectory(appDataPath);
                            }
                            catch { }

                            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER")))
                            {
                                Environment.SetEnvironmentVariable("WEBVIEW2_USER_DATA_FOLDER", appDataPath);
                            }
                        }
                    }

                    // From here appDataPath is the configuration and database folder: the dev work
                    // folder, else /DATADIR, else the default.
                    ConfigurationHelper.ConfigurationPath = appDataPath;
                    databasePath = appDataPath;
                    string workPath = Path.Combine(appDataPath, "Work");
                    if (!Directory.Exists(workPath))
                    {
                        try
                        {
                            Directory.CreateDirectory(workPath);
                        }
                        catch { }
                    }
                    ConfigurationHelper.WorkPath = workPath;

                    // Überprüfen ob LiveConfig existiert, wenn existiert kann es im schon geschriebenen Pad geladen werden
                    string liveConfigPathXml = Path.Combine(programDirectoryPath, "appsettings.json");
                    // Settings path precedence is /CONFIG= (made absolute), then the dev file in
                    // the work folder in dev mode, then appsettings.json in the data folder. The
                    // file opened below is the /CONFIG or data-folder file even when
                    // SettingsFilePath points to the dev file, which is merged separately further
                    // down.
                    string? liveConfigPathCmd = GetCommandLineValue("/CONFIG=");
                    if (!string.IsNullOrWhiteSpace(liveConfigPathCmd))
                    {
                        liveConfigPathXml = Path.GetFullPath(liveConfigPathCmd);
                    }
                    ConfigurationHelper.SettingsFilePath = liveConfigPathXml;
                    if (devWorkFolder != null && string.IsNullOrWhiteSpace(liveConfigPathCmd))
                    {
                        ConfigurationHelper.SettingsFilePath = Path.Combine(devWorkFolder, "appsettings.dev.maui.json");
                    }
                    if (File.Exists(liveConfigPathXml))
                    {
                        // Opened read-only with shared read access. The stream is read and
                        // disposed after the branches, or in the outer finally if a later step
                        // throws.
                        fs = File.Open(liveConfigPathXml, FileMode.Open, FileAccess.Read, FileShare.Read);
                    }

                    // Needs WorkPath, so it runs only after the Work folder is set.
                    MauiLog4Net.Init(ConfigurationHelper.WorkPath);

                    // Cache-Bootstrap vor jedem WebView2-Init
                    ClearCacheBootstrapper.Run();

                    // WebView2-Umgebung vorbereiten
                    WebView2EnvironmentConfiguration.BeginPreparingEnvironment();

                    // /MOBILE switches OsTypeHelper to Android after the Windows folders are set.
                    // OsType checks from here on report Android while the folder layout stays the
                    // Windows one.
                    try
                    {
                        ////Force /MOBILE via command line
                        var cmdParams = UiTestLaunchSettings.GetEffectiveCommandLineArgs();
                        foreach (var cmd in cmdParams)
                        {
                            if (cmd.ToUpper().Equals("/MOBILE", StringComparison.OrdinalIgnoreCase))
                            {
                                OsTypeHelper.OsType = OsType.Android;
                            }
                        }
                        ////End Force /MOBILE via command line
                    }
                    catch
                    {
                        // Intentionally empty
                    }

                }

                else if (OsTypeHelper.OsType == OsType.Android || OsTypeHelper.OsType == OsType.iOS)
                {
                    // On mobile, configuration, database and Work all live in the app data
                    // directory. The appsettings.json there, if present, is the only file layered
                    // over the embedded defaults.
                    OfflineModeHelper.OfflineModeAvailable = true;
                    // Laden von appsettings.json im AppDataDirectory wenn vorhanden
                    ConfigurationHelper.ConfigurationPath = FileSystem.AppDataDirectory;
                    databasePath = FileSystem.AppDataDirectory;
                    programDirectoryPath = FileSystem.AppDataDirectory;
                    // TEMP-Ziel im plattformeigenen CacheDirectory
                    string tempPath = Path.Combine(FileSystem.CacheDirectory, "PririDex");
                    if (!Directory.Exists(tempPath))
                    {
                        try
                        {
                            Directory.CreateDirectory(tempPath);
                        }
                        catch
                        {

                        }
                    }
                    ConfigurationHelper.CleanupTemp(tempPath);

                    // Work-Pfad im ConfigurationPath anlegen falls nicht vorhanden
                    string workPath = Path.Combine(ConfigurationHelper.ConfigurationPath, "Work");
                    if (!Directory.Exists(workPath))
                    {
                        try
                        {
                            Directory.CreateDirectory(workPath);
                        }
                        catch
                        {

                        }
                    }
                    ConfigurationHelper.WorkPath = workPath;
                    string liveConfigPath = Path.Combine(FileSystem.AppDataDirectory, "appsettings.json");
                    if (File.Exists(liveConfigPath))
                    {
                        fs = File.Open(liveConfigPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                    }

                }

                // Live settings override the embedded defaults key by key; keys missing from the
                // live file keep their embedded values.
                if (fs != null)
                {
                    IConfigurationRoot liveConfiguration = new ConfigurationBuilder().AddJsonStream(fs).Build();
                    builder.Configuration.AddConfiguration(liveConfiguration);
                    fs.Dispose();
                    fs = null;
                }

                // The dev file is added last, so it overrides both embedded and live values. It is
                // read only when /DEVMODE and /WORKFOLDER together produced a work folder.
                if (devWorkFolder != null)
                {
                    string devAppsettingsPath = Path.Combine(devWorkFolder, "appsettings.dev.maui.json");
                    if (File.Exists(devAppsettingsPath))
                    {
                        Stream? devFs = null;
                        try
                        {
                            devFs = File.Open(devAppsettingsPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                            IConfigurationRoot devConfiguration = new ConfigurationBuilder()
                                .AddJsonStream(devFs)
                                .Build();
                            builder.Configuration.AddConfiguration(devConfiguration);
                        }
                        finally
                        {
                            devFs?.Dispose();
                            devFs = null;
                        }
                    }
                }
            }
            catch
            {
                // Intentionally empty
            }
            finally
            {
                // Closes a live-settings stream left open when an exception skipped the normal
                // dispose.
                if (fs != null)
                {
                    fs.Dispose();
                }
            }

            // The key is read as spelled. An absent or empty value falls back to the local default
            // and sets RequireConfiguration; a configured value leaves that flag untouched.
            string? apiAddress = builder.Configuration.GetValue<string>("SeltavanConfiguration:ApiAdress");

            if (string.IsNullOrEmpty(apiAddress))
            {
                apiAddress = "http://localhost:5230/WebApi/";
                ConfigurationHelper.RequireConfiguration = true;
            }

            // Must be set before ConfigureHttp3Probe, which reads this value to build the probe
            // address.
            ConfigurationHelper.ApiAddress = apiAddress;

            // Sentry-Registrierung abhängig von "UseSentry", DEVMODE und Umgebungsvariablen
            string sentryDsn = SentryDsnResolver.Resolve(
                "https://SENTRY_PUBLIC_KEY@sentry.example/2",
                devMode,
                Environment.GetEnvironmentVariable("SELTAVAN_SENTRY_DSN_OVERRIDE"));
            // True whenever the resolver returned a DSN other than the built-in one. In that case
            // ShouldRegisterSdk gets false for dev mode, no API address and false as its last
            // argument. The built-in DSN passes the real dev-mode flag, the API address and true.
            bool initialDevelopmentSentry = sentryDsn != "https://SENTRY_PUBLIC_KEY@sentry.example/2";
            string? sentryDisableEnv = Environment.GetEnvironmentVariable("SELTAVAN_DISABLE_SENTRY");
            bool useSentry = initialDevelopmentSentry
                ? SentryExportPolicy.ShouldRegisterSdk(
                    builder.Configuration["UseSentry"],
                    true,
                    false,
                    sentryDisableEnv,
                    null,
                    false)
                : SentryExportPolicy.ShouldRegisterSdk(
                    builder.Configuration["UseSentry"],
                    true,
                    devMode,
                    sentryDisableEnv,
                    apiAddress,
                    true);

            if (useSentry)
            {
                builder.UseSentry(options =>
                {
                    // TracesSampleRate 1.0 samples every transaction, and MaxBreadcrumbs keeps the
                    // latest 200 breadcrumbs. Breadcrumbs, transactions, logs and events each pass
                    // through a MauiSentryScrubber method before sending.
                    options.Dsn = sentryDsn;
                    options.CaptureFailedRequests = true;
                    options.TracesSampleRate = 1.0;
                    options.EnableLogs = true;
                    options.SendDefaultPii = true;
                    options.AttachScreenshot = true;
                    options.AutoSessionTracking = true;
                    options.MaxBreadcrumbs = 200;
                    // Payloads vor dem Senden bereinigen
                    options.SetBeforeBreadcrumb(b => MauiSentryScrubber.ScrubBreadcrumb(b));
                    options.SetBeforeSendTransaction(t => MauiSentryScrubber.ScrubTransaction(t));
                    options.SetBeforeSendLog(l => MauiSentryScrubber.ScrubLog(l));

                    // Ensure that cache directory stays in a directory is that is automatically cleared
                    // with the app uninstallation, making sure that it does not take up space in the device
                    // when the app is no longer in use.
                    options.CacheDirectoryPath = FileSystem.CacheDirectory;
                    // A MemoryInfo separate from _scopeMemoryInfo; the callback below captures it
                    // and uses it for every event.
                    var memoryInfo = new MemoryInfo();
                    // Returning null drops the event. Otherwise the event is grouped, tagged with
                    // device, build, connectivity and memory data, and scrubbed last, so the
                    // scrubber also sees the added tags.
                    options.SetBeforeSend((sentryEvent, _) =>
                    {
                        // Bekannte FontManager-Fehler verwerfen
                        if (sentryEvent.Logger == "Microsoft.Maui.FontManager" &&
                            sentryEvent.SentryExceptions?.Any(e => e.Type == "System.InvalidOperationException") == true)
                        {
                            return null;
                        }

                        // Stabile Gruppierung generischer Transport-/Fehlerklassen
                        SentryHttpFailureGrouping.Apply(sentryEvent);

                        // Mobile-specific context
                        sentryEvent.SetTag("device.model", Microsoft.Maui.Devices.DeviceInfo.Current.Model);
                        sentryEvent.SetTag("device.manufacturer", Microsoft.Maui.Devices.DeviceInfo.Current.Manufacturer);
                        sentryEvent.SetTag("os.version", Microsoft.Maui.Devices.DeviceInfo.Current.VersionString);
                        sentryEvent.SetTag("app.build", Microsoft.Maui.ApplicationModel.AppInfo.Current.BuildString);
                        sentryEvent.SetTag("connectivity", Microsoft.Maui.Networking.Connectivity.Current.NetworkAccess.ToString());

                        // Memory-Metriken am Event
                        try
                        {
                            // A failure while reading memory does not drop the event; the
                            // exception type name is recorded as the memory.error tag instead.
                            int appKb = memoryInfo.GetAppMemoryUsage();
                            int availKb = memoryInfo.GetAvailableMemory();
                            int totalKb = memoryInfo.GetTotalMemory();
                            bool low = memoryInfo.HasLowMemory();
                            sentryEvent.SetTag("memory.app_kb", appKb.ToString());
                            sentryEvent.SetTag("memory.available_kb", availKb.ToString());
                            sentryEvent.SetTag("memory.total_kb", totalKb.ToString());
                            sentryEvent.SetTag("memory.low", low ? "true" : "false");
                            sentryEvent.Contexts["memory"] = new Dictionary<string, object?>
                            {
                                ["app_kb"] = appKb,
                                ["available_kb"] = availKb,
                                ["total_kb"] = totalKb,
                                ["low_memory"] = low,
                            };
                        }
                        catch (Exception ex)
                        {
                            sentryEvent.SetTag("memory.error", ex.GetType().Name);
                        }

                        // Vor dem Export bereinigen
                        return MauiSentryScrubber.ScrubEvent(sentryEvent);
                    });
                });
            }

            // Immer registrieren
            SentryRuntimeExportGuard sentryRuntimeGuard = new SentryRuntimeExportGuard(
                useSentry && !initialDevelopmentSentry,
                pendingApiAddress =>
                    SentryExportPolicy.ShouldRegisterSdk(
                        "TRUE",
                        true,
                        false,
                        null,
                        pendingApiAddress,
                        true),
                SentryExporterShutdown.CloseAndVerifyDisabled);
            // Subscribed in every case, even when Sentry was not registered. Its first argument is
            // true only when Sentry was registered with the built-in DSN. The predicate judges a
            // pending API address with UseSentry forced to "TRUE" and dev mode off, and
            // SentryExporterShutdown.CloseAndVerifyDisabled is the shutdown action.
            sentryRuntimeGuard.Subscribe();

            // RequireDbSelection bestimmt, ob vor dem Login eine Datenbank-Auswahl-Dropdown angezeigt wird
            // DEVMODE unterdrueckt diese bewusst (DB-Auswahl beim Dev nicht noetig).
            ConfigurationHelper.RequireDbSelection = !devMode;

            // Started once the API address and configuration are final; the probe runs in the
            // background while services are registered and the app is built.
            ConfigureHttp3Probe(builder.Configuration);

            builder.Services.AddMauiBlazorWebView();
            AddClientServices(builder, apiAddress, databasePath);

            // Developer tools are added for the /UITESTDEVTOOLS flag, or when
            // ApplyUiTestWebViewOverrides set the environment variable from the launch settings.
            if (HasCommandLineFlag("/UITESTDEVTOOLS")
                || Environment.GetEnvironmentVariable("SELTAVAN_UITEST_DEVTOOLS") == "1")
            {
                builder.Services.AddBlazorWebViewDeveloperTools();
            }

            MauiApp mauiApp = builder.Build();

            try
            {
                // Started only after Build. When the pipe server starts, the process is recorded
                // through DevProcessRegistry with the dev work folder (empty outside dev mode) and
                // the pipe name. Any exception tears the listener down again through
                // StopDeepLinkListener.
                _deepLinkPipeServer = new Platforms.Windows.DeepLinkPipeServer();
                if (_deepLinkPipeServer.Start())
                {
                    DevProcessRegistry.Register(
                        devWorkFolder ?? string.Empty,
                        null,
                        null,
                        null,
                        "Software\\calveMex Business Solutions\\PririDex\\DevProcesses",
                        _deepLinkPipeServer.PipeName);
                }
            }
            catch
            {
                StopDeepLinkListener();
            }

            if (useSentry)
            {
                // The scope is filled once right away, and the timer then refreshes it every ten
                // seconds, first after ten seconds. The timer is held in a static field so it
                // stays referenced and is not garbage-collected.
                RefreshMemoryScope();
                _memoryScopeTimer = new Timer(_ => RefreshMemoryScope(), null,
                    TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
            }

            return mauiApp;
        }

        /// <summary>
        /// Disposes the pipe server if there is one and always clears the field. A dispose failure
        /// therefore leaves no stale reference, and repeated calls do nothing more.
        /// </summary>
        internal static void StopDeepLinkListener()
        {
            try
            {
                _deepLinkPipeServer?.Dispose();
            }
            catch
            {
            }
            finally
            {
                _deepLinkPipeServer = null;
            }
        }

        /// <summary>
        /// Keeps the memory timer reachable; it is created only when Sentry is registered.
        /// </summary>
        private static Timer? _memoryScopeTimer;
        /// <summary>
        /// Used only by RefreshMemoryScope, separate from the per-event instance created in the
        /// Sentry options.
        /// </summary>
        private static readonly MemoryInfo _scopeMemoryInfo = new MemoryInfo();
        /// <summary>
        /// Set in CreateMauiApp after Build and cleared by StopDeepLinkListener.
        /// </summary>
        private static Platforms.Windows.DeepLinkPipeServer? _deepLinkPipeServer;
    }
}
