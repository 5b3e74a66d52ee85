/*
 * Reports to the host through ShowDocking and HideDocking when a drag enters or leaves a view; it
 * overrides no rendering, so it adds no markup. Setup follows the same pattern as the hover
 * button: a lazily imported hoverView.js module, a .NET reference passed through
 * HoverComponentJsInterop, and registration in a static weak-reference list. When the script calls
 * ShowButton, any other instance that is showing is hidden first, so HideDocking fires for it
 * before this one raises ShowDocking.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace PririDex.SharedComponents.Controls;

public class HoverViewComponent : ComponentBase, IAsyncDisposable
{
    [Inject] private HoverComponentJsInterop JsHover { get; set; }
    [Inject] private Common.Icons.IImageCacheService ImageCacheService { get; set; }
    [Inject] private Infrastructure.Service.IHelperService HelperService { get; set; }
    [Inject] private Infrastructure.Service.ICameraService CameraService { get; set; }
    [Inject] private Loading.SplashScreenHandler Splash { get; set; }
    [Inject] private Common.Logging.MemoryLogger Logger { get; set; }
    [Inject] private Common.DisplaySettings.ThemeFactory ThemesFactory { get; set; }
    [Inject] private Application.MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }
    [Inject] private DisplaySettings.OptionsWindowHandler OptionsWindowHandling { get; set; }
    [Inject] private Services.ClipboardService ClipboardService { get; set; }
    [Inject] private Common.Objects.Seltavan.BasicObjectManager Bom { get; set; }
    [Inject] private Common.Infrastructure.ISeltavanClientClient SeltavanClient { get; set; }
    [Inject] private IJSRuntime Js { get; set; }

    // Parameters
    [Parameter] public string ParentId { get; set; } = string.Empty;
    private string _id = Guid.NewGuid().ToString();
    [Parameter] public int Target1X { get; set; }
    [Parameter] public int Target1Y { get; set; }
    [Parameter] public EventCallback<ColumnDroppedEventArgs> ShowDocking { get; set; }
    [Parameter] public EventCallback<ColumnDroppedEventArgs> HideDocking { get; set; }

    public static Task Initialize(IJSRuntime js)
    {
    
        return Task.CompletedTask;
    }
    
    protected override async Task OnInitializedAsync()
    {
        // Any failure in setup is silently swallowed, which can leave _initializer null and the
        // instance unregistered.
        try
        {
            _dotNetRef = DotNetObjectReference.Create(this);
            _moduleTask ??= new Lazy<Task<IJSObjectReference>>(() => 
                Js.InvokeAsync<IJSObjectReference>("import", "./_content/PririDex.SharedComponents/hoverView.js").AsTask());

            if (_dotNetRef != null && _initializer == null)
            {
                // No positioning flag is passed here, unlike the hover button's call.
                _initializer = await JsHover.InitializeAsync(_moduleTask, _dotNetRef, ParentId, Target1X, Target1Y);
            }
            
            await Initialize(Js);
            
            _references.Add(new WeakReference(this));
        } catch
        {
        }
    }

    /// <summary>
    /// No drag-and-drop registration happens after render, in contrast to the hover button.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);
    }
    
    /// <summary>
    /// Show docking when the drag enters the component
    /// </summary>
    [JSInvokable]
    public void ShowButton(double x, double y)
    {
        // The flag is set before other instances are checked, and the loop skips this instance.
        _isButtonShown = true;
        
        foreach (var r in _references)
        {
            if (r.IsAlive == false)
                continue;
            
            if (r.Target is HoverViewComponent target && target != this && target.IsButtonShown() == true)
                target.HideButton();
        }

        // Handlers receive null instead of event arguments.
        ShowDocking.InvokeAsync(null);
    }

    /// <summary>
    /// Hide docking when drag leaves component
    /// </summary>
    [JSInvokable]
    public void HideButton()
    {
        _isButtonShown = false;
        // Handlers receive null here as well; the flag is cleared so that IsButtonShown reports
        // false afterwards.
        HideDocking.InvokeAsync(null);
     }
    
    [JSInvokable]
    public void DragDropStarted()
    {
    }
    
    [JSInvokable]
    public void DragDropEnded(string columnIndex, string viewName)
    {
    }

    [JSInvokable]
    public bool IsButtonShown() => _isButtonShown;

    // -------------------------------------------------------
    // Component for the docking only, handling position etc
    // -------------------------------------------------------
    private DotNetObjectReference<HoverViewComponent> _dotNetRef;
    private IJSObjectReference _initializer;
    private Lazy<Task<IJSObjectReference>> _moduleTask;

    private bool _isButtonShown = false;
    
    /// <summary>
    /// Static fields belong to each class, so this list is separate from the hover button's list
    /// and holds only HoverViewComponent instances.
    /// </summary>
    private static List<WeakReference> _references = new();

    // Disposal
    public async ValueTask DisposeAsync()
    {
        // The .NET reference is released first so the script can no longer call in; interop errors
        // below are swallowed.
        _dotNetRef?.Dispose();
        _dotNetRef = null;

        if (_initializer != null)
        {
            try
            {
                await _initializer.InvokeVoidAsync("removeControl");
                await _initializer.DisposeAsync();
                _initializer = null;
            } catch {}
        }
        
        // Dispose resolved JS module
        if (_moduleTask != null && _moduleTask.IsValueCreated)
        {
            var module = await _moduleTask.Value;
            await module.DisposeAsync();
        }

        // Clean Up
        for (int i = 0; i < _references.Count; i++)
        {
            // Dead entries and this instance are removed; i-- makes the loop look again at the
            // index whose entry shifted down after RemoveAt.
            if (_references[i].IsAlive == false)
            {
                _references.RemoveAt(i);
                i--;
                continue;
            }
            
            if (_references[i].Target is HoverViewComponent target == true && target == this)
            {
                _references.RemoveAt(i);
                i--;
                continue;
            }
        }
    }
}
