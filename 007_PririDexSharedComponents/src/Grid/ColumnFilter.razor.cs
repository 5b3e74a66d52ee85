/*
 * Shows a filter popup for one grid column, choosing a string or a date filter by the column's
 * type. ShowFilter stores the grid, data, column and click position, keeps the x position on
 * screen, and asks for a re-render. BuildRenderTree then renders the matching child filter and
 * captures a reference to it. OnAfterRenderAsync forwards the stored arguments to that child's own
 * ShowFilter. The forwarding has to wait until after rendering, because the child does not exist
 * before then. The _initialized flag makes it happen once per ShowFilter call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using PririDex.Common.Dialog;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Grid;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Api.Utils;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using Telerik.Blazor.Components;

namespace PririDex.SharedComponents.Grid;

public class ColumnFilter : ComponentBase {
    private PririDex.SharedComponents.Api.Utils.ColumnSetting? _Column;
    private List<SeltavanItem>? _gridData;
    private SmGrid? _grid;
    private int? _x;
    private int? _y;
    private bool _initialized;
    private SmStringColumnFilter? _stringColumnFilter;
    private SmDateColumnFilter? _dateColumnFilter;
    private DtsInfo? _dtsInfo;

    /// <summary>
    /// With no column set, or a column that is neither string nor DateTime, nothing is rendered,
    /// and OnAfterRenderAsync has no child to call.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder) {
        if (_Column is not null) {
            if (_Column.ColumnType == typeof(string)) {
                __builder.OpenComponent<SmStringColumnFilter>(0);
                // The captured reference is what OnAfterRenderAsync later calls. Without the
                // capture, the child could be rendered but never given its data.
                __builder.AddComponentReferenceCapture(1, __value => {
                    _stringColumnFilter = (SmStringColumnFilter)__value;
                });
                __builder.CloseComponent();
            } else if (_Column.ColumnType == typeof(DateTime)) {
                __builder.OpenComponent<SmDateColumnFilter>(2);
                __builder.AddComponentReferenceCapture(3, __value => {
                    _dateColumnFilter = (SmDateColumnFilter)__value;
                });
                __builder.CloseComponent();
            }
        }
    }

    public async Task ShowFilter(List<SeltavanItem> gridData, DtsInfo dtsInfo, SmGrid grid,
        PririDex.SharedComponents.Api.Utils.ColumnSetting column, int x, int y) {
        // When MouseInfo is null, screenSize stays null and the right-edge shift below is skipped;
        // only the clamp to zero still applies.
        var mouseInfo = StateProvider.MouseInfo;
        var screenSize = mouseInfo is not null
            ? await mouseInfo.GetScreenSizeAsync()
            : null;

        _Column = column;
        _gridData = gridData;
        _grid = grid;
        _x = x;
        _y = y;
        _dtsInfo = dtsInfo;

        // If x plus 260 reaches the screen width, x moves 255 to the left. For example, with width
        // 1000 and x 760: 760 + 260 = 1020, which is at least 1000, so x becomes 505.
        if (screenSize is not null && _x is not null && screenSize.Width <= _x + 250 + 10) {
            _x -= 255;
        }

        // The shift can push x below zero on narrow screens. For example, width 200 and x 100
        // gives 100 - 255 = -155, which is clamped to 0.
        if (_x is not null && _x < 0) {
            _x = 0;
        }

        // Clearing the flag lets the next after-render forward this call's arguments. InvokeAsync
        // queues the re-render through the component's dispatcher.
        _initialized = false;
        await InvokeAsync(StateHasChanged);
    }

    protected override async Task OnAfterRenderAsync(bool firstRender) {
        // The flag is set before forwarding, so renders caused by the child do not forward again.
        // If the matching child has not been captured yet, nothing is forwarded for this
        // ShowFilter call.
        if (!_initialized) {
            _initialized = true;
            if (_grid is not null && _Column is not null && _x is not null && _y is not null) {
                if (_stringColumnFilter is not null && _Column.ColumnType == typeof(string)) {
                    await _stringColumnFilter.ShowFilter(_gridData!, _dtsInfo!, _grid, _Column, _x.Value, _y.Value);
                } else if (_dateColumnFilter is not null && _Column.ColumnType == typeof(DateTime)) {
                    // The date filter receives only the grid, column and position; the grid data
                    // and the object from dtsInfo are passed only to the string filter.
                    await _dateColumnFilter.ShowFilter(_grid, _Column, _x.Value, _y.Value);
                }
            }
        }

        await base.OnAfterRenderAsync(firstRender);
    }

    /// <summary>
    /// In this class, StateProvider is read only for its MouseInfo, which supplies the screen size.
    /// </summary>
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
}
