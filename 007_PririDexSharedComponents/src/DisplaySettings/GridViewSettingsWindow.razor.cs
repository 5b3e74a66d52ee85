/*
 * Runs a modal Telerik window that loads a grid view's display settings from the server, lets the
 * embedded GridViewSettings editor change them, and saves them with one request.
 * ShowDisplaySettingsAsync resets all dialog state and then calls LoadAuthoritativeAsync. The Ok
 * button turns the editor values into a save request through the draft state and passes it to
 * GridViewDialogSaveCoordinator, whose flags then decide which buttons are enabled and whether
 * Escape or closing is accepted. Two counters make late async results harmless: _loadGeneration
 * drops stale load responses, and _openingGeneration drops save results that arrive after the
 * dialog was closed, reopened or disposed. A committed save may write ShowDisplayName to the local
 * database parameters, then raises GridViewSettingsChanged and closes; stale or uncertain saves
 * keep the draft and offer a reload that compares the server state with the retained request.
 */
#pragma warning disable CS1591
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.BaCop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Common.Serialization;
using PririDex.Infrastructure.Data;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.ProfileCard.Settings;
using PririDex.SharedComponents.Services;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Telerik.Blazor.Components;

namespace PririDex.SharedComponents.DisplaySettings;

/// <summary>
/// Hosts the atomic desktop and mobile display-settings dialog contract.
/// </summary>
public class GridViewSettingsWindow : ComponentBase, IAsyncDisposable
{
	/// <summary>
	/// Emitted as raw markup ahead of the window on every render. Every selector is scoped under
	/// the smgridviewsettings-window class that WindowClass always sets, and the mobile rules apply
	/// only when WindowClass adds sm-view-dialog-mobile. The shell grid gives the scrolling content
	/// the free height and sizes the footer to its buttons, so Ok and Cancel stay visible.
	/// </summary>
	private const string DialogStyles = """
		<style>
		    .smgridviewsettings-window .k-window-titlebar {
		        background-color: #9BBBDC;
		        background-image: linear-gradient(180deg, #AAC8E4, #95B6D9);
		    }

		    .smgridviewsettings-window .k-window-title {
		        padding-block: 0em;
		    }

		    .smgridviewsettings-window .k-window-content {
		        background-color: #BDDAFE;
		        min-height: 0;
		    }

		    /* The light-blue title bar and content belong to the default theme only; the content text colour comes from the theme,
		       so on the dark swatches a fixed light-blue fill would make it unreadable. */
		    html:not([data-sm-theme='default-main']) .smgridviewsettings-window .k-window-titlebar {
		        background: var(--kendo-color-surface);
		    }

		    html:not([data-sm-theme='default-main']) .smgridviewsettings-window .k-window-content {
		        background-color: var(--kendo-color-surface);
		    }

		    .smgridviewsettings-window .k-list-item {
		        border: 1px groove var(--kendo-color-border-alt)
		    }

		    .smgridviewsettings-window .sm-view-dialog-shell {
		        display: grid;
		        grid-template-rows: minmax(0, 1fr) auto;
		        height: 100%;
		        min-height: 0;
		    }

		    .smgridviewsettings-window .sm-view-dialog-content {
		        min-height: 0;
		        overflow: auto;
		    }

		    .smgridviewsettings-window .sm-view-dialog-footer {
		        display: flex;
		        flex-wrap: wrap;
		        align-items: center;
		        row-gap: 4px;
		        min-height: 40px;
		        padding: 4px 10px;
		    }

		    .smgridviewsettings-window .sm-view-dialog-footer > div + div {
		        margin-left: 10px;
		    }

		    .smgridviewsettings-window.sm-view-dialog-mobile .k-window-content {
		        box-sizing: border-box;
		        height: 100%;
		        min-height: 0;
		        max-height: 100%;
		        overflow: hidden;
		        padding-bottom: env(safe-area-inset-bottom, 0px);
		    }

		    .smgridviewsettings-window.sm-view-dialog-mobile .sm-view-dialog-footer {
		        min-height: 56px;
		    }

		    .smgridviewsettings-window.sm-view-dialog-mobile .sm-view-dialog-footer > div {
		        flex: 1 1 150px;
		    }

		    .smgridviewsettings-window.sm-view-dialog-mobile .sm-view-dialog-footer .k-button {
		        min-height: 44px;
		    }
		    .smgridviewsettings-window.sm-view-dialog-mobile input,
		    .smgridviewsettings-window.sm-view-dialog-mobile textarea,
		    .smgridviewsettings-window.sm-view-dialog-mobile select {
		        /* WebKit zooms focused form controls below 16px, which moves the footer outside the visible viewport. */
		        font-size: 16px;
		    }
		</style>
		""";

