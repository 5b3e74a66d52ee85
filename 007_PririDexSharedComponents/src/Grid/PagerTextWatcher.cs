/*
 * Replaces the text of a page element through a JavaScript module and renders no markup of its
 * own. On the first render it imports the module and calls PagerTextWatcher_Init with Selector,
 * which defaults to the grid pager's info element. After each render it sends CustomText through
 * PagerTextWatcher_SetMarkup, but only when the text differs from the last value stored. On
 * disposal it calls PagerTextWatcher_Dispose for the same selector, releases the module, and
 * ignores any failure from those JS calls.
 */
using System;
using System.Threading.Tasks;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using PririDex.Common.DisplaySettings;

namespace PririDex.SharedComponents.Grid;
public class PagerTextWatcher : ComponentBase, IAsyncDisposable
{
    [Parameter]
    public string Selector { get; set; } = ".k-pager-info";
    [Inject]
    private IJSRuntime Js { get; set; }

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
    private ThemeFactory ThemesFactory { get; set; }

    [Inject]
    private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }

    [Inject]
    private OptionsWindowHandler OptionsWindowHandling { get; set; }

    [Inject]
    private ClipboardService ClipboardService { get; set; }

    [Inject]
    private BasicObjectManager Bom { get; set; }

    [Inject]
    private ISeltavanClientClient SeltavanClient { get; set; }


    private DotNetObjectReference<PagerTextWatcher> _dotNetRef;
    private IJSObjectReference _module;
    private bool _scriptLoaded;
    /// <summary>
    /// Starts empty, so an empty CustomText on the first render matches and sends nothing.
    /// </summary>
    private string _currentPagerText = string.Empty;

    [Parameter]
    public string CustomText { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
    }

    /// <summary>
    /// On the first render, Init is awaited before the text comparison below, so the first
    /// SetMarkup always reaches an already initialised watcher.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            _dotNetRef = DotNetObjectReference.Create(this);

            await EnsureScriptLoadedAsync();

            // Skips the JS calls if no module reference was obtained.
            if (_module is not null)
            {
                await _module.InvokeVoidAsync(
                    "PagerTextWatcher_Init", new object[] { Selector });
            }
        }

        // Only call JS when the text has actually changed
        if (CustomText != _currentPagerText)
        {
            // Null is stored as an empty string, so JS always receives a string.
            _currentPagerText = CustomText ?? string.Empty;

            if (_module is not null)
            {
                await _module.InvokeVoidAsync("PagerTextWatcher_SetMarkup", new object[] { Selector, _currentPagerText });
            }            
        }
    }

    /// <summary>
    /// The flag ensures the module is imported once per component instance. The path follows the
    /// static web asset convention for files under _content.
    /// </summary>
    private async Task EnsureScriptLoadedAsync()
    {
        if (_scriptLoaded)
        {
            return;
        }

        var mod = await this.Js.InvokeAsync<IJSObjectReference>("import", "./_content/PririDex.SharedComponents/PagerTextWatcher.js");
        _module = mod;

        _scriptLoaded = true;
    }

    /// <summary>
    /// Any exception from the dispose calls is swallowed, for example when the JS runtime can no
    /// longer be reached.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            if (_module is not null)
            {
                await _module.InvokeVoidAsync("PagerTextWatcher_Dispose", new object[] { Selector });
                await _module.DisposeAsync();
            }
        }
        catch
        {
            // ignore
        }
        finally
        {
            // Runs in finally, so the .NET object reference is released even if the JS calls
            // throw.
            _dotNetRef?.Dispose();
        }
    }
}
