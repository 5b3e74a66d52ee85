/*
 * Hosts the Blazor WebView page on Windows and connects the WebView2 control to native services:
 * browser zoom, display-scale forwarding, crash recovery, file drops, screenshots and endpoint
 * configuration. Zoom flows in from the page's reporter script as web messages that update
 * _zoomPercent and raise ZoomChanged. It flows out through SetZoomPercentAsync, which injects real
 * keyboard chords and polls _zoomPercent until each ladder step is confirmed.
 * BlazorWebViewInitialized caches the CoreWebView2 and the platform control that the zoom, menu
 * and scale code reads, and each DOMContentLoaded bumps a generation counter so stale async work
 * can detect a newer document. A browser or renderer crash replaces the whole page with a fresh
 * instance carrying the current zoom. A store-configuration event writes an appsettings JSON built
 * from the server manifest.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json.Serialization;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Streams;
using Microsoft.AspNetCore.Components.WebView;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using Microsoft.UI.Xaml;
using Microsoft.Web.WebView2.Core;
using PririDex.ClientMaui.Components;
using PririDex.ClientMaui.Components.SplashOverlay;
using PririDex.ClientMaui.Platforms.Windows;
using PririDex.Common.DeepLinks;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Enum;
using PririDex.Common.Helpers;
using PririDex.Common.Identity;
using PririDex.Common.IO;
using PririDex.Common.Logging;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects;
using MauiApp = Microsoft.Maui.Controls.Application;
using WebView2 = Microsoft.UI.Xaml.Controls.WebView2;

namespace PririDex.ClientMaui;

[SupportedOSPlatform("windows10.0.17763.0")]
public partial class MainPageWindows : ContentPage
{
    // ── Browser zoom bridge ───────────────────────────────────────────────────
    /// <summary>
    /// Discrete steps of the browser-zoom ladder in percent.
    /// </summary>
    private static IReadOnlyList<int> ZoomLadder => BrowserZoom.Ladder;

    /// <summary>
    /// Last zoom level reported by the page, rounded and clamped to 25–500. WaitForZoomPercentAsync
    /// polls this field, so it is the only confirmation that an injected chord took effect. The
    /// constructor seeds it and the web-message handler updates it.
    /// </summary>
    private double _zoomPercent = 100;
    /// <summary>
    /// Set in BlazorWebViewInitialized and cleared by DetachWebViewHandlers. Methods copy it into a
    /// local before awaiting, so a detach during the call does not null their reference partway
    /// through.
    /// </summary>
    private CoreWebView2? _coreWebView2;
    /// <summary>
    /// The XAML WebView2 control. It is used for programmatic focus and as the source of the
    /// XamlRoot whose RasterizationScale is forwarded to the page.
    /// </summary>
    private WebView2? _platformWebView;
    private readonly PririDex.ClientMaui.Components.SplashOverlay.MauiSplashOverlayService _splashOverlayService;
    /// <summary>
    /// Per-instance 0/1 flag, set with Interlocked.Exchange, so only the first qualifying process
    /// failure of this page schedules a recovery.
    /// </summary>
    private int _rendererRecoveryStarted;
    /// <summary>
    /// Static, so the count survives the page replacement that recovery performs. It counts
    /// recovery attempts over the process lifetime, and nothing in this class resets it.
    /// </summary>
    private static int _webViewRecoveryAttempts;
    /// <summary>
    /// Attempt numbers 1 to 3 recreate the page; attempt 4 and later show the terminal message
    /// instead.
    /// </summary>
    private const int MaxWebViewRecoveryAttempts = 3;
    /// <summary>
    /// A failure sooner than this after the page was created is treated as unrecoverable. This
    /// stops a page that crashes right after creation from being recreated in a loop.
    /// </summary>
    private static readonly TimeSpan MinimumUptimeForRecovery = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Set per instance, so every recreated page starts its own 20-second window.
    /// </summary>
    private readonly DateTimeOffset _hostCreatedAtUtc = DateTimeOffset.UtcNow;
    /// <summary>
    /// Incremented on every DOMContentLoaded. Async work captures the value and gives up if it has
    /// changed, which means a newer document has loaded in the meantime.
    /// </summary>
    private int _documentGeneration;

    /// <summary>
    /// Default zoom percent: the OS text-scale factor rounded to the nearest
    /// percent (100 at 100 %).
    /// </summary>
    public int DefaultZoomPercent { get; }

    /// <summary>
    /// Snaps an arbitrary zoom target onto the ladder.
    /// </summary>
    private int SnapToZoomLadder(double percent) => BrowserZoom.SnapToLadder(percent, DefaultZoomPercent);

    /// <summary>Current zoom percent as last reported by the WebView.</summary>
    public double CurrentZoomPercent => _zoomPercent;

    /// <summary>
    /// Raised with the reported zoom percent whenever the WebView reports a zoom change.
    /// </summary>
    public event EventHandler<double> ZoomChanged;

    /// <summary>
    /// Gives the WebView keyboard focus. This does nothing while BlazorWebViewInitialized has not
    /// yet cached the control.
    /// </summary>
    internal void FocusWebContent()
    {
        _platformWebView?.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Dispatches the DOM event on the UI thread so the page can close its own menu. Any failure is
    /// logged at debug level and swallowed, so the native input path that calls this is not
    /// interrupted.
    /// </summary>
    internal async Task DismissMainMenuFromNativeInputAsync()
    {
        try
        {
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                var coreWebView2 = _coreWebView2;
                if (coreWebView2 is not null)
                    await coreWebView2.ExecuteScriptAsync("window.dispatchEvent(new Event('seltavan:native-menu-dismiss'));");
            });
        }
        catch (Exception exception)
        {
            Log4NetLogger.Debug(typeof(MainPageWindows), "Native menu dismissal reached an unavailable WebView", exception);
        }
    }

    /// <summary>
    /// Resolves the control through the MAUI handler instead of the cached field, so it also works
    /// before BlazorWebViewInitialized has run. If CoreWebView2 is not yet created, it creates it
    /// first. It returns null when no handler or control exists, or when any step throws.
    /// </summary>
    internal async Task<string?> GetCurrentWebViewUserDataFolderAsync()
    {
        try
        {
            WebView2? platformWebView = null;
            // The handler's platform view is read on the UI thread. The result is carried out
            // through the captured local variable.
            await MainThread.InvokeOnMainThreadAsync(() =>
            {
                platformWebView = (BlazorWebView.Handler as IElementHandler)?.PlatformView as WebView2;
            });
            if (platformWebView is null)
                return null;

            var liveWebView = platformWebView;
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                if (liveWebView.CoreWebView2 is null)
                    await liveWebView.EnsureCoreWebView2Async();
            });
            // Read after the awaited creation. It yields null if either the core or its
            // environment is still unavailable.
            return liveWebView.CoreWebView2?.Environment?.UserDataFolder;
        }
        catch (Exception exception)
        {
            Log4NetLogger.Debug(typeof(MainPageWindows), "Reading the live WebView2 user-data folder failed", exception);
            return null;
        }
    }

    /// <summary>
    /// Sets the built-in browser zoom by injecting a real, trusted ctrl+plus
    /// or ctrl+minus keyboard chord into the app process through SendInput —
    /// the exact path a user's keystroke takes, so WebView2's own accelerator
    /// processing handles it.
    ///
    /// The accelerator is enabled only for the duration of the injection and
    /// disabled again afterwards, so an idle WebView never consumes app-issued
    /// ctrl+plus/ctrl+minus keystrokes on its own.
    /// </summary>
    public async Task<bool> SetZoomPercentAsync(double percent)
    {
        // NaN and infinities are rejected before snapping, because they have no position on the
        // ladder.
        if (!double.IsFinite(percent))
            return false;

        // The target is snapped before the lock is taken. The live level is read only inside the
        // lock, after focusing.
        var targetPercent = SnapToZoomLadder(percent);
        // The lock is held until the finally block, so disabling the accelerator keys is
        // serialized with the injections as well.
        await _zoomSetLock.WaitAsync();
        try
        {
            var coreWebView2 = _coreWebView2;
            var platformWebView = _platformWebView;
            if (coreWebView2 is null || platformWebView is null)
                return false;

            // The handle is needed to compare against the foreground window before each chord. A
            // zero handle would make that guard meaningless, so the call throws, and the catch
            // below turns this into false.
            var appWindowHandle = Window is not null ? GetWindowHandle(Window) : IntPtr.Zero;
            if (appWindowHandle == IntPtr.Zero)
                throw new InvalidOperationException("The app window handle is unavailable; refusing unguarded zoom injection.");

            // SendInput delivers keystrokes to the focused window, so the WebView must hold focus.
            // Focus returns false when the control refuses it.
            if (!await MainThread.InvokeOnMainThreadAsync(() => platformWebView.Focus(FocusState.Programmatic)))
                throw new InvalidOperationException("The WebView refused programmatic focus; the chord would miss its target.");
            await Task.Delay(50);
            // The reported level is snapped as well, so an off-ladder value still gives a ladder
            // start for StepSequence.
            var currentPercent = SnapToZoomLadder(_zoomPercent);

            // The reset back to DefaultZoomPercent (OS text scale) is a single
            // ctrl+0, not a run of minus steps.
            if (targetPercent == DefaultZoomPercent && currentPercent != DefaultZoomPercent)
            {
                // Ctrl with numpad 0 is sent, and the call waits until the reporter shows
                // DefaultZoomPercent.
                if (!await InjectConfirmedZoomChordAsync(coreWebView2, appWindowHandle, VK_NUMPAD0, DefaultZoomPercent))
                    throw new TimeoutException("Browser zoom reset via Ctrl+0 was not confirmed.");
                return true;
            }

            // The sign selects the key. For example, current 100 and target 150 give Math.Sign(50)
            // = 1 and therefore VK_ADD; current 150 and target 100 give -1 and therefore
            // VK_SUBTRACT.
            var direction = Math.Sign(targetPercent - currentPercent);
            var zoomKey = direction > 0 ? VK_ADD : VK_SUBTRACT;
            // Each element is the level expected after one chord. Every chord must be confirmed
            // before the next is sent, so a lost keystroke ends the run instead of overshooting
            // the target.
            var stepSequence = BrowserZoom.StepSequence(currentPercent, targetPercent);
            foreach (var expectedPercent in stepSequence)
            {
                if (!await InjectConfirmedZoomChordAsync(coreWebView2, appWindowHandle, zoomKey, expectedPercent))
                    throw new TimeoutException($"Browser zoom did not reach the expected {expectedPercent}% step.");
            }
            return true;
        }
        catch (Exception exception)
        {
            // Guard exceptions and timeouts all end up here and return false. By then the zoom may
            // already have moved some of the steps.
            Log4NetLogger.Debug(typeof(MainPageWindows), "Setting built-in WebView zoom failed", exception);
            return false;
        }
        finally
        {
            // Disables the accelerator keys on whichever core is current. The nested finally
            // releases the lock even if this UI-thread call throws.
            try
            {
                var coreWebView2 = _coreWebView2;
                if (coreWebView2 is not null)
                    await MainThread.InvokeOnMainThreadAsync(() => coreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false);
            }
            finally
            {
                _zoomSetLock.Release();
            }
        }
    }

    /// <summary>
    /// Returns false without sending anything while another window is in the foreground or a
    /// modifier is held; the caller turns that into a TimeoutException. Accelerator keys are
    /// enabled only around the send-and-wait sequence and are disabled again in the finally block,
    /// even when waiting fails.
    /// </summary>
    private async Task<bool> InjectConfirmedZoomChordAsync(
        CoreWebView2 coreWebView2, IntPtr appWindowHandle, byte zoomKey, int expectedPercent)
    {
        // No native zoom action while another app owns the foreground.
        if (GetForegroundWindow() != appWindowHandle)
            return false;

        // Only while no modifier key is held, so the chord cannot combine
        // with a user's own held modifier.
        if (IsAnyModifierKeyDown())
            return false;

        // The Settings object is captured once, so the finally block disables the accelerators on
        // the same core that was enabled, even if _coreWebView2 changes meanwhile.
        var accelerator = coreWebView2.Settings;
        await MainThread.InvokeOnMainThreadAsync(() => accelerator.AreBrowserAcceleratorKeysEnabled = true);
        try
        {
            // The chord counts as sent only when SendInput reports that all four events were
            // inserted. A partial insertion returns false.
            if (!await MainThread.InvokeOnMainThreadAsync(() => TrySendZoomChord(zoomKey)))
                return false;

            // WebView2 applies the zoom asynchronously -- poll the reported
            // percent instead of assuming the chord landed.
            return await WaitForZoomPercentAsync(expectedPercent);
        }
        finally
        {
            await MainThread.InvokeOnMainThreadAsync(() => accelerator.AreBrowserAcceleratorKeysEnabled = false);
        }
    }

    /// <summary>
    /// The high bit (0x8000) of GetAsyncKeyState means the key is down at the moment of the call.
    /// Ctrl, Alt (VK_MENU) and Shift are checked.
    /// </summary>
    private static bool IsAnyModifierKeyDown()
    {
        return (GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0
            || (GetAsyncKeyState(VK_MENU) & 0x8000) != 0
            || (GetAsyncKeyState(VK_SHIFT) & 0x8000) != 0;
    }

    /// <summary>
    /// Builds four keyboard events in press order: Ctrl down, zoom key down, zoom key up, Ctrl up.
    /// The zoom key is therefore pressed while Ctrl is held, and Ctrl is released last. Scan code,
    /// time and extra info stay zero.
    /// </summary>
    private static bool TrySendZoomChord(byte zoomKey)
    {
        static INPUT KeyTransition(byte virtualKey, uint flags) => new INPUT
        {
            Type = INPUT_KEYBOARD,
            Union = new INPUTUNION
            {
                Keyboard = new KEYBDINPUT { VirtualKey = virtualKey, Flags = flags }
            }
        };

        var ctrlDown = KeyTransition(VK_CONTROL, 0);
        var zoomDown = KeyTransition(zoomKey, 0);
        var zoomUp = KeyTransition(zoomKey, KEYEVENTF_KEYUP);
        var ctrlUp = KeyTransition(VK_CONTROL, KEYEVENTF_KEYUP);

        INPUT[] inputs = [ctrlDown, zoomDown, zoomUp, ctrlUp];
        // SendInput receives the element count and Marshal.SizeOf<INPUT>(). The size must match
        // the native INPUT structure, or the call inserts nothing.
        return SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>()) == inputs.Length;
    }

    /// <summary>
    /// Polls up to 30 times at 50 ms intervals, roughly 1.5 seconds, before giving up. The stored
    /// value is already rounded where it is written, so the cast only converts it to int.
    /// DOMContentLoaded also uses this method to wait for the reporter's first default level.
    /// </summary>
    private async Task<bool> WaitForZoomPercentAsync(int expectedPercent)
    {
        var attempt = 0;
        while (attempt < 30)
        {
            if ((int)Math.Round(_zoomPercent) == expectedPercent)
                return true;
            await Task.Delay(50);
            attempt++;
        }
        return false;
    }

    /// <summary>
    /// Serializes entire SetZoomPercentAsync calls (level read, target
    /// computation, and the full chord-injection sequence) so two concurrent
    /// callers issuing opposite directions can never interleave their zoom
    /// keystrokes against the same WebView.
    /// </summary>
    private readonly SemaphoreSlim _zoomSetLock = new(1, 1);
    /// <summary>
    /// Win32 values for SetWindowPos: HWND_TOPMOST as the insert-after handle, and the flags that
    /// keep position and size unchanged, avoid activation and show the window.
    /// </summary>
    private readonly static IntPtr HWND_TOPMOST = new IntPtr(-1);
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;
    private const uint SWP_NOACTIVATE = 0x0010;
    private const uint SWP_SHOWWINDOW = 0x0040;
    /// <summary>
    /// Virtual-key codes: VK_MENU is Alt, and VK_NUMPAD0, VK_ADD and VK_SUBTRACT are the
    /// numeric-keypad 0, plus and minus keys used for the zoom chords.
    /// </summary>
    private const byte VK_CONTROL = 0x11;
    private const byte VK_SHIFT = 0x10;
    private const byte VK_MENU = 0x12;
    private const byte VK_NUMPAD0 = 0x60;
    private const byte VK_ADD = 0x6B;
    private const byte VK_SUBTRACT = 0x6D;
    /// <summary>
    /// KEYEVENTF_KEYUP marks a key release in KEYBDINPUT.Flags, and INPUT_KEYBOARD selects the
    /// keyboard member of the union.
    /// </summary>
    private const uint KEYEVENTF_KEYUP = 0x0002;
    private const uint INPUT_KEYBOARD = 1;

    /// <summary>
    /// Mirrors the Win32 INPUT structure: a type tag followed by the union.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT
    {
        public uint Type;
        public INPUTUNION Union;
    }

    /// <summary>
    /// Both members start at offset 0. The larger MOUSEINPUT fixes the union size, which keeps
    /// Marshal.SizeOf&lt;INPUT&gt;() equal to the native size that SendInput checks.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct INPUTUNION
    {
        [FieldOffset(0)]
        public MOUSEINPUT Mouse;

        [FieldOffset(0)]
        public KEYBDINPUT Keyboard;
    }

    /// <summary>
    /// Field order follows Win32 KEYBDINPUT: wVk, wScan, dwFlags, time, dwExtraInfo. The
    /// pointer-sized last field sets the alignment on 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    /// <summary>
    /// Present only so the union has the native size; this class fills no mouse events.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT
    {
        public int DeltaX;
        public int DeltaY;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nuint ExtraInfo;
    }

    /// <summary>
    /// The user32 imports below are resolved only from System32.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter,
        int X, int Y, int cx, int cy, uint uFlags);

    [DllImport("user32.dll", EntryPoint = "SendInput", SetLastError = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint SendInput(uint inputCount, INPUT[] inputs, int inputSize);

    [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll", EntryPoint = "GetAsyncKeyState")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern short GetAsyncKeyState(int virtualKey);
    /// <summary>
    /// Places the window in the topmost z-order band without moving, resizing or activating it. The
    /// result of SetWindowPos is ignored.
    /// </summary>
    private static void SetWindowAlwaysOnTop(IntPtr hwnd)
    {
        SetWindowPos(hwnd, HWND_TOPMOST, 0, 0, 0, 0, 
            SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
    }

    /// <summary>
    /// First reads the private _hwnd field of MAUI's native window through reflection. If that
    /// yields nothing and the view is a WinUI Window, it falls back to
    /// WindowNative.GetWindowHandle. Any exception, or no match, returns IntPtr.Zero, which
    /// SetZoomPercentAsync refuses.
    /// </summary>
    private static IntPtr GetWindowHandle(Microsoft.Maui.Controls.Window win)
    {
        try
        {
            var nativeWindow = win.Handler?.PlatformView;
            var hwndField = nativeWindow?.GetType().GetField("_hwnd", BindingFlags.Instance | BindingFlags.NonPublic);
            if (hwndField?.GetValue(nativeWindow) is IntPtr hwnd && hwnd != IntPtr.Zero)
                return hwnd;

            if (nativeWindow is Microsoft.UI.Xaml.Window xamlWindow)
                return WinRT.Interop.WindowNative.GetWindowHandle(xamlWindow);
        }
        catch
        {
        }

        return IntPtr.Zero;
    }

    /// <summary>
    /// DefaultZoomPercent is read first, because snapping the restored level needs it.
    /// InitializeComponent must run before RegisterHost and RegisterEvents, since
    /// SplashOverlayHost, BlazorWebView and DropGestureRecognizer come from the XAML.
    /// </summary>
    public MainPageWindows(PririDex.ClientMaui.Components.SplashOverlay.MauiSplashOverlayService splashOverlayService, double? initialZoomPercent = null)
    {
        DefaultZoomPercent = ReadDefaultZoomPercent();
        _splashOverlayService = splashOverlayService;

        // Seed the zoom state before the WebView is created; a restored level
        // that differs from the default is re-applied once the document has loaded.
        if (initialZoomPercent.HasValue)
        {
            // For example, a restored 600 is stored as 500 and 124.6 as 125. The pending level
            // uses the snapped value, and it stays null when that value equals the default, so no
            // chords are injected in that case.
            _zoomPercent = Math.Clamp(Math.Round(initialZoomPercent.Value), 25d, 500d);
            var snappedPercent = SnapToZoomLadder(initialZoomPercent.Value);
            _pendingInitialZoomPercent = snappedPercent != DefaultZoomPercent ? snappedPercent : null;
        }
        else
        {
            _zoomPercent = DefaultZoomPercent;
            _pendingInitialZoomPercent = null;
        }

        InitializeComponent();
        _splashOverlayService.RegisterHost(SplashOverlayHost);

        // A static event: this page writes the configuration for store requests raised anywhere
        // through ConfigurationHelper.
        ConfigurationHelper.StoreConfigurationRequest += ConfigurationHelperOnStoreConfigurationRequest;
        RegisterEvents();
    }

    /// <summary>
    /// For example, a TextScaleFactor of 1.25 gives 125, and 1.0 gives 100. If the UISettings call
    /// throws, 100 is used.
    /// </summary>
    private static int ReadDefaultZoomPercent()
    {
        try
        {
            return (int)Math.Round(100 * new Windows.UI.ViewManagement.UISettings().TextScaleFactor);
        }
        catch (Exception exception)
        {
            Log4NetLogger.Debug(typeof(MainPageWindows), "Reading the OS text-scale factor failed", exception);
            return 100;
        }
    }

    /// <summary>
    /// Guards against subscribing twice, because TrySubscribeXamlRootChanged is called both after
    /// initialization and on every DOMContentLoaded.
    /// </summary>
    private bool _xamlRootChangedSubscribed;
    /// <summary>
    /// The last scale sent to the page, which OnXamlRootChanged compares against.
    /// </summary>
    private double _lastPushedRasterizationScale;
    /// <summary>
    /// Ensures that pre-initialization is tried at most once per page instance.
    /// </summary>
    private bool _webViewPreInitAttempted;

    /// <summary>
    /// Observes display-scale changes of the WebView's own XamlRoot. The push
    /// itself is gated on an actual RasterizationScale change, so window resizes
    /// or moves do not trigger it.
    /// </summary>
    private void TrySubscribeXamlRootChanged()
    {
        // XamlRoot can be null before the control is in the visual tree. The method then returns
        // without setting the flag, so a later call from DOMContentLoaded can try again.
        if (_xamlRootChangedSubscribed)
            return;
        var xamlRoot = _platformWebView?.XamlRoot;
        if (xamlRoot is null)
            return;
        xamlRoot.Changed += OnXamlRootChanged;
        _lastPushedRasterizationScale = xamlRoot.RasterizationScale;
        _xamlRootChangedSubscribed = true;
    }

    /// <summary>
    /// XamlRoot.Changed also fires on resize and move. Non-positive scales and changes below 0.001
    /// are dropped, so moving from a 1.0 monitor to a 1.5 monitor pushes 1.5, while resizing on the
    /// same monitor pushes nothing. The generation is captured before dispatching, and the update
    /// is skipped if a newer document loaded first; that document's activate call reads the current
    /// scale itself.
    /// </summary>
    private void OnXamlRootChanged(XamlRoot sender, XamlRootChangedEventArgs args)
    {
        var rasterizationScale = sender.RasterizationScale;
        if (rasterizationScale <= 0 || Math.Abs(rasterizationScale - _lastPushedRasterizationScale) < 0.001)
            return;
        _lastPushedRasterizationScale = rasterizationScale;
        var generation = Volatile.Read(in _documentGeneration);
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                if (generation != Volatile.Read(in _documentGeneration))
                    return;
                var coreWebView2 = _coreWebView2;
                if (coreWebView2 is not null)
                    await coreWebView2.ExecuteScriptAsync(
                        "window.seltavanZoom?.updateScale(" + rasterizationScale.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");
            }
            catch (Exception exception)
            {
                Log4NetLogger.Debug(typeof(MainPageWindows), "Forwarding a display-scale change to the WebView zoom reporter failed", exception);
            }
        });
    }

    /// <summary>
    /// Both Blazor events are attached before the WebView is created; the initializing handler has
    /// to run before the core environment is chosen.
    /// </summary>
    private void RegisterEvents()
    {
        BlazorWebView.BlazorWebViewInitializing += BlazorWebViewInitializing;
        BlazorWebView.BlazorWebViewInitialized += BlazorWebViewInitialized;

        DropGestureRecognizer.AllowDrop = true;
    }

    /// <summary>
    /// First asks WebView2 for a PNG of the page content. If there is no core, or the capture
    /// throws, it falls back to the MAUI screenshot API. It returns null when that API is
    /// unsupported or fails too.
    /// </summary>
    public async Task<byte[]?> CaptureScreenshotAsync()
    {
        if (_coreWebView2 is not null)
        {
            try
            {
                using var screenshotStream = new InMemoryRandomAccessStream();
                await _coreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, screenshotStream);
                // The capture leaves the stream position at the end; without rewinding, the copy
                // below would read zero bytes.
                screenshotStream.Seek(0);

                using var stream = screenshotStream.AsStreamForRead();
                using var memoryStream = new MemoryStream();
                await stream.CopyToAsync(memoryStream);
                return memoryStream.ToArray();
            }
            catch (Exception exception)
            {
                Log4NetLogger.Debug(typeof(MainPageWindows), "WebView2 screenshot capture failed; using platform fallback", exception);
            }
        }

        try
        {
            if (!Screenshot.Default.IsCaptureSupported)
                return null;

            var screenshot = await Screenshot.Default.CaptureAsync();
            await using var stream = await screenshot.OpenReadAsync(ScreenshotFormat.Png, 100);
            await using var memoryStream = new MemoryStream();
            await stream.CopyToAsync(memoryStream);
            return memoryStream.ToArray();
        }
        catch (Exception exception)
        {
            Log4NetLogger.Debug(typeof(MainPageWindows), "Platform screenshot capture failed", exception);
            return null;
        }
    }

    /// <summary>
    /// The shared environment settings are applied to the event arguments before any
    /// pre-initialization with the prepared environment is tried.
    /// </summary>
    private void BlazorWebViewInitializing(object sender, BlazorWebViewInitializingEventArgs e)
    {
        WebView2EnvironmentConfiguration.Apply(e);
        TryPreInitializeWebView2();
    }

    /// <summary>
    /// Waits synchronously up to 5 seconds for the environment prepared by
    /// WebView2EnvironmentConfiguration. It then starts creating the core with that environment
    /// without awaiting it, and only when the control exists and has no core yet. Each skip is
    /// logged, and exceptions, including a faulted environment task surfacing from Wait, are logged
    /// at debug level.
    /// </summary>
    private void TryPreInitializeWebView2()
    {
        var preparedEnvTask = WebView2EnvironmentConfiguration.PreparedEnvironmentTask;
        if (_webViewPreInitAttempted || preparedEnvTask is null)
            return;

        _webViewPreInitAttempted = true;
        try
        {
            if (!preparedEnvTask.Wait(TimeSpan.FromSeconds(5)))
            {
                Log4NetLogger.Info(typeof(MainPageWindows), "[UiTest] WebView2 pre-initialization skipped: environment creation not finished in time - the default environment will be used");
                return;
            }

            // Wait has already completed, so Result does not block here.
            var env = preparedEnvTask.Result;
            if (env is null)
                return;

            var platformWebView = (BlazorWebView.Handler as IElementHandler)?.PlatformView as WebView2;
            if (platformWebView is null)
            {
                Log4NetLogger.Info(typeof(MainPageWindows), "[UiTest] WebView2 pre-initialization skipped: platform WebView2 control not available");
                return;
            }

            if (platformWebView.CoreWebView2 is not null)
            {
                Log4NetLogger.Info(typeof(MainPageWindows), "[UiTest] WebView2 pre-initialization skipped: CoreWebView2 already initialized");
                return;
            }

            _ = platformWebView.EnsureCoreWebView2Async(env);
            Log4NetLogger.Info(typeof(MainPageWindows), $"[UiTest] WebView2 pre-initialization started with custom environment: UserDataFolder='{env.UserDataFolder}'");
        }
        catch (Exception exception)
        {
            Log4NetLogger.Debug(typeof(MainPageWindows), "[UiTest] WebView2 pre-initialization failed", exception);
        }
    }

    /// <summary>
    /// async void event handler: the outer catch swallows every failure, so any step after a
    /// throwing one is silently skipped. All handlers and settings are attached before the first
    /// await.
    /// </summary>
    private async void BlazorWebViewInitialized(object? sender, BlazorWebViewInitializedEventArgs e)
    {
        try
        {
            // Diagnostics: log the WebView2 user-data folder actually in use.
            // Diagnostics must never be able to take down the initialization flow.
            try
            {
                Log4NetLogger.Info(typeof(MainPageWindows), $"[UiTest] WebView2 initialized: actual UserDataFolder='{e.WebView.CoreWebView2.Environment.UserDataFolder}', " +
                    $"BrowserProcessId={e.WebView.CoreWebView2.BrowserProcessId}, WebView2 runtime={e.WebView.CoreWebView2.Environment.BrowserVersionString}");
            }
            catch
            {
                // Ignore diagnostics failures.
            }

            // A custom window chrome draws the title bar in WebView HTML; WebView2 only
            // reports its draggable caption region to the host window when non-client
            // region support is enabled, so it is switched on only while that chrome is active.
            var chromeHost = WindowsChromeHost.Resolve();
            if (chromeHost?.IsHtmlTitleBar == true)
            {
                EnableNonClientRegionSupport(e.WebView.CoreWebView2, chromeHost);
            }

            // Handle WebView2 crashes
            e.WebView.CoreWebView2.ProcessFailed += OnCoreWebView2ProcessFailed;

            // Collect dropped file paths into ConfigurationHelper.DroppedFilesAndFolders / DroppedSource.
            e.WebView.Drop += WebView_Drop;

            // Cache the platform WebView for the XamlRoot.Changed display-scale subscription
            _platformWebView = e.WebView;
            // If XamlRoot is still null here, the subscription is retried from
            // OnCoreWebView2DomContentLoaded.
            TrySubscribeXamlRootChanged();

            // The three CoreWebView2 events attached here are removed again by
            // DetachWebViewHandlers before the page is replaced.
            this._coreWebView2 = e.WebView.CoreWebView2;
            this._coreWebView2.WebMessageReceived += this.OnCoreWebView2WebMessageReceived;
            this._coreWebView2.DOMContentLoaded += this.OnCoreWebView2DomContentLoaded;
            e.WebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
            this._coreWebView2.ContextMenuRequested += OnCoreWebView2ContextMenuRequested;
            // Accelerators start disabled; only InjectConfirmedZoomChordAsync enables them
            // briefly.
            e.WebView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            // Requests from the app origin are granted and stored in the profile. Requests from
            // any other origin are left in their default state.
            e.WebView.CoreWebView2.PermissionRequested += (s, args) =>
            {
                if (!IsAppOrigin(args.Uri))
                    return;
                args.State = CoreWebView2PermissionState.Allow;
                args.SavesInProfile = true;
            };

            try
            {
                // Resets the stored microphone decision for the app origin to Default, so the next
                // request goes through PermissionRequested again. Failures are ignored.
                await e.WebView.CoreWebView2.Profile.SetPermissionStateAsync(
                     CoreWebView2PermissionKind.Microphone,
                     "https://0.0.0.1",
                     CoreWebView2PermissionState.Default
                 );
            }
            catch
            {

            }

            // The user-agent override applies only when OsTypeHelper reports Android.
            if (OsTypeHelper.OsType == OsType.Android)
            {
                // For mobile Google maps load so chrome will be used
                e.WebView.CoreWebView2.Settings.UserAgent =
                    "Mozilla/5.0 (Linux; Android 14; Pixel 8) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/124.0.0.0 Mobile Safari/537.36";
            }

            // The core already exists at this point, so this await mainly ensures that it is ready
            // before the folder mapping.
            await e.WebView.EnsureCoreWebView2Async();
            // Create local cache folder for virtual host (must exist)
            var userDataFolder = FileSystem.AppDataDirectory;
            Directory.CreateDirectory(Path.Combine(userDataFolder, "images"));

            // Set up virtual host name to local folder mapping
            e.WebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                "localcache",
                userDataFolder,
                CoreWebView2HostResourceAccessKind.Allow);
        }
        catch
        {

        }
    }

    private static bool IsAppOrigin(string? uri)
    {
        return Uri.TryCreate(uri, UriKind.Absolute, out var parsed)
            && string.Equals(parsed.GetLeftPart(UriPartial.Authority), "https://0.0.0.1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The version string is read first, so the log can name the runtime even when the property
    /// setter throws. A throw means the runtime lacks non-client region support; the HTML title bar
    /// is then switched off and the native one stays visible.
    /// </summary>
    private static void EnableNonClientRegionSupport(CoreWebView2 coreWebView2, WindowsChromeHost chromeHost)
    {
        var browserVersion = "unknown";

        try
        {
            browserVersion = coreWebView2.Environment.BrowserVersionString;
            coreWebView2.Settings.IsNonClientRegionSupportEnabled = chromeHost.IsHtmlTitleBar;
            Log4NetLogger.Info(typeof(MainPageWindows), $"[Kopfleiste] WebView2 runtime={browserVersion}, IsNonClientRegionSupportEnabled={coreWebView2.Settings.IsNonClientRegionSupportEnabled}");
        }
        catch (Exception exception)
        {
            Log4NetLogger.Warn(typeof(MainPageWindows),
                $"[Kopfleiste] WebView2 runtime={browserVersion} does not support non-client regions " +
                $"({exception.GetType().Name}: {exception.Message}); the native title bar stays visible.");
            chromeHost.DisableHtmlTitleBar();
        }
    }

    /// <summary>
    /// Every process failure is reported to Sentry. Only browser-process and render-process exits
    /// lead to recovery; other kinds return after reporting. The native title bar is made visible
    /// right away, and recovery runs on the UI thread. A recovery exception shows the terminal
    /// message.
    /// </summary>
    private void OnCoreWebView2ProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        Sentry.SentrySdk.CaptureException(new Exception($"WebView2 crashed: {e.Reason}, {e.FailureSourceModulePath}"));

        if (e.ProcessFailedKind is not (CoreWebView2ProcessFailedKind.BrowserProcessExited
            or CoreWebView2ProcessFailedKind.RenderProcessExited))
        {
            return;
        }

        // Exchange returns the old value. A second failure on the same page while recovery is
        // already scheduled sees 1 and returns.
        if (Interlocked.Exchange(ref _rendererRecoveryStarted, 1) != 0)
        {
            return;
        }

        WindowsChromeHost.Resolve()?.SetNativeTitleBarVisible(true);
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                await RecoverFromWebViewFailureAsync(e.ProcessFailedKind);
            }
            catch (Exception exception)
            {
                Log4NetLogger.Debug(typeof(MainPageWindows), "Recovering the application after a WebView failure failed", exception);
                ShowUnrecoverableWebViewMessage();
            }
        });
    }

    /// <summary>
    /// For example, a failure 12 seconds after creation shows the terminal message. One after 45
    /// seconds with a static count of 2 increments it to 3, which is within the limit, and
    /// recreates the page; the next qualifying failure makes it 4 and shows the message. The count
    /// grows only for failures past the uptime check.
    /// </summary>
    private async Task RecoverFromWebViewFailureAsync(CoreWebView2ProcessFailedKind failedKind)
    {
        var uptime = DateTimeOffset.UtcNow - _hostCreatedAtUtc;
        if (uptime < MinimumUptimeForRecovery)
        {
            Log4NetLogger.Info(typeof(MainPageWindows),
                $"WebView {failedKind} after only {uptime.TotalSeconds:F1}s - not recoverable, " +
                "showing the terminal message instead.");
            ShowUnrecoverableWebViewMessage();
            return;
        }

        var attempt = Interlocked.Increment(ref _webViewRecoveryAttempts);
        if (attempt > MaxWebViewRecoveryAttempts)
        {
            Log4NetLogger.Info(typeof(MainPageWindows),
                $"WebView {failedKind} - recovery attempt {attempt} exceeds the limit of {MaxWebViewRecoveryAttempts}; showing the terminal message.");
            ShowUnrecoverableWebViewMessage();
            return;
        }

        Log4NetLogger.Info(typeof(MainPageWindows),
            $"WebView {failedKind} after {uptime.TotalSeconds:F0}s - recreating the hybrid " +
            $"page in-process (attempt {attempt}/{MaxWebViewRecoveryAttempts}), " +
            $"restoring zoom {_zoomPercent}%.");

        // ReplaceMainPage exists only on WindowsWindow. Any other host throws, and the caller
        // shows the terminal message.
        if (Window is not WindowsWindow hostWindow)
        {
            throw new InvalidOperationException("The hybrid page is not hosted in the Windows main window.");
        }

        // Continues in a later dispatcher turn, after the callback that scheduled the recovery has
        // returned.
        await Task.Yield();
        // Handlers are detached first, so the old core stops calling into this page once the
        // replacement exists.
        DetachWebViewHandlers();
        // The new page receives the current zoom. Its constructor turns that into a pending level,
        // which is applied after its first DOMContentLoaded.
        hostWindow.ReplaceMainPage(
            new MainPageWindows(_splashOverlayService, _zoomPercent));
    }

    /// <summary>
    /// The field is nulled before unsubscribing, so zoom calls and message checks already see no
    /// core. The XamlRoot handler is removed only while the root is still reachable; otherwise the
    /// flag stays set. Failures are logged and do not stop the page replacement.
    /// </summary>
    private void DetachWebViewHandlers()
    {
        try
        {
            var webView = _coreWebView2;
            _coreWebView2 = null;
            if (webView is not null)
            {
                webView.ProcessFailed -= OnCoreWebView2ProcessFailed;
                webView.WebMessageReceived -= OnCoreWebView2WebMessageReceived;
                webView.DOMContentLoaded -= OnCoreWebView2DomContentLoaded;
                webView.ContextMenuRequested -= OnCoreWebView2ContextMenuRequested;
            }

            if (_xamlRootChangedSubscribed && _platformWebView?.XamlRoot is { } xamlRoot)
            {
                xamlRoot.Changed -= OnXamlRootChanged;
                _xamlRootChangedSubscribed = false;
            }
        }
        catch (Exception exception)
        {
            Log4NetLogger.Debug(typeof(MainPageWindows), "Detaching WebView handlers before recreation failed", exception);
        }
    }

    /// <summary>
    /// The alert task is not awaited. Only exceptions thrown synchronously by DisplayAlertAsync
    /// reach this catch.
    /// </summary>
    private void ShowUnrecoverableWebViewMessage()
    {
        try
        {
            _ = DisplayAlertAsync(
                "Anzeigefehler",
                "Die Anzeige-Komponente konnte nicht wiederhergestellt werden. Bitte starten Sie die Anwendung neu.",
                "OK");
        }
        catch (Exception exception)
        {
            Log4NetLogger.Debug(typeof(MainPageWindows), "Showing the unrecoverable WebView message failed", exception);
        }
    }

    /// <summary>
    /// Native context menu policy: suppressed for ordinary application chrome, while editable
    /// elements keep WebView's clipboard-capable input menu.
    /// </summary>
    private static void OnCoreWebView2ContextMenuRequested(object? sender, CoreWebView2ContextMenuRequestedEventArgs e)
    {
        // For an editable target Handled is false, so WebView2 shows its own menu; any other
        // target gets Handled = true, which suppresses the menu.
        e.Handled = !e.ContextMenuTarget.IsEditable;
    }

    // JSON shape of the zoom reporter's web messages.
    private sealed record ZoomMessage(
        [property: JsonPropertyName("source")] string? Source,
        [property: JsonPropertyName("type")] string? Type,
        [property: JsonPropertyName("percent")] double Percent);

    /// <summary>
    /// The sender must be the current document, and the message must carry the expected source and
    /// type and a finite percent. The value is rounded and clamped before storing and before
    /// ZoomChanged is raised. Non-string messages and invalid JSON throw inside the try and are
    /// dropped.
    /// </summary>
    private void OnCoreWebView2WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // Only the app's own document may drive zoom state. Matching the
            // CoreWebView2 source is needed so remote pages cannot spoof
            // the reporter JSON messages.
            if (!string.Equals(e.Source, _coreWebView2?.Source, StringComparison.OrdinalIgnoreCase))
                return;

            // Skip handling zoom messages in Visual Studio debugging scenarios
            if (Debugger.IsAttached)
            {
                return;
            }
            var message = System.Text.Json.JsonSerializer.Deserialize<ZoomMessage>(e.TryGetWebMessageAsString());
            if (message?.Source != "seltavanZoom" || message.Type != "zoomChanged" || !double.IsFinite(message.Percent))
                return;

            // For example, 612.3 is stored as 500, and 110.4 as 110.
            _zoomPercent = Math.Clamp(Math.Round(message.Percent), 25d, 500d);

            ZoomChanged?.Invoke(this, _zoomPercent);
        }
        catch
        {
            // Ignore malformed zoom messages
        }
    }

    /// <summary>
    /// Set by the constructor and consumed once by the first DOMContentLoaded that gets past the
    /// generation check.
    /// </summary>
    private int? _pendingInitialZoomPercent;

    /// <summary>
    /// Activates the installed JS zoom bridge and re-applies a pending initial
    /// (restored) zoom level once the Blazor document has loaded.
    /// </summary>
    private async void OnCoreWebView2DomContentLoaded(object? sender, CoreWebView2DOMContentLoadedEventArgs e)
    {
        // Incremented before anything is awaited, so work captured for earlier documents sees the
        // change.
        var generation = Interlocked.Increment(ref _documentGeneration);
        try
        {
            var coreWebView2 = _coreWebView2;
            if (coreWebView2 is not null)
            {
                TrySubscribeXamlRootChanged();
                var rasterizationScale = _platformWebView?.XamlRoot?.RasterizationScale ?? 1.0;
                var ladderJson = System.Text.Json.JsonSerializer.Serialize(ZoomLadder);
                // Sends the current scale, the ladder as a JSON array and the default level. The
                // optional call makes this a no-op when the page defines no seltavanZoom object.
                await coreWebView2.ExecuteScriptAsync(
                    "window.seltavanZoom?.activate(" + rasterizationScale.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + ladderJson + ", " + DefaultZoomPercent.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")");

                // This check comes before clearing the pending level, so the handler of a newer
                // document still finds it.
                if (generation != Volatile.Read(in _documentGeneration))
                    return;

                // A pending restored level is applied only after the reporter
                // has confirmed the default level of the freshly loaded document.
                var pendingZoomPercent = _pendingInitialZoomPercent;
                _pendingInitialZoomPercent = null;
                // Short-circuits when nothing is pending. Otherwise it waits up to about 1.5
                // seconds for the reporter to confirm the default level. If that confirmation
                // never comes, the restored level is dropped, since it was already cleared.
                var overrideActive = pendingZoomPercent is not null
                    && await WaitForZoomPercentAsync(DefaultZoomPercent);

                if (overrideActive && generation == Volatile.Read(in _documentGeneration))
                {
                    // Goes through the same lock and confirmation path as any caller. A false
                    // result is only logged.
                    var appliedPendingLevel = await SetZoomPercentAsync(pendingZoomPercent!.Value);
                    if (!appliedPendingLevel)
                        Log4NetLogger.Debug(typeof(MainPageWindows), $"Restoring recovery zoom {pendingZoomPercent.Value}% was not confirmed");
                }
            }
        }
        catch (Exception exception)
        {
            Log4NetLogger.Debug(typeof(MainPageWindows), "Activating WebView zoom failed", exception);
        }
    }

    /// <summary>
    /// The static drop state is reset first, so a failing drop leaves an empty list and
    /// DroppedItemSource.None. The deferral keeps the drag operation open across the awaits and is
    /// completed in finally. Handled stays false, so the event continues to other handlers.
    /// </summary>
    private async void WebView_Drop(object? sender, Microsoft.UI.Xaml.DragEventArgs e)
    {
        ConfigurationHelper.DroppedSource = DroppedItemSource.None;
        ConfigurationHelper.DroppedFilesAndFolders = new List<SeltavanIoItem>();

        DragOperationDeferral? deferral = null;
        try
        {
            deferral = e.GetDeferral();

            var data = e.DataView;

            // Checked before the storage items are read, so the format flags are available even
            // when reading the items fails.
            var hasRenPrivateMessages = data.Contains("RenPrivateMessages");
            var hasFileGroupDescriptorW = data.Contains("FileGroupDescriptorW");

            // If this call throws, the catch leaves the reset state in place.
            var items = (await data.GetStorageItemsAsync()).OfType<IStorageItem>().ToList();

            var dropFolderList = new List<string>();
            foreach (var item in items)
            {
                var path = item.Path;
                dropFolderList.Add(path);
            }

            List<SeltavanIoItem> result = new List<SeltavanIoItem>();
            FindFiles(dropFolderList, ref result);
            ConfigurationHelper.DroppedFilesAndFolders.AddRange(result);

            // Classify the dropped source: Outlook messages first, then other
            // file-group descriptors, then plain storage items.
            if (hasRenPrivateMessages)
                ConfigurationHelper.DroppedSource = DroppedItemSource.OutlookMail;
            else if (hasFileGroupDescriptorW)
                ConfigurationHelper.DroppedSource = DroppedItemSource.FsMailClient;
            else if (result.Count > 0)
                ConfigurationHelper.DroppedSource = DroppedItemSource.StorageItems;
            else
                ConfigurationHelper.DroppedSource = DroppedItemSource.None;

            e.Handled = false;
        }
        catch
        {
        }
        finally
        {
            deferral?.Complete();
        }
    }

    /// <summary>
    /// Directories become SeltavanFolder entries, which are then filled recursively; files become
    /// SeltavanFile entries. A path that is neither, such as an empty one, is skipped.
    /// </summary>
    private void FindFiles(List<string> paths, ref List<SeltavanIoItem> items)
    {
        foreach (string path in paths)
        {
            if (Directory.Exists(path))
            {
                DirectoryInfo currentFolder = new DirectoryInfo(path);
                SeltavanFolder folder = new SeltavanFolder();
                folder.FolderPath = currentFolder.FullName;
                folder.FolderName = currentFolder.Name;
                items.Add(folder);
                FindFiles(folder);
            }
            else if (File.Exists(path))
            {
                FileInfo currentFile = new FileInfo(path);
                SeltavanFile file = new SeltavanFile();
                file.FilePath = currentFile.FullName;
                file.FileName = currentFile.Name;
                items.Add(file);
            }
        }
    }

    /// <summary>
    /// Walks files before subfolders at each level. Files and SubFolders are created lazily, so an
    /// empty folder keeps both null. For example, folder A holding a.txt and subfolder B yields
    /// A.Files = [a.txt] and A.SubFolders = [B], and then B is walked. I/O exceptions propagate to
    /// the catch in WebView_Drop.
    /// </summary>
    private void FindFiles(SeltavanFolder folder)
    {
        if(string.IsNullOrEmpty(folder.FolderPath))
        {
            return;
        }
        DirectoryInfo currentFolder = new DirectoryInfo(folder.FolderPath);
        foreach (FileInfo fi in currentFolder.GetFiles())
        {
            SeltavanFile file = new SeltavanFile();
            file.FilePath = fi.FullName;
            file.FileName = fi.Name;
            folder.Files ??= new List<SeltavanFile>();
            folder.Files.Add(file);
        }
        foreach (DirectoryInfo di in currentFolder.GetDirectories())
        {
            SeltavanFolder subFolder = new SeltavanFolder();
            subFolder.FolderPath = di.FullName;
            subFolder.FolderName = di.Name;
            folder.SubFolders ??= new List<SeltavanFolder>();
            folder.SubFolders.Add(subFolder);
            FindFiles(subFolder);
        }
    }
    private async Task ConfigurationHelperOnStoreConfigurationRequest(object? sender, string e)
    {
        var stateManagement = sender as IAccountManagement;
        if (!e.StartsWith("https://") && !e.StartsWith("http://"))
        {
            e = "https://" + e;
        }
        // Write the API configuration into appsettings.json
        try
        {
            // An address that is not a valid URI skips writing the configuration and the restart
            // handling below.
            var endpointUrl = new Uri(e);
            await WriteConfiguration(stateManagement, endpointUrl);
        }
        catch
        {
            await DisplayAlertAsync("Konfiguration", "Die Konfiguration konnte nicht gespeichert werden.", "Ok");
            return;
        }

        // Without a restart, only RequireDbSelection is cleared. With a restart and a blank
        // CommandBasePath, the user is asked to restart manually. Otherwise the executable is
        // relaunched from the current process directory. In both restart cases the app then quits.
        if (!ConfigurationHelper.RestartAfterConfig)
        {
            ConfigurationHelper.RequireDbSelection = false;
        }
        else
        {
            if (string.IsNullOrWhiteSpace(ConfigurationHelper.CommandBasePath))
            {
                await DisplayAlertAsync("Konfiguration",
                    "Die Konfiguration wurde gespeichert. Bitte starten Sie die App neu.", "Ok");
            }
            else
            {
                // The executable name is fixed. If it is not found next to the running module, no
                // new process starts, but the app still quits.
                var processPath = Process.GetCurrentProcess().MainModule?.FileName;
                var localExe = processPath ?? string.Empty;
                var directory = Path.GetDirectoryName(localExe) ?? string.Empty;
                var exePath = Path.Combine(directory, "PririDex.ClientMaui.exe");
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    if (File.Exists(exePath))
                    {
                        // The restart reuses the effective command line. A start argument that
                        // DeepLinkUriParser accepts is quoted and appended, so the relaunched app
                        // opens the same object.
                        var customArguments = RestartArgumentHelper.BuildArguments(UiTestLaunchSettings.GetEffectiveCommandLineArgs());
                        var onCreateData = ConfigurationHelper.AppOnCreateData;
                        if (DeepLinkUriParser.TryExtractClassAndObjectId(onCreateData, out _, out _))
                            customArguments = customArguments + " " + WindowsCommandLine.Quote(onCreateData);
                        var startInfo = new ProcessStartInfo
                        {
                            FileName = exePath,
                            Arguments = customArguments,
                            UseShellExecute = true
                        };
                        Process.Start(startInfo);
                    }
                }
            }
            MauiApp.Current?.Quit();
        }
    } 
    private async Task WriteConfiguration(IAccountManagement? stateManagement, Uri endpoint)
    {
        Manifest? manifest = null;

        var host = endpoint.Authority;
        var baseApiUrl = endpoint.Scheme+"://";

        if (stateManagement != null)
        {
            await stateManagement.UpdateHttpClient(new Uri($"{baseApiUrl}{host}/"));

            var httpClient = stateManagement.GetHttpClient();

            // The manifest is read from the server root
            var imageUrl = "/manifest.json";
            var manifestLoadFailed = false;
            string manifestString;
            try
            {
                if (httpClient.BaseAddress == null)
                    throw new Exception("Invalid base address");
                // A relative path with a leading slash resolves against the server root, whatever
                // path the base address has.
                manifestString = await GetManifestAsync(httpClient, new Uri(httpClient.BaseAddress, imageUrl).AbsoluteUri);
                manifest = ManifestReader.ReadSettings(manifestString);
            }
            catch
            {
                manifestLoadFailed = true;
            }

            // A failed manifest leaves manifest null unless this retry succeeds; every setting
            // below then takes its default.
            if (manifestLoadFailed && ConfigurationHelper.RequireDbSelection == true)
            {
                try
                {
                    await stateManagement.UpdateHttpClient(new Uri($"{baseApiUrl}{host}/"));
                }
                catch (Exception exception)
                {
                    Log4NetLogger.Debug(typeof(MainPageWindows), "WriteConfiguration failed", exception);
                }

                var httpClient2 = stateManagement.GetHttpClient();
                try
                {
                    if (httpClient2.BaseAddress == null)
                        throw new Exception("Invalid base address");
                    manifestString =
                        await GetManifestAsync(httpClient2,
                            new Uri(httpClient2.BaseAddress, imageUrl).AbsoluteUri);
                    manifest = ManifestReader.ReadSettings(manifestString);
                }
                catch 
                {
                }
            }
        }
        // Default API address used when the manifest has no ApiUrl.
        string apiUrl = $"{baseApiUrl}{host}/WebApi/";
        string appsetting = "";
        appsetting += "{" + Environment.NewLine;
        appsetting += "\"SeltavanConfiguration\": {"+ Environment.NewLine;
        // Only the first SeltavanSettings entry is read, for this and every later manifest setting.
        if (manifest?.SeltavanSettings?[0].ApiUrl != null && !string.IsNullOrEmpty(manifest?.SeltavanSettings?[0].ApiUrl))
        {
            appsetting += "    \"ApiAdress\": \"" + manifest?.SeltavanSettings?[0].ApiUrl + "\"," +
                          Environment.NewLine;

            // Reinitialize HTTP client to use manifest's ApiUrl
            if (ConfigurationHelper.RequireDbSelection == true && stateManagement != null)
            {
                try
                {
                    await stateManagement.UpdateHttpClient(new Uri(manifest?.SeltavanSettings?[0].ApiUrl ?? ""));
                    ConfigurationHelper.ApiAddress = manifest?.SeltavanSettings?[0].ApiUrl ?? "";
                }
                catch
                {
                    // Keep the existing client
                }
            }
        }
        else
        {
            appsetting += "    \"ApiAdress\": \"" + apiUrl + "\"," + Environment.NewLine;

            // Reinitialize HTTP client to use default API URL
            if (ConfigurationHelper.RequireDbSelection == true && stateManagement != null)
            {
                try
                {
                    await stateManagement.UpdateHttpClient(new Uri(apiUrl));
                    ConfigurationHelper.ApiAddress = apiUrl;
                }
                catch
                {
                    // Failed to reinitialize, continue with existing client
                }
            }
        }
        if (!string.IsNullOrEmpty(ConfigurationHelper.BasePath))
        {
            appsetting += "    \"BaseAdress\": \"" + ConfigurationHelper.BasePath + "\"," + Environment.NewLine;
        }
        else{
            if (manifest?.SeltavanSettings?[0].ApiUrl != null && !string.IsNullOrEmpty(manifest?.SeltavanSettings?[0].ApiUrl))
            {
                appsetting += "    \"BaseAdress\": \"" + manifest?.SeltavanSettings?[0].ApiUrl + "\"," + Environment.NewLine;

            }
            else
            {
                appsetting += "    \"BaseAdress\": \"" + baseApiUrl + host + "/WebApi/\"," + Environment.NewLine;
            }
        }
        // Without a manifest hub, the hub path under /WebApi/ on the same host is used.
        if (manifest?.SeltavanSettings?[0].SignalRHub != null && !string.IsNullOrEmpty(manifest?.SeltavanSettings?[0].SignalRHub))
        {
            appsetting += "    \"SignalRHub\": \"" + manifest?.SeltavanSettings?[0].SignalRHub + "\"," + Environment.NewLine;
        }
        else
        {
            appsetting += "    \"SignalRHub\": \"" + baseApiUrl + host +"/WebApi/samtechub" + "\"," + Environment.NewLine;
        }
        appsetting += "    \"Subfolder\": \"\"," + Environment.NewLine;
        // Booleans are written as the strings "1" and "0". QRCodeLogin uses the raw manifest text
        // when present, otherwise "1".
        if(manifest?.SeltavanSettings?[0].UseLogging == true)
        {
            appsetting += "    \"UseLogging\": \"1\"," + Environment.NewLine;
        }
        else
        {
            appsetting += "    \"UseLogging\": \"0\"," + Environment.NewLine;
        }
        if(manifest?.SeltavanSettings?[0].QrCodeLoginRaw != null && !string.IsNullOrEmpty(manifest?.SeltavanSettings?[0].QrCodeLoginRaw))
        {
            appsetting += "    \"QRCodeLogin\": \"" + manifest?.SeltavanSettings?[0].QrCodeLoginRaw + "\"," + Environment.NewLine;
        }
        else
        {
            appsetting += "    \"QRCodeLogin\": \"1\"," + Environment.NewLine;
        }
        if(manifest?.SeltavanSettings?[0].MobileOnly == true)
        {
            appsetting += "    \"MobileOnly\": \"1\"," + Environment.NewLine;
        }
        else
        {
            appsetting += "    \"MobileOnly\": \"0\"," + Environment.NewLine;
        }
        // The two colour entries, MainTabForeColor and Name appear only when the manifest provides
        // them.
        if(!string.IsNullOrWhiteSpace(manifest?.BackgroundColor))
        {
            appsetting += "    \"BackgroundColor\": \"" + manifest?.BackgroundColor + "\"," + Environment.NewLine;
        }
        if(!string.IsNullOrWhiteSpace(manifest?.ThemeColor))
        {
            appsetting += "    \"ThemeColor\": \"" + manifest?.ThemeColor + "\"," + Environment.NewLine;
        }
        if(manifest?.SeltavanSettings?[0].MainTabForeColor != null && !string.IsNullOrEmpty(manifest?.SeltavanSettings?[0].MainTabForeColor))
        {
            appsetting += "    \"MainTabForeColor\": \"" + manifest?.SeltavanSettings?[0].MainTabForeColor + "\"," + Environment.NewLine;
        }
        if(manifest?.Name != null && !string.IsNullOrEmpty(manifest?.Name))
        {
            appsetting += "    \"Name\": \"" + manifest?.Name + "\"," + Environment.NewLine;
        }
        // The last entry has no trailing comma, so every earlier entry can end with one and the
        // object remains valid JSON.
        appsetting += "    \"Dummy\": \"0\"" + Environment.NewLine;
        appsetting += "  }" + Environment.NewLine;
        appsetting += "}" + Environment.NewLine;

        // Write into appsettings.json
        if (OsTypeHelper.OsType == OsType.WindowsNative)
        {
            // Determine the settings file path; fall back to the roaming application data folder
            var filePath = ConfigurationHelper.SettingsFilePath;
            if (string.IsNullOrEmpty(filePath))
            {
                filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PririDex","appsettings.json");
            }
            var directory = Path.GetDirectoryName(filePath) ?? string.Empty;

            // Ensure directory exists if possible
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                try { Directory.CreateDirectory(directory); } catch { }
            }

            if (Directory.Exists(directory))
            {
                if (File.Exists(filePath) == false)
                {
                    var data = Encoding.UTF8.GetBytes(appsetting);
                    await using var sourceStream =
                        new FileStream(filePath,
                            FileMode.Create);
                    await sourceStream.WriteAsync(data, 0, data.Length);
                }
            }
        }
        else if (OsTypeHelper.OsType == OsType.Android || OsTypeHelper.OsType == OsType.IOS)
        {
            await File.WriteAllTextAsync(Path.Combine(FileSystem.AppDataDirectory, "appsettings.json"), appsetting, Encoding.UTF8);
        }
    }
    
    /// <summary>
    /// Throws for a null client. A non-success status throws from EnsureSuccessStatusCode, which
    /// WriteConfiguration treats as a failed manifest load.
    /// </summary>
    private static async Task<string> GetManifestAsync(HttpClient httpClient, string imageUrl)
    {
        if (httpClient == null)
            throw new ArgumentNullException(nameof(httpClient));

        string url = imageUrl;

        // ResponseHeadersRead returns as soon as the headers arrive; the body is
        // then read as bytes and decoded as UTF-8.
        using var response = await httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        var data = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
        return Encoding.UTF8.GetString(data);
    }

}
