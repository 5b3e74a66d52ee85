/*
 * Edits a tree view's settings inside a dialog. The user picks a class from the eligible classes,
 * and the component loads the view's shared options and that class's mask draft from the server
 * through the LoadViewDialog call. The mask lists field and literal-separator rows and can be
 * edited in a desktop pair of list boxes or in a compact portrait list with a field picker, next
 * to a column-properties form and a view-options form. _draftState holds per-class drafts and load
 * generations. UsedItems and UnUsedItems mirror only the active class and are written back through
 * CaptureActiveDraft before a class switch, a load is applied, or a save request is built. The
 * first render starts loading; later renders perform one requested focus move and report changes
 * in whether saving is possible.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Http;
using PririDex.Common.DisplaySettings;
using PririDex.SharedComponents.TreeViewDialog;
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
using PririDex.SharedComponents.DisplaySettings.Columns;
using PririDex.SharedComponents.DisplaySettings.View;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.NavBar;
using PririDex.SharedComponents.Services;
using Telerik.Blazor.Components;
using System.ComponentModel;
using System.Collections;
using Telerik.Blazor;
using System.Drawing;
using System.Linq.Expressions;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using Microsoft.JSInterop;

namespace PririDex.SharedComponents.DisplaySettings;
using ViewSettings = PririDex.SharedComponents.DisplaySettings.View.ViewSettings;

public partial class TreeViewSettings : ComponentBase, IDisposable
{
    /// <summary>
    /// Emitted as raw markup at the start of every render, ahead of the root element. The class
    /// names here must match those assigned in the render methods below. The compact modifier class
    /// collapses the context grid to one column, widens the form to the full width and gives
    /// buttons and the link option a 44px minimum height.
    /// </summary>
    private const string EditorStyles = """
        <style>
            .view-dialog-tree-editor {
                display: flex;
                min-height: 0;
                flex-direction: column;
                gap: 0.75rem;
            }

            .view-dialog-tree-context {
                display: grid;
                grid-template-columns: minmax(0, 270px);
                gap: 0.5rem;
            }

            .view-dialog-tree-context-picker {
                display: grid;
                gap: 0.25rem;
            }

            .view-dialog-tree-link-option {
                display: flex;
                min-height: 44px;
                /* Telerik aligns the checkbox wrapper to the top; keep its label on the same line. */
                align-items: flex-start;
                gap: 0.5rem;
            }

            .view-dialog-tree-content {
                display: flex;
                min-height: 0;
                gap: 2rem;
            }

            .view-dialog-tree-listboxes {
                display: flex;
                gap: 0.6em;
            }

            .view-dialog-tree-listbox {
                width: 270px;
            }

            .view-dialog-tree-listbox .k-list-scroller {
                /* Telerik's row-reversed action bar otherwise lets this flex child overflow left of its fixed list box. */
                min-width: 0;
            }

            .view-dialog-tree-listbox .k-listbox {
                width: 100%;
                height: 500px;
            }

            .view-dialog-tree-form {
                width: 500px;
            }

            .view-dialog-tree-form .k-form-label {
                width: 40% !important;
            }

            .view-dialog-tree-editor-compact .view-dialog-tree-context {
                grid-template-columns: minmax(0, 1fr);
            }

            .view-dialog-tree-editor-compact .view-dialog-tree-content,
            .view-dialog-tree-editor-compact .view-dialog-tree-form {
                width: 100%;
            }

            .view-dialog-tree-editor-compact .k-form-label {
                width: 100% !important;
                white-space: normal;
                overflow-wrap: anywhere;
            }

            .view-dialog-tree-portrait-fields {
                display: grid;
                gap: 0.75rem;
            }

            .view-dialog-tree-portrait-field-row {
                display: grid;
                gap: 0.5rem;
                padding: 0.5rem 0;
                border-bottom: 1px solid var(--kendo-color-border, #d9d9d9);
            }

            .view-dialog-tree-portrait-field-label {
                overflow-wrap: anywhere;
                white-space: pre-wrap;
            }

            .view-dialog-tree-portrait-field-actions,
            .view-dialog-tree-portrait-actions,
            .view-dialog-tree-literal-actions {
                display: flex;
                flex-wrap: wrap;
                gap: 0.35rem;
            }

            .view-dialog-tree-editor-compact .k-button,
            .view-dialog-tree-editor-compact .view-dialog-tree-link-option {
                min-height: 44px;
            }
        </style>
        """;

    /// <summary>
    /// Property names of ViewSettings that are rendered as plain FormItems after the two
    /// expand-level templates in RenderViewFormItems. Each string must name a bindable ViewSettings
    /// property, because the Telerik form resolves the editor from the Field name.
    /// </summary>
    private static readonly string[] SharedFlagFields =
    [
        "ShowDisplayFields",
        "ShowClassIcons",
        "ShowOnlyValid",
        "ShowOnlyNewestVersion",
        "SaveLastSelection",
        "AblageReihenfolge"
    ];

    /// <summary>
    /// Supplies the class manager, the HTTP client and the token used by the loads and by the
    /// eligibility and display lookups below.
    /// </summary>
    [Inject] private IAccountManagement StateProvider { get; set; }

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

    /// <summary>
    /// Raised on every transition in whether the dialog can submit an atomic save. This event never raises save itself.
    /// </summary>
    [Parameter] public EventCallback<bool> SaveAvailabilityChanged { get; set; }

    /// <summary>
    /// Owns every per-class draft, the shared view values, link membership and load generations.
    /// Only its active class is mirrored into the UI collections. It is disposed in Dispose.
    /// </summary>
    private readonly TreeViewDialogDraftState _draftState = new();
    /// <summary>
    /// Maps row ids to mask entries for the active class, covering both the rows in the mask and
    /// the rows offered as available. CaptureActiveDraft keeps only rows found here, so a row
    /// reaches the draft only if its entry was registered. BindActiveClassDraft clears it on every
    /// class bind.
    /// </summary>
    private readonly Dictionary<string, ViewDialogTreeMaskEntry> _entriesByRowId = new(StringComparer.Ordinal);
    /// <summary>
    /// Filled once in InitializeDraftAsync. When it stays empty the class picker is disabled, and
    /// LoadClassAsync ignores every request because no id matches.
    /// </summary>
    private readonly List<Class> _eligibleClasses = [];
    /// <summary>
    /// Prefix for every element and list box id rendered here, so two instances on the same page
    /// produce distinct ids.
    /// </summary>
    private readonly string _componentId =
        $"tree-view-dialog-{Guid.NewGuid():N}"; // Keeps nested tab content from colliding.
    /// <summary>
    /// Positive class ids taken from SelectedObjects on first render. The first one that is also
    /// eligible becomes the initial class.
    /// </summary>
    private IReadOnlyList<int> _openingSelectedClassIds = [];
    /// <summary>
    /// Only the newest load's source is kept here. A finished load compares its own source with
    /// this field and discards its response when a newer load has replaced it.
    /// </summary>
    private CancellationTokenSource _loadCancellation;
    /// <summary>
    /// The class id to retry after a failed load. Null means a retry reloads the view without a
    /// class.
    /// </summary>
    private int? _retryClassId;
    /// <summary>
    /// Shown with a retry button. The loading status takes its place while a load is running.
    /// </summary>
    private string _classLoadError;
    private bool _isClassLoading;
    private bool _classLoadInitialized;
    private bool _sharedValuesBound;
    /// <summary>
    /// Null until the first report, so the first NotifySaveAvailabilityAsync call reports whatever
    /// CanSave is. After that, only changes are reported.
    /// </summary>
    private bool? _lastReportedSaveAvailability;
    private bool _disposed;
    /// <summary>
    /// While the compact picker is shown, IsReady is false, so CanSave is false and no save can
    /// start until the picker closes.
    /// </summary>
    private bool _portraitPickerVisible;
    private TreeViewSettingsLogicalTab _logicalTab;
    private string _literalDraft = string.Empty;
    private string _literalError;
    private TelerikButton _portraitOpenPickerButton;
    /// <summary>
    /// Field ids ticked in the compact picker but not yet confirmed. RefreshPortraitDraft trims it
    /// to ids still present in UnUsedItems.
    /// </summary>
    private IReadOnlyList<string> _portraitPendingFieldIds = [];
    /// <summary>
    /// Snapshot of the used, available and pending collections that the portrait list and picker
    /// render from. It is rebuilt by RefreshPortraitDraft after each change to those collections.
    /// </summary>
    private TreeViewSettingsPortraitDraft _portraitDraft = TreeViewSettingsPortraitDraft.Create([], [], null);
    /// <summary>
    /// Remove buttons captured per row id and used as focus targets for a portrait row. Entries are
    /// cleared when the layout flips or a class is bound, because the buttons they point to are
    /// then replaced.
    /// </summary>
    private readonly Dictionary<string, TelerikButton> _portraitRowFocusButtons = new(StringComparer.Ordinal);
    // Focus targets cannot be supplied through the generated markup until Blazor has rendered their
    // target containers. These references are captured only after each compact container is present.
    private ElementReference _propertiesEditor;
    private ElementReference _desktopSelectedMaskRegion;
    private ElementReference _viewOptionsEditor;
    /// <summary>
    /// Row whose Remove button should receive focus after the next compact render.
    /// OnAfterRenderAsync consumes it and falls back to the picker opener when no button is
    /// captured for that id.
    /// </summary>
    private string _portraitFocusRowId;
    private bool _focusPortraitPickerOpener;
    private bool _focusPropertiesEditor;
    private bool _focusDesktopSelectedMaskRegion;
    private bool _focusViewOptionsEditor;
    /// <summary>
    /// Incremented each time the picker opens and passed to it as FocusRequestVersion, so each
    /// opening is a distinct request even when the picker was already shown before.
    /// </summary>
    private int _portraitPickerFocusRequestVersion;
    /// <summary>
    /// Layout seen in the previous OnParametersSet. Null before the first call, so the first call
    /// only records the value.
    /// </summary>
    private bool? _lastCompactLayout;

    /// <summary>
    /// Model for the properties form. It is an EmptyColumnProperty unless BindSelectedItems sees
    /// exactly one selected field row.
    /// </summary>
    private ColumnProperty ColumnProperty { get; set; } = new EmptyColumnProperty();

    [Parameter] public string ViewName { get; set; }

    /// <summary>
    /// Identity of the exact view being edited.
    /// </summary>
    [Parameter] public ViewDialogViewIdentity ViewIdentity { get; set; }

    /// <summary>
    /// Runtime current-view key echoed by this exact-view draft.
    /// </summary>
    [Parameter] public string RuntimeGridViewKey { get; set; }

    /// <summary>
    /// Structurally distinguishes the compact portrait editor from the desktop pair.
    /// Only this caller-supplied signal may create a compact save request.
    /// </summary>
    [Parameter] public bool CompactLayout { get; set; }

    /// <summary>
    /// While true, class selection, mask editing, the retry button and view options are disabled,
    /// and validation focus and Escape handling do nothing.
    /// </summary>
    [Parameter] public bool IsDispatching { get; set; }

    [Parameter] public EventCallback<GridViewSettingsChangedEventArgs> GridViewSettingsChanged { get; set; }

    /// <summary>
    /// Shared view options for the whole view. The form edits this instance directly, and after the
    /// first successful bind its PropertyChanged event feeds every edit back into the draft state.
    /// </summary>
    private ViewSettings ViewProperty { get; } = new();

    /// <summary>
    /// Rows offered for adding to the mask. ReadUnused rebuilds this list from the class's columns
    /// after most mask edits.
    /// </summary>
    private IEnumerable<GridColumnModel> UnUsedItems { get; set; } = [];

    private IEnumerable<GridColumnModel> SelectedUnUsedItems { get; set; } = [];

    /// <summary>
    /// The active class's mask rows, in order. Handlers replace this collection with a new list
    /// instead of mutating it, and then call CaptureActiveDraft.
    /// </summary>
    private IEnumerable<GridColumnModel> UsedItems { get; set; } = [];

    private IEnumerable<GridColumnModel> SelectedUsedItems { get; set; } = [];

    /// <summary>
    /// True once the selected class and view data are authoritative.
    /// </summary>
    public bool CanSave => IsReady && _draftState.CanSave;

    /// <summary>
    /// Only the class id of each object is read, once, on first render.
    /// </summary>
    [Parameter] public List<SeltavanItem> SelectedObjects { get; set; }

    /// <summary>
    /// Captured reference to the desktop selected list box. It exists only while the desktop mask
    /// is rendered.
    /// </summary>
    private TelerikListBox<GridColumnModel> RightListBox { get; set; }

    /// <summary>
    /// View options can be edited once any load has supplied shared values and no dispatch is
    /// running, even while a class load is in flight.
    /// </summary>
    private bool CanEditSharedValues => !IsDispatching && _draftState.HasSharedValues;

    /// <summary>
    /// The active class's mask can be edited: a class is active (its draft is loaded), no other
    /// class is loading and no dispatch is running.
    /// </summary>
    private bool CanEditActiveClass => !IsDispatching && !_isClassLoading && _draftState.ActiveClassId is not null;

    /// <summary>
    /// Combines the conditions under which the dialog may report itself savable: shared values are
    /// loaded, no class load is running, the portrait picker is closed and the component is not
    /// disposed.
    /// </summary>
    internal bool IsReady => _draftState.HasSharedValues && !_isClassLoading && !_portraitPickerVisible && !_disposed;

    /// <summary>
    /// False when no class is active. Otherwise it reflects the draft state's link membership for
    /// that class.
    /// </summary>
    private bool IsActiveClassLinked => _draftState.ActiveClassId is { } classId && _draftState.IsClassLinked(classId);
    private TreeViewSettingsPortraitDraft PortraitDraft => _portraitDraft;

    /// <summary>
    /// Stores the logical tab rather than a raw index. When the layout flips, the same logical tab
    /// maps to its new position, because compact inserts the fields tab at index 0.
    /// </summary>
    private int ActiveTabIndex
    {
        get => TreeViewSettingsPortraitLayout.GetRenderIndex(_logicalTab, CompactLayout);
        set => _logicalTab = TreeViewSettingsPortraitLayout.GetLogicalTab(value, CompactLayout);
    }

    /// <summary>
    /// Order must match RenderTabs: compact has three tabs, desktop only the properties and view
    /// tabs.
    /// </summary>
    private string[] RenderedTabIds => CompactLayout ? ["fields", "properties", "view"] : ["properties", "view"];

    /// <summary>
    /// Translates the tab strip's string ids to and from the logical tab. An id that is not among
    /// the rendered tabs is ignored, which leaves the current tab unchanged.
    /// </summary>
    private string ActiveTabId
    {
        get => TabStripTabIds.IdAt(RenderedTabIds, ActiveTabIndex);
        set
        {
            int index = TabStripTabIds.IndexOf(RenderedTabIds, value);
            if (index >= 0)
            {
                ActiveTabIndex = index;
            }
        }
    }

    private string AvailableListBoxId => _componentId + "-available-fields";
    private string SelectedListBoxId => _componentId + "-selected-fields";

    // Allow only the used mask to feed this collection.
    private List<string> ListBoxDropSources => [SelectedListBoxId];

    // A rectangular mask must accept drag movement while it is receiving rows from Available. Reordering
    // the same mask is still intentionally disabled, which leaves the cross-list gesture unable to self-drop.
    private List<string> ConnectedListBoxDropSources => [AvailableListBoxId];

    /// <summary>
    /// Builds the markup by hand with fixed sequence numbers. Each sub-section opens its own region
    /// so its numbering starts at 0 independently. The desktop list boxes are rendered only outside
    /// the compact layout; in compact the mask is shown instead inside the fields tab.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, EditorStyles);
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "id", _componentId);
        builder.AddAttribute(3, "class",
            CompactLayout ? "view-dialog-tree-editor view-dialog-tree-editor-compact" : "view-dialog-tree-editor");
        RenderClassContext(builder, 4);
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "view-dialog-tree-content");
        if (!CompactLayout)
        {
            RenderDesktopMask(builder, 7);
        }

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "view-dialog-tree-form");
        RenderTabStrip(builder, 10);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the class picker, the link checkbox and the load status. Picking a class routes to
    /// LoadClassAsync and toggling the checkbox routes to SetActiveClassLinkAsync.
    /// </summary>
    private void RenderClassContext(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "class", "view-dialog-tree-context");
        builder.AddAttribute(2, "aria-label", "Klassenkontext");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "view-dialog-tree-context-picker");
        builder.OpenElement(5, "label");
        builder.AddAttribute(6, "for", _componentId + "-class-picker");
        builder.AddContent(7, "Klasse bearbeiten");
        builder.CloseElement();
        builder.OpenComponent<TreeViewDialogClassPicker>(8);
        builder.AddComponentParameter(9, "Id", _componentId + "-class-picker");
        // Passed as a read-only view of the same list that InitializeDraftAsync fills.
        builder.AddComponentParameter(10, "EligibleClasses", (IReadOnlyCollection<Class>)_eligibleClasses);
        builder.AddComponentParameter(11, "SelectedClassId", _draftState.ActiveClassId);
        builder.AddComponentParameter(12, "SelectionRequested", EventCallback.Factory.Create<int>(this, LoadClassAsync));
        // Disabled while no class is eligible or a dispatch runs, but not during a class load, so
        // another class can be picked while a load is in flight. LoadAuthoritativeAsync then
        // supersedes the earlier load.
        builder.AddComponentParameter(13, "Disabled", _eligibleClasses.Count == 0 || IsDispatching);
        builder.CloseComponent();
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "view-dialog-tree-link-option");
        builder.OpenComponent<TelerikCheckBox<bool>>(16);
        builder.AddComponentParameter(17, "Id", _componentId + "-class-link");
        builder.AddComponentParameter(18, "Value", IsActiveClassLinked);
        builder.AddComponentParameter(19, "ValueChanged", EventCallback.Factory.Create<bool>(this, SetActiveClassLinkAsync));
        builder.AddComponentParameter(20, "Enabled", CanEditActiveClass);
        builder.CloseComponent();
        builder.OpenElement(21, "label");
        builder.AddAttribute(22, "for", _componentId + "-class-link");
        builder.AddContent(23, "Als Link anzeigen");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // The loading status and the error are exclusive, and loading wins. LoadAuthoritativeAsync
        // clears the error when it starts.
        if (_isClassLoading)
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "role", "status");
            builder.AddContent(26, "Klasseneinstellungen werden geladen...");
            builder.CloseElement();
        }
        else if (!string.IsNullOrEmpty(_classLoadError))
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "role", "alert");
            builder.AddContent(29, _classLoadError);
            builder.OpenElement(30, "button");
            builder.AddAttribute(31, "type", "button");
            builder.AddAttribute(32, "disabled", IsDispatching);
            builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RetryClassLoadAsync));
            builder.AddContent(34, "Erneut versuchen");
            builder.CloseElement();
            builder.CloseElement();
        }

        // Shared values are loaded but the draft state refuses atomic saves, so the user is told
        // that saving is unavailable for this session.
        if (_draftState.HasSharedValues && !_draftState.CanSave)
        {
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "role", "status");
            builder.AddContent(37, "Atomisches Speichern ist für diese Sitzung nicht verfügbar.");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Renders the available and selected list boxes as a connected pair with the literal-separator
    /// input. Transfers, drops and reorders go to OnTransfer, OnDrop and OnReorder, which rewrite
    /// UsedItems and recapture the draft.
    /// </summary>
    private void RenderDesktopMask(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "view-dialog-tree-listboxes");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "view-dialog-tree-listbox");
        builder.AddAttribute(4, "tabindex", "-1");
        // The focus target for desktop validation failures is captured on this wrapper, which has
        // tabindex -1 so it can take focus.
        builder.AddElementReferenceCapture(5, value => _desktopSelectedMaskRegion = value);
        builder.OpenComponent<TelerikListBox<GridColumnModel>>(6);
        builder.AddComponentParameter(7, "Id", AvailableListBoxId);
        builder.AddComponentParameter(8, "ConnectedListBoxId", SelectedListBoxId);
        builder.AddComponentParameter(9, "Data", UnUsedItems);
        builder.AddComponentParameter(10, "SelectionMode", ListBoxSelectionMode.Multiple);
        builder.AddComponentParameter(11, "TextField", nameof(GridColumnModel.SettingsDisplayValue));
        builder.AddComponentParameter(12, "Draggable", true);
        builder.AddComponentParameter(13, "Enabled", CanEditActiveClass);
        // The available list accepts drops only from the selected list, which is how rows are
        // dragged back out of the mask.
        builder.AddComponentParameter(14, "DropSources", ListBoxDropSources);
        // Only the available list handles OnTransfer, so the toolbar's transfer tools in both
        // directions arrive here with the destination list id.
        builder.AddComponentParameter(15, "OnTransfer",
            EventCallback.Factory.Create<ListBoxTransferEventArgs<GridColumnModel>>(this, OnTransfer));
        // Each list's drop handler passes its own id as the source, so OnDrop can reject a drop
        // from the available list back onto itself.
        builder.AddComponentParameter(16, "OnDrop",
            EventCallback.Factory.Create<ListBoxDropEventArgs<GridColumnModel>>(this,
                args => OnDrop(args, AvailableListBoxId)));
        builder.AddComponentParameter(17, "SelectedItems", SelectedUnUsedItems);
        builder.AddComponentParameter(18, "SelectedItemsChanged",
            EventCallback.Factory.Create<IEnumerable<GridColumnModel>>(this, items => SelectedUnUsedItems = items));
        builder.AddComponentParameter(19, "ListBoxToolBarSettings", (RenderFragment)RenderAvailableToolBar);
        builder.AddComponentParameter(20, "ItemTemplate", (RenderFragment<GridColumnModel>)RenderListBoxItem);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "view-dialog-tree-listbox");
        builder.OpenComponent<TelerikListBox<GridColumnModel>>(23);
        builder.AddComponentParameter(24, "Id", SelectedListBoxId);
        builder.AddComponentParameter(25, "Data", UsedItems);
        builder.AddComponentParameter(26, "SelectionMode", ListBoxSelectionMode.Multiple);
        builder.AddComponentParameter(27, "TextField", nameof(GridColumnModel.SettingsDisplayValue));
        builder.AddComponentParameter(28, "Draggable", true);
        builder.AddComponentParameter(29, "Enabled", CanEditActiveClass);
        builder.AddComponentParameter(30, "DropSources", ConnectedListBoxDropSources);
        builder.AddComponentParameter(31, "ToolBarPosition", ListBoxToolBarPosition.Left);
        builder.AddComponentParameter(32, "OnDrop",
            EventCallback.Factory.Create<ListBoxDropEventArgs<GridColumnModel>>(this,
                args => OnDrop(args, SelectedListBoxId)));
        // Move-up and move-down from the selected list's toolbar arrive here and reorder
        // UsedItems.
        builder.AddComponentParameter(33, "OnReorder",
            EventCallback.Factory.Create<ListBoxReorderEventArgs<GridColumnModel>>(this, OnReorder));
        builder.AddComponentParameter(34, "SelectedItemsChanged",
            EventCallback.Factory.Create<IEnumerable<GridColumnModel>>(this, SelectedItemsChangedEvent));
        builder.AddComponentParameter(35, "ListBoxToolBarSettings", (RenderFragment)RenderSelectedToolBar);
        builder.AddComponentParameter(36, "ItemTemplate", (RenderFragment<GridColumnModel>)RenderListBoxItem);
        builder.AddComponentReferenceCapture(37, value => RightListBox = (TelerikListBox<GridColumnModel>)value);
        builder.CloseComponent();

        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "view-dialog-tree-literal-actions");
        builder.OpenElement(40, "label");
        builder.AddAttribute(41, "for", _componentId + "-desktop-literal");
        builder.AddContent(42, "Trenner");
        builder.CloseElement();
        builder.OpenComponent<TelerikTextBox>(43);
        builder.AddComponentParameter(44, "Id", _componentId + "-desktop-literal");
        builder.AddComponentParameter(45, "Enabled", CanEditActiveClass);
        builder.AddComponentParameter(46, "Value", _literalDraft);
        builder.AddComponentParameter(47, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => _literalDraft = value));
        // The ValueExpression lets the Telerik text box identify the bound field. The draft text
        // is shared with the portrait literal box.
        builder.AddComponentParameter(48, "ValueExpression", (Expression<Func<string>>)(() => _literalDraft));
        builder.CloseComponent();
        builder.OpenComponent<CoButton>(49);
        builder.AddComponentParameter(50, "Caption", "Trenner hinzufügen");
        builder.AddComponentParameter(51, "ImageFile", "navigate_plus.ico");
        builder.AddComponentParameter(52, "Width", 200);
        builder.AddComponentParameter(53, "Height", 44);
        builder.AddComponentParameter(54, "Enabled", CanEditActiveClass);
        builder.AddComponentParameter(55, "ButtonIconPosition", ProfileCard.Settings.IconPosition.Left);
        builder.AddComponentParameter(56, "ButtonTextPosition", ProfileCard.Settings.TextPosition.Center);
        builder.AddComponentParameter(57, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddClickHandler));
        builder.CloseComponent();
        builder.CloseElement();

        if (!string.IsNullOrEmpty(_literalError))
        {
            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "role", "alert");
            builder.AddContent(60, _literalError);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The available list's toolbar carries all four transfer tools. Removing a row from the mask
    /// uses the transfer-from tools here, because the selected list's toolbar has only move tools.
    /// </summary>
    private static void RenderAvailableToolBar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ListBoxToolBar>(0);
        builder.AddComponentParameter(1, "Visible", true);
        builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(tools =>
        {
            tools.OpenComponent<ListBoxToolBarTransferAllFromTool>(0);
            tools.CloseComponent();
            tools.OpenComponent<ListBoxToolBarTransferAllToTool>(1);
            tools.CloseComponent();
            tools.OpenComponent<ListBoxToolBarTransferFromTool>(2);
            tools.CloseComponent();
            tools.OpenComponent<ListBoxToolBarTransferToTool>(3);
            tools.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Only move-up and move-down are offered on the mask list.
    /// </summary>
    private static void RenderSelectedToolBar(RenderTreeBuilder builder)
    {
        builder.OpenComponent<ListBoxToolBar>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(tools =>
        {
            tools.OpenComponent<ListBoxToolBarMoveUpTool>(0);
            tools.CloseComponent();
            tools.OpenComponent<ListBoxToolBarMoveDownTool>(1);
            tools.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Rows with an image get a 16x16 icon marked decorative through an empty alt and aria-hidden,
    /// so only the display text is announced.
    /// </summary>
    private static RenderFragment RenderListBoxItem(GridColumnModel item) => builder =>
    {
        if (!string.IsNullOrEmpty(item.Image))
        {
            builder.OpenElement(0, "img");
            builder.AddAttribute(1, "width", "16");
            builder.AddAttribute(2, "height", "16");
            builder.AddAttribute(3, "src", item.Image);
            builder.AddAttribute(4, "alt");
            builder.AddAttribute(5, "aria-hidden", "true");
            builder.CloseElement();
        }

        builder.AddContent(6, item.SettingsDisplayValue);
    };

    /// <summary>
    /// PersistTabContent keeps inactive tabs rendered, so captured element references stay valid
    /// for focus moves. SetKey on CompactLayout makes Blazor build a new tab strip when the layout
    /// flips instead of reusing one built for the other tab set.
    /// </summary>
    private void RenderTabStrip(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<TelerikTabStrip>(0);
        builder.AddComponentParameter(1, "Class", "sm-accent-tabs");
        builder.AddComponentParameter(2, "PersistTabContent", true);
        builder.AddComponentParameter(3, "ActiveTabId", ActiveTabId);
        builder.AddComponentParameter(4, "ActiveTabIdChanged",
            EventCallback.Factory.Create<string>(this, value => ActiveTabId = value));
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)RenderTabs);
        builder.SetKey(CompactLayout);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Tab ids and their order here must match RenderedTabIds. Compact uses shorter titles.
    /// </summary>
    private void RenderTabs(RenderTreeBuilder builder)
    {
        if (CompactLayout)
        {
            builder.OpenComponent<TabStripTab>(0);
            builder.AddComponentParameter(1, "Id", "fields");
            builder.AddComponentParameter(2, "Title", "Felder");
            builder.AddComponentParameter(3, "ChildContent", (RenderFragment)RenderPortraitFields);
            builder.CloseComponent();
        }

        builder.OpenComponent<TabStripTab>(4);
        builder.AddComponentParameter(5, "Id", "properties");
        builder.AddComponentParameter(6, "Title", CompactLayout ? "Eigenschaften" : "Spalteneigenschaften");
        builder.AddComponentParameter(7, "ChildContent", (RenderFragment)RenderPropertiesEditor);
        builder.CloseComponent();

        builder.OpenComponent<TabStripTab>(8);
        builder.AddComponentParameter(9, "Id", "view");
        builder.AddComponentParameter(10, "Title", CompactLayout ? "Ansicht" : "Vieweigenschaften");
        builder.AddComponentParameter(11, "ChildContent", (RenderFragment)RenderViewOptionsEditor);
        builder.CloseComponent();
    }

    /// <summary>
    /// In compact layout the fields tab shows either the picker or the mask list, never both. The
    /// picker returns early, and its Commit and Cancel callbacks close it again.
    /// </summary>
    private void RenderPortraitFields(RenderTreeBuilder builder)
    {
        if (_portraitPickerVisible)
        {
            builder.OpenComponent<TreeViewSettingsPortraitPicker>(0);
            builder.AddComponentParameter(1, "ComponentId", _componentId);
            builder.AddComponentParameter(2, "AvailableFields", PortraitDraft.AvailableFields);
            builder.AddComponentParameter(3, "PendingFieldIds", PortraitDraft.PendingFieldIds);
            builder.AddComponentParameter(4, "FocusRequestVersion", _portraitPickerFocusRequestVersion);
            builder.AddComponentParameter(5, "TogglePending",
                EventCallback.Factory.Create<string>(this, TogglePortraitPendingAsync));
            builder.AddComponentParameter(6, "Commit", EventCallback.Factory.Create(this, CommitPortraitPendingAsync));
            builder.AddComponentParameter(7, "Cancel", EventCallback.Factory.Create(this, CancelPortraitPendingAsync));
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(8, "section");
        // Reuses the desktop selected list's id, so the mask region has the same id in both
        // layouts.
        builder.AddAttribute(9, "id", SelectedListBoxId);
        builder.AddAttribute(10, "class", "view-dialog-tree-portrait-fields");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "view-dialog-tree-portrait-actions");
        builder.OpenComponent<TelerikButton>(13);
        builder.AddComponentParameter(14, "Id", _componentId + "-open-field-picker");
        builder.AddComponentParameter(15, "Enabled", CanEditActiveClass);
        builder.AddComponentParameter(16, "ThemeColor", "primary");
        builder.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPortraitPickerAsync));
        builder.AddComponentParameter(18, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Felder hinzufügen")));
        builder.AddComponentReferenceCapture(19, value => _portraitOpenPickerButton = (TelerikButton)value);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(20, "div");
        builder.AddAttribute(21, "class", "view-dialog-tree-literal-actions");
        builder.OpenElement(22, "label");
        builder.AddAttribute(23, "for", _componentId + "-portrait-literal");
        builder.AddContent(24, "Trenner");
        builder.CloseElement();
        builder.OpenComponent<TelerikTextBox>(25);
        builder.AddComponentParameter(26, "Id", _componentId + "-portrait-literal");
        builder.AddComponentParameter(27, "Enabled", CanEditActiveClass);
        builder.AddComponentParameter(28, "Value", _literalDraft);
        builder.AddComponentParameter(29, "ValueChanged",
            EventCallback.Factory.Create<string>(this, value => _literalDraft = value));
        builder.AddComponentParameter(30, "ValueExpression", (Expression<Func<string>>)(() => _literalDraft));
        builder.CloseComponent();
        builder.OpenComponent<TelerikButton>(31);
        builder.AddComponentParameter(32, "Id", _componentId + "-add-literal");
        builder.AddComponentParameter(33, "Enabled", CanEditActiveClass);
        builder.AddComponentParameter(34, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddPortraitLiteralAsync));
        builder.AddComponentParameter(35, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Trenner hinzufügen")));
        builder.CloseComponent();
        builder.CloseElement();

        if (!string.IsNullOrEmpty(_literalError))
        {
            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "role", "alert");
            builder.AddContent(38, _literalError);
            builder.CloseElement();
        }

        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "role", "list");
        // canMoveUp and canMoveDown follow from the row's position. With three rows, the first can
        // only move down, the last only up, and the middle row both ways.
        IReadOnlyList<GridColumnModel> rows = PortraitDraft.SelectedRows;
        for (int index = 0; index < rows.Count; index++)
        {
            GridColumnModel row = rows[index];
            bool canMoveUp = index > 0;
            bool canMoveDown = index < rows.Count - 1;

            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "id", GetPortraitItemId("row", row.ColumnId));
            builder.AddAttribute(43, "class", "view-dialog-tree-portrait-field-row");
            builder.AddAttribute(44, "role", "listitem");
            // Keying by row id keeps each row's DOM and captured button tied to its row when the
            // list is reordered.
            builder.SetKey(row.ColumnId);
            builder.OpenElement(45, "span");
            builder.AddAttribute(46, "class", "view-dialog-tree-portrait-field-label");
            builder.AddContent(47, GetMaskRowLabel(row));
            builder.CloseElement();

            builder.OpenElement(48, "div");
            builder.AddAttribute(49, "class", "view-dialog-tree-portrait-field-actions");

            builder.OpenComponent<TelerikButton>(50);
            builder.AddComponentParameter(51, "Id", GetPortraitItemId("properties", row.ColumnId));
            // Literal rows have no column properties, so their Properties button stays disabled.
            builder.AddComponentParameter(52, "Enabled", CanEditActiveClass && IsFieldRow(row.ColumnId));
            builder.AddComponentParameter(53, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectPortraitRowAsync(row)));
            builder.AddComponentParameter(54, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Eigenschaften")));
            builder.CloseComponent();

            builder.OpenComponent<TelerikButton>(55);
            builder.AddComponentParameter(56, "Id", GetPortraitItemId("up", row.ColumnId));
            builder.AddComponentParameter(57, "Enabled", CanEditActiveClass && canMoveUp);
            builder.AddComponentParameter(58, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MovePortraitRowAsync(row.ColumnId, -1)));
            builder.AddComponentParameter(59, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Nach oben")));
            builder.CloseComponent();

            builder.OpenComponent<TelerikButton>(60);
            builder.AddComponentParameter(61, "Id", GetPortraitItemId("down", row.ColumnId));
            builder.AddComponentParameter(62, "Enabled", CanEditActiveClass && canMoveDown);
            builder.AddComponentParameter(63, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => MovePortraitRowAsync(row.ColumnId, 1)));
            builder.AddComponentParameter(64, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Nach unten")));
            builder.CloseComponent();

            builder.OpenComponent<TelerikButton>(65);
            builder.AddComponentParameter(66, "Id", GetPortraitItemId("remove", row.ColumnId));
            builder.AddComponentParameter(67, "Enabled", CanEditActiveClass);
            builder.AddComponentParameter(68, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => RemovePortraitRowAsync(row.ColumnId)));
            builder.AddComponentParameter(69, "ChildContent", (RenderFragment)(content => content.AddContent(0, "Entfernen")));
            // The Remove button doubles as the row's focus target after adding, moving or
            // confirming rows.
            builder.AddComponentReferenceCapture(70, value => _portraitRowFocusButtons[row.ColumnId] = (TelerikButton)value);
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Disabling the fieldset disables every editor in the form while the active class cannot be
    /// edited. The empty FormButtons fragment hides the form's default buttons, because saving
    /// belongs to the surrounding dialog.
    /// </summary>
    private void RenderPropertiesEditor(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "tabindex", "-1");
        builder.AddElementReferenceCapture(2, value => _propertiesEditor = value);
        builder.OpenElement(3, "fieldset");
        builder.AddAttribute(4, "disabled", !CanEditActiveClass);
        builder.OpenComponent<TelerikForm>(5);
        builder.AddComponentParameter(6, "Model", ColumnProperty);
        builder.AddComponentParameter(7, "Orientation", CompactLayout ? FormOrientation.Vertical : FormOrientation.Horizontal);
        builder.AddComponentParameter(8, "FormItems", (RenderFragment)(items =>
        {
            items.OpenComponent<FormItem>(0);
            items.AddComponentParameter(1, "Field", "ColumnName");
            items.CloseComponent();
            items.OpenComponent<FormItem>(2);
            items.AddComponentParameter(3, "Field", "DisplayName");
            items.CloseComponent();
        }));
        builder.AddComponentParameter(9, "FormButtons", (RenderFragment)(_ => { }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Disabled through CanEditSharedValues rather than CanEditActiveClass, so view options stay
    /// editable while a class is loading.
    /// </summary>
    private void RenderViewOptionsEditor(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "tabindex", "-1");
        builder.AddElementReferenceCapture(2, value => _viewOptionsEditor = value);
        builder.AddMarkupContent(3, "<div><strong>Für die gesamte Ansicht</strong></div>");
        builder.OpenElement(4, "fieldset");
        builder.AddAttribute(5, "disabled", !CanEditSharedValues);
        builder.OpenComponent<TelerikForm>(6);
        builder.AddComponentParameter(7, "Model", ViewProperty);
        builder.AddComponentParameter(8, "Orientation", CompactLayout ? FormOrientation.Vertical : FormOrientation.Horizontal);
        builder.AddComponentParameter(9, "FormItems", (RenderFragment)RenderViewFormItems);
        builder.AddComponentParameter(10, "FormButtons", (RenderFragment)(_ => { }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The two expand levels use custom templates to limit them to whole numbers from 0 to 10. The
    /// other shared flags use the form's default editor for their property type.
    /// </summary>
    private void RenderViewFormItems(RenderTreeBuilder builder)
    {
        builder.OpenComponent<FormItem>(0);
        builder.AddComponentParameter(1, "Field", "ExpandLevel");
        builder.AddComponentParameter(2, "Template", (RenderFragment)(template =>
        {
            template.AddMarkupContent(0, "<label class=\"k-label k-form-label\">Aufgeklappte Ebenen Hauptansicht</label>");
            template.OpenElement(1, "div");
            template.AddAttribute(2, "class", "k-form-field-wrap");
            template.OpenComponent<TelerikNumericTextBox<int>>(3);
            template.AddComponentParameter(4, "Min", 0);
            template.AddComponentParameter(5, "Max", 10);
            template.AddComponentParameter(6, "Decimals", 0);
            template.AddComponentParameter(7, "Value", ViewProperty.ExpandLevel);
            template.AddComponentParameter(8, "ValueChanged",
                EventCallback.Factory.Create<int>(this, value => ViewProperty.ExpandLevel = value));
            template.AddComponentParameter(9, "ValueExpression", (Expression<Func<int>>)(() => ViewProperty.ExpandLevel));
            template.CloseComponent();
            template.CloseElement();
        }));
        builder.CloseComponent();

        builder.OpenComponent<FormItem>(3);
        builder.AddComponentParameter(4, "Field", "ExpandLevelLinkList");
        builder.AddComponentParameter(5, "Template", (RenderFragment)(template =>
        {
            template.AddMarkupContent(0, "<label class=\"k-label k-form-label\">Aufgeklappte Ebenen Linkliste</label>");
            template.OpenElement(1, "div");
            template.AddAttribute(2, "class", "k-form-field-wrap");
            template.OpenComponent<TelerikNumericTextBox<int>>(3);
            template.AddComponentParameter(4, "Min", 0);
            template.AddComponentParameter(5, "Max", 10);
            template.AddComponentParameter(6, "Decimals", 0);
            template.AddComponentParameter(7, "Value", ViewProperty.ExpandLevelLinkList);
            template.AddComponentParameter(8, "ValueChanged",
                EventCallback.Factory.Create<int>(this, value => ViewProperty.ExpandLevelLinkList = value));
            template.AddComponentParameter(9, "ValueExpression",
                (Expression<Func<int>>)(() => ViewProperty.ExpandLevelLinkList));
            template.CloseComponent();
            template.CloseElement();
        }));
        builder.CloseComponent();

        // Every generated item reuses sequence 6 and 7, which is acceptable because the loop emits
        // sibling components of one type whose count does not vary between renders.
        foreach (string field in SharedFlagFields)
        {
            builder.OpenComponent<FormItem>(6);
            builder.AddComponentParameter(7, "Field", field);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// When the layout flips, pending focus requests refer to elements of the previous layout, and
    /// the captured row buttons belong to a tab strip that is being rebuilt, so all of them are
    /// dropped.
    /// </summary>
    protected override void OnParametersSet()
    {
        if (_lastCompactLayout is { } lastCompactLayout && lastCompactLayout != CompactLayout)
        {
            _portraitFocusRowId = null;
            _focusPortraitPickerOpener = false;
            _focusPropertiesEditor = false;
            _focusDesktopSelectedMaskRegion = false;
            _focusViewOptionsEditor = false;
            _portraitRowFocusButtons.Clear();
        }

        _lastCompactLayout = CompactLayout;
    }

    /// <summary>
    /// The first render triggers InitializeDraftAsync and waits for the whole initial load before
    /// handling focus. After that, at most one requested focus move runs per render, in the order
    /// view editor, desktop mask, compact picker opener, properties editor, compact row. Save
    /// availability is then re-evaluated on every render.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // This owner begins every dialog authority load once its modal child subtree exists. The
        // first class load may return authoritative shared values, so do not preempt it with a view load.
        if (firstRender && !_classLoadInitialized)
        {
            _classLoadInitialized = true;
            // Objects without a positive class id are skipped. A null SelectedObjects yields an
            // empty list, which leads to a view-only load.
            _openingSelectedClassIds = SelectedObjects?.Select(item => item.GetClassId()).Where(classId => classId > 0)
                .ToArray() ?? [];
            await InitializeDraftAsync();
        }

        if (_disposed)
        {
            return;
        }

        // The view-editor request is honoured in both layouts, but only once the view tab is the
        // logical tab.
        if (_focusViewOptionsEditor && _logicalTab == TreeViewSettingsLogicalTab.View)
        {
            _focusViewOptionsEditor = false;
            await _viewOptionsEditor.FocusAsync();
        }
        else if (!CompactLayout && _focusDesktopSelectedMaskRegion)
        {
            _focusDesktopSelectedMaskRegion = false;
            await _desktopSelectedMaskRegion.FocusAsync();
        }
        else if (CompactLayout && _logicalTab == TreeViewSettingsLogicalTab.Fields && !_portraitPickerVisible &&
                 _focusPortraitPickerOpener && _portraitOpenPickerButton is not null)
        {
            _focusPortraitPickerOpener = false;
            await _portraitOpenPickerButton.FocusAsync();
        }
        else if (_logicalTab == TreeViewSettingsLogicalTab.Properties && _focusPropertiesEditor)
        {
            _focusPropertiesEditor = false;
            await _propertiesEditor.FocusAsync();
        }
        else if (CompactLayout && _logicalTab == TreeViewSettingsLogicalTab.Fields && !_portraitPickerVisible &&
                 _portraitFocusRowId is not null)
        {
            // The request is consumed before lookup. If the row's button was not captured, for
            // example after its row vanished, focus falls back to the picker opener.
            string rowId = _portraitFocusRowId;
            _portraitFocusRowId = null;
            if (_portraitRowFocusButtons.TryGetValue(rowId, out TelerikButton focusButton))
            {
                await focusButton.FocusAsync();
            }
            else if (_portraitOpenPickerButton is not null)
            {
                await _portraitOpenPickerButton.FocusAsync();
            }
        }
        else if (!CompactLayout)
        {
            _portraitFocusRowId = null;
            _focusPortraitPickerOpener = false;
            _focusPropertiesEditor = false;
        }
        // Runs after focus so that a load finishing in this render is reported at once.
        await NotifySaveAvailabilityAsync();
        await base.OnAfterRenderAsync(firstRender);
    }

    /// <summary>
    /// Moves the user to the source of a failed save check: the view tab for view failures,
    /// otherwise the failing class, row and the tab that can fix it. It throws on a null failure
    /// and does nothing after disposal or during a dispatch.
    /// </summary>
    internal async Task FocusValidationFailureAsync(TreeViewDialogSaveValidationFailure failure)
    {
        ArgumentNullException.ThrowIfNull(failure);
        if (_disposed || IsDispatching)
        {
            return;
        }

        // Save validation is the one non-owner path that must close compact generation before it moves focus.
        _portraitPickerVisible = false;

        // View failures need no class or row, so the other steps are skipped.
        if (failure.Target == TreeViewDialogSaveValidationTarget.View)
        {
            _logicalTab = TreeViewSettingsLogicalTab.View;
            _focusViewOptionsEditor = true;
            await InvokeAsync(StateHasChanged);
            return;
        }

        // Switches to the failing class only if its draft is already loaded. Otherwise the current
        // class stays active and the row lookup below may find nothing.
        if (failure.ClassId is { } classId && _draftState.TryActivateLoadedClass(classId))
        {
            BindActiveClassDraft();
        }

        // The row is looked up in the active mask by ordinal id. An absent id, or a failure
        // without a row, leaves row null.
        GridColumnModel row = failure.RowId is null
            ? null
            : UsedItems.FirstOrDefault(item => string.Equals(item.ColumnId, failure.RowId, StringComparison.Ordinal));
        // Selecting the row also fills the properties form when it is a field row, before the
        // Properties tab takes focus.
        BindSelectedItems(row is null ? [] : [row]);

        // A field failure with a located row goes to the Properties tab in both layouts. Anything
        // else goes to the mask: in compact the row's button, or the picker opener when no row was
        // found; on desktop the mask region.
        if (CompactLayout)
        {
            if (failure.Target == TreeViewDialogSaveValidationTarget.Field && row is not null)
            {
                _logicalTab = TreeViewSettingsLogicalTab.Properties;
                _focusPropertiesEditor = true;
            }
            else
            {
                _logicalTab = TreeViewSettingsLogicalTab.Fields;
                _portraitFocusRowId = row?.ColumnId;
                _focusPortraitPickerOpener = row is null;
            }
        }
        else if (failure.Target == TreeViewDialogSaveValidationTarget.Field && row is not null)
        {
            _logicalTab = TreeViewSettingsLogicalTab.Properties;
            _focusPropertiesEditor = true;
        }
        else
        {
            _logicalTab = TreeViewSettingsLogicalTab.Fields;
            _focusDesktopSelectedMaskRegion = true;
        }

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Reports only transitions of CanSave. The first call reports the initial value because the
    /// last reported value starts as null.
    /// </summary>
    private async Task NotifySaveAvailabilityAsync()
    {
        // Never report before either GET has bound authoritative data or while its modal child owns input.
        bool canSave = CanSave;
        // Checking after computing CanSave means a disposed component reports nothing, and an
        // unchanged value is not sent again.
        if (_disposed || _lastReportedSaveAvailability == canSave)
        {
            return;
        }

        _lastReportedSaveAvailability = canSave;
        await SaveAvailabilityChanged.InvokeAsync(canSave);
    }

    /// <summary>
    /// Loads all classes, builds the eligible picker list and starts the first authoritative load.
    /// Without a class manager the list stays empty and the load runs without a class.
    /// </summary>
    private async Task InitializeDraftAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Classes are loaded before eligibility is checked, because both CollectPickerClassIds and
        // IsLocallyEligible read from the class manager.
        ClassManager classManager = StateProvider.GetClassManager();
        if (classManager is not null)
        {
            await classManager.LoadAllClassesAsync();
            if (_disposed)
            {
                return;
            }
            // Candidates must be reachable from the type-1 super classes and carry the tree-config
            // write right.
            HashSet<int> pickerClassIds = CollectPickerClassIds(classManager);
            // Duplicate ids keep their first occurrence. Display names are sorted in the current
            // culture with the id breaking ties, so classes with equal names still have a stable
            // order.
            _eligibleClasses.AddRange(classManager.AllClasses
                .Where(candidate => pickerClassIds.Contains(candidate.Id))
                .Where(IsLocallyEligible)
                .GroupBy(candidate => candidate.Id)
                .Select(group => group.First())
                .OrderBy(candidate => candidate.DisplayName, StringComparer.CurrentCulture)
                .ThenBy(candidate => candidate.Id));
        }
        // FirstOrDefault on the int list yields 0 when no opening id is eligible, and the check
        // below turns that into null. Example: opening ids [7, 3] with only class 3 eligible
        // select 3; with neither eligible, 0 becomes null and only the view is loaded.
        int? firstClassId = _openingSelectedClassIds.FirstOrDefault(classId =>
            _eligibleClasses.Any(candidate => candidate.Id == classId));
        if (firstClassId is <= 0)
        {
            firstClassId = null;
        }

        await LoadAuthoritativeAsync(firstClassId);
    }

    /// <summary>
    /// Walks the class hierarchy depth-first from every super class whose Type is 1, following
    /// HierarchyChildClassIds. The visited set stops repeated and cyclic paths, ids at or below
    /// zero are skipped together with their children, and child ids the class manager cannot
    /// resolve are ignored.
    /// </summary>
    private static HashSet<int> CollectPickerClassIds(ClassManager classManager)
    {
        HashSet<int> classIds = [];
        Stack<Class> pending = new(classManager.GetSuperClasses().Where(candidate => candidate.Type == 1));
        while (pending.TryPop(out Class current))
        {
            // Add returns false for an id already visited, so each class is expanded once even
            // when it is reachable through several parents.
            if (current.Id <= 0 || !classIds.Add(current.Id))
            {
                continue;
            }

            foreach (int childId in current.HierarchyChildClassIds)
            {
                Class child = classManager.GetClass(childId);
                if (child is not null)
                {
                    pending.Push(child);
                }
            }
        }

        return classIds;
    }

    /// <summary>
    /// Requires a positive id, an available class manager and the tree-config write right on that
    /// class.
    /// </summary>
    private bool IsLocallyEligible(Class candidate)
    {
        ClassManager classManager = StateProvider.GetClassManager();
        return candidate.Id > 0 && classManager is not null &&
               classManager.HasRight(candidate.Id, Common.Enum.RightType.ClassWriteTreeConfigInstance);
    }

    /// <summary>
    /// Ignores unknown classes and calls during a dispatch. It closes the picker and captures the
    /// current mask and shared values before switching, so edits to the outgoing class survive.
    /// Then it either stays on the same class, reactivates an already loaded class without a
    /// request, or loads the class from the server.
    /// </summary>
    private async Task LoadClassAsync(int classId)
    {
        // With no eligible classes, All returns true, so every request returns here.
        if (_disposed || IsDispatching || _eligibleClasses.All(candidate => candidate.Id != classId))
        {
            return;
        }

        // Always leave Portrait generation before the active mask is captured or replaced. A picker
        // confirmation is not recorded as a selection until its explicit Confirm action succeeds.
        _portraitPendingFieldIds = [];
        // Pending picker choices are discarded, not committed, when the class changes.
        _portraitPickerVisible = false;
        _literalError = null;
        CaptureActiveDraft();
        CaptureSharedDraft();

        // Re-picking the active class cancels an in-flight load for another class, so its response
        // cannot replace the class the user chose to stay on.
        if (_draftState.ActiveClassId == classId)
        {
            _loadCancellation?.Cancel();
            _draftState.TryActivateLoadedClass(classId);
            _isClassLoading = false;
            _retryClassId = null;
            _classLoadError = null;
            await InvokeAsync(StateHasChanged);
            return;
        }

        // Preserve the edits of already-loaded classes. A stale in-flight class GET must not later replace them.
        if (_draftState.TryActivateLoadedClass(classId))
        {
            // Cancelling here makes a pending load for a different class discard its response, so
            // it cannot overwrite the draft being reactivated.
            _loadCancellation?.Cancel();
            _isClassLoading = false;
            _retryClassId = null;
            _classLoadError = null;
            BindActiveClassDraft();
            await InvokeAsync(StateHasChanged);
            return;
        }

        await LoadAuthoritativeAsync(classId);
    }

    /// <summary>
    /// Changes link membership only for the active class and only while it is editable. Otherwise
    /// the checkbox change is dropped.
    /// </summary>
    private Task SetActiveClassLinkAsync(bool isLinked)
    {
        if (_draftState.ActiveClassId is { } activeClassId && CanEditActiveClass)
        {
            _draftState.SetClassLinkMembership(activeClassId, isLinked);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Retries the class that failed, or reloads the view when the failure had no class.
    /// </summary>
    private Task RetryClassLoadAsync()
    {
        if (IsDispatching)
        {
            return Task.CompletedTask;
        }

        // A class retry goes through LoadClassAsync, so it is still subject to the eligibility and
        // dispatch checks there.
        return _retryClassId is { } classId ? LoadClassAsync(classId) : LoadAuthoritativeAsync(null);
    }

    /// <summary>
    /// Requests the view and, when a class id is given, that class's draft. It discards the
    /// response if the component was disposed or a newer load started meanwhile. The draft state
    /// decides by generation whether the response applies; on success the shared values and the
    /// active class are bound, and on a failed generation the retry target and an error message are
    /// set.
    /// </summary>
    private async Task LoadAuthoritativeAsync(int? classId)
    {
        ViewDialogViewIdentity identity = CreateViewIdentity();
        // Without a view name there is nothing to request. The error and retry target are set
        // without starting a request or marking a load as running.
        if (identity is null)
        {
            _classLoadError = "Ansichtseinstellungen konnten nicht geladen werden.";
            _retryClassId = classId;
            await InvokeAsync(StateHasChanged);
            return;
        }

        // The previous source is cancelled and disposed before the new one is stored. The earlier
        // call still holds its local reference, and its IsCancellationRequested check then makes
        // it return early.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        CancellationTokenSource cancellation = new();
        _loadCancellation = cancellation;
        // The generation ties this response to this request, so the draft state can reject a
        // response that arrives after a newer BeginLoad.
        long generation = _draftState.BeginLoad(classId);
        _isClassLoading = true;
        _classLoadError = null;
        await InvokeAsync(StateHasChanged);

        PostData<LoadViewDialogResponse> postData = new(StateProvider);
        // VisitedClassIds is empty for a view-only load and holds the one class otherwise. The
        // request carries the cancellation token of this load.
        LoadViewDialogResponse response = await postData.PostDataObject("ViewSettings/LoadViewDialog",
            StateProvider.GetHttpClient(),
            new LoadViewDialogRequest
            {
                Token = StateProvider.GetTokenId(),
                Kind = ViewDialogKind.TreeView,
                View = identity,
                RuntimeGridViewKey = RuntimeGridViewKey,
                VisitedClassIds = classId.HasValue ? [classId.Value] : []
            },
            typeof(LoadViewDialogRequest),
            StandardSerializerOptions.GetOptions(),
            cancellation.Token);

        // Comparing with _loadCancellation detects a newer load even when this source was never
        // cancelled.
        if (_disposed || cancellation.IsCancellationRequested || _loadCancellation != cancellation)
        {
            return;
        }

        // Edits made while the request was in flight are captured first, so applying the response
        // does not discard them.
        CaptureActiveDraft();
        CaptureSharedDraft();
        // Only a successful apply binds values. When neither TryApplyLoad nor FailLoad accepts the
        // generation, no message is set and only the loading flag is cleared.
        if (_draftState.TryApplyLoad(generation, response))
        {
            _retryClassId = null;
            _classLoadError = null;
            BindSharedValuesOnce();
            BindActiveClassDraft();
        }
        else if (_draftState.FailLoad(generation))
        {
            // The retry target and message depend on whether a class was requested.
            _retryClassId = classId;
            _classLoadError = classId.HasValue
                ? "Klasseneinstellungen konnten nicht geladen werden."
                : "Ansichtseinstellungen konnten nicht geladen werden.";
        }

        // Cleared on every path past the early return, including a stale generation, so the
        // loading status disappears.
        _isClassLoading = false;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Prefers the name in ViewIdentity and falls back to the ViewName parameter. Returns null when
    /// both are blank. Example: ViewIdentity null and ViewName set gives that name with IsMobile
    /// false, null link ids and LinkDirection.All.
    /// </summary>
    private ViewDialogViewIdentity CreateViewIdentity()
    {
        string viewName = string.IsNullOrWhiteSpace(ViewIdentity?.ViewName) ? ViewName : ViewIdentity.ViewName;
        if (string.IsNullOrWhiteSpace(viewName))
        {
            return null;
        }

        return new ViewDialogViewIdentity
        {
            ViewName = viewName,
            IsMobile = ViewIdentity?.IsMobile ?? false,
            LinkParentClassId = ViewIdentity?.LinkParentClassId,
            LinkChildClassId = ViewIdentity?.LinkChildClassId,
            LinkObjectId = ViewIdentity?.LinkObjectId,
            LinkDirection = ViewIdentity?.LinkDirection ?? LinkViewDirection.All
        };
    }

    // Loaded values become the form's defaults exactly once. Stale, canceled,
    // unchanged, or already-applied authoritative responses cannot replace user edits here.
    private void BindSharedValuesOnce()
    {
        // Once bound, later loads do not overwrite the form, so edits to shared values persist
        // across class switches.
        if (_sharedValuesBound)
        {
            return;
        }

        // Both parts are required. A load without them leaves the flag unset, so the next
        // successful load binds instead.
        ViewDialogViewOptions options = _draftState.ViewOptions;
        ViewDialogShowDisplayName displayName = _draftState.ShowDisplayName;
        if (options is null || displayName is null)
        {
            return;
        }

        // A null server value keeps the model's current default instead of clearing it.
        ViewProperty.ExpandLevel = options.ExpandLevel ?? ViewProperty.ExpandLevel;
        ViewProperty.ExpandLevelLinkList = options.ExpandLevelLinkList ?? ViewProperty.ExpandLevelLinkList;
        ViewProperty.ShowClassIcons = options.ShowClassIcons ?? ViewProperty.ShowClassIcons;
        ViewProperty.ShowOnlyValid = options.ShowOnlyValid ?? ViewProperty.ShowOnlyValid;
        ViewProperty.ShowOnlyNewestVersion = options.ShowOnlyNewestVersion ?? ViewProperty.ShowOnlyNewestVersion;
        ViewProperty.SaveLastSelection = options.SaveLastSelection ?? ViewProperty.SaveLastSelection;
        ViewProperty.AblageReihenfolge = options.AblageReihenfolge ?? ViewProperty.AblageReihenfolge;
        ViewProperty.ShowDisplayFields = displayName.Value;
        // Records the effective options as they stand after binding, so the draft state has the
        // load-time values to compare later edits with.
        _draftState.SetEffectiveTreeViewOptionsAtLoad(CreateEffectiveTreeViewOptions());
        // Subscribing only after the assignments above keeps them from firing
        // ViewSettingsPropertyChanged and being captured as user edits. The _sharedValuesBound
        // flag ensures the handler is attached only once.
        ViewProperty.PropertyChanged += ViewSettingsPropertyChanged;
        _sharedValuesBound = true;
    }

    // Selecting a class renders that class's own mask.
    private void BindActiveClassDraft()
    {
        // Resets every piece of per-class UI state, including selection, the properties form, the
        // picker and focus targets, before projecting the active class's draft.
        _entriesByRowId.Clear();
        _portraitPendingFieldIds = [];
        _portraitPickerVisible = false;
        _portraitRowFocusButtons.Clear();
        _portraitFocusRowId = null;
        SelectedUsedItems = [];
        SelectedUnUsedItems = [];
        ColumnProperty = new EmptyColumnProperty();
        // When no class is active or its draft is missing, both lists are emptied and the portrait
        // snapshot is refreshed.
        if (_draftState.ActiveClassId is not { } classId ||
            !_draftState.TryGetClassDraft(classId, out ViewDialogTreeClassDraft draft) || draft is null)
        {
            UsedItems = [];
            UnUsedItems = [];
            RefreshPortraitDraft();
            return;
        }

        // CreateMaskModel registers each entry in _entriesByRowId. This must happen before
        // ReadUnused, which reads the dictionary to skip columns already in the mask.
        UsedItems = draft.MaskEntries.Select(CreateMaskModel).ToList();

        // Only settings-eligible columns may populate the available list.
        ReadUnused(ViewProperty.ShowDisplayFields);
    }

    /// <summary>
    /// Turns a draft entry into a list row and registers a clone of the entry under its row id. Add
    /// throws if two entries in one mask share a row id. Literal rows show their text and have no
    /// icon. Field rows use the column's display name from the class manager, falling back to the
    /// raw field name.
    /// </summary>
    private GridColumnModel CreateMaskModel(ViewDialogTreeMaskEntry entry)
    {
        string rowId = entry.RowId;
        // A clone is stored, so edits to the UI dictionary do not reach the draft state's own
        // entry objects.
        _entriesByRowId.Add(rowId, CloneEntry(entry));
        if (entry.Kind == ViewDialogTreeMaskEntryKind.Literal)
        {
            string literal = entry.Literal;
            return new GridColumnModel
            {
                ClassId = _draftState.ActiveClassId ?? 0,
                ColumnName = literal,
                DisplayValue = literal,
                SettingsDisplayValue = literal,
                ColumnId = rowId
            };
        }

        ViewDialogTreeFieldIdentity identity = entry.Field;
        ClassManager classManager = StateProvider.GetClassManager();
        // Display names are resolved against the active class, while the row's ClassId comes from
        // the field identity.
        Class responsibleClass = classManager?.GetClass(_draftState.ActiveClassId ?? 0);
        ClassColumn column = classManager?.GetColumn(responsibleClass, identity.FieldName);
        // When the class or column cannot be found, the field name is shown instead of a display
        // name.
        string displayName = column?.GetDisplayName(responsibleClass) ?? identity.FieldName;
        return new GridColumnModel
        {
            ClassId = identity.ClassId,
            ColumnName = identity.FieldName,
            DisplayValue = displayName,
            SettingsDisplayValue = ViewProperty.ShowDisplayFields ? displayName : identity.FieldName,
            ColumnId = rowId,
            Image = GetActiveClassIcon()
        };
    }

    /// <summary>
    /// Rebuilds the available list from the active class's columns, excluding those already in the
    /// mask. Each offered column gets a field entry in _entriesByRowId, so a row transferred into
    /// the mask can be captured.
    /// </summary>
    private void ReadUnused(bool withLabels)
    {
        ClassManager classManager = StateProvider.GetClassManager();
        Class responsibleClass = classManager?.GetClass(_draftState.ActiveClassId ?? 0);
        // Without a class manager or an active class, nothing is offered.
        if (classManager is null || responsibleClass is null)
        {
            UnUsedItems = [];
            RefreshPortraitDraft();
            return;
        }

        // Only field rows count as used. A literal whose text equals a column name does not hide
        // that column.
        HashSet<string> usedColumns = UsedItems
            .Where(item => _entriesByRowId.TryGetValue(item.ColumnId, out ViewDialogTreeMaskEntry entry) &&
                           entry.Kind == ViewDialogTreeMaskEntryKind.Field)
            .Select(item => _entriesByRowId[item.ColumnId])
            .Select(entry => entry.Field.FieldName)
            .ToHashSet(StringComparer.Ordinal);

        var available = new List<GridColumnModel>();
        // Columns with repeated names keep their first occurrence.
        foreach (var column in classManager.GetColumns(responsibleClass).DistinctBy(column => column.Name, StringComparer.Ordinal))
        {
            // A column is skipped when its name is blank, when neither IsAvailableForSettings nor
            // IsSystemField equals 1, or when it is already in the mask. Example: a column with
            // IsAvailableForSettings 0 and IsSystemField 1 is offered.
            if (string.IsNullOrWhiteSpace(column.Name) ||
                column.IsAvailableForSettings != 1 && column.IsSystemField != 1 ||
                usedColumns.Contains(column.Name))
            {
                continue;
            }

            // The row id is derived from the class id and the column name.
            string rowId = TreeViewSettingsFieldProjection.CreateRowId(responsibleClass.Id, column.Name);
            // The indexer overwrites instead of throwing, so rebuilding the list re-registers the
            // same columns without error.
            _entriesByRowId[rowId] = new ViewDialogTreeMaskEntry
            {
                RowId = rowId,
                Kind = ViewDialogTreeMaskEntryKind.Field,
                Field = TreeViewSettingsFieldProjection.CreateIdentity(responsibleClass.Id, responsibleClass.Name,
                    column.Name)
            };
            string displayName = column.GetDisplayName(responsibleClass);
            available.Add(new GridColumnModel
            {
                ClassId = responsibleClass.Id,
                ColumnName = column.Name,
                DisplayValue = displayName,
                SettingsDisplayValue = withLabels ? displayName : column.Name,
                ColumnId = rowId,
                Image = GetActiveClassIcon()
            });
        }

        // Sorted by the text currently shown, so toggling display names also changes the order.
        UnUsedItems = available.OrderBy(item => item.SettingsDisplayValue, StringComparer.CurrentCulture).ToList();
        RefreshPortraitDraft();
    }

    /// <summary>
    /// Returns the 16px open icon of the active class, or an empty string when no class resolves.
    /// </summary>
    private string GetActiveClassIcon()
    {
        Class responsibleClass = StateProvider.GetClassManager()?.GetClass(_draftState.ActiveClassId ?? 0);
        return responsibleClass is null
            ? string.Empty
            : MenuLoader.GetImageUrl(ImageCacheService, StateProvider, 16, responsibleClass.IconOpen);
    }

    /// <summary>
    /// Opening the picker also forces the fields tab, and the version bump lets the picker treat
    /// this opening as a new focus request.
    /// </summary>
    private Task OpenPortraitPickerAsync()
    {
        if (CanEditActiveClass)
        {
            _logicalTab = TreeViewSettingsLogicalTab.Fields;
            _portraitPickerVisible = true;
            _portraitPickerFocusRequestVersion++;
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Delegates the toggle to the portrait draft and applies the resulting collections.
    /// </summary>
    private Task TogglePortraitPendingAsync(string fieldId)
    {
        if (CanEditActiveClass)
        {
            ApplyPortraitDraft(PortraitDraft.TogglePending(fieldId));
        }

        return Task.CompletedTask;
    }

    // Only explicit Confirm moves the generation into the portrait selected collection. It never
    // calls SelectedItemsChangedEvent.
    private Task CommitPortraitPendingAsync()
    {
        // Gated on editability so a confirmation during a dispatch or a class load changes
        // nothing.
        if (!CanEditActiveClass)
        {
            return Task.CompletedTask;
        }

        // The first pending id is read before the commit clears the pending list. That row's
        // button receives focus after the picker closes.
        string firstConfirmedFieldId = PortraitDraft.PendingFieldIds.FirstOrDefault();
        ApplyPortraitDraft(PortraitDraft.CommitPending());
        _portraitPickerVisible = false;
        _portraitFocusRowId = firstConfirmedFieldId;
        // Capturing before ReadUnused matters: the committed rows must be in the draft, and the
        // rebuild removes them from the available list.
        CaptureActiveDraft();
        ReadUnused(ViewProperty.ShowDisplayFields);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Not gated on editability, so Escape or Cancel can always close the picker. Pending choices
    /// are dropped, and focus returns to the opener.
    /// </summary>
    private Task CancelPortraitPendingAsync()
    {
        ApplyPortraitDraft(PortraitDraft.CancelPending());
        _portraitPickerVisible = false;
        _focusPortraitPickerOpener = true;
        return Task.CompletedTask;
    }

    private Task AddPortraitLiteralAsync()
    {
        // AddLiteral returns null when the literal is rejected or editing is disabled, which
        // leaves no row to focus.
        string rowId = AddLiteral();
        _portraitFocusRowId = rowId;
        return Task.CompletedTask;
    }

    // A portrait removal belongs to the compact action hierarchy, not to Telerik ListBox's hidden
    // toolbar. Every captured action is disabled outside a responsibility-authorized active mask.
    private async Task RemovePortraitRowAsync(string rowId)
    {
        // Does nothing when the active class cannot be edited.
        if (!CanEditActiveClass)
        {
            return;
        }

        List<GridColumnModel> rows = UsedItems.ToList();
        // An id not in the mask throws ArgumentOutOfRangeException instead of being ignored.
        int removedIndex = rows.FindIndex(row => string.Equals(row.ColumnId, rowId, StringComparison.Ordinal));
        if (removedIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(rowId));
        }

        rows.RemoveAt(removedIndex);
        UsedItems = rows;
        _entriesByRowId.Remove(rowId);
        CaptureActiveDraft();
        ReadUnused(ViewProperty.ShowDisplayFields);
        // Focus moves to the row the shared helper picks after the removal. When none is left, the
        // picker opener takes focus instead.
        _portraitFocusRowId = TreeViewSettingsPortraitDraft.GetNearestRowIdAfterRemoval(rows, removedIndex);
        _focusPortraitPickerOpener = _portraitFocusRowId is null;

        // The nearest row also becomes the selection, so the properties form shows it or is
        // cleared when the mask is empty.
        GridColumnModel nearestRow = rows.FirstOrDefault(row =>
            string.Equals(row.ColumnId, _portraitFocusRowId, StringComparison.Ordinal));
        await SelectedItemsChangedEvent(nearestRow is null
            ? Array.Empty<GridColumnModel>()
            : new[] { nearestRow });
    }

    private Task MovePortraitRowAsync(string rowId, int offset)
    {
        if (!CanEditActiveClass)
        {
            return Task.CompletedTask;
        }

        // The portrait draft performs the move, and the draft state is captured afterwards. Focus
        // stays on the moved row's button.
        ApplyPortraitDraft(PortraitDraft.Move(rowId, offset));
        CaptureActiveDraft();
        _portraitFocusRowId = rowId;
        return Task.CompletedTask;
    }

    // Selecting a compact row is only preparation. The adjacent Properties tab receives focus.
    private async Task SelectPortraitRowAsync(GridColumnModel row)
    {
        // Does nothing when the active class cannot be edited.
        if (!CanEditActiveClass)
        {
            return;
        }

        // Selection is bound first so the properties form already holds this row when its tab
        // receives focus after the render.
        await SelectedItemsChangedEvent([row]);
        _logicalTab = TreeViewSettingsLogicalTab.Properties;
        _focusPropertiesEditor = true;
    }

    /// <summary>
    /// Adopts the portrait draft's collections as the UI state, then rebuilds the snapshot from
    /// them.
    /// </summary>
    private void ApplyPortraitDraft(TreeViewSettingsPortraitDraft draft)
    {
        UsedItems = draft.SelectedRows;
        UnUsedItems = draft.AvailableFields;
        _portraitPendingFieldIds = draft.PendingFieldIds;
        RefreshPortraitDraft();
    }

    private void RefreshPortraitDraft()
    {
        // Keep a retained-but-unconfirmed order only while its field remains valid and available. A row
        // that has already been confirmed into SelectedRows is no longer pending from the user's view.
        _portraitPendingFieldIds = TreeViewSettingsPortraitDraft.RetainPendingAvailable(
            UnUsedItems, _portraitPendingFieldIds);
        // The snapshot is rebuilt from the current collections, so it reflects edits made through
        // the desktop lists as well.
        _portraitDraft = TreeViewSettingsPortraitDraft.Create(UsedItems, UnUsedItems, _portraitPendingFieldIds);
    }

    /// <summary>
    /// False for unknown ids and for literal rows.
    /// </summary>
    private bool IsFieldRow(string rowId) =>
        _entriesByRowId.TryGetValue(rowId, out ViewDialogTreeMaskEntry entry) &&
        entry.Kind == ViewDialogTreeMaskEntryKind.Field;

    /// <summary>
    /// Field rows show their text as is. A literal with empty text gets a placeholder label, so the
    /// row is not blank.
    /// </summary>
    private string GetMaskRowLabel(GridColumnModel row) =>
        IsFieldRow(row.ColumnId)
            ? row.SettingsDisplayValue
            : string.IsNullOrEmpty(row.SettingsDisplayValue)
                ? "(leerer Trenner)"
                : row.SettingsDisplayValue;

    /// <summary>
    /// Example: kind "up" and row "abc" give the component id followed by "-up-abc".
    /// </summary>
    private string GetPortraitItemId(string kind, string rowId) => $"{_componentId}-{kind}-{rowId}";

    /// <summary>
    /// The desktop button ignores the returned row id because the desktop layout has no per-row
    /// focus target.
    /// </summary>
    private async Task AddClickHandler(MouseEventArgs args)
    {
        AddLiteral();
        await InvokeAsync(StateHasChanged);
    }

    // Returns the generated row identity so portrait creation can move focus after Blazor re-renders.
    private string AddLiteral()
    {
        // No row is added without an editable active class.
        if (!CanEditActiveClass || _draftState.ActiveClassId is not { } classId)
        {
            return null;
        }

        // The draft text is kept after a rejection so the user can correct it.
        if (!IsRepresentableLiteral(_literalDraft))
        {
            _literalError = "Trenner dürfen keine geschweiften Klammern oder Nullzeichen enthalten.";
            return null;
        }

        _literalError = null;
        // Each literal gets a fresh GUID row id, so repeated identical separators remain distinct
        // rows.
        string rowId = Guid.NewGuid().ToString("N");
        ViewDialogTreeMaskEntry entry = new()
        {
            RowId = rowId,
            Kind = ViewDialogTreeMaskEntryKind.Literal,
            Literal = _literalDraft
        };
        _entriesByRowId.Add(rowId, entry);

        // New literals are appended at the end of the mask with the class icon. The draft text is
        // not cleared after adding.
        UsedItems = UsedItems.Append(new GridColumnModel
        {
            ClassId = classId,
            ColumnName = _literalDraft,
            DisplayValue = _literalDraft,
            SettingsDisplayValue = _literalDraft,
            ColumnId = rowId,
            Image = GetActiveClassIcon()
        }).ToList();

        CaptureActiveDraft();
        RefreshPortraitDraft();
        return rowId;
    }

    /// <summary>
    /// Rejects text containing either curly brace or a NUL character. Example: " - " passes, "a{b"
    /// fails.
    /// </summary>
    internal static bool IsRepresentableLiteral(string literal)
    {
        return literal.IndexOf('{') < 0 && literal.IndexOf('}') < 0 && literal.IndexOf('\0') < 0;
    }

    /// <summary>
    /// Toolbar transfers carry no position, so MoveRows appends them to the mask.
    /// </summary>
    private void OnTransfer(ListBoxTransferEventArgs<GridColumnModel> args)
    {
        if (!CanEditActiveClass)
        {
            return;
        }

        // The null destination index means the end of the mask.
        MoveRows(args.DestinationListBoxId, args.Items, null);
    }

    private void OnDrop(ListBoxDropEventArgs<GridColumnModel> args, string sourceId)
    {
        // Every mask layout may drop from Available. Suppress only a drop back into the available list.
        if (!CanEditActiveClass || args.DestinationListBoxId == sourceId && sourceId != SelectedListBoxId)
        {
            return;
        }

        // Drops pass their requested index, which MoveRows clamps to the mask length.
        MoveRows(args.DestinationListBoxId, args.Items, args.DestinationIndex);
    }

    /// <summary>
    /// Handles move-up and move-down on the selected list. The target index is checked against the
    /// length before removal, and out-of-range moves are ignored.
    /// </summary>
    private void OnReorder(ListBoxReorderEventArgs<GridColumnModel> args)
    {
        if (!CanEditActiveClass)
        {
            return;
        }

        List<GridColumnModel> rows = UsedItems.ToList();
        if (args.ToIndex < 0 || args.ToIndex >= rows.Count)
        {
            return;
        }

        List<GridColumnModel> moved = args.Items.ToList();
        HashSet<string> movedIds = moved.Select(item => item.ColumnId).ToHashSet(StringComparer.Ordinal);
        // The moved rows are removed first and then reinserted as a block. Example: [A, B, C] with
        // C moved to 0 becomes [A, B], then [C, A, B].
        rows.RemoveAll(item => movedIds.Contains(item.ColumnId));
        // The clamp covers multi-row moves, where removal shortens the list below the requested
        // index.
        rows.InsertRange(Math.Min(args.ToIndex, rows.Count), moved);
        UsedItems = rows;
        CaptureActiveDraft();
        RefreshPortraitDraft();
    }

    // Two lists are draft collections. Moving only changes which rows will be persisted.
    private void MoveRows(string destinationId, IEnumerable<GridColumnModel> payload, int? destinationIndex)
    {
        // Moving into the mask inserts the rows at the clamped position. Moving to Available
        // removes them and selects the nearest remaining row. Other destination ids only recapture
        // and rebuild.
        List<GridColumnModel> moved = payload.ToList();
        HashSet<string> movedIds = moved.Select(item => item.ColumnId).ToHashSet(StringComparer.Ordinal);
        if (destinationId == SelectedListBoxId)
        {
            // Rows already in the mask are removed first, so a row dropped back into the mask
            // moves instead of being duplicated.
            List<GridColumnModel> selected = UsedItems.Where(item => !movedIds.Contains(item.ColumnId)).ToList();
            // A snapshot from before another drag, or the unconstrained transfer overload, must not
            // write past the currently visible mask. Normal drops keep their requested insertion point.
            int insertAt = destinationIndex is >= 0
                ? Math.Min(destinationIndex.Value, selected.Count)
                : selected.Count;
            selected.InsertRange(insertAt, moved);
            UsedItems = selected;
            SelectedUnUsedItems = [];
        }
        else if (destinationId == AvailableListBoxId)
        {
            List<GridColumnModel> currentMask = UsedItems.ToList();
            // The first position of any moved row anchors the choice of the nearest remaining row.
            int removedIndex = currentMask.FindIndex(item => movedIds.Contains(item.ColumnId));
            List<GridColumnModel> remaining = currentMask.Where(item => !movedIds.Contains(item.ColumnId)).ToList();
            UsedItems = remaining;

            // The shared helper uses the same removed-row index on desktop and compact surfaces.
            // The nearest remaining row becomes the selection.
            string nearestId = removedIndex < 0
                ? null
                : TreeViewSettingsPortraitDraft.GetNearestRowIdAfterRemoval(
                    remaining, Math.Min(removedIndex, remaining.Count));
            // The helper returns only an id, so the row object is looked up again for selection.
            GridColumnModel nearestRow = remaining.FirstOrDefault(row =>
                string.Equals(row.ColumnId, nearestId, StringComparison.Ordinal));
            BindSelectedItems(nearestRow is null
                ? Array.Empty<GridColumnModel>()
                : new[] { nearestRow });
        }

        // ReadUnused rebuilds the available list from the class's columns, so the rows sent there
        // are recreated instead of reused.
        CaptureActiveDraft();
        ReadUnused(ViewProperty.ShowDisplayFields);
    }

    /// <summary>
    /// Binds the selection and re-renders. SelectPortraitRowAsync and RemovePortraitRowAsync also
    /// reuse it.
    /// </summary>
    private async Task SelectedItemsChangedEvent(IEnumerable<GridColumnModel> items)
    {
        BindSelectedItems(items);
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// The properties form is filled only when exactly one field row is selected. Multiple rows, a
    /// literal or an empty selection reset it to an EmptyColumnProperty.
    /// </summary>
    private void BindSelectedItems(IEnumerable<GridColumnModel> items)
    {
        List<GridColumnModel> selectedRows = items.ToList();
        SelectedUsedItems = selectedRows;
        // The column name comes from the registered entry, while the display name comes from the
        // list row.
        if (selectedRows.Count == 1 && _entriesByRowId.TryGetValue(selectedRows[0].ColumnId,
                out ViewDialogTreeMaskEntry entry) &&
            entry.Kind == ViewDialogTreeMaskEntryKind.Field)
        {
            ColumnProperty = new TextColumnProperty
            {
                Id = selectedRows[0].ColumnId,
                ColumnName = entry.Field.FieldName ?? string.Empty,
                DisplayName = selectedRows[0].DisplayValue,
                UserDisplayName = selectedRows[0].DisplayValue
            };
        }
        else
        {
            ColumnProperty = new EmptyColumnProperty();
        }
    }

    /// <summary>
    /// Writes the mask in its current order to the draft state as fresh clones. Rows without a
    /// registered entry are skipped. Without an active class nothing is captured.
    /// </summary>
    private void CaptureActiveDraft()
    {
        if (_draftState.ActiveClassId is null)
        {
            return;
        }

        // Cloning keeps the draft's entries separate from the objects in _entriesByRowId.
        List<ViewDialogTreeMaskEntry> maskEntries = UsedItems
            .Where(item => _entriesByRowId.ContainsKey(item.ColumnId))
            .Select(item => CloneEntry(_entriesByRowId[item.ColumnId]))
            .ToList();
        _draftState.CaptureActiveMask(maskEntries);
    }

    /// <summary>
    /// Captures the view options and the display-name flag together.
    /// </summary>
    private void CaptureSharedDraft()
    {
        _draftState.CaptureTreeViewOptions(CreateEffectiveTreeViewOptions());
        _draftState.CaptureShowDisplayName(ViewProperty.ShowDisplayFields);
    }

    /// <summary>
    /// Builds a fresh options object from the form model. It serves both as the captured draft and
    /// as the load-time value recorded in BindSharedValuesOnce.
    /// </summary>
    private ViewDialogViewOptions CreateEffectiveTreeViewOptions() => new()
    {
        ExpandLevel = ViewProperty.ExpandLevel,
        ExpandLevelLinkList = ViewProperty.ExpandLevelLinkList,
        ShowClassIcons = ViewProperty.ShowClassIcons,
        ShowOnlyValid = ViewProperty.ShowOnlyValid,
        ShowOnlyNewestVersion = ViewProperty.ShowOnlyNewestVersion,
        SaveLastSelection = ViewProperty.SaveLastSelection,
        AblageReihenfolge = ViewProperty.AblageReihenfolge
    };

    /// <summary>
    /// Every change to the view model is captured into the draft state. Toggling display names also
    /// relabels rows and rebuilds the available list.
    /// </summary>
    private void ViewSettingsPropertyChanged(object sender, PropertyChangedEventArgs args)
    {
        CaptureSharedDraft();
        // Only field rows are relabelled. Literal rows keep their text.
        if (args.PropertyName == nameof(ViewSettings.ShowDisplayFields))
        {
            foreach (GridColumnModel item in UsedItems)
            {
                if (_entriesByRowId.TryGetValue(item.ColumnId, out ViewDialogTreeMaskEntry entry) &&
                    entry.Kind == ViewDialogTreeMaskEntryKind.Field)
                {
                    item.SettingsDisplayValue = ViewProperty.ShowDisplayFields
                        ? item.DisplayValue
                        : item.ColumnName;
                }
            }

            // A new list reference is assigned so the list box sees changed data, because only the
            // items' properties were mutated.
            UsedItems = UsedItems.ToList();
            // The available list is rebuilt so it uses the new labels and is re-sorted by them.
            ReadUnused(ViewProperty.ShowDisplayFields);
            StateHasChanged();
        }
    }

    /// <summary>
    /// Reads the tree view options from the request and leaves the comparison to the draft state. A
    /// request without a tree part passes null.
    /// </summary>
    internal bool IsExpandLevelChanged(SaveViewDialogRequest request)
    {
        return _draftState.IsExpandLevelChanged(request.Tree?.ViewOptions);
    }

    /// <summary>
    /// Returns null with a null failure when saving is not possible or no view identity can be
    /// formed. Otherwise it captures the current mask and shared values, so the request reflects
    /// unsaved UI edits, and delegates to the draft state, which may report a validation failure.
    /// </summary>
    internal SaveViewDialogRequest CreateSaveRequest(out TreeViewDialogSaveValidationFailure failure)
    {
        failure = null;
        if (!CanSave || CreateViewIdentity() is not { } identity)
        {
            return null;
        }

        // Capturing is required here because shared-value edits reach the draft state through the
        // event, but pending mask edits might not have been captured yet.
        CaptureActiveDraft();
        CaptureSharedDraft();
        return _draftState.CreateSaveRequest(identity, RuntimeGridViewKey, out failure);
    }

    /// <summary>
    /// Delegates to the draft state, which compares its current state with the request and the
    /// response.
    /// </summary>
    internal bool CurrentStateEqualsSave(SaveViewDialogRequest request, LoadViewDialogResponse response)
        => _draftState.CurrentStateEqualsSave(request, response);

    // A compact Escape closes only its nested Portrait generation and returns focus to the mode opener.
    internal async Task<bool> HandleEscapeAsync()
    {
        // During a dispatch, Escape is reported as handled without doing anything.
        if (IsDispatching)
        {
            return true;
        }

        // Returns false so the caller handles Escape itself, unless the compact picker is open.
        if (!CompactLayout || !_portraitPickerVisible)
        {
            return false;
        }

        await CancelPortraitPendingAsync();
        await InvokeAsync(StateHasChanged);
        return true;
    }

    /// <summary>
    /// Copies the field identity as well, so the clone shares no mutable object with the source.
    /// </summary>
    private static ViewDialogTreeMaskEntry CloneEntry(ViewDialogTreeMaskEntry source)
    {
        return new ViewDialogTreeMaskEntry
        {
            RowId = source.RowId,
            Kind = source.Kind,
            Literal = source.Literal,
            Field = source.Field is null
                ? null
                : new ViewDialogTreeFieldIdentity
                {
                    ClassId = source.Field.ClassId,
                    FieldName = source.Field.FieldName,
                    ClassKey = source.Field.ClassKey
                }
        };
    }

    /// <summary>
    /// Repeated calls return early. After disposal, an in-flight load discards its response through
    /// the _disposed check.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so async continuations that resume later see the disposal before touching
        // state.
        _disposed = true;
        ViewProperty.PropertyChanged -= ViewSettingsPropertyChanged;
        // Cancelling the in-flight load makes its continuation return before it binds anything.
        _loadCancellation?.Cancel();
        _loadCancellation?.Dispose();
        _draftState.Dispose();
    }
}
