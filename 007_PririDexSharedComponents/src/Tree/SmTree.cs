using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Requests;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Grid;
using PririDex.SharedComponents.Icons;
using PririDex.SharedComponents.Logging;
using PririDex.SharedComponents.ProfileCard.Settings;
using System.Text.Json;
using PririDex.Common.Identity;
using Sentry;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;

namespace PririDex.SharedComponents.Tree;

public partial class SmTree : SeltavanComponentBase, IAsyncDisposable
{
	private bool _disposing;

    private bool _disposed;

    private IJSObjectReference? _javaTask;

    private TelerikTreeView _treeView = null!;

    private ViewDialogViewIdentity _treeViewDialogIdentity = null!;

    private string _treeViewControlId = string.Empty;

    private VirtualTreeCall _lastVirtualCall = null!;

    private TreeItem? _itemToExpand;

    private int _itemCounter;

    private int? _childClassId;

    private int? _parentClassId;

    private int? _parentObjectId;

    private string _runtimeGridViewKey = string.Empty;

    private bool _showRecycled;

    private bool _callBackRegistered;

	private bool _hasContextMenu;

    private bool _firstTimeLoaded;

    /// <summary>
    /// Increments on every display request. A tree render that belongs to an older request but finishes later must
    /// not replace the current tree content.
    /// </summary>
    private long _displayGeneration;

    /// <summary>
    /// Selection to restore after a settings-triggered <see cref="DisplayTreeAsync"/> refresh. The settings Apply
    /// also fires <c>DataUpdated</c>, which triggers an un-restored refresh, so a settings-only refresh cannot wait
    /// for the dialog's close delegate; instead <see cref="CaptureSelectionForRestore"/> clears this intent once
    /// the selection is known to be unchanged or deliberately moved elsewhere.
    /// </summary>
    private RestoreIntent _restoreIntent;

    private string? _loadError;

    private TreeDisplayRequest? _activeDisplayRequest;

    //the Javascript method that serves one request for several node paths
    private const string BatchMethod = "GetChildsBatch";

    /// <summary>
    /// Node paths are sent to the batch JS method in groups of at most this many per call; for
    /// example, 120 paths take three calls of 50, 50 and 20.
    /// </summary>
    private const int BatchChunkSize = 50;

    //identifies the tree in which the batch method is unavailable (callback mixed up, retried by
    //LoadChildren); set to null per display request
    private string? _batchUnavailableControlId;

    private List<Dictionary<string, object>> RootData = null!;

    private ElementReference? _dropZoneElement;

    private IJSObjectReference? _dropZoneInstance;

    private IJSObjectReference? _module;

    private InputFile _inputFile = null!;

    //the folder item the last drag-and-drop gesture started on; other-folder drops onto the grid are rejected
    private (int ClassId, int ObjectId)? _currentDragDropItem = null;

    /// <summary>
    /// The tree before the restore refresh started ("old tree"), shown frozen and inert while the restore load runs;
    /// null while the tree handles input. Set and cleared on the UI thread, so no locking is needed.
    /// </summary>
    private List<TreeItem>? _frozenData;

    private IEnumerable<object>? _frozenExpanded;

    //set synchronously by the settings-Apply callback before DisplayTreeAsync runs, so that the restore load is
    //inert from its very beginning (Telerik still swallows KeyUp/Click; the dotnet cancel only covers events with a
    //cancelable flag)
    private bool _restoreInputBlocked;

    /// <summary>
    /// True while the tree of the current display pass is shown in place of a hidden one. Suppresses tree item
    /// expand animation for the pass; cleared again by the render that actually shows the tree, so the transition
    /// does not replay once the restored selection was scrolled into view. Set and cleared on the UI thread, so no
    /// locking is needed.
    /// </summary>
    private bool _swapping;

    /// <summary>
    /// How long (milliseconds) the tree suppresses its item expand animation on the first render of a swapped-in
    /// tree. Tree items Telerik still creates after this window expand over Telerik's animation-container duration
    /// (0.5s); once such an item is expanded the container div is left with height: auto (inline), which survives
    /// the deferred class removal and keeps the collapse-and-expand cascade visible on later renders. The suppressed
    /// pass is one render of the tree restore loop (reported by the loop driver), so Blazor's 50 ms render batching
    /// plus loading the restore children covers this; if Telerik still expands an item afterwards, the selected
    /// item's ancestors are expanded a second time once the animation finished (see LoadChildren).
    /// </summary>
    private const int SwapAnimationSuppressionMs = 500;

