/*
 * Hosts a modal Telerik window around a TreeViewSettings editor for one view's tree display
 * settings. It posts the edited draft to the server and tells the caller to refresh once the save
 * is known to be committed. Opening resets all save and load state and bumps the editor revision,
 * so a fresh editor instance is keyed. Ok builds a request from the editor, SaveAndRefreshAsync
 * posts it, and the outcome leads either to a retry, a reconcile load that compares the server
 * state with the retained request, or CompleteKnownCommitAsync followed by RefreshKnownSaveAsync
 * and closing. Two generation counters, _saveGeneration and _loadGeneration, are bumped on open,
 * close and each new request, so continuations from an older session or load drop their results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PririDex.SharedComponents.TreeViewDialog;

namespace PririDex.SharedComponents.DisplaySettings;

/// <summary>
/// Renders by hand in BuildRenderTree. Disposal unhooks the orientation and back-navigation events
/// subscribed in OnInitialized.
/// </summary>
public class TreeViewSettingsWindow : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Emitted as markup at the start of every render. Its selectors are scoped by the
    /// smtreeviewsettings-window class, which WindowClass always includes. The mobile rules apply
    /// only when sm-view-dialog-mobile is added as well.
    /// </summary>
    private const string WindowStyles = @"<style>
    .smtreeviewsettings-window .k-window-titlebar {
        background-color: #9BBBDC;
        background-image: linear-gradient(180deg, #AAC8E4, #95B6D9);
    }

    .smtreeviewsettings-window .k-window-title {
        padding-block: 0em;
    }

    .smtreeviewsettings-window .k-window-content {
        background-color: #BDDAFE;
        min-height: 0;
    }

    /* The light-blue title bar and content belong to the default theme only; the content text colour comes from the theme,
       so on the dark swatches a fixed light-blue fill would make it unreadable. */
    html:not([data-sm-theme='default-main']) .smtreeviewsettings-window .k-window-titlebar {
        background: var(--kendo-color-surface);
    }

    html:not([data-sm-theme='default-main']) .smtreeviewsettings-window .k-window-content {
        background-color: var(--kendo-color-surface);
    }

    .smtreeviewsettings-window .k-list-item {
        border: 1px groove var(--kendo-color-border-alt)
    }

    .smtreeviewsettings-window .sm-tree-dialog-shell {
        display: grid;
        grid-template-rows: minmax(0, 1fr) auto;
        height: 100%;
        min-height: 0;
    }

    .smtreeviewsettings-window .sm-tree-dialog-content {
        min-height: 0;
        overflow: auto;
    }

    .smtreeviewsettings-window .sm-tree-dialog-footer {
        display: flex;
        flex-wrap: wrap;
        align-items: center;
        row-gap: 4px;
        min-height: 40px;
        padding: 4px 10px;
    }

    .smtreeviewsettings-window .sm-tree-dialog-footer > div + div {
        margin-left: 10px;
    }

    .smtreeviewsettings-window.sm-view-dialog-mobile .k-window-content {
        box-sizing: border-box;
        height: 100%;
        min-height: 0;
        max-height: 100%;
        overflow: hidden;
        padding-bottom: env(safe-area-inset-bottom, 0px);
    }

    .smtreeviewsettings-window.sm-view-dialog-mobile .sm-tree-dialog-footer {
        min-height: 56px;
    }

    .smtreeviewsettings-window.sm-view-dialog-mobile .sm-tree-dialog-footer > div {
        flex: 1 1 150px;
    }

    .smtreeviewsettings-window.sm-view-dialog-mobile .k-button {
        min-height: 44px;
    }
    .smtreeviewsettings-window.sm-view-dialog-mobile input,
    .smtreeviewsettings-window.sm-view-dialog-mobile textarea,
    .smtreeviewsettings-window.sm-view-dialog-mobile select {
        /* WebKit zooms focused form controls below 16px, which moves the footer outside the visible viewport. */
        font-size: 16px;
    }
</style>


