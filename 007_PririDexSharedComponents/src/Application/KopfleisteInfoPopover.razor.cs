using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

using PririDex.Common.Logging;

using Telerik.Blazor.Components;
using Telerik.SvgIcons;
using Exception = System.Exception;

namespace PririDex.SharedComponents.Application;

/// <summary>
/// Info button of the kopfleiste with an inline popover text.
///
/// The text is rendered as a plain block inside the <c>sm-kopfleiste-infogroup</c>
/// wrapper and toggled with a single Boolean. Pointer or focus entering the wrapper
/// opens it; pointer and focus leaving start a short grace delay that a re-entering
/// pointer or focus cancels again; a press outside the wrapper or Escape closes it
/// immediately.
/// </summary>
public class KopfleisteInfoPopover : Core.SeltavanComponentBase
{
    [Inject]
    private Common.Icons.IImageCacheService ImageCacheService { get; set; } = null!;

    [Inject]
    private Infrastructure.Service.IHelperService HelperService { get; set; } = null!;

    [Inject]
    private Infrastructure.Service.ICameraService CameraService { get; set; } = null!;

    [Inject]
    private Loading.SplashScreenHandler Splash { get; set; } = null!;

    [Inject]
    private Common.Logging.MemoryLogger Logger { get; set; } = null!;

    [Inject]
    private Common.DisplaySettings.ThemeFactory ThemesFactory { get; set; } = null!;

    [Inject]
    private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = null!;

    [Inject]
    private DisplaySettings.OptionsWindowHandler OptionsWindowHandling { get; set; } = null!;

    [Inject]
    private Services.ClipboardService ClipboardService { get; set; } = null!;

    [Inject]
    private Common.Objects.Seltavan.BasicObjectManager Bom { get; set; } = null!;

    [Inject]
    private Common.Infrastructure.ISeltavanClientClient SeltavanClient { get; set; } = null!;

    [Inject]
    private IJSRuntime Js { get; set; } = null!;

    /// <summary>
    /// Markup text of the popover; filled fresh on every opening.
    /// </summary>
    private string _text = string.Empty;
    /// <summary>
    /// The wrapper element with infogroup; a press outside of it closes the popover.
    /// </summary>
    private ElementReference _group;

    /// <summary>
    /// The info button; focused again on an Escape close so keyboard users do not
    /// get stuck on a closed popover.
    /// </summary>
    private ElementReference _button;

    /// <summary>
    /// True while the popover text is displayed.
    /// </summary>
    private bool _open;

    /// <summary>
    /// Auto-close of state-forced openings (<see cref="ShowForAsync"/>);
    /// cancelled again by every regular interaction with the popover.
    /// </summary>
    private CancellationTokenSource? _autoClose;

    /// <summary>
    /// The imported kopfleiste script module.
    /// </summary>
    private IJSObjectReference? _module;

    /// <summary>
    /// Reference handed to the script for the outside-press callback.
    /// </summary>
    private DotNetObjectReference<KopfleisteInfoPopover>? _self;

    /// <summary>
    /// Set by disposal; blocks async work which started before the disposal ran.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Milliseconds between pointer and focus leaving and the popover closing.
    /// </summary>
    private const int HoverCloseDelayMilliseconds = 250;

    /// <summary>
    /// True while the pointer is anywhere on the infogroup.
    /// </summary>
    private bool _pointerInside;

    /// <summary>
    /// True while focus is anywhere in the infogroup; together with
    /// <see cref="_pointerInside"/> it keeps the popover open while either of the two
    /// is still inside.
    /// </summary>
    private bool _focusInside;

    /// <summary>
    /// Counter of open and close requests; an opening whose text is still building
    /// gives way to a later request.
    /// </summary>
    private int _openRequest;

    /// <summary>
    /// Pending close after pointer and focus have left; set to null by every
    /// intervening interaction.
    /// </summary>
    private CancellationTokenSource? _hoverClose;

    /// <summary>
    /// Callback for the text content of the popover.
    /// </summary>
    [Parameter]
    public Func<Task<string>>? TextProvider { get; set; }

    /// <summary>
    /// Raised when the info button is clicked.
    /// </summary>
    [Parameter]
    public EventCallback AboutRequested { get; set; }