    /// <summary>
    /// Deepest tree level handled; deeper nodes are not descended into.
    /// </summary>
    public const int MaxTreeDepth = 10;

    private bool? _showSwitchButton;

    /// <summary>
    /// Reports whether a selection exists to the loop driver; cached so <see cref="ShowSwitchButton"/> does not
    /// consult the grid directly on every render.
    /// </summary>
    private bool _hasSelectedPath;

    private ContextMenuBridge _ctxBridge = null!;

    private TelerikContextMenu<SmGrid.ContextMenuItem> _ctxMenu = null!;

    private int _ctxLockVersion;

    private bool _classRightsUpdateSubscribed;

    private EventCallback<SmGrid.ContextMenuItem> _ctxOnClick;

    /// <summary>
    /// Set around an asynchronous <see cref="DisplayField"/> addition. A display request
    /// captured while the refresh data is awaited belongs to the folder selected before
    /// the child class was stored; its own completion must not clear this guard while the
    /// preselected refresh is still running. Set and cleared on the UI thread.
    /// </summary>
    private bool _displayFieldAddInProgress;

    private RefreshTiming? _refreshTiming;

    /// <summary>
    /// Cancels the pending up-down selection wait: the next arrow key cancels the previous wait and the
    /// gesture's PushState is flushed only for the final node - the rapid-skip coalescing counterpart of
    /// SmGrid's _selTimerCts. Per-instance (an SmGrid SSF chain is one PushState per click); disposed with the
    /// tree; the wait only defers state flushes and focus behind it, so no navigation mode is needed.
    /// </summary>
    private CancellationTokenSource? _arrowKeyCts;

    private bool _isRendered;

    private DotNetObjectReference<SmTree> IndexDotNetInstance { get; set; } = null!;

    /// <summary>
    /// Freezing is tied to _frozenData being non-null; setting or clearing that list switches the
    /// veil and the inert block.
    /// </summary>
    private bool IsFrozen => _frozenData != null;

    /// <summary>
    /// Input is also blocked before the frozen data exists, from the moment the settings Apply
    /// callback sets _restoreInputBlocked.
    /// </summary>
    private bool IsInputBlocked => IsFrozen || _restoreInputBlocked;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The style block is emitted before the disposal check, so the shared styles stay on the
        // page during teardown.
        builder.OpenElement(0, "style");
        builder.AddContent(1, GetStyle());
        builder.AddMarkupContent(3, TreeStyles);
        builder.CloseElement();

