/*
 * Shows a modal window that hosts a SeltavanView so the user can pick objects, then reports the
 * picked object keys back. It opens in one of two ways: through a client callback that is
 * registered when ProfileCardModel is set and that parses a JSON request, or through a direct call
 * to ShowObjectSelection. Both paths store the request, set the render flags and rerender. After
 * that render the hosted view loads the requested view and wires double-click to act as Ok. On
 * close, the result goes either to a single OnClose handler or back to the client as JSON, and the
 * previous StateProvider.CurrentView is then restored.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common;
using PririDex.Common.Dialog;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Enum;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common.Services;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.ProfileCard;
using PririDex.SharedComponents.ProfileCard.Model;
using PririDex.SharedComponents.ProfileCard.Settings;
using PririDex.SharedComponents.Services;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;
using PririDex.Common.Objects.Seltavan;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Grid;
using PririDex.Common.Objects.Delegates;
using DialogResult = PririDex.Common.Enum.DialogResult;
using Exception = System.Exception;

namespace PririDex.SharedComponents.Controls;

/// <summary>
/// Relies on the inherited IsVisible, StateProvider and render and dispose hooks. The window markup
/// exists only while _isDisposed is false.
/// </summary>
public class ObjectSelection : SeltavanBaseWindow
{
    /// <summary>
    /// This markup is emitted on every render, even while the window is closed. The z-index rules
    /// raise the window, and its overlay one level below it, only when the stack-above-cart class
    /// is added in BuildRenderTree.
    /// </summary>
    private const string WindowStyles =
        "<style>\r\n\r\n" +
        "    .smobjectselection-window .k-window-content {\n    padding: 0px;\n    }\n\n" +
        "    .k-dialog-wrapper:has(> .smobjectselection-window-stack-above-cart) > .k-overlay {\n        z-index: 11002 !important;\n    }\n\n" +
        "    .k-dialog-wrapper > .smobjectselection-window-stack-above-cart {\n        z-index: 11003 !important;\n    }\n\n" +
        "</style>";

    TelerikWindow _window;
    /// <summary>
    /// This is a render gate and not component disposal. It starts true so that only the styles
    /// render until a request opens the window, and each close handler sets it back to true.
    /// </summary>
    private bool _isDisposed = true;
    /// <summary>
    /// A one-shot flag set by each open and cleared by the next OnAfterRenderSafeAsync, so the view
    /// is loaded once per open and not on every later render.
    /// </summary>
    private bool _renderCurrentPage;
    private ProfileCardModel _profileCardModel = null;
    private ObjectSelectionWindowMessageRequest _objectSelectionMessage = null;
    private string _viewName = string.Empty;
    private SeltavanView _currentView;
    /// <summary>
    /// Holds the StateProvider.CurrentView that was active when a stacked window opened, so it can
    /// be put back on close.
    /// </summary>
    private object _previousCurrentView;
    /// <summary>
    /// The StackAboveCart value captured at open time, so that closing restores state according to
    /// how the window was opened, even if the parameter changed meanwhile.
    /// </summary>
    private bool _openedStackedAboveCart;

    [Inject] private IImageCacheService ImageCacheService { get; set; }
    [Inject] private IHelperService HelperService { get; set; }
    [Inject] private ICameraService CameraService { get; set; }
    [Inject] private SplashScreenHandler Splash { get; set; }
    [Inject] private MemoryLogger Logger { get; set; }
    [Inject] private ThemeFactory ThemesFactory { get; set; }
    [Inject] private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }
    [Inject] private OptionsWindowHandler OptionsWindowHandling { get; set; }
    [Inject] private ClipboardService ClipboardService { get; set; }
    [Inject] private BasicObjectManager Bom { get; set; }
    [Inject] private ISeltavanClientClient SeltavanClient { get; set; }
    [Inject] private IJSRuntime Js { get; set; }

    [Parameter] public bool StackAboveCart { get; set; }
    public String Size { get; set; }
    private String WidthStyle { get => "100%"; }
    private String HeightStyle { get => "100%"; }

    /// <summary>
    /// When exactly one handler is attached, closing calls it with a table id or -1, and no JSON
    /// response is sent to the client.
    /// </summary>
    public event AsyncSingleEventHandler<int> OnClose;

    /// <summary>
    /// The sequence numbers are constants, as Blazor diffing requires. When the gate is closed only
    /// the style block renders, so opening builds a fresh TelerikWindow.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, WindowStyles);
        if (!_isDisposed)
        {
            builder.OpenComponent<TelerikWindow>(1);
            builder.AddComponentParameter(2, "Class", StackAboveCart
                ? "smobjectselection-window smobjectselection-window-stack-above-cart"
                : "smobjectselection-window");
            builder.AddComponentParameter(3, "Width", WidthStyle);
            builder.AddComponentParameter(4, "Height", HeightStyle);
            builder.AddComponentParameter(5, "Size", Size);
            builder.AddComponentParameter(6, "Modal", true);
            builder.AddComponentParameter(7, "PersistContent", false);
            builder.AddComponentParameter(8, "Visible", IsVisible);
            // Keeps IsVisible in step when the Telerik window changes its own visibility.
            builder.AddComponentParameter(9, "VisibleChanged",
                EventCallback.Factory.Create<bool>(this, value => IsVisible = value));
            builder.AddAttribute(10, "WindowActions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<WindowAction>(11);
                actions.AddComponentParameter(12, "Title", "Schließen");
                actions.AddComponentParameter(13, "Icon", SvgIcon.X);
                actions.AddComponentParameter(14, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelClickHandler));
                actions.CloseComponent();
            }));
            builder.AddAttribute(15, "WindowTitle", (RenderFragment)(title =>
            {
                // The title uses the request's view name with any " - $" suffix removed.
                title.AddContent(16, GetViewName(_objectSelectionMessage?.ViewName));
            }));
            builder.AddAttribute(17, "WindowContent", (RenderFragment)(content =>
            {
                content.OpenElement(18, "div");
                content.AddAttribute(19, "style", "display: flex; width: 100%; height: 40px; align-items: center;");

                content.OpenElement(20, "div");
                content.AddAttribute(21, "style", "margin-right: 10px; margin-left: 10px;");
                content.OpenComponent<CoButton>(22);
                content.AddComponentParameter(23, "Caption", "Ok");
                content.AddComponentParameter(24, "ImageFile", "check.ico");
                content.AddComponentParameter(25, "Width", 150);
                content.AddComponentParameter(26, "Height", 32);
                content.AddComponentParameter(27, "ButtonIconPosition", IconPosition.Left);
                content.AddComponentParameter(28, "ButtonTextPosition", TextPosition.Center);
                content.AddComponentParameter(29, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, OnAcceptClickHandler));
                content.CloseComponent();
                content.CloseElement();

                content.OpenElement(31, "div");
                content.AddAttribute(32, "style", "margin-left: 10px;");
                content.OpenComponent<CoButton>(33);
                content.AddComponentParameter(34, "Caption", "Abbrechen");
                content.AddComponentParameter(35, "ImageFile", "forbidden.ico");
                content.AddComponentParameter(36, "Width", 150);
                content.AddComponentParameter(37, "Height", 32);
                content.AddComponentParameter(38, "ButtonIconPosition", IconPosition.Left);
                content.AddComponentParameter(39, "ButtonTextPosition", TextPosition.Center);
                content.AddComponentParameter(40, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelClickHandler));
                content.CloseComponent();
                content.CloseElement();

                content.CloseElement();

                content.OpenElement(42, "div");
                content.AddAttribute(43, "style", "width: 100%; height: calc(100% - 40px);");
                content.OpenComponent<SeltavanView>(44);
                content.AddComponentParameter(45, "ViewName", _viewName);
                content.AddComponentParameter(46, "MobileMode", StateProvider.DeviceMode);
                content.AddComponentParameter(47, "IsUsedInSelectionView", true);
                // Keying on the view name makes Blazor create a new SeltavanView when the view
                // name changes, instead of reusing the old instance.
                content.SetKey("ObjSelection_" + _viewName);
                // The captured reference is what OnAfterRenderSafeAsync, GetResponse and
                // UnregisterDoubleClick work with. It stays null until the window content has
                // rendered once.
                content.AddComponentReferenceCapture(48, value => _currentView = (SeltavanView)value);
                content.CloseComponent();
                content.CloseElement();
            }));
            builder.AddComponentReferenceCapture(49, value => _window = (TelerikWindow)value);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Runs after every render but acts only when an open is pending. This is the first point at
    /// which _currentView has been captured for the newly rendered window.
    /// </summary>
    protected override async Task OnAfterRenderSafeAsync(bool firstRender)
    {
        if (_renderCurrentPage && _objectSelectionMessage is not null)
        {
            _renderCurrentPage = false;
            if (_currentView is not null)
            {
                // A handler is added only when the event is empty or has more than one target. If
                // exactly one handler is already attached, nothing is added, which avoids a second
                // subscription on reopen.
                if (_currentView.OnSeltavanItemDoubleClick is null || !_currentView.OnSeltavanItemDoubleClick.HasSingleTarget)
                {
                    _currentView.OnSeltavanItemDoubleClick += OnSeltavanItemDoubleClicked;
                }

                // Makes the hosted view the current one, so shared state follows the selection
                // window while it is open.
                StateProvider.CurrentView = _currentView;

                // The request's query is used when present. Otherwise the view loads with an empty
                // query. With no view name, nothing is loaded.
                if (_objectSelectionMessage.ViewName is not null && _objectSelectionMessage.ViewQuery is not null)
                {
                    await _currentView.ShowViewAsync(_objectSelectionMessage.ViewName, _objectSelectionMessage.ViewQuery,
                        null, null, null, CancellationToken.None, null, null, null, null,
                        null);
                }
                else if (_objectSelectionMessage.ViewName is not null)
                {
                    await _currentView.ShowViewAsync(_objectSelectionMessage.ViewName, string.Empty, null, null, null,
                        CancellationToken.None, null, null, null, null, null);
                }
            }
        }
    }

    /// <summary>
    /// A double-click on an item behaves exactly like pressing Ok, with no mouse event arguments.
    /// </summary>
    private async Task OnSeltavanItemDoubleClicked(object sender, SeltavanItem itm)
    {
        await OnAcceptClickHandler(null);
    }

    /// <summary>
    /// Cuts at the first " - $". For example, "Orders - $x" becomes "Orders". Null, empty strings
    /// and names without the marker are returned unchanged.
    /// </summary>
    private string GetViewName(string viewName)
    {
        if (!string.IsNullOrEmpty(viewName) && viewName.IndexOf(" - $", StringComparison.Ordinal) > -1)
            viewName = viewName.Substring(0, viewName.IndexOf(" - $", StringComparison.Ordinal));
        return viewName;
    }
    /// <summary>
    /// Each assignment moves the client callback registration. The old model's name
    /// "ObjectSelectionWindow" + CallBackId is unregistered, and the new one is registered to
    /// ObjectSelectionWindow. Registration errors are swallowed. Assigning null only unregisters,
    /// and dispose relies on this.
    /// </summary>
    public ProfileCardModel ProfileCardModel
    {
        get
        {
            return _profileCardModel;
        }
        set
        {
            if (_profileCardModel is not null)
            {
                try
                {
                    SeltavanClient.UnRegisterCallBackMethod("ObjectSelectionWindow" + _profileCardModel.CallBackId);
                }
                catch { }
            }
            _profileCardModel = value;
            if (_profileCardModel is not null)
            {
                try
                {
                    SeltavanClient.RegisterCallBackMethod("ObjectSelectionWindow" + _profileCardModel.CallBackId,
                                                                    ObjectSelectionWindow);
                }
                catch { }
                StateHasChanged();
            }
        }
    }

    /// <summary>
    /// The client calls this method. The JSON is deserialized on the thread pool with the same
    /// converter options used for replies. It returns "shown" when a request was parsed and "Not
    /// shown" when deserialization yields null.
    /// </summary>
    private async Task<string> ObjectSelectionWindow(string sender, string showMessageBoxMessage)
    {
        ObjectSelectionWindowMessageRequest objectSelectionMessageRequest = await Task.Run(() =>
        {
            JsonSerializerOptions options = new JsonSerializerOptions { WriteIndented = true, Converters = { new TypeConverter() } };
            return JsonSerializer.Deserialize<ObjectSelectionWindowMessageRequest>(showMessageBoxMessage, options);
        });
        string objKey = "Not shown";
        if (objectSelectionMessageRequest is not null)
        {
            // View state has to be captured before the new request replaces the old one and before
            // any rerender changes CurrentView.
            CaptureViewStateForOpen();
            _objectSelectionMessage = objectSelectionMessageRequest;
            
            // An empty or missing view name keeps the previous _viewName, so the hosted view and
            // its key stay the same.
            if (!string.IsNullOrEmpty(objectSelectionMessageRequest.ViewName))
                _viewName = objectSelectionMessageRequest.ViewName;

            objKey = "shown";
            _isDisposed = false;
            _renderCurrentPage = true;
            IsVisible = true;
            // The method runs outside the renderer's context, so the rerender is marshalled
            // through InvokeAsync.
            await InvokeAsync(StateHasChanged);
        }
        return objKey;
    }

    /// <summary>
    /// Opens the window from code with an already built request. It skips the JSON step and the
    /// callback's return value, but it sets the same flags in the same order.
    /// </summary>
    public async Task ShowObjectSelection(ObjectSelectionWindowMessageRequest msg)
    {
        CaptureViewStateForOpen();
        _objectSelectionMessage = msg;
        _isDisposed = false;
        _renderCurrentPage = true;
        IsVisible = true;
        await InvokeAsync(StateHasChanged);
    }
   

    /// <summary>
    /// Builds the reply for the client that sent the request. It returns without sending anything
    /// when the client info cannot be fetched, or when the profile model or the stored request is
    /// missing.
    /// </summary>
    private async Task SendMessageBackAsync(DialogResult dlgResult)
    {
        SeltavanClientInfo cInfo = null;
        try
        {
            cInfo = await SeltavanClient.GetSeltavanClient();
        }
        catch (Exception ex)
        {
            Log4NetLogger.Debug(typeof(ObjectSelection), "SendMessageBackAsync failed", ex);
        }
        if (cInfo is null || _profileCardModel is null || _objectSelectionMessage is null) return;

        ObjectSelectionWindowMessageResponse objResponse = new ObjectSelectionWindowMessageResponse();

        objResponse.RequestId = _objectSelectionMessage.RequestId;

        objResponse.Result = dlgResult;

        // The reply starts from empty key lists, so a Cancel result always carries no keys.
        objResponse.SelectedObjectKeys.Clear();
        objResponse.SelectedLinkObjectKeys.Clear();

        if (dlgResult == DialogResult.Accept)
            GetResponse(ref objResponse);

        // The target method "ObjectSelectionResult" + CallBackId matches the callback id used when
        // the request was received.
        SeltavanClientHeader clientHeader = new SeltavanClientHeader
        {
            Recipient = cInfo.ClientId,
            Method = "ObjectSelectionResult" + _profileCardModel.CallBackId
        };
        JsonSerializerOptions options = new JsonSerializerOptions { WriteIndented = true, Converters = { new TypeConverter() } };

        await SeltavanClient.CallMethodAsync(clientHeader, JsonSerializer.Serialize(objResponse, options));
    }
    /// <summary>
    /// Fills the keys from the hosted view's grid selection, or from its tree selection when there
    /// is no grid. If the view has neither, nothing is added.
    /// </summary>
    private void GetResponse(ref ObjectSelectionWindowMessageResponse response)
    {
        if (_currentView is not null)
        {
            if (_currentView.Grid is { } grid)
            {
                AddSelectionKeys(response, grid.SelectedItems);
            }
            else if (_currentView.Tree is { } tree)
            {
                AddSelectionKeys(response, tree.SelectedObjects);
            }
            StateProvider.CurrentView = _currentView;
        }
    }

    /// <summary>
    /// Each row is checked separately for a plain object key and a link object key. A row can
    /// contribute to one list, both lists or neither.
    /// </summary>
    private static void AddSelectionKeys(ObjectSelectionWindowMessageResponse response, IEnumerable<SeltavanItem> selectedRows)
    {
        foreach (var row in selectedRows)
        {
            if (TryGetObjectKey(row, "CLASS_ID", "OBJECT_ID", out var key))
                response.SelectedObjectKeys.Add(key);

            if (TryGetObjectKey(row, "LINK_CLASS_ID", "LINK_OBJECT_ID", out var linkKey))
                response.SelectedLinkObjectKeys.Add(linkKey);
        }
    }

    /// <summary>
    /// Both columns must exist and parse as integers. For example, CLASS_ID "12" and OBJECT_ID
    /// "345" give GetKey(12, 345) and true. A missing column, a null value or "abc" gives false
    /// with an empty key.
    /// </summary>
    private static bool TryGetObjectKey(IReadOnlyDictionary<string, object> row, string classColumn, string objectColumn, out string key)
    {
        key = string.Empty;
        if (!row.TryGetValue(classColumn, out var classVal) || !row.TryGetValue(objectColumn, out var objectVal))
            return false;
        if (!int.TryParse(classVal?.ToString(), out var classId) || !int.TryParse(objectVal?.ToString(), out var objectId))
            return false;
        key = BasicObjectManager.GetKey(classId, objectId);
        return true;
    }

    private async Task OnAcceptClickHandler(MouseEventArgs e)
    {
        // With a single OnClose handler, only the first selected key is reported. UnwrapKey splits
        // it, and its second output is the value passed to OnClose. With no selection, -1 is
        // passed.
        if (OnClose is not null && OnClose.HasSingleTarget)
        {
            ObjectSelectionWindowMessageResponse objResponse = new ObjectSelectionWindowMessageResponse();
            GetResponse(ref objResponse);
            if (objResponse.SelectedObjectKeys.Count > 0)
            {
                int tableId = -1;
                int rowId = -1;
                BasicObjectManager.UnwrapKey(objResponse.SelectedObjectKeys[0], out rowId, out tableId);
                await OnClose.Invoke(tableId);
            }
            else
                await OnClose.Invoke(-1);
        }
        else
            await SendMessageBackAsync(DialogResult.Accept);
        // The close steps run after either result path, in this order: hide, unhook double-click,
        // restore the view state, then rerender.
        _isDisposed = true;
        IsVisible = false;
        UnregisterDoubleClick();
        await RestoreViewStateAfterCloseAsync();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Cancel reports -1 to a single OnClose handler. Otherwise it sends a Cancel reply, which
    /// carries no keys.
    /// </summary>
    private async Task OnCancelClickHandler(MouseEventArgs e)
    {
        if (OnClose is not null && OnClose.HasSingleTarget)
            await OnClose.Invoke(-1);
        else
            await SendMessageBackAsync(DialogResult.Cancel);
        _isDisposed = true;
        IsVisible = false;
        UnregisterDoubleClick();
        await RestoreViewStateAfterCloseAsync();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Uses the same condition as the subscribe step, so the handler is removed only when the event
    /// is empty or has several targets. Any exception is ignored.
    /// </summary>
    private void UnregisterDoubleClick()
    {
        if (_currentView is not null)
        {
            try
            {
                if (_currentView.OnSeltavanItemDoubleClick is null || !_currentView.OnSeltavanItemDoubleClick.HasSingleTarget)
                {
                    _currentView.OnSeltavanItemDoubleClick -= OnSeltavanItemDoubleClicked;
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// For a stacked window, remembers the current view so it can be put back. For a normal window,
    /// nothing is saved, because closing clears the view.
    /// </summary>
    private void CaptureViewStateForOpen()
    {
        _openedStackedAboveCart = StackAboveCart;
        _previousCurrentView = _openedStackedAboveCart ? StateProvider.CurrentView : null;
    }

    /// <summary>
    /// A stacked window restores the saved view. A normal window clears CurrentView and calls
    /// ChangeViewCountAsync(-2). Both cases then reset the captured state for the next open.
    /// </summary>
    private async Task RestoreViewStateAfterCloseAsync()
    {
        if (_openedStackedAboveCart)
        {
            StateProvider.CurrentView = _previousCurrentView;
        }
        else
        {
            StateProvider.CurrentView = null;
            await StateProvider.ChangeViewCountAsync(-2);
        }
        _previousCurrentView = null;
        _openedStackedAboveCart = false;
    }

    /// <summary>
    /// Unhooks the double-click handler and unregisters the client callback through the
    /// ProfileCardModel setter before base disposal runs.
    /// </summary>
    protected override async ValueTask DisposeAsyncCore(bool disposing)
    {
        UnregisterDoubleClick();
        ProfileCardModel = null;
        await base.DisposeAsyncCore(disposing);
    }
}
