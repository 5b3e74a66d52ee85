/*
 * Wait overlay that appears after a set delay, shows either a skin-based card or an HTML template
 * in an iframe, and adds a cancel button after a further delay. Each ShowWindow call cancels the
 * timers of the previous show, picks a template state, raises a show generation counter and starts
 * new timers on a fresh cancellation source. In template mode, the iframe is wired to a JavaScript
 * module only after render, because the frame reference exists only then. The generation counters
 * drop any interop object that completes after the show it was created for has been replaced. If
 * template interop fails, the window falls back to the state returned by Fail().
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Telerik.Blazor.Components;
using PririDex.Common.Helpers;
using Telerik.SvgIcons;

namespace PririDex.SharedComponents.Controls.ViewWait
{
    public class ViewWaitWindow : WaitWindowBase
    {
        /// <summary>
        /// Owns the tokens for the current show's timers. It is replaced on every ShowWindow, and
        /// the disposed flag is checked before each cancel or dispose.
        /// </summary>
        private SeltavanCancellationTokenSource _cts = new SeltavanCancellationTokenSource();
        private bool _isVisible = false;
        private bool _isButtonVisible = false;
        private ViewWaitTemplateState _templateState = default;
        private ElementReference _templateFrame = default;
        private Microsoft.JSInterop.IJSObjectReference? _templateModule = null;
        private Microsoft.JSInterop.IJSObjectReference? _templateInterop = null;
        private Microsoft.JSInterop.DotNetObjectReference<ViewWaitWindow>? _templateDotNetReference = null;
        /// <summary>
        /// Generation the live _templateInterop belongs to. -1 means none, which forces
        /// OnAfterRenderSafeAsync to build one on the next visible template render.
        /// </summary>
        private int _templateInteropGeneration = -1;
        /// <summary>
        /// Raised once per ShowWindow. Async work captures it and gives up when it no longer
        /// matches, which marks its result as belonging to a replaced show.
        /// </summary>
        private int _templateShowGeneration = 0;

        [Inject] private IServiceProvider ServiceProvider { get; set; } = default!;
        [Inject] private PririDex.Common.Icons.IImageCacheService ImageCacheService { get; set; } = default!;
        [Inject] private PririDex.Infrastructure.Service.IHelperService HelperService { get; set; } = default!;
        [Inject] private PririDex.Infrastructure.Service.ICameraService CameraService { get; set; } = default!;
        [Inject] private PririDex.SharedComponents.Loading.SplashScreenHandler Splash { get; set; } = default!;
        [Inject] private PririDex.Common.Logging.MemoryLogger Logger { get; set; } = default!;
        [Inject] private PririDex.Common.DisplaySettings.ThemeFactory ThemesFactory { get; set; } = default!;
        [Inject] private PririDex.SharedComponents.Application.MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = default!;
        [Inject] private PririDex.SharedComponents.DisplaySettings.OptionsWindowHandler OptionsWindowHandling { get; set; } = default!;
        [Inject] private PririDex.SharedComponents.Services.ClipboardService ClipboardService { get; set; } = default!;
        [Inject] private PririDex.Common.Objects.Seltavan.BasicObjectManager Bom { get; set; } = default!;
        [Inject] private PririDex.Common.Infrastructure.ISeltavanClientClient SeltavanClient { get; set; } = default!;
        [Inject] private Microsoft.JSInterop.IJSRuntime Js { get; set; } = default!;

        /// <summary>Optional custom skin. Defaults to ViewWaitSkin.Default.</summary>
        [Parameter] public ViewWaitSkin Skin { get; set; } = ViewWaitSkin.Default;

        /// <summary>Delay before the window becomes visible. Default: zero (shown immediately).</summary>
        [Parameter] public TimeSpan Delay { get; set; } = TimeSpan.Zero;

        /// <summary>Additional delay after Delay before the cancel button becomes visible.</summary>
        [Parameter] public TimeSpan DelayButton { get; set; } = TimeSpan.FromSeconds(7);

        /// <summary>Text displayed below the spinner icon.</summary>
        [Parameter] public string Text { get; set; } = "Bitte warten...";

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            if (_isVisible)
            {
                __builder.OpenElement(0, "div");
                __builder.AddAttribute(1, "class", "sm-viewwait " + Skin.RootCssClass + " " + Class);
                __builder.AddAttribute(2, "b-h9g7ox5rbd");
                __builder.AddMarkupContent(3, "<div class=\"sm-viewwait-overlay k-loader-container-overlay\" b-h9g7ox5rbd></div>");

                // Template mode renders only the overlay and iframe, and the cancel button is
                // drawn by the JS module inside the frame, not by this markup.
                if (ShouldUseTemplate)
                {
                    __builder.OpenElement(4, "iframe");
                    __builder.AddAttribute(5, "class", "sm-viewwait-template-frame");
                    __builder.AddAttribute(6, "srcdoc", _templateState.Html);
                    // allow-same-origin without allow-scripts stops the template's own scripts
                    // from running, while the parent page's module can still reach the frame's
                    // document.
                    __builder.AddAttribute(7, "sandbox", "allow-same-origin");
                    __builder.AddAttribute(8, "title", "Ansicht wird geladen");
                    __builder.AddAttribute(9, "b-h9g7ox5rbd");
                    // The captured reference is filled only during render. That is why interop is
                    // set up in OnAfterRenderSafeAsync and not in ShowWindow.
                    __builder.AddElementReferenceCapture(10, __value => {
 _templateFrame = __value; }
);
                    __builder.CloseElement();
                }
                else
                {
                    if (Skin.BackdropComponent is not null)
                    {
                        __builder.OpenComponent<DynamicComponent>(11);
            __builder.AddComponentParameter(12, "Type", Skin.BackdropComponent);
            __builder.CloseComponent();
          }
                    __builder.OpenElement(13, "div");
                    __builder.AddAttribute(14, "class", "sm-viewwait-card");
                    __builder.AddAttribute(15, "b-h9g7ox5rbd");

                    // Emblem
                    __builder.OpenComponent<DynamicComponent>(16);
                    __builder.AddComponentParameter(17, "Type", Skin.EmblemComponent);
                    __builder.CloseComponent();
                    __builder.AddMarkupContent(18, "\r\n                ");

                    // Text
                    __builder.OpenElement(19, "div");
                    __builder.AddAttribute(20, "class", "sm-viewwait-text");
                    __builder.AddAttribute(21, "b-h9g7ox5rbd");
                    __builder.AddContent(22, _displayText);
                    __builder.AddMarkupContent(23, "<span class=\"sm-viewwait-dots\" b-h9g7ox5rbd><span b-h9g7ox5rbd>.</span><span b-h9g7ox5rbd>.</span><span b-h9g7ox5rbd>.</span></span>");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(24, "\r\n                ");

                    // Animated progress bar
                    __builder.AddMarkupContent(25, "<div class=\"sm-viewwait-track\" b-h9g7ox5rbd><div class=\"sm-viewwait-bar\" b-h9g7ox5rbd></div></div>");

                    // Cancel button
                    if (Skin.ShowCancelButton &&  _isButtonVisible)
            {
                        __builder.OpenElement(26, "button");
                        __builder.AddAttribute(27, "type", "button");
                        __builder.AddAttribute(28, "class", "sm-viewwait-cancel");
                        __builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelClicked));
                        __builder.AddAttribute(30, "b-h9g7ox5rbd");
                        __builder.AddContent(31, "Abbrechen");
                        __builder.CloseElement();
                    }

                    __builder.CloseElement(); // card
                }

                __builder.CloseElement(); // wrapper div
            }
        }

        /// <summary>
        /// Read from the state chosen for the current show, so it can change between shows or after
        /// a failure.
        /// </summary>
        private bool ShouldUseTemplate => _templateState.ShouldUseTemplate;
        private string _displayText => ViewWaitTemplateState.NormalizeText(Text);

        // -----------------------------------------------------------------
        // Programmatic control API
        // -----------------------------------------------------------------

        /// <summary>Configure visibility timing before calling ShowWindow().</summary>
        public void ConfigureDelays(TimeSpan? delay, TimeSpan? delayButton)
        {
            if (delay.HasValue) Delay = delay.Value;
            if (delayButton.HasValue) DelayButton = delayButton.Value;
        }

        /// <summary>Update the display text, e.g. to show scan progress.</summary>
        public void SetText(string text)
        {
            // Sends the new text to a live template without awaiting it. If no interop exists yet,
            // the text is passed in later by createViewWaitTemplate.
            Text = text;
            _ = UpdateTemplateTextAsync();
            StateHasChanged();
        }

        /// <summary>Shows the window with a custom message. Cancels any previously running timers first.</summary>
        public void ShowWindow(string text)
        {
            Text = text;
            ShowWindow();
        }

        public override void ShowWindow()
        {
            // Cancels and disposes the previous source so its pending timers stop before new ones
            // start. _isVisible and _isButtonVisible are not cleared, so calling this while
            // already shown keeps the window up.
            if (!_cts.IsDisposedCalled)
            {
                _cts.Cancel();
                _cts.Dispose();
            }
            // The template is chosen before the generation is raised, so the new generation always
            // refers to this state. The raised counter then differs from
            // _templateInteropGeneration and forces a new interop after render.
            SelectTemplateForShow();
            _templateShowGeneration++;
            _cts = new SeltavanCancellationTokenSource();
            _ = DelayAndShowAsync(_cts.Token);
            // In template mode the timer still runs when the skin hides its button, because the
            // template shows its own cancel control through setCancelVisible.
            if (Skin.ShowCancelButton || ShouldUseTemplate)
                _ = DelayAndShowButtonAsync(_cts.Token);
        }

        private void SelectTemplateForShow()
        {
            _templateState = ViewWaitTemplateState.Select(ServiceProvider);
        }

        /// <summary>Cancels any pending show timers and immediately hides the window.</summary>
        public override void CancelShowWindow()
        {
            try
            {
                // Cancels without disposing, so a later ShowWindow can still dispose this source.
                // A race with disposal is absorbed by the catch below.
                if (!_cts.IsDisposedCalled)
                    _cts.Cancel();
            }
            catch (ObjectDisposedException) { }

            _isVisible = false;
            _isButtonVisible = false;
            _ = DisposeTemplateInteropAsync();
            // Goes through InvokeAsync so the method can be called from code that is not on the
            // renderer's context.
            _ = InvokeAsync(StateHasChanged);
        }

        // -----------------------------------------------------------------
        // Private
        // -----------------------------------------------------------------

        private async Task CancelClicked()
        {
            if (!_cts.IsDisposedCalled)
                await _cts.CancelAsync();
            _isVisible = false;
            _isButtonVisible = false;
            await DisposeTemplateInteropAsync();
            await InvokeAsync(StateHasChanged);
        }

        private async Task DelayAndShowAsync(System.Threading.CancellationToken token)
        {
            try
            {
                // A zero Delay completes at once, so the window turns visible right after
                // ShowWindow. The IsCancellationRequested check covers cancellation that arrives
                // after the delay ends.
                await Task.Delay(Delay, token);
                if (token.IsCancellationRequested) return;
                _isVisible = true;
                await InvokeAsync(StateHasChanged);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception) { }
        }

        private async Task DelayAndShowButtonAsync(System.Threading.CancellationToken token)
        {
            try
            {
                await Task.Delay(Delay.Add(DelayButton), token);
                if (token.IsCancellationRequested) return;
                _isButtonVisible = true;
                // Pushes the new button state into a live template. If the interop is not created
                // yet, createViewWaitTemplate receives _isButtonVisible directly.
                await UpdateTemplateCancelVisibilityAsync(true);
                await InvokeAsync(StateHasChanged);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception) { }
        }

        protected override async Task OnAfterRenderSafeAsync(bool firstRender)
        {
            await base.OnAfterRenderSafeAsync(firstRender);

            // Builds interop only once per show. A render within the same show finds the
            // generations equal and skips this block.
            if (_isVisible && ShouldUseTemplate && _templateInteropGeneration != _templateShowGeneration)
            {
                await InitializeTemplateInteropAsync(_templateShowGeneration);
            }
        }

        [Microsoft.JSInterop.JSInvokable]
        public Task OnTemplateCancelAsync() => CancelClicked();

        private async Task InitializeTemplateInteropAsync(int showGeneration)
        {
            try
            {
                // Removes any interop from an earlier show first. If a newer show started while
                // that awaited, this call returns early.
                await DisposeTemplateInteropAsync();
                if (showGeneration != _templateShowGeneration || !ShouldUseTemplate)
                {
                    return;
                }

                // The module is imported once per component and reused across shows. Only the
                // per-show interop object is recreated.
                _templateModule ??= await JsRuntime.InvokeAsync<Microsoft.JSInterop.IJSObjectReference>(
                    "import",
                    "./_content/PririDex.SharedComponents/Controls/ViewWait/ViewWaitWindow.razor.js");

                _templateDotNetReference ??= Microsoft.JSInterop.DotNetObjectReference.Create(this);
                var interop = await _templateModule.InvokeAsync<Microsoft.JSInterop.IJSObjectReference>(
                    "createViewWaitTemplate",
                    new object?[] { _templateFrame, _templateDotNetReference, _displayText, _isButtonVisible });

                // Checked again after the awaited create, because the show may have been replaced,
                // hidden or switched out of template mode meanwhile. The new object is then
                // disposed instead of stored.
                if (showGeneration != _templateShowGeneration || !_isVisible || !ShouldUseTemplate)
                {
                    await DisposeTemplateInteropObjectAsync(interop);
                    return;
                }

                _templateInterop = interop;
                _templateInteropGeneration = showGeneration;
            }
            catch (Exception ex)
            {
                await FailTemplateModeAsync("Wait template initialization failed: " + ex.Message, showGeneration);
            }
        }

        private async Task UpdateTemplateTextAsync()
        {
            var interop = _templateInterop;
            // The generation is captured before the await so a failure is blamed on the show that
            // issued the call, not on a later one.
            var showGeneration = _templateInteropGeneration;
            if (interop is null || !ShouldUseTemplate)
            {
                return;
            }

            try
            {
                await interop.InvokeVoidAsync("setText", _displayText);
            }
            catch (Exception ex)
            {
                await FailTemplateModeAsync("Wait template text update failed: " + ex.Message, showGeneration);
            }
        }

        private async Task UpdateTemplateCancelVisibilityAsync(bool isVisible)
        {
            var interop = _templateInterop;
            var showGeneration = _templateInteropGeneration;
            if (interop is null || !ShouldUseTemplate)
            {
                return;
            }

            try
            {
                await interop.InvokeVoidAsync("setCancelVisible", isVisible);
            }
            catch (Exception ex)
            {
                await FailTemplateModeAsync("Wait template cancel update failed: " + ex.Message, showGeneration);
            }
        }

        private async Task FailTemplateModeAsync(string message, int showGeneration)
        {
            // Acts only once per template state and only for the current visible show, so errors
            // from a stale or hidden show do not change the mode.
            if (_templateState.HasFailed || showGeneration != _templateShowGeneration || !_isVisible)
            {
                return;
            }

            // Swaps in the failed state and re-renders, so the next render follows whatever
            // ShouldUseTemplate that state reports.
            _templateState = _templateState.Fail();
            Common.Logging.Log4NetLogger.Info(typeof(ViewWaitWindow), message);
            await DisposeTemplateInteropAsync();
            await InvokeAsync(StateHasChanged);
        }

        private async Task DisposeTemplateInteropAsync()
        {
            // The field and generation are cleared before the await, so a parallel call sees null
            // and does not dispose the same object twice. The -1 lets the next render rebuild
            // interop.
            var interop = _templateInterop;
            _templateInterop = null;
            _templateInteropGeneration = -1;
            if (interop is null)
            {
                return;
            }

            await DisposeTemplateInteropObjectAsync(interop);
        }

        private static async Task DisposeTemplateInteropObjectAsync(Microsoft.JSInterop.IJSObjectReference interop)
        {
            try
            {
                // Asks the JS side to release its own resources first, then frees the .NET handle.
                // Each step has its own try, so the second still runs when the first throws.
                await interop.InvokeVoidAsync("dispose");
            }
            catch
            {
                // The page or JS module may already be gone during unload.
            }

            try
            {
                await interop.DisposeAsync();
            }
            catch
            {
                // Disposal during unload can race with closed circuits or disposed iframes.
            }
        }

        protected override async ValueTask DisposeAsyncCore(bool disposing)
        {
            if (disposing)
            {
                // Stops the timers so no delayed callback calls StateHasChanged on a disposed
                // component.
                if (!_cts.IsDisposedCalled)
                {
                    await _cts.CancelAsync();
                    _cts.Dispose();
                }
                await DisposeTemplateInteropAsync();
                // Disposing the .NET reference prevents JS from calling OnTemplateCancelAsync
                // after disposal.
                _templateDotNetReference?.Dispose();
                _templateDotNetReference = null;
                if (_templateModule is not null)
                {
                    try
                    {
                        await _templateModule.DisposeAsync();
                    }
                    catch
                    {
                        // The JS runtime may be disconnected while the SignalR circuit is shutting down.
                    }

                    _templateModule = null;
                }
            }
            await base.DisposeAsyncCore(disposing);
        }
    }
}
