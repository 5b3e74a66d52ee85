/*
 * Shows a modal window that lists BacopHelper.Tasks in a BaCopTaskTable, with a link that opens
 * the log file and an Ok button that closes the window. Callers open it through ShowDialog. The Ok
 * button hides the window and raises OnWindowClosed. Closing through the window's own control only
 * updates IsVisible via the VisibleChanged binding. A media query watches for viewports up to
 * 640.98px wide and switches the window to a full-screen layout that cannot be dragged or resized.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

using PririDex.Common.BaCop;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.ProfileCard.Settings;
using PririDex.SharedComponents.Services;

using System.Threading.Tasks;

using Telerik.Blazor.Components;

using static PririDex.Common.BaCop.BacopHelper;
using static PririDex.Common.Models.Identity.ConfigurationHelper;

namespace PririDex.SharedComponents.Controls;

public class LogWindows : ComponentBase
{
    /// <summary>
    /// True while the media query reports a narrow viewport. It drives the window's size, whether
    /// it can be dragged or resized, and the full-screen class.
    /// </summary>
    private bool _isNarrow;

    /// <summary>
    /// Two-way bound to the TelerikWindow. It is changed only by ShowDialog, LogClickHandler and
    /// the window's VisibleChanged callback.
    /// </summary>
    private bool IsVisible{ get; set; }

    /// <summary>
    /// Raised with a null argument after the Ok button hides the window. It is not raised when the
    /// window is closed any other way.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnWindowClosed { get; set; }

    [Inject]
    private IImageCacheService ImageCacheService { get; set; }

    [Inject]
    private IHelperService HelperService { get; set; }

    [Inject]
    private ICameraService CameraService { get; set; }

    [Inject]
    private SplashScreenHandler Splash { get; set; }

    [Inject]
    private MemoryLogger Logger { get; set; }

    [Inject]
    private PririDex.Common.DisplaySettings.ThemeFactory ThemesFactory { get; set; }

    [Inject]
    private PririDex.SharedComponents.Application.MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }

    [Inject]
    private PririDex.SharedComponents.DisplaySettings.OptionsWindowHandler OptionsWindowHandling { get; set; }

    [Inject]
    private ClipboardService ClipboardService { get; set; }

    [Inject]
    private BasicObjectManager Bom { get; set; }

    [Inject]
    private ISeltavanClientClient SeltavanClient { get; set; }

    [Inject]
    private IJSRuntime Js { get; set; }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<TelerikMediaQuery>(0);
        __builder.AddComponentParameter(1, "Media", "(max-width: 640.98px)");
        // The callback is created with this component as receiver, so updating _isNarrow triggers
        // a re-render and the window picks up the new layout.
        __builder.AddComponentParameter(2, "OnChange", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, new System.Action<bool>((bool isSmall) =>
        {
            _isNarrow = isSmall;
            return;
        } )));
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\r\n\r\n");
        __builder.OpenComponent<TelerikWindow>(4);
        // On narrow screens the window fills the viewport at 100vw by 100dvh and cannot be dragged
        // or resized. Otherwise it is 900px wide and 70vh high.
        __builder.AddComponentParameter(5, "Class", "sm-about-window " + (_isNarrow ? "sm-window-fullscreen" : ""));
        __builder.AddComponentParameter(6, "Modal", true);
        __builder.AddComponentParameter(7, "PersistContent", false);
        __builder.AddComponentParameter(8, "Draggable", !_isNarrow);
        __builder.AddComponentParameter(9, "Resizable", !_isNarrow);
        __builder.AddComponentParameter(10, "Width", _isNarrow ? "100vw" : "900px");
        __builder.AddComponentParameter(11, "Height", _isNarrow ? "100dvh" : "70vh");
        __builder.AddComponentParameter(12, "Visible", IsVisible);
        // Keeps IsVisible in step when the window closes itself, so a later ShowDialog changes a
        // value that matches what is on screen.
        __builder.AddComponentParameter(13, "VisibleChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<bool>(this, __value => IsVisible = __value, IsVisible)));
        __builder.AddAttribute(14, "WindowContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
        {
            __builder2.OpenElement(15, "a");
            __builder2.AddAttribute(16, "href", "javascript:void(0);");
            __builder2.AddAttribute(17, "class", "sm-log-link");
            __builder2.AddAttribute(18, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, OpenLogFile));
            __builder2.AddAttribute(19, "b-p8eiyhzcyx");
            __builder2.AddMarkupContent(20, "\r\n            Logfile öffnen\r\n        ");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(21, "\r\n        ");
            __builder2.OpenElement(22, "div");
            __builder2.AddAttribute(23, "class", "sm-window-scroll");
            __builder2.AddAttribute(24, "style", "margin-right: 10px; margin-left: 10px;");
            __builder2.AddAttribute(25, "b-p8eiyhzcyx");
            __builder2.OpenComponent<BaCopTaskTable>(26);
            // The list is read from the static BacopHelper.Tasks at render time, so every instance
            // shows the same collection.
            __builder2.AddComponentParameter(27, "Tasks", BacopHelper.Tasks);
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.AddMarkupContent(28, "\r\n\r\n        \r\n        ");
            __builder2.OpenElement(29, "div");
            __builder2.AddAttribute(30, "class", "sm-window-footer");
            __builder2.AddAttribute(31, "b-p8eiyhzcyx");
            __builder2.OpenElement(32, "div");
            __builder2.AddAttribute(33, "style", "margin-right: 10px; margin-left: 10px;");
            __builder2.AddAttribute(34, "b-p8eiyhzcyx");
            __builder2.OpenComponent<CoButton>(35);
            __builder2.AddComponentParameter(36, "Caption", "Ok");
            __builder2.AddComponentParameter(37, "ImageFile", "check.ico");
            __builder2.AddComponentParameter(38, "Width", 150);
            __builder2.AddComponentParameter(39, "Height", 32);
            __builder2.AddComponentParameter(40, "ButtonIconPosition", IconPosition.Left);
            __builder2.AddComponentParameter(41, "ButtonTextPosition", TextPosition.Center);
            __builder2.AddComponentParameter(42, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, LogClickHandler));
            __builder2.CloseComponent();
            __builder2.CloseElement();
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Passes two empty arguments to ConfigurationHelper.InvokeOpenLogFile. The window stays open
    /// afterwards.
    /// </summary>
    private async Task OpenLogFile()
    {
        await ConfigurationHelper.InvokeOpenLogFile("", "");
    }

    /// <summary>
    /// Opens the window. InvokeAsync routes the re-render through the component's dispatcher, so
    /// callers outside that context can use this method.
    /// </summary>
    public async Task ShowDialog()
    {
        IsVisible = true;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Hides the window and re-renders before notifying the parent, so the window is already gone
    /// when OnWindowClosed handlers run. HasDelegate skips the call when no handler is bound.
    /// </summary>
    private async Task LogClickHandler(MouseEventArgs e)
    {
        IsVisible = false;
        await InvokeAsync(StateHasChanged);
        if (OnWindowClosed.HasDelegate)
        {
            await OnWindowClosed.InvokeAsync(null);
        }

    }
}