";

    [Parameter]
    public string ViewName { get; set; }
    [Parameter]
    public string ViewQuery { get; set; } = string.Empty;
    [Parameter]
    public PririDex.Common.DisplaySettings.ViewSettingsObject ViewSettings { get; set; }
    [Parameter]
    public PririDex.Common.Objects.Seltavan.Class ChildClass { get; set; }
    [Parameter]
    public PririDex.Common.Objects.Seltavan.Class ParentClass { get; set; }
    /// <summary>
    /// Read only by the string-based open overloads as the selection to pass along.
    /// SetOpeningContext copies the list, so later adds or removes on the caller's list do not
    /// reach the editor.
    /// </summary>
    [Parameter]
    public List<PririDex.Common.Objects.SeltavanItem> SelectedObjects { get; set; }
    [Parameter]
    public PririDex.Common.DisplaySettings.ViewDialogViewIdentity ViewIdentity { get; set; }

    /// <summary>
    /// Raised by RefreshKnownSaveAsync after a committed save, with the save id and whether the
    /// expand level changed. If no handler is bound, the refresh is treated as failed and the
    /// window stays open with a retry button.
    /// </summary>
    [Parameter]
    public EventCallback<TreeViewSettingsChangedEventArgs> ViewSettingsChanged { get; set; }

    /// <summary>
    /// Captured from the rendered editor. It is set to null whenever the editor is re-keyed or the
    /// window closes, and stays null until the next render captures the new instance, so every
    /// caller checks it for null.
    /// </summary>
    private TreeViewSettings GridViewSettings { get; set; }

    /// <summary>
    /// Reads the backing field directly, so it stays true while the window is hidden behind the
    /// wait indicator.
    /// </summary>
    public bool IsOpen => _isVisible;

    /// <summary>
    /// Opening always succeeds. A close request, including one from the window's VisibleChanged, is
    /// ignored while busy; otherwise it discards the draft through CloseWithoutSaving.
    /// </summary>
    private bool IsVisible
    {
        get => _isVisible;
        set
        {
            if (value)
            {
                _isVisible = true;
                return;
            }

            if (!IsBusy)
                CloseWithoutSaving();
        }
    }

    /// <summary>
    /// Ok is enabled only when nothing is in flight, the coordinator needs no reconciliation and
    /// holds no known commit, and the editor reports it can save. A missing editor counts as not
    /// savable.
    /// </summary>
    private bool CanAccept
        => !IsBusy && !_saveCoordinator.RequiresReconciliation
            && !_saveCoordinator.IsKnownCommitted
            && (GridViewSettings?.CanSave ?? false);

    /// <summary>
    /// Combines the coordinator's dispatch flag with the reconcile load and the post-commit
    /// refresh. It gates closing, Escape, dragging, resizing and every button.
    /// </summary>
    private bool IsBusy => _saveCoordinator.IsDispatching || _isReconciling || _isRefreshingKnownSave;

    /// <summary>
    /// Used with SetKey, so any change of revision or identity part makes Blazor discard the
    /// TreeViewSettings instance and create a new one. For example, revision 3 for view "Orders" on
    /// desktop with no link ids gives "3|Orders|desktop|||".
    /// </summary>
    private string EditorKey
        => $"{_editorRevision}|{_viewIdentity?.ViewName}|{(_viewIdentity?.IsMobile == true ? "mobile" : "desktop")}|{_viewIdentity?.LinkParentClassId}|{_viewIdentity?.LinkChildClassId}|{_viewIdentity?.LinkObjectId}";

    private string WindowClass
        => "smtreeviewsettings-window" + (IsMobileLayout ? " sm-view-dialog-mobile" : string.Empty)
            + (IsCompactLayout ? " sm-tree-dialog-compact" : string.Empty);

    private bool IsMobileLayout
        => StateProvider.DeviceMode is PririDex.Common.Enum.DeviceClass.MobilePortrait or PririDex.Common.Enum.DeviceClass.MobileLandscape;

    /// <summary>
    /// Decided by ViewDialogLayoutMode from device mode and orientation. OnOrientationChanged
    /// re-renders so this value is read again.
    /// </summary>
    private bool IsCompactLayout
        => ViewDialogLayoutMode.IsCompact(StateProvider.DeviceMode, OrientationSource.Orientation);

    /// <summary>
    /// Sequence numbers are fixed literals per call site, which Blazor's diffing relies on, so an
    /// inserted call needs an unused number rather than a renumbering.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, WindowStyles);
        builder.OpenComponent<Telerik.Blazor.Components.TelerikWindow>(1);
        builder.AddComponentParameter(2, "Class", WindowClass);
        // Hidden while _isHiddenForWait is set, so the modal steps aside for the wait indicator
        // without resetting _isVisible or any draft state.
        builder.AddComponentParameter(3, "Visible", IsVisible && !_isHiddenForWait);
        // Routed through the IsVisible setter, so a close from the window's own controls is
        // refused while busy.
        builder.AddComponentParameter(4, "VisibleChanged",
            EventCallback.Factory.Create<bool>(this, (bool visible) => { IsVisible = visible; }));
        builder.AddComponentParameter(5, "Modal", true);
        builder.AddComponentParameter(6, "PersistContent", true);
        builder.AddComponentParameter(7, "Draggable", !IsMobileLayout && !IsBusy);
        builder.AddComponentParameter(8, "Resizable", !IsMobileLayout && !IsBusy);
        builder.AddComponentParameter(9, "Width",
            IsMobileLayout ? "calc(100vw - env(safe-area-inset-left, 0px) - env(safe-area-inset-right, 0px))" : "952px");
        builder.AddComponentParameter(10, "MaxWidth", IsMobileLayout ? null : "calc(100vw - 32px)");
        builder.AddComponentParameter(11, "Height",
            IsMobileLayout ? "calc(100dvh - env(safe-area-inset-top, 0px) - env(safe-area-inset-bottom, 0px))" : null);
        // The title stays empty when the view name is blank.
        builder.AddAttribute(12, "WindowTitle", (RenderFragment)(titleBuilder =>
        {
            if (!string.IsNullOrWhiteSpace(_viewName))
                titleBuilder.AddContent(13, "Einstellungen - " + _viewName);
        }));
        builder.AddAttribute(14, "WindowContent", (RenderFragment)BuildWindowContent);
        builder.CloseComponent();
    }

    /// <summary>
    /// Renders nothing while closed, which tears down the editor. The shell div can take focus and
    /// handles keydown with propagation stopped, so Escape reaches this dialog rather than outer
    /// handlers.
    /// </summary>
    private void BuildWindowContent(RenderTreeBuilder builder)
    {
        if (!IsVisible)
            return;

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "sm-tree-dialog-shell");
        builder.AddAttribute(17, "tabindex", "0");
        builder.AddAttribute(18, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnDialogKeyDownAsync));
        builder.AddEventStopPropagationAttribute(19, "onkeydown", true);

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "sm-tree-dialog-content");
        builder.OpenComponent<TreeViewSettings>(22);
        builder.AddComponentParameter(23, "ViewName", _viewName);
        builder.AddComponentParameter(24, "ViewIdentity", _viewIdentity);
        builder.AddComponentParameter(25, "RuntimeGridViewKey", _runtimeGridViewKey);
        builder.AddComponentParameter(26, "SelectedObjects", _selectedObjects);
        builder.AddComponentParameter(27, "CompactLayout", IsCompactLayout);
        // Only re-renders, so CanAccept, which reads the editor's CanSave, is evaluated again for
        // the Ok button.
        builder.AddComponentParameter(28, "SaveAvailabilityChanged",
            EventCallback.Factory.Create<bool>(this, (bool _) => InvokeAsync(StateHasChanged)));
        // Receives IsBusy, so the editor is also told to hold still during the reconcile load and
        // the post-commit refresh, not only during the post itself.
        builder.AddComponentParameter(29, "IsDispatching", IsBusy);
        builder.SetKey(EditorKey);
        builder.AddComponentReferenceCapture(30, value => GridViewSettings = (TreeViewSettings)value);
        builder.CloseComponent();

        // Status text is shown with role status so assistive technology announces it as it
        // changes.
        if (!string.IsNullOrWhiteSpace(_status))
        {
            builder.OpenElement(31, "p");
            builder.AddAttribute(32, "role", "status");
            builder.AddContent(33, _status);
            builder.CloseElement();
        }

        // Shown after an unknown save result or a version conflict. It starts a load of the
        // current server state for comparison.
        if (_canReconcile)
        {
            builder.OpenComponent<Telerik.Blazor.Components.TelerikButton>(34);
            builder.AddComponentParameter(35, "Enabled", !IsBusy);
            builder.AddComponentParameter(36, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, ReconcileAfterUncertainSaveAsync));
            builder.AddAttribute(37, "ChildContent",
                (RenderFragment)(buttonBuilder => buttonBuilder.AddMarkupContent(38, "Aktuellen Stand prüfen")));
            builder.CloseComponent();
        }

        // Shown after a reconcile found the server state differs from the sent draft. It is the
        // only way to drop the draft and keep the window open.
        if (_canApplyFreshServerState)
        {
            builder.OpenComponent<Telerik.Blazor.Components.TelerikButton>(39);
            builder.AddComponentParameter(40, "Enabled", !IsBusy);
            builder.AddComponentParameter(41, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, ApplyFreshServerStateAsync));
            builder.AddAttribute(42, "ChildContent",
                (RenderFragment)(buttonBuilder => buttonBuilder.AddMarkupContent(43, "Aktuellen Stand übernehmen")));
            builder.CloseComponent();
        }

        // Shown while a commit is known but the caller's refresh or the local display-name setting
        // has not completed. It repeats those steps without posting again.
        if (_saveCoordinator.IsKnownCommitted)
        {
            builder.OpenComponent<Telerik.Blazor.Components.TelerikButton>(44);
            builder.AddComponentParameter(45, "Enabled", !IsBusy);
            builder.AddComponentParameter(46, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, RetryKnownSaveRefreshAsync));
            builder.AddAttribute(47, "ChildContent",
                (RenderFragment)(buttonBuilder => buttonBuilder.AddContent(48, "Anzeige aktualisieren")));
            builder.CloseComponent();
        }

        builder.CloseElement();

        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "sm-tree-dialog-footer");

        builder.OpenElement(52, "div");
        builder.OpenComponent<PririDex.SharedComponents.Controls.CoButton>(53);
        builder.AddComponentParameter(54, "Caption", "Ok");
        builder.AddComponentParameter(55, "ImageFile", "check.ico");
        builder.AddComponentParameter(56, "Width", 150);
        builder.AddComponentParameter(57, "Height", IsMobileLayout ? 44 : 32);
        // Captured so OnAfterRenderAsync can focus Ok after a save attempt that failed.
        builder.AddComponentParameter(58, "Enabled", CanAccept);
        builder.AddComponentParameter(59, "ButtonIconPosition", PririDex.SharedComponents.ProfileCard.Settings.IconPosition.Left);
        builder.AddComponentParameter(60, "ButtonTextPosition", PririDex.SharedComponents.ProfileCard.Settings.TextPosition.Center);
        builder.AddComponentParameter(61, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, OnAcceptClickHandler));
        builder.AddComponentReferenceCapture(62, value => _acceptButton = (PririDex.SharedComponents.Controls.CoButton)value);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(64, "div");
        builder.OpenComponent<PririDex.SharedComponents.Controls.CoButton>(65);
        builder.AddComponentParameter(66, "Caption", "Abbrechen");
        builder.AddComponentParameter(67, "ImageFile", "forbidden.ico");
        builder.AddComponentParameter(68, "Width", 150);
        builder.AddComponentParameter(69, "Height", IsMobileLayout ? 44 : 32);
        builder.AddComponentParameter(70, "Enabled", !IsBusy);
        builder.AddComponentParameter(71, "ButtonIconPosition", PririDex.SharedComponents.ProfileCard.Settings.IconPosition.Left);
        builder.AddComponentParameter(72, "ButtonTextPosition", PririDex.SharedComponents.ProfileCard.Settings.TextPosition.Center);
        builder.AddComponentParameter(73, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelClickHandler));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Both subscriptions are removed again in DisposeAsync.
    /// </summary>
    protected override void OnInitialized()
    {
        OrientationSource.OrientationChanged += OnOrientationChanged;
        BackNavigation.BackRequested += OnNativeBackRequested;
    }

    /// <summary>
    /// Synchronous variant that calls StateHasChanged directly, so it must run on the renderer's
    /// dispatcher. The async overloads marshal through InvokeAsync instead.
    /// </summary>
    public void ShowDisplaySettings(string viewName)
    {
        SetOpeningContext(CreateFallbackIdentity(viewName), SelectedObjects, runtimeGridViewKey: null);
        IsVisible = true;
        StateHasChanged();
    }

    public Task ShowDisplaySettingsAsync(string viewName)
        => ShowDisplaySettingsAsync(CreateFallbackIdentity(viewName), SelectedObjects);

    /// <summary>
    /// The identity must not be null, since SetOpeningContext reads its fields. An empty view name
    /// is kept as an empty title.
    /// </summary>
    public async Task ShowDisplaySettingsAsync(
        PririDex.Common.DisplaySettings.ViewDialogViewIdentity identity,
        List<PririDex.Common.Objects.SeltavanItem> selectedObjects,
        string runtimeGridViewKey = null)
    {
        SetOpeningContext(identity, selectedObjects, runtimeGridViewKey);
        IsVisible = true;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Cancels any reconcile load and bumps the save generation, so an in-flight save from the
    /// previous opening sees a stale session. It then bumps the editor revision so a new editor is
    /// keyed. Identity is copied field by field, so later changes to the caller's object cannot
    /// alter EditorKey.
    /// </summary>
    private void SetOpeningContext(
        PririDex.Common.DisplaySettings.ViewDialogViewIdentity identity,
        List<PririDex.Common.Objects.SeltavanItem> selectedObjects,
        string runtimeGridViewKey)
    {
        CloseLoadRequest();
        _saveGeneration++;
        _saveCoordinator.Reset();
        _status = null;
        _canReconcile = false;
        _canApplyFreshServerState = false;
        _cacheCompleted = false;
        _isReconciling = false;
        _isRefreshingKnownSave = false;
        GridViewSettings = null;
        _editorRevision++;
        _viewName = identity.ViewName ?? string.Empty;
        _runtimeGridViewKey = runtimeGridViewKey;
        _viewIdentity = new PririDex.Common.DisplaySettings.ViewDialogViewIdentity
        {
            ViewName = identity.ViewName,
            IsMobile = identity.IsMobile,
            LinkParentClassId = identity.LinkParentClassId,
            LinkChildClassId = identity.LinkChildClassId,
            LinkObjectId = identity.LinkObjectId,
            LinkDirection = identity.LinkDirection
        };
        _selectedObjects = selectedObjects is null
            ? null
            : new List<PririDex.Common.Objects.SeltavanItem>(selectedObjects);
    }

    /// <summary>
    /// Carries no link ids, so those parts of EditorKey stay empty.
    /// </summary>
    private PririDex.Common.DisplaySettings.ViewDialogViewIdentity CreateFallbackIdentity(string viewName)
        => new()
        {
            ViewName = viewName,
            IsMobile = StateProvider.DeviceMode is PririDex.Common.Enum.DeviceClass.MobilePortrait or PririDex.Common.Enum.DeviceClass.MobileLandscape
        };

    /// <summary>
    /// Closing while busy is refused, since the pending save or refresh still needs this session.
    /// </summary>
    private async Task OnCancelClickHandler(MouseEventArgs args)
    {
        if (IsBusy)
            return;

        CloseWithoutSaving();
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Focuses Ok once after a failed save, but only after a render in which Ok is enabled again.
    /// The flag is cleared before awaiting, so a render during focusing does not repeat it.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_focusRetryRequested && CanAccept && _acceptButton is not null)
        {
            _focusRetryRequested = false;
            await _acceptButton.FocusAsync();
        }
    }

    private async Task OnAcceptClickHandler(MouseEventArgs args)
    {
        if (!CanAccept)
            return;

        TreeViewDialogSaveValidationFailure validationFailure = null;
        // A null request means either a validation failure or, when none is reported, an editor
        // whose draft is not fully loaded yet.
        var request = GridViewSettings?.CreateSaveRequest(out validationFailure);
        if (request is null)
        {
            _status = validationFailure is null
                ? "Der Entwurf ist noch nicht vollständig geladen."
                : DescribeValidationFailure(validationFailure);
            // The focus branch does not re-render explicitly; the EventCallback re-renders this
            // component after the handler completes anyway.
            if (validationFailure is not null && GridViewSettings is not null)
                await GridViewSettings.FocusValidationFailureAsync(validationFailure);
            else
                await InvokeAsync(StateHasChanged);
            return;
        }

        request.Token = StateProvider.GetTokenId();
        // The coordinator is started before the generation bump, and the local copy of the new
        // generation is what later continuations compare against.
        _saveCoordinator.Begin(request);
        var saveGeneration = ++_saveGeneration;
        // A new id per save, handed to ViewSettingsChanged listeners.
        _saveId = Guid.NewGuid();
        // Computed from the editor before sending, because the editor may be gone by the time the
        // refresh event is raised.
        _expandLevelChanged = GridViewSettings.IsExpandLevelChanged(request);
        _status = "Ansichtseinstellungen werden gespeichert …";
        _canReconcile = false;
        _canApplyFreshServerState = false;
        // The modal is hidden while the shared wait task is shown, then shown again in the finally
        // block.
        _isHiddenForWait = true;
        var waitTask = PririDex.Common.BaCop.BacopHelper.AddTask(
            StateProvider,
            SeltavanClient,
            "Ansichtseinstellungen werden gespeichert",
            string.Empty,
            true);
        await InvokeAsync(StateHasChanged);
        // The finally block removes the wait task and unhides the window even if the post throws.
        // The exception still propagates, and the re-render is skipped after disposal.
        try
        {
            await SaveAndRefreshAsync(request, saveGeneration);
        }
        finally
        {
            waitTask.Stop();
            PririDex.Common.BaCop.BacopHelper.RemoveTask(waitTask);
            _isHiddenForWait = false;
            if (!_isDisposed)
                await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Maps the post result to the next state. Offline or a plain failure allows an edited retry.
    /// An unknown result or a version conflict requires reconciliation. A commit goes through
    /// CompleteKnownCommitAsync. The result is ignored if the session changed while waiting.
    /// </summary>
    private async Task SaveAndRefreshAsync(PririDex.Common.Requests.SaveViewDialogRequest request, long saveGeneration)
    {
        var postData = new PririDex.Infrastructure.Data.PostData<PririDex.Common.Requests.SaveViewDialogResponse>(StateProvider);
        var response = await postData.PostDataObject(
            "ViewSettings/SaveViewDialog",
            StateProvider.GetHttpClient(),
            request,
            typeof(PririDex.Common.Requests.SaveViewDialogRequest),
            PririDex.Common.Serialization.StandardSerializerOptions.GetOptions());
        if (!IsCurrentSaveSession(saveGeneration))
            return;

        // A null response without the offline flag leaves it open whether the server stored the
        // data, so Ok stays blocked until a reconcile decides.
        if (response is null)
        {
            if (postData.WasOffline)
            {
                _saveCoordinator.AllowEditedRetry();
                _status = "Speichern wurde nicht gestartet, weil keine Verbindung besteht.";
            }
            else
            {
                _saveCoordinator.RequireReconciliation();
                _canReconcile = true;
                _status = "Der Speicherstatus ist unbekannt. Der Entwurf bleibt erhalten.";
            }

            await InvokeAsync(StateHasChanged);
            return;
        }

        if (response.Outcome == PririDex.Common.DisplaySettings.ViewDialogSaveOutcome.VersionConflict)
        {
            _saveCoordinator.RequireReconciliation();
            _canReconcile = true;
            _status = "Die Ansichtseinstellungen wurden inzwischen geändert. Der Entwurf bleibt erhalten.";
            await InvokeAsync(StateHasChanged);
            return;
        }

        if (response.Outcome == PririDex.Common.DisplaySettings.ViewDialogSaveOutcome.ViewDataCommitted)
        {
            await CompleteKnownCommitAsync(request, "Die Ansichtseinstellungen wurden gespeichert.", saveGeneration);
            return;
        }

        // Covers CommitFailed and any other outcome. A server error message, if present, is shown
        // instead of the generic text.
        _saveCoordinator.AllowEditedRetry();
        _status = response.Outcome == PririDex.Common.DisplaySettings.ViewDialogSaveOutcome.CommitFailed
            ? "Die Ansichtseinstellungen wurden nicht gespeichert. Der Entwurf bleibt erhalten. Bitte versuchen Sie es erneut."
            : string.IsNullOrWhiteSpace(response.ErrorMessage)
                ? "Die Ansichtseinstellungen wurden nicht gespeichert."
                : response.ErrorMessage;
        _focusRetryRequested = true;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Compares the server's current state with the request kept by the coordinator. It needs the
    /// retained view, its edited classes and a live editor, and does nothing otherwise.
    /// </summary>
    private async Task ReconcileAfterUncertainSaveAsync()
    {
        var retained = _saveCoordinator.RetainedRequest;
        if (IsBusy || retained?.View is null || retained.Tree?.EditedClasses is null || GridViewSettings is null)
            return;

        // The save generation is read, not bumped, so a commit found here still belongs to the
        // same session.
        var saveGeneration = _saveGeneration;
        CloseLoadRequest();
        var cancellation = new CancellationTokenSource();
        _loadCancellation = cancellation;
        // The new load generation plus the stored cancellation source let CloseLoadRequest
        // invalidate this load from anywhere.
        var generation = ++_loadGeneration;
        _isReconciling = true;
        _canReconcile = false;
        _canApplyFreshServerState = false;
        _status = "Der aktuelle gespeicherte Stand wird geprüft …";
        await InvokeAsync(StateHasChanged);

        var postData = new PririDex.Infrastructure.Data.PostData<PririDex.Common.Requests.LoadViewDialogResponse>(StateProvider);
        // Asks only for the classes the draft edited, distinct and sorted. For example, edited
        // class ids 7, 3, 7 become [3, 7].
        var request = new PririDex.Common.Requests.LoadViewDialogRequest
        {
            Token = StateProvider.GetTokenId(), Kind = PririDex.Common.DisplaySettings.ViewDialogKind.Tree,
            View = CloneIdentity(retained.View), RuntimeGridViewKey = retained.RuntimeGridViewKey,
            VisitedClassIds = retained.Tree.EditedClasses.Select(item => item.ClassId).Distinct().Order().ToList()
        };
        var response = await postData.PostDataObject(
            "ViewSettings/LoadViewDialog",
            StateProvider.GetHttpClient(),
            request,
            typeof(PririDex.Common.Requests.LoadViewDialogRequest),
            PririDex.Common.Serialization.StandardSerializerOptions.GetOptions(),
            cancellation.Token);
        // A result is dropped if the component was disposed, the window closed, the load was
        // cancelled or a newer load started.
        if (_isDisposed || !IsVisible || cancellation.IsCancellationRequested || generation != _loadGeneration)
            return;

        _isReconciling = false;
        var retainedClassIds = retained.Tree.EditedClasses.Select(item => item.ClassId);
        // A response the draft-state helper judges incomplete for the edited classes leaves the
        // reconcile button available again.
        if (!TreeViewDialogDraftState.IsCompleteTreeLoad(response, retainedClassIds))
        {
            _canReconcile = true;
            _status = "Der aktuelle gespeicherte Stand konnte nicht gelesen werden. Der Entwurf bleibt erhalten.";
        }
        else if (GridViewSettings.CurrentStateEqualsSave(retained, response))
        {
            await CompleteKnownCommitAsync(retained, "Der gesendete Entwurf ist gespeichert.", saveGeneration);
            return;
        }
        else
        {
            _canApplyFreshServerState = true;
            _status = "Der aktuelle gespeicherte Stand unterscheidet sich vom gesendeten Entwurf. Der Entwurf bleibt erhalten, bis Sie den aktuellen Stand übernehmen.";
        }

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Discards the draft. Resetting the coordinator re-enables Ok, and bumping the revision
    /// re-keys the editor so a new instance replaces the old one. The save generation stays the
    /// same.
    /// </summary>
    private async Task ApplyFreshServerStateAsync()
    {
        if (IsBusy)
            return;

        CloseLoadRequest();
        _saveCoordinator.Reset();
        _canReconcile = false;
        _canApplyFreshServerState = false;
        _status = "Der bisherige Entwurf wurde verworfen. Der aktuelle Stand wird neu geladen.";
        GridViewSettings = null;
        _editorRevision++;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Re-entry is blocked by _isRefreshingKnownSave, and a stale session is ignored. After
    /// MarkKnownCommitted, CanAccept keeps Ok disabled until the window closes or the draft is
    /// discarded.
    /// </summary>
    private async Task CompleteKnownCommitAsync(
        PririDex.Common.Requests.SaveViewDialogRequest request,
        string status,
        long saveGeneration)
    {
        if (_isRefreshingKnownSave || !IsCurrentSaveSession(saveGeneration))
            return;

        _isRefreshingKnownSave = true;
        _saveCoordinator.MarkKnownCommitted();
        _canReconcile = false;
        _canApplyFreshServerState = false;
        _status = status;
        // The local display-name setting is written only when the request changed it.
        // _cacheCompleted keeps a retry after a failed refresh from writing it a second time.
        if (!_cacheCompleted && request.ShowDisplayName?.Changed == true)
        {
            try
            {
                StateProvider.GetDatabaseParameter()?.UpsertSetting(
                    "IXVONIXClient",
                    "DisplaySettings",
                    "ShowDisplayName",
                    request.ShowDisplayName.Value ? "TRUE" : "FALSE",
                    true);
                await StateProvider.SaveDatabaseParameter();
                if (!IsCurrentSaveSession(saveGeneration))
                    return;
                _cacheCompleted = true;
            }
            catch
            {
                if (!IsCurrentSaveSession(saveGeneration))
                    return;
                _isRefreshingKnownSave = false;
                _status = "Die Einstellungen sind gespeichert. Die Anzeige kann erneut aktualisiert werden.";
                await InvokeAsync(StateHasChanged);
                return;
            }
        }
        else
            _cacheCompleted = true;

        await RefreshKnownSaveAsync(saveGeneration);
    }

    /// <summary>
    /// Uses the current generation, so a retry after the window was reopened or closed does
    /// nothing. It also does nothing when no request is retained.
    /// </summary>
    private Task RetryKnownSaveRefreshAsync()
    {
        var request = _saveCoordinator.RetainedRequest;
        var saveGeneration = _saveGeneration;
        return request is null
            ? Task.CompletedTask
            : CompleteKnownCommitAsync(request, "Die Einstellungen sind gespeichert.", saveGeneration);
    }

    /// <summary>
    /// A missing handler and a stale session both throw into the catch block. There a stale session
    /// returns silently, while a missing handler or a failing handler leaves a retry status. Only a
    /// successful refresh closes the window.
    /// </summary>
    private async Task RefreshKnownSaveAsync(long saveGeneration)
    {
        try
        {
            if (!IsCurrentSaveSession(saveGeneration) || !ViewSettingsChanged.HasDelegate)
                throw new InvalidOperationException("The Tree refresh callback is unavailable.");

            await ViewSettingsChanged.InvokeAsync(new TreeViewSettingsChangedEventArgs(_saveId, _expandLevelChanged));
            if (!IsCurrentSaveSession(saveGeneration))
                return;
            _isRefreshingKnownSave = false;
            CloseWithoutSaving();
            await InvokeAsync(StateHasChanged);
        }
        catch
        {
            if (!IsCurrentSaveSession(saveGeneration))
                return;
            _isRefreshingKnownSave = false;
            _status = "Die Einstellungen sind gespeichert. Die Anzeige kann erneut aktualisiert werden.";
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// For example, a save started at generation 5 followed by a close (generation 6) makes every
    /// later check on 5 fail, so its result is dropped.
    /// </summary>
    private bool IsCurrentSaveSession(long saveGeneration)
        => !_isDisposed && IsVisible && saveGeneration == _saveGeneration;

    /// <summary>
    /// Without a class id, only the message is shown. With one, it is prefixed by the field name
    /// or, if none, by the target kind; for example, class 12 with target Literal gives "Klasse 12,
    /// Trenner: " followed by the message.
    /// </summary>
    private static string DescribeValidationFailure(TreeViewDialogSaveValidationFailure failure)
    {
        if (failure.ClassId is not { } classId)
            return failure.Message;

        return string.IsNullOrWhiteSpace(failure.FieldName)
            ? $"Klasse {classId}, {(failure.Target == TreeViewDialogSaveValidationTarget.Literal ? "Trenner" : "Klassenmaske")}: {failure.Message}"
            : $"Klasse {classId}, Feld {failure.FieldName}: {failure.Message}";
    }

    /// <summary>
    /// Returning true claims the back request while open. The work is queued on the renderer and
    /// replayed as Escape, so the busy check and the editor's own Escape handling still apply.
    /// </summary>
    private bool OnNativeBackRequested()
    {
        if (_isDisposed || !IsVisible)
            return false;

        _ = InvokeAsync(async () =>
        {
            if (!_isDisposed && IsVisible)
                await OnDialogKeyDownAsync(new KeyboardEventArgs { Key = "Escape" });
        });
        return true;
    }

    /// <summary>
    /// Only the exact key value "Escape" counts. When the editor reports it handled the key, the
    /// dialog stays open.
    /// </summary>
    private async Task OnDialogKeyDownAsync(KeyboardEventArgs args)
    {
        if (IsBusy || !string.Equals(args.Key, "Escape", StringComparison.Ordinal))
            return;
        if (GridViewSettings is not null && await GridViewSettings.HandleEscapeAsync())
            return;

        CloseWithoutSaving();
        await InvokeAsync(StateHasChanged);
    }

    private static PririDex.Common.DisplaySettings.ViewDialogViewIdentity CloneIdentity(PririDex.Common.DisplaySettings.ViewDialogViewIdentity source)
        => new()
        {
            ViewName = source.ViewName, IsMobile = source.IsMobile, LinkParentClassId = source.LinkParentClassId,
            LinkChildClassId = source.LinkChildClassId, LinkObjectId = source.LinkObjectId, LinkDirection = source.LinkDirection
        };

    /// <summary>
    /// Bumps the save generation so pending save, commit and refresh continuations see a stale
    /// session. It does not re-render; callers follow with StateHasChanged.
    /// </summary>
    private void CloseWithoutSaving()
    {
        CloseLoadRequest();
        _saveGeneration++;
        _isVisible = false;
        _status = null;
        _canReconcile = false;
        _canApplyFreshServerState = false;
        _cacheCompleted = false;
        _isReconciling = false;
        _isRefreshingKnownSave = false;
        _saveCoordinator.Reset();
        _focusRetryRequested = false;
        GridViewSettings = null;
    }

    /// <summary>
    /// The generation is bumped before cancelling, so an awaiting reconcile is invalidated even if
    /// the cancellation is not observed. This is the only place the source is cancelled and
    /// disposed.
    /// </summary>
    private void CloseLoadRequest()
    {
        _loadGeneration++;
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _loadCancellation = null;
    }

    /// <summary>
    /// Marshals onto the renderer's dispatcher and checks disposal twice, because the component can
    /// be disposed between queuing and running.
    /// </summary>
    private void OnOrientationChanged(object sender, EventArgs args)
    {
        if (!_isDisposed)
            InvokeAsync(() =>
            {
                if (!_isDisposed)
                    StateHasChanged();
            });
    }

    /// <summary>
    /// Sets _isDisposed first, so queued continuations and IsCurrentSaveSession see it before the
    /// other state is cleared.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _isDisposed = true;
        OrientationSource.OrientationChanged -= OnOrientationChanged;
        BackNavigation.BackRequested -= OnNativeBackRequested;
        CloseLoadRequest();
        _saveCoordinator.Reset();
        _isVisible = false;
        GridViewSettings = null;
        return ValueTask.CompletedTask;
    }

    private PririDex.SharedComponents.Controls.CoButton _acceptButton;
    /// <summary>
    /// Set after a failed save and consumed by OnAfterRenderAsync once Ok is enabled.
    /// </summary>
    private bool _focusRetryRequested;
    private bool _isVisible;
    private bool _isHiddenForWait;
    /// <summary>
    /// Owned by the current reconcile load and replaced for each one.
    /// </summary>
    private CancellationTokenSource _loadCancellation;
    private string _runtimeGridViewKey;
    /// <summary>
    /// Incremented by every CloseLoadRequest; a reconcile compares its captured value after the
    /// post returns.
    /// </summary>
    private long _loadGeneration;
    /// <summary>
    /// Incremented on open, on close and at each Ok; continuations compare it through
    /// IsCurrentSaveSession.
    /// </summary>
    private long _saveGeneration;
    private Guid _saveId;
    private bool _expandLevelChanged;
    private string _status;
    private bool _canReconcile;
    private bool _canApplyFreshServerState;
    /// <summary>
    /// Marks that the local display-name setting for the current commit is written or was not
    /// needed.
    /// </summary>
    private bool _cacheCompleted;
    private bool _isReconciling;
    private bool _isRefreshingKnownSave;
    /// <summary>
    /// Part of EditorKey; incrementing it forces a new editor instance.
    /// </summary>
    private int _editorRevision;
    private bool _isDisposed;
    private PririDex.Common.DisplaySettings.ViewDialogViewIdentity _viewIdentity;
    private List<PririDex.Common.Objects.SeltavanItem> _selectedObjects;
    private string _viewName = string.Empty;

    /// <summary>
    /// Holds the retained request and the save phase read by CanAccept, IsBusy, the reconcile and
    /// the retry paths.
    /// </summary>
    private readonly TreeViewDialogSaveCoordinator _saveCoordinator = new();
    [Inject]
    private ViewDialogBackNavigation BackNavigation { get; set; }
    [Inject]
    private IViewDialogOrientationSource OrientationSource { get; set; }
    /// <summary>
    /// Supplies the token, HTTP client, device mode and database parameters used above.
    /// </summary>
    [Inject]
    private PririDex.Common.Identity.IAccountManagement StateProvider { get; set; }
    [Inject]
    private PririDex.Common.Icons.IImageCacheService ImageCacheService { get; set; }
    [Inject]
    private PririDex.Infrastructure.Service.IHelperService HelperService { get; set; }
    [Inject]
    private PririDex.Infrastructure.Service.ICameraService CameraService { get; set; }
    [Inject]
    private PririDex.SharedComponents.Loading.SplashScreenHandler Splash { get; set; }
    [Inject]
    private PririDex.Common.Logging.MemoryLogger Logger { get; set; }
    [Inject]
    private PririDex.Common.DisplaySettings.ThemeFactory ThemesFactory { get; set; }
    [Inject]
    private PririDex.SharedComponents.Application.MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }
    [Inject]
    private OptionsWindowHandler OptionsWindowHandling { get; set; }
    [Inject]
    private PririDex.SharedComponents.Services.ClipboardService ClipboardService { get; set; }
    [Inject]
    private PririDex.Common.Objects.Seltavan.BasicObjectManager Bom { get; set; }
    [Inject]
    private PririDex.Common.Infrastructure.ISeltavanClientClient SeltavanClient { get; set; }
    [Inject]
    private Microsoft.JSInterop.IJSRuntime Js { get; set; }
}
