/*
 * Shows a loading overlay only after a short delay, and a cancel button after a longer one, so
 * that quick operations never show it. ShowWindow replaces the shared cancellation source and
 * starts two timers bound to its token. CancelShowWindow, the cancel button and disposal cancel
 * that token, so pending timers end without setting their flags. The flags _isVisible and
 * _isButtonVisible drive BuildRenderTree, and each change to them is followed by a re-render
 * through InvokeAsync. On initialization a central instance registers itself as the wait window
 * with the injected account-management service.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

using PririDex.Common.Dialog;
using PririDex.Common.Helpers;
using PririDex.Common.Identity;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;

using System;
using System.Threading;
using System.Threading.Tasks;

using Telerik.Blazor.Components;
using Exception = System.Exception;

namespace PririDex.SharedComponents.Controls;


public class WaitWindow : WaitWindowBase
{
    private bool _isVisible;
    private bool _isButtonVisible;
    /// <summary>
    /// Shared by the timers started since the last ShowWindow; replacing it detaches older timers
    /// from later calls.
    /// </summary>
    private SeltavanCancellationTokenSource _cts = new();

    [Inject]
    private IAccountManagement StateProvider { get; set; }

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

    [Parameter]
    public TimeSpan Delay { get; set; } = TimeSpan.FromMilliseconds(750);

    [Parameter]
    public TimeSpan DelayButton { get; set; } = TimeSpan.FromSeconds(7);

    [Parameter]
    public bool CentralWaiter { get; set; } = true;

    [Parameter]
    public string Text { get; set; } = "Bitte warten...";

    [Parameter]
    public bool UseStateProvider { get; set; } = true;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // Until the first delay elapses nothing is rendered at all, so the overlay is absent
        // rather than hidden.
        if (_isVisible)
        {
            __builder.OpenComponent<TelerikLoaderContainer>(0);
            __builder.AddComponentParameter(1, "Class", Class);
            __builder.AddComponentParameter(2, "Visible", _isVisible);
            __builder.AddComponentParameter(3, "Text", "Bitte warten...");
            __builder.AddAttribute(4, "Template", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) =>
            {
                __builder2.OpenElement(5, "div");
                __builder2.AddAttribute(6, "class", "k-loader-container-inner k-loader-container-panel");
                __builder2.OpenComponent<TelerikLoader>(7);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(8, "\r\n                ");
                __builder2.OpenElement(9, "div");
                __builder2.OpenElement(10, "span");
                __builder2.AddContent(11, Text);
                __builder2.CloseElement();
                // With the defaults the button appears 750 ms + 7 s = 7.75 s after ShowWindow.
                if (_isButtonVisible)
                {
                    __builder2.OpenElement(12, "div");
                    __builder2.AddAttribute(13, "class", "mt-3");
                    __builder2.OpenElement(14, "button");
                    __builder2.AddAttribute(15, "class", "btn btn-primary");
                    __builder2.AddAttribute(16, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, CancelClicked));
                    __builder2.AddContent(17, "Abbrechen");
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                __builder2.CloseElement();
                __builder2.CloseElement();
            }));
            __builder.CloseComponent();
        }
    }

    /// <summary>
    /// A null argument keeps the current value, so either delay can be changed on its own. Timers
    /// that are already running keep the delays they read when they started.
    /// </summary>
    public void ConfigureDelays(TimeSpan? delay, TimeSpan? delayButton)
    {
        if (delay.HasValue)
        {
            Delay = delay.Value;
        }
        if (delayButton.HasValue)
        {
            DelayButton = delayButton.Value;
        }
    }

    public void SetText(string text)
    {
        Text = text;
        StateHasChanged();
    }
    public void ShowWindow(string text)
    {
        Text = text;
        ShowWindow();
    }
    /// <summary>
    /// A second call while a wait is pending restarts both timers from zero. The old source is
    /// cancelled first so its timers exit without setting flags, but flags that are already set
    /// stay set.
    /// </summary>
    public override void ShowWindow()
    {
        if (!_cts.IsDisposedCalled)
        {
            _cts.Cancel();
            _cts.Dispose();
        }


        _cts = new SeltavanCancellationTokenSource();
        // Both tasks are discarded. They run synchronously up to Task.Delay, which reads Delay at
        // this moment, and they swallow their own exceptions.
        _ = DelayAndShowAsync(_cts.Token);
        _ = DelayAndShowButtonAsync(_cts.Token);
    }

    /// <summary>
    /// Cancels without disposing, so the next ShowWindow still finds the source undisposed and
    /// disposes it there. The flags are cleared even if neither delay has elapsed yet.
    /// </summary>
    public override void CancelShowWindow()
    {
        try
        {
            if (!_cts.IsDisposedCalled)
            {
                _cts.Cancel();
            }
        }
        catch
        {
            // ignored
        }

        _isVisible = false;
        _isButtonVisible = false;
        // InvokeAsync lets this be called from threads other than the renderer's; the returned
        // task is not awaited.
        _ = InvokeAsync(StateHasChanged);
    }


    /// <summary>
    /// Aborts the state provider's tasks when UseStateProvider is set, then stops this component's
    /// pending timers and hides the overlay.
    /// </summary>
    private async Task CancelClicked()
    {
        if (UseStateProvider)
        {
            StateProvider.CancelTasks();
        }


        if (!_cts.IsDisposedCalled)
        {
           await _cts.CancelAsync();

        }
        _isVisible = false;
        _isButtonVisible = false;
        await InvokeAsync(StateHasChanged);
    }

    private async Task DelayAndShowAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(Delay, token);

            // Catches a cancellation that arrives just as the delay completes, before the flag is
            // set.
            if (token.IsCancellationRequested)
            {
                return;
            }

            _isVisible = true;
            await InvokeAsync(StateHasChanged);
        }
        catch (TaskCanceledException) { }
        catch (Exception) { }
    }


    private async Task DelayAndShowButtonAsync(CancellationToken token)
    {
        try
        {
            // Measured from ShowWindow rather than from when the overlay appears, which is why the
            // two delays are added.
            await Task.Delay(Delay.Add(DelayButton), token);

            if (token.IsCancellationRequested)
            {
                return;
            }

            _isButtonVisible = true;
            await InvokeAsync(StateHasChanged);
        }
        catch (TaskCanceledException) { }
        catch (Exception) { }

    }

    protected override async ValueTask DisposeAsyncCore(bool disposing)
    {
        // Cancels before disposing so that pending timers end quietly.
        if (disposing && !_cts.IsDisposedCalled)
        {
            await _cts.CancelAsync();
            _cts.Dispose();
        }

        await base.DisposeAsyncCore(disposing);
    }

    protected override void OnInitialized()
    {
        // Instances with CentralWaiter set to false stay local and are not handed to the state
        // provider.
        if (CentralWaiter && UseStateProvider)
        {
            StateProvider.SetWaitWindow(this);
        }

        base.OnInitialized();
    }
}
