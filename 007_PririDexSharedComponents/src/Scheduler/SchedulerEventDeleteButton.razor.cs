/*
 * Renders a delete button for a scheduler event and passes its click to the parent's OnDelete
 * callback. BuildRenderTree builds the markup by hand: a span wrapping a button with a Telerik X
 * icon, whose title and aria-label come from a localized string. The button stops clicks,
 * pointer-downs, double-clicks and key presses from bubbling, so enclosing elements do not also
 * react when the user deletes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using System.Threading.Tasks;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.Blazor.Services;
using Telerik.SvgIcons;

namespace PririDex.SharedComponents.Scheduler;

public class SchedulerEventDeleteButton : ComponentBase
{
    /// <summary>
    /// Marked required so tooling warns when a parent omits it; if it is still unset, invoking it
    /// completes without doing anything.
    /// </summary>
    [Parameter, EditorRequired]
    public EventCallback OnDelete { get; set; }

    [Inject]
    private ITelerikStringLocalizer Localizer { get; set; } = null!;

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

    /// <summary>
    /// Looked up again on each render and used as both tooltip and accessible name, since the
    /// button shows only an icon.
    /// </summary>
    private string DeleteText => Localizer["Scheduler_Delete"];

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match elements between renders by
    /// position.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "k-event-actions sm-scheduler-event-actions");
        // The same valueless attribute is also placed on the button, so styles scoped by it match
        // both elements.
        builder.AddAttribute(2, "b-va1y2pgc3p");

        builder.OpenElement(3, "button");
        builder.AddAttribute(4, "type", "button");
        builder.AddAttribute(5, "class", "k-link k-event-delete sm-scheduler-event-delete");
        builder.AddAttribute(6, "title", DeleteText);
        builder.AddAttribute(7, "aria-label", DeleteText);
        builder.AddAttribute(8, "data-sm-scheduler-action", "delete");
        // The mouse arguments are ignored; because this component is the receiver, it re-renders
        // after the handler finishes.
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDeleteClickedAsync));
        // The button's own handler still runs; only bubbling to ancestor elements is stopped.
        builder.AddEventStopPropagationAttribute(10, "onclick", true);
        builder.AddEventStopPropagationAttribute(11, "onpointerdown", true);
        builder.AddEventStopPropagationAttribute(12, "ondblclick", true);
        builder.AddEventStopPropagationAttribute(13, "onkeydown", true);
        builder.AddAttribute(14, "b-va1y2pgc3p");

        builder.OpenComponent<TelerikSvgIcon>(15);
        builder.AddComponentParameter(16, nameof(TelerikSvgIcon.Icon), (ISvgIcon)SvgIcon.X);
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
    }

    private Task OnDeleteClickedAsync()
    {
        // Returns the parent's task, so event dispatch waits for the delete work to finish.
        return OnDelete.InvokeAsync();
    }
}
