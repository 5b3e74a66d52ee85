/*
 * Shows a modal window where the user picks objects from an embedded view and collects them in an
 * editable cart. The window is driven by callbacks registered with the Seltavan client. Setting
 * ProfileCardModel registers two callbacks keyed by its CallBackId: one delivers a window request,
 * which resets the state, loads the existing positions and shows the window; the other delivers
 * the results of value selections. After the first render following a request, the embedded
 * SeltavanView is wired for double clicks and loaded with the requested view and query. Objects
 * added by double click or the add button are loaded in full, matched against cart rows by
 * identity columns, and either incremented or appended. Accept or cancel sends the outcome to the
 * client and hides the window only after a successful send, while _sendStarted, _isAddingObjects
 * and _pendingValueSelect keep these operations from overlapping.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PririDex.Infrastructure.Service;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.ProfileCard.Model;
using PririDex.SharedComponents.Services;
using System.Data;
using System.Globalization;
using System.Text.Json;
using Telerik.Blazor.Components;
using PririDex.SharedComponents.Loading;
using Exception = System.Exception;
using IconPosition = PririDex.SharedComponents.ProfileCard.Settings.IconPosition;
using TextPosition = PririDex.SharedComponents.ProfileCard.Settings.TextPosition;

namespace PririDex.SharedComponents.Controls
{
    /// <summary>
    /// The window is built in code in BuildRenderTree rather than markup, and what it shows depends
    /// entirely on the last window request received through the client callbacks.
    /// </summary>
    public class ObjectCartSelection : SeltavanBaseWindow
    {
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
        [Inject] private Common.Infrastructure.ISeltavanClientClient SeltavanClient { get; set; }
        [Inject] private Microsoft.JSInterop.IJSRuntime Js { get; set; }

        /// <summary>
        /// Emitted in every render, also while the window is closed, so the classes for the layout,
        /// toolbar, error and busy banners and cart pane are always defined; the banners take their
        /// colors from kendo theme variables.
        /// </summary>
        private const string SelectionStyles = @"<style>
    .sm-object-cart-selection-window .k-window-content {
        padding: 0;
    }

    .sm-object-cart-selection-layout {
        display: flex;
        flex-direction: column;
        width: 100%;
        height: 100%;
        min-height: 0;
    }

    .sm-object-cart-selection-toolbar {
        display: flex;
        flex: 0 0 40px;
        align-items: center;
        gap: 10px;
        padding: 0 10px;
    }

    .sm-object-cart-selection-body {
        flex: 1 1 auto;
        min-height: 0;
        width: 100%;
    }

    .sm-object-cart-selection-view {
        height: 100%;
        min-height: 0;
    }

    .sm-object-cart-selection-error {
        flex: 0 0 auto;
        margin: 0 10px 6px;
        padding: 8px 12px;
        border: 1px solid var(--kendo-color-error);
        background: var(--kendo-color-error-subtle);
        color: var(--kendo-color-on-app-surface);
    }

    .sm-object-cart-selection-busy {
        flex: 0 0 auto;
        margin: 0 10px 6px;
        padding: 8px 12px;
        border: 1px solid var(--kendo-color-info);
        background: var(--kendo-color-info-subtle);
        color: var(--kendo-color-on-app-surface);
    }

    .sm-object-cart-selection-cart {
        height: 100%;
        min-height: 0;
        border-top: 1px solid var(--kendo-color-border-alt);
    }
</style>";

        private TelerikWindow _window;
        /// <summary>
        /// Starts true, so until a window request arrives only the style block renders;
        /// ObjectCartSelectionWindow clears it and a successful result send sets it again.
        /// </summary>
        private bool _isDisposed = true;
        /// <summary>
        /// Local mirror of the embedded view's profile card state; it only drives the toggle
        /// caption and is reset to collapsed for each new request.
        /// </summary>
        private bool _isProfileCardCollapsed = true;
        /// <summary>
        /// Set by each incoming window request and cleared by the next after-render pass, so the
        /// view is loaded once per request.
        /// </summary>
        private bool _renderCurrentPage = false;
        /// <summary>
        /// True from the moment a result send starts until it fails; while set, every toolbar
        /// button and any value selection are blocked.
        /// </summary>
        private bool _sendStarted = false;
        /// <summary>
        /// Guards AddObjectsToCartAsync against reentry, for example a double click that arrives
        /// while the add button's work still awaits object data.
        /// </summary>
        private bool _isAddingObjects = false;
        private string _viewName = string.Empty;
        private string _errorText;
        private List<CartRowViewModel> _cartRows = new();
        /// <summary>
        /// Correlation of the single outstanding value selection: the generated request id, the
        /// cart row it targets and the edited column. A response is applied only when id and column
        /// match, and null means nothing is pending.
        /// </summary>
        private (string RequestId, Guid RowId, string ColumnName)? _pendingValueSelect;
        private ProfileCardModel _profileCardModel;
        /// <summary>
        /// Last window request; it supplies title, view, edit and display columns, identity and
        /// label columns, and it stays set after the window closes.
        /// </summary>
        private Common.ObjectCartSelectionWindowMessageRequest _cartSelectionMessage;
        private ObjectCartGrid _cartGrid;
        private SeltavanView _currentView;

        /// <summary>
        /// Passed unchanged to the TelerikWindow Size parameter.
        /// </summary>
        public string Size { get; set; }

        private string WidthStyle => "100%";
        private string HeightStyle => "100%";
        /// <summary>
        /// Uses the request title when it has text, otherwise the view name cut by GetViewName;
        /// with no request both are null.
        /// </summary>
        private string WindowTitle => !string.IsNullOrWhiteSpace(_cartSelectionMessage?.Title)
            ? _cartSelectionMessage.Title
            : GetViewName(_cartSelectionMessage?.ViewName);
        /// <summary>
        /// Falls back to an empty array when no request has arrived or it carries no edit columns,
        /// so grid binding and row conversion get a list in both cases.
        /// </summary>
        private IReadOnlyList<Common.CartEditColumnDefinition> CartEditColumns
            => (IReadOnlyList<Common.CartEditColumnDefinition>?)_cartSelectionMessage?.EditColumns ?? Array.Empty<Common.CartEditColumnDefinition>();
        private IReadOnlyList<Common.CartDisplayColumn> CartDisplayColumns
            => (IReadOnlyList<Common.CartDisplayColumn>?)_cartSelectionMessage?.CartDisplayColumns ?? Array.Empty<Common.CartDisplayColumn>();

        /// <summary>
        /// The style block goes first with sequence 0, and the window follows only while a request
        /// is active. Visible is bound both ways, so closing from the window itself updates
        /// IsVisible.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, SelectionStyles);

            if (_isDisposed)
            {
                return;
            }

            builder.OpenComponent<TelerikWindow>(1);
            builder.AddComponentParameter(2, "Class", "sm-object-cart-selection-window");
            builder.AddComponentParameter(3, "Width", WidthStyle);
            builder.AddComponentParameter(4, "Height", HeightStyle);
            builder.AddComponentParameter(5, "Size", Size);
            builder.AddComponentParameter(6, "Modal", true);
            // Content is not kept while hidden, so the view and grid are rebuilt each time the
            // window opens.
            builder.AddComponentParameter(7, "PersistContent", false);
            builder.AddComponentParameter(8, "Visible", IsVisible);
            builder.AddComponentParameter(9, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => IsVisible = value));
            // The single title bar action runs the same cancel path as the toolbar button.
            builder.AddAttribute(10, "WindowActions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<WindowAction>(11);
                actions.AddComponentParameter(12, "Title", "Schließen");
                actions.AddComponentParameter(13, "Icon", (object)Telerik.SvgIcons.SvgIcon.X);
                actions.AddComponentParameter(14, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelClickHandler));
                actions.CloseComponent();
            }));
            builder.AddAttribute(15, "WindowTitle", (RenderFragment)(title =>
            {
                title.AddContent(16, WindowTitle);
            }));
            builder.AddAttribute(17, "WindowContent", (RenderFragment)BuildWindowContent);
            builder.AddComponentReferenceCapture(102, value => _window = (TelerikWindow)value);
            builder.CloseComponent();
        }

        /// <summary>
        /// Lays out a toolbar, optional error and busy banners, and a vertical splitter with the
        /// source view above the cart grid. The button enable rules here mirror the guards in the
        /// handlers.
        /// </summary>
        private void BuildWindowContent(RenderTreeBuilder content)
        {
            content.OpenElement(18, "div");
            content.AddAttribute(19, "class", "sm-object-cart-selection-layout");

            content.OpenElement(20, "div");
            content.AddAttribute(21, "class", "sm-object-cart-selection-toolbar");
            // Ok and add are disabled while a send runs, objects are being added or a value
            // selection is pending. Cancel stays usable during adding, and the profile card toggle
            // is blocked only by a send.
            AddToolbarButton(content, 22, "Ok", "check.ico", 150,
                !_sendStarted && !_isAddingObjects && !_pendingValueSelect.HasValue, OnAcceptClickHandler);
            AddToolbarButton(content, 32, "Abbrechen", "forbidden.ico", 150,
                !_sendStarted && !_pendingValueSelect.HasValue, OnCancelClickHandler);
            AddToolbarButton(content, 42, "Hinzufügen", "navigate_plus.ico", 150,
                !_sendStarted && !_isAddingObjects && !_pendingValueSelect.HasValue, OnTransferClickHandler);
            AddToolbarButton(content, 52, _isProfileCardCollapsed ? "Profilkarte öffnen" : "Profilkarte schließen", null, 180,
                !_sendStarted, OnProfileCardToggleClickHandler);
            content.CloseElement();

            // The banner shows whatever the last operation left in _errorText, and role alert
            // makes assistive technology announce it.
            if (!string.IsNullOrWhiteSpace(_errorText))
            {
                content.OpenElement(60, "div");
                content.AddAttribute(61, "class", "sm-object-cart-selection-error");
                content.AddAttribute(62, "role", "alert");
                content.AddContent(63, _errorText);
                content.CloseElement();
            }

            // Shown for the whole time a value-selection request waits for its correlated
            // response.
            if (_pendingValueSelect.HasValue)
            {
                content.AddMarkupContent(64, "<div class=\"sm-object-cart-selection-busy\" role=\"status\" aria-live=\"polite\">Auswahl wird geöffnet…</div>");
            }

            content.OpenElement(65, "div");
            content.AddAttribute(66, "class", "sm-object-cart-selection-body");
            content.OpenComponent<TelerikSplitter>(67);
            content.AddComponentParameter(68, "Orientation", Telerik.Blazor.SplitterOrientation.Vertical);
            content.AddComponentParameter(69, "Height", "100%");
            content.AddAttribute(70, "SplitterPanes", (RenderFragment)(panes =>
            {
                panes.OpenComponent<SplitterPane>(71);
                // The upper view pane starts at 60 percent of the height, and the lower cart pane
                // takes the rest.
                panes.AddComponentParameter(72, "Size", "60%");
                panes.AddComponentParameter(73, "Collapsible", false);
                panes.AddComponentParameter(74, "Resizable", true);
                panes.AddAttribute(75, "ChildContent", (RenderFragment)(pane =>
                {
                    pane.OpenElement(76, "div");
                    pane.AddAttribute(77, "class", "sm-object-cart-selection-view");
                    pane.OpenComponent<SeltavanView>(78);
                    // The embedded view is told it runs inside a selection view, and it suppresses
                    // its profile card, layout persistence and link list.
                    pane.AddComponentParameter(79, "ViewName", _viewName);
                    pane.AddComponentParameter(80, "MobileMode", StateProvider.DeviceMode);
                    pane.AddComponentParameter(81, "IsUsedInSelectionView", true);
                    pane.AddComponentParameter(82, "ForceProfileCardCollapsed", true);
                    pane.AddComponentParameter(83, "SuppressLayoutPersistence", true);
                    pane.AddComponentParameter(84, "SuppressLinkList", true);
                    // The key includes the view name, so a different view creates a new
                    // SeltavanView instance instead of reusing the old one.
                    pane.SetKey("ObjectCartSelection_" + _viewName);
                    // OnAfterRenderSafeAsync needs this reference to subscribe to double clicks
                    // and load the view, and OnTransferClickHandler reads its grid or tree
                    // selection from it.
                    pane.AddComponentReferenceCapture(85, value => _currentView = (SeltavanView)value);
                    pane.CloseComponent();
                    pane.CloseElement();
                }));
                panes.CloseComponent();

                panes.OpenComponent<SplitterPane>(87);
                panes.AddComponentParameter(88, "Collapsible", false);
                panes.AddComponentParameter(89, "Resizable", true);
                panes.AddAttribute(90, "ChildContent", (RenderFragment)(pane =>
                {
                    pane.OpenElement(91, "div");
                    pane.AddAttribute(92, "class", "sm-object-cart-selection-cart");
                    pane.AddAttribute(93, "aria-label", "Warenkorb");
                    pane.OpenComponent<ObjectCartGrid>(94);
                    // The grid receives the current list instance; handlers replace _cartRows with
                    // a copy after changing a row, so the grid gets a new reference.
                    pane.AddComponentParameter(95, "Rows", _cartRows);
                    pane.AddComponentParameter(96, "EditColumns", CartEditColumns);
                    pane.AddComponentParameter(97, "CartDisplayColumns", CartDisplayColumns);
                    // Disables value-select editors while a request is outstanding, matching the
                    // guard in SendValueSelectRequestAsync.
                    pane.AddComponentParameter(98, "ValueSelectDisabled", _pendingValueSelect.HasValue);
                    pane.AddComponentParameter(99, "ValueSelectRequested",
                        new Func<CartRowViewModel, Common.CartEditColumnDefinition, Task>(SendValueSelectRequestAsync));
                    // Edits made in the grid come back through OnCartRowsChanged and replace
                    // _cartRows.
                    pane.AddComponentParameter(100, "RowsChanged", EventCallback.Factory.Create<List<CartRowViewModel>>(this, OnCartRowsChanged));
                    pane.AddComponentReferenceCapture(101, value => _cartGrid = (ObjectCartGrid)value);
                    pane.CloseComponent();
                    pane.CloseElement();
                }));
                panes.CloseComponent();
            }));
            content.CloseComponent();
            content.CloseElement();

            content.CloseElement();
        }

        /// <summary>
        /// Each call uses nine sequence numbers starting at sequence, so callers space their starts
        /// by ten: 22 covers 22 to 30, and 32 covers 32 to 40. The image parameter is left out when
        /// imageFile is null, which the profile card toggle uses. Height and the icon and text
        /// positions are the same for every button.
        /// </summary>
        private void AddToolbarButton(RenderTreeBuilder builder, int sequence, string caption, string imageFile, int width, bool enabled, Func<MouseEventArgs, Task> onClick)
        {
            builder.OpenComponent<CoButton>(sequence);
            builder.AddComponentParameter(sequence + 1, "Caption", caption);
            if (imageFile != null)
            {
                builder.AddComponentParameter(sequence + 2, "ImageFile", imageFile);
            }
            builder.AddComponentParameter(sequence + 3, "Width", width);
            builder.AddComponentParameter(sequence + 4, "Height", 32);
            builder.AddComponentParameter(sequence + 5, "Enabled", enabled);
            builder.AddComponentParameter(sequence + 6, "ButtonIconPosition", IconPosition.Left);
            builder.AddComponentParameter(sequence + 7, "ButtonTextPosition", TextPosition.Center);
            builder.AddComponentParameter(sequence + 8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            builder.CloseComponent();
        }

        /// <summary>
        /// Runs the view setup only on the render that follows a new request, whatever firstRender
        /// says.
        /// </summary>
        protected override async Task OnAfterRenderSafeAsync(bool firstRender)
        {
            if (!_renderCurrentPage || _cartSelectionMessage == null)
            {
                return;
            }

            // The flag is cleared before the null check, so if the view reference is not captured
            // yet, the view is not loaded until the next request.
            _renderCurrentPage = false;

            if (_currentView == null)
            {
                return;
            }

            // Removing the handler before adding it keeps exactly one subscription when a request
            // reuses a view instance that was already wired.
            _currentView.OnSeltavanItemDoubleClick -= OnSeltavanItemDoubleClicked;
            _currentView.OnSeltavanItemDoubleClick += OnSeltavanItemDoubleClicked;
            // Makes the embedded view the current view in the shared state;
            // SendResultAndCloseAsync clears it again.
            StateProvider.CurrentView = _currentView;

            // With a view name, the query is passed when present and an empty query otherwise;
            // without a view name nothing is loaded.
            if (!string.IsNullOrEmpty(_cartSelectionMessage.ViewName) && !string.IsNullOrEmpty(_cartSelectionMessage.ViewQuery))
            {
                await _currentView.ShowViewAsync(_cartSelectionMessage.ViewName, _cartSelectionMessage.ViewQuery, null, null, null, CancellationToken.None);
            }
            else if (!string.IsNullOrEmpty(_cartSelectionMessage.ViewName))
            {
                await _currentView.ShowViewAsync(_cartSelectionMessage.ViewName, string.Empty, null, null, null, CancellationToken.None);
            }
        }

        /// <summary>
        /// Changing the model moves both client callbacks to the new CallBackId: the old names are
        /// unregistered first, then the new ones are registered. Errors from the client are
        /// swallowed in both steps, so assigning does not throw from these calls. Setting null, as
        /// DisposeAsyncCore does, only unregisters.
        /// </summary>
        public ProfileCardModel ProfileCardModel
        {
            get => _profileCardModel;
            set
            {
                if (_profileCardModel != null)
                {
                    try
                    {
                        // Callback names are a fixed prefix joined with CallBackId, so a
                        // CallBackId of abc gives ObjectCartSelectionWindowabc. The methods this
                        // class calls on the client are built the same way.
                        SeltavanClient.UnRegisterCallBackMethod("ObjectCartSelectionWindow" + _profileCardModel.CallBackId);
                        SeltavanClient.UnRegisterCallBackMethod("ObjectCartValueSelectResult" + _profileCardModel.CallBackId);
                    }
                    catch
                    {
                    }
                }

                _profileCardModel = value;

                if (_profileCardModel != null)
                {
                    try
                    {
                        SeltavanClient.RegisterCallBackMethod("ObjectCartSelectionWindow" + _profileCardModel.CallBackId, ObjectCartSelectionWindow);
                        SeltavanClient.RegisterCallBackMethod("ObjectCartValueSelectResult" + _profileCardModel.CallBackId, OnValueSelectResult);
                    }
                    catch
                    {
                    }

                    // Re-renders after a new model is set; clearing the model does not trigger a
                    // render here.
                    StateHasChanged();
                }
            }
        }

        /// <summary>
        /// Indicates whether a value-select request is still awaiting its correlated result.
        /// </summary>
        [Parameter] public EventCallback<bool> ValueSelectPendingChanged { get; set; }

        /// <summary>
        /// Routes the parameter callback through the renderer's dispatcher, because callers include
        /// client callbacks that do not come from a UI event.
        /// </summary>
        private Task NotifyValueSelectPendingChangedAsync(bool isPending)
            => InvokeAsync(() => ValueSelectPendingChanged.InvokeAsync(isPending));

        /// <summary>
        /// Handles an incoming window request. Deserialisation runs on a thread-pool task, and a
        /// null result returns "Not shown" and leaves the current state unchanged. Otherwise any
        /// pending value selection is dropped and reported as finished, the cart is rebuilt from
        /// the existing positions, and the window is made visible. The returned string is the
        /// acknowledgement sent back to the caller.
        /// </summary>
        private async Task<string> ObjectCartSelectionWindow(string sender, string message)
        {
            var request = await Task.Run(() => JsonSerializer.Deserialize<Common.ObjectCartSelectionWindowMessageRequest>(message, CreateSerializerOptions()));

            if (request == null)
            {
                return "Not shown";
            }

            _cartSelectionMessage = request;
            _pendingValueSelect = null;
            await NotifyValueSelectPendingChangedAsync(false);
            _viewName = request.ViewName ?? string.Empty;
            _errorText = request.ErrorText;
            // Each existing position becomes a view-model row built against the request's edit
            // columns.
            _cartRows = request.ExistingPositions
                .Select(row => CartRowViewModel.FromContract(row, request.EditColumns))
                .ToList();
            _isDisposed = false;
            _sendStarted = false;
            _isProfileCardCollapsed = true;
            // This flag makes the next OnAfterRender attach the double-click handler and load the
            // requested view once the SeltavanView reference exists.
            _renderCurrentPage = true;
            IsVisible = true;

            // StateHasChanged goes through InvokeAsync because this method runs as a client
            // callback, not as a UI event handler.
            await InvokeAsync(StateHasChanged);
            return "shown";
        }

        /// <summary>
        /// Applies the result of a value selection. The response is checked against the pending
        /// correlation twice: first on the calling thread to drop stale or foreign responses, then
        /// again inside InvokeAsync, because the pending value can change in between. Returns
        /// Ignored for mismatches, Handled when the response ended the pending selection, and
        /// Rejected when deserialising or handling throws.
        /// </summary>
        private async Task<string> OnValueSelectResult(string sender, string message)
        {
            try
            {
                var response = await Task.Run(() => JsonSerializer.Deserialize<Common.ObjectCartValueSelectResponse>(message, CreateSerializerOptions()));
                var pending = _pendingValueSelect;

                if (response == null || pending is null
                    || !string.Equals(response.RequestId, pending.Value.RequestId, StringComparison.Ordinal)
                    || !string.Equals(response.ColumnName, pending.Value.ColumnName, StringComparison.Ordinal))
                {
                    return "Ignored";
                }

                // Set to Handled only inside the dispatcher block, and the pending-changed
                // notification below depends on it.
                var acknowledgement = "Ignored";
                await InvokeAsync(() =>
                {
                    var current = _pendingValueSelect;
                    if (current is null
                        || !string.Equals(response.RequestId, current.Value.RequestId, StringComparison.Ordinal)
                        || !string.Equals(response.ColumnName, current.Value.ColumnName, StringComparison.Ordinal))
                    {
                        return;
                    }

                    // Cleared before the value is applied, so any status, including a failed
                    // apply, ends the pending state.
                    _pendingValueSelect = null;
                    acknowledgement = "Handled";

                    if (response.Status == Common.Infrastructure.CartValueSelectStatus.Success)
                    {
                        // The row and column are looked up again because the cart may have been
                        // edited or replaced while the selection was open; a duplicate id or name
                        // makes SingleOrDefault throw, which the outer catch turns into Rejected.
                        var row = _cartRows.SingleOrDefault(candidate => candidate.RowId == current.Value.RowId);
                        var definition = CartEditColumns.SingleOrDefault(candidate
                            => string.Equals(candidate.ColumnName, current.Value.ColumnName, StringComparison.Ordinal));

                        if (row == null || definition == null)
                        {
                            _errorText = "Die ausgewählte Warenkorbzeile oder Spalte ist nicht mehr verfügbar.";
                        }
                        else
                        {
                            try
                            {
                                row.ApplyValueSelectResult(definition, response.Value, response.DisplayValue);
                                // A new list instance is assigned so the grid sees a changed Rows
                                // parameter.
                                _cartRows = _cartRows.ToList();
                                _errorText = null;
                            }
                            catch (Exception exception)
                            {
                                _errorText = "Der ausgewählte Wert konnte nicht übernommen werden.";
                                Log4NetLogger.Debug(typeof(ObjectCartSelection), "Applying a cart value-select response failed.", exception);
                            }
                        }
                    }
                    else if (response.Status == Common.Infrastructure.CartValueSelectStatus.Canceled)
                    {
                        // Canceled shows the sender's error text if there is any and otherwise
                        // clears the banner.
                        _errorText = string.IsNullOrWhiteSpace(response.ErrorText) ? null : response.ErrorText;
                    }
                    else if (response.Status == Common.Infrastructure.CartValueSelectStatus.NoSelection)
                    {
                        // The remaining statuses get a default message when the response carries
                        // none: NoSelection reports an unchanged value, and any other status
                        // reports a failed selection.
                        _errorText = string.IsNullOrWhiteSpace(response.ErrorText)
                            ? "Die Auswahl hat den Wert nicht geändert."
                            : response.ErrorText;
                    }
                    else
                    {
                        _errorText = string.IsNullOrWhiteSpace(response.ErrorText)
                            ? "Die Auswahl ist fehlgeschlagen."
                            : response.ErrorText;
                    }

                    StateHasChanged();
                });

                if (string.Equals(acknowledgement, "Handled", StringComparison.Ordinal))
                {
                    await NotifyValueSelectPendingChangedAsync(false);
                }

                return acknowledgement;
            }
            catch (Exception exception)
            {
                Log4NetLogger.Debug(typeof(ObjectCartSelection), "Receiving a cart value-select response failed.", exception);
                return "Rejected";
            }
        }

        /// <summary>
        /// Starts a value selection for one cell, invoked by the grid. The correlation is stored
        /// and the UI re-rendered before the client call, so buttons and editors are disabled while
        /// it runs. The chosen value arrives later through OnValueSelectResult, not from this call.
        /// </summary>
        private async Task SendValueSelectRequestAsync(CartRowViewModel row, Common.CartEditColumnDefinition definition)
        {
            ArgumentNullException.ThrowIfNull(row);
            ArgumentNullException.ThrowIfNull(definition);

            // Form-level work is guarded, so no second request can overwrite the correlation.
            if (_sendStarted || _isAddingObjects || _pendingValueSelect is not null
                || _profileCardModel == null || _cartSelectionMessage == null
                || !definition.HasValueSelect || string.IsNullOrWhiteSpace(definition.ColumnName))
            {
                return;
            }

            // The "N" format gives 32 hex digits without hyphens, and a response must echo it
            // exactly to be accepted.
            var requestId = Guid.NewGuid().ToString("N");
            _pendingValueSelect = (requestId, row.RowId, definition.ColumnName);
            _errorText = null;
            await NotifyValueSelectPendingChangedAsync(true);
            await InvokeAsync(StateHasChanged);

            try
            {
                // A null client is turned into an exception so the catch block handles it like any
                // other failed send.
                var clientInfo = await SeltavanClient.GetSeltavanClient();
                if (clientInfo == null)
                {
                    throw new InvalidOperationException("No ClientCore recipient is available for cart value selection.");
                }

                var request = new Common.ObjectCartValueSelectRequest
                {
                    RequestId = requestId,
                    ColumnName = definition.ColumnName,
                    Row = row.ToContract(CartEditColumns)
                };

                // The target method uses the same CallBackId as the registered result callback,
                // which routes the response back to OnValueSelectResult.
                var header = new Common.Infrastructure.SeltavanClientHeader
                {
                    Recipient = clientInfo.ClientId,
                    Method = "ObjectCartValueSelect" + _profileCardModel.CallBackId
                };

                await SeltavanClient.CallMethodAsync(header, JsonSerializer.Serialize(request, CreateSerializerOptions()));
            }
            catch (Exception exception)
            {
                // The pending state is cleared only if it still belongs to this request, so a
                // newer correlation is kept.
                if (string.Equals(_pendingValueSelect?.RequestId, requestId, StringComparison.Ordinal))
                {
                    _pendingValueSelect = null;
                    await NotifyValueSelectPendingChangedAsync(false);
                }
                _errorText = "Die Auswahl konnte nicht gestartet werden. Bitte versuchen Sie es erneut.";
                Log4NetLogger.Debug(typeof(ObjectCartSelection), "Sending a cart value-select request failed.", exception);
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Adds a double-clicked item only when its CLASS_ID and OBJECT_ID parse as integers in the
        /// current culture; otherwise the double click does nothing.
        /// </summary>
        private async Task OnSeltavanItemDoubleClicked(object sender, SeltavanItem item)
        {
            if (!item.TryGetValue("CLASS_ID", out var classValue)
                || !item.TryGetValue("OBJECT_ID", out var objectValue)
                || !int.TryParse(classValue?.ToString(), out var classId)
                || !int.TryParse(objectValue?.ToString(), out var objectId))
            {
                return;
            }

            await AddObjectsToCartAsync(new[] { item });
        }

        /// <summary>
        /// Takes the selection from the view's grid, or from its tree when no grid exists, and sets
        /// an error when nothing is selected. That error shows on the render Blazor performs after
        /// the click callback completes.
        /// </summary>
        private async Task OnTransferClickHandler(MouseEventArgs args)
        {
            if (_currentView == null)
            {
                return;
            }

            // A grid with an empty selection yields an empty list rather than null, so the tree is
            // used only when Grid is null.
            var selectedObjects = _currentView.Grid?.SelectedItems.ToList()
                ?? _currentView.Tree?.SelectedObjects
                ?? new List<SeltavanItem>();

            if (selectedObjects.Count == 0)
            {
                _errorText = "Bitte wählen Sie zuerst mindestens ein Objekt aus.";
                return;
            }

            await AddObjectsToCartAsync(selectedObjects);
        }

        /// <summary>
        /// Adds source rows to the cart one at a time. Nothing happens while another add, a send or
        /// a value selection runs, without a request, or when the request has no identity columns.
        /// Rows without parseable ids or without a basic object are skipped silently, and rows
        /// without identity values are skipped with an error. A row whose identity matches an
        /// existing cart row only increments that row; otherwise a new row with default values is
        /// appended.
        /// </summary>
        private async Task AddObjectsToCartAsync(IReadOnlyList<SeltavanItem> sourceRows)
        {
            if (_isAddingObjects || _sendStarted || _pendingValueSelect is not null || _cartSelectionMessage == null || _cartSelectionMessage.IdentColumnNames.Count == 0)
            {
                return;
            }

            _isAddingObjects = true;

            try
            {
                var cartChanged = false;

                foreach (var sourceRow in sourceRows)
                {
                    if (!TryGetIntValue(sourceRow, "CLASS_ID", out var sourceClassId)
                        || !TryGetIntValue(sourceRow, "OBJECT_ID", out var sourceObjectId))
                    {
                        continue;
                    }

                    // The basic object lookup by class and object id decides whether the row is
                    // processed at all.
                    var sourceObject = Bom.GetBasicObject(sourceClassId, sourceObjectId);
                    if (sourceObject == null)
                    {
                        continue;
                    }

                    var objectData = await LoadFullObjectDataAsync(sourceObject);
                    // Identity is read from the loaded object data, not from the view row.
                    var identityValues = GetIdentityValues(objectData, _cartSelectionMessage.IdentColumnNames);

                    if (identityValues.Count == 0)
                    {
                        _errorText = "Das ausgewählte Objekt enthält keine Werte für die konfigurierten Identifikationsspalten.";
                        continue;
                    }

                    // Example: with identity columns A and B and values 1 and 2, the first cart
                    // row whose MatchesIdentity accepts that pair is incremented instead of a
                    // second row being added.
                    var existingRow = _cartRows.FirstOrDefault(row => row.MatchesIdentity(identityValues));

                    if (existingRow != null)
                    {
                        // Existing duplicate: keep the row values and only apply the configured increments.
                        foreach (var definition in _cartSelectionMessage.EditColumns)
                        {
                            // Only increment-type columns with a non-empty increment value are
                            // applied; the other values of the existing row are left as they are.
                            if (!string.IsNullOrWhiteSpace(definition.IncrementValue)
                                && definition.ColumnType is Common.Infrastructure.CartEditColumnType.IncrementNumeric
                                    or Common.Infrastructure.CartEditColumnType.IncrementText)
                            {
                                existingRow.TryApplyLegacyIncrement(definition);
                            }
                        }

                        // A duplicate counts as a change even when no column was incremented.
                        cartChanged = true;
                        continue;
                    }

                    var newRow = CreateNewCartRow(
                        sourceObject,
                        sourceRow,
                        objectData,
                        _cartSelectionMessage);

                    var newViewRow = CartRowViewModel.FromContract(newRow, _cartSelectionMessage.EditColumns);
                    // The identity values are stored on the new row so later adds of the same
                    // object match it.
                    newViewRow.SetIdentityValues(identityValues);
                    _cartRows.Add(newViewRow);
                    cartChanged = true;
                }

                // When any row changed, the list is replaced with a copy and the banner is
                // cleared, which also removes an identity error raised by an earlier row in the
                // same batch.
                if (cartChanged)
                {
                    _cartRows = _cartRows.ToList();
                    _errorText = null;
                }
            }
            catch (Exception exception)
            {
                // Any exception ends the whole batch, and rows handled before it stay in
                // _cartRows.
                _errorText = "Die vollständigen Objektdaten konnten nicht in den Warenkorb übernommen werden.";
                Log4NetLogger.Debug(typeof(ObjectCartSelection), "Adding full source-object data to the cart failed.", exception);
            }
            finally
            {
                // The flag is released and a render requested on every path, so the buttons become
                // usable again.
                _isAddingObjects = false;
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Loads the object through the profile card screen of its class and returns the first data
        /// row as an ordinal-keyed dictionary. No profile card, an empty message, no data, or a
        /// first entry that is not a dictionary each yield an empty dictionary rather than an
        /// error.
        /// </summary>
        private async Task<Dictionary<string, object>> LoadFullObjectDataAsync(BasicObject sourceObject)
        {
            var profileCard = await PririDex.SharedComponents.ProfileCard.ProfileCard.GetProfileCard(StateProvider, sourceObject.ClassId);
            var result = new Dictionary<string, object>(StringComparer.Ordinal);

            if (profileCard == null)
            {
                return result;
            }

            var rawMessage = await ProfileCardModel.DisplayObjectDataAsync(
                StateProvider,
                sourceObject.ClassId,
                sourceObject.ObjectId,
                int.MinValue,
                int.MinValue,
                CancellationToken.None,
                profileCard.ScreenName);

            if (string.IsNullOrWhiteSpace(rawMessage))
            {
                return result;
            }

            var objectDataList = Converter.DeserializeSingeObjectData(rawMessage);

            if (objectDataList.Count == 0 || objectDataList[0].Data.Count == 0)
            {
                return result;
            }

            // Only the first data entry of the first result is used.
            if (objectDataList[0].Data[0] is not System.Collections.Generic.IDictionary<string, object> row)
            {
                return result;
            }

            foreach (var item in row)
            {
                result[item.Key] = item.Value;
            }

            return result;
        }

        /// <summary>
        /// Collects the configured identity columns found in the object data. Empty names and
        /// missing columns are skipped, so the result may hold only some of the columns. It is
        /// empty when none is found, which the caller treats as an error.
        /// </summary>
        private static Dictionary<string, object> GetIdentityValues(IReadOnlyDictionary<string, object> objectData, IReadOnlyList<string> identityColumns)
        {
            var result = new Dictionary<string, object>(StringComparer.Ordinal);

            foreach (var column in identityColumns)
            {
                if (!string.IsNullOrEmpty(column) && objectData.TryGetValue(column, out var value))
                {
                    result[column] = value;
                }
            }

            return result;
        }

        /// <summary>
        /// Builds the wire row for a newly added object. List entry ids come from the basic object,
        /// and the optional link ids come from the view row. Label and number come from the first
        /// non-empty configured columns, all object data is added as invariant strings, and each
        /// named edit column is set to its default value.
        /// </summary>
        private static Common.CartRowData CreateNewCartRow(
            BasicObject sourceObject,
            IReadOnlyDictionary<string, object> sourceRow,
            IReadOnlyDictionary<string, object> objectData,
            Common.ObjectCartSelectionWindowMessageRequest request)
        {
            // A missing or non-integer LINK_CLASS_ID or LINK_OBJECT_ID leaves the link id null
            // rather than 0.
            int? linkClassId = TryGetIntValue(sourceRow, "LINK_CLASS_ID", out var sourceLinkClassId) ? sourceLinkClassId : null;
            int? linkObjectId = TryGetIntValue(sourceRow, "LINK_OBJECT_ID", out var sourceLinkObjectId) ? sourceLinkObjectId : null;

            var row = new Common.CartRowData
            {
                Status = 1,
                ListEntryClassId = sourceObject.ClassId,
                ListEntryObjectId = sourceObject.ObjectId,
                LinkClassId = linkClassId,
                LinkObjectId = linkObjectId,
                Bezeichnung = GetFirstObjectValue(objectData, request.BasketBezCols),
                Nummer = GetFirstObjectValue(objectData, request.BasketIdCols),
                SourceValues = BuildInvariantSourceValues(objectData)
            };

            foreach (var definition in request.EditColumns)
            {
                if (string.IsNullOrEmpty(definition.ColumnName))
                {
                    continue;
                }

                // New rows start from the configured defaults.
                row.Values[definition.ColumnName] = definition.DefaultValue;
            }

            return row;
        }

        /// <summary>
        /// Parses with the invariant culture and integer style, so "42" and " -7 " succeed while
        /// "4.2", "1,000" and null fail; value is 0 whenever false is returned.
        /// </summary>
        private static bool TryGetIntValue(IReadOnlyDictionary<string, object> row, string columnName, out int value)
        {
            value = 0;

            return row.TryGetValue(columnName, out var rawValue)
                && int.TryParse(rawValue?.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Keeps every non-empty column name, with its value formatted by
        /// CartWireValueConverter.FormatInvariantValue.
        /// </summary>
        private static Dictionary<string, string> BuildInvariantSourceValues(IReadOnlyDictionary<string, object> objectData)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);

            foreach (var (columnName, value) in objectData)
            {
                if (!string.IsNullOrEmpty(columnName))
                {
                    result[columnName] = Common.Infrastructure.CartWireValueConverter.FormatInvariantValue(value);
                }
            }

            return result;
        }

        /// <summary>
        /// Tries the columns in order and returns the first value that formats to non-empty text in
        /// the current culture. Example: with columns Name and Code, Name missing and Code holding
        /// 12, the result is "12"; a null value formats to an empty string and is skipped. Returns
        /// null when no column yields text.
        /// </summary>
        private static string GetFirstObjectValue(IReadOnlyDictionary<string, object> objectData, IReadOnlyList<string> columns)
        {
            foreach (var column in columns)
            {
                if (objectData.TryGetValue(column, out var value))
                {
                    var text = Convert.ToString(value, CultureInfo.CurrentCulture);

                    if (!string.IsNullOrEmpty(text))
                    {
                        return text;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Takes over the list the grid reports after a user edit; that same list instance becomes
        /// the cart state.
        /// </summary>
        private void OnCartRowsChanged(List<CartRowViewModel> rows)
        {
            _cartRows = rows;
        }

        /// <summary>
        /// Ok with an empty cart asks for confirmation first, and the message warns that all
        /// existing positions are removed. Declining, or having no message box, keeps the window
        /// open.
        /// </summary>
        private async Task OnAcceptClickHandler(MouseEventArgs args)
        {
            if (_sendStarted || _isAddingObjects || _pendingValueSelect is not null)
            {
                return;
            }

            if (_cartRows.Count == 0 && !await ConfirmEmptyCartAsync())
            {
                return;
            }

            await SendResultAndCloseAsync(Common.Dialog.DialogResult.Ok);
        }

        /// <summary>
        /// Cancel sends a Cancel result without rows through the same send path, so it is refused
        /// while a send or value selection is running.
        /// </summary>
        private Task OnCancelClickHandler(MouseEventArgs args)
        {
            return SendResultAndCloseAsync(Common.Dialog.DialogResult.Cancel);
        }

        /// <summary>
        /// Flips the local state and tells the embedded view to collapse or expand its profile
        /// card; the button caption follows on the next render.
        /// </summary>
        private async Task OnProfileCardToggleClickHandler(MouseEventArgs args)
        {
            if (_currentView == null || _sendStarted)
            {
                return;
            }

            _isProfileCardCollapsed = !_isProfileCardCollapsed;
            await _currentView.SetProfileCardCollapsedAsync(_isProfileCardCollapsed);
        }

        /// <summary>
        /// Turns the callback-based message box into an awaitable answer, where only Yes completes
        /// with true. Without an SmMessageBox handler it returns false at once.
        /// </summary>
        private async Task<bool> ConfirmEmptyCartAsync()
        {
            if (StateProvider.GetMessageBoxHandler() is not SmMessageBox messageBox)
            {
                return false;
            }

            // RunContinuationsAsynchronously keeps the awaiting code from running inside the
            // message box callback when the result is set.
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            await messageBox.ShowMessageBoxAsync(
                "Alle vorhandenen Positionen werden entfernt - fortfahren?",
                Common.Dialog.MessageType.Warning,
                Common.Dialog.MessageBoxButtons.YesNo,
                null,
                result =>
                {
                    completion.TrySetResult(result == Common.Dialog.DialogResult.Yes);
                    return Task.CompletedTask;
                });

            return await completion.Task;
        }

        /// <summary>
        /// Sends the dialog result to the client and closes the window only after the call
        /// succeeded. A CartCellValueException during Ok conversion names the offending column and
        /// keeps the window open without ever setting _sendStarted. A missing client or profile
        /// model, or a throwing call, resets _sendStarted and shows a connection error, so the user
        /// can retry.
        /// </summary>
        private async Task SendResultAndCloseAsync(Common.Dialog.DialogResult dialogResult)
        {
            // A pending value selection blocks a local cancel/accept attempt.
            if (_sendStarted || _pendingValueSelect is not null)
            {
                return;
            }

            var response = new Common.ObjectCartSelectionWindowMessageResponse
            {
                Result = dialogResult
            };

            if (dialogResult == Common.Dialog.DialogResult.Ok)
            {
                // Convert the rows to the wire contract before the ClientCore method call starts.
                try
                {
                    response.Rows = _cartRows.Select(row => row.ToContract(CartEditColumns)).ToList();
                }
                catch (CartCellValueException exception)
                {
                    Log4NetLogger.Debug(typeof(ObjectCartSelection), "Keeping the cart open because an edited value cannot satisfy its wire type.", exception);
                    _errorText = $"Der Wert in der Spalte \"{exception.ColumnName}\" hat einen ungültigen Typ. Bitte korrigieren Sie den Wert.";
                    await InvokeAsync(StateHasChanged);
                    return;
                }
            }

            // Set before the first await so repeated clicks during the send hit the guard above
            // and the disabled buttons.
            _sendStarted = true;

            try
            {
                var clientInfo = await SeltavanClient.GetSeltavanClient();

                if (clientInfo == null || _profileCardModel == null)
                {
                    _sendStarted = false;
                    _errorText = "Das Warenkorbergebnis konnte nicht gesendet werden. Bitte prüfen Sie die Verbindung und versuchen Sie es erneut.";
                    await InvokeAsync(StateHasChanged);
                    return;
                }

                var header = new Common.Infrastructure.SeltavanClientHeader
                {
                    Recipient = clientInfo.ClientId,
                    Method = "ObjectCartSelectionResult" + _profileCardModel.CallBackId
                };

                // The response goes to the ObjectCartSelectionResult method built from the same
                // CallBackId as the registered callbacks.
                await SeltavanClient.CallMethodAsync(header, JsonSerializer.Serialize(response, CreateSerializerOptions()));
            }
            catch (Exception exception)
            {
                Log4NetLogger.Debug(typeof(ObjectCartSelection), "Sending the correlated cart result failed.", exception);
                _sendStarted = false;
                _errorText = "Das Warenkorbergebnis konnte nicht gesendet werden. Bitte prüfen Sie die Verbindung und versuchen Sie es erneut.";
                await InvokeAsync(StateHasChanged);
                return;
            }

            // Closing order: detach the double-click handler, stop rendering the window, hide it,
            // release the shared current view, then change the view count by -2 and re-render.
            UnregisterDoubleClick();
            _isDisposed = true;
            IsVisible = false;
            StateProvider.CurrentView = null;
            await StateProvider.ChangeViewCountAsync(-2);
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Cuts the name at the first " - $", so "Orders - $x" becomes "Orders"; names without the
        /// marker, and null, are returned unchanged.
        /// </summary>
        private static string GetViewName(string viewName)
        {
            if (!string.IsNullOrEmpty(viewName) && viewName.IndexOf(" - $", StringComparison.Ordinal) > -1)
            {
                return viewName.Substring(0, viewName.IndexOf(" - $", StringComparison.Ordinal));
            }

            return viewName;
        }

        /// <summary>
        /// Creates a new options instance on each call, indented and with the Seltavan
        /// TypeConverter, and every message in both directions uses it.
        /// </summary>
        private static JsonSerializerOptions CreateSerializerOptions()
        {
            return new JsonSerializerOptions
            {
                WriteIndented = true,
                Converters = { new PririDex.Common.Objects.Seltavan.TypeConverter() }
            };
        }

        /// <summary>
        /// Does nothing when no view was captured; removing a handler that is not subscribed has no
        /// effect.
        /// </summary>
        private void UnregisterDoubleClick()
        {
            if (_currentView != null)
            {
                _currentView.OnSeltavanItemDoubleClick -= OnSeltavanItemDoubleClicked;
            }
        }

        /// <summary>
        /// Detaches the view, drops any pending value selection and reports it as finished, then
        /// unregisters both client callbacks by clearing ProfileCardModel before the base class
        /// disposes.
        /// </summary>
        protected override async ValueTask DisposeAsyncCore(bool disposing)
        {
            UnregisterDoubleClick();
            _pendingValueSelect = null;
            await NotifyValueSelectPendingChangedAsync(false);

            ProfileCardModel = null;

            await base.DisposeAsyncCore(disposing);
        }
    }
}
