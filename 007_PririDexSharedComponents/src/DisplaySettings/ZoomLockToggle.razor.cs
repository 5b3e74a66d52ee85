/*
 * Blazor component that keeps a zoom-lock flag in sync with browser-side JavaScript functions
 * under zoomToggle. On first render it either reads the state via zoomToggle.init and reports it
 * to the parent through ValueChanged, or pushes the parent's Value with zoomToggle.setLocked.
 * After that, SetParametersAsync calls setLocked only when the incoming Value differs from the
 * last value sent. _initialized holds these later calls back until the first render has set up the
 * JavaScript side.
 */
namespace PririDex.SharedComponents.DisplaySettings;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;

/// <summary>
/// Two-state Zoom-Schalter.
/// Zustand kann aus `localStorage` oder via `Value` vorgegeben werden.
/// </summary>
public class ZoomLockToggle : ComponentBase
{
    #region field

    /// <summary>
    /// Stays false until the first-render branch of OnAfterRenderAsync completes, so parameter
    /// changes that arrive earlier make no JavaScript call and the first render decides the state
    /// instead.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Last state known to match the JavaScript side; comparing Value against it avoids redundant
    /// setLocked calls.
    /// </summary>
    private bool _lastApplied;

    [Inject]
    private IImageCacheService ImageCacheService { get; set; } = null!;
    [Inject]
    private IHelperService HelperService { get; set; } = null!;
    [Inject]
    private ICameraService CameraService { get; set; } = null!;
    [Inject]
    private SplashScreenHandler Splash { get; set; } = null!;
    [Inject]
    private MemoryLogger Logger { get; set; } = null!;
    [Inject]
    private ThemeFactory ThemesFactory { get; set; } = null!;
    [Inject]
    private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = null!;
    [Inject]
    private OptionsWindowHandler OptionsWindowHandling { get; set; } = null!;
    [Inject]
    private ClipboardService ClipboardService { get; set; } = null!;
    [Inject]
    private BasicObjectManager Bom { get; set; } = null!;
    [Inject]
    private ISeltavanClientClient SeltavanClient { get; set; } = null!;
    [Inject]
    private IJSRuntime Js { get; set; } = null!;

    #endregion field

    #region method

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // ComponentBase renders nothing here, so the component emits no markup and only drives the
        // JavaScript state.
        base.BuildRenderTree(__builder);
    }
    #endregion method

    #region properties

    /// <summary>Ob beim ersten Render der Wert aus <c>localStorage</c> geholt werden soll.</summary>
    [Parameter]
    public bool InitializeFromStorage { get; set; } = true;


    /// <summary><c>localStorage</c>-Key (optional; der Default ist <c>zoomLocked</c>).</summary>
    [Parameter]
    public string StorageKey { get; set; } = "zoomLocked";

    /// <summary>Bindbarer Zustand (<c>@bind-Value</c>). <c>true</c> = Zoom gesperrt.</summary>
    [Parameter]
    public bool Value { get; set; }

    /// <summary>Ereignis bei Änderungen von <see cref="Value"/>.</summary>
    [Parameter]
    public EventCallback<bool> ValueChanged { get; set; }

    [Inject]
    private IJSRuntime JS { get; set; } = default!;

    #endregion properties

    #region lifecycle

    /// <summary>
    /// Beim ersten Render den Zustand initialisieren bzw. setzen.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender)
        {
            return;
        }

        if (InitializeFromStorage)
        {
            var stored = await JS.InvokeAsync<bool>("zoomToggle.init");
            // The parent is notified only on a difference: if the parent binds false and init
            // returns true, Value becomes true and ValueChanged fires with true; if both are
            // false, no callback runs.
            if (stored != Value)
            {
                Value = stored;
                await ValueChanged.InvokeAsync(Value);
            }
            _lastApplied = stored;
        }
        else
        {
            // Storage is not consulted; the parent's Value is written into the JavaScript state.
            await JS.InvokeVoidAsync("zoomToggle.setLocked", Value);
            _lastApplied = Value;
        }

        _initialized = true;
    }

    /// <summary>
    /// Bei Updates von <see cref="Value"/> Flag nachziehen, ohne globalen Klick-Listener neu zu registrieren.
    /// </summary>
    public override async Task SetParametersAsync(ParameterView parameters)
    {
        _ = Value;

        // After this call Value holds the incoming parameter, so the comparison below sees the new
        // value.
        await base.SetParametersAsync(parameters);

        // Example: _lastApplied is true and the parent sets false, so setLocked(false) runs and
        // _lastApplied becomes false; a later update that is still false sends nothing.
        if (_initialized && Value != _lastApplied)
        {
            await JS.InvokeVoidAsync("zoomToggle.setLocked", Value);
            _lastApplied = Value;
        }
    }

    #endregion lifecycle
}