	/// <summary>
	/// Set by the reference capture on the Ok button during rendering; OnAfterRenderAsync uses it
	/// to move focus back to Ok after a failed save.
	/// </summary>
	private CoButton? _acceptButton;
	/// <summary>
	/// Holds the dispatch, completion, reconciliation and known-committed flags and the retained
	/// save request; it is reset on open, on close and when fresh server state is applied.
	/// </summary>
	private readonly GridViewDialogSaveCoordinator _saveCoordinator = new();
	private GridViewSettings? GridViewSettings { get; set; }
	/// <summary>
	/// Set by ApplySaveOutcomeAsync when a save is rejected, and cleared by OnAfterRenderAsync the
	/// first time Ok is enabled and captured.
	/// </summary>
	private bool _focusRetryRequested;
	private bool _isVisible;
	/// <summary>
	/// Hides the Telerik window during a save without clearing _isVisible, so the IsVisible checks
	/// in the save continuations still pass while the window is off screen.
	/// </summary>
	private bool _isHiddenForWait;
	private GridViewDialogOpenContext? _openContext;
	private GridViewDialogDraftState? _draftState;
	private CancellationTokenSource? _loadCancellation;
	/// <summary>
	/// Incremented by CloseLoadRequest and again by each load; a load response is applied only
	/// while the generation it captured is still current.
	/// </summary>
	private long _loadGeneration;
	/// <summary>
	/// Incremented on open, close and dispose; save and commit continuations compare it with the
	/// value captured when they started and stop if it changed.
	/// </summary>
	private long _openingGeneration;
	private bool _isLoading;
	private string? _loadError;
	private string? _status;
	/// <summary>
	/// When true, the content area shows a button that reloads the server state in compare-only
	/// mode.
	/// </summary>
	private bool _canReconcile;
	/// <summary>
	/// A server load that differs from the sent draft, kept until the user chooses to apply it.
	/// </summary>
	private LoadViewDialogResponse? _freshReconciliation;
	/// <summary>
	/// Records that the local ShowDisplayName write already succeeded, so a repeated refresh after
	/// a commit does not write it again.
	/// </summary>
	private bool _cacheCompleted;
	private bool _isDisposed;
	/// <summary>
	/// Part of EditorKey; raising it changes the key, so Blazor throws away the GridViewSettings
	/// instance and builds a new one from the current authoritative values.
	/// </summary>
	private int _editorRevision;
	private bool _isDispatching => _saveCoordinator.IsDispatching;
	[Inject] private ViewDialogBackNavigation BackNavigation { get; set; } = default!;
	[Inject] private IViewDialogOrientationSource OrientationSource { get; set; } = default!;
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
	/// Raised once a save is committed, with the columns from the committed request.
	/// </summary>
	[Parameter] public EventCallback<GridViewSettingsChangedEventArgs> GridViewSettingsChanged { get; set; }

	/// <summary>
	/// Keys the editor by revision, view name, layout and link ids, using the invariant culture so
	/// numbers do not depend on the current culture. For example, revision 3 of view "Orders" on
	/// the desktop with no link ids gives "3|Orders|desktop|||"; opening another view or link
	/// target changes the key and rebuilds the editor.
	/// </summary>
	private string EditorKey => string.Join("|", new[]
	{
		_editorRevision.ToString(System.Globalization.CultureInfo.InvariantCulture),
		_openContext?.Identity.ViewName ?? string.Empty,
		_openContext?.Identity.IsMobile == true ? "mobile" : "desktop",
		(_openContext?.Identity.LinkParentClassId)?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
		(_openContext?.Identity.LinkChildClassId)?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty,
		(_openContext?.Identity.LinkObjectId)?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty
	});

	/// <summary>
	/// Always carries the base class the styles are scoped to, and adds a mobile and a compact
	/// class independently of each other.
	/// </summary>
	private string WindowClass => "smgridviewsettings-window" +
		(IsMobileLayout ? " sm-view-dialog-mobile" : string.Empty) +
		(IsCompactLayout ? " sm-view-dialog-compact" : string.Empty);
	/// <summary>
	/// Phones and narrow tablets get a full-screen, non-draggable, non-resizable window with taller
	/// buttons.
	/// </summary>
	private bool IsMobileLayout => StateProvider.DeviceMode is PririDex.Common.Enum.DeviceClass.Phone or PririDex.Common.Enum.DeviceClass.NarrowTablet;
	/// <summary>
	/// Depends on orientation as well, which is why OnOrientationChanged triggers a re-render; the
	/// value is passed to the editor as CompactLayout.
	/// </summary>
	private bool IsCompactLayout => ViewDialogLayoutMode.IsCompact(StateProvider.DeviceMode, OrientationSource.Orientation);

	/// <summary>
	/// Used only for the window title; set from the identity when the dialog opens.
	/// </summary>
	private string _viewName = string.Empty;

	/// <summary>
	/// Ok is enabled only when no load or save is running, no reconciliation is pending, the save
	/// is not already known to be committed, the draft allows saving and the editor reports ready.
	/// OnAcceptClickHandler checks it again, because a click can arrive after the state has
	/// changed.
	/// </summary>
	private bool CanAccept
	{
		get
		{
			if (_isLoading || _isDispatching || _saveCoordinator.RequiresReconciliation || _saveCoordinator.IsKnownCommitted || _draftState?.CanSave != true)
			{
				return false;
			}
			return GridViewSettings?.IsReady == true;
		}
	}