    /// <summary>
    /// Renders the infogroup with the info button and, while open, the popover text.
    /// </summary>
    /// <param name="builder">
    /// The <see cref="RenderTreeBuilder"/>.
    /// </param>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sm-kopfleiste-infogroup");
        builder.AddAttribute(2, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDown));
        builder.AddAttribute(3, "onmouseenter", EventCallback.Factory.Create<MouseEventArgs>(this, OnPointerEnterAsync));
        builder.AddAttribute(4, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, OnPointerLeave));
        builder.AddAttribute(5, "onfocusin", EventCallback.Factory.Create<FocusEventArgs>(this, OnFocusInAsync));
        builder.AddAttribute(6, "onfocusout", EventCallback.Factory.Create<FocusEventArgs>(this, OnFocusOut));
        builder.AddElementReferenceCapture(7, group => _group = group);

        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "type", "button");
        builder.AddAttribute(10, "class", "k-button k-button-md k-button-flat k-button-flat-base sm-kopfleiste-info");
        builder.AddAttribute(11, "aria-label", "Über MIROVIO-Soft");
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAboutClickedAsync));
        builder.AddElementReferenceCapture(13, button => _button = button);
        builder.OpenComponent<TelerikSvgIcon>(14);
        builder.AddComponentParameter(15, "Icon", SvgIcon.InfoCircle);
        builder.CloseComponent();
        builder.CloseElement();

        if (_open)
        {
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "sm-kopfleiste-popover");
            builder.AddAttribute(18, "role", "dialog");
            builder.AddAttribute(19, "aria-label", "Info");
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "sm-kopfleiste-popover-text");
            builder.AddContent(22, new MarkupString(_text));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Opens the text without interaction and closes it again after the given time,
    /// unless a regular interaction has taken over in the meantime.
    /// </summary>
    /// <param name="milliseconds">
    /// The milliseconds.
    /// </param>
    /// <returns>
    /// The <see cref="Task"/>.
    /// </returns>
    public async Task ShowForAsync(int milliseconds)
    {
        // A previous forced opening is cancelled first so only the newest duration applies.
        CancelAutoClose();
        CancellationTokenSource autoClose = new();
        _autoClose = autoClose;
        await OpenAsync();
        // The close timer runs unawaited so the caller returns once the text is shown.
        _ = CloseAfterAsync(milliseconds, autoClose);
    }

    /// <summary>
    /// Waits for the given time and closes the text, unless the auto-close was
    /// cancelled or replaced or the component was disposed.
    /// </summary>
    /// <param name="milliseconds">
    /// The milliseconds.
    /// </param>
    /// <param name="autoClose">
    /// The <see cref="CancellationTokenSource"/>.
    /// </param>
    /// <returns>
    /// The <see cref="Task"/>.
    /// </returns>
    private async Task CloseAfterAsync(int milliseconds, CancellationTokenSource autoClose)
    {
        try
        {
            await Task.Delay(milliseconds, autoClose.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancelled by interaction.
            return;
        }

        // Comparing with the current source drops a delay that a later ShowForAsync replaced, even
        // if its own token was never cancelled.
        if (!_disposed && _autoClose == autoClose)
        {
            await InvokeAsync(() => CloseAsync(false));
        }
    }

    /// <summary>
    /// True while the pointer or focus is inside the infogroup.
    /// </summary>
    private bool IsPresent
        => _pointerInside || _focusInside;

    /// <summary>
    /// Opens the text when the pointer enters the infogroup.
    /// </summary>
    /// <returns>
    /// The <see cref="Task"/>.
    /// </returns>
    private Task OnPointerEnterAsync()
    {
        _pointerInside = true;
        return OnPresenceAsync();
    }

    /// <summary>
    /// Opens the text when focus enters the infogroup.
    /// </summary>
    /// <returns>
    /// The <see cref="Task"/>.
    /// </returns>
    private Task OnFocusInAsync()
    {
        _focusInside = true;
        return OnPresenceAsync();
    }

    /// <summary>
    /// Pointer left: schedules the close if focus is not inside either.
    /// </summary>
    private void OnPointerLeave()
    {
        _pointerInside = false;
        ScheduleCloseWhenAbsent();
    }

    /// <summary>
    /// Focus left: schedules the close if the pointer is not inside either.
    /// </summary>
    private void OnFocusOut()
    {
        _focusInside = false;
        ScheduleCloseWhenAbsent();
    }

    /// <summary>
    /// Cancels pending closes and opens the text if it is not open yet.
    /// </summary>
    /// <returns>
    /// The <see cref="Task"/>.
    /// </returns>
    private async Task OnPresenceAsync()
    {
        CancelHoverClose();
        // A regular interaction supersedes a state that was forced open
        // (ShowForAsync) and expires on its own.
        CancelAutoClose();
        if (!_open)
        {
            await OpenAsync(whileHovered: true);
        }
    }

    /// <summary>
    /// Starts the leave grace if neither pointer nor focus is inside, the text is
    /// open and no auto-close is running.
    /// </summary>
    private void ScheduleCloseWhenAbsent()
    {
        CancelHoverClose();
        // While a forced opening is pending, its own timer decides the close, so leaving does not
        // start a second one.
        if (!IsPresent && _open && _autoClose is null)
        {
            CancellationTokenSource hoverClose = new();
            _hoverClose = hoverClose;
            _ = CloseAfterLeaveAsync(hoverClose);
        }
    }

    /// <summary>
    /// Waits out the leave grace and closes the text, unless the grace was cancelled
    /// or pointer or focus came back in the meantime. Focus is not returned to the
    /// trigger.
    /// </summary>
    /// <param name="hoverClose">
    /// The <see cref="CancellationTokenSource"/>.
    /// </param>
    /// <returns>
    /// The <see cref="Task"/>.
    /// </returns>
    private async Task CloseAfterLeaveAsync(CancellationTokenSource hoverClose)
    {
        try
        {
            await Task.Delay(HoverCloseDelayMilliseconds, hoverClose.Token);
        }
        catch (OperationCanceledException)
        {
            // A regular interaction has overtaken the closing - for example a
            // returning pointer or focus.
            return;
        }

        // Presence is checked again because a returning pointer or focus may not have cancelled
        // this grace before the delay ran out.
        if (!_disposed && _hoverClose == hoverClose && !IsPresent)
        {
            await InvokeAsync(() => CloseAsync(false));
        }
    }

    /// <summary>
    /// Cancels a pending leave close.
    /// </summary>
    private void CancelHoverClose()
    {
        _hoverClose?.Cancel();
        _hoverClose = null;
    }

    // ----- opening and closing without popover component --------------------------------------------------------------------------------------------------------

    /// <summary>
    /// Opens the inline popover: first the text is built, then the block is shown and
    /// the outside-press watch is started. An opening that was overtaken by a later
    /// request while its text was building is dropped.
    /// </summary>
    /// <param name="whileHovered">
    /// True for interaction-driven openings: if pointer and focus have left while the
    /// text was building, the text is not shown.
    /// </param>
    /// <returns>
    /// The <see cref="Task"/>.
    /// </returns>
    private async Task OpenAsync(bool whileHovered = false)
    {
        // Each opening takes a new number; any later open, close or disposal raises the counter,
        // so this opening can tell after the await whether it was overtaken.
        int request = ++_openRequest;
        try
        {
            // A missing provider yields an empty text, and the popover still opens.
            _text = TextProvider is null ? string.Empty : await TextProvider();
        }
        catch (Exception exceptionError)
        {
            // No text then, but the popover still opens.
            Log4NetLogger.Debug(typeof(KopfleisteInfoPopover), "Composing the info text failed", exceptionError);
            _text = string.Empty;
        }

        // Example: hover opens as request 3, the pointer leaves and Escape closes as request 4
        // before the text arrives; 3 no longer matches and nothing is shown.
        if (_disposed || request != _openRequest || (whileHovered && !IsPresent))
        {
            return;
        }

        _open = true;
        // The block must be rendered before the outside watch starts, so the script finds the
        // wrapper that is now open.
        StateHasChanged();
        await WatchOutsidePressAsync();
    }

    /// <summary>
    /// Closes the inline text and ends the outside-press watch. With
    /// <paramref name="restoreFocus"/> focus goes back to the info button.
    /// </summary>
    /// <param name="restoreFocus">
    /// The restore Focus.
    /// </param>
    /// <returns>
    /// The <see cref="Task"/>.
    /// </returns>
    private async Task CloseAsync(bool restoreFocus = false)
    {
        // Every closing overtakes the pending opening: the text that is still
        // being built must not open the inline block afterwards.
        ++_openRequest;
        // The counter is raised before this early return so that a close during a still-building
        // opening cancels that opening as well.
        if (!_open)
        {
            return;
        }

        _open = false;
        StateHasChanged();

        if (_module is not null)
        {
            try
            {
                // The watch is ended after the render so no further outside press is reported for
                // a block that is gone.
                await _module.InvokeVoidAsync("unwatchOutsidePress", Id);
            }
            catch (Exception exception) when (exception is JSException or OperationCanceledException or JSDisconnectedException)
            {
                // The circuit is already gone.
            }
        }

        if (restoreFocus)
        {
            await _button.FocusAsync();
        }
    }

    /// <summary>
    /// Imports the kopfleiste script if needed and starts watching for presses
    /// outside the infogroup while the text is open.
    /// </summary>
    /// <returns>
    /// The <see cref="Task"/>.
    /// </returns>
    private async Task WatchOutsidePressAsync()
    {
        try
        {
            if (_module is null)
            {
                IJSObjectReference module = await Js.InvokeAsync<IJSObjectReference>(
                    "import",
                    "./_content/PririDex.SharedComponents/kopfleiste.js");
                // A module that arrives after disposal would never be released otherwise, so it is
                // disposed here instead of stored.
                if (_disposed)
                {
                    // Disposed while the module was importing.
                    await Core.JsInteropDisposer.DisposeReferenceAsync(module);
                    return;
                }

                _module = module;
            }

            // Closed again while the module was importing; the script would then keep
            // the reference to this instance until the circuit ends.
            if (_disposed || !_open)
            {
                return;
            }

            // One reference is created and reused for every opening; it is released only on
            // disposal.
            _self ??= DotNetObjectReference.Create(this);
            await _module.InvokeVoidAsync("watchOutsidePress", Id, _group, _self);
        }
        catch (Exception exception) when (exception is JSException or OperationCanceledException or JSDisconnectedException)
        {
            // No outside watch; the user-facing close paths stay available.
        }
    }

    /// <summary>
    /// Called from the script on a press outside of the infogroup.
    /// </summary>
    /// <returns>
    /// The <see cref="Task"/>.
    /// </returns>
    [JSInvokable]
    public Task OnOutsidePress()
    {
        // An outside press overtakes a running auto-close.
        CancelAutoClose();
        // After disposal no render is queued; the auto-close is still cancelled so its timer
        // stops.
        return _disposed ? Task.CompletedTask : InvokeAsync(() => CloseAsync());
    }

    /// <summary>
    /// Escape: closes the popover and brings focus back to the info button.
    /// </summary>
    /// <param name="args">
    /// The <see cref="KeyboardEventArgs"/>.
    /// </param>
    /// <returns>
    /// The <see cref="Task"/>.
    /// </returns>
    private async Task OnKeyDown(KeyboardEventArgs args)
    {
        if (args.Key == "Escape")
        {
            CancelAutoClose();
            CancelHoverClose();
            // Focus returns to the button only if something was actually open, so Escape on a
            // closed popover does not move focus.
            await CloseAsync(restoreFocus: _open);
        }
    }

    /// <summary>
    /// Click on the info button: closes the text and raises <see cref="AboutRequested"/>.
    /// </summary>
    /// <returns>
    /// The <see cref="Task"/>.
    /// </returns>
    private async Task OnAboutClickedAsync()
    {
        CancelAutoClose();
        CancelHoverClose();
        // The popover closes before AboutRequested is raised so the text does not stay open over
        // what the handler shows.
        await CloseAsync();
        await AboutRequested.InvokeAsync();
    }

    /// <summary>
    /// Cancels a running auto-close.
    /// </summary>
    private void CancelAutoClose()
    {
        _autoClose?.Cancel();
        _autoClose = null;
    }

    /// <summary>
    /// Asynchronous release: cancels pending work, ends the outside watch and
    /// releases the script module and the callback reference.
    /// </summary>
    /// <param name="disposing">
    /// The disposing.
    /// </param>
    /// <returns>
    /// The <see cref="ValueTask"/>.
    /// </returns>
    protected override async ValueTask DisposeAsyncCore(bool disposing)
    {
        if (disposing)
        {
            // The flag is set before any await so pending openings and timers already see the
            // disposal.
            _disposed = true;

            // Any running opening must not open anything after disposal.
            ++_openRequest;

            // Timers are cancelled and do not refer to the disposed instance any more.
            CancelAutoClose();
            CancelHoverClose();

            if (_module is not null)
            {
                try
                {
                    await _module.InvokeVoidAsync("unwatchOutsidePress", Id);
                }
                catch (Exception exception) when (exception is JSException or OperationCanceledException or JSDisconnectedException)
                {
                    // The circuit is already gone.
                }

                // The watch is ended before the module is released, since ending it needs the
                // module.
                await Core.JsInteropDisposer.DisposeReferenceAsync(_module);
                _module = null;
            }

            // The callback reference is released last, after the script no longer holds it for the
            // watch.
            _self?.Dispose();
            _self = null;
        }

        await base.DisposeAsyncCore(disposing);
    }

    /// <summary>
    /// The method <see cref="Dispose(bool)"/>.
    /// </summary>
    /// <param name="disposing">
    /// The disposing.
    /// </param>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _disposed = true;
            // The synchronous path repeats the cancellation steps but cannot await the script
            // calls, so the outside watch is not ended here.
            ++_openRequest;
            CancelAutoClose();
            CancelHoverClose();
        }

        base.Dispose(disposing);
    }
}
