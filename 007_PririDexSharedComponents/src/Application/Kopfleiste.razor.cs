/*
 * Renders a title strip for a native window as a Blazor component and keeps it in step with an
 * optional IWindowChromeHost and the kopfleiste.js module. On init it resolves the host and
 * subscribes to host and ConfigurationHelper events. After the first render it imports the module,
 * registers the strip with "watch", then pushes caption insets and strip colors to the host. Host,
 * configuration and JS callbacks all marshal their work onto the renderer through InvokeAsync.
 * Zoom requests go from the combo or reset button through ApplyZoomAsync to the host, whose
 * ZoomChanged event confirms them; the _disposed flag, set by both dispose paths, stops late
 * callbacks.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects.Menu;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Menu;
using PririDex.SharedComponents.Services;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;
using Exception = System.Exception;

namespace PririDex.SharedComponents.Application;

/// <summary>
/// SeltaVan titlebar ("Kopfleiste"): strip at the top of a native window. The center menu bar sits next to the tab set
/// ("Registerleiste", <see cref="TabsSlot"/>), followed by the app name; the number of level-0 menu buttons it shows is
/// measured by the JS module. Right: zoom controls (while a non-default zoom is active), AI chat and feedback buttons,
/// then <see cref="RightSlot"/>.
/// </summary>
public class Kopfleiste : SeltavanComponentBase
{
    #region Fields

    /// <summary>Root strip element. Referenced by the JS module.</summary>
    private ElementReference _strip;

    /// <summary>
    /// Resolved with GetService, so it may be null; without a host the JS module is never imported,
    /// the zoom controls never show, and no insets or colors are reported.
    /// </summary>
    private IWindowChromeHost? _host;

    /// <summary>JS proxy and .NET reference handed to kopfleiste.js for the window-chrome API.</summary>
    private IJSObjectReference? _module;

    /// <summary>
    /// Handed to "watch" so the JS module can call the JSInvokable methods below; released in
    /// DisposeAsyncCore after "unwatch".
    /// </summary>
    private DotNetObjectReference<Kopfleiste>? _self;

    /// <summary>Strip colors last reported to the host; skips redundant calls for unchanged colors.</summary>
    private string? _lastReportedColors;

    /// <summary>Theme key the strip colors were last reported for; skips identical theme republishes.</summary>
    private string? _lastThemeKey;

    /// <summary>
    /// Set first thing in UnsubscribeEvents and checked again after each await, so work finishing
    /// after disposal neither touches the host nor re-renders.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// CSS custom properties for the left and right caption insets, built in RefreshInsetsAsync;
    /// empty until the first measurement, so the strip starts without insets.
    /// </summary>
    private string _insetStyle = string.Empty;

    /// <summary>Top-level menu buttons currently rendered by the center menu bar (see <see cref="CenterMenuBar.MaxVisibleItems"/>).</summary>
    private int _centerVisible = 7;

    /// <summary>
    /// Cap passed to CenterMenuFit.Next; it equals the start value of _centerVisible, so the first
    /// render shows the full count until JS has measured.
    /// </summary>
    private const int CenterMenuMaxButtons = 7;

    #endregion

    #region Render

    /// <summary>
    /// Sequence numbers are fixed literals that the renderer's diff matches frames by; a new frame
    /// needs an unused number. The zoom group and the AI and feedback buttons are conditional, so
    /// they appear or vanish only when something triggers a re-render.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "smtitle-menu sm-kopfleiste");
        __builder.AddAttribute(2, "style", _insetStyle);
        // The strip reference is only valid after the first render, which is why all JS work
        // starts in OnAfterRenderSafeAsync.
        __builder.AddElementReferenceCapture(3, (__value) => { _strip = __value; });
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "sm-kopfleiste-menu");
        __builder.OpenComponent<CenterMenuBar>(6);
        __builder.AddComponentParameter(7, "Menu", StateProvider.CenterMenu);
        // Changed only by OnCenterMenuMeasured, when a JS measurement yields a different count.
        __builder.AddComponentParameter(8, "MaxVisibleItems", _centerVisible);
        __builder.AddComponentParameter(9, "ToggleDrawer", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMenuAsync));
        // Menu commands are not handled here but passed straight to ConfigurationHelper.
        __builder.AddComponentParameter(10, "CommandClicked", EventCallback.Factory.Create<MenuObject>(this, ConfigurationHelper.InvokeMenuItemClicked));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(11, "\r\n    ");
        __builder.OpenElement(12, "div");
        __builder.AddAttribute(13, "class", "sm-kopfleiste-tabs");
        __builder.AddContent(14, TabsSlot);
        __builder.CloseElement();
        __builder.AddMarkupContent(15, "\r\n    <div class=\"sm-kopfleiste-spacer\"></div>\r\n    ");
        __builder.OpenComponent<KopfleisteAppName>(16);
        __builder.CloseComponent();
        __builder.AddMarkupContent(17, "\r\n    ");
        __builder.OpenElement(18, "div");
        __builder.AddAttribute(19, "class", "sm-kopfleiste-right");
        // ZoomActive compares the rounded current zoom with the default: with a default of 100,
        // 110.4 rounds to 110 and shows the controls, while 100.4 rounds to 100 and hides them.
        if (ZoomActive)
        {
            __builder.OpenElement(20, "div");
            __builder.AddAttribute(21, "class", "sm-kopfleiste-zoom");
            __builder.AddAttribute(22, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnZoomKeyDown));
            // Until this group has rendered, _zoomGroup.Id is null, which the focus and blur
            // helpers check before calling JS.
            __builder.AddElementReferenceCapture(23, (__value) => { _zoomGroup = __value; });
            __builder.OpenComponent<TelerikComboBox<string, string>>(24);
            __builder.AddComponentParameter(25, "Class", "sm-kopfleiste-zoombox");
            __builder.AddComponentParameter(26, "Data", _zoomPresets);
            __builder.AddComponentParameter(27, "Value", _zoomText);
            // With AllowCustom the committed value can be any typed text, so it is parsed in
            // OnZoomValueChangedAsync rather than trusted as a preset.
            __builder.AddComponentParameter(28, "ValueChanged", EventCallback.Factory.Create<string?>(this, OnZoomValueChangedAsync));
            __builder.AddComponentParameter(29, "AllowCustom", true);
            __builder.AddComponentParameter(30, "AriaLabel", "Zoom");
            __builder.AddComponentParameter(31, "Width", "96px");
            // Raising _zoomComboKey makes the renderer drop this combo and build a new one, which
            // discards typed text and closes an open popup even when the Value is unchanged.
            __builder.SetKey(_zoomComboKey);
            __builder.CloseComponent();
            __builder.AddMarkupContent(32, "\r\n                ");
            __builder.OpenComponent<TelerikButton>(33);
            __builder.AddComponentParameter(34, "Class", "sm-kopfleiste-zoomreset");
            __builder.AddComponentParameter(35, "Icon", SvgIcon.ArrowRotateCcw);
            __builder.AddComponentParameter(36, "FillMode", "flat");
            __builder.AddComponentParameter(37, "Title", "Zoom zurücksetzen");
            __builder.AddComponentParameter(38, "AriaLabel", "Zoom zurücksetzen");
            __builder.AddComponentParameter(39, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnZoomResetClickedAsync));
            __builder.CloseComponent();
            __builder.CloseElement();
        }
        // Shown from the current ConfigurationHelper flag; AllowAiWindow events re-render through
        // OnWindowAllowanceChanged so this check is read again.
        if (ConfigurationHelper.IsAiWindowAllowed)
        {
            __builder.OpenComponent<TelerikButton>(40);
            __builder.AddComponentParameter(41, "Class", "sm-kopfleiste-aichat");
            __builder.AddComponentParameter(42, "FillMode", "flat");
            __builder.AddComponentParameter(43, "Title", "KI Chat öffnen");
            __builder.AddComponentParameter(44, "AriaLabel", "KI Chat öffnen");
            __builder.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAiChatClickedAsync));
            __builder.AddComponentParameter(46, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.AddMarkupContent(47, "<svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"currentColor\" aria-hidden=\"true\" focusable=\"false\"><path d=\"M10.5 5 L12.41 11.59 L19 13.5 L12.41 15.41 L10.5 22 L8.59 15.41 L2 13.5 L8.59 11.59 Z\"></path>\r\n                    <path d=\"M20 1.3 L20.71 3.79 L23.2 4.5 L20.71 5.21 L20 7.7 L19.29 5.21 L16.8 4.5 L19.29 3.79 Z\"></path></svg>");
            }
            ));
            __builder.CloseComponent();
        }
        // Same pattern as the AI button, driven by AllowFeedbackWindow.
        if (ConfigurationHelper.IsFeedbackWindowAllowed)
        {
            __builder.OpenComponent<TelerikButton>(48);
            __builder.AddComponentParameter(49, "Class", "sm-kopfleiste-feedback");
            __builder.AddComponentParameter(50, "FillMode", "flat");
            __builder.AddComponentParameter(51, "Title", "Feedback senden");
            __builder.AddComponentParameter(52, "AriaLabel", "Feedback senden");
            __builder.AddComponentParameter(53, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnFeedbackClickedAsync));
            __builder.AddComponentParameter(54, "ChildContent", (RenderFragment)((__builder2) =>
            {
                __builder2.AddMarkupContent(55, "<svg width=\"20\" height=\"20\" viewBox=\"0 0 24 24\" fill=\"currentColor\" aria-hidden=\"true\" focusable=\"false\"><path d=\"M5 3h14a3 3 0 0 1 3 3v9a3 3 0 0 1-3 3h-7.17l-4.95 3.54A1.2 1.2 0 0 1 5 20.56V18a3 3 0 0 1-3-3V6a3 3 0 0 1 3-3Zm0 2a1 1 0 0 0-1 1v9a1 1 0 0 0 1 1h2v2.23L11.17 16H19a1 1 0 0 0 1-1V6a1 1 0 0 0-1-1H5Z\"></path>\r\n                    <circle cx=\"8\" cy=\"10.5\" r=\"1.25\"></circle>\r\n                    <circle cx=\"12\" cy=\"10.5\" r=\"1.25\"></circle>\r\n                    <circle cx=\"16\" cy=\"10.5\" r=\"1.25\"></circle></svg>");
            }
            ));
            __builder.CloseComponent();
        }
        // RightSlot always comes last in the right cluster, after whichever of the built-in
        // controls are shown.
        __builder.AddContent(56, RightSlot);
        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>Registerleiste (tab set). Fills the middle strip segment.</summary>
    [Parameter] public RenderFragment? TabsSlot { get; set; }

    /// <summary>Right cluster content, rendered after the zoom, AI chat and feedback controls.</summary>
    [Parameter] public RenderFragment? RightSlot { get; set; }

    /// <summary>
    /// Used only to look up IWindowChromeHost, because a missing registration yields null here
    /// instead of failing injection.
    /// </summary>
    [Inject] private IServiceProvider Services { get; set; } = null!;
    [Inject] private IAccountManagement StateProvider { get; set; } = null!;
    [Inject] private IImageCacheService ImageCacheService { get; set; } = null!;
    [Inject] private IHelperService HelperService { get; set; } = null!;
    [Inject] private ICameraService CameraService { get; set; } = null!;
    [Inject] private SplashScreenHandler Splash { get; set; } = null!;
    [Inject] private MemoryLogger Logger { get; set; } = null!;
    [Inject] private ThemeFactory ThemesFactory { get; set; } = null!;
    [Inject] private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = null!;
    [Inject] private OptionsWindowHandler OptionsWindowHandling { get; set; } = null!;
    [Inject] private ClipboardService ClipboardService { get; set; } = null!;
    [Inject] private BasicObjectManager Bom { get; set; } = null!;
    [Inject] private ISeltavanClientClient SeltavanClient { get; set; } = null!;
    [Inject] private IJSRuntime Js { get; set; } = null!;

    #endregion

    #region Lifecycle

    protected override Task OnInitializedSafeAsync()
    {
        // A null result leaves the zoom state at its empty defaults.
        _host = Services.GetService(typeof(IWindowChromeHost)) as IWindowChromeHost;
        if (_host is not null)
        {
            _host.ChromeChanged += OnChromeChanged;
            _host.ZoomChanged += OnZoomChanged;
            // Presets are built once from the default zoom; the combo text starts from the host's
            // current zoom.
            _zoomPresets = BrowserZoom.BuildPresetCaptions(_host.DefaultZoomPercent);
            _zoomText = BrowserZoom.FormatPercent(_host.CurrentZoomPercent);
        }
        // Each += here has a matching -= in UnsubscribeEvents, which both dispose paths call.
        ConfigurationHelper.AllowAiWindow += OnWindowAllowanceChanged;
        ConfigurationHelper.AllowFeedbackWindow += OnWindowAllowanceChanged;
        ConfigurationHelper.MenuLoaded += OnMenuLoaded;
        ConfigurationHelper.ThemeChanged += OnThemeChanged;
        return Task.CompletedTask;
    }

    protected override async Task OnAfterRenderSafeAsync(bool firstRender)
    {
        // A focus move requested by the zoom handling runs after the render in which the zoom
        // controls unmounted; this check runs on every render, not just the first.
        if (_focusTabsAfterRender && _module is not null && !_disposed)
        {
            _focusTabsAfterRender = false;
            await FocusTabsAsync();
        }

        // JS setup happens once, on the first render, and only when a host exists.
        if (!firstRender || _host is null)
        {
            return;
        }
        try
        {
            IJSObjectReference module = await Js.InvokeAsync<IJSObjectReference>("import", "./_content/PririDex.SharedComponents/kopfleiste.js");
            // Disposal can happen while the import is pending; the module is then released at once
            // and nothing is stored or registered.
            if (_disposed)
            {
                await JsInteropDisposer.DisposeReferenceAsync(module);
                return;
            }
            _module = module;
            _self = DotNetObjectReference.Create(this);
            // The same Id is passed to "unwatch" on disposal, so the module can match the two
            // calls.
            await _module.InvokeVoidAsync("watch", Id, _self, _strip);
        }
        catch (Exception ex) when (ex is JSException or OperationCanceledException or JSDisconnectedException)
        {
            // If JS is unavailable or the circuit is gone, insets, NotifyStripRendered and the
            // color report are all skipped for this strip.
            return;
        }
        // Order after the import: insets first, then the host is told the strip has rendered, then
        // colors are read and reported.
        await RefreshInsetsAsync();
        if (!_disposed)
        {
            // Rechecked because the inset call awaited JS and disposal may have happened
            // meanwhile.
            _host.NotifyStripRendered();
        }
        await ReportStripColorsAsync();
    }

    #endregion

    #region Handler

    private Task ToggleMenuAsync(MouseEventArgs args)
    {
        // Opening and closing the drawer is left to whoever handles the ConfigurationHelper
        // request; an empty string is passed as its argument.
        return ConfigurationHelper.InvokeToggleMenuRequest(this, string.Empty);
    }

    #endregion

    #region Helper

    private async Task RefreshInsetsAsync()
    {
        if (_disposed || _module is null || _host is null)
        {
            return;
        }
        try
        {
            // The module turns the host's caption insets into two CSS pixel values [left, right];
            // a result of [140, 0] gives
            // "--sm-kopfleiste-inset-left:140px;--sm-kopfleiste-inset-right:0px".
            int[] insets = await _module.InvokeAsync<int[]>("toCssInsets", _host.CaptionInsetLeftPx, _host.CaptionInsetRightPx);
            string style = $"--sm-kopfleiste-inset-left:{insets[0]}px;--sm-kopfleiste-inset-right:{insets[1]}px";
            // Re-renders only when the style text differs, so repeated refreshes with the same
            // insets cost no render.
            if (style != _insetStyle)
            {
                _insetStyle = style;
                StateHasChanged();
            }
        }
        catch (Exception ex) when (ex is JSException or OperationCanceledException or JSDisconnectedException)
        {
        }
    }

    /// <summary>
    /// Reads the strip's computed colors in JS and forwards them to the host only when they differ
    /// from the last report.
    /// </summary>
    private async Task ReportStripColorsAsync()
    {
        if (_disposed || _module is null || _host is null)
        {
            return;
        }
        try
        {
            string[] colors = await _module.InvokeAsync<string[]>("readStripColors", _strip);
            // The two colors are joined into one compare key, e.g. "#fff" and "#000" become
            // "#fff#000".
            string key = $"{colors[0]}{colors[1]}";
            // Rechecked after the await, since disposal may have happened during the JS call.
            if (!_disposed && key != _lastReportedColors)
            {
                _lastReportedColors = key;
                _host.ReportStripColors(colors[0], colors[1]);
            }
        }
        catch (Exception ex) when (ex is JSException or OperationCanceledException or JSDisconnectedException)
        {
        }
    }

    private void OnChromeChanged()
    {
        // Host events may arrive off the renderer's context, so the refresh is queued with
        // InvokeAsync and its task discarded.
        _ = InvokeAsync(RefreshInsetsAsync);
    }

    private void OnZoomChanged(object? sender, double percent)
    {
        _ = InvokeAsync(() => ApplyConfirmedZoomAsync(percent)); // async void handler would let exceptions crash the control thread
    }

    /// <summary>
    /// Runs when the host confirms a zoom level, whether or not this strip requested it; it syncs
    /// the combo text, decides whether focus must move, re-renders and re-reads the insets.
    /// </summary>
    private async Task ApplyConfirmedZoomAsync(double percent)
    {
        if (_disposed || _host is null)
        {
            return;
        }
        _zoomText = BrowserZoom.FormatPercent(percent);
        // Rounded before comparing: with a default of 100, a confirmed 99.6 counts as back at
        // base.
        bool returnToBase = (int)Math.Round(percent) == _host.DefaultZoomPercent;
        // If ApplyZoomAsync already found focus in the controls, the JS focus query is skipped
        // because of short-circuiting.
        if (returnToBase && (_zoomHadFocus || await ZoomControlsHaveFocusAsync()))
        {
            // Focus was in the zoom controls, which unmount at base zoom — move it to the tab strip.
            _focusTabsAfterRender = true;
        }
        StateHasChanged();
        await RefreshInsetsAsync();
    }

    /// <summary>True while a zoom level other than the configured base is active.</summary>
    private bool ZoomActive => _host is not null && (int)Math.Round(_host.CurrentZoomPercent) != _host.DefaultZoomPercent;

    /// <summary>
    /// Returns false when the module is not loaded, the zoom group has not rendered, or the JS call
    /// fails.
    /// </summary>
    private async Task<bool> ZoomControlsHaveFocusAsync()
    {
        if (_module is null || _zoomGroup.Id is null)
        {
            return false;
        }
        try
        {
            return await _module.InvokeAsync<bool>("containsFocus", _zoomGroup);
        }
        catch (Exception ex) when (ex is JSException or OperationCanceledException or JSDisconnectedException)
        {
            return false;
        }
    }

    private async Task FocusTabsAsync()
    {
        try
        {
            // The null-forgiving operator relies on the caller having checked _module before
            // calling.
            await _module!.InvokeVoidAsync("focusTabs", _strip);
        }
        catch (Exception ex) when (ex is JSException or OperationCanceledException or JSDisconnectedException)
        {
        }
    }

    #endregion

    #region UI events

    /// <summary>Committed combo value (preset selection or typed custom value) — resolves to a percentage.</summary>
    private Task OnZoomValueChangedAsync(string? text)
    {
        // Text that does not parse is not applied; the combo falls back to the current zoom
        // instead.
        if (BrowserZoom.TryParsePercent(text, out double percent))
        {
            return ApplyZoomAsync(percent);
        }
        RevertZoomText();
        return Task.CompletedTask;
    }

    private Task OnZoomResetClickedAsync()
    {
        // Reset asks the host for its own default zoom, which also unmounts the controls once
        // confirmed.
        return _host is null ? Task.CompletedTask : ApplyZoomAsync(_host.DefaultZoomPercent);
    }

    /// <summary>Escape restores the combo text to the current zoom level (no apply).</summary>
    private void OnZoomKeyDown(KeyboardEventArgs args)
    {
        // Only Escape is handled; other keys go to the combo as usual.
        if (args.Key == "Escape")
        {
            RevertZoomText();
        }
    }

    private void RevertZoomText()
    {
        if (_host is null)
        {
            return;
        }
        _zoomText = BrowserZoom.FormatPercent(_host.CurrentZoomPercent);
        // The key is raised even though _zoomText may be unchanged, because an equal Value would
        // leave the combo's typed text in place.
        _zoomComboKey++;
        StateHasChanged();
    }

    private async Task ApplyZoomAsync(double percent)
    {
        // A request arriving while another is being applied is dropped, not queued.
        if (_host is null || _zoomApplying)
        {
            return;
        }
        _zoomApplying = true;
        bool applied = false;
        try
        {
            // Focus is moved out of the combo before the zoom changes, and whether it was inside
            // is kept for the focus move below.
            _zoomHadFocus = await BlurZoomControlsAsync();
            applied = await _host.SetZoomPercentAsync(percent);
        }
        finally
        {
            // The guard is cleared even if the host throws; the exception then propagates to the
            // caller.
            _zoomApplying = false;
        }
        if (_disposed)
        {
            return;
        }
        // Taken from the host's current zoom rather than the requested percent, so a request the
        // host did not apply shows the level actually in effect.
        _zoomText = BrowserZoom.FormatPercent(_host.CurrentZoomPercent);
        _zoomComboKey++; // recreate the combo so an open dropdown/popup closes with the zoom change
        if (applied && _zoomHadFocus && !ZoomActive)
        {
            // Focus was in the zoom controls — once they unmount (back at base zoom) move it to the tab strip.
            _focusTabsAfterRender = true;
        }
        // Cleared after each request so a later zoom confirmation does not act on stale focus
        // state.
        _zoomHadFocus = false;
        StateHasChanged();
    }

    /// <summary>
    /// Returns whether JS found and removed focus inside the zoom group; false when the module or
    /// group is missing or the call fails.
    /// </summary>
    private async Task<bool> BlurZoomControlsAsync()
    {
        if (_module is null || _zoomGroup.Id is null)
        {
            return false;
        }
        try
        {
            return await _module.InvokeAsync<bool>("blurWithin", _zoomGroup);
        }
        catch (Exception ex) when (ex is JSException or OperationCanceledException or JSDisconnectedException)
        {
            return false;
        }
    }

    private Task OnWindowAllowanceChanged(object? sender, string e)
    {
        // The allowance flags are read in BuildRenderTree, so a re-render is all that is needed.
        return _disposed ? Task.CompletedTask : InvokeAsync(StateHasChanged);
    }

    private Task OnAiChatClickedAsync()
    {
        return ConfigurationHelper.InvokeShowAiWindow(this, string.Empty);
    }

    private async Task OnFeedbackClickedAsync()
    {
        try
        {
            // The screenshot is taken before the feedback window opens; without a host it is null.
            byte[]? screenshot = _host is null ? null : await _host.CaptureScreenshotAsync();
            await ConfigurationHelper.InvokeShowFeedbackWindow(this, new FeedbackWindowArgs { Screenshot = screenshot });
        }
        catch (Exception ex)
        {
            // Failures are only logged at debug level and not rethrown, so a click never faults
            // the button's event callback.
            Log4NetLogger.Debug(typeof(Kopfleiste), "Show feedback window failed", ex);
        }
    }

    #endregion

    #region JS callbacks

    /// <summary>UI scale factor reported its new value (e.g. window on another monitor) — re-read the insets.</summary>
    [JSInvokable]
    public Task OnDevicePixelRatioChanged()
    {
        // Scale changes can alter the inset values, so they are re-read; ignored after disposal.
        return _disposed ? Task.CompletedTask : InvokeAsync(RefreshInsetsAsync);
    }

    /// <summary>Strip width, Registerleiste width and per-item button width changed — how many top-level menu buttons the center bar can show; re-render when that count changes.</summary>
    [JSInvokable]
    public Task OnCenterMenuMeasured(int clipPx, int tabsWidthPx, int buttonPx, int visibleButtons, bool hasOverflowButton)
    {
        // The next count is computed from the current count, the cap, the JS-reported visible
        // count, the overflow flag and the three widths.
        int fit = CenterMenuFit.Next(_centerVisible, CenterMenuMaxButtons, visibleButtons, hasOverflowButton, clipPx, tabsWidthPx, buttonPx);
        // Equal counts cause no render, so a measurement that confirms the current layout costs
        // nothing.
        if (_disposed || fit == _centerVisible)
        {
            return Task.CompletedTask;
        }
        _centerVisible = fit;
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>Theme swatch changed while the strip is connected — re-read the colors.</summary>
    [JSInvokable]
    public Task OnThemeSwatchChanged()
    {
        // Ignored after disposal; otherwise the colors are re-read and reported only if they
        // changed.
        return _disposed ? Task.CompletedTask : InvokeAsync(ReportStripColorsAsync);
    }

    #endregion

    #region Members

    private Task OnMenuLoaded(object? sender, object[] parameters)
    {
        return _disposed ? Task.CompletedTask : InvokeAsync(StateHasChanged);
    }

    /// <summary>Theme republish — re-read and re-report the strip colors when the theme key changed.</summary>
    private Task OnThemeChanged(ThemeStyle style)
    {
        // The key covers only theme name, light background and text color; a republish of, say,
        // theme "Dunkel" with the same two colors is skipped, and changes to other style fields do
        // not trigger a report.
        string key = $"{style.ThemeName}|{style.MainBackColorLight}|{style.TextOnBack}";
        if (_disposed || key == _lastThemeKey)
        {
            return Task.CompletedTask;
        }
        _lastThemeKey = key;
        // Queued without awaiting, so the theme publisher is not held up by the JS call.
        _ = InvokeAsync(ReportStripColorsAsync);
        return Task.CompletedTask;
    }

    private void UnsubscribeEvents()
    {
        // The flag is set before unsubscribing so callbacks already in flight return early.
        _disposed = true;
        if (_host is not null)
        {
            _host.ChromeChanged -= OnChromeChanged;
            _host.ZoomChanged -= OnZoomChanged;
        }
        ConfigurationHelper.AllowAiWindow -= OnWindowAllowanceChanged;
        ConfigurationHelper.AllowFeedbackWindow -= OnWindowAllowanceChanged;
        ConfigurationHelper.MenuLoaded -= OnMenuLoaded;
        ConfigurationHelper.ThemeChanged -= OnThemeChanged;
    }

    /// <summary>
    /// The sync path only unsubscribes; the JS module and the .NET reference are released only in
    /// DisposeAsyncCore.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            UnsubscribeEvents();
        }
        base.Dispose(disposing);
    }

    protected override async ValueTask DisposeAsyncCore(bool disposing)
    {
        if (disposing)
        {
            UnsubscribeEvents();
            if (_module is not null)
            {
                try
                {
                    // Failures are ignored because the JS side may already be gone during
                    // shutdown.
                    await _module.InvokeVoidAsync("unwatch", Id);
                }
                catch (Exception ex) when (ex is JSException or OperationCanceledException or JSDisconnectedException)
                {
                }
                // The module reference is released even if "unwatch" failed.
                await JsInteropDisposer.DisposeReferenceAsync(_module);
                _module = null;
            }
            // Disposed after "unwatch" so the JS side stops calling back before the reference is
            // released.
            _self?.Dispose();
            _self = null;
        }
        await base.DisposeAsyncCore(disposing);
    }

    #endregion

    #region Zoom

    /// <summary>
    /// Stays default until the zoom group first renders, which the helpers detect through its null
    /// Id.
    /// </summary>
    private ElementReference _zoomGroup;

    /// <summary>Preset captions offered by the zoom combo.</summary>
    private IReadOnlyList<string> _zoomPresets = Array.Empty<string>();

    /// <summary>Recreates the zoom combo (fresh input value, closed popup) after a zoom change or an aborted edit.</summary>
    private int _zoomComboKey;

    /// <summary>Guards against a second zoom request while one is already being applied.</summary>
    private bool _zoomApplying;

    /// <summary>Whether focus was inside the zoom controls when the current zoom request started.</summary>
    private bool _zoomHadFocus;

    /// <summary>Move focus into the tab strip after the next render — set when the zoom controls (and their focus) disappear.</summary>
    private bool _focusTabsAfterRender;
    /// <summary>
    /// Bound to the combo's Value and always formatted with BrowserZoom.FormatPercent from the
    /// host's zoom.
    /// </summary>
    private string _zoomText = string.Empty;

    #endregion
}
