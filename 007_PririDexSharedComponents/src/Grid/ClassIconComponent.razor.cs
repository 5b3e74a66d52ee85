/*
 * Blazor component that shows a class icon beside a drag handle and wires that handle to a
 * JavaScript drag module. After each render it imports the module once and initializes the handle
 * with a DotNetObjectReference, through which script begins, ends or drops planning drags and
 * delivers drops onto scheduler controls. Planning drags are registered in the session's
 * DragRegistry, and their tokens are kept locally so DisposeAsync can cancel any still open before
 * releasing the script references.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using PririDex.Common.Dialog;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Scheduler;
using PririDex.SharedComponents.Services;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Telerik.Blazor.Components;

namespace PririDex.SharedComponents.Grid;

public class ClassIconComponent : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Captured during rendering and handed to the script, so it only refers to the element after a
    /// render.
    /// </summary>
    private ElementReference _buttonRef;
    private IJSObjectReference? _module;
    private DotNetObjectReference<ClassIconComponent>? _instance;
    private bool _isDisposed;
    /// <summary>
    /// Tokens of planning drags this instance began and has not yet ended, compared ordinally, with
    /// each token stored once.
    /// </summary>
    private readonly HashSet<string> _activePlanningTokens = new(StringComparer.Ordinal);

    [Parameter]
    public EventCallback<DragDropArgs> OnDropItems { get; set; }
    [Parameter]
    public string IconName { get; set; } = "";
    [Parameter]
    public string ImageSource { get; set; } = "";
    [Parameter]
    public PlanningViewSession? PlanningSession { get; set; }
    [Parameter]
    public SeltavanItem? PlanningItem { get; set; }

    [Inject]
    private IJSRuntime Js { get; set; } = null!;
    [Inject]
    private IServiceProvider Services { get; set; } = null!;
    [Inject]
    private ClipboardService ClipboardService { get; set; } = null!;
    [Inject]
    private IAccountManagement StateProvider { get; set; } = null!;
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
    private BasicObjectManager Bom { get; set; } = null!;
    [Inject]
    private ISeltavanClientClient SeltavanClient { get; set; } = null!;

    /// <summary>
    /// The icon is drawn 4 pixels larger than the drag indicator, so a configured size of 16 gives
    /// a 20px icon and a 16px indicator.
    /// </summary>
    private int ConfiguredClassIconSize => SmGridHelper.GetClassIconSize(StateProvider, false);
    private string ClassIconSize => $"{ConfiguredClassIconSize + 4}px";
    private string DragIndicatorSize => $"{ConfiguredClassIconSize}px";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "hdbi-container");
        // Case-insensitive extension check: "icon.svg" renders through SeltavanImage from IconName,
        // anything else as a plain img from ImageSource.
        if (IconName.ToUpper().EndsWith(".SVG"))
        {
            builder.OpenComponent<PririDex.SharedComponents.Icons.SeltavanImage>(2);
            builder.AddComponentParameter(3, "SvgFilePath", IconName);
            builder.AddComponentParameter(4, "Width", ClassIconSize);
            builder.AddComponentParameter(5, "Height", ClassIconSize);
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(6, "img");
            builder.AddAttribute(7, "src", ImageSource);
            builder.AddAttribute(8, "class", "hdbi-image");
            builder.AddAttribute(9, "width", ClassIconSize);
            builder.AddAttribute(10, "height", ClassIconSize);
            builder.CloseElement();
        }

        builder.OpenElement(11, "span");
        builder.AddAttribute(12, "class", "hdbi-drag-span");
        builder.AddAttribute(13, "draggable", "false");
        // Tags the handle with the planning session's owner id, or null when there is no session.
        builder.AddAttribute(14, "data-sm-planning-owner", (object?)PlanningSession?.OwnerId);
        builder.AddElementReferenceCapture(15, value => _buttonRef = value);

        builder.OpenElement(16, "span");
        builder.AddAttribute(17, "class", "hdbi-drag-indicator");
        builder.AddAttribute(18, "style", "--hdbi-drag-indicator-size: " + DragIndicatorSize);
        builder.AddAttribute(19, "aria-hidden", "true");
        builder.OpenComponent<TelerikSvgIcon>(20);
        builder.AddComponentParameter(21, "Icon", Telerik.SvgIcons.SvgIcon.Reorder);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs after every render, so the handle is initialized again whenever it may have been
    /// re-rendered. The import happens once, and if disposal happened while it was pending, the new
    /// module is released and not stored.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_isDisposed)
        {
            return;
        }

        if (_module == null)
        {
            var module = await Js.InvokeAsync<IJSObjectReference>("import", "./_content/PririDex.SharedComponents/ClassIconComponent.js");
            if (_isDisposed)
            {
                await module.DisposeAsync();
                return;
            }
            _module = module;
        }

        // One reference is reused across renders and released only in DisposeAsync.
        _instance ??= DotNetObjectReference.Create(this);

        await _module.InvokeVoidAsync("initDragButtonRetry", _buttonRef, _instance);
    }

    [JSInvokable]
    public bool BeginPlanningDrag(string token)
    {
        if (PlanningSession == null || PlanningItem == null
            || !PlanningSession.DragRegistry.TryBegin(PlanningSession.OwnerId, PlanningItem, token))
        {
            return false;
        }

        _activePlanningTokens.Add(token);
        return true;
    }

    [JSInvokable]
    public void EndPlanningDrag(string token, bool cancel)
    {
        if (cancel && PlanningSession != null)
        {
            PlanningSession.DragRegistry.Cancel(PlanningSession.OwnerId, token);
        }

        _activePlanningTokens.Remove(token);
    }

    [JSInvokable]
    public async Task<bool> HandlePlanningPointerDropAsync(string token)
    {
        if (PlanningSession?.DockState != PlanningDockState.Detached || string.IsNullOrWhiteSpace(token))
        {
            return false;
        }

        if (Services.GetService(typeof(IPlanningViewWindowService)) is not IPlanningViewWindowService windowService)
        {
            return false;
        }

        try
        {
            return await windowService.DropPlanningTokenAtPointerAsync(PlanningSession.OwnerId, token, default(CancellationToken)).ConfigureAwait(false);
        }
        catch
        {
            return false;
        }
    }

    [JSInvokable]
    public async Task HandleDropAsync(string itemsUnderCursor, string controlType)
    {
        if (OnDropItems.HasDelegate
            && !string.IsNullOrEmpty(itemsUnderCursor)
            && !string.IsNullOrEmpty(controlType)
            && controlType == "SchedulerControl"
            && itemsUnderCursor.IndexOf(":", StringComparison.Ordinal) > -1)
        {
            var separatorIndex = itemsUnderCursor.IndexOf(":", StringComparison.Ordinal);
            var sender = itemsUnderCursor.Substring(0, separatorIndex);
            var data = itemsUnderCursor.Substring(separatorIndex + 1);
            await OnDropItems.InvokeAsync(new DragDropArgs
            {
                ControlType = controlType,
                Data = data,
                Sender = sender
            });
        }
    }

    /// <summary>
    /// Runs once, guarded by _isDisposed, which also stops a pending OnAfterRenderAsync from
    /// storing its module. Fields move into locals and are cleared before any await, then open
    /// planning drags are cancelled and the script detaches the handle. A disconnected circuit is
    /// ignored, and a released-object error returns early, but the finally block still disposes the
    /// instance reference and the module.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_isDisposed)
        {
            return;
        }

        _isDisposed = true;
        var module = _module;
        var instance = _instance;
        _module = null;
        _instance = null;

        if (PlanningSession != null)
        {
            foreach (var token in _activePlanningTokens)
            {
                PlanningSession.DragRegistry.Cancel(PlanningSession.OwnerId, token);
            }
        }
        _activePlanningTokens.Clear();

        try
        {
            if (module != null)
            {
                try
                {
                    await module.InvokeVoidAsync("disposeDragButton", _buttonRef, instance);
                }
                catch (JSDisconnectedException)
                {
                }
                catch (JSException ex) when (JsInteropDisposer.IsReleasedObject(ex))
                {
                    return;
                }
            }
        }
        finally
        {
            instance?.Dispose();
            if (module != null)
            {
                await JsInteropDisposer.DisposeReferenceAsync(module);
            }
        }
    }
}
