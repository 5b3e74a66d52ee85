/*
 * Bridges a ChildView's ViewUpdated event into the OnUpdated callback of the component that hosts
 * it. On each parameter set, the handler moves from the previously cached view to the current one,
 * and the cache then records the current one. Raised events are parsed into GridUpdateEventArgs
 * and dispatched onto the component's renderer context. Disposal detaches the handler from the
 * cached view.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Models.Views;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using System;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;

namespace PririDex.SharedComponents.Grid;
public class SmGridUpdater: ComponentBase, IAsyncDisposable
{
    [Inject] private IImageCacheService ImageCacheService { get; set; } = default!;
    [Inject] private IHelperService HelperService { get; set; } = default!;
    [Inject] private ICameraService CameraService { get; set; } = default!;
    [Inject] private SplashScreenHandler Splash { get; set; } = default!;
    [Inject] private MemoryLogger Logger { get; set; } = default!;
    [Inject] private ThemeFactory ThemesFactory { get; set; } = default!;
    [Inject] private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = default!;
    [Inject] private OptionsWindowHandler OptionsWindowHandling { get; set; } = default!;
    [Inject] private ClipboardService ClipboardService { get; set; } = default!;
    [Inject] private BasicObjectManager Bom { get; set; } = default!;
    [Inject] private ISeltavanClientClient SeltavanClient { get; set; } = default!;
    [Inject] private IJSRuntime Js { get; set; } = default!;

    [Parameter] public ChildView? ChildView { get; set; }

    /// <summary>
    /// Holds the view that currently has UpdateGrid attached; it is the only reference used for
    /// unsubscribing.
    /// </summary>
    ChildView? childViewCached;
    protected override void OnParametersSet()
    {
        // Must run before the cache is overwritten, because RegisterChildView unsubscribes from
        // the old cached view. When the same view arrives again, it is detached and reattached, so
        // the handler never ends up attached twice.
        RegisterChildView(ChildView);
        childViewCached = ChildView;
    }

    [Parameter]
    public EventCallback<GridUpdateEventArgs> OnUpdated { get; set; }

    private void RegisterChildView(ChildView? childView)
    {
        if (childViewCached != null)
        {
            childViewCached.ViewUpdated -= UpdateGrid;
        }

        if (childView != null)
        {
            childView.ViewUpdated += UpdateGrid;
        }
    }
    /// <summary>
    /// The sender argument is ignored. When no callback is bound, the payload is not parsed at all.
    /// </summary>
    private void UpdateGrid(string sender, string e)
    {
        if(OnUpdated.HasDelegate)
        {
            GridUpdateEventArgs args = GridUpdateEventArgs.FromPayload(e);
            // The event may be raised outside the renderer's synchronization context, so the
            // callback is routed through InvokeAsync.
            InvokeAsync(async () => await OnUpdated.InvokeAsync(args));
        }
    }

    /// <summary>
    /// Detaching here keeps the view from calling into a disposed component on later updates.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (childViewCached != null)
        {
            childViewCached.ViewUpdated -= UpdateGrid;
        }

        childViewCached = null;
        await Task.CompletedTask;
    }

}
