/*
 * Hosts a modal options dialog around an Options component and hands every decision to an
 * OptionsDialogController. That controller is built lazily on first use and is given callbacks for
 * message boxes, browser theme capture and restore, showing, closing and re-rendering. Callers
 * open the dialog through ShowSettings, which forwards to the controller only after the modal
 * window has rendered and its reference has been captured. The controller's Busy, Opening,
 * CompanyMode, ShowSwitch and Generation values drive the render tree, so the controller decides
 * what is shown and this component only draws it. Grid view changes raised by the inner Options
 * component are passed on to the parent through GridViewSettingsChanged.
 */
using PririDex.Common.DisplaySettings;
using PririDex.Common.Dialog;
using PririDex.Common.Identity;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.Icons;
using PririDex.Infrastructure.Service;
using Telerik.Blazor.Components;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using Telerik.Blazor;
using PririDex.SharedComponents.ProfileCard.Settings;
using PririDex.Common.Infrastructure;
using Exception = System.Exception;

namespace PririDex.SharedComponents.DisplaySettings;

public class OptionsWindow : SeltavanComponentBase
{
    /// <summary>
    /// Set by the reference capture in BuildRenderTree; until then the content, the button bar,
    /// ShowSettings and cancel all do nothing.
    /// </summary>
    private SmModalWindow _baseWindow = null!;

    [Parameter] public string ViewName { get; set; }
    [Parameter] public Class ChildClass { get; set; }
    [Parameter] public Class ParentClass { get; set; }
    [Parameter] public EventCallback<GridViewSettingsChangedEventArgs> GridViewSettingsChanged { get; set; }
    [Parameter] public string ViewQuery { get; set; } = string.Empty;

    /// <summary>
    /// Holds the captured reference to the current inner Options instance, which is replaced
    /// whenever a new generation re-creates that component.
    /// </summary>
    private Options GridViewSettings { get; set; }

    private OptionsDialogController? _controller;

    /// <summary>
    /// Created once on first access and kept for the component's lifetime. The callbacks let the
    /// controller show question, error and information boxes through AskAsync, read and restore the
    /// browser theme, and trigger re-renders either directly or marshalled through InvokeAsync.
    /// </summary>
    private OptionsDialogController Controller => _controller ??= new OptionsDialogController(
        StateProvider,
        new OptionsDialogCallbacks(
            (text, buttons) => AskAsync(text, MessageType.Question, buttons),
            text => AskAsync(text, MessageType.Error, MessageBoxButtons.OK),
            text => AskAsync(text, MessageType.Information, MessageBoxButtons.OK),
            fallback => CaptureThemeAtOpenAsync(fallback),
            theme => RestoreBrowserThemeAsync(theme),
            ShowWindow,
            CloseWindowAsync,
            StateHasChanged,
            () => InvokeAsync(StateHasChanged)),
        Logger);

    /// <summary>
    /// Two toggle buttons in single-selection mode: the first passes true and the second false to
    /// SelectLevelAsync, along with the new selected state. Their Selected values are opposites of
    /// CompanyMode, so exactly one appears selected. The whole group is disabled while the
    /// controller is busy.
    /// </summary>
    private RenderFragment LevelSwitch => builder =>
    {
        builder.OpenComponent<TelerikButtonGroup>(0);
        builder.AddComponentParameter(1, "SelectionMode", ButtonGroupSelectionMode.Single);
        builder.AddComponentParameter(2, "Enabled", !Controller.Busy);
        builder.AddComponentParameter(3, "ChildContent", new RenderFragment(group =>
        {
            group.OpenComponent<ButtonGroupToggleButton>(0);
            group.AddComponentParameter(1, "Selected", Controller.CompanyMode);
            group.AddComponentParameter(2, "SelectedChanged",
                EventCallback.Factory.Create<bool>(this, selected => Controller.SelectLevelAsync(true, selected)));
            group.AddComponentParameter(3, "ChildContent", new RenderFragment(content => content.AddContent(0, "Unternehmen")));
            group.CloseComponent();

            group.OpenComponent<ButtonGroupToggleButton>(4);
            group.AddComponentParameter(5, "Selected", !Controller.CompanyMode);
            group.AddComponentParameter(6, "SelectedChanged",
                EventCallback.Factory.Create<bool>(this, selected => Controller.SelectLevelAsync(false, selected)));
            group.AddComponentParameter(7, "ChildContent", new RenderFragment(content => content.AddMarkupContent(0, "Persönlich")));
            group.CloseComponent();
        }));
        builder.CloseComponent();
    };

