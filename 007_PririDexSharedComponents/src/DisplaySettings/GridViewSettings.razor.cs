/*
 * Edits the column layout and view options of one grid view inside a dialog: a pair of
 * drag-and-drop list boxes on desktop, or a stacked column list with a picker in the compact
 * layout, next to typed property forms. After a render, the loaded grid values and view query are
 * copied into local state: each GridViewColumn is kept in _columns under a random id, and
 * GridColumnModel rows carry that id through the list boxes, the portrait draft and the property
 * editor. Column edits are written back into those copies as they happen, while view-option edits
 * are tracked as a set of property names compared against the loaded options. The owning dialog
 * learns readiness through SaveAvailabilityChanged and calls CreateSaveValues, which validates and
 * returns fresh clones in display order, or stores an error and a focus target for the next
 * render. While IsDispatching is set, the editing handlers return without touching state and the
 * root element is marked inert.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.DisplaySettings.Columns;
using PririDex.SharedComponents.DisplaySettings.View;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.NavBar;
using PririDex.SharedComponents.Services;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.DataSource.Extensions;
using GridViewColumn = PririDex.Common.Objects.GridViewColumn;

namespace PririDex.SharedComponents.DisplaySettings;
using ViewSettings = PririDex.SharedComponents.DisplaySettings.View.ViewSettings;

public class GridViewSettings : ComponentBase, IDisposable
{
    /// <summary>
    /// The Guid "N" format gives 32 hex digits with no hyphens, so the id and every element id
    /// built from it can be used as an HTML id. It also keeps two editor instances on one page from
    /// sharing list box or row ids.
    /// </summary>
    private readonly string _componentId = $"view-dialog-grid-{Guid.NewGuid():N}";

    /// <summary>
    /// Holds the last value sent through SaveAvailabilityChanged. It starts as null, so the first
    /// comparison in NotifySaveAvailabilityAsync never matches and the first readiness value is
    /// always sent.
    /// </summary>
    private bool? _lastReportedSaveAvailability;
    /// <summary>
    /// Captured from the wrapper around the desktop selected list. OnAfterRenderAsync focuses it
    /// when a validation error has no column or view-option target.
    /// </summary>
    private ElementReference _desktopSelectedListContainer;

    /// <summary>Reports whether the complete authoritative grid state is available for initiating a save.</summary>
    /// <remarks>This indicates only save availability; it does not validate or commit the loaded values.</remarks>
    [Parameter]
    public EventCallback<bool> SaveAvailabilityChanged { get; set; }

    /// <summary>Notifies the owning composition component after the complete reported editor readiness changes.</summary>
    /// <returns>A task that represents notification invocation.</returns>
    private async Task NotifySaveAvailabilityAsync()
    {
        var hasEffectiveGridValues = IsReady;
        // Only changes are reported. If IsReady is false on two renders in a row, the owner gets
        // one false and not two, and a disposed component reports nothing.
        if (_isDisposed || _lastReportedSaveAvailability == hasEffectiveGridValues)
        {
            return;
        }

        // The value is stored before awaiting the callback. A render that happens during the
        // callback then compares against the new value and does not send it a second time.
        _lastReportedSaveAvailability = hasEffectiveGridValues;
        await SaveAvailabilityChanged.InvokeAsync(hasEffectiveGridValues);
    }

    /// <summary>Supplies the target context of the opened dialog.</summary>
    [Parameter, EditorRequired]
    public GridViewDialogOpenContext? OpeningContext { get; set; }

    /// <summary>Receives immutable loaded authority; this component never updates this shared value itself.</summary>
    [Parameter, EditorRequired]
    public ViewDialogGridValues? AuthoritativeGridValues { get; set; }

    /// <summary>Receives the loaded display-name authority without mutating the shared authoritative instance.</summary>
    [Parameter, EditorRequired]
    public ViewDialogShowDisplayName? AuthoritativeShowDisplayName { get; set; }

    /// <summary>
    /// Rejects Telerik drop transfers while the compositional dialog owns a single backend save.
    /// </summary>
    [Parameter]
    public bool IsDispatching { get; set; }

    /// <summary>Selects mobile-first stacked columns/properties/view sections for the portrait portal layout.</summary>
    [Parameter]
    public bool CompactLayout { get; set; }

    /// <summary>
    /// Gets or sets the contiguous Telerik presentation index for the current logical/layout pair.
    /// </summary>
    private int ActiveTabIndex
    {
        // Telerik works with a contiguous render index, but the component stores a logical tab.
        // The layout helper converts between the two, so the same logical tab can sit at a
        // different index in the compact and desktop layouts.
        get => GridViewSettingsPortraitLayout.GetRenderIndex(_logicalTab, CompactLayout);
        set => _logicalTab = GridViewSettingsPortraitLayout.GetLogicalTab(value, CompactLayout);
    }

    /// <summary>
    /// Handlers assign this field directly, for example to jump to Properties after a column is
    /// picked. Because it does not depend on the layout, it keeps the chosen tab when CompactLayout
    /// flips.
    /// </summary>
    private GridViewSettingsLogicalTab _logicalTab;
    /// <summary>
    /// These ids must follow the order in which BuildTabs emits its TabStripTab components. The
    /// compact layout puts "columns" first, so "properties" is index 1 there and index 0 on
    /// desktop.
    /// </summary>
    private string[] RenderedTabIds => CompactLayout
        ? ["columns", "properties", "view"]
        : ["properties", "view"];

    /// <summary>
    /// Gets or sets the active panel by Telerik's stable rendered id rather than by the orientation-dependent index.
    /// This keeps persisted tab state independent of desktop or compact reordering.
    /// </summary>
    private string ActiveTabId
    {
        get => TabStripTabIds.IdAt(RenderedTabIds, ActiveTabIndex);
        set
        {
            // IndexOf is resolved against the ids of the current layout. An id that this layout
            // does not render, such as "columns" on desktop, gives a negative index.
            var index = TabStripTabIds.IndexOf(RenderedTabIds, value);
            // An unknown id leaves the current tab unchanged instead of moving to an index that
            // has no panel.
            if (index >= 0)
            {
                ActiveTabIndex = index;
            }
        }
    }

    /// <summary>
    /// Each list box id is derived from _componentId. Telerik connects and drags between the two
    /// lists by these ids, so they must differ between editor instances.
    /// </summary>
    private string _listBoxId => _componentId + "-available";
    private string _connectedListBoxId => _componentId + "-selected";

    private TelerikListBox<GridColumnModel>? RightListBox { get; set; }

    /// <summary>
    /// Each list box lists only the other one as a drop source. Drag and drop is therefore limited
    /// to moving items between the available and selected lists of this instance.
    /// </summary>
    private List<string> ListBoxDropSources => new() { _connectedListBoxId };
    private List<string> ConnectedListBoxDropSources => new() { _listBoxId };

    /// <summary>Marks the whole editor inert while the dialog dispatches its save.</summary>
    private IReadOnlyDictionary<string, object>? EditorInteractionAttributes => IsDispatching
        ? new Dictionary<string, object> { ["inert"] = "inert" }
        : null;

    /// <summary>
    /// The property button of each compact row is kept by column id, filled by reference capture
    /// during rendering. OnAfterRenderAsync looks a button up here to bring focus back after a move
    /// or removal. Entries are dropped when their column is removed or the layout changes.
    /// </summary>
    private readonly Dictionary<string, TelerikButton> _portraitPropertyButtons = new(StringComparer.Ordinal);
    /// <summary>
    /// While true, BuildColumnsTab renders the picker instead of the selected-column list.
    /// </summary>
    private bool _portraitPickerVisible;
    private TelerikButton? _portraitOpenPickerButton;
    private ElementReference _portraitPropertiesEditor;
    private ElementReference _viewPropertiesEditor;
    /// <summary>
    /// Id of the compact row whose property button should get focus after the next render. It is
    /// cleared once that render has handled it.
    /// </summary>
    private string? _portraitFocusColumnId;
    /// <summary>
    /// Requests focus on the "add columns" button after the next compact render, for example after
    /// the picker is cancelled or the last column is removed.
    /// </summary>
    private bool _focusPortraitPickerOpener;
    /// <summary>
    /// Requests focus on the column properties section once the Properties tab is shown in the
    /// compact layout.
    /// </summary>
    private bool _focusPortraitPropertiesEditor;
    /// <summary>
    /// Layout seen in the previous OnParametersSet. It is null before the first call, so the first
    /// parameter set is never treated as a layout switch.
    /// </summary>
    private bool? _lastCompactLayout;

    /// <summary>
    /// Incremented each time the picker is opened and passed to the picker as FocusRequestVersion.
    /// Reopening the picker therefore always changes the parameter value, even when nothing else
    /// changed.
    /// </summary>
    private int _portraitPickerFocusRequestVersion;
    /// <summary>
    /// Pending picker marks kept between draft rebuilds. RefreshPortraitDraft trims them to the
    /// columns that are still available.
    /// </summary>
    private IReadOnlyList<string> _portraitPendingColumnIds = Array.Empty<string>();
    /// <summary>
    /// The draft starts empty and is rebuilt from UsedItems and UnUsedItems by
    /// RefreshPortraitDraft. The compact layout reads it; the desktop list boxes read the
    /// collections directly.
    /// </summary>
    private GridViewSettingsPortraitDraft _portraitDraft = GridViewSettingsPortraitDraft.Create(
        Array.Empty<GridColumnModel>(),
        Array.Empty<GridColumnModel>(),
        null);
    private GridViewSettingsPortraitDraft PortraitDraft => _portraitDraft;

    /// <summary>
    /// Private clone of the loaded view options. It is the baseline for MatchesLoadedEffectiveValue
    /// and the starting point for CreateCurrentViewOptions, so edits never reach the authoritative
    /// instance.
    /// </summary>
    private ViewDialogViewOptions? _loadedViewOptions;
    /// <summary>
    /// Becomes true once after a complete binding and is never reset. OnAfterRenderAsync uses it to
    /// stop retrying, and IsReady and CreateSaveValues require it.
    /// </summary>
    private bool _authoritativeValuesBound;
    /// <summary>
    /// Set while BindAuthoritativeValuesAsync is awaiting. A render that happens in between does
    /// not start a second binding.
    /// </summary>
    private bool _isBindingAuthoritativeValues;
    /// <summary>
    /// Set when binding threw. It stops the automatic retries in OnAfterRenderAsync and shows the
    /// retry button until RetryAuthoritativeBindingAsync clears it.
    /// </summary>
    private bool _bindingFailed;
    /// <summary>
    /// Every selection change increments this counter. An awaited metadata lookup compares its own
    /// copy with the current value before it assigns an editor.
    /// </summary>
    private long _selectionGeneration;
    /// <summary>
    /// Message shown in the alert paragraph. It is set by a binding failure or a failed
    /// CreateSaveValues call.
    /// </summary>
    private string? _validationError;
    private bool _validationFocusRequested;
    private string? _validationColumnId;
    /// <summary>
    /// True when the last validation failure concerns the view options. It sends focus to the view
    /// properties section instead of a column.
    /// </summary>
    private bool _validationViewOptions;
    /// <summary>
    /// Set by Dispose and checked after each await, so work that resumes late does not change state
    /// or render.
    /// </summary>
    private bool _isDisposed;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The styles are emitted with the component and scoped by the view-dialog-grid-editor
        // class. The compact rules depend on the extra class that the root div gets in the compact
        // layout.
        builder.AddMarkupContent(0, """
            <style>
                .view-dialog-grid-editor {
                    display: flex;
                    justify-content: space-between;
                    min-height: 0;
                }

                .view-dialog-grid-editor .k-listbox {
                    height: 500px;
                }

                .view-dialog-grid-editor .view-dialog-grid-listboxes > div:first-child .k-listbox {
                    width: 270px;
                }

                .view-dialog-grid-editor .view-dialog-grid-listboxes > div:last-child .k-listbox {
                    margin-left: 0.6em;
                    width: 270px;
                }

                .view-dialog-grid-editor .demo-section label {
                    margin-bottom: 5px;
                    font-weight: bold;
                    display: inline-block;
                }

                .view-dialog-grid-editor .k-form-label {
                    width: 40% !important;
                }

                .view-dialog-grid-editor .view-dialog-grid-listboxes {
                    display: flex;
                }

                .view-dialog-grid-editor .view-dialog-grid-listboxes .k-list-scroller {
                    /* Telerik's row-reversed action bar otherwise lets this flex child overflow left of its fixed list box. */
                    min-width: 0;
                }

                .view-dialog-grid-editor .view-dialog-grid-form {
                    width: 500px;
                    margin-left: 32px;
                }

                .view-dialog-grid-editor.view-dialog-grid-editor-compact {
                    display: block;
                    min-width: 0;
                }

                .view-dialog-grid-editor.view-dialog-grid-editor-compact .view-dialog-grid-form {
                    width: 100%;
                    margin-left: 0;
                    min-width: 0;
                }

                .view-dialog-grid-editor.view-dialog-grid-editor-compact .k-form-label {
                    width: 100% !important;
                    overflow-wrap: anywhere;
                    white-space: normal;
                }

                .view-dialog-grid-editor.view-dialog-grid-editor-compact .view-dialog-grid-portrait-fields {
                    display: grid;
                    gap: 0.75rem;
                    min-width: 0;
                }

                .view-dialog-grid-editor.view-dialog-grid-editor-compact .view-dialog-grid-portrait-field-row {
                    display: grid;
                    /* Keep field names above the wrapping actions so buttons cannot consume their width. */
                    grid-template-columns: minmax(0, 1fr);
                    align-items: center;
                    gap: 0.5rem;
                    min-height: 44px;
                    padding: 0.25rem 0.5rem;
                    border: 1px solid var(--kendo-color-border, #b6b6b6);
                }

                .view-dialog-grid-editor.view-dialog-grid-editor-compact .view-dialog-grid-portrait-field-label {
                    overflow-wrap: anywhere;
                }
                .view-dialog-grid-editor.view-dialog-grid-editor-compact .view-dialog-grid-portrait-field-actions,
                .view-dialog-grid-editor.view-dialog-grid-editor-compact .view-dialog-grid-portrait-actions {
                    display: flex;
                    flex-wrap: wrap;
                    gap: 0.35rem;
                }

                .view-dialog-grid-editor.view-dialog-grid-editor-compact .k-button {
                    min-height: 44px;
                }

                .view-dialog-grid-editor.view-dialog-grid-editor-dispatching {
                    pointer-events: none;
                    opacity: 0.65;
                }
            </style>
            """);

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "id", _componentId);
        builder.AddAttribute(3, "aria-disabled", IsDispatching);
        // EditorInteractionAttributes is null unless a save is dispatching. A null dictionary adds
        // no attributes, so the root carries inert only while IsDispatching is true.
        builder.AddMultipleAttributes(4, EditorInteractionAttributes);
        // In the compact layout while dispatching, this gives "view-dialog-grid-editor
        // view-dialog-grid-editor-compact view-dialog-grid-editor-dispatching". The dispatching
        // class also disables pointer events and dims the editor through the inline styles.
        builder.AddAttribute(5, "class", $"{(CompactLayout ? "view-dialog-grid-editor view-dialog-grid-editor-compact" : "view-dialog-grid-editor")} {(IsDispatching ? "view-dialog-grid-editor-dispatching" : string.Empty)}");

        // Both binding and validation errors use this alert. The retry button is added only for a
        // binding failure, because a validation error is handled by editing and saving again.
        if (!string.IsNullOrWhiteSpace(_validationError))
        {
            builder.OpenElement(6, "p");
            builder.AddAttribute(7, "role", "alert");
            builder.AddContent(8, _validationError);
            builder.CloseElement();
            if (_bindingFailed)
            {
                builder.OpenComponent<TelerikButton>(9);
                builder.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RetryAuthoritativeBindingAsync));
                builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(content => content.AddContent(12, "Erneut vorbereiten")));
                builder.CloseComponent();
            }
        }

        // Only the desktop layout renders the two list boxes. The compact layout edits the same
        // UsedItems and UnUsedItems through the Spalten tab in BuildTabs.
        if (!CompactLayout)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "view-dialog-grid-listboxes");

            builder.OpenElement(15, "div");
            builder.OpenComponent<TelerikListBox<GridColumnModel>>(16);
            builder.AddComponentParameter(17, "Id", _listBoxId);
            builder.AddComponentParameter(18, "ConnectedListBoxId", _connectedListBoxId);
            // UnUsedItems is always reassigned through Sort after changes, so the available list
            // appears in display-label order.
            builder.AddComponentParameter(19, "Data", UnUsedItems);
            builder.AddComponentParameter(20, "SelectionMode", ListBoxSelectionMode.Multiple);
            builder.AddComponentParameter(21, "TextField", "SettingsDisplayValue");
            builder.AddComponentParameter(22, "Draggable", true);
            builder.AddComponentParameter(23, "DropSources", ListBoxDropSources);
            // OnTransfer handles the four toolbar transfer tools. Dragging between the lists
            // arrives through OnDrop instead.
            builder.AddComponentParameter(24, "OnTransfer", EventCallback.Factory.Create<ListBoxTransferEventArgs<GridColumnModel>>(this, OnTransfer));
            builder.AddComponentParameter(25, "OnDrop", EventCallback.Factory.Create<ListBoxDropEventArgs<GridColumnModel>>(this, args => OnDrop(args, _listBoxId)));
            builder.AddComponentParameter(26, "SelectedItems", SelectedUnUsedItems);
            // The available list's selection is stored as given. It only feeds Telerik's transfer
            // tools and never loads the property editor.
            builder.AddComponentParameter(27, "SelectedItemsChanged", EventCallback.Factory.Create<IEnumerable<GridColumnModel>>(this, value => SelectedUnUsedItems = value));
            builder.AddComponentParameter(28, "ListBoxToolBar", (RenderFragment)(toolBar =>
            {
                toolBar.OpenComponent<ListBoxToolBar>(29);
                toolBar.AddComponentParameter(30, "Visible", true);
                toolBar.AddComponentParameter(31, "ChildContent", (RenderFragment)(tools =>
                {
                    tools.OpenComponent<ListBoxToolBarTransferAllFromTool>(32);
                    tools.CloseComponent();
                    tools.OpenComponent<ListBoxToolBarTransferAllToTool>(34);
                    tools.CloseComponent();
                    tools.OpenComponent<ListBoxToolBarTransferFromTool>(36);
                    tools.CloseComponent();
                    tools.OpenComponent<ListBoxToolBarTransferToTool>(38);
                    tools.CloseComponent();
                }));
                toolBar.CloseComponent();
            }));
            builder.AddComponentParameter(39, "ItemTemplate", (RenderFragment<GridColumnModel>)RenderListBoxItem);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(47, "div");
            // tabindex -1 lets OnAfterRenderAsync focus this wrapper through the captured
            // reference without adding a tab stop.
            builder.AddAttribute(48, "tabindex", "-1");
            builder.AddElementReferenceCapture(49, value => _desktopSelectedListContainer = value);
            builder.OpenComponent<TelerikListBox<GridColumnModel>>(50);
            builder.AddComponentParameter(51, "Id", _connectedListBoxId);
            builder.AddComponentParameter(52, "Data", UsedItems);
            builder.AddComponentParameter(53, "SelectedItems", SelectedUsedItems);
            builder.AddComponentParameter(54, "SelectionMode", ListBoxSelectionMode.Multiple);
            builder.AddComponentParameter(55, "TextField", "SettingsDisplayValue");
            builder.AddComponentParameter(56, "Draggable", true);
            builder.AddComponentParameter(57, "DropSources", ConnectedListBoxDropSources);
            builder.AddComponentParameter(58, "ToolBarPosition", ListBoxToolBarPosition.Right);
            builder.AddComponentParameter(59, "OnDrop", EventCallback.Factory.Create<ListBoxDropEventArgs<GridColumnModel>>(this, args => OnDrop(args, _connectedListBoxId)));
            // The move up and move down tools report their changes here; they do not go through
            // OnDrop.
            builder.AddComponentParameter(60, "OnReorder", EventCallback.Factory.Create<ListBoxReorderEventArgs<GridColumnModel>>(this, OnReorder));
            // Selecting a used column loads its typed property editor, unlike the available list
            // whose selection is only stored.
            builder.AddComponentParameter(61, "SelectedItemsChanged", EventCallback.Factory.Create<IEnumerable<GridColumnModel>>(this, SelectedItemsChangedEvent));
            builder.AddComponentParameter(62, "ListBoxToolBar", (RenderFragment)(toolBar =>
            {
                toolBar.OpenComponent<ListBoxToolBar>(63);
                toolBar.AddComponentParameter(64, "ChildContent", (RenderFragment)(tools =>
                {
                    tools.OpenComponent<ListBoxToolBarMoveUpTool>(65);
                    tools.CloseComponent();
                    tools.OpenComponent<ListBoxToolBarMoveDownTool>(67);
                    tools.CloseComponent();
                }));
                toolBar.CloseComponent();
            }));
            builder.AddComponentParameter(68, "ItemTemplate", (RenderFragment<GridColumnModel>)RenderListBoxItem);
            // Keeps a reference to the selected-columns list box, captured on each render.
            builder.AddComponentReferenceCapture(75, value => RightListBox = (TelerikListBox<GridColumnModel>)value);
            builder.CloseComponent();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "view-dialog-grid-form");
        builder.OpenComponent<TelerikTabStrip>(78);
        builder.AddComponentParameter(79, "Class", "sm-accent-tabs");
        builder.AddComponentParameter(80, "PersistTabContent", true);
        // Binding by id instead of index keeps the active panel correct when CompactLayout adds or
        // removes the Spalten tab in front of the other two.
        builder.AddComponentParameter(81, "ActiveTabId", ActiveTabId);
        builder.AddComponentParameter(82, "ActiveTabIdChanged", EventCallback.Factory.Create<string>(this, value => ActiveTabId = value));
        // PersistTabContent keeps all panels rendered, so the element references captured in the
        // property sections stay valid while another tab is active.
        builder.AddComponentParameter(83, "ChildContent", (RenderFragment)BuildTabs);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Shared item template of both list boxes. A 16 pixel class icon is drawn before the label
    /// only when the projection has an image URL.
    /// </summary>
    private static RenderFragment RenderListBoxItem(GridColumnModel context) => builder =>
    {
        if (!string.IsNullOrEmpty(context.Image))
        {
            builder.OpenElement(0, "img");
            builder.AddAttribute(1, "width", "16px");
            builder.AddAttribute(2, "height", "16px");
            builder.AddAttribute(3, "src", context.Image);
            builder.CloseElement();
        }

        builder.AddContent(4, context.SettingsDisplayValue);
    };

    /// <summary>
    /// The order of the emitted tabs must match RenderedTabIds. Titles change with the layout, but
    /// the ids stay fixed.
    /// </summary>
    private void BuildTabs(RenderTreeBuilder builder)
    {
        if (CompactLayout)
        {
            builder.OpenComponent<TabStripTab>(84);
            builder.AddComponentParameter(85, "Id", "columns");
            builder.AddComponentParameter(86, "Title", "Spalten");
            builder.AddComponentParameter(87, "ChildContent", (RenderFragment)BuildColumnsTab);
            builder.CloseComponent();
        }

        builder.OpenComponent<TabStripTab>(156);
        builder.AddComponentParameter(157, "Id", "properties");
        builder.AddComponentParameter(158, "Title", CompactLayout ? "Eigenschaften" : "Spalteneigenschaften");
        builder.AddComponentParameter(159, "ChildContent", (RenderFragment)BuildColumnPropertiesTab);
        builder.CloseComponent();

        builder.OpenComponent<TabStripTab>(202);
        builder.AddComponentParameter(203, "Id", "view");
        builder.AddComponentParameter(204, "Title", CompactLayout ? "Ansicht" : "Vieweigenschaften");
        builder.AddComponentParameter(205, "ChildContent", (RenderFragment)BuildViewPropertiesTab);
        builder.CloseComponent();
    }

    private void BuildColumnsTab(RenderTreeBuilder builder)
    {
        // While the picker is open it replaces the whole selected-column list. Commit and Cancel
        // close it, and Escape does too through HandleEscapeAsync.
        if (_portraitPickerVisible)
        {
            builder.OpenComponent<GridViewSettingsPortraitPicker>(88);
            builder.AddComponentParameter(89, "ComponentId", _componentId);
            builder.AddComponentParameter(90, "AvailableColumns", PortraitDraft.AvailableColumns);
            builder.AddComponentParameter(91, "PendingColumnIds", PortraitDraft.PendingColumnIds);
            builder.AddComponentParameter(92, "FocusRequestVersion", _portraitPickerFocusRequestVersion);
            builder.AddComponentParameter(93, "TogglePending", EventCallback.Factory.Create<string>(this, TogglePortraitPendingAsync));
            builder.AddComponentParameter(94, "Commit", EventCallback.Factory.Create(this, CommitPortraitPendingAsync));
            builder.AddComponentParameter(95, "Cancel", EventCallback.Factory.Create(this, CancelPortraitPendingAsync));
            builder.CloseComponent();
            return;
        }

        builder.OpenElement(96, "section");
        builder.AddAttribute(97, "id", _componentId + "-selected-fields");
        builder.AddAttribute(98, "class", "view-dialog-grid-portrait-fields");

        builder.OpenElement(99, "div");
        builder.AddAttribute(100, "class", "view-dialog-grid-portrait-actions");
        builder.OpenComponent<TelerikButton>(101);
        builder.AddComponentParameter(102, "Id", _componentId + "-open-picker");
        builder.AddComponentParameter(103, "ThemeColor", "primary");
        builder.AddComponentParameter(104, "Enabled", !IsDispatching);
        builder.AddComponentParameter(105, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPortraitPickerAsync));
        builder.AddComponentParameter(106, "ChildContent", (RenderFragment)(content => content.AddMarkupContent(107, "Spalten hinzufügen")));
        builder.AddComponentReferenceCapture(108, value => _portraitOpenPickerButton = (TelerikButton)value);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "role", "list");
        // Each selected column gets one row with properties, up, down and remove buttons. With
        // three columns, row 0 has up disabled, row 2 has down disabled, and row 1 has both
        // enabled.
        for (var index = 0; index < PortraitDraft.SelectedColumns.Count; index++)
        {
            var column = PortraitDraft.SelectedColumns[index];
            var canMoveUp = index > 0;
            var canMoveDown = index < PortraitDraft.SelectedColumns.Count - 1;

            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "id", GetPortraitItemId("row", column.ColumnId));
            builder.AddAttribute(114, "class", "view-dialog-grid-portrait-field-row");
            builder.AddAttribute(115, "role", "listitem");
            // Keying by ColumnId makes Blazor move a row's elements and captured button with its
            // column when the order changes, instead of reusing them for another column.
            builder.SetKey(column.ColumnId);

            builder.OpenElement(116, "span");
            builder.AddAttribute(117, "class", "view-dialog-grid-portrait-field-label");
            if (!string.IsNullOrWhiteSpace(column.Image))
            {
                builder.OpenElement(118, "img");
                builder.AddAttribute(119, "width", "16");
                builder.AddAttribute(120, "height", "16");
                builder.AddAttribute(121, "src", column.Image);
                builder.AddAttribute(122, "alt");
                builder.AddAttribute(123, "aria-hidden", "true");
                builder.CloseElement();
            }

            builder.AddContent(124, column.SettingsDisplayValue);
            builder.CloseElement();

            builder.OpenElement(126, "div");
            builder.AddAttribute(127, "class", "view-dialog-grid-portrait-field-actions");

            builder.OpenComponent<TelerikButton>(128);
            builder.AddComponentParameter(129, "Id", GetPortraitItemId("properties", column.ColumnId));
            builder.AddComponentParameter(130, "Enabled", !IsDispatching);
            builder.AddComponentParameter(131, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectPortraitColumnAsync(column)));
            builder.AddComponentParameter(132, "ChildContent", (RenderFragment)(content => content.AddContent(133, "Eigenschaften")));
            // This capture is what fills _portraitPropertyButtons. A row is only found for
            // refocusing after it has rendered at least once.
            builder.AddComponentReferenceCapture(134, value => _portraitPropertyButtons[column.ColumnId] = (TelerikButton)value);
            builder.CloseComponent();

            builder.OpenComponent<TelerikButton>(136);
            builder.AddComponentParameter(137, "Id", GetPortraitItemId("up", column.ColumnId));
            builder.AddComponentParameter(138, "Enabled", canMoveUp && !IsDispatching);
            builder.AddComponentParameter(139, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MovePortraitColumnAsync(column.ColumnId, -1)));
            builder.AddComponentParameter(140, "ChildContent", (RenderFragment)(content => content.AddContent(141, "Nach oben")));
            builder.CloseComponent();

            builder.OpenComponent<TelerikButton>(143);
            builder.AddComponentParameter(144, "Id", GetPortraitItemId("down", column.ColumnId));
            builder.AddComponentParameter(145, "Enabled", canMoveDown && !IsDispatching);
            builder.AddComponentParameter(146, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MovePortraitColumnAsync(column.ColumnId, 1)));
            builder.AddComponentParameter(147, "ChildContent", (RenderFragment)(content => content.AddContent(148, "Nach unten")));
            builder.CloseComponent();

            builder.OpenComponent<TelerikButton>(150);
            builder.AddComponentParameter(151, "Id", GetPortraitItemId("remove", column.ColumnId));
            builder.AddComponentParameter(152, "Enabled", !IsDispatching);
            builder.AddComponentParameter(153, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemovePortraitColumnAsync(column.ColumnId)));
            builder.AddComponentParameter(154, "ChildContent", (RenderFragment)(content => content.AddContent(155, "Entfernen")));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The fields shown depend on the runtime type of ColumnProperty. An EmptyColumnProperty shows
    /// only ColumnName and DisplayName, while Date, Lookup and Text editors each add their own
    /// fields.
    /// </summary>
    private void BuildColumnPropertiesTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(160, "section");
        builder.AddAttribute(161, "tabindex", "-1");
        builder.AddElementReferenceCapture(162, value => _portraitPropertiesEditor = value);
        builder.OpenComponent<TelerikForm>(163);
        builder.AddComponentParameter(164, "Model", ColumnProperty);
        builder.AddComponentParameter(165, "Orientation", CompactLayout ? FormOrientation.Vertical : FormOrientation.Horizontal);
        builder.AddComponentParameter(166, "FormItems", (RenderFragment)(items =>
        {
            items.OpenElement(167, "div");
            AddFormItem(items, 168, "ColumnName");
            AddFormItem(items, 171, "DisplayName");
            items.CloseElement();

            // Only typed editors built in SelectedItemsChangedEvent reach this branch. ShowSum and
            // SumFunc appear only for text columns.
            if (ColumnProperty is not EmptyColumnProperty)
            {
                AddFormItem(items, 173, "UserDisplayName");
                if (ColumnProperty is DateColumnProperty)
                {
                    AddFormItem(items, 175, "DateTimeFormat");
                }

                if (ColumnProperty is LookupColumnProperty)
                {
                    AddFormItem(items, 177, "LookupFormat");
                }

                if (ColumnProperty is TextColumnProperty)
                {
                    AddFormItem(items, 179, "Multiline");
                }

                AddFormItem(items, 181, "Width");
                AddFormItem(items, 184, "AutoSize");
                AddFormItem(items, 187, "HideWhenGrouped");
                AddFormItem(items, 190, "GroupInterval");
                AddFormItem(items, 193, "Align");
                if (ColumnProperty is TextColumnProperty)
                {
                    AddFormItem(items, 195, "ShowSum");
                    AddFormItem(items, 198, "SumFunc");
                }
            }
        }));
        // The form has no submit buttons. Values flow out through PropertyChanged on
        // ColumnProperty, and saving is started by the owning dialog.
        builder.AddComponentParameter(200, "FormButtons", (RenderFragment)(_ => { }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Every field here is bound to the single ViewProperty instance. Its PropertyChanged handler
    /// either updates labels or records changed options.
    /// </summary>
    private void BuildViewPropertiesTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(206, "section");
        builder.AddAttribute(207, "tabindex", "-1");
        builder.AddElementReferenceCapture(208, value => _viewPropertiesEditor = value);
        builder.OpenComponent<TelerikForm>(209);
        builder.AddComponentParameter(210, "Model", ViewProperty);
        builder.AddComponentParameter(211, "Orientation", CompactLayout ? FormOrientation.Vertical : FormOrientation.Horizontal);
        builder.AddComponentParameter(212, "FormItems", (RenderFragment)(items =>
        {
            AddFormItem(items, 213, "ShowFilter");
            AddFormItem(items, 216, "ShowGrouping");
            AddFormItem(items, 219, "ShowGridFilter");
            AddFormItem(items, 222, "ShowDisplayFields");
            AddFormItem(items, 225, "ShowParentInLinkList");
            AddFormItem(items, 228, "ShowClassIcons");
            AddFormItem(items, 231, "ShowDocStatus");
            AddFormItem(items, 234, "ShowOnlyValid");
            AddFormItem(items, 237, "ShowOnlyNewestVersion");
            AddFormItem(items, 240, "AutoSizeGrid");
            AddFormItem(items, 243, "NaturalSort");
            AddFormItem(items, 246, "SaveLastSelection");
        }));
        builder.AddComponentParameter(248, "FormButtons", (RenderFragment)(_ => { }));
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Each item uses sequence and sequence + 1. Callers therefore space their sequence numbers at
    /// least two apart, for example 168 then 171.
    /// </summary>
    private static void AddFormItem(RenderTreeBuilder builder, int sequence, string field)
    {
        builder.OpenComponent<FormItem>(sequence);
        builder.AddComponentParameter(sequence + 1, "Field", field);
        builder.CloseComponent();
    }

    /// <summary>Returns whether the open column picker consumes an Escape request.</summary>
    /// <returns><see langword="true"/> when this editor owns an open picker; otherwise <see langword="false"/>.</returns>
    internal Task<bool> HandleEscapeAsync()
    {
        // Escape is consumed only while the picker is open and no save is dispatching. In that
        // case the pending marks are cancelled and true is returned; otherwise false lets the
        // caller handle the key.
        return _portraitPickerVisible && !IsDispatching
            ? HandlePickerEscapeAsync()
            : Task.FromResult(false);
    }

    private async Task<bool> HandlePickerEscapeAsync()
    {
        await CancelPortraitPendingAsync();
        return true;
    }

    /// <summary>
    /// Opening the picker does not change any column list. It switches to the Columns tab and bumps
    /// the focus version so the picker can take focus.
    /// </summary>
    private Task OpenPortraitPickerAsync()
    {
        if (IsDispatching)
        {
            return Task.CompletedTask;
        }

        _logicalTab = GridViewSettingsLogicalTab.Columns;
        _portraitPickerVisible = true;
        _portraitPickerFocusRequestVersion++;
        return Task.CompletedTask;
    }

    /// <summary>Updates only the unsaved picker draft; selected columns and saved state stay unchanged.</summary>
    /// <param name="columnId">Identifies the available column whose unsaved picker mark is toggled.</param>
    /// <returns>A task that represents the completed state update.</returns>
    private Task TogglePortraitPendingAsync(string columnId)
    {
        // During a dispatch the mark is not toggled, and the returned task is still completed.
        if (!IsDispatching)
        {
            ApplyPortraitDraft(PortraitDraft.TogglePending(columnId));
        }

        return Task.CompletedTask;
    }

    /// <summary>Commits the unsaved picker draft and returns focus to the durable Spalten controls.</summary>
    /// <returns>A task that represents the completed state update.</returns>
    private Task CommitPortraitPendingAsync()
    {
        if (IsDispatching)
        {
            return Task.CompletedTask;
        }

        // The first pending id is read before the commit replaces the draft. After the commit that
        // column is selected, so the next render focuses its property button.
        var addedColumnId = PortraitDraft.PendingColumnIds.FirstOrDefault();
        ApplyPortraitDraft(PortraitDraft.CommitPending());
        _portraitPickerVisible = false;
        _portraitFocusColumnId = addedColumnId;
        return Task.CompletedTask;
    }

    /// <summary>Discards the unsaved picker draft and returns focus to the durable Spalten controls.</summary>
    /// <returns>A task that represents the completed state update.</returns>
    private Task CancelPortraitPendingAsync()
    {
        if (IsDispatching)
        {
            return Task.CompletedTask;
        }

        // Cancelling rebuilds the draft without pending marks and asks for focus on the button
        // that opened the picker.
        ApplyPortraitDraft(PortraitDraft.CancelPending());
        _portraitPickerVisible = false;
        _focusPortraitPickerOpener = true;
        return Task.CompletedTask;
    }

    private async Task RemovePortraitColumnAsync(string columnId)
    {
        if (IsDispatching)
        {
            return;
        }

        // The position is found before removal, so a neighbour can be chosen afterwards. A column
        // id that is not selected throws instead of being ignored.
        var removedIndex = PortraitDraft.SelectedColumns.ToList().FindIndex(column => string.Equals(column.ColumnId, columnId, StringComparison.Ordinal));
        if (removedIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(columnId), "The column is not selected.");
        }

        var removal = PortraitDraft.Remove(columnId);
        ApplyPortraitDraft(removal);
        _portraitPropertyButtons.Remove(columnId);
        ClearPortraitColumnProperty(columnId);

        // Focus moves to the row that now takes the removed position, or else to the one before
        // it. If 3 rows remain after removing index 3, index 3 is empty and index 2 is chosen; if
        // none remain, focus goes to the opener.
        var focusColumn = removal.SelectedColumns.ElementAtOrDefault(removedIndex) ?? removal.SelectedColumns.ElementAtOrDefault(removedIndex - 1);
        _portraitFocusColumnId = focusColumn?.ColumnId;
        // When no column is left, the property editor is reset to empty and pending column edits
        // are cleared, because no column can receive them any more.
        _focusPortraitPickerOpener = focusColumn is null;
        if (focusColumn is null)
        {
            SelectedUsedItems = Array.Empty<GridColumnModel>();
            ColumnProperty = new EmptyColumnProperty();
            _changedColumnProperties.Clear();
        }
        else
        {
            // The neighbour's properties are loaded so that the Properties tab never shows the
            // removed column.
            await SelectedItemsChangedEvent([focusColumn]);
        }
    }

    /// <summary>
    /// An offset of -1 moves a column up and 1 moves it down; the draft performs the move. Focus
    /// then follows the moved column to its new row through its property button.
    /// </summary>
    private Task MovePortraitColumnAsync(string columnId, int offset)
    {
        if (IsDispatching)
        {
            return Task.CompletedTask;
        }

        ApplyPortraitDraft(PortraitDraft.Move(columnId, offset));
        _portraitFocusColumnId = columnId;
        return Task.CompletedTask;
    }

    /// <summary>
    /// The properties are loaded first and only then is the Properties tab chosen. The requested
    /// focus then lands on a form that already shows this column.
    /// </summary>
    private async Task SelectPortraitColumnAsync(GridColumnModel column)
    {
        if (IsDispatching)
        {
            return;
        }

        await SelectedItemsChangedEvent([column]);
        _logicalTab = GridViewSettingsLogicalTab.Properties;
        _focusPortraitPropertiesEditor = true;
    }

    /// <summary>
    /// Copies a draft result back into the shared collections, so the desktop list boxes and the
    /// compact rows always show the same selection. The available columns are re-sorted by label
    /// here.
    /// </summary>
    private void ApplyPortraitDraft(GridViewSettingsPortraitDraft draft)
    {
        UsedItems = draft.SelectedColumns;
        UnUsedItems = Sort(draft.AvailableColumns.ToList());
        _portraitPendingColumnIds = draft.PendingColumnIds;
        RefreshPortraitDraft();
    }

    /// <summary>
    /// Pending marks whose column is no longer available are dropped, for example after it was
    /// added by drag. The draft is then rebuilt from the current collections. Every handler that
    /// changes UsedItems or UnUsedItems calls this.
    /// </summary>
    private void RefreshPortraitDraft()
    {
        _portraitPendingColumnIds = GridViewSettingsPortraitDraft.RetainPendingAvailable(UnUsedItems, _portraitPendingColumnIds);
        _portraitDraft = GridViewSettingsPortraitDraft.Create(UsedItems, UnUsedItems, _portraitPendingColumnIds);
    }

    /// <summary>
    /// Clears the editor only if it belongs to the given column, so removing another column leaves
    /// the current editor alone.
    /// </summary>
    private void ClearPortraitColumnProperty(string columnId)
    {
        if (SelectedUsedItems.Any(column => string.Equals(column.ColumnId, columnId, StringComparison.Ordinal)))
        {
            SelectedUsedItems = Array.Empty<GridColumnModel>();
            ColumnProperty = new EmptyColumnProperty();
        }
    }

    /// <summary>
    /// Builds a key from class id, column name and projection id that does not depend on the random
    /// projection id. A column with no projection id in class 7 named Title gives "7", U+001F,
    /// "Title", U+001F and an empty tail.
    /// </summary>
    private string GetStableColumnIdentity(GridColumnModel column)
    {
        if (!_columns.TryGetValue(column.ColumnId, out var gridColumn))
        {
            throw new InvalidOperationException("Every grid projection must map to its full column settings.");
        }

        // The unit separator U+001F sits between the parts, so values such as "1"+"23" and
        // "12"+"3" cannot produce the same key.
        return string.Concat(
            column.ClassId.ToString(CultureInfo.InvariantCulture),
            "\u001f",
            column.ColumnName,
            "\u001f",
            gridColumn.ProjectionId ?? string.Empty);
    }

    /// <summary>
    /// For kind "up", this gives the component id, "-up-" and the column id, which makes each row
    /// button's id unique.
    /// </summary>
    private string GetPortraitItemId(string kind, string columnId) => $"{_componentId}-{kind}-{columnId}";

    /// <summary>
    /// Supplies the class manager that BindAuthoritativeValuesAsync, EnrichColumnsAsync and
    /// SelectedItemsChangedEvent use for metadata lookups, and the state passed to MenuLoader for
    /// icons.
    /// </summary>
    [Inject]
    private IAccountManagement StateProvider { get; set; } = null!;

    /// <summary>
    /// Passed to MenuLoader.GetImageUrl to build the 16 pixel class icon URLs shown in both
    /// layouts.
    /// </summary>
    [Inject]
    private IImageCacheService ImageCacheService { get; set; } = null!;

    [Inject]
    private IHelperService HelperService { get; set; } = null!;

    [Inject]
    private ICameraService CameraService { get; set; } = null!;

    [Inject]
    private SplashScreenHandler Splash { get; set; } = null!;

    [Inject]
    private MemoryLogger Logger { get; set; } = null!;

    [Inject]
    private ThemeFactory ThemesFactory { get; set; } = null!;

    [Inject]
    private PririDex.SharedComponents.Application.MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = null!;

    [Inject]
    private OptionsWindowHandler OptionsWindowHandling { get; set; } = null!;

    [Inject]
    private ClipboardService ClipboardService { get; set; } = null!;

    [Inject]
    private BasicObjectManager Bom { get; set; } = null!;

    [Inject]
    private ISeltavanClientClient SeltavanClient { get; set; } = null!;

    /// <summary>
    /// Its runtime type selects the fields of the properties form. The change handler is attached
    /// only to typed editors and detached before the next one replaces it.
    /// </summary>
    private ColumnProperty ColumnProperty { get; set; } = new EmptyColumnProperty();
    /// <summary>
    /// One instance lives for the whole component. BindViewProperties fills it, and its handler is
    /// detached before being attached again so that a repeat binding does not subscribe twice.
    /// </summary>
    private ViewSettings ViewProperty { get; set; } = new ViewSettings();

    /// <summary>
    /// The selected columns in display order. This order becomes the saved column Index in
    /// CreateSaveValues.
    /// </summary>
    private IEnumerable<GridColumnModel> UsedItems { get; set; } = new List<GridColumnModel>();
    /// <summary>
    /// The available columns, kept sorted by display label.
    /// </summary>
    private IEnumerable<GridColumnModel> UnUsedItems { get; set; } = new List<GridColumnModel>();
    /// <summary>
    /// Telerik selection of the available list, used only by its transfer tools.
    /// </summary>
    private IEnumerable<GridColumnModel> SelectedUnUsedItems { get; set; } = new List<GridColumnModel>();
    /// <summary>
    /// Selection of the used list. Only the first item drives the property editor.
    /// </summary>
    private IEnumerable<GridColumnModel> SelectedUsedItems { get; set; } = new List<GridColumnModel>();

    [Inject]
    private IJSRuntime Js { get; set; } = null!;

    /// <summary>
    /// Maps each random projection id to the column copy it edits. Property edits are written into
    /// these entries, and CreateSaveValues clones them in display order.
    /// </summary>
    private Dictionary<string, GridViewColumn> _columns = new();
    /// <summary>
    /// Names of ColumnProperty properties edited since the current column was selected. Only these
    /// fields are written back, so untouched stored values stay as loaded.
    /// </summary>
    private readonly HashSet<string> _changedColumnProperties = new(StringComparer.Ordinal);
    /// <summary>
    /// Persisted view options whose current value differs from the loaded one. Only these are
    /// applied over the loaded clone when saving.
    /// </summary>
    private readonly HashSet<string> _changedViewOptions = new(StringComparer.Ordinal);

    protected override void OnParametersSet()
    {
        // On a layout switch the other layout's elements leave the render tree, so pending focus
        // intents and captured row buttons no longer apply and are dropped.
        if (_lastCompactLayout is { } previous && previous != CompactLayout)
        {
            _portraitFocusColumnId = null;
            _focusPortraitPickerOpener = false;
            _focusPortraitPropertiesEditor = false;
            _portraitPropertyButtons.Clear();
        }

        _lastCompactLayout = CompactLayout;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Binding runs after rendering and is retried after every render until it succeeds, fails,
        // or is already running. That covers parameters that arrive late.
        if (!_authoritativeValuesBound && !_isBindingAuthoritativeValues && !_bindingFailed)
        {
            await BindAuthoritativeValuesAsync();
        }

        // A validation focus request wins over every compact focus intent. A view-option error
        // moves to the view tab, and a column error opens that column's properties.
        if (_validationFocusRequested && !_isDisposed)
        {
            _validationFocusRequested = false;
            if (_validationViewOptions)
            {
                _logicalTab = GridViewSettingsLogicalTab.View;
                await _viewPropertiesEditor.FocusAsync();
            }
            else if (_validationColumnId is not null
                && UsedItems.FirstOrDefault(item => item.ColumnId == _validationColumnId) is { } invalidColumn)
            {
                await SelectedItemsChangedEvent([invalidColumn]);
                _logicalTab = GridViewSettingsLogicalTab.Properties;
                await _portraitPropertiesEditor.FocusAsync();
            }
            else if (CompactLayout && _portraitOpenPickerButton is not null)
            {
                await _portraitOpenPickerButton.FocusAsync();
            }
            else if (!CompactLayout)
            {
                await _desktopSelectedListContainer.FocusAsync();
            }
        }
        else if (CompactLayout && _logicalTab == GridViewSettingsLogicalTab.Columns && !_portraitPickerVisible && _focusPortraitPickerOpener && _portraitOpenPickerButton is not null)
        {
            _focusPortraitPickerOpener = false;
            await _portraitOpenPickerButton.FocusAsync();
        }
        else if (CompactLayout && _logicalTab == GridViewSettingsLogicalTab.Properties && _focusPortraitPropertiesEditor)
        {
            _focusPortraitPropertiesEditor = false;
            await _portraitPropertiesEditor.FocusAsync();
        }
        else if (CompactLayout && _logicalTab == GridViewSettingsLogicalTab.Columns && !_portraitPickerVisible && _portraitFocusColumnId is not null)
        {
            // Remove and direction changes survive the row replacement because the tracked column id, not Blazor blur order, owns this.
            var focusColumnId = _portraitFocusColumnId;
            _portraitFocusColumnId = null;
            if (_portraitPropertyButtons.TryGetValue(focusColumnId, out var row))
            {
                await row.FocusAsync();
            }
            else if (_portraitOpenPickerButton is not null)
            {
                await _portraitOpenPickerButton.FocusAsync();
            }
        }
        else if (!CompactLayout)
        {
            // A desktop rerender clears stale compact focus intents and keeps focus wherever the user's dialog focus is.
            _portraitFocusColumnId = null;
            _focusPortraitPickerOpener = false;
            _focusPortraitPropertiesEditor = false;
        }

        // Readiness is reported after each render, including the one that finishes binding or sets
        // the failure flag.
        await NotifySaveAvailabilityAsync();

        // Called last, after binding, focus handling and the readiness report.
        await base.OnAfterRenderAsync(firstRender);
    }

    private async Task BindAuthoritativeValuesAsync()
    {
        // Until all three parameters are set, binding returns without setting any flag, so the
        // next render tries again.
        if (AuthoritativeGridValues?.ViewOptions is null || AuthoritativeShowDisplayName is null || OpeningContext is null)
        {
            return;
        }

        // Set before the first await, so renders that happen during the metadata lookups do not
        // start a second binding.
        _isBindingAuthoritativeValues = true;

        try
        {
            // Removes the projections of an earlier failed attempt, because new projections with
            // new ids are created below.
            _columns.Clear();
            // View options and columns are copied, so that edits never reach the shared
            // AuthoritativeGridValues.
            _loadedViewOptions = GridViewDialogDraftState.CloneViewOptions(AuthoritativeGridValues.ViewOptions);
            BindViewProperties(_loadedViewOptions, AuthoritativeShowDisplayName.Value);

            // Used columns come from the loaded values, while available columns start empty and
            // are filled from the view query.
            var result = new GridViewColumnResult
            {
                UsedColumns = AuthoritativeGridValues.Columns.Select(column => column.Clone()).ToList(),
                UnUsedColumns = new List<GridViewColumn>()
            };

            // If extraction reports failure, any available columns it already added are discarded.
            // The editor then offers only the columns that are already used.
            if (!await GridViewColumn.ExtractColumnsFromViewQuery(
                OpeningContext.ViewQuery,
                StateProvider.GetClassManager(),
                result,
                false))
            {
                // Clearing here keeps UnUsedItems empty instead of half filled.
                result.UnUsedColumns.Clear();
            }

            // Class icons and metadata display names are resolved before projections are created,
            // because CreateProjections copies Image and Display into the list rows.
            await EnrichColumnsAsync(result.UsedColumns);
            await EnrichColumnsAsync(result.UnUsedColumns);
            if (_isDisposed)
            {
                return;
            }

            // Projections are created only after enrichment, so their labels use the resolved
            // display names.
            UsedItems = CreateProjections(result.UsedColumns);
            UnUsedItems = Sort(CreateProjections(result.UnUsedColumns));
            RefreshPortraitDraft();
            if (_isDisposed)
            {
                return;
            }

            // The first used column is selected, so the properties form is not empty after
            // loading. With no used columns the editor stays empty.
            var firstColumn = UsedItems.FirstOrDefault();
            if (firstColumn is not null)
            {
                await SelectedItemsChangedEvent([firstColumn]);
            }

            if (_isDisposed)
            {
                return;
            }

            // Detaching first guarantees a single subscription even when binding runs again after
            // a failure.
            ViewProperty.PropertyChanged -= ViewSettingsPropertyChanged;
            ViewProperty.PropertyChanged += ViewSettingsPropertyChanged;
            _authoritativeValuesBound = true;
            _isBindingAuthoritativeValues = false;
            if (!_isDisposed)
            {
                await InvokeAsync(StateHasChanged);
            }
        }
        catch
        {
            // Any exception during binding leaves the component not ready and shows the retry
            // button. After disposal nothing is recorded.
            if (!_isDisposed)
            {
                _bindingFailed = true;
                _validationError = "Die Spalteneinstellungen konnten nicht vorbereitet werden.";
            }
        }
        finally
        {
            // The flag is reset on every path, including the early returns after disposal, so a
            // later binding is not blocked.
            _isBindingAuthoritativeValues = false;
        }
    }

    /// <summary>
    /// Started by the retry button. It clears the failure state and runs binding again.
    /// </summary>
    private async Task RetryAuthoritativeBindingAsync()
    {
        // Retry is refused while a binding is running or a save is dispatching, so two bindings
        // never clear _columns under each other.
        if (_isDisposed || IsDispatching || _isBindingAuthoritativeValues)
        {
            return;
        }

        _bindingFailed = false;
        _validationError = null;
        await BindAuthoritativeValuesAsync();
    }

    /// <summary>
    /// A null option is shown with a default: ShowClassIcons, ShowDocStatus and NaturalSort become
    /// true and the others false. ShowDisplayFields comes from its own parameter and not from the
    /// options. MatchesLoadedEffectiveValue must use the same defaults.
    /// </summary>
    private void BindViewProperties(ViewDialogViewOptions options, bool showDisplayName)
    {
        ViewProperty.ShowFilter = options.ShowFilter ?? false;
        ViewProperty.ShowGrouping = options.ShowGrouping ?? false;
        ViewProperty.ShowGridFilter = options.ShowGridFilter ?? false;
        ViewProperty.ShowDisplayFields = showDisplayName;
        ViewProperty.ShowParentInLinkList = options.ShowParentInLinkList ?? false;
        ViewProperty.ShowClassIcons = options.ShowClassIcons ?? true;
        ViewProperty.ShowDocStatus = options.ShowDocStatus ?? true;
        ViewProperty.ShowOnlyValid = options.ShowOnlyValid ?? false;
        ViewProperty.ShowOnlyNewestVersion = options.ShowOnlyNewestVersion ?? false;
        ViewProperty.AutoSizeGrid = options.AutoSizeGrid ?? false;
        ViewProperty.NaturalSort = options.NaturalSort ?? true;
        ViewProperty.SaveLastSelection = options.SaveLastSelection ?? false;
    }

    /// <summary>
    /// Gives each column the icon of its metadata class. Where the stored caption equals the column
    /// name, it also replaces the caption with the metadata display name.
    /// </summary>
    private async Task EnrichColumnsAsync(IEnumerable<GridViewColumn> columns)
    {
        // Without a class manager, columns keep their stored images and captions.
        var classManager = StateProvider.GetClassManager();
        if (classManager is null)
        {
            return;
        }

        foreach (var column in columns)
        {
            if (_isDisposed)
            {
                return;
            }

            // Columns are looked up one at a time, and disposal is checked around each await so
            // work stops quickly after the dialog closes.
            var metadataClass = await classManager.GetClassAsync(column.ClassId);
            if (_isDisposed)
            {
                return;
            }

            if (metadataClass is null)
            {
                continue;
            }

            column.Image = MenuLoader.GetImageUrl(ImageCacheService, StateProvider, 16, metadataClass.IconOpen);
            // A caption that differs from the column name is treated as user-chosen and kept. With
            // Display "Title" and ColName "Title", the caption is replaced by the metadata name.
            if (!string.Equals(column.ColName, column.Display, StringComparison.Ordinal))
            {
                continue;
            }

            if (classManager.GetColumn(metadataClass, column.ColName) is { } metadataColumn)
            {
                column.Display = metadataColumn.GetDisplayName(metadataClass);
            }
        }
    }

    /// <summary>
    /// Each column becomes a list row under a new random id recorded in _columns. Columns with a
    /// blank name are skipped, so they get no row and are not part of the saved values.
    /// </summary>
    private List<GridColumnModel> CreateProjections(IEnumerable<GridViewColumn> columns)
    {
        var projections = new List<GridColumnModel>();
        foreach (var column in columns)
        {
            if (string.IsNullOrWhiteSpace(column.ColName))
            {
                continue;
            }

            // A random id instead of class and name lets the lists hold two entries with the same
            // name. Duplicates are caught later by the FieldName check in ValidateSelectedColumns.
            var columnId = Guid.NewGuid().ToString("N");
            _columns.Add(columnId, column);
            // An empty caption falls back to the column name. With Display "" and ColName
            // "Amount", both labels read "Amount".
            var displayName = string.IsNullOrWhiteSpace(column.Display) ? column.ColName : column.Display;
            projections.Add(new GridColumnModel
            {
                ClassId = column.ClassId,
                ColumnName = column.ColName,
                DisplayValue = displayName,
                ColumnId = columnId,
                SettingsDisplayValue = ViewProperty.ShowDisplayFields ? displayName : column.ColName,
                Image = column.Image
            });
        }

        return projections;
    }

    /// <summary>
    /// Reacts to edits in the view properties form. The display-field switch relabels the lists,
    /// and persisted options are recorded as changed or unchanged.
    /// </summary>
    private void ViewSettingsPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Changes during a dispatch or after disposal are ignored, and so is a notification
        // without a property name.
        if (_isDisposed || IsDispatching || string.IsNullOrWhiteSpace(args.PropertyName))
        {
            return;
        }

        // ShowDisplayFields only switches every row between its display value and column name. It
        // is not part of the change set, because CreateSaveValues returns it separately.
        if (args.PropertyName == nameof(PririDex.SharedComponents.DisplaySettings.View.ViewSettings.ShowDisplayFields))
        {
            foreach (var column in UsedItems.Concat(UnUsedItems))
            {
                column.SettingsDisplayValue = ViewProperty.ShowDisplayFields ? column.DisplayValue : column.ColumnName;
            }

            // New list instances are assigned, so the list boxes get new Data references.
            // Available rows are re-sorted because their labels changed.
            UsedItems = UsedItems.ToList();
            UnUsedItems = Sort(UnUsedItems.ToList());
            RefreshPortraitDraft();
            StateHasChanged();
            return;
        }

        // Only the eleven persisted options are tracked. ApplyChangedViewOption handles exactly
        // these names, so the two lists must stay in step.
        if (!IsPersistedViewOption(args.PropertyName))
        {
            return;
        }

        // Changing an option back removes it from the set. With ShowClassIcons loaded as null,
        // unchecking and then checking again matches the default true, so nothing is written.
        if (MatchesLoadedEffectiveValue(args.PropertyName))
        {
            _changedViewOptions.Remove(args.PropertyName);
        }
        else
        {
            _changedViewOptions.Add(args.PropertyName);
        }
    }

    /// <summary>
    /// Ready means bound once and not rebinding, failed or disposed. The owner is told about this
    /// value through NotifySaveAvailabilityAsync.
    /// </summary>
    internal bool IsReady => _authoritativeValuesBound
        && !_isBindingAuthoritativeValues
        && !_bindingFailed
        && !_isDisposed;

    /// <summary>
    /// Returns null and stores an error plus a focus target when the editor is not bound or
    /// validation fails. The next render shows the alert and moves focus.
    /// </summary>
    internal GridViewDialogEditorValues? CreateSaveValues()
    {
        // No focus target is set here, so OnAfterRenderAsync falls back to the opener or the
        // desktop list.
        if (!_authoritativeValuesBound || _loadedViewOptions is null)
        {
            _validationError = "Die Spalteneinstellungen sind noch nicht bereit.";
            _validationFocusRequested = true;
            return null;
        }

        // The visible editor's pending changes are written into their _columns entry first, so
        // validation and the copies see them.
        SaveChangesToColumn();
        if (!ValidateSelectedColumns(out var validationError, out var invalidColumnId, out var invalidViewOptions))
        {
            _validationError = validationError;
            _validationColumnId = invalidColumnId;
            _validationViewOptions = invalidViewOptions;
            _validationFocusRequested = true;
            return null;
        }

        _validationError = null;
        _validationColumnId = null;
        _validationViewOptions = false;

        // Copies are taken again at save time, so the returned values share no instances with the
        // editor.
        var values = new List<GridViewColumn>();
        foreach (var item in UsedItems)
        {
            // A row without an entry in _columns makes the whole result null.
            if (!_columns.TryGetValue(item.ColumnId, out var authorityAtSave))
            {
                return null;
            }

            var column = authorityAtSave.Clone();
            // Index is renumbered from the display order: the third row gets 2, whatever its
            // loaded index was.
            column.Index = values.Count;
            values.Add(column);
        }

        return new GridViewDialogEditorValues(values, CreateCurrentViewOptions(), ViewProperty.ShowDisplayFields);
    }

    /// <summary>
    /// Checks the column count, each column's stored settings and the completeness of the filter
    /// options. The first problem found is returned with the column or view section to focus.
    /// </summary>
    private bool ValidateSelectedColumns(out string error, out string? invalidColumnId, out bool invalidViewOptions)
    {
        invalidColumnId = null;
        invalidViewOptions = false;
        // More than 256 used columns fails before any column is checked, and focus goes to the
        // first column.
        if (UsedItems.Count() > 256)
        {
            error = "Es dürfen höchstens 256 Spalten gespeichert werden.";
            invalidColumnId = UsedItems.FirstOrDefault()?.ColumnId;
            return false;
        }

        var fieldNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in UsedItems)
        {
            // A column fails when it has no entry, a class id of zero or less, a blank name, a
            // FieldName already seen (ordinal), or text that is too long or not valid XML.
            if (!_columns.TryGetValue(item.ColumnId, out var column)
                || column.ClassId <= 0
                || string.IsNullOrWhiteSpace(column.ColName)
                || !fieldNames.Add(column.FieldName)
                || !IsBoundedGridColumn(column))
            {
                error = $"Die Spalte „{item.SettingsDisplayValue ?? item.ColumnName}“ enthält ungültige Einstellungen.";
                invalidColumnId = item.ColumnId;
                return false;
            }
        }

        // When columns exist and any of the filter, grouping or grid-filter options loaded as
        // null, all three must have been edited. If ShowFilter loaded as null and only
        // ShowGrouping was edited, saving fails.
        if (UsedItems.Any()
            && (_loadedViewOptions?.ShowFilter is null
                || _loadedViewOptions.ShowGrouping is null
                || _loadedViewOptions.ShowGridFilter is null)
            && (!_changedViewOptions.Contains(nameof(ViewSettings.ShowFilter))
                || !_changedViewOptions.Contains(nameof(ViewSettings.ShowGrouping))
                || !_changedViewOptions.Contains(nameof(ViewSettings.ShowGridFilter))))
        {
            error = "Filter-, Gruppen- und Rasterfiltereinstellungen müssen vollständig geladen sein.";
            invalidViewOptions = true;
            return false;
        }

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Each text field has its own length limit, for example 1024 for Display and 4096 for Image.
    /// Null fields pass.
    /// </summary>
    private static bool IsBoundedGridColumn(GridViewColumn column) =>
        IsBoundedXmlText(column.Display, 1024)
        && IsBoundedXmlText(column.TextAlign, 16)
        && IsBoundedXmlText(column.Width, 16)
        && IsBoundedXmlText(column.IndicatorColor, 16)
        && IsBoundedXmlText(column.DateTimeFormat, 255)
        && IsBoundedXmlText(column.OpenLinkList, 16)
        && IsBoundedXmlText(column.SumColumn, 16)
        && IsBoundedXmlText(column.GroupInterval, 255)
        && IsBoundedXmlText(column.HideWhenGrouped, 16)
        && IsBoundedXmlText(column.FilterUnread, 16)
        && IsBoundedXmlText(column.FilterDelete, 16)
        && IsBoundedXmlText(column.MultiLine, 16)
        && IsBoundedXmlText(column.ComboFilter, 16)
        && IsBoundedXmlText(column.ComboFilterSort, 16)
        && IsBoundedXmlText(column.AggFunc, 16)
        && IsBoundedXmlText(column.AutoSizeColumn, 16)
        && IsBoundedXmlText(column.ProjectionId, 255)
        && IsBoundedXmlText(column.Image, 4096);

    /// <summary>
    /// Null always passes. Otherwise the length in UTF-16 code units must not exceed the limit, and
    /// every character must be allowed in XML.
    /// </summary>
    private static bool IsBoundedXmlText(string? value, int maximumLength)
    {
        if (value is null)
        {
            return true;
        }

        if (value.Length > maximumLength)
        {
            return false;
        }

        // XmlConvert.VerifyXmlChars throws XmlException on a character that XML does not allow,
        // such as U+0001. That exception is turned into false.
        try
        {
            System.Xml.XmlConvert.VerifyXmlChars(value);
            return true;
        }
        catch (System.Xml.XmlException)
        {
            return false;
        }
    }

    /// <summary>
    /// Starts from the loaded clone and applies only changed names. Options the user never touched
    /// keep their loaded value, including null.
    /// </summary>
    private ViewDialogViewOptions CreateCurrentViewOptions()
    {
        var options = GridViewDialogDraftState.CloneViewOptions(_loadedViewOptions);
        foreach (var propertyName in _changedViewOptions)
        {
            ApplyChangedViewOption(options, propertyName);
        }

        return options;
    }

    /// <summary>
    /// Compares against the same null defaults as BindViewProperties, except that a null filter,
    /// grouping or grid-filter value never matches. Returning an option to its
    /// loaded value removes it from the change set, so it is not written. Names not listed here
    /// count as unchanged.
    /// </summary>
    private bool MatchesLoadedEffectiveValue(string propertyName) => propertyName switch
    {
        nameof(ViewSettings.ShowFilter) => ViewProperty.ShowFilter == _loadedViewOptions!.ShowFilter,
        nameof(ViewSettings.ShowGrouping) => ViewProperty.ShowGrouping == _loadedViewOptions!.ShowGrouping,
        nameof(ViewSettings.ShowGridFilter) => ViewProperty.ShowGridFilter == _loadedViewOptions!.ShowGridFilter,
        nameof(ViewSettings.ShowParentInLinkList) => ViewProperty.ShowParentInLinkList == (_loadedViewOptions!.ShowParentInLinkList ?? false),
        nameof(ViewSettings.ShowClassIcons) => ViewProperty.ShowClassIcons == (_loadedViewOptions!.ShowClassIcons ?? true),
        nameof(ViewSettings.ShowDocStatus) => ViewProperty.ShowDocStatus == (_loadedViewOptions!.ShowDocStatus ?? true),
        nameof(ViewSettings.ShowOnlyValid) => ViewProperty.ShowOnlyValid == (_loadedViewOptions!.ShowOnlyValid ?? false),
        nameof(ViewSettings.ShowOnlyNewestVersion) => ViewProperty.ShowOnlyNewestVersion == (_loadedViewOptions!.ShowOnlyNewestVersion ?? false),
        nameof(ViewSettings.AutoSizeGrid) => ViewProperty.AutoSizeGrid == (_loadedViewOptions!.AutoSizeGrid ?? false),
        nameof(ViewSettings.NaturalSort) => ViewProperty.NaturalSort == (_loadedViewOptions!.NaturalSort ?? true),
        nameof(ViewSettings.SaveLastSelection) => ViewProperty.SaveLastSelection == (_loadedViewOptions!.SaveLastSelection ?? false),
        _ => true
    };

    /// <summary>
    /// ShowDisplayFields is not listed, because ViewSettingsPropertyChanged handles it earlier and
    /// saves it separately.
    /// </summary>
    private static bool IsPersistedViewOption(string propertyName) => propertyName is
        nameof(ViewSettings.ShowFilter) or
        nameof(ViewSettings.ShowGrouping) or
        nameof(ViewSettings.AutoSizeGrid) or
        nameof(ViewSettings.ShowGridFilter) or
        nameof(ViewSettings.ShowClassIcons) or
        nameof(ViewSettings.ShowParentInLinkList) or
        nameof(ViewSettings.ShowDocStatus) or
        nameof(ViewSettings.ShowOnlyValid) or
        nameof(ViewSettings.ShowOnlyNewestVersion) or
        nameof(ViewSettings.NaturalSort) or
        nameof(ViewSettings.SaveLastSelection);

    /// <summary>
    /// Copies one edited option from ViewProperty into the options being saved. The throwing
    /// default is reached only by a name that IsPersistedViewOption does not list.
    /// </summary>
    private void ApplyChangedViewOption(ViewDialogViewOptions options, string propertyName)
    {
        switch (propertyName)
        {
            case nameof(ViewSettings.ShowFilter):
                options.ShowFilter = ViewProperty.ShowFilter;
                break;
            case nameof(ViewSettings.ShowGrouping):
                options.ShowGrouping = ViewProperty.ShowGrouping;
                break;
            case nameof(ViewSettings.ShowGridFilter):
                options.ShowGridFilter = ViewProperty.ShowGridFilter;
                break;
            case nameof(ViewSettings.ShowParentInLinkList):
                options.ShowParentInLinkList = ViewProperty.ShowParentInLinkList;
                break;
            case nameof(ViewSettings.ShowClassIcons):
                options.ShowClassIcons = ViewProperty.ShowClassIcons;
                break;
            case nameof(ViewSettings.ShowDocStatus):
                options.ShowDocStatus = ViewProperty.ShowDocStatus;
                break;
            case nameof(ViewSettings.ShowOnlyValid):
                options.ShowOnlyValid = ViewProperty.ShowOnlyValid;
                break;
            case nameof(ViewSettings.ShowOnlyNewestVersion):
                options.ShowOnlyNewestVersion = ViewProperty.ShowOnlyNewestVersion;
                break;
            case nameof(ViewSettings.AutoSizeGrid):
                options.AutoSizeGrid = ViewProperty.AutoSizeGrid;
                break;
            case nameof(ViewSettings.NaturalSort):
                options.NaturalSort = ViewProperty.NaturalSort;
                break;
            case nameof(ViewSettings.SaveLastSelection):
                options.SaveLastSelection = ViewProperty.SaveLastSelection;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(propertyName));
        }
    }

    /// <summary>
    /// Rebuilds the property editor for the first selected used column. Because edits are written
    /// back as they happen, clearing the change set here loses nothing from the previous column.
    /// </summary>
    private async Task SelectedItemsChangedEvent(IEnumerable<GridColumnModel> obj)
    {
        if (_isDisposed || IsDispatching)
        {
            return;
        }

        // Telerik treats the observable property as the rendered selection.  The generation
        // prevents a slow metadata lookup from assigning an obsolete projection after a newer drop.
        var selectionGeneration = ++_selectionGeneration;
        // The selection is copied once, so later changes to the caller's sequence do not affect
        // it.
        var selectedItems = obj.ToList();
        SelectedUsedItems = selectedItems;
        _changedColumnProperties.Clear();

        // An empty selection detaches the handler from the old typed editor and shows the empty
        // editor.
        if (selectedItems.Count == 0)
        {
            if (ColumnProperty is not EmptyColumnProperty)
            {
                ColumnProperty.PropertyChanged -= ColumnPropertyOnPropertyChanged;
            }

            ColumnProperty = new EmptyColumnProperty();
            await InvokeAsync(StateHasChanged);
            return;
        }

        // Only the first selected item is edited. A row without an entry in _columns leaves the
        // editor as it was.
        if (_columns.ContainsKey(selectedItems[0].ColumnId))
        {
            var cm = StateProvider.GetClassManager();
            if (cm != null)
            {
                var gvc = _columns[selectedItems[0].ColumnId];
                var c = await cm.GetClassAsync(gvc.ClassId);
                // After the class lookup, a newer selection, disposal or a started dispatch
                // discards this result.
                if (_isDisposed || IsDispatching || selectionGeneration != _selectionGeneration)
                {
                    return;
                }

                if (null != c)
                {
                    // If the class or column metadata cannot be found, no new editor is built.
                    var e = cm.GetColumn(c, gvc.ColName);
                    if (e != null)
                    {
                        if (ColumnProperty is not EmptyColumnProperty)
                        {
                            ColumnProperty.PropertyChanged -= ColumnPropertyOnPropertyChanged;
                        }

                        // Date
                        if (e.GetInternalColumnType() == typeof(DateTime))
                        {
                            // A column whose internal type is DateTime gets the date editor. A
                            // LookupTable column gets the lookup editor, and every other column
                            // gets the text editor.
                            ColumnProperty = new DateColumnProperty();
                            if (!string.IsNullOrWhiteSpace(gvc.DateTimeFormat))
                            {
                                try
                                {
                                    // The stored format is matched against DateTimeFormat members
                                    // by their Description attribute. A stored "dd.MM.yyyy"
                                    // selects the member whose description is "Format:dd.MM.yyyy",
                                    // and no match keeps the editor's default.
                                    var names = Enum.GetNames(typeof(DateTimeFormat));
                                    var type = typeof(DateTimeFormat);
                                    foreach (var name in names)
                                    {
                                        var fi = type.GetField(name);
                                        if (fi == null)
                                        {
                                            continue;
                                        }

                                        var attribute = Attribute.GetCustomAttribute(fi, typeof(DescriptionAttribute)) as DescriptionAttribute;
                                        if (attribute != null && attribute.Description == "Format:" + gvc.DateTimeFormat)
                                        {
                                            ((DateColumnProperty)ColumnProperty).DateTimeFormat = (DateTimeFormat)Enum.Parse(type, name);
                                            break;
                                        }
                                    }
                                }
                                catch
                                {
                                }
                            }
                        }
                        // Lookup
                        else if (e.GetColumnType() is AttributeType.LookupTable)
                        {
                            ColumnProperty = new LookupColumnProperty();
                            if (!string.IsNullOrWhiteSpace(gvc.IndicatorColor))
                            {
                                // "1" maps to IconAndText and "2" to Icon. Any other value, or
                                // none, shows Text. SaveChangesToColumn writes back "1", "2" and
                                // "0" for Text.
                                if (gvc.IndicatorColor == "1")
                                {
                                    ((LookupColumnProperty)ColumnProperty).LookupFormat = LookupIconEnum.IconAndText;
                                }
                                else if (gvc.IndicatorColor == "2")
                                {
                                    ((LookupColumnProperty)ColumnProperty).LookupFormat = LookupIconEnum.Icon;
                                }
                                else
                                {
                                    ((LookupColumnProperty)ColumnProperty).LookupFormat = LookupIconEnum.Text;
                                }
                            }
                            else
                            {
                                ((LookupColumnProperty)ColumnProperty).LookupFormat = LookupIconEnum.Text;
                            }
                        } // Text
                        else
                        {
                            ColumnProperty = new TextColumnProperty();
                            // Only the exact value "1" turns Multiline on.
                            if (!string.IsNullOrWhiteSpace(gvc.MultiLine) && "1" == gvc.MultiLine)
                            {
                                ((TextColumnProperty)ColumnProperty).Multiline = true;
                            }

                            if (!string.IsNullOrWhiteSpace(gvc.SumColumn))
                            {
                                ((TextColumnProperty)ColumnProperty).ShowSum = "1" == gvc.SumColumn;
                            }

                            if (!string.IsNullOrWhiteSpace(gvc.AggFunc))
                            {
                                // A value that cannot be parsed leaves tmpEnum at 0. That is used
                                // only if 0 is a defined SumFuncEnum value, and an undefined
                                // number keeps the default.
                                _ = int.TryParse(gvc.AggFunc, out var tmpEnum);
                                if (Enum.IsDefined(typeof(SumFuncEnum), tmpEnum))
                                {
                                    ((TextColumnProperty)ColumnProperty).SumFunc = (SumFuncEnum)tmpEnum;
                                }
                            }
                        }

                        // The id links the editor to its _columns entry, which is where
                        // SaveChangesToColumn writes.
                        ColumnProperty.Id = selectedItems[0].ColumnId;
                        if (!string.IsNullOrEmpty(gvc.ColName))
                        {
                            ColumnProperty.ColumnName = gvc.ColName;
                        }

                        BindColumnCaptions(ColumnProperty, gvc, e, c);

                        // The stored width is parsed with int.Parse. An empty value keeps the
                        // width of the new editor.
                        if (!string.IsNullOrEmpty(gvc.Width))
                        {
                            ColumnProperty.Width = int.Parse(gvc.Width);
                        }

                        // AutoSize is derived from the width: "-1" gives auto size and "120" gives
                        // a fixed width.
                        ColumnProperty.AutoSize = ColumnProperty.Width <= 0;
                        if (!string.IsNullOrEmpty(gvc.HideWhenGrouped))
                        {
                            ColumnProperty.HideWhenGrouped = "1" == gvc.HideWhenGrouped;
                        }

                        if (!string.IsNullOrWhiteSpace(gvc.TextAlign))
                        {
                            // Alignment and group interval follow the same pattern as AggFunc:
                            // parse, then apply only a defined enum value.
                            _ = int.TryParse(gvc.TextAlign, out var tmpAlign);
                            if (Enum.IsDefined(typeof(AlignEnum), tmpAlign))
                            {
                                ColumnProperty.Align = (AlignEnum)tmpAlign;
                            }
                        }

                        if (!string.IsNullOrWhiteSpace(gvc.GroupInterval))
                        {
                            _ = int.TryParse(gvc.GroupInterval, out var tmpGroupInterval);
                            if (Enum.IsDefined(typeof(GroupIntervalEnum), tmpGroupInterval))
                            {
                                ColumnProperty.GroupInterval = (GroupIntervalEnum)tmpGroupInterval;
                            }
                        }

                        // The handler is attached only after all loaded values are set, so loading
                        // never adds names to _changedColumnProperties.
                        ColumnProperty.PropertyChanged += ColumnPropertyOnPropertyChanged;
                        // The generation is checked again before rendering, in case a newer
                        // selection began while this one ran.
                        if (_isDisposed || IsDispatching || selectionGeneration != _selectionGeneration)
                        {
                            return;
                        }

                        await InvokeAsync(StateHasChanged);
                    }
                }
            }
        }
    }

    /// <summary>Copies authoritative loaded captions without changing the localized display-mode value.</summary>
    /// <param name="columnProperty">Receives the editable localized and user captions.</param>
    /// <param name="gridColumn">Supplies the persisted loaded user caption.</param>
    /// <param name="metadataColumn">Supplies the metadata display-field name.</param>
    /// <param name="metadataClass">Supplies class context for localized metadata.</param>
    internal static void BindColumnCaptions(
        ColumnProperty columnProperty,
        GridViewColumn gridColumn,
        PririDex.Common.Objects.Seltavan.ClassColumn metadataColumn,
        PririDex.Common.Objects.Seltavan.Class metadataClass)
    {
        // The metadata name fills DisplayName. The stored user caption fills UserDisplayName, with
        // null becoming an empty string.
        columnProperty.DisplayName = metadataColumn.GetDisplayName(metadataClass);
        columnProperty.UserDisplayName = gridColumn.Display ?? string.Empty;
    }
    /// <summary>
    /// Writes only the fields named in _changedColumnProperties into the column copy, in its stored
    /// string form. Untouched fields keep their loaded text.
    /// </summary>
    private void SaveChangesToColumn(ColumnProperty columnProperty, GridViewColumn gridColumn)
    {
        if (_changedColumnProperties.Contains(nameof(ColumnProperty.UserDisplayName)))
        {
            gridColumn.Display = columnProperty.UserDisplayName;
        }

        // Width and AutoSize are always written together, since the change handler couples them.
        // With AutoSize on and width -1, the stored values are "-1" and "1".
        if (_changedColumnProperties.Contains(nameof(ColumnProperty.Width)) || _changedColumnProperties.Contains(nameof(ColumnProperty.AutoSize)))
        {
            gridColumn.Width = columnProperty.Width.ToString(CultureInfo.InvariantCulture);
            gridColumn.AutoSizeColumn = columnProperty.AutoSize ? "1" : "0";
        }

        if (_changedColumnProperties.Contains(nameof(ColumnProperty.HideWhenGrouped)))
        {
            gridColumn.HideWhenGrouped = columnProperty.HideWhenGrouped ? "1" : "0";
        }

        if (_changedColumnProperties.Contains(nameof(ColumnProperty.Align)))
        {
            gridColumn.TextAlign = ((int)columnProperty.Align).ToString(CultureInfo.InvariantCulture);
        }

        if (_changedColumnProperties.Contains(nameof(ColumnProperty.GroupInterval)))
        {
            gridColumn.GroupInterval = ((int)columnProperty.GroupInterval).ToString(CultureInfo.InvariantCulture);
        }

        if (columnProperty is LookupColumnProperty lookupColumnProperty && _changedColumnProperties.Contains(nameof(LookupColumnProperty.LookupFormat)))
        {
            // This is the reverse of the mapping in SelectedItemsChangedEvent. Text, or any other
            // value, is stored as "0".
            gridColumn.IndicatorColor = lookupColumnProperty.LookupFormat switch
            {
                LookupIconEnum.IconAndText => "1",
                LookupIconEnum.Icon => "2",
                _ => "0",
            };
        }

        if (columnProperty is DateColumnProperty dateColumnProperty && _changedColumnProperties.Contains(nameof(DateColumnProperty.DateTimeFormat)))
        {
            // The enum member's Description is read back, and the text after the seven-character
            // "Format:" prefix is stored. A description without that prefix leaves the stored
            // format unchanged.
            var fi = typeof(DateTimeFormat).GetField(dateColumnProperty.DateTimeFormat.ToString());
            var attribute = fi == null ? null : Attribute.GetCustomAttribute(fi, typeof(DescriptionAttribute)) as DescriptionAttribute;
            if (attribute != null && (attribute.Description?.StartsWith("Format:", StringComparison.Ordinal) ?? false))
            {
                gridColumn.DateTimeFormat = attribute.Description.Substring(7);
            }
        }

        if (columnProperty is TextColumnProperty textColumnProperty)
        {
            if (_changedColumnProperties.Contains(nameof(TextColumnProperty.Multiline)))
            {
                gridColumn.MultiLine = textColumnProperty.Multiline ? "1" : "0";
            }

            if (_changedColumnProperties.Contains(nameof(TextColumnProperty.ShowSum)))
            {
                gridColumn.SumColumn = textColumnProperty.ShowSum ? "1" : "0";
            }

            if (_changedColumnProperties.Contains(nameof(TextColumnProperty.SumFunc)))
            {
                gridColumn.AggFunc = ((int)textColumnProperty.SumFunc).ToString(CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// Writes the visible editor into its column copy. An empty editor, or one whose id is no
    /// longer in _columns, writes nothing.
    /// </summary>
    private void SaveChangesToColumn()
    {
        if (ColumnProperty is not EmptyColumnProperty && _columns.ContainsKey(ColumnProperty.Id))
        {
            SaveChangesToColumn(ColumnProperty, _columns[ColumnProperty.Id]);
        }
    }

    /// <summary>
    /// Records the edited property name, keeps Width and AutoSize consistent, and writes to the
    /// column copy at once.
    /// </summary>
    private void ColumnPropertyOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_isDisposed || IsDispatching || string.IsNullOrWhiteSpace(e.PropertyName))
        {
            return;
        }

        // Names are collected in a set, so a field edited several times is recorded once.
        _changedColumnProperties.Add(e.PropertyName);

        if (e.PropertyName == nameof(PririDex.SharedComponents.DisplaySettings.Columns.ColumnProperty.AutoSize))
        {
            // Turning AutoSize on sets Width to -1, and turning it off with no positive width sets
            // 48. Each assignment raises this handler again, so Width is recorded too.
            if (ColumnProperty?.AutoSize == true && ColumnProperty.Width >= 0)
            {
                ColumnProperty.Width = -1;
                StateHasChanged();
            }
            else if (ColumnProperty?.AutoSize == false && ColumnProperty.Width <= 0)
            {
                ColumnProperty.Width = 48;
                StateHasChanged();
            }
        }
        else if (e.PropertyName == nameof(PririDex.SharedComponents.DisplaySettings.Columns.ColumnProperty.Width))
        {
            // A positive width turns AutoSize off, and a width of zero or less turns it on. Typing
            // 120 while AutoSize is on records both names, and the inner call then finds them
            // consistent and stops.
            if (ColumnProperty?.Width > 0 && ColumnProperty.AutoSize)
            {
                ColumnProperty.AutoSize = false;
                StateHasChanged();
            }
            else if (ColumnProperty?.Width <= 0 && ColumnProperty.AutoSize == false)
            {
                ColumnProperty.AutoSize = true;
                StateHasChanged();
            }
        }

        // Writing after each change keeps _columns current, so the next selection can clear the
        // change set safely.
        SaveChangesToColumn();
    }

    /// <summary>Marks the component disposed, invalidates pending selection work and detaches the change handlers.</summary>
    public void Dispose()
    {
        _isDisposed = true;
        // Incrementing the generation makes any awaiting SelectedItemsChangedEvent see a mismatch,
        // so it does not assign an editor after disposal.
        _selectionGeneration++;
        ViewProperty.PropertyChanged -= ViewSettingsPropertyChanged;
        if (ColumnProperty is not EmptyColumnProperty)
        {
            ColumnProperty.PropertyChanged -= ColumnPropertyOnPropertyChanged;
        }
    }

    /// <summary>
    /// Orders by the visible label with the default string comparer, so the available list sorts
    /// the way it reads.
    /// </summary>
    private List<GridColumnModel> Sort(List<GridColumnModel> lst)
    {
        return lst.OrderBy(x => x.SettingsDisplayValue).ToList();
    }

    /// <summary>
    /// Removes items that match by class id and column name, not by reference. It then inserts every
    /// payload item at an index, or appends every payload item when no index is given.
    /// </summary>
    private (IEnumerable<GridColumnModel>, IEnumerable<GridColumnModel>) Transfer(IEnumerable<GridColumnModel> origin, IEnumerable<GridColumnModel> destination, IEnumerable<GridColumnModel> payload, int? destinationIndex = -1)
    {
        var originCol = origin.ToList();
        var targetCol = destination.ToList();
        var payloadCol = payload.ToList();

        // An origin item is removed when any payload item has the same class id and column name.
        // Stepping back one index rechecks the item that moved into the gap. Origin [A,B,C] with
        // payload [B] becomes [A,C].
        for (var i = 0; i < originCol.Count; i++)
        {
            for (var j = 0; j < payloadCol.Count; j++)
            {
                if (originCol[i].ClassId == payloadCol[j].ClassId && originCol[i].ColumnName == payloadCol[j].ColumnName)
                {
                    originCol.RemoveAt(i);
                    i--;
                    break;
                }
            }
        }

        // A null or negative index appends, and an index of zero or more inserts the whole payload
        // as a block at that position.
        if (destinationIndex is > -1)
        {
            targetCol.InsertRange((int)destinationIndex, payloadCol);
        }
        else
        {
            targetCol.AddRange(payload);
        }

        return (originCol, targetCol);
    }

    /// <summary>
    /// Handles the toolbar transfer tools. Items are moved by value match, and the available list
    /// is re-sorted afterwards.
    /// </summary>
    private async Task OnTransfer(ListBoxTransferEventArgs<GridColumnModel> args)
    {
        if (IsDispatching)
        {
            return;
        }

        if (args.DestinationListBoxId == _connectedListBoxId)
        {
            // The index is taken before the transfer. The item that moves up into that slot is
            // then highlighted, so moving the item at index 3 highlights the former index 4.
            var transferredItemIndex = UnUsedItems.ToList().IndexOf(args.Items[0]);
            (UnUsedItems, UsedItems) = Transfer(UnUsedItems, UsedItems, args.Items, -1);

            UnUsedItems = UnUsedItems.ToList();
            UsedItems = UsedItems.ToList();
            SelectedUnUsedItems = Array.Empty<GridColumnModel>();

            // Only the available list's selection changes here. The property editor keeps the
            // column it showed.
            SelectItem(transferredItemIndex, _listBoxId);
        }
        else
        {
            // When a used column leaves, its position picks the neighbour whose properties are
            // loaded next.
            var removedIndex = UsedItems.ToList().IndexOf(args.Items[0]);
            (UsedItems, UnUsedItems) = Transfer(UsedItems, UnUsedItems, args.Items, -1);
            UnUsedItems = UnUsedItems.ToList();
            UsedItems = UsedItems.ToList();
            await SelectNearestUsedItemAsync(removedIndex);
        }

        // Both directions finish by sorting the available list and rebuilding the portrait draft,
        // so the compact layout matches.
        UnUsedItems = Sort(UnUsedItems.ToList());
        RefreshPortraitDraft();
    }

    /// <summary>
    /// Selects the column that now sits at the removed position, or clears the editor when no used
    /// columns remain.
    /// </summary>
    private Task SelectNearestUsedItemAsync(int removedIndex)
    {
        var nextItem = GetNearestUsedItemAfterRemoval(UsedItems.ToList(), removedIndex);
        return SelectedItemsChangedEvent(nextItem is null ? Array.Empty<GridColumnModel>() : [nextItem]);
    }

    internal static GridColumnModel? GetNearestUsedItemAfterRemoval(IReadOnlyList<GridColumnModel> items, int removedIndex)
    {
        // The index is clamped into the remaining range. With 3 items left, a removed index of 3
        // picks index 2, and -1 (item not found) picks index 0. An empty list gives null.
        return items.Count == 0 ? null : items[Math.Clamp(removedIndex, 0, items.Count - 1)];
    }

    /// <summary>
    /// Only the highlight in one list changes; the property editor is not loaded. An index of -1 or
    /// past the end is ignored.
    /// </summary>
    private void SelectItem(int index, string listbox)
    {
        if (index > -1)
        {
            if (listbox == _listBoxId)
            {
                var usedItemCollection = UnUsedItems.ToList();
                if (usedItemCollection.Count > index)
                {
                    SelectedUnUsedItems = new List<GridColumnModel>
                    {
                        usedItemCollection[index]
                    };
                }
            }
            else if (listbox == _connectedListBoxId)
            {
                var usedItemCollection = UsedItems.ToList();
                if (usedItemCollection.Count > index)
                {
                    SelectedUsedItems = new List<GridColumnModel>
                    {
                        usedItemCollection[index]
                    };
                }
            }
        }
    }

    /// <summary>
    /// Moves the reported block of items within the used list. A target outside the list is
    /// ignored.
    /// </summary>
    private void OnReorder(ListBoxReorderEventArgs<GridColumnModel> args)
    {
        if (IsDispatching)
        {
            return;
        }

        if (args.ToIndex >= UsedItems.Count() || args.ToIndex < 0)
        {
            return;
        }

        var listOfAllItems = UsedItems.ToList();
        // The block is the contiguous run starting at FromIndex. For [A,B,C,D] with FromIndex 1,
        // one item and ToIndex 2, B is removed to give [A,C,D] and then inserted to give
        // [A,C,B,D].
        var itemsToShift = listOfAllItems
            .Skip(args.FromIndex)
            .Take(args.Items.Count).ToList();
        listOfAllItems.RemoveAll(x => itemsToShift.Contains(x));
        listOfAllItems.InsertRange(args.ToIndex, itemsToShift);
        UsedItems = listOfAllItems;
        RefreshPortraitDraft();
    }

    /// <summary>
    /// sourceId names the list box that raised the event. Comparing it with the destination
    /// separates moves between lists from reordering within one list.
    /// </summary>
    private async Task OnDrop(ListBoxDropEventArgs<GridColumnModel> args, string sourceId)
    {
        if (IsDispatching)
        {
            return;
        }

        if (args.DestinationListBoxId != sourceId)
        {
            // A drop onto the used list inserts at DestinationIndex, or appends when it is null or
            // -1. The available selection is cleared because those items left that list.
            if (args.DestinationListBoxId == _connectedListBoxId)
            {
                (UnUsedItems, UsedItems) = Transfer(UnUsedItems, UsedItems, args.Items, args.DestinationIndex);
                UnUsedItems = UnUsedItems.ToList();
                UsedItems = UsedItems.ToList();
                SelectedUnUsedItems = Array.Empty<GridColumnModel>();
            }
            else if (args.DestinationListBoxId == _listBoxId)
            {
                // A drop back onto the available list appends there, and the sort below places it.
                // The nearest used column is then selected for editing.
                var removedIndex = UsedItems.ToList().IndexOf(args.Items[0]);
                (UsedItems, UnUsedItems) = Transfer(UsedItems, UnUsedItems, args.Items);
                UnUsedItems = UnUsedItems.ToList();
                UsedItems = UsedItems.ToList();
                await SelectNearestUsedItemAsync(removedIndex);
            }
        }
        else
        {
            // Within the used list, each dropped item is removed and then reinserted at the drop
            // index, or appended when no index is given. A drop within the available list changes
            // nothing but the sort below.
            if (args.DestinationListBoxId == _connectedListBoxId)
            {
                var targetCol = UsedItems.ToList();
                for (var i = 0; i < args.Items.Count; i++)
                {
                    targetCol.Remove(args.Items[i]);
                    if (args.DestinationIndex is > -1)
                    {
                        targetCol.Insert((int)args.DestinationIndex, args.Items[i]);
                    }
                    else
                    {
                        targetCol.Add(args.Items[i]);
                    }
                }

                UsedItems = targetCol;
            }
        }

        // Every drop finishes by sorting the available list and rebuilding the portrait draft.
        UnUsedItems = Sort(UnUsedItems.ToList());
        RefreshPortraitDraft();
    }
}