        // Once disposal starts only the style block is emitted, so no tree, menu or
        // drop zone is rebuilt while the component tears down.
        if (_disposing)
            return;

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "id", Id);
        builder.AddAttribute(8, "class", "drop-zone sm-tree hover-component " + Class);
        builder.AddAttribute(9, "sm-viewname", _viewName);
        builder.AddAttribute(10, "sm-control", "TreeControl");
        builder.AddAttribute(11, "style", "height: 100%;width: 100%;overflow-y:auto;overflow-x:auto;");
        builder.AddAttribute(12, "onmouseover", EventCallback.Factory.Create<MouseEventArgs>(this, OnMouseOver));
        builder.AddAttribute(13, "onmouseout", EventCallback.Factory.Create<MouseEventArgs>(this, OnMouseOut));
        builder.AddAttribute(14, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnGridKeyUpAsync));
        // The captured element is the drop zone root, and it is used as the drop target for file
        // drops on the tree.
        builder.AddElementReferenceCapture(16, element => _dropZoneElement = element);

        if (_firstTimeLoaded)
            builder.AddMarkupContent(17, "<span class=\"loadingindicator\"></span>");

        if (!string.IsNullOrWhiteSpace(_loadError))
        {
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "k-messagebox k-messagebox-error");
            builder.AddAttribute(20, "role", "alert");
            builder.OpenComponent<TelerikSvgIcon>(22);
            builder.AddComponentParameter(23, "ThemeColor", "error");
            builder.AddComponentParameter(24, "Icon", SvgIcon.WarningCircle);
            builder.CloseComponent();
            builder.AddMarkupContent(25, " ");
            builder.OpenElement(26, "span");
            builder.AddContent(28, _loadError);
            builder.CloseElement();
            builder.AddMarkupContent(29, " ");
            builder.OpenComponent<TelerikButton>(30);
            builder.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RetryLoadAsync));
            builder.AddAttribute(32, "ChildContent", (RenderFragment)(content => content.AddContent(33, "Erneut versuchen")));
            builder.CloseComponent();
            builder.CloseElement();
        }

        // The hidden InputFile exists only when drops are allowed. _inputFile stays null
        // otherwise, despite its null-forgiving initialiser.
        if (AllowDropZone)
        {
            builder.OpenComponent<InputFile>(34);
            builder.AddComponentParameter(35, "class", "drop-zone-hidden");
            builder.AddComponentParameter(36, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnChange));
            builder.AddComponentReferenceCapture(37, component => _inputFile = (InputFile)component);
            builder.CloseComponent();
        }

        if (!_disposing)
        {
            builder.OpenComponent<TelerikContextMenu<SmGrid.ContextMenuItem>>(38);
            // This selector must match the Class given to the tree view below ("ctx" + lowercased
            // Id + "d"), or the context menu never opens on tree items. The focus scripts use the
            // same string.
            builder.AddComponentParameter(39, "Selector", ".ctx" + Id?.ToLower() + "d");
            builder.AddComponentParameter(40, "Data", MenuItems);
            builder.AddComponentParameter(41, "OnClick", EventCallback.Factory.Create<SmGrid.ContextMenuItem>(this, _ctxOnClick));
            builder.AddComponentParameter(42, "IconField", "Icon");
            builder.AddComponentParameter(43, "DisabledField", "Disabled");
            builder.AddComponentParameter(44, "Id", "ctx-" + Id);
            builder.AddComponentReferenceCapture(45, component => _ctxMenu = (TelerikContextMenu<SmGrid.ContextMenuItem>)component);
            builder.CloseComponent();
        }

        builder.OpenElement(46, "div");
        // Frozen takes precedence over swapping, so only one of the two classes is ever set, and
        // neither is set while the tree handles input.
        builder.AddAttribute(47, "class", IsFrozen ? "sm-tree-frozen" : _swapping ? "sm-tree-swapping" : null);
        // The inert attribute blocks all pointer and keyboard input on the old tree while a
        // restore load runs. The dotnet-side cancel cannot do this, because Telerik swallows some
        // events.
        builder.AddAttribute(48, "inert", IsInputBlocked);
        builder.OpenComponent<TelerikTreeView>(50);
        // Keep this in step with the context menu Selector and with the selectors passed to the JS
        // focus and scroll functions.
        builder.AddComponentParameter(51, "Class", "ctx" + Id?.ToLower() + "d scrollable-treeview");
        // While frozen, the old tree is shown here instead of the one that is loading, so the user
        // sees no empty or half-loaded tree.
        builder.AddComponentParameter(52, "Data", (IEnumerable<object>)DisplayedData);
        builder.AddComponentParameter(53, "OnExpand", EventCallback.Factory.Create<TreeViewExpandEventArgs>(this, LoadChildren));
        builder.AddComponentParameter(54, "ExpandedItems", DisplayedExpandedItems);
        builder.AddComponentParameter(55, "ExpandedItemsChanged", EventCallback.Factory.Create<IEnumerable<object>>(this, OnExpandedItemsChanged));
        builder.AddComponentParameter(56, "SelectedItemsChanged", EventCallback.Factory.Create<IEnumerable<object>>(this, Tree_SelectionChanged));
        builder.AddComponentParameter(57, "SelectionMode", GetSelectionMode());
        builder.AddAttribute(58, "TreeViewBindings", (RenderFragment)RenderTreeBindings);
        // The sequence numbers jump from 58 to 97 because 59 to 95 are used by RenderTreeBindings
        // and RenderTreeItem. Numbers must stay unique and stable within each builder method, so
        // they are not renumbered.
        builder.AddComponentReferenceCapture(97, component => _treeView = (TelerikTreeView)component);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenComponent<TreeViewSettingsWindow>(99);
        builder.AddComponentParameter(100, "ViewName", _viewName);
        builder.AddComponentParameter(101, "ViewSettingsChanged", EventCallback.Factory.Create<TreeViewSettingsChangedEventArgs>(this, RefreshAfterViewSettingsChangedAsync));
        // The key is tied to Id so that Blazor keeps a single settings window instance per tree
        // across re-renders.
        builder.SetKey("SETTINGS" + Id);
        builder.AddComponentReferenceCapture(102, component => TreeViewSettingsWindow = (TreeViewSettingsWindow)component);
        builder.CloseComponent();

        if (!StateProvider.IsMobileDevice && ShowSwitchButton)
        {
            // The two branches differ only in CSS classes and sequence numbers. The link-list
            // variant uses its own hover area and button placement.
            if (!IsUsedInLinkList)
            {
                builder.AddMarkupContent(103, "<div class=\"hover-area\"></div>");
                builder.OpenElement(104, "span");
                builder.AddAttribute(105, "class", "hidden-button");
                builder.OpenComponent<CoButton>(107);
                builder.AddComponentParameter(108, "Caption", "Als Grid anzeigen");
                builder.AddComponentParameter(109, "ImageFile", "table.ico");
                builder.AddComponentParameter(110, "Width", 150);
                builder.AddComponentParameter(111, "Height", 24);
                builder.AddComponentParameter(112, "ButtonIconPosition", IconPosition.Left);
                builder.AddComponentParameter(113, "ButtonTextPosition", TextPosition.Center);
                builder.AddComponentParameter(114, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SwitchToGridButton_Clicked));
                builder.CloseComponent();
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(115, "<div class=\"hover-area-linklist\"></div>");
                builder.OpenElement(116, "span");
                builder.AddAttribute(117, "class", "hidden-button-linklist");
                builder.OpenComponent<CoButton>(119);
                builder.AddComponentParameter(120, "Caption", "Als Grid anzeigen");
                builder.AddComponentParameter(121, "ImageFile", "table.ico");
                builder.AddComponentParameter(122, "Width", 150);
                builder.AddComponentParameter(123, "Height", 24);
                builder.AddComponentParameter(124, "ButtonIconPosition", IconPosition.Left);
                builder.AddComponentParameter(125, "ButtonTextPosition", TextPosition.Center);
                builder.AddComponentParameter(126, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SwitchToGridButton_Clicked));
                builder.CloseComponent();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }

    private void RenderTreeBindings(RenderTreeBuilder builder)
    {
        builder.OpenComponent<TreeViewBinding>(59);
        builder.AddComponentParameter(60, "TextField", "Text");
        builder.AddComponentParameter(61, "ItemsField", "Children");
        builder.AddAttribute(62, "ItemTemplate", (RenderFragment<object>)(context => itemBuilder => RenderTreeItem(itemBuilder, context)));
        builder.CloseComponent();
    }

    private void RenderTreeItem(RenderTreeBuilder builder, object context)
    {
        // The tree view passes untyped items, and anything that is not a TreeItem renders nothing.
        if (context is not TreeItem item)
            return;

        builder.OpenElement(63, "span");
        builder.AddAttribute(64, "class", "sm-tree-item " + (!item.IsValid ? "sm-tree-item-invalid" : ""));
        // The browser reports the focused item by this key (treeJsInterop.js findFocusedRowIndex).
        builder.AddAttribute(65, "data-key", $"{item.ClassId},{item.ObjectId}");

        var imageUrl = string.Empty;
        var overlayUrl = string.Empty;
        var altText = string.Empty;
        var svgPath = string.Empty;
        GetImageUrl(item, ref imageUrl, ref altText, ref overlayUrl, ref svgPath);

        // An item gets no class or overlay icon unless it has both a URL and alt text. When
        // _showClassIcons is off, the overlay is still shown.
        if (!string.IsNullOrEmpty(imageUrl) && !string.IsNullOrEmpty(altText))
        {
            if (_showClassIcons)
            {
                builder.OpenElement(66, "span");
                // The check is made on svgPath, trimmed and without regard to case. Such icons go
                // through SeltavanImage; all other icons render as a plain img from imageUrl.
                if (svgPath.Trim().ToUpper().EndsWith(".SVG"))
                {
                    builder.OpenComponent<SeltavanImage>(68);
                    builder.AddComponentParameter(69, "SvgFilePath", svgPath);
                    builder.AddComponentParameter(70, "Width", SmGridHelper.GetTreeIconSize(StateProvider).ToString() + "px");
                    builder.AddComponentParameter(71, "Height", SmGridHelper.GetTreeIconSize(StateProvider).ToString() + "px");
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenElement(72, "img");
                    builder.AddAttribute(73, "src", imageUrl);
                    builder.AddAttribute(74, "alt", altText);
                    builder.AddAttribute(75, "width", SmGridHelper.GetTreeIconSize(StateProvider).ToString() + "px");
                    builder.AddAttribute(76, "height", SmGridHelper.GetTreeIconSize(StateProvider).ToString() + "px");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            if (!string.IsNullOrEmpty(overlayUrl))
            {
                builder.OpenElement(78, "span");
                builder.OpenElement(80, "img");
                builder.AddAttribute(81, "src", overlayUrl);
                builder.AddAttribute(82, "alt", altText);
                builder.AddAttribute(83, "width", SmGridHelper.GetTreeIconSize(StateProvider).ToString() + "px");
                builder.AddAttribute(84, "height", SmGridHelper.GetTreeIconSize(StateProvider).ToString() + "px");
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.OpenElement(86, "span");
        // A LinkTyp of 1 selects the link style; every other value renders as a normal object.
        builder.AddAttribute(87, "class", item.LinkTyp == 1 ? "lnk-Object" : "normal-object");
        builder.AddContent(89, item.Text);
        builder.CloseElement();
        builder.AddMarkupContent(90, " ");
        builder.OpenElement(91, "span");
        builder.AddAttribute(92, "class", "sm-tree-item-object");
        builder.AddAttribute(93, "style", "display: none");
        // The class and object ids sit in a hidden span on each row, so script code can find which
        // business object a tree row stands for.
        builder.AddAttribute(94, "sm-classId", item.ClassId.ToString());
        builder.AddAttribute(95, "sm-objectId", item.ObjectId.ToString());
        builder.CloseElement();
        builder.CloseElement();
    }

    private async Task FocusRestoredSelectionAsync(long generation)
    {
        try
        {
            var waitedForDialog = false;
            // Waits at most 60 x 50 ms, about 3 s, for the settings dialog to close, and stops
            // early once a newer display request has started.
            for (var i = 0; i < 60 && TreeViewSettingsWindow is { IsOpen: true } && IsCurrentDisplay(generation); i++)
            {
                waitedForDialog = true;
                await Task.Delay(50);
            }

            // A dialog that just closed may still take the focus back, so focusing is deferred a
            // further 100 ms after any wait.
            if (waitedForDialog)
                await Task.Delay(100);

            // The wait is asynchronous, so the display, the input block and disposal must be
            // checked again; a stale generation must never move the focus onto a newer tree.
            if (!IsCurrentDisplay(generation) || _displayGeneration != generation || IsInputBlocked || _disposing || _disposed)
                return;

            // Recorded before the script call so that CancelPendingFocus, run by a newer display
            // or by disposal, can see that a focus request is outstanding.
            _focusPendingGeneration = generation;
            // The generation goes along as the script token; cancelTreeFocus overwrites the token
            // of this tree's selector, which stops the script's retry loop.
            await Js.InvokeVoidAsync("focusSelectedTreeRow", ".ctx" + Id?.ToLower() + "d", generation);
        }
        catch
        {
        }
        finally
        {
            // Only the request that set the marker clears it, so a newer request that started
            // meanwhile keeps its own pending generation.
            if (_focusPendingGeneration == generation)
                _focusPendingGeneration = -1;
        }
    }

    private void CancelPendingFocus()
    {
        // A negative value means no focus request is outstanding, so the script call is skipped.
        if (_focusPendingGeneration < 0)
            return;

        _focusPendingGeneration = -1;
        // Fire-and-forget, because the caller runs synchronously; CancelFocusAsync catches its own
        // errors.
        _ = CancelFocusAsync();
    }

    private async Task CancelFocusAsync()
    {
        try
        {
            await Js.InvokeVoidAsync("cancelTreeFocus", ".ctx" + Id?.ToLower() + "d");
        }
        catch
        {
        }
    }

    /// <summary>
    /// The class names here are set from BuildRenderTree: sm-tree-frozen and sm-tree-swapping come
    /// from the IsFrozen and _swapping state.
    /// </summary>
    private const string TreeStyles = """


    /* allow the TreeView CONTENT to overflow and trigger scrolling */
    .scrollable-treeview .k-animation-container {
        overflow: visible;
    }

    /* Preserve the spacing supplied by legacy tree display masks. */
    .sm-tree .normal-object,
    .sm-tree .lnk-Object {
        white-space: pre;
    }

    /* Telerik gives the TreeView's .k-animation-container position:relative and z-index:100. Without a stacking
       context of its own the tree items would paint over - and swallow clicks on - controls the host overlays on
       the tree, such as SeltavanView's Querverweise divider tab, so the tree keeps its z-indexes to itself. */
    .sm-tree {
        isolation: isolate;
    }

    /* The old tree while a settings refresh loads: a light veil; the inert attribute on the same element blocks all input. */
    .sm-tree-frozen {
        opacity: 0.6;
    }

    /* The one render that swaps the restored tree in: no expand animation, so the user sees no collapse-and-expand cascade. */
    .sm-tree-swapping .k-animation-container,
    .sm-tree-swapping .k-child-animation-container {
        transition: none !important;
        transition-duration: 0s !important;
        animation: none !important;
    }

    .drop-zone-hidden {
        display: none;
    }

""";
}