	/// <summary>
	/// Setting true only raises the flag. Setting false, which happens when the Telerik window
	/// reports it was closed, goes through CloseWithoutSaving, but is ignored while a save is
	/// dispatching or completing, so the dialog cannot be dismissed halfway through a save.
	/// </summary>
	private bool IsVisible
	{
		get => _isVisible;
		set
		{
			if (value)
			{
				_isVisible = true;
			}
			else if (!_isDispatching && !_saveCoordinator.IsCompleting)
			{
				CloseWithoutSaving();
			}
		}
	}

	/// <summary>
	/// The render tree is built by hand with fixed sequence numbers, and the style block is
	/// rendered outside the window component.
	/// </summary>
	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		builder.AddMarkupContent(0, DialogStyles);
		builder.OpenComponent<TelerikWindow>(1);
		builder.AddComponentParameter(2, "Class", WindowClass);
		// Stays false during a save even though _isVisible remains true, which is what hides the
		// window during the wait.
		builder.AddComponentParameter(3, "Visible", IsVisible && !_isHiddenForWait);
		builder.AddComponentParameter(4, "VisibleChanged", EventCallback.Factory.Create<bool>(this, (bool visible) => { IsVisible = visible; }));
		builder.AddComponentParameter(5, "Modal", true);
		builder.AddComponentParameter(6, "PersistContent", true);
		builder.AddComponentParameter(7, "Draggable", !IsMobileLayout && !_isDispatching);
		builder.AddComponentParameter(8, "Resizable", !IsMobileLayout && !_isDispatching);
		// On mobile the size fills the viewport minus the safe-area insets; on the desktop it is
		// 952px wide, capped to the viewport width minus 32px.
		builder.AddComponentParameter(9, "Width", IsMobileLayout ? "calc(100vw - env(safe-area-inset-left, 0px) - env(safe-area-inset-right, 0px))" : "952px");
		builder.AddComponentParameter(10, "MaxWidth", IsMobileLayout ? null : "calc(100vw - 32px)");
		builder.AddComponentParameter(11, "Height", IsMobileLayout ? "calc(100dvh - env(safe-area-inset-top, 0px) - env(safe-area-inset-bottom, 0px))" : null);
		builder.AddAttribute(12, "WindowTitle", (RenderFragment)BuildWindowTitle);
		builder.AddAttribute(14, "WindowContent", (RenderFragment)BuildWindowContent);
		builder.CloseComponent();
		// Gives screen readers a visually hidden saving notice while the window itself is hidden.
		if (_isHiddenForWait)
		{
			builder.AddMarkupContent(83, "<div class=\"sm-view-dialog-saving\" role=\"status\" aria-live=\"polite\" style=\"position:absolute;width:1px;height:1px;overflow:hidden;clip:rect(0,0,0,0);white-space:nowrap\">Ansichtseinstellungen werden gespeichert …</div>");
		}
	}

	/// <summary>
	/// Leaves the title empty when no view name is known.
	/// </summary>
	private void BuildWindowTitle(RenderTreeBuilder builder)
	{
		if (!string.IsNullOrWhiteSpace(_viewName))
		{
			builder.AddContent(13, "Einstellungen - " + _viewName);
		}
	}

	/// <summary>
	/// Renders nothing once the dialog is closed, so the editor and its captured reference drop out
	/// of the tree.
	/// </summary>
	private void BuildWindowContent(RenderTreeBuilder builder)
	{
		if (!IsVisible)
		{
			return;
		}
		builder.OpenElement(15, "div");
		builder.AddAttribute(16, "class", "sm-view-dialog-shell");
		// Makes the shell focusable so Escape reaches OnDialogKeyDownAsync, and stops the keydown
		// from reaching handlers outside the dialog.
		builder.AddAttribute(17, "tabindex", "0");
		builder.AddAttribute(18, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnDialogKeyDownAsync));
		builder.AddEventStopPropagationAttribute(19, "onkeydown", true);

		builder.OpenElement(20, "div");
		builder.AddAttribute(21, "class", "sm-view-dialog-content");
		// Exactly one main state is shown: the loading notice, a load error with a retry button,
		// the editor when the draft holds both grid values and ShowDisplayName, or a generic
		// failure text.
		if (_isLoading)
		{
			builder.AddMarkupContent(22, "<p role=\"status\">Ansichtseinstellungen werden geladen …</p>");
		}
		else if (_loadError != null)
		{
			builder.OpenElement(23, "p");
			builder.AddAttribute(24, "role", "alert");
			builder.AddContent(25, _loadError);
			builder.CloseElement();
			builder.OpenComponent<TelerikButton>(27);
			// Retry performs a full reload into the editor, just like the initial load.
			builder.AddComponentParameter(28, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadInitialAsync));
			builder.AddAttribute(29, "ChildContent", (RenderFragment)(childBuilder => childBuilder.AddContent(30, "Erneut laden")));
			builder.CloseComponent();
		}
		else if (_draftState?.GridValues is { } gridValues && _draftState.ShowDisplayName is { } showDisplayName && _openContext != null)
		{
			builder.OpenComponent<GridViewSettings>(31);
			builder.AddComponentParameter(32, "OpeningContext", _openContext);
			builder.AddComponentParameter(33, "AuthoritativeGridValues", gridValues);
			builder.AddComponentParameter(34, "AuthoritativeShowDisplayName", showDisplayName);
			builder.AddComponentParameter(35, "CompactLayout", IsCompactLayout);
			// Only re-renders, so that CanAccept is evaluated again for the Ok button.
			builder.AddComponentParameter(36, "SaveAvailabilityChanged", EventCallback.Factory.Create<bool>(this, (bool _) => InvokeAsync(StateHasChanged)));
			builder.AddComponentParameter(37, "IsDispatching", _isDispatching);
			// Keying by EditorKey is what lets a change of _editorRevision replace the editor
			// instance.
			builder.SetKey(EditorKey);
			builder.AddComponentReferenceCapture(38, value => GridViewSettings = (GridViewSettings)value);
			builder.CloseComponent();
		}
		else
		{
			builder.AddMarkupContent(39, "<p role=\"alert\">Ansichtseinstellungen konnten nicht geladen werden.</p>");
		}
		if (!string.IsNullOrWhiteSpace(_status))
		{
			builder.OpenElement(40, "p");
			builder.AddAttribute(41, "role", "status");
			builder.AddContent(42, _status);
			builder.CloseElement();
		}
		// Offered after a stale or uncertain save so the user can compare the server state with
		// the retained request.
		if (_canReconcile)
		{
			builder.OpenComponent<TelerikButton>(43);
			builder.AddComponentParameter(44, "Enabled", !_isDispatching);
			builder.AddComponentParameter(45, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ReconcileAfterUncertainSaveAsync));
			builder.AddAttribute(46, "ChildContent", (RenderFragment)(childBuilder => childBuilder.AddMarkupContent(47, "Aktuellen Stand prüfen")));
			builder.CloseComponent();
		}
		// Offered only when a compare-only load found server values that differ from the sent
		// draft.
		if (_freshReconciliation != null)
		{
			builder.OpenComponent<TelerikButton>(48);
			builder.AddComponentParameter(49, "Enabled", !_isDispatching);
			builder.AddComponentParameter(50, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ApplyFreshServerStateAsync));
			builder.AddAttribute(51, "ChildContent", (RenderFragment)(childBuilder => childBuilder.AddMarkupContent(52, "Aktuellen Stand übernehmen")));
			builder.CloseComponent();
		}
		// Shown after a commit whose local follow-up steps did not finish; it reruns them with the
		// retained request.
		if (_saveCoordinator.IsKnownCommitted)
		{
			builder.OpenComponent<TelerikButton>(53);
			builder.AddComponentParameter(54, "Enabled", !_isDispatching && !_saveCoordinator.IsCompleting);
			builder.AddComponentParameter(55, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RetryKnownSaveRefreshAsync));
			builder.AddAttribute(56, "ChildContent", (RenderFragment)(childBuilder => childBuilder.AddContent(57, "Anzeige aktualisieren")));
			builder.CloseComponent();
		}
		builder.CloseElement();

		builder.OpenElement(59, "div");
		builder.AddAttribute(60, "class", "sm-view-dialog-footer");

		builder.OpenElement(61, "div");
		builder.OpenComponent<CoButton>(62);
		builder.AddComponentParameter(63, "Caption", "Ok");
		builder.AddComponentParameter(64, "ImageFile", "check.ico");
		builder.AddComponentParameter(65, "Width", 150);
		builder.AddComponentParameter(66, "Height", IsMobileLayout ? 44 : 32);
		builder.AddComponentParameter(67, "Enabled", CanAccept);
		builder.AddComponentParameter(68, "ButtonIconPosition", IconPosition.Left);
		builder.AddComponentParameter(69, "ButtonTextPosition", TextPosition.Center);
		builder.AddComponentParameter(70, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAcceptClickHandler));
		builder.AddComponentReferenceCapture(71, value => _acceptButton = (CoButton)value);
		builder.CloseComponent();
		builder.CloseElement();

		builder.OpenElement(73, "div");
		builder.OpenComponent<CoButton>(74);
		builder.AddComponentParameter(75, "Caption", "Abbrechen");
		builder.AddComponentParameter(76, "ImageFile", "forbidden.ico");
		builder.AddComponentParameter(77, "Width", 150);
		builder.AddComponentParameter(78, "Height", IsMobileLayout ? 44 : 32);
		// Cancel is disabled only while dispatching; OnCancelClickHandler also refuses while a
		// commit is being completed.
		builder.AddComponentParameter(79, "Enabled", !_isDispatching);
		builder.AddComponentParameter(80, "ButtonIconPosition", IconPosition.Left);
		builder.AddComponentParameter(81, "ButtonTextPosition", TextPosition.Center);
		builder.AddComponentParameter(82, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelClickHandler));
		builder.CloseComponent();
		builder.CloseElement();

		builder.CloseElement();
		builder.CloseElement();
	}

	/// <summary>
	/// Restores focus to Ok after a rejected save only once the button is enabled again; the
	/// request stays pending across renders until then.
	/// </summary>
	protected override async Task OnAfterRenderAsync(bool firstRender)
	{
		if (_focusRetryRequested && CanAccept && _acceptButton != null)
		{
			_focusRetryRequested = false;
			await _acceptButton.FocusAsync();
		}
	}

	/// <summary>
	/// Subscriptions to singleton-style sources that DisposeAsync removes again.
	/// </summary>
	protected override void OnInitialized()
	{
		OrientationSource.OrientationChanged += OnOrientationChanged;
		BackNavigation.BackRequested += OnNativeBackRequested;
	}

	/// <summary>
	/// Opens the dialog for one view, but returns without opening if a previous save does not
	/// settle in time or the dialog is already visible.
	/// </summary>
	public async Task ShowDisplaySettingsAsync(GridViewDialogOpenContext openingContext)
	{
		ArgumentNullException.ThrowIfNull(openingContext, nameof(openingContext));
		if (!await WaitForSaveSettledAsync() || IsVisible)
		{
			return;
		}
		// Invalidates continuations of any earlier opening before the state is replaced.
		_openingGeneration++;
		CloseLoadRequest();
		_openContext = new GridViewDialogOpenContext(openingContext.CreateIdentityCopy(), openingContext.ViewQuery, openingContext.ShowRecycled, openingContext.RuntimeGridViewKey);
		_draftState = new GridViewDialogDraftState(_openContext);
		_viewName = _openContext.CreateIdentityCopy().ViewName ?? string.Empty;
		_status = null;
		_loadError = null;
		_canReconcile = false;
		_freshReconciliation = null;
		_saveCoordinator.Reset();
		_cacheCompleted = false;
		_focusRetryRequested = false;
		// Forces a fresh editor instance for the new opening even if the view identity is
		// unchanged.
		_editorRevision++;
		_isVisible = true;
		// Renders the window in its loading state before the awaited server call.
		await InvokeAsync(StateHasChanged);
		await LoadInitialAsync();
	}

	/// <summary>
	/// Polls every 50 ms for at most 1200 attempts (about one minute) and returns true as soon as
	/// no save is dispatching or completing. It returns false if the component is disposed or the
	/// save is still busy when the attempts run out.
	/// </summary>
	internal async Task<bool> WaitForSaveSettledAsync()
	{
		for (int attempt = 0; attempt < 1200 && !_isDisposed; attempt++)
		{
			if (!_isDispatching && !_saveCoordinator.IsCompleting)
			{
				return true;
			}
			await Task.Delay(50);
		}
		return !_isDisposed && !_isDispatching && !_saveCoordinator.IsCompleting;
	}

	/// <summary>
	/// Full load: shows the loading placeholder and puts the result into the editor.
	/// </summary>
	private Task LoadInitialAsync() => LoadAuthoritativeAsync(true, false);
	/// <summary>
	/// Compare-only load after an uncertain or stale save: the editor and draft stay as they are
	/// unless the server matches the sent request.
	/// </summary>
	private Task ReconcileAfterUncertainSaveAsync() => LoadAuthoritativeAsync(false, true);

	/// <summary>
	/// On success it resets the coordinator so Ok can be used again, clears the reconcile offers
	/// and raises the revision so the editor is rebuilt from the applied server values.
	/// </summary>
	private async Task ApplyFreshServerStateAsync()
	{
		if (_draftState?.TryApplyLoad(_freshReconciliation) != true)
		{
			_status = "Der aktuelle gespeicherte Stand konnte nicht übernommen werden.";
			await InvokeAsync(StateHasChanged);
		}
		else
		{
			_saveCoordinator.Reset();
			_freshReconciliation = null;
			_canReconcile = false;
			_status = "Der aktuelle gespeicherte Stand wurde geladen.";
			_editorRevision++;
			await InvokeAsync(StateHasChanged);
		}
	}

	/// <summary>
	/// Cancels any running load and gives this one its own token and generation. If the user
	/// retries while load 4 is in flight, CloseLoadRequest raises the counter to 5 and this load
	/// takes 6, so load 4's response fails the generation check and is dropped.
	/// </summary>
	private async Task LoadAuthoritativeAsync(bool applyToEditor, bool compareOnly)
	{
		if (_openContext == null || _draftState == null || _isDisposed)
		{
			return;
		}
		CloseLoadRequest();
		CancellationTokenSource cancellation = new();
		_loadCancellation = cancellation;
		long generation = ++_loadGeneration;
		// Only a full load hides the editor behind the placeholder; a compare-only load keeps it
		// visible.
		_isLoading = applyToEditor;
		_loadError = null;
		if (applyToEditor)
		{
			await InvokeAsync(StateHasChanged);
		}
		PostData<LoadViewDialogResponse> postData = new(StateProvider);
		LoadViewDialogRequest request = new()
		{
			Token = StateProvider.GetTokenId(),
			Kind = ViewDialogKind.Grid,
			View = _openContext.CreateIdentityCopy(),
			RuntimeGridViewKey = _openContext.RuntimeGridViewKey,
			VisitedClassIds = []
		};
		LoadViewDialogResponse? response = await postData.PostDataObject("ViewSettings/LoadViewDialog", StateProvider.GetHttpClient(), request, typeof(LoadViewDialogRequest), StandardSerializerOptions.GetOptions(), cancellation.Token);
		// Drops the response if the dialog was disposed or closed, the token was cancelled, or a
		// newer load has started.
		if (_isDisposed || !IsVisible || cancellation.IsCancellationRequested || generation != _loadGeneration)
		{
			return;
		}
		if (compareOnly)
		{
			// Comparing needs the request that was sent; without it, or with an incomplete
			// response, the draft is kept and the reconcile button is offered again.
			SaveViewDialogRequest? retained = _saveCoordinator.RetainedRequest;
			if (retained == null || !IsCompleteGridLoad(response))
			{
				_status = "Der aktuelle gespeicherte Stand konnte nicht gelesen werden. Der Entwurf bleibt erhalten.";
				_canReconcile = true;
			}
			else if (_draftState.CurrentStateEqualsSave(retained, response!))
			{
				_draftState.TryApplyLoad(response);
				await CompleteKnownCommitAsync(retained, "Der gesendete Entwurf ist gespeichert.", _openingGeneration);
			}
			else
			{
				// The server differs, so the response is kept for ApplyFreshServerStateAsync and
				// the reconcile button is hidden.
				_freshReconciliation = response;
				_status = "Der aktuelle gespeicherte Stand unterscheidet sich vom gesendeten Entwurf. Der Entwurf bleibt erhalten, bis Sie den aktuellen Stand übernehmen.";
				_canReconcile = false;
			}
		}
		else if (_draftState.TryApplyLoad(response))
		{
			// A successful full load rebuilds the editor from the new values.
			_editorRevision++;
			_status = _draftState.CanSave ? null : "Atomisches Speichern ist für diese Sitzung nicht verfügbar.";
		}
		else
		{
			_loadError = "Ansichtseinstellungen konnten nicht vollständig geladen werden.";
		}
		_isLoading = false;
		await InvokeAsync(StateHasChanged);
	}

	/// <summary>
	/// Rejects the click unless Ok is currently allowed and the editor and draft produce a complete
	/// save request, then marks the coordinator as dispatching before any await.
	/// </summary>
	private async Task OnAcceptClickHandler(MouseEventArgs args)
	{
		if (!CanAccept)
		{
			return;
		}
		GridViewDialogEditorValues? editorValues = GridViewSettings?.CreateSaveValues();
		if (editorValues == null || _draftState == null)
		{
			return;
		}
		SaveViewDialogRequest? request = _draftState.CreateSaveRequest(editorValues.Columns, editorValues.ViewOptions, editorValues.ShowDisplayName);
		if (request == null)
		{
			_status = "Der Entwurf ist nicht vollständig geladen.";
			await InvokeAsync(StateHasChanged);
			return;
		}
		// The token is taken at send time, not when the draft was loaded.
		request.Token = StateProvider.GetTokenId();
		// Captured so that a close or reopen during the save makes its result be ignored.
		long openingGeneration = _openingGeneration;
		_saveCoordinator.Begin(request);
		_status = "Ansichtseinstellungen werden gespeichert …";
		_canReconcile = false;
		_isHiddenForWait = true;
		// Shows the application's wait indicator while the window is hidden.
		BaCopTask waitTask = BacopHelper.AddTask(StateProvider, SeltavanClient, "Ansichtseinstellungen werden gespeichert", "", true);
		await InvokeAsync(StateHasChanged);
		try
		{
			await SaveAndRefreshAsync(request, openingGeneration);
		}
		finally
		{
			waitTask.Stop();
			BacopHelper.RemoveTask(waitTask);
			_isHiddenForWait = false;
			if (!_isDisposed)
			{
				await InvokeAsync(StateHasChanged);
			}
		}
	}

	/// <summary>
	/// A null response means either that the request never left the client, which allows an edited
	/// retry, or that the outcome is unknown, which requires reconciliation before another save.
	/// </summary>
	private async Task SaveAndRefreshAsync(SaveViewDialogRequest request, long openingGeneration)
	{
		PostData<SaveViewDialogResponse> postData = new(StateProvider);
		SaveViewDialogResponse? response = await postData.PostDataObject("ViewSettings/SaveViewDialog", StateProvider.GetHttpClient(), request, typeof(SaveViewDialogRequest), StandardSerializerOptions.GetOptions());
		// Results that arrive after a close, reopen or dispose change nothing.
		if (_isDisposed || !IsVisible || openingGeneration != _openingGeneration)
		{
			return;
		}
		if (response == null)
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
		// The committed path renders on its own inside CompleteKnownCommitAsync, so a render is
		// requested only for the other outcomes.
		if (await ApplySaveOutcomeAsync(request, response, openingGeneration))
		{
			await InvokeAsync(StateHasChanged);
		}
	}

	/// <summary>
	/// Applies the small client result taxonomy without discarding retained editor state.
	/// </summary>
	/// <returns>True when the caller must request a render.</returns>
	internal async Task<bool> ApplySaveOutcomeAsync(SaveViewDialogRequest request, SaveViewDialogResponse response, long openingGeneration)
	{
		ArgumentNullException.ThrowIfNull(request, nameof(request));
		ArgumentNullException.ThrowIfNull(response, nameof(response));
		// The server baseline has moved on, so the draft is kept and a comparing reload is
		// required before saving again.
		if (response.Outcome == ViewDialogSaveOutcome.StaleState)
		{
			_saveCoordinator.RequireReconciliation();
			_canReconcile = true;
			_status = "Die Ansichtseinstellungen wurden inzwischen geändert. Der Entwurf bleibt erhalten.";
			return true;
		}
		if (response.Outcome == ViewDialogSaveOutcome.Committed)
		{
			_draftState.TryApplyCommitted(request, response);
			await CompleteKnownCommitAsync(request, "Die Ansichtseinstellungen wurden gespeichert.", openingGeneration);
			return false;
		}
		// Any other outcome allows an edited retry and shows the server's error message if one is
		// given, otherwise a fixed text; Ok gets focus once it is enabled.
		_saveCoordinator.AllowEditedRetry();
		_status = response.Outcome == ViewDialogSaveOutcome.Regressed
			? "Die Ansichtseinstellungen wurden nicht gespeichert. Der Entwurf bleibt erhalten. Bitte versuchen Sie es erneut."
			: (string.IsNullOrWhiteSpace(response.ErrorMessage) ? "Die Ansichtseinstellungen wurden nicht gespeichert." : response.ErrorMessage);
		_focusRetryRequested = true;
		return true;
	}

	/// <summary>
	/// Marks the save as committed, which disables Ok for good, and proceeds only if the
	/// coordinator lets this call start a completion. It then optionally writes ShowDisplayName
	/// locally, raises the change event and closes; EndCompletion always runs in the finally block.
	/// </summary>
	private async Task CompleteKnownCommitAsync(SaveViewDialogRequest request, string status, long openingGeneration)
	{
		if (_isDisposed || !IsVisible || openingGeneration != _openingGeneration)
		{
			return;
		}
		_saveCoordinator.MarkKnownCommitted();
		if (!_saveCoordinator.TryBeginCompletion())
		{
			return;
		}
		try
		{
			_canReconcile = false;
			_freshReconciliation = null;
			_status = status;
			// The local write happens only when ShowDisplayName changed and has not been written
			// yet for this opening.
			if (!_cacheCompleted && request.ShowDisplayName?.Changed == true)
			{
				// Becomes 1 when the local write throws; the dialog then stays open in the
				// committed state so the refresh button can run this method again.
				int phase = 0;
				try
				{
					StateProvider.GetDatabaseParameter()?.UpsertSetting("IXVONIXClient", "DisplaySettings", "ShowDisplayName", (request.ShowDisplayName.Value ? "TRUE" : "FALSE"), true);
					await StateProvider.SaveDatabaseParameter();
					_cacheCompleted = true;
					// The dialog may have closed during the awaited save of the parameters; the
					// successful write is recorded before this check.
					if (_isDisposed || !IsVisible || openingGeneration != _openingGeneration)
					{
						return;
					}
				}
				catch
				{
					phase = 1;
				}
				if (phase == 1)
				{
					_status = "Die Einstellungen sind gespeichert. Die Anzeige kann erneut aktualisiert werden.";
					if (!_isDisposed && IsVisible)
					{
						await InvokeAsync(StateHasChanged);
					}
					return;
				}
			}
			// Also set when no local write was needed, so a later retry goes straight to the
			// refresh.
			_cacheCompleted = true;
			await RefreshKnownSaveAsync(request, openingGeneration);
		}
		finally
		{
			_saveCoordinator.EndCompletion();
			if (!_isDisposed && IsVisible)
			{
				await InvokeAsync(StateHasChanged);
			}
		}
	}

	/// <summary>
	/// Uses the request retained from the committed save; when none is retained, it does nothing.
	/// </summary>
	private Task RetryKnownSaveRefreshAsync()
	{
		SaveViewDialogRequest? request = _saveCoordinator.RetainedRequest;
		return request == null ? Task.CompletedTask : CompleteKnownCommitAsync(request, "Die Einstellungen sind gespeichert.", _openingGeneration);
	}

	/// <summary>
	/// Passes the Clone() results of the committed request's columns to the event handler, then
	/// closes the dialog unless it was closed or reopened meanwhile. If the handler throws, the
	/// dialog stays open with the refresh button available.
	/// </summary>
	private async Task RefreshKnownSaveAsync(SaveViewDialogRequest request, long openingGeneration)
	{
		try
		{
			if (GridViewSettingsChanged.HasDelegate)
			{
				await GridViewSettingsChanged.InvokeAsync(new GridViewSettingsChangedEventArgs
				{
					ChangedColumns = request.Grid.Columns.Select(column => column.Clone()).ToList()
				});
			}
			if (_isDisposed || !IsVisible || openingGeneration != _openingGeneration)
			{
				return;
			}
			CloseWithoutSaving();
		}
		catch
		{
			_status = "Die Einstellungen sind gespeichert. Die Anzeige kann erneut aktualisiert werden.";
		}
		if (!_isDisposed && IsVisible)
		{
			await InvokeAsync(StateHasChanged);
		}
	}

	/// <summary>
	/// Accepts a response only if every required part is present. A null column list passes,
	/// because the null-conditional Any yields null and null != true holds, while a list containing
	/// one null column is rejected.
	/// </summary>
	private static bool IsCompleteGridLoad(LoadViewDialogResponse? response) =>
		response != null &&
		response.Kind == ViewDialogKind.Grid &&
		!string.IsNullOrWhiteSpace(response.BaselineFingerprint) &&
		response.Values?.Grid?.ViewOptions != null &&
		response.Values.ShowDisplayName != null &&
		response.Values.Grid.Columns?.Any(column => column == null) != true &&
		response.Capabilities != null;

	/// <summary>
	/// Ignored while a save is dispatching or completing, which matches the disabled state of the
	/// button.
	/// </summary>
	private async Task OnCancelClickHandler(MouseEventArgs args)
	{
		if (_isDispatching || _saveCoordinator.IsCompleting)
		{
			return;
		}
		CloseWithoutSaving();
		await InvokeAsync(StateHasChanged);
	}

	/// <summary>
	/// Only Escape is handled, and the editor gets the first chance; if it reports the key as
	/// handled, the dialog stays open.
	/// </summary>
	private async Task OnDialogKeyDownAsync(KeyboardEventArgs args)
	{
		if (_isDispatching || _saveCoordinator.IsCompleting || !string.Equals(args.Key, "Escape", StringComparison.Ordinal))
		{
			return;
		}
		if (GridViewSettings != null && await GridViewSettings.HandleEscapeAsync())
		{
			return;
		}
		CloseWithoutSaving();
		await InvokeAsync(StateHasChanged);
	}

	/// <summary>
	/// Resets the per-opening state and invalidates in-flight loads and save continuations. The
	/// draft and opening context stay until the next ShowDisplaySettingsAsync replaces them.
	/// </summary>
	private void CloseWithoutSaving()
	{
		CloseLoadRequest();
		_openingGeneration++;
		_isVisible = false;
		_isLoading = false;
		_status = null;
		_loadError = null;
		_canReconcile = false;
		_freshReconciliation = null;
		_saveCoordinator.Reset();
		_cacheCompleted = false;
		_focusRetryRequested = false;
		GridViewSettings = null;
	}

	/// <summary>
	/// Raising the generation before cancelling makes sure a response that was already returned is
	/// still rejected by the generation check.
	/// </summary>
	private void CloseLoadRequest()
	{
		_loadGeneration++;
		_loadCancellation?.Cancel();
		_loadCancellation?.Dispose();
		_loadCancellation = null;
	}

	/// <summary>
	/// Returns true only while the dialog is open and not disposed. The close runs through the
	/// Escape path on the renderer's context, so it obeys the same busy checks and lets the editor
	/// handle the key first.
	/// </summary>
	private bool OnNativeBackRequested()
	{
		if (_isDisposed || !IsVisible)
		{
			return false;
		}
		_ = InvokeAsync(async () =>
		{
			if (!_isDisposed && IsVisible)
			{
				await OnDialogKeyDownAsync(new KeyboardEventArgs { Key = "Escape" });
			}
		});
		return true;
	}

	/// <summary>
	/// Re-renders so that the compact layout follows the new orientation.
	/// </summary>
	private void OnOrientationChanged(object? sender, EventArgs args)
	{
		if (!_isDisposed)
		{
			_ = InvokeAsync(() =>
			{
				if (!_isDisposed)
				{
					StateHasChanged();
				}
			});
		}
	}

	/// <summary>
	/// Sets the disposed flag and raises the opening generation first, so pending loads, waits and
	/// save continuations stop at their next check.
	/// </summary>
	public ValueTask DisposeAsync()
	{
		_isDisposed = true;
		_openingGeneration++;
		OrientationSource.OrientationChanged -= OnOrientationChanged;
		BackNavigation.BackRequested -= OnNativeBackRequested;
		CloseLoadRequest();
		GridViewSettings = null;
		return ValueTask.CompletedTask;
	}
}
