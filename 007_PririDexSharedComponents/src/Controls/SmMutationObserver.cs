/*
 * Renders one empty div and manages JavaScript mutation observers created through an imported
 * script module. Each observer gets a fresh GUID id, and that id keys the JS handle, the optional
 * callback and the optional message in three concurrent dictionaries. When the script calls
 * ConditionObserved, the entries for that id are removed, the JS control is told to remove itself,
 * and the callback receives the stored message and the account management service. Initialize must
 * have imported the module and created the .NET reference before an observer is created, and
 * CreateMutationObserverAsync runs it itself. Disposal asks every remaining observer to remove
 * itself, then releases the module and the .NET reference.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using QRCoder;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using System.Collections.Concurrent;
using Exception = System.Exception;

#nullable enable
namespace PririDex.SharedComponents.Controls;

public class SmMutationObserver : SeltavanComponentBase
{
    [Inject] private IAccountManagement StateProvider { get; set; } = default!;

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

    /// <summary>
    /// JS observer handles keyed by observer id; the same id keys _callBacks and _messages.
    /// </summary>
    private readonly ConcurrentDictionary<string, IJSObjectReference> _observers = [];
    /// <summary>
    /// Observers created without a callback have no entry here.
    /// </summary>
    private readonly ConcurrentDictionary<string, Func<string, IAccountManagement, Task>?> 
        _callBacks = [];
    private readonly ConcurrentDictionary<string, string> _messages = [];

    /// <summary>
    /// Holds the imported script module; it stays null until Initialize has awaited the import.
    /// </summary>
    private IJSObjectReference? _moduleTask;
    /// <summary>
    /// Handed to the script so it can invoke ConditionObserved on this instance.
    /// </summary>
    private DotNetObjectReference<SmMutationObserver>? _objRef;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", $"Sm-MutationObserver");
        __builder.CloseElement();
    }

    /// <summary>
    /// Called from JavaScript when a condition is met - 
    /// triggers callback and removes observer.
    /// </summary>
    [JSInvokable]
    public void ConditionObserved(string observerId)
    {
        // Ids that are unknown or already handled are ignored.
        if (_observers.TryGetValue(observerId, out var jsObserver))
        {
            _observers.TryRemove(observerId, out _);
            // Started without awaiting, so the callback below does not wait for the JS cleanup.
            jsObserver.InvokeVoidAsync("removeControl");
            
            // Remove takes and deletes the entry atomically, so one id's callback runs at most
            // once even if JS reports it again.
            if (_callBacks.Remove(observerId, out var callBack))
            {
                // Callbacks registered without a message receive an empty string.
                var message = string.Empty;
                if (_messages.TryGetValue(observerId, out var msg))
                {
                    message = msg;
                    _messages.TryRemove(observerId, out _);
                }
                
                callBack.Invoke(message, StateProvider);
            }

            // A message can be stored without a callback, so it is cleared here as well.
            _messages.TryRemove(observerId, out _);
        }
    }
    
    /// <summary>
    /// Finds the observer by callback rather than by id; a null callback does nothing, and only the
    /// first matching entry is removed.
    /// </summary>
    public void RemoveObserver(Func<string, IAccountManagement, Task>? callBack)
    {
        if (callBack != null)
        {
            string? obsId = null;
            foreach (var obs in _callBacks)
            {
                // Delegate equality compares target and method, so an equal delegate instance also
                // matches.
                if (obs.Value == callBack)
                {
                    obsId = obs.Key;
                    break;
                }
            }
        
            if (!string.IsNullOrEmpty(obsId))
            {
                _callBacks.TryRemove(obsId, out _);
                _messages.TryRemove(obsId, out _);
                if (_observers.TryRemove(obsId, out var jsObserver))
                {
                    _ = jsObserver.InvokeVoidAsync("removeControl");
                }
            }
        }
    }

    /// <summary>
    /// Adds a new observer that watches for the specified condition.
    /// </summary>
    /// <param name="selectors">Css selectors for the mutation observer.</param>
    /// <param name="callBack">Optional callback executed when condition is met (OnMutation callBack).</param>
    /// <param name="message">Optional message to pass to the callback.</param>
    public async Task CreateMutationObserverAsync(
        string[] selectors, 
        Func<string, IAccountManagement, Task>? callBack = null,
        string? message = null)
    {
        await Initialize();
        
        // If no module was imported, no observer is created and nothing is reported.
        if (_moduleTask == null) return;

        try
        {
            var sId = Guid.NewGuid().ToString();
            
            if (callBack != null)
            {
                // Stored before the JS object exists, so the callback is already registered when
                // the script can first report this id.
                _callBacks.TryAdd(sId, callBack);
            }
            
            if (!string.IsNullOrEmpty(message))
            {
                _messages.TryAdd(sId, message);
            }
            
            // The script receives both the id and _objRef, which it needs to call
            // ConditionObserved with that id.
            var jsObserver = await _moduleTask.InvokeAsync<IJSObjectReference>(
                "createSmObserver", sId, _objRef);

            _observers.TryAdd(sId, jsObserver);
            
            await jsObserver.InvokeVoidAsync(
                "initializeSeltavanMutationObserver", selectors);
        }
        catch (Exception ex)
        {
            // Any failure is logged at debug level and not rethrown to the caller.
            Log4NetLogger.Debug(typeof(SmMutationObserver), "AddObserver failed", ex);
        }
    }

    private async Task Initialize()
    {
        // The ??= assignments let OnInitializedSafeAsync and CreateMutationObserverAsync both call
        // this without importing or wrapping twice.
        _objRef ??= DotNetObjectReference.Create(this);
        _moduleTask ??= await Js.InvokeAsync<IJSObjectReference>(
            "import", "./_content/PririDex.SharedComponents/smMutationObserver.js");
    }

    protected override async Task OnInitializedSafeAsync()
    {
        await Initialize();
    }

    protected override async ValueTask DisposeAsyncCore(bool disposing)
    {
        if (disposing)
        {
            try
            {
                foreach (var key in _observers.Keys)
                {
                    // Each removal has its own try, so one failing observer does not stop the
                    // rest.
                    try
                    {
                        await _observers[key].InvokeVoidAsync("removeControl");
                    }
                    catch { }
                }
            }
            catch { }
            
            _observers.Clear();
            
            if (_moduleTask != null)
            {
                // The module is released before the .NET reference it was given.
                await _moduleTask.DisposeAsync();
                _moduleTask = null;
            }

            _objRef?.Dispose();
            _objRef = null;
        }

        await base.DisposeAsyncCore(disposing);
    }
}
