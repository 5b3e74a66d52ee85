/*
 * Hosts the desktop window on Windows. It fixes the culture to de-DE, listens to static
 * ConfigurationHelper events for files, links, themes, user switches, cache clearing and exit, and
 * answers each with local file system, launcher or process calls. Once the native window exists,
 * it extends content into the title bar, tints the system caption buttons to the theme's text
 * color, and routes non-client pointer input, caption taps and deactivation to the main page's
 * menu dismissal. The current MainPageWindows is kept in _mainPage and mirrored to the shared
 * chrome host. Destroying raises a flag that stops late caption-color and MenuLoaded callbacks,
 * then removes every handler added in the constructor and in Created.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.Win32;
using PririDex.ClientApp;
using PririDex.ClientMaui.Components;
using PririDex.ClientMaui.Platforms.Windows;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Helpers;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Delegates;
using PririDex.ClientMaui.Resources;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.Versioning;
using System.Text;

using static System.Environment;
using static System.IO.Path;

namespace PririDex.ClientMaui;

[SupportedOSPlatform("windows10.0.17763.0")]
public partial class WindowsWindow : Window
{
    /// <summary>
    /// Account manager taken from the sender of a MenuLoaded event and exposed through
    /// StateProvider; once set, it is never replaced.
    /// </summary>
    private IAccountManagement? _stateProvider;

    // Maui window lifecycle and chrome bridge
    private MainPageWindows? _mainPage; // Active main page; updated on replacement
    /// <summary>
    /// Resolved once in the constructor and possibly null, so every use is null-conditional; it is
    /// given the current main page, the native window and the caption-color callback.
    /// </summary>
    private readonly WindowsChromeHost? _chromeHost;
    private MauiTitleBarCollapser? _titleBarCollapser;
    private InputNonClientPointerSource? _menuDismissPointerSource; // Non-client pointer input that dismisses the main menu
    private string? _appliedCaptionColors; // Last applied caption color key; null forces reapplication
    /// <summary>
    /// Holds 0 or 1 and is only changed through Interlocked. It returns to 0 only when a restart
    /// fails before the replacement process has started.
    /// </summary>
    private int _clearCacheRestartStarted; // Repeated cache-clear requests cannot start overlapping handoffs
    private string? _persistedStripColor; // Validated ConfigurationHelper color already saved to appsettings
    private volatile bool _destroying; // Blocks callbacks once Destroying has started

    internal IAccountManagement? StateProvider => _stateProvider;

    /// <summary>
    /// The default and current UI cultures are fixed to de-DE before the markup is initialized.
    /// Page may be null, and only a MainPageWindows becomes _mainPage.
    /// </summary>
    public WindowsWindow(Page page = null)
    {
        CultureInfo.DefaultThreadCurrentUICulture = new("de-DE");
        CultureInfo.DefaultThreadCurrentCulture = new("de-DE");
        CultureInfo.CurrentUICulture = new("de-DE");
        InitializeComponent();

        _chromeHost = WindowsChromeHost.Resolve();
        _persistedStripColor = ConfigurationHelper.ThemeColor;

        // These are static events, so each one keeps a reference to this window until
        // WindowsWindow_Destroying removes the matching handler.
        ConfigurationHelper.OpenLogFile += ConfigurationHelper_OpenLogFile;
        ConfigurationHelper.MenuLoaded += ConfigurationHelper_MenuLoaded;
        ConfigurationHelper.ThemeChanged += ConfigurationHelper_ThemeChanged;
        ConfigurationHelper.AppNameChanged += ConfigurationHelper_AppNameChanged;
        ConfigurationHelper.DownloadRequest += ConfigurationHelper_DownloadRequest;
        ConfigurationHelper.UploadRequest += ConfigurationHelper_UploadRequest;
        ConfigurationHelper.FileAccessibleRequest += ConfigurationHelper_FileAccessibleRequest;
        ConfigurationHelper.SwitchUser += OnSwitchUser;
        ConfigurationHelper.RequestApplicationExit += OnRequestApplicationExit;
        ConfigurationHelper.RequestClipboardFile += ConfigurationHelperOnRequestClipboardFile;
        ConfigurationHelper.ClearCacheRequest += ConfigurationHelper_OnClearCacheRequest;
        ConfigurationHelper.RequestResource += ConfigurationHelper_RequestResource;
        this.Destroying += WindowsWindow_Destroying;
        this.Created += WindowsWindow_Created;
        this.Deactivated += WindowsWindow_Deactivated;
        Page = page;
        #region [ Added for native user menu ]
        // Any other page type leaves _mainPage null. The menu-dismiss handlers then do nothing,
        // and a cache-clear request fails before any marker is written.
        if (page is MainPageWindows mainPage)
        {
            _mainPage = mainPage;
            if (_chromeHost is not null)
            {
                _chromeHost.Current = mainPage;
            }
        }
        #endregion
    }

    // Keep the native owner aligned with the MainPage hosting the active CalmeLor UI.
    internal void ReplaceMainPage(MainPageWindows replacement)
    {
        // The field and the chrome host are updated before Page is swapped. Reattach is skipped
        // while Created has not yet built the collapser.
        _mainPage = replacement;
        if (_chromeHost is not null)
        {
            _chromeHost.Current = replacement;
        }

        Page = replacement;
        _titleBarCollapser?.Reattach();
    }

    /// <summary>
    /// Acts only once a WinUI window backs this MAUI window. A non-null pointer source doubles as a
    /// done flag, so a second Created changes nothing.
    /// </summary>
    private void WindowsWindow_Created(object? sender, EventArgs e)
    {
        if (Handler?.PlatformView is not Microsoft.UI.Xaml.Window nativeWindow || _menuDismissPointerSource is not null)
        {
            return;
        }

        ConfigureHtmlTitleBar(nativeWindow);
        // Presses and caption taps in the window's non-client area are forwarded to the main
        // page's menu dismissal.
        _menuDismissPointerSource = InputNonClientPointerSource.GetForWindowId(
            nativeWindow.AppWindow.Id);
        _menuDismissPointerSource.PointerPressed += MenuDismissPointerSource_PointerPressed;
        _menuDismissPointerSource.CaptionTapped += MenuDismissPointerSource_CaptionTapped;
    }

    // Extend the content into the title bar while keeping the Windows-owned caption buttons.
    private void ConfigureHtmlTitleBar(Microsoft.UI.Xaml.Window nativeWindow)
    {
        AppWindowTitleBar titleBar = nativeWindow.AppWindow.TitleBar;
        // With content extended under the title bar, the caption buttons stay system-drawn, so
        // only their colors are set here and in ApplyCaptionButtonColors.
        titleBar.ExtendsContentIntoTitleBar = true;
        titleBar.PreferredHeightOption = TitleBarHeightOption.Standard;

        // Clear the caption button backgrounds.
        var transparent = Windows.UI.Color.FromArgb(0, 0, 0, 0);
        titleBar.ButtonBackgroundColor = transparent;
        titleBar.ButtonInactiveBackgroundColor = transparent;
        // Clearing the cached key forces the next call to write the foreground colors, even if the
        // same key was applied to an earlier native window.
        _appliedCaptionColors = null;
        ApplyCaptionButtonColors();
        // One collapser exists per native window. It and the color callback are handed to the
        // chrome host so the host can reapply caption colors later; Destroying detaches both.
        _titleBarCollapser = new MauiTitleBarCollapser(nativeWindow);
        _titleBarCollapser.Attach();
        _chromeHost?.AttachWindow(nativeWindow, _titleBarCollapser, ApplyCaptionButtonColors);
    }

    // Recolor caption buttons to match the header's text color.
    private void ApplyCaptionButtonColors()
    {
        // This can run through BeginInvokeOnMainThread after teardown has begun or before a
        // handler exists; both cases return without touching the title bar.
        if (_destroying || Handler?.PlatformView is not Microsoft.UI.Xaml.Window nativeWindow)
        {
            return;
        }

        AppWindowTitleBar titleBar = nativeWindow.AppWindow.TitleBar;

        // The demand falls back to the saved theme, then to the default color.
        bool nativeForced = _chromeHost?.NativeBarForced ?? false;
        // When the host forces the native bar, the demand is empty and never parsed. Otherwise a
        // host-supplied strip foreground wins over anything derived from the saved theme.
        string demand = nativeForced
            ? string.Empty
            : _chromeHost?.StripForeground
                ?? PickTextColorOrNull(ConfigurationHelper.ThemeColor)
                ?? ThemeColorPolicy.PickTextColor("#8BA0BC");
        // The key is either "native" or the color string. An ordinal match skips redundant writes,
        // so two theme events yielding the same text color set the buttons only once.
        string appliedKey = nativeForced ? "native" : demand;
        if (string.Equals(appliedKey, _appliedCaptionColors, StringComparison.Ordinal))
        {
            return;
        }

        if (nativeForced)
        {
            // Null colors return the buttons to the system defaults.
            titleBar.ButtonForegroundColor = null;
            titleBar.ButtonInactiveForegroundColor = null;
            titleBar.ButtonHoverForegroundColor = null;
            titleBar.ButtonHoverBackgroundColor = null;
            titleBar.ButtonPressedBackgroundColor = null;
            _appliedCaptionColors = appliedKey;
            return;
        }

        // The demand is read as '#RRGGBB', taking two hex digits each from indexes 1, 3 and 5; for
        // example '#1A2B3C' gives r=26, g=43, b=60.
        byte r = Convert.ToByte(demand.Substring(1, 2), 16);
        byte g = Convert.ToByte(demand.Substring(3, 2), 16);
        byte b = Convert.ToByte(demand.Substring(5, 2), 16);
        titleBar.ButtonForegroundColor = Windows.UI.Color.FromArgb(255, r, g, b);
        // All variants come from one color: inactive text at alpha 160 of 255, hover background at
        // 40 and pressed background at 70, so the backgrounds are faint tints of the text color.
        titleBar.ButtonInactiveForegroundColor = Windows.UI.Color.FromArgb(160, r, g, b);
        titleBar.ButtonHoverForegroundColor = Windows.UI.Color.FromArgb(255, r, g, b);
        titleBar.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(40, r, g, b);
        titleBar.ButtonPressedBackgroundColor = Windows.UI.Color.FromArgb(70, r, g, b);
        _appliedCaptionColors = appliedKey;
    }

    /// <summary>
    /// Passthrough and caption presses are ignored here, and caption taps are handled by
    /// CaptionTapped. Other non-client regions, such as the caption buttons, dismiss the menu.
    /// </summary>
    private async void MenuDismissPointerSource_PointerPressed(InputNonClientPointerSource sender, NonClientPointerEventArgs e)
    {
        var regionKind = e.RegionKind;
        if (regionKind is NonClientRegionKind.Passthrough or NonClientRegionKind.Caption)
        {
            return;
        }

        if (_mainPage is not null)
        {
            await _mainPage.DismissMainMenuFromNativeInputAsync();
        }
    }

    private async void MenuDismissPointerSource_CaptionTapped(InputNonClientPointerSource sender, NonClientCaptionTappedEventArgs e)
    {
        if (_mainPage is not null)
        {
            await _mainPage.DismissMainMenuFromNativeInputAsync();
        }
    }

    /// <summary>
    /// Losing focus to another window closes the main menu as well.
    /// </summary>
    private async void WindowsWindow_Deactivated(object? sender, EventArgs e)
    {
        if (_mainPage is not null)
        {
            await _mainPage.DismissMainMenuFromNativeInputAsync();
        }
    }

    /// <summary>
    /// The flag is set first so queued ApplyCaptionButtonColors and MenuLoaded calls return early.
    /// The native pointer handlers are removed before the collapser and chrome host are detached.
    /// </summary>
    private void WindowsWindow_Destroying(object? sender, EventArgs e)
    {
        _destroying = true;
        Created -= WindowsWindow_Created;
        Deactivated -= WindowsWindow_Deactivated;
        if (_menuDismissPointerSource is not null)
        {
            _menuDismissPointerSource.PointerPressed -= MenuDismissPointerSource_PointerPressed;
            _menuDismissPointerSource.CaptionTapped -= MenuDismissPointerSource_CaptionTapped;
            _menuDismissPointerSource = null;
        }

        _titleBarCollapser?.Detach();
        _titleBarCollapser = null;
        _chromeHost?.DetachWindow();
        ConfigurationHelper.OpenLogFile -= ConfigurationHelper_OpenLogFile;
        ConfigurationHelper.MenuLoaded -= ConfigurationHelper_MenuLoaded;
        ConfigurationHelper.ThemeChanged -= ConfigurationHelper_ThemeChanged;
        ConfigurationHelper.AppNameChanged -= ConfigurationHelper_AppNameChanged;
        ConfigurationHelper.DownloadRequest -= ConfigurationHelper_DownloadRequest;
        ConfigurationHelper.UploadRequest -= ConfigurationHelper_UploadRequest;
        ConfigurationHelper.FileAccessibleRequest -= ConfigurationHelper_FileAccessibleRequest;
        ConfigurationHelper.SwitchUser -= OnSwitchUser;
        ConfigurationHelper.RequestClipboardFile -= ConfigurationHelperOnRequestClipboardFile;
        ConfigurationHelper.RequestResource -= ConfigurationHelper_RequestResource;
        ConfigurationHelper.ClearCacheRequest -= ConfigurationHelper_OnClearCacheRequest;
        ConfigurationHelper.RequestApplicationExit -= OnRequestApplicationExit;

        // Removing itself last means this cleanup runs once per subscription.
        Destroying -= WindowsWindow_Destroying;
    }

    /// <summary>
    /// Copies a packaged app file into Destination under the same name, and File.Create replaces
    /// any existing file there. Nothing happens unless both names are set; errors from opening or
    /// copying reach the caller.
    /// </summary>
    private async Task ConfigurationHelper_RequestResource(ResourceRequest e)
    {
        if (!string.IsNullOrEmpty(e.ResourceName) && !string.IsNullOrEmpty(e.Destination))
        {
            var destinationFile = Combine(e.Destination, e.ResourceName);
            await using var stream = await FileSystem.OpenAppPackageFileAsync(e.ResourceName);
            await using var outputStream = File.Create(destinationFile);
            await stream.CopyToAsync(outputStream);
        }
    }

    /// <summary>
    /// Opens the log file with the shell's default handler. A missing path or file does nothing,
    /// and launch failures are only logged at debug level.
    /// </summary>
    private async Task ConfigurationHelper_OpenLogFile(object? sender, string e)
    {
        // Open the log file

        var appLogFilePath = MauiLog4Net.GetLogPath() ?? string.Empty;
        if (!string.IsNullOrEmpty(appLogFilePath) && File.Exists(appLogFilePath))
        {
            try
            {
                await Launcher.Default.OpenAsync(appLogFilePath);
            }
            catch (Exception ex)
            {
                Log4NetLogger.Debug(typeof(WindowsWindow), "ConfigurationHelper_OpenLogFile failed", ex);
            }
        }
    }

    /// <summary>
    /// Restarts the client so the WebView2 cache can be cleared: a handoff marker is written,
    /// a replacement process is started, and only then does the current application quit.
    /// </summary>
    private async Task ConfigurationHelper_OnClearCacheRequest(object? sender, EventArgs e)
    {
        // Exchange returns the previous value, so only a caller that sees 0 proceeds. Later
        // callers see 1 until a failed attempt resets it.
        if (Interlocked.Exchange(ref _clearCacheRestartStarted, 1) != 0)
        {
            Log4NetLogger.Info(typeof(WindowsWindow), "[ClearCache] Ignoring a repeated cache-clear request while restart is in progress.");
            return;
        }

        var markerWritten = false;
        var replacementStarted = false;
        try
        {
            // The folder is asked of the live page. Without a MainPageWindows or a non-blank
            // folder, the restart is refused and the catch block publishes the failure.
            var webViewUserDataFolder = _mainPage is { } mainPage
                ? await mainPage.GetCurrentWebViewUserDataFolderAsync()
                : null;
            if (string.IsNullOrWhiteSpace(webViewUserDataFolder))
            {
                throw new InvalidOperationException("The live WebView2 user-data folder was not available.");
            }

            using var currentProcess = Process.GetCurrentProcess();
            // ProcessPath is preferred and MainModule is the fallback. A blank path or a file no
            // longer on disk aborts before any marker exists.
            var executablePath = Environment.ProcessPath
                ?? currentProcess.MainModule?.FileName
                ?? string.Empty;
            if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            {
                throw new InvalidOperationException("The current client executable path was not available.");
            }

            // The handoff data records the old process by id and UTC start time, together with the
            // WebView2 folder to clear.
            var marker = new ClearCacheMarker
            {
                OldPid = currentProcess.Id,
                OldProcessStartTime = currentProcess.StartTime.ToUniversalTime(),
                WebViewUserDataFolder = webViewUserDataFolder
            };
            // If verification fails, any partial marker is deleted before the error is raised, and
            // markerWritten stays false.
            if (!ClearCacheMarker.Write(marker))
            {
                ClearCacheMarker.Delete();
                throw new IOException("The cache-clearing handoff marker could not be verified.");
            }
            markerWritten = true;

            var effectiveArgs = UiTestLaunchSettings.GetEffectiveCommandLineArgs();
            var replacementArguments = RestartArgumentHelper.BuildArguments(effectiveArgs);
            // The replacement runs the same executable through the shell, with arguments rebuilt
            // by RestartArgumentHelper from the effective command line.
            var replacement = Process.Start(new ProcessStartInfo
            {
                FileName = executablePath,
                Arguments = replacementArguments,
                UseShellExecute = true
            });
            if (replacement is null)
            {
                throw new InvalidOperationException("The replacement client process did not start.");
            }

            replacementStarted = true;
            Log4NetLogger.Info(
                typeof(WindowsWindow),
                "[ClearCache] Replacement client started with arguments '" + replacementArguments + "'.");

            // Quit is marshalled to the UI thread and runs only after the replacement has started.
            // If quitting throws, the marker stays, because replacementStarted is already true.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                Application.Current?.Quit();
            });
        }
        catch (Exception ex)
        {
            // The marker is removed only when it was written and no replacement was started.
            if (markerWritten && !replacementStarted)
            {
                ClearCacheMarker.Delete();
            }

            Log4NetLogger.Debug(
                typeof(WindowsWindow),
                "[ClearCache] Cache-clearing restart failed; keeping the current client running.",
                ex);

            // A failed restart never runs the cleanup, so publish a failed
            // result for the marker path before re-opening the request.
            if (!replacementStarted)
            {
                ClearCacheCleanupResultHolder.Publish(new ClearCacheCleanupResult(
                    [new ClearCacheCleanupTargetResult(ClearCacheMarker.MarkerPath, false, ex.Message)],
                    []));
                // Resetting the flag here allows another cache-clear attempt after a failure.
                // After a successful start the flag stays 1 while the app quits.
                Interlocked.Exchange(ref _clearCacheRestartStarted, 0);
            }
        }
    }

    /// <summary>
    /// The clipboard content is written into WorkPath. FileName changes only when a non-blank name
    /// comes back; otherwise it keeps whatever the caller set.
    /// </summary>
    private async Task ConfigurationHelperOnRequestClipboardFile(object? sender, RequestClipboardArgs e)
    {
        var pasted = await ClipboardHelper.WriteClipboardContentToFileAsync(ConfigurationHelper.WorkPath);
        if (!string.IsNullOrWhiteSpace(pasted)) { e.FileName = pasted; }
    }

    /// <summary>
    /// The sender must be an IAccountManagement, and e needs at least two entries. Index 0 goes
    /// into /IMPUSER and the alert text, and index 1 goes into /IMPPWD.
    /// </summary>
    private async Task OnSwitchUser(object? sender, List<string> e)
    {
        var stateProvider = sender as IAccountManagement;
        if (stateProvider != null && e.Count >= 2)
        {
            // Logout finishes first; the alert, the new process and the close then run in order on
            // the main thread.
            await stateProvider.LogoutAsync();
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                if (Page is not null)
                {
                    await Page.DisplayAlertAsync("Abmeldung", "Sie werden nun als ''" + e[0] + "'' angemeldet. Die Applikation startet jetzt neu.", "OK");
                }
                // The new instance is looked up by its fixed executable name beside the current
                // module. If it is absent, the window still closes without a replacement.
                string startupPath = GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName ?? "");
                if (!string.IsNullOrEmpty(startupPath))
                {
                    string exeFileName = Combine(new DirectoryInfo(startupPath).FullName, "PririDex.ClientMaui.exe");
                    if (File.Exists(exeFileName))
                    {
                        var p = new ProcessStartInfo();
                        p.FileName = exeFileName;
                        p.Arguments = "/IMPUSER=\"" + EscapeQuotedArgument(e[0]) + "\" /IMPPWD=\"" + EscapeQuotedArgument(e[1]) + "\"";
                        p.UseShellExecute = true;
                        Process.Start(p);
                    }
                }
                MainWindowCloseInterceptor.BypassNextClose();
                Process.GetCurrentProcess().CloseMainWindow();
            });
        }
    }

    // Escapes a value for use inside a double-quoted Windows command-line argument.
    private static string EscapeQuotedArgument(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        // Backslashes are counted rather than copied until the next character decides their fate.
        // Before a quote they are doubled, plus one more to escape the quote; before any other
        // character they stay as they are; at the end they are doubled so the caller's closing
        // quote stays unescaped. For example, a\"b becomes a\\\"b and c:\ becomes c:\\.
        var builder = new StringBuilder();
        int backslashes = 0;
        foreach (char ch in value)
        {
            if (ch == '\\')
            {
                backslashes++;
                continue;
            }

            if (ch == '"')
            {
                builder.Append('\\', backslashes * 2 + 1);
            }
            else
            {
                builder.Append('\\', backslashes);
            }

            backslashes = 0;
            builder.Append(ch);
        }

        builder.Append('\\', backslashes * 2);
        return builder.ToString();
    }

    private async Task OnRequestApplicationExit(object? sender, string reason)
    {
        // Exit is delegated to MainWindowCloseInterceptor with this window.
        await MainWindowCloseInterceptor.ExitAsync(this);
    }

    private Task ConfigurationHelper_FileAccessibleRequest(FileInformation e)
    {
        // IsAccessible starts false, so every early return reports the file as inaccessible. A
        // name that resolves outside WorkPath is reported as not found.
        e.IsAccessible = false;
        if (string.IsNullOrEmpty(e.FileName)) { return Task.CompletedTask; }
        if (string.IsNullOrEmpty(ConfigurationHelper.WorkPath)) { return Task.CompletedTask; }
        string? srcFileName = CombineWithinFolder(ConfigurationHelper.WorkPath, e.FileName);
        if (srcFileName is not null && File.Exists(srcFileName))
        {
            e.FilePath = ConfigurationHelper.WorkPath;
            try
            {
                // An exclusive read/write open fails when the file is read-only or open elsewhere.
                // Success therefore means no other handle held it at that moment, and the stream
                // is closed at once.
                using (FileStream srcStream = File.Open(srcFileName, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    srcStream.Close();
                }
                e.IsAccessible = true;
            }
            catch (Exception ex)
            {
                e.ErrorMessage = Error.GetUserMessage(ex);
                e.IsAccessible = false;
            }
        }
        else
        {
            e.ErrorMessage = "Datei nicht gefunden.";
        }

        return Task.CompletedTask;
    }

    private async Task ConfigurationHelper_UploadRequest(FileUpload e)
    {
        // Fills e.File.FileContent from a file in WorkPath. A ContentType of 'device|path'
        // redirects to that path, but only when the device part equals this machine's device name;
        // otherwise ContentType becomes "NONE" and nothing is read.
        if (e.File is null || string.IsNullOrEmpty(e.File.FileName)) { return; }
        if (string.IsNullOrEmpty(ConfigurationHelper.WorkPath)) { return; }
        // A name that escapes WorkPath becomes an empty path, which File.Exists rejects, so
        // FileExists ends false unless a device path replaces it.
        string srcFileName = CombineWithinFolder(ConfigurationHelper.WorkPath, e.File.FileName) ?? string.Empty;
        if (!string.IsNullOrEmpty(e.File.ContentType))
        {
            var arValues = e.File.ContentType.Split("|".ToCharArray());
            if (arValues.Length == 2)
            {
                if (Microsoft.Maui.Devices.DeviceInfo.Name != arValues[0])
                {
                    e.File.ContentType = "NONE";
                    return;
                }

                srcFileName = arValues[1];
            }
        }

        if (File.Exists(srcFileName))
        {
            try
            {
                e.File.FileContent = await File.ReadAllBytesAsync(srcFileName);
                e.FileExists = true;
                try
                {
                    // Attribute failures are ignored so the read result still stands.
                    File.SetAttributes(srcFileName, FileAttributes.Normal);
                }
                catch
                {
                }

                // The source is then moved into TempPath under its original name. An old copy is
                // cleared, the file is copied, copied again with overwrite, and the source
                // deleted; each step swallows its own errors, so FileContent is already set even
                // if the move fails.
                string? destFileName = CombineWithinFolder(ConfigurationHelper.TempPath, e.File.FileName);
                if (destFileName is not null)
                {
                    if (File.Exists(destFileName))
                    {
                        try
                        {
                            File.SetAttributes(destFileName, FileAttributes.Normal);
                            File.Delete(destFileName);
                        }
                        catch
                        {
                        }
                    }

                    try
                    {
                        File.Copy(srcFileName, destFileName);
                    }
                    catch
                    {
                    }

                    try
                    {
                        File.Copy(srcFileName, destFileName, true);
                        File.Delete(srcFileName);
                    }
                    catch
                    {
                    }
                }
            }
            catch (Exception ex)
            {
                // A read failure is reported as a user message, and FileExists stays true because
                // the file was found.
                e.Exception = Error.GetUserMessage(ex);
                e.FileExists = true;
            }
        }
        else
        {
            e.FileExists = false;
        }
    }

    private async Task ConfigurationHelper_DownloadRequest(FileDownload e)
    {
        // LINK requests treat FileName as a URI to open. Every other request writes FileContent to
        // disk and opens it with its default application.
        if (e.ContentType == "LINK")
        {
            if (!string.IsNullOrEmpty(e.FileName))
            {
                // tel: and mailto: links open only when the platform reports dialer or compose
                // support; otherwise nothing happens.
                if (e.FileName.ToUpper().StartsWith("TEL:"))
                {
                    if (PhoneDialer.Default.IsSupported)
                    {
                        try
                        {
                            await Browser.Default.OpenAsync(e.FileName);
                        }
                        catch
                        {
                        }
                    }
                }
                else if (e.FileName.ToUpper().StartsWith("MAILTO:"))
                {
                    if (Email.Default.IsComposeSupported)
                    {
                        try
                        {
                            await Browser.Default.OpenAsync(e.FileName);
                        }
                        catch (Exception ex)
                        {
                            Log4NetLogger.Debug(typeof(WindowsWindow), "ConfigurationHelper_DownloadRequest failed", ex);
                        }
                    }
                }
                else
                {
                    var url = e.FileName;
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(url))
                        {
                            if (url.IndexOf(":", StringComparison.Ordinal) < 0) { url = "https://" + url; }
                            await Browser.Default.OpenAsync(url);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log4NetLogger.Debug(typeof(WindowsWindow), "ConfigurationHelper_DownloadRequest failed", ex);
                    }
                }
            }
        }
        else
        {
            string? destFileName;
            // PersistContent "1" stores the file in WorkPath and keeps any existing file of that
            // name, opening it instead of overwriting it. DownloadSucceeded is then raised with
            // the full path and this device's name in ContentType.
            if (!string.IsNullOrEmpty(e.PersistContent) && e.PersistContent == "1")
            {
                if (!string.IsNullOrEmpty(ConfigurationHelper.WorkPath) && !string.IsNullOrEmpty(e.FileName) && e.FileContent != null)
                {
                    destFileName = CombineWithinFolder(ConfigurationHelper.WorkPath, e.FileName);
                    if (destFileName is null)
                    {
                        return;
                    }

                    if (!File.Exists(destFileName))
                    {
                        await File.WriteAllBytesAsync(destFileName, e.FileContent);
                    }

                    if (File.Exists(destFileName))
                    {
                        try
                        {
                            await Launcher.Default.OpenAsync(destFileName);
                        }
                        catch
                        {
                        }
                        var def = new FileDownload { FileName = destFileName, ContentType = Microsoft.Maui.Devices.DeviceInfo.Name, ObjectKey = e.ObjectKey };
                        try { await ConfigurationHelper.InvokeDownloadSucceeded(def); }
                        catch { }
                    }
                }
            }
            else if (!string.IsNullOrEmpty(ConfigurationHelper.TempPath) && !string.IsNullOrEmpty(e.FileName) && e.FileContent != null)
            {
                // Without persistence the file goes to TempPath, replacing an older copy. Write
                // failures are ignored, and the launch is skipped if no file ended up there.
                destFileName = CombineWithinFolder(ConfigurationHelper.TempPath, e.FileName);
                if (destFileName is null)
                {
                    return;
                }

                if (File.Exists(destFileName))
                {
                    try
                    {
                        File.SetAttributes(destFileName, FileAttributes.Normal);
                        File.Delete(destFileName);
                    }
                    catch
                    {
                    }
                }

                try
                {
                    await File.WriteAllBytesAsync(destFileName, e.FileContent);
                }
                catch
                {
                }

                if (File.Exists(destFileName))
                {
                    try
                    {
                        await Launcher.Default.OpenAsync(destFileName);
                    }
                    catch (Exception ex)
                    {
                        Log4NetLogger.Debug(typeof(WindowsWindow), "ConfigurationHelper_DownloadRequest failed", ex);
                    }
                }
            }
        }

        await Task.CompletedTask;
    }

    // Combines a file name with a folder; null when the result lies outside that folder.
    private static string? CombineWithinFolder(string? baseFolder, string fileName)
    {
        // An empty base means the current directory. GetFullPath resolves '..' and rooted names.
        // For example, with base C:\Work, '..\x.txt' becomes C:\x.txt and yields null, while
        // 'sub\a.txt' yields C:\Work\sub\a.txt.
        string basePath = GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
        string fullPath = GetFullPath(Combine(basePath, fileName));
        // Appending the separator keeps a sibling such as C:\Work2 from matching C:\Work. A name
        // that resolves to the base folder itself also yields null.
        string prefix = EndsInDirectorySeparator(basePath) ? basePath : basePath + DirectorySeparatorChar;
        return fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? fullPath : null;
    }

    private void ConfigurationHelper_AppNameChanged(string appName)
    {
        // The title is assigned through the Dispatcher, so it is set on the window's UI thread
        // whatever thread raised the event.
        var title = OsTitle(appName);

        Dispatcher.Dispatch(() =>
        {
            Title = title;
        });
    }

    // Falls back to the product name when no app name is given, so the
    // caption is never blank.
    internal static string OsTitle(string? appName)
    {
        return string.IsNullOrWhiteSpace(appName)
            ? "CalmeLor"
            : appName;
    }

    // Null when the fill fails the strict hex grammar, so an invalid value
    // falls back to the default instead of throwing mid-style.
    private static string? PickTextColorOrNull(string? fill)
    {
        return ThemeColorPolicy.TryNormalizeHex(fill, out var strict)
            ? ThemeColorPolicy.PickTextColor(strict)
            : null;
    }

    private async Task ConfigurationHelper_ThemeChanged(ThemeStyle e)
    {
        // The new color is stored before UpdateTheme reads it back.
        ConfigurationHelper.ThemeColor = e.MainBackColorLight ?? "";
        UpdateTheme();
        await Task.CompletedTask;
    }

    private void UpdateTheme()
    {
        // Recolors caption buttons against the current theme.
        MainThread.BeginInvokeOnMainThread(ApplyCaptionButtonColors);

        // Persist a valid theme color to appsettings once it has changed.
        var themeColor = ConfigurationHelper.ThemeColor;
        // Persisting needs a value that passes the hex check and differs, ignoring case, from the
        // last saved one; '#aabbcc' after '#AABBCC' writes nothing.
        if (!ThemeColorPolicy.TryNormalizeHex(themeColor, out _)
            || string.Equals(themeColor, _persistedStripColor, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The cached value changes before the write and even when no settings file exists, so the
        // same color is not tried again.
        _persistedStripColor = themeColor;
        string? settingsPath = ConfigurationHelper.SettingsFilePath;
        // SettingsFilePath is used when set; otherwise appsettings.json in ConfigurationPath.
        // Nothing is written when that file does not exist.
        if (string.IsNullOrEmpty(settingsPath))
        {
            settingsPath = Combine(ConfigurationHelper.ConfigurationPath, "appsettings.json");
        }

        if (File.Exists(settingsPath))
        {
            ThemeColorUpdater.UpdateThemeColorsAsync(settingsPath, themeColor);
        }
    }

    private Task ConfigurationHelper_MenuLoaded(object? sender, object[]? e)
    {
        // Events raised after Destroying has started leave the state provider unchanged.
        if (_destroying)
        {
            return Task.CompletedTask;
        }

        // Only the first sender that is an IAccountManagement is kept; a sender of any other type
        // leaves the field null for a later event to fill.
        if (_stateProvider == null)
        {
            _stateProvider = sender as IAccountManagement;
        }

        return Task.CompletedTask;
    }
}