    [Inject] private ILogger<OptionsWindow> Logger { get; set; } = null!;
    [Inject] private IAccountManagement StateProvider { get; set; } = null!;
    [Inject] private IImageCacheService ImageCacheService { get; set; } = null!;
    [Inject] private Infrastructure.Service.IHelperService HelperService { get; set; } = null!;
    [Inject] private Infrastructure.Service.ICameraService CameraService { get; set; } = null!;
    [Inject] private SplashScreenHandler Splash { get; set; } = null!;
    [Inject] private ThemeFactory ThemesFactory { get; set; } = null!;
    [Inject] private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = null!;
    [Inject] private OptionsWindowHandler OptionsWindowHandling { get; set; } = null!;
    [Inject] private ClipboardService ClipboardService { get; set; } = null!;
    [Inject] private BasicObjectManager Bom { get; set; } = null!;
    [Inject] private ISeltavanClientClient SeltavanClient { get; set; } = null!;
    [Inject] private IJSRuntime Js { get; set; } = null!;

    // == Layout ==

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "id", Id);
        builder.AddAttribute(2, "class", "Sm-OptionsWindow");
        builder.OpenComponent<SmModalWindow>(3);
        // The title and the title-bar switch both follow controller state; TitleContent is null
        // whenever ShowSwitch is false, so no switch is drawn.
        builder.AddComponentParameter(4, "WindowTitle", OptionsDialogFlow.GetTitle(Controller.CompanyMode));
        builder.AddComponentParameter(5, "TitleContent", Controller.ShowSwitch ? LevelSwitch : null);
        builder.AddComponentParameter(6, "WindowIcon", "window_preferences.ico");
        builder.AddComponentParameter(7, "AllowCloseWindow", true);
        // The window's own close button goes through the same cancel path as the cancel button.
        builder.AddComponentParameter(8, "CloseRequested",
            EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelClickHandler));
        builder.AddComponentParameter(9, "Width", 600);
        builder.AddComponentParameter(10, "HeightWeb", "75%");
        builder.AddComponentParameter(11, "WindowContent", new RenderFragment(RenderWindowContent));
        builder.AddComponentParameter(12, "ButtonBar", new RenderFragment(RenderButtonBar));
        builder.AddComponentReferenceCapture(13, value => _baseWindow = (SmModalWindow)value);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderWindowContent(RenderTreeBuilder builder)
    {
        // Nothing is drawn before the modal reference exists or while the controller is still
        // opening, so the inner Options component is not created during that phase.
        if (_baseWindow == null || Controller.Opening)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "width: 100%; height: calc(100% - 40px); overflow-y: auto; overflow-x: hidden;");
        builder.OpenComponent<Options>(2);
        builder.AddComponentParameter(3, "ViewName", ViewName);
        builder.AddComponentParameter(4, "ChildClass", ChildClass);
        builder.AddComponentParameter(5, "ParentClass", ParentClass);
        builder.AddComponentParameter(6, "ViewQuery", ViewQuery);
        builder.AddComponentParameter(7, "GridViewSettingsChanged",
            EventCallback.Factory.Create<GridViewSettingsChangedEventArgs>(this, GridViewSettingsChangedHandler));
        // Keying on Generation makes Blazor discard and rebuild the Options component whenever the
        // controller changes the generation, instead of reusing the old instance with its internal
        // state. The captured reference then points to the new instance.
        builder.SetKey(Controller.Generation);
        builder.AddComponentReferenceCapture(8, value => GridViewSettings = (Options)value);
        builder.CloseComponent();
        builder.CloseElement();
    }

    private void RenderButtonBar(RenderTreeBuilder builder)
    {
        if (_baseWindow == null)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "display: flex; width: 100%; height: 40px; align-items: center;");
        // Buttons are laid out left to right as reset, accept and cancel; each gets its own outer
        // sequence number so their regions stay distinct.
        AddButton(builder, 2, "margin-right: 10px; margin-left: 10px;", "Zurücksetzen", "recycle.ico", OnRecycleClickHandler);
        AddButton(builder, 3, "margin-right: 10px; margin-left: 10px;", "Ok", "check.ico", OnAcceptClickHandler);
        AddButton(builder, 4, "margin-left: 10px;", "Abbrechen", "forbidden.ico", OnCancelClickHandler);
        builder.CloseElement();
    }

    private void AddButton(RenderTreeBuilder builder, int sequence, string style, string caption, string imageFile,
        Func<MouseEventArgs, Task> onClick)
    {
        // The region scopes the inner sequence numbers, so every button can reuse 0 to 10 without
        // clashing with the others when the tree is diffed.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", style);
        builder.OpenComponent<CoButton>(2);
        builder.AddComponentParameter(3, "Caption", caption);
        builder.AddComponentParameter(4, "ImageFile", imageFile);
        builder.AddComponentParameter(5, "Width", 150);
        builder.AddComponentParameter(6, "Height", 32);
        builder.AddComponentParameter(7, "ButtonIconPosition", IconPosition.Left);
        builder.AddComponentParameter(8, "ButtonTextPosition", TextPosition.Center);
        // Buttons are disabled while the controller is busy, which keeps a second click from
        // starting another operation.
        builder.AddComponentParameter(9, "Enabled", !Controller.Busy);
        builder.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseRegion();
    }

    // == Oeffentliche API ==

    public void ShowSettings()
    {
        // Calls made before the first render are ignored.
        if (_baseWindow != null)
            Controller.Open();
    }

    // == Eigenlogik ==

    private void ShowWindow()
    {
        // Visibility mirrors the shared OptionsWindowHandling state rather than being forced to
        // true.
        if (_baseWindow != null)
            _baseWindow.IsVisible = OptionsWindowHandling.IsShowing;
        StateHasChanged();
    }

    private Task CloseWindowAsync()
    {
        // Hides the window locally, then tells the shared handler that the dialog has closed.
        if (_baseWindow != null)
            _baseWindow.IsVisible = false;
        OptionsWindowHandling.Close();
        return Task.CompletedTask;
    }

    private async Task GridViewSettingsChangedHandler(GridViewSettingsChangedEventArgs args)
    {
        // Without a parent subscriber the change is dropped.
        if (GridViewSettingsChanged.HasDelegate)
            await GridViewSettingsChanged.InvokeAsync(args);
    }

    private Task OnCancelClickHandler(MouseEventArgs e)
    {
        // Does nothing before the modal reference is captured; otherwise the controller handles
        // the cancellation.
        return _baseWindow == null ? Task.CompletedTask : Controller.CancelAsync();
    }

    private async Task<string> CaptureThemeAtOpenAsync(string fallbackTheme)
    {
        try
        {
            // Reads the browser's current theme through the script function, and
            // ThemeNames.Resolve combines it with the fallback.
            var browserTheme = await JsRuntime.InvokeAsync<string>("themeChooser.getTheme");
            return ThemeNames.Resolve(fallbackTheme, browserTheme);
        }
        catch (JSDisconnectedException)
        {
            // A disconnected circuit or a failing script falls back to the given theme without
            // logging; only cancellation is logged.
            return fallbackTheme;
        }
        catch (JSException)
        {
            return fallbackTheme;
        }
        catch (OperationCanceledException ex)
        {
            Logger.LogDebug(ex, "Reading the browser theme during Optionen startup was canceled.");
            return fallbackTheme;
        }
    }

    private async Task RestoreBrowserThemeAsync(string theme)
    {
        // A null, empty or whitespace theme is skipped without calling the script.
        if (string.IsNullOrWhiteSpace(theme)) return;

        try
        {
            await JsRuntime.InvokeVoidAsync("themeChooser.setThemeAsync", theme);
        }
        catch (Exception ex) when (ex is JSException or OperationCanceledException)
        {
            // JS errors and cancellation are only logged at debug level and are not rethrown.
            Logger.LogDebug(ex, "Restoring the browser theme after cancelling Optionen failed.");
        }
    }

    private async Task<DialogResult> AskAsync(string text, MessageType type, MessageBoxButtons buttons)
    {
        // Without an SmMessageBox handler no prompt can be shown, so every question answers
        // Cancel.
        if (StateProvider.GetMessageBoxHandler() is not SmMessageBox messageBox)
            return DialogResult.Cancel;

        // The completion source turns the message box callbacks into an awaitable answer.
        // Asynchronous continuations keep the caller's code from running inline inside the message
        // box callback.
        var answer = new TaskCompletionSource<DialogResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        await messageBox.ShowMessageBoxAsync(
            text,
            type,
            buttons,
            null,
            result =>
            {
                // TrySetResult tolerates both callbacks firing: the first answer wins and any
                // later one is ignored.
                answer.TrySetResult(result);
                return Task.CompletedTask;
            },
            () =>
            {
                // The second callback carries no result, so it completes the answer with Cancel.
                answer.TrySetResult(DialogResult.Cancel);
            });
        // The answer comes from the completion source, not from the display call itself.
        return await answer.Task;
    }

    private Task OnRecycleClickHandler(MouseEventArgs e)
    {
        // Reset and accept are handled entirely by the controller, which reaches back through the
        // callbacks for prompts and re-rendering.
        return Controller.ResetAsync();
    }

    private Task OnAcceptClickHandler(MouseEventArgs e)
    {
        return Controller.AcceptAsync();
    }
}
