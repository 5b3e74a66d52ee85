/*
 * Shows a floating pair of buttons over a hovered column. One button reports a column insert to
 * the host through ColumnDropped, and the other copies a column name to the clipboard. On
 * initialization it gives HoverComponentJsInterop a .NET reference and a lazily imported script
 * module, and after each render it registers drag-and-drop on its own unique CSS class. Script
 * calls to ShowButton, HideButton and DragDropEnded then set the shown state and the hovered
 * column, and can raise the callback. A static weak-reference list of instances lets showing one
 * button hide any other that is shown, and disposal removes this instance from that list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.Logging;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;
using Exception = System.Exception;

namespace PririDex.SharedComponents.Controls;

public class HoverComponent : ComponentBase, IAsyncDisposable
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

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The style block is written on every render and includes a selector built from this
        // instance's unique class, so each instance gets its own draggable rule.
        builder.OpenElement(0, "style");
        builder.AddMarkupContent(1, @"
    .hover-button {
        display: flex !important;
        flex-direction: row !important;
        align-items: center !important;
        justify-content: flex-start;
        gap: 0px; /* space between buttons */
        position: absolute;
        z-index: 10001;
    }
    
    .hover-button .first-button {
            display: inline-flex !important;
            vertical-align: middle;
    }

    .");
        // GetClass yields "draggable-" plus the instance GUID, and OnAfterRenderAsync passes this
        // same string as the drag-and-drop selector.
        builder.AddContent(2, GetClass());
        builder.AddMarkupContent(3, @" {
        z-index: 19101;
        touch-action: none;
        user-select: none;
        position: fixed;
    }

    .sm-hover-buttons {
        background-color: var(--kendo-color-surface, #fafafa);
        /*justify-content: left;*/
    }
");
        builder.CloseElement();

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "hover-button");
        // Every render writes this hidden inline style, so showing, hiding and moving the
        // container is left to the script calls placeButtonAt and updateButtonPosition.
        builder.AddAttribute(6, "style", "display:none;");
        // The reference is captured only once the element has rendered, and every script call that
        // positions the button targets it.
        builder.AddElementReferenceCapture(7, value => _buttonRef = value);
        // The buttons exist only while _isButtonShown is true, and ShowButton sets it before
        // re-rendering.
        if (_isButtonShown)
        {
            builder.OpenComponent<TelerikButton>(8);
            builder.AddComponentParameter(9, "Class", "sm-hover-buttons first-button");
            builder.AddComponentParameter(10, "Rounded", "sm");
            builder.AddComponentParameter(11, "Size", "sm");
            builder.AddComponentParameter(12, "FillMode", "solid");
            builder.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnButtonClick));
            builder.AddComponentParameter(14, "Visible", _isButtonShown);
            builder.AddAttribute(15, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<TelerikSvgIcon>(16);
                content.AddComponentParameter(17, "Icon", SvgIcon.Copy);
                content.CloseComponent();
                // A non-breaking space keeps a gap between the copy icon and the label.
                content.AddContent(18, "\u00A0");
                content.AddContent(19, ButtonText);
            }));
            builder.CloseComponent();

            builder.OpenComponent<TelerikButton>(20);
            builder.AddComponentParameter(21, "Class", "sm-hover-buttons");
            builder.AddComponentParameter(22, "Rounded", "sm");
            builder.AddComponentParameter(23, "Size", "sm");
            builder.AddComponentParameter(24, "FillMode", "solid");
            builder.AddComponentParameter(25, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnDropButtonClick));
            builder.AddComponentParameter(26, "Visible", _isButtonShown);
            builder.AddAttribute(27, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<TelerikSvgIcon>(28);
                content.AddComponentParameter(29, "Icon", SvgIcon.Clipboard);
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    // Parameters
    [Parameter] public string ParentId { get; set; } = string.Empty;
    /// <summary>
    /// A new GUID per instance keeps the CSS class, and so the drag-and-drop registration, apart
    /// between instances.
    /// </summary>
    private string _id = Guid.NewGuid().ToString();
    [Parameter] public int Target1X { get; set; }
    [Parameter] public int Target1Y { get; set; }
    [Parameter] public EventCallback<ColumnDroppedEventArgs> ColumnDropped { get; set; }

    [Parameter, EditorRequired] public ProfileCard.Model.ProfileCardControlModel ControlModel { get; set; }
    [Parameter] public string Text { get; set; }
    [Parameter] public Func<string, TableDataDropInfo> ResolveTableData { get; set; }
    [Parameter] public bool PositionAtTarget { get; set; }

    /// <summary>Resolved label for the button. Prefers the caption coming from the
    /// injected table-data dictionary (see ResolveTableData), then the Text
    /// parameter, then falls back to the resolved column name.</summary>
    public string ButtonText => ResolveTableData != null && _hoveredColumn != null &&
                                ResolveTableData(_hoveredColumn) is { Caption.Length: > 0 } hit
        ? hit.Caption
        : string.IsNullOrEmpty(Text) ? ColumnName : Text;

    /// <summary>The control's column name if set; otherwise the portion of ParentId
    /// before the first '-' (ParentId is in "COLNAME-B003L00W0" format).</summary>
    private string ColumnName
    {
        get
        {
            if (!string.IsNullOrEmpty(ControlModel?.Control?.ColumnName))
                return ControlModel.Control.ColumnName;
            // With ParentId "Weight-X1" the dash is at index 6, giving "Weight". Without a dash
            // the whole ParentId is returned.
            var index = ParentId.IndexOf('-');
            return index > -1 ? ParentId.Substring(0, index) : ParentId;
        }
    }

    /// <summary>Text to push to the clipboard on button click — the table-data
    /// entry's ColumnName (e.g. "Lotnummer") when ResolveTableData is wired,
    /// otherwise the resolved column name.</summary>
    private string ClipboardText
    {
        get
        {
            // Once a resolver is set, this never falls back to ColumnName: with no hovered column,
            // or with no entry from the resolver, it yields null, and OnDropButtonClick then skips
            // the clipboard write.
            if (ResolveTableData != null)
                return _hoveredColumn == null ? null : ResolveTableData(_hoveredColumn)?.ColName;
            return ColumnName;
        }
    }

    /// <summary>
    /// This completes at once, and OnInitializedAsync awaits it after the interop setup.
    /// </summary>
    public static async Task Initialize(IJSRuntime js)
    {
    
        await Task.CompletedTask;
    }
    
    protected override async Task OnInitializedAsync()
    {
        try
        {
            // The script receives this reference to call the JSInvokable methods, so it must exist
            // before InitializeAsync.
            _dotNetRef = DotNetObjectReference.Create(this);
            // The Lazy defers the import until its Value is first read, and ??= keeps a Lazy that
            // already exists.
            _moduleTask ??= new Lazy<Task<IJSObjectReference>>(() => 
                Js.InvokeAsync<IJSObjectReference>("import", "./_content/PririDex.SharedComponents/hoverButton.js").AsTask());

            // The guard makes sure the interop object is created only once per instance.
            if (_dotNetRef != null && _initializer == null)
            {
                _initializer = await JsHover.InitializeAsync(_moduleTask, _dotNetRef, ParentId, Target1X, Target1Y, PositionAtTarget);
            }
            
            await Initialize(Js);
            // The subscription re-renders on update-mode changes, and DisposeAsync removes it
            // again.
            if (ControlModel != null)
                ControlModel.PropertyChanged += ControlModelOnPropertyChanged;
            
            _references.Add(new WeakReference(this));
            
            // Set initial position and hide button
            if (_buttonRef != null && _initializer != null)
            {
                _isButtonShown = false;
                await InvokeAsync(StateHasChanged);
                await _initializer.InvokeVoidAsync("updateButtonPosition", _buttonRef, "display:none;");
            }
        } catch (Exception e)
        {
            // Failures are logged at debug level and swallowed. _initializer may then stay null,
            // which turns the later script calls into no-ops through their null checks.
            Log4NetLogger.Debug(typeof(HoverComponent), "OnInitializedAsync failed", e);
        }
    }

    private void ControlModelOnPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only changes to IsInUpdateMode cause a re-render; other property changes are ignored.
        if (e.PropertyName == nameof(ControlModel.IsInUpdateMode))
            StateHasChanged();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Registration runs after every render, not only the first one, as long as the interop
        // setup succeeded.
        if (_initializer != null && _dotNetRef != null)
        {
            await JsHover.RegisterDragAndDrop(_dotNetRef, "." + GetClass());
        }
        
        await base.OnAfterRenderAsync(firstRender);
    }

    private string GetClass()
    {
        return "draggable-" + _id;
    }
    
    /// <summary>
    /// Show button at position x, y
    /// </summary>
    [JSInvokable]
    public void ShowButton(double x, double y, string column)
    {
        _isButtonShown = true;
        // The hovered column is stored so that ButtonText, ClipboardText and OnButtonClick can
        // resolve table data for it later.
        _hoveredColumn = column;

        
        // With PositionAtTarget the script places the button itself; otherwise a full inline style
        // with pixel left and top is sent.
        if (PositionAtTarget)
            _initializer?.InvokeVoidAsync("placeButtonAt", _buttonRef, x, y);
        else
        {
            var style = $"display:block; left:{x}px; top:{y}px; position: absolute; z-index: 19101";
            _initializer?.InvokeVoidAsync("updateButtonPosition", _buttonRef, style);
        }
        
        // Any other live instance that is showing its button is hidden, so at most one button
        // among registered instances is visible after this call.
        foreach (var r in _references)
        {
            if (r.IsAlive == false)
                continue;
            
            if (r.Target is HoverComponent target && target != this && target.IsButtonShown() == true)
                target.HideButton();
        }
        
        StateHasChanged();
    }

    /// <summary>
    /// Hide button when drag leaves component
    /// </summary>
    [JSInvokable]
    public void HideButton()
    {
        // Clearing the flag and re-rendering removes the buttons, and the script call then hides
        // the container.
        _isButtonShown = false;
        StateHasChanged();

        _initializer?.InvokeVoidAsync("updateButtonPosition", _buttonRef, "display:none;");
    }
    
    [JSInvokable]
    public void DragDropStarted()
    {
    }
    
    [JSInvokable]
    public void DragDropEnded(string columnIndex, string viewName)
    {
        // A null or empty index means nothing was dropped, so no event is raised.
        if (string.IsNullOrEmpty(columnIndex) == true)
            return;
        

        // The index is turned from one-based to zero-based: "3" becomes 2, and "0" stays 0.
        // Non-numeric text raises no event. ColumnName gets the raw ParentId, not the resolved
        // column name.
        if (ColumnDropped.HasDelegate == true && int.TryParse(columnIndex, out var colIndex) == true)
        {
            if (colIndex > 0)
                colIndex--;

            var args = new ColumnDroppedEventArgs{ColumnIndex = colIndex, ViewName = viewName, ColumnName = ParentId};
            
            ColumnDropped.InvokeAsync(args);
        }
    }

    /// <summary>
    /// This awaited version of hiding is used after clicks, so the script call finishes before the
    /// re-render is queued.
    /// </summary>
    private async Task HideButtonAsync()
    {
        _isButtonShown = false;
        if (_initializer != null)
        {
            await _initializer.InvokeVoidAsync("updateButtonPosition", _buttonRef, "display:none;");
        }
        await InvokeAsync(StateHasChanged);
    }
    
    [JSInvokable]
    public bool IsButtonShown() => _isButtonShown;

    // -------------------------------------------------------
    // Component for the button only, handling position etc
    // -------------------------------------------------------
    private ElementReference? _buttonRef;
    private DotNetObjectReference<HoverComponent> _dotNetRef;
    private IJSObjectReference _initializer;
    private Lazy<Task<IJSObjectReference>> _moduleTask;

    private bool _isButtonShown = false;
    private string _hoveredColumn;
    
    /// <summary>
    /// The list is static, so it is shared by all HoverComponent instances; entries are weak, so it
    /// does not keep disposed components alive.
    /// </summary>
    private static List<WeakReference> _references = new();
    
    /// <summary>
    /// The clipboard write is skipped when the text is null or empty, but the button is hidden in
    /// every case.
    /// </summary>
    public async Task OnDropButtonClick()
    {
        var text = ClipboardText;
        if (!string.IsNullOrEmpty(text))
            await ClipboardService.WriteTextAsync(text);

        await HideButtonAsync();
    }

    public async Task OnButtonClick()
    {
        // Parsing "2" always gives 2, which is decremented to a ColumnIndex of 1. Without a
        // ColumnDropped delegate nothing is raised, but the button is still hidden.
        if (ColumnDropped.HasDelegate == true && int.TryParse("2", out var colIndex) == true)
        {
            if (colIndex > 0)
                colIndex--;

            var args = new ColumnDroppedEventArgs
            {
                ColumnIndex = colIndex,
                ViewName = string.Empty,
                ColumnName = ParentId
            };

            // When the primary button was resolved from table data, carry
            // the full entry (caption + body) and its class id so the host
            // component can create the new control directly rather than
            // relying on the name-prefix reconciler to guess the caption.
            if (ResolveTableData != null)
            {
                args.TableData = _hoveredColumn != null ? ResolveTableData(_hoveredColumn) : null;
                // ClassId stays null when no table-data entry was resolved.
                args.ClassId = args.TableData?.ClassId;
            }

            // Don't fire the event unless there is actually a control to
            // insert — avoids a "column not found" error when the hover
            // button happens to appear over a label.
            if (ResolveTableData == null || args.TableData != null)
                await ColumnDropped.InvokeAsync(args);
        }

        await HideButtonAsync();
    }

    // Disposal
    public async ValueTask DisposeAsync()
    {
        // The .NET reference is released first, so the script can no longer call into this
        // instance during teardown.
        _dotNetRef?.Dispose();
        _dotNetRef = null;

        if (_initializer != null)
        {
            // Errors from removeControl or from disposing the interop object are ignored, so
            // module disposal and cleanup of the list still run.
            try
            {
                await _initializer.InvokeVoidAsync("removeControl");
                await _initializer.DisposeAsync();
                _initializer = null;
            } catch (Exception){}
        }
        
        // Dispose resolved JS module
        if (_moduleTask != null && _moduleTask.IsValueCreated)
        {
            // The module is disposed only if the import was started; awaiting the task yields the
            // loaded module.
            var module = await _moduleTask.Value;
            await module.DisposeAsync();
        }

        if (ControlModel != null)
            ControlModel.PropertyChanged -= ControlModelOnPropertyChanged;

        // Clean Up
        for (int i = 0; i < _references.Count; i++)
        {
            // After RemoveAt the later entries shift down by one, so i-- makes the next pass look
            // at the same index. Removing at 2 sets i to 1, and the loop then checks the new
            // element at 2. Dead entries and this instance are both removed.
            if (_references[i].IsAlive == false)
            {
                _references.RemoveAt(i);
                i--;
                continue;
            }
            
            if (_references[i].Target is HoverComponent target == true && target == this)
            {
                _references.RemoveAt(i);
                i--;
                continue;
            }
        }
    }
}
