/*
 * Shows, for one owner object, one tab per linked class and link direction, and loads the selected
 * tab's linked objects into an embedded SmGrid or SmTree. DisplayLinksAsync posts a possible-links
 * request to the server, builds, deduplicates and orders the tab list, and reselects the previous
 * tab; DisplayCurrentTabAsync then asks for view information to choose grid or tree and loads that
 * view. A generation counter checked through Stale drops the results of superseded requests, and
 * DisplayCurrentTabAsync runs one display at a time, queuing at most one more. Changes to the
 * owner arrive through a registered server callback (ExecuteCommand) and through the BasicObject
 * ObjectChanged event, and both re-run DisplayLinksAsync for the same owner. A script drop zone
 * forwards dropped files to a hidden InputFile, whose OnChange opens an upload window for the
 * object recorded by SetDroppedRow or SetDroppedTreeItem.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.Enum;
using PririDex.Common.Identity;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common;
using PririDex.Common.Objects;
using PririDex.Common.Objects.LinkList;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Objects.Views;
using PririDex.Common.Requests;
using PririDex.Common.Serialization;
using PririDex.Common.DisplaySettings;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.Grid;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Tree;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Telerik.Blazor.Components;
using PririDex.SharedComponents.Services;
using PririDex.SharedComponents.ProfileCard.Model;
using PririDex.SharedComponents.NavBar;
using Exception = System.Exception;

namespace PririDex.SharedComponents.LinkList;

public partial class LinkListControl : SeltavanComponentBase
{
    #region Properties

    /// <summary>
    /// Supplies the options, class manager, HTTP client, token, device mode, upload window and view
    /// counter that every loading path in this component reads.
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
    /// <summary>
    /// Turns (classId, objectId) pairs into BasicObject instances for selection results, drop
    /// targets and the registered owner object.
    /// </summary>
    [Inject] private BasicObjectManager Bom { get; set; }
    /// <summary>
    /// Holds the callback registered under _registerKey in OnInitializedSafeAsync and removed again
    /// in DisposeAsyncCore.
    /// </summary>
    [Inject] private ISeltavanClientClient SeltavanClient { get; set; }
    [Inject] private IJSRuntime Js { get; set; }

    [Parameter] public PririDex.Common.Models.Views.SeltavanView SeltavanView { get; set; }

    /// <summary>
    /// Receives the grid or tree selection from OnGridSelectionChanged, and restored selections
    /// from NotifyRestoredSelectionAsync when the caller passes no callback of its own.
    /// </summary>
    [Parameter] public Action<List<SeltavanItem>> OnSelectionChanged { get; set; }

    /// <summary>
    /// Raised by OpenViewButton with the tab whose Id matches; ReleaseOwner sets it to null.
    /// </summary>
    [Parameter] public Action<LinkViewRequest> OpenLinkViewRequested { get; set; }

    [Parameter] public ProfileCardModel ProfileCardModel { get; set; }

    /// <summary>
    /// Switches the possible-links request to the trash-bin endpoint and is passed on to the grid
    /// settings request, the grid's custom settings and the tree.
    /// </summary>
    [Parameter] public bool ShowRecycled { get; set; }
    /// <summary>
    /// When false, no InputFile is rendered, so OnAfterRenderSafeAsync finds no _inputFile and does
    /// not set up the script drop zone.
    /// </summary>
    [Parameter] public bool AllowDropZone { get; set; } = (true);

    [Parameter] public bool? IsLinkView { get; set; } = false;
    /// <summary>
    /// Backed by _lnkListSelection; while it is null, OnSwipe and ShowTabPageSelectionAsync return
    /// without showing a window, and ReleaseOwner unregisters and clears it.
    /// </summary>
    public SmLinkListTabPageSelection LinkListTabPageSelection
    {
        get { return _lnkListSelection; }
        set { _lnkListSelection = value; }
    }
    private SmLinkListTabPageSelection _lnkListSelection;

    private TelerikTabStrip TabRef { get; set; }

    #endregion

    /// <summary>
    /// Id of the placeholder tab rendered when _tabPages is empty; RenderedTabIds returns it in
    /// that case, so the index-to-id mapping still covers the one tab the strip shows.
    /// </summary>
    private const string EmptyTabId = "Leer";
    /// <summary>
    /// (classId, objectId) of the object a dropped file belongs to, written by the JSInvokable drop
    /// methods; OnChange ignores file selections while it has no value.
    /// </summary>
    private (int, int)? _currentDragDropItem;
    /// <summary>
    /// Set once by StartDisposeAsync; it empties the rendered content, stops after-render work and
    /// makes further StartDisposeAsync calls return at once.
    /// </summary>
    private bool _disposing;
    /// <summary>
    /// Owner object whose changes are listened to; callbacks compare it by reference to skip
    /// refreshes for an owner that was replaced meanwhile.
    /// </summary>
    private BasicObject _currentParentObject;
    private IJSObjectReference _module;
    /// <summary>
    /// Object returned by initializeFileDropZone; DisposeAsyncCore calls its dispose function and
    /// then releases it.
    /// </summary>
    private IJSObjectReference _dropZoneInstance;
    private ElementReference? _dropZoneElement;
    private InputFile _inputFile;
    /// <summary>
    /// Together with _currentShownClassId it records which class and direction the grid or tree
    /// currently shows, so a tab switch to the other direction of the same class is still detected.
    /// </summary>
    private PririDex.Common.Requests.LinkViewDirection _currentShownDirection;
    /// <summary>
    /// Last selection from the grid, the tree or a restored selection.
    /// </summary>
    private List<SeltavanItem> _currentSelection;

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Hides the InputFile and whichever of grid and tree is inactive, and collapses the tab
        // strip's own content panels, because the linked objects appear in the grid and tree
        // rendered below the strip rather than inside a tab.
        __builder.AddMarkupContent(0, "<style>\r\n    .sm-linklist-button {\r\n    height: 16px;\r\n    }\r\n\r\n    .drop-zone-hidden {\r\n    display: none;\r\n    }\r\n\r\n    .sm-linklist-hidden {\r\n    display: none;\r\n    }\r\n\r\n    .drop-zone.hover {\r\n    border-style: solid;\r\n    border: 2px dashed #0087F7;\r\n    }\r\n\r\n    .sm-linklist .k-tabstrip-top > .k-content,\r\n    .sm-linklist .k-tabstrip-top > .k-tabstrip-content {\r\n    visibility: collapse\r\n    }\r\n\r\n\r\n    .Sm-ClickControl .k-tabstrip-top {\r\n        background-color: var(--kendo-color-surface, #fafafa);\r\n    }\r\n\r\n    /* The icon-only mode lets Telerik size each tab from the icon instead of a text-width minimum. */\r\n    .sm-linklist-icon-tab .k-link {\r\n        min-width: 0;\r\n    }\r\n\r\n    .sm-linklist-tab-icon {\r\n        display: inline-flex;\r\n        align-items: center;\r\n    }\r\n\r\n    /* Overflow menu item: class icon in front of the class name. Global on purpose - the popup renders outside .sm-linklist. */\r\n    .sm-linklist-menu-item {\r\n        display: inline-flex;\r\n        align-items: center;\r\n        gap: 5px;\r\n    }\r\n\r\n</style>\r\n");
        __builder.OpenElement(1, "div");
        __builder.AddAttribute(2, "style", "height: 100%; width: 100%;");
        __builder.AddAttribute(3, "class", "drop-zone sm-linklist");
        // The captured element is the drop area that OnAfterRenderSafeAsync hands to
        // initializeFileDropZone on the first render.
        __builder.AddElementReferenceCapture(4, value => _dropZoneElement = value);
        // While disposing, only the empty outer div is rendered, which removes the InputFile, tab
        // strip, grid and tree from the render tree.
        if (!_disposing)
        {
            if (AllowDropZone)
            {
                // The hidden InputFile receives files forwarded by the drop zone script; its
                // OnChange handler uploads them for the object in _currentDragDropItem.
                __builder.OpenComponent<InputFile>(5);
                __builder.AddComponentParameter(6, "class", "drop-zone-hidden");
                __builder.AddComponentParameter(7, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnChange));
                __builder.AddComponentReferenceCapture(8, value => _inputFile = (InputFile)value);
                __builder.CloseComponent();
            }

            // The header height comes from the options through ThemesFactory; when GetOptions
            // returns null the height value is empty. The click control is active only on mobile
            // and tablet devices, where it raises OnSwipe.
            __builder.OpenComponent<SmClickControl>(9);
            __builder.AddComponentParameter(10, "Style", "height: " + StateProvider.GetOptions()?.GetLinkHeaderHeight(ThemesFactory) + "; width: 100%;");
            __builder.AddComponentParameter(11, "OnClick", EventCallback.Factory.Create<SwipeEventArgs>(this, OnSwipe));
            __builder.AddComponentParameter(12, "IsActive", StateProvider.DeviceMode is DeviceClass.Mobile or DeviceClass.Tablet);
            __builder.AddAttribute(13, "ChildContent", (RenderFragment)(__builder2 =>
            {
                __builder2.OpenComponent<TelerikTabStrip>(14);
                __builder2.AddComponentParameter(15, "Class", "sm-accent-tabs");
                __builder2.AddComponentParameter(16, "OverflowMode", TabStripOverflowMode.Menu);
                __builder2.AddComponentParameter(17, "Width", "100%");
                __builder2.AddComponentParameter(18, "Height", "100%");
                __builder2.AddComponentParameter(19, "TabPosition", Telerik.Blazor.TabPosition.Top);
                __builder2.AddComponentParameter(20, "PersistTabContent", true);
                // Two-way binding by id: the ActiveTabId setter maps the id back to an index and
                // ignores ids that are not rendered.
                __builder2.AddComponentParameter(21, "ActiveTabId", ActiveTabId);
                __builder2.AddComponentParameter(22, "ActiveTabIdChanged", EventCallback.Factory.Create<string>(this, value => ActiveTabId = value));
                __builder2.AddAttribute(23, "TabStripSuffixTemplate", (RenderFragment)(__builder3 =>
                {
                    // The overflow menu renders each entry through RenderOverflowMenuItem, so
                    // hidden tabs show the class icon there as well.
                    __builder3.OpenComponent<SmTabStripOverflowMenu>(24);
                    __builder3.AddComponentParameter(25, "ItemTemplate", (RenderFragment<TabStripTab>)RenderOverflowMenuItem);
                    __builder3.CloseComponent();
                }));
                __builder2.AddAttribute(26, "ChildContent", (RenderFragment)RenderTabStripTabs);
                __builder2.AddComponentReferenceCapture(47, value => TabRef = (TelerikTabStrip)value);
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();

            __builder.OpenElement(48, "div");
            // The whole view area is hidden while there are no tab pages; its height subtracts the
            // same header height so header and view together fill the control.
            __builder.AddAttribute(49, "class", "LinkListGrid " + IsGridVisible());
            __builder.AddAttribute(50, "style", "height: calc(100% - " + StateProvider.GetOptions()?.GetLinkHeaderHeight(ThemesFactory) + "); width: 100%;");
            // Grid and tree are both always rendered; the Class parameter hides whichever does not
            // match _currentViewType, so switching the view type needs no re-creation.
            // AllowDropZone is false on both because this control's own drop zone handles files.
            __builder.OpenComponent<SmGrid>(51);
            __builder.AddComponentParameter(52, "IsUsedInLinkList", true);
            __builder.AddComponentParameter(53, "Class", IsGridViewVisible());
            __builder.AddComponentParameter(54, "OnSelectionChanged", new Action<List<SeltavanItem>>(OnGridSelectionChanged));
            __builder.AddComponentParameter(55, "AllowDropZone", false);
            // A request to switch the view type is routed through RequestViewByType, which stores
            // the new type and redisplays the current tab.
            __builder.AddComponentParameter(56, "RequestTreeView", new Action<GridViewObject>(args => RequestTreeView(args)));
            // Both first-read handlers and the tree load failure handler pass -5 to
            // ChangeViewCountAsync.
            __builder.AddComponentParameter(57, "OnFirstRead", EventCallback.Factory.Create<PririDex.SharedComponents.Grid.OnFirstReadEventArgs>(this, Main_OnGridFirstRead));
            __builder.AddComponentReferenceCapture(58, value => SmGrid = (PririDex.SharedComponents.Grid.SmGrid)value);
            __builder.CloseComponent();
            __builder.AddMarkupContent(59, "\r\n            ");
            __builder.OpenComponent<SmTree>(60);
            __builder.AddComponentParameter(61, "IsUsedInLinkList", true);
            __builder.AddComponentParameter(62, "Class", IsTreeViewVisible());
            __builder.AddComponentParameter(63, "OnSelectionChanged", new Action<List<SeltavanItem>>(OnGridSelectionChanged));
            __builder.AddComponentParameter(64, "AllowDropZone", false);
            __builder.AddComponentParameter(65, "RequestGridView", new Action<GridViewObject>(args => RequestGridView(args)));
            __builder.AddComponentParameter(66, "OnFirstRead", EventCallback.Factory.Create<PririDex.SharedComponents.Tree.OnFirstReadEventArgs>(this, Main_OnTreeFirstRead));
            __builder.AddComponentParameter(67, "OnLoadFailed", EventCallback.Factory.Create(this, Main_OnTreeLoadFailed));
            __builder.AddComponentReferenceCapture(68, value => SmTree = (PririDex.SharedComponents.Tree.SmTree)value);
            __builder.CloseComponent();
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }

    #region Tab-Icons

    /// <summary>
    /// Class-Icon fuer den Reiter; null, wenn keins vorhanden ist.
    /// </summary>
    private TabIcon ResolveTabIcon(LinkListTabPages page)
    {
        // Icons are only looked up for a positive ClassId; any exception from the class manager or
        // from building the image URL is swallowed and leaves cls or imageUrl at their defaults,
        // so the tab is shown without an icon.
        Class cls = null;
        string imageUrl = string.Empty;
        try
        {
            if (page.ClassId > 0)
            {
                cls = StateProvider.GetClassManager()?.GetClass(page.ClassId);
                if (cls != null)
                    imageUrl = MenuLoader.GetImageUrl(ImageCacheService, StateProvider, 16, cls.IconOpen);
            }
        }
        catch
        {
        }

        // An IconOpen ending in .svg, in any letter case, wins and is returned as an SVG path with
        // an empty ImageUrl, whether or not an image URL was built.
        if (cls != null && cls.IconOpen?.EndsWith(".SVG", StringComparison.OrdinalIgnoreCase) == true)
            return new TabIcon(cls.IconOpen, string.Empty, cls.DisplayName);
        // A raster icon needs both a built image URL and a display name for the alt text;
        // otherwise null means the tab shows text only.
        if (!string.IsNullOrEmpty(imageUrl) && !string.IsNullOrEmpty(cls?.DisplayName))
            return new TabIcon(null, imageUrl, cls.DisplayName);
        return null;
    }

    /// <summary>
    /// Rendert ein aufgeloestes Icon.
    /// </summary>
    private RenderFragment RenderTabIcon(TabIcon icon, bool spaceBeforeText)
    {
        // SVG icons go through SeltavanImage at 16px; spaceBeforeText only affects the img branch
        // below.
        if (icon.SvgPath != null)
            return __builder2 => { __builder2.OpenComponent<PririDex.SharedComponents.Icons.SeltavanImage>(0); __builder2.AddComponentParameter(1, "SvgFilePath", (object)icon.SvgPath); __builder2.AddComponentParameter(2, "Width", "16px"); __builder2.AddComponentParameter(3, "Height", "16px"); __builder2.CloseComponent(); };
        // When text follows the icon, the image gets a 5px right margin; a null style value makes
        // Blazor omit the attribute.
        return __builder2 => { __builder2.OpenElement(0, "img"); __builder2.AddAttribute(1, "src", icon.ImageUrl); __builder2.AddAttribute(2, "alt", icon.AltText); __builder2.AddAttribute(3, "width", "16px"); __builder2.AddAttribute(4, "height", "16px"); __builder2.AddAttribute(5, "style", spaceBeforeText ? "margin-right: 5px;" : null); __builder2.CloseElement(); };
    }

    /// <summary>Eintrag im Overflow-Menue wie im Baum: Klassen-Icon vor dem Klassennamen.</summary>
    private RenderFragment RenderOverflowMenuItem(TabStripTab tab)
    {
        // The menu gives back the TabStripTab, so the page is found by its Id; the placeholder tab
        // has no page, gets no icon and falls back to the tab's own Title.
        LinkListTabPages page = _tabPages.Find(p => p.Id == tab.Id);
        TabIcon icon = page != null ? ResolveTabIcon(page) : null;
        return __builder2 =>
        {
            __builder2.OpenElement(0, "span");
            __builder2.AddAttribute(1, "class", "sm-linklist-menu-item");
            if (icon != null) __builder2.AddContent(2, RenderTabIcon(icon, false));
            __builder2.AddContent(3, page?.TabTitle ?? tab.Title);
            __builder2.CloseElement();
        };
    }

    /// <summary>
    /// Ein Reiter je Verlinkung, wie die Option LinkListTabTextStyle es vorgibt (Text, Icon und Text,
    /// nur Icon); ohne Verlinkungen ein leerer Platzhalter-Reiter.
    /// </summary>
    private void RenderTabStripTabs(RenderTreeBuilder __builder3)
    {
        // The placeholder keeps the strip at one tab when there are no links, matching
        // RenderedTabIds.
        if (_tabPages.Count == 0)
        {
            __builder3.OpenComponent<TabStripTab>(27);
            __builder3.AddComponentParameter(28, "Id", EmptyTabId);
            __builder3.AddComponentParameter(29, "Title", string.Empty);
            __builder3.CloseComponent();
            return;
        }

        // Without options the style defaults to icons and text; the text-only style skips icon
        // resolution entirely.
        TabTextStyleEnum textStyle = StateProvider.GetOptions()?.LinkListTabTextStyle ?? TabTextStyleEnum.IconsAndText;
        foreach (LinkListTabPages page in _tabPages)
        {
            TabIcon icon = textStyle == TabTextStyleEnum.Text ? null : ResolveTabIcon(page);
            // Without an icon the tab keeps its text, even in the icon-only mode.
            bool iconOnly = icon != null && textStyle == TabTextStyleEnum.Icons;
            __builder3.OpenComponent<TabStripTab>(30);
            // Keying by page id lets Blazor keep each TabStripTab instance with its page when
            // SortLinkList reorders the tabs.
            __builder3.SetKey(page.Id);
            __builder3.AddComponentParameter(31, "Id", page.Id);
            __builder3.AddComponentParameter(32, "Title", page.TabTitle);
            __builder3.AddComponentParameter(33, "Class", iconOnly ? "sm-linklist-icon-tab" : null);
            __builder3.AddComponentParameter(34, "HeaderTemplate", (RenderFragment)(__builder4 =>
            {
                __builder4.OpenElement(35, "span");
                __builder4.AddAttribute(36, "class", "sm-linklist-tab-icon");
                // In icon-only mode the title becomes a tooltip, since the tab shows no text.
                __builder4.AddAttribute(37, "title", iconOnly ? page.TabTitle : null);
                if (icon != null) __builder4.AddContent(38, RenderTabIcon(icon, !iconOnly));
                if (!iconOnly) __builder4.AddContent(39, page.TabTitle);
                __builder4.CloseElement();
            }));
            __builder3.CloseComponent();
        }
    }

    /// <param name="SvgPath">null: IconOpen war kein SVG.</param>
    /// <param name="ImageUrl">Bild-URL; leer, wenn das Icon SVG ist.</param>
    private sealed record TabIcon(string SvgPath, string ImageUrl, string AltText);

    #endregion

    private SmGrid SmGrid { get; set; }
    private SmTree SmTree { get; set; }

    /// <summary>
    /// Gets the current <see cref="SmGrid"/> instance.
    /// </summary>
    public SmGrid CurrentGrid => SmGrid;

    /// <summary>
    /// Gets the current <see cref="SmTree"/> instance.
    /// </summary>
    public SmTree CurrentTree => SmTree;

    /// <summary>
    /// View type of the active tab as returned by the view information request; -1 means none is
    /// known yet. It decides which of grid and tree is visible and which of them the selection,
    /// filter and sort members talk to.
    /// </summary>
    private int _currentViewType = -1;
    /// <summary>
    /// Setting the index also marks that tab as selected through TelerikTabStrip_ActiveTabChanged;
    /// SetSelectedTab writes _activeTabIndex directly and so does not pass through this setter.
    /// </summary>
    private int ActiveTabIndex
    {
        get { return _activeTabIndex; }
        set
        {
            _activeTabIndex = value;
            this.TelerikTabStrip_ActiveTabChanged(_activeTabIndex);
        }
    }

    /// <summary>
    /// Mirrors the ids RenderTabStripTabs emits, in the same order, so index and id refer to the
    /// same rendered tab.
    /// </summary>
    private IEnumerable<string> RenderedTabIds =>
        _tabPages.Count > 0 ? _tabPages.Select(page => page.Id) : [EmptyTabId];

    private string ActiveTabId
    {
        // The setter ignores a negative index, so an id that is not rendered leaves the active tab
        // unchanged.
        get => PririDex.SharedComponents.Controls.TabStripTabIds.IdAt(RenderedTabIds, ActiveTabIndex);
        set
        {
            int requestedIndex = PririDex.SharedComponents.Controls.TabStripTabIds.IndexOf(RenderedTabIds, value);
            if (requestedIndex >= 0) ActiveTabIndex = requestedIndex;
        }
    }

    /// <summary>
    /// Owner of the shown links, set by DisplayLinksAsync; ClearLinksAsync sets both to -1 and a
    /// cancelled display sets them to null, and TryGetCurrentObject treats both states as no owner.
    /// </summary>
    public int? ClassId { get; private set; }
    public int? ObjectId { get; private set; }
    private string _viewName = string.Empty;
    /// <summary>
    /// Created on the first render and passed to the drop zone script; the JSInvokable methods
    /// below are called through such a reference. DisposeAsyncCore disposes it.
    /// </summary>
    private DotNetObjectReference<LinkListControl> IndexDotNetInstance { get; set; }
    /// <summary>
    /// The first-read handlers start ChangeViewCountAsync without waiting for it, while the tree
    /// load failure handler below awaits the same call.
    /// </summary>
    private async Task Main_OnTreeFirstRead(PririDex.SharedComponents.Tree.OnFirstReadEventArgs obj)
    {
        _ = StateProvider.ChangeViewCountAsync("", -5);
        await Task.CompletedTask;

    }
    private async Task Main_OnTreeLoadFailed()
    {
        await StateProvider.ChangeViewCountAsync("", -5);
    }
    private async Task Main_OnGridFirstRead(PririDex.SharedComponents.Grid.OnFirstReadEventArgs obj)
    {
        _ = StateProvider.ChangeViewCountAsync("", -5);
        await Task.CompletedTask;
    }
    /// <summary>
    /// Ordered tab list with at most one selected entry (see SetSelectedTab); DisplayLinksAsync
    /// keeps the entries unique per class and direction.
    /// </summary>
    private List<LinkListTabPages> _tabPages = new();
    /// <summary>
    /// -1 is written by DisplayLinksAsync at its start and by ClearLinksAsync;
    /// OnAfterRenderSafeAsync only redisplays a changed tab when this is above -1.
    /// </summary>
    private int _currentShownClassId = -1;

    /// <summary>
    /// Key for the server callback and for the notify request, built in OnInitializedSafeAsync and
    /// emptied once DisposeAsyncCore has unregistered it.
    /// </summary>
    private string _registerKey = string.Empty;
    /// <summary>
    /// Maps a class id to its saved tab position read from the view settings' LinkOrder; rebuilt on
    /// each DisplayLinksAsync call.
    /// </summary>
    private Dictionary<int, int> _linkTabOrder = new();
    /// <summary>
    /// Objects with an ObjectChanged subscription; the value is only a marker, so
    /// RegisterObjectAsync can tell whether an object is already subscribed.
    /// </summary>
    private ConcurrentDictionary<BasicObject, string> _registeredObjects = new();

    public bool HasTabPages()
    {
        return _tabPages.Count > 0;
    }

    /// <summary>
    /// Liefert das aktuelle Besitzerobjekt, wenn Klasse und Objekt gesetzt sind.
    /// </summary>
    private bool TryGetCurrentObject(out int classId, out int objectId)
    {
        // Both ids must be present and positive; the -1 written by ClearLinksAsync and the null
        // written after a cancelled display both yield false with zeros in the out values.
        if (ClassId.HasValue && ObjectId.HasValue && ClassId.Value > 0 && ObjectId.Value > 0)
        {
            classId = ClassId.Value;
            objectId = ObjectId.Value;
            return true;
        }

        classId = 0;
        objectId = 0;
        return false;
    }

    /// <summary>
    /// In grid mode this yields the first selected row that resolves to an object. In tree mode a
    /// two-element result from the tree is returned as it is; for any other count the tree's list
    /// is kept and the first resolvable selected tree object is appended to it.
    /// </summary>
    public List<BasicObject> GetSelectedLink()
    {
        List<BasicObject> result = new();
        List<SeltavanItem> selectedItems = new();
        if (SmGrid != null && IsGridView())
        {
            selectedItems = SmGrid.SelectedItems.ToList();
        }
        else if (SmTree != null && !IsGridView())
        {
            result = SmTree.GetSelectedLink();
            if (result.Count != 2)
                selectedItems = SmTree.SelectedObjects;
            else
                return result;
        }

        // The loop stops after the first object it adds, so the scan contributes at most one
        // object.
        for (int i = 0; i < selectedItems.Count; i++)
        {
            var item = selectedItems[i];
            // Ids are parsed from ToString, so boxed numbers and numeric strings both work; rows
            // missing either key, holding null or holding a non-numeric value are skipped.
            if (item.ContainsKey("CLASS_ID") && item.ContainsKey("OBJECT_ID"))
            {
                item.TryGetValue("CLASS_ID", out object clsId);
                item.TryGetValue("OBJECT_ID", out object objId);
                if (clsId != null && objId != null)
                {
                    if (int.TryParse(clsId.ToString(), out int cls) &&
                        int.TryParse(objId.ToString(), out int obj))
                    {
                        BasicObject bo = this.Bom.GetBasicObject(cls, obj);
                        if (bo != null)
                        {
                            result.Add(bo);
                            break;
                        }
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Unlike GetSelectedLink, every resolvable selected row is returned in selection order; with
    /// neither view available the result is empty.
    /// </summary>
    public List<BasicObject> GetSelectedObjects()
    {
        List<BasicObject> result = new();
        List<SeltavanItem> selectedItems = new();
        if (SmGrid != null && IsGridView())
        {
            selectedItems = SmGrid.SelectedItems.ToList();
        }
        else if (SmTree != null && !IsGridView())
        {
            selectedItems = SmTree.SelectedObjects;
        }

        // Rows missing CLASS_ID or OBJECT_ID, holding null, failing to parse or not resolving
        // through Bom are skipped without error.
        for (int i = 0; i < selectedItems.Count; i++)
        {
            var item = selectedItems[i];
            if (item.ContainsKey("CLASS_ID") && item.ContainsKey("OBJECT_ID"))
            {
                item.TryGetValue("CLASS_ID", out object clsId);
                item.TryGetValue("OBJECT_ID", out object objId);
                if (clsId != null && objId != null)
                {
                    if (int.TryParse(clsId.ToString(), out int cls) &&
                        int.TryParse(objId.ToString(), out int obj))
                    {
                        BasicObject bo = this.Bom.GetBasicObject(cls, obj);
                        if (bo != null)
                            result.Add(bo);
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Das erste ausgewaehlte Objekt des aktuellen Reiters (Grid oder Baum); null ohne Auswahl.
    /// </summary>
    public BasicObject GetSelectedItem()
    {
        return GetSelectedObjects().FirstOrDefault();
    }

    /// <summary>
    /// Hides the whole grid and tree area while no tab exists.
    /// </summary>
    public string IsGridVisible()
    {
        if (_tabPages.Count == 0)
        {
            return "sm-linklist-hidden";
        }

        return string.Empty;
    }

    /// <summary>
    /// Only GridFlatList shows the grid, so for -1 and for Viewholder this returns the hidden
    /// class.
    /// </summary>
    public string IsGridViewVisible()
    {
        if (IsGridView() == false)
        {
            return "sm-linklist-hidden";
        }

        return string.Empty;
    }

    /// <summary>
    /// Only the two tree view types show the tree; for every other value, -1 included, the tree is
    /// hidden.
    /// </summary>
    public string IsTreeViewVisible()
    {
        if (this._currentViewType != (int)ViewTypes.GridTreeList && this._currentViewType != (int)ViewTypes.FlatTreeList)
            return "sm-linklist-hidden";

        return string.Empty;
    }

    /// <summary>
    /// Also decides which component RefreshViewAsync, GetSelectedObjects and the drop handlers use;
    /// anything other than GridFlatList is treated as tree mode there.
    /// </summary>
    public bool IsGridView()
    {
        if (this._currentViewType != (int)ViewTypes.GridFlatList)
            return false;
        return true;
    }

    /// <summary>Anzeigeeinstellungen sind verfuegbar, sobald der aktive Link-Tab und der jeweils dazugehoerige Grid- oder Tree-Anzeigeeinstellungsdialog vorhanden sind.</summary>
    public bool CanOpenDisplaySettings =>
        GetCurrentTab() != null &&
        ((IsGridView() && SmGrid != null) ||
         ((this._currentViewType == (int)ViewTypes.GridTreeList ||
           this._currentViewType == (int)ViewTypes.FlatTreeList) && SmTree != null));

    /// <summary>Zeigt die Anzeigeeinstellungen des SmGrid oder SmTree im aktiven Link-List-Tab.</summary>
    public async Task ShowDisplaySettingsAsync()
    {
        // The guard also returns when the tab exists but the component for the current view type
        // is missing.
        if (!CanOpenDisplaySettings) return;
        if (IsGridView() && SmGrid != null)
            await SmGrid.ShowDisplaySettingsAsync(SmGrid.ViewName);
        else if (SmTree != null && GetCurrentTab() is { } tab)
            await SmTree.ShowDisplaySettingsAsync(tab.BaseViewName);
    }

    /// <summary>
    /// This overload defaults openLinkList to true and forwards the current tab's Id with a fresh
    /// MouseEventArgs; without a selected tab it does nothing.
    /// </summary>
    public void OpenViewButton(bool openLinkList = true)
    {
        var tab = GetCurrentTab();
        if (tab != null)
            OpenViewButton(tab.Id, new MouseEventArgs(), openLinkList);
    }

    /// <summary>
    /// Raises OpenLinkViewRequested for the first tab whose Id equals ts, and only while ObjectId
    /// has a value; the -1 from ClearLinksAsync has a value, but the tab list is then empty.
    /// </summary>
    public void OpenViewButton(string ts, MouseEventArgs args, bool openLinkList = false)
    {
        for (int i = 0; i < _tabPages.Count; i++)
        {
            if (ObjectId.HasValue && ts == _tabPages[i].Id)
            {
                OpenLinkViewRequested?.Invoke(
                    new LinkViewRequest
                    { LinkTab = _tabPages[i], OpenLinkList = openLinkList });
                return;
            }
        }
    }

    /// <summary>
    /// Runs only when a drop target was recorded; the object is resolved through Bom and, if the
    /// upload window is available, shown there with a new Guid string and the source label
    /// "LinkList". The render request runs in every case past the first check.
    /// </summary>
    private async Task OnChange(Microsoft.AspNetCore.Components.Forms.InputFileChangeEventArgs e)
    {
        if (!_currentDragDropItem.HasValue)
            return;

        var droppedItem = _currentDragDropItem;
        if (droppedItem.HasValue)
        {
            BasicObject bo = null;
            bo = this.Bom.GetBasicObject(droppedItem.Value.Item1, droppedItem.Value.Item2);
            if (bo != null)
            {
                if (StateProvider.GetUploadWindow() is UploadWindow wnd)
                    await wnd.ShowUploadWindowAsync(Guid.NewGuid().ToString(), e, ProfileCardModel, bo, "LinkList");
            }
        }

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Registers ExecuteCommand under "LinkList" plus the component Id, then sends a
    /// RegisterObjectNotify message carrying that key and the token, serialized with the standard
    /// options; DisposeAsyncCore sends the matching unregister message with the same key.
    /// </summary>
    protected override async Task OnInitializedSafeAsync()
    {
        this._registerKey = "LinkList" + Id.ToString();
        await SeltavanClient.RegisterCallBackMethod(_registerKey, ExecuteCommand);
        RegisterObjectNotifyRequest regu = new RegisterObjectNotifyRequest();
        JsonSerializerOptions options = StandardSerializerOptions.GetOptions();
        regu.RegisterKey = this._registerKey;
        regu.Token = StateProvider.GetTokenId();
        var functioncall = JsonSerializer.Serialize(regu, options);
        PririDex.Common.HelpFunctions.SendMessageToClient(SeltavanClient, "RegisterObjectNotify", functioncall);
    }

    /// <summary>
    /// Invalid JSON makes Deserialize throw, which reaches the caller. A refresh only happens when
    /// the change types contain Change and the object keys contain the current owner's key; every
    /// call that does not throw returns the same acknowledgement string.
    /// </summary>
    private async Task<string> ExecuteCommand(string sender, string command)
    {
        JsonSerializerOptions options = StandardSerializerOptions.GetOptions();
        var data = JsonSerializer.Deserialize<UpdateViewRequest>(command, options);
        // The owner is captured before the awaits, so the check inside InvokeAsync can skip the
        // refresh when another owner was set in the meantime.
        BasicObject currentParentObject = this._currentParentObject;
        if (data != null && data.ObjectKeys != null && data.ChangeType != null && currentParentObject != null &&
            data.ChangeType.Contains(ChangeType.Change) &&
            data.ObjectKeys.Contains(currentParentObject.GetKey()))
        {
            // InvokeAsync moves the refresh onto the renderer's context; DisplayLinksAsync is
            // called with the owner's own ids and the current view name, so it reloads rather than
            // switches owner.
            await InvokeAsync(() => this._currentParentObject == currentParentObject
                ? this.DisplayLinksAsync(currentParentObject.ClassId, currentParentObject.ObjectId, this._viewName, false, CancellationToken.None)
                : Task.CompletedTask);
            await InvokeAsync(StateHasChanged);
        }

        return "</OK>";
    }

    /// <inheritdoc />
    protected override async Task OnAfterRenderSafeAsync(bool firstRender)
    {
        // After disposal started, no script setup, redisplay or owner registration may run.
        if (_disposing)
            return;

        if (firstRender)
        {
            // The drop zone is set up once, and only when the container, the InputFile and
            // AllowDropZone are all present; the script module is imported from the component
            // library's static content.
            this.IndexDotNetInstance = DotNetObjectReference.Create(this);
            if (_dropZoneElement.HasValue && _inputFile != null && AllowDropZone)
            {
                _module = await Js.InvokeAsync<IJSObjectReference>("import",
                    "./_content/PririDex.SharedComponents/dropZone.js");

                if (_inputFile != null)
                    _dropZoneInstance =
                        await _module.InvokeAsync<IJSObjectReference>("initializeFileDropZone",
                            IndexDotNetInstance, _dropZoneElement, _inputFile.Element);
            }
        }

        var curTab = GetCurrentTab();
        // Two values identify the shown links: the related class and the direction used for the query.
        // Comparing only the class would keep a child-link view active after switching the tab to its derived parent-link view.
        if (curTab != null && (curTab.ClassId != _currentShownClassId || curTab.Direction != _currentShownDirection))
        {
            // A change to the active tab is picked up here after the tab strip re-renders; at -1
            // nothing is redisplayed, because that value comes from DisplayLinksAsync, which
            // displays the tab itself, or from ClearLinksAsync.
            if (_currentShownClassId > -1)
                await DisplayCurrentTabAsync(CancellationToken.None);
        }
        // Register the current owner object whenever it changed.
        if (this.TryGetCurrentObject(out int cid, out int oid))
            if (this._currentParentObject == null || this._currentParentObject.ClassId != cid || this._currentParentObject.ObjectId != oid)
                if (cid > 0)
                    if (oid > 0)
                    {
                        // The clear version is captured before awaiting the unregistration;
                        // afterwards the method stops if links were cleared or disposal started,
                        // if the owner changed again, or if another render pass already registered
                        // this same owner during the await.
                        long clearVersion = this._linkListClearVersion;
                        await UnregisterObjectAsync(this._currentParentObject);
                        if (clearVersion != this._linkListClearVersion ||
                            !this.TryGetCurrentObject(out int currentClassId, out int currentObjectId) ||
                            currentClassId != cid ||
                            currentObjectId != oid ||
                            (this._currentParentObject != null &&
                             this._currentParentObject.ClassId == cid &&
                             this._currentParentObject.ObjectId == oid))
                            return;

                        // The new owner is resolved and subscribed only after the previous one was
                        // unsubscribed, so at most this path's owner is added per pass.
                        this._currentParentObject = this.Bom.GetBasicObject(cid, oid);
                        await RegisterObjectAsync(this._currentParentObject);
                    }
    }

    /// <summary>
    /// Null is ignored; removing the marker, unsubscribing and stopping the listener run in that
    /// order, and any exception is swallowed so callers in clear and dispose paths continue.
    /// </summary>
    private async Task UnregisterObjectAsync(BasicObject basicObject)
    {
        if (basicObject == null)
            return;

        try
        {
            string _;
            this._registeredObjects.TryRemove(basicObject, out _);
            basicObject.ObjectChanged -= ParentObject_Changed;
            await basicObject.CancelListenToBasicObject();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Null is ignored; an object with a marker is skipped, so repeated registration does not
    /// subscribe ParentObject_Changed twice. Exceptions are swallowed.
    /// </summary>
    private async Task RegisterObjectAsync(BasicObject basicObject)
    {
        if (basicObject == null)
            return;

        try
        {
            string _;
            // The earlier declaration makes _ a real local here rather than a discard, so
            // IsNullOrEmpty reads the marker looked up for the object.
            this._registeredObjects.TryGetValue(basicObject, out _);
            if (string.IsNullOrEmpty(_))
            {
                this._registeredObjects.TryAdd(basicObject, "1");
                basicObject.ObjectChanged += ParentObject_Changed;
                await basicObject.SetListenToBasicObject();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only Change notifications whose key equals the current owner's key lead to a reload.
    /// </summary>
    private async Task ParentObject_Changed(ObjectChangedMessage arg)
    {
        if (arg.ChangeType != PririDex.Common.Enum.ChangeType.Change)
            return;

        // Capture the object under change handling; it can change on the UI thread before this callback continues.
        BasicObject updatedObject = this._currentParentObject;
        string currentObjectKey = updatedObject?.GetKey();
        if (updatedObject == null || arg.ObjectKey != currentObjectKey)
            return;

        // DisplayLinksAsync resets _currentShownClassId to -1, so the shown class and direction
        // are read beforehand to be written back once the reload finishes.
        var currentClsId = this._currentShownClassId;
        var currentDirection = this._currentShownDirection;
        await InvokeAsync(() => this._currentParentObject == updatedObject
            ? this.DisplayLinksAsync(updatedObject.ClassId, updatedObject.ObjectId, this._viewName, false, CancellationToken.None)
            : Task.CompletedTask);
        if (currentClsId > 0 && this._currentParentObject == updatedObject)
        {
            // Preserve the visible related-data context across a parent refresh.
            // Without it, the next render would query the parent class again and draw an unrelated tab.
            this._currentShownClassId = currentClsId;
            this._currentShownDirection = currentDirection;
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Keeps the selection for this control and passes it on unchanged to the owner.
    /// </summary>
    private void OnGridSelectionChanged(List<SeltavanItem> obj)
    {
        this._currentSelection = obj;
        OnSelectionChanged?.Invoke(obj);
    }

    /// <summary>
    /// Refreshes views in standard list mode or in structure tree mode.
    /// </summary>
    public async Task RefreshViewAsync()
    {
        // Chooses by IsGridView, so the tree is refreshed for every view type except GridFlatList,
        // -1 included.
        if (SmGrid != null && IsGridView())
        {
            await SmGrid.RefreshViewAsync();
        }
        else if (SmTree != null && !IsGridView())
        {
            await SmTree.RefreshViewAsync();
        }
    }

    /// <summary>
    /// Activates and selects the addressed row in the loaded view of a related class tab.
    /// Returns true when persisted row selection was restored or the tree selection was loaded.
    /// </summary>
    public async Task<bool> SelectLinkedItemAsync(int classId, int objectId, CancellationToken cancellationToken,
        Func<List<SeltavanItem>, Task> onRestored = null)
    {
        // The root ids, view name and generation are captured so every await can be checked
        // against a change of owner or a newer request.
        var rootClassId = ClassId; var rootObjectId = ObjectId; var rootViewName = _viewName; var generation = _linkListGeneration;
        // A Child tab of the class is preferred; otherwise any tab of that class, such as its
        // Parent tab, is used.
        var tab = _tabPages.FirstOrDefault(candidate => candidate.ClassId == classId && candidate.Direction == LinkViewDirection.Child) ??
                  _tabPages.FirstOrDefault(candidate => candidate.ClassId == classId);
        if (tab == null || cancellationToken.IsCancellationRequested) return false;
        SetSelectedTab(tab);
        await DisplayCurrentTabAsync(cancellationToken);
        // Displaying the tab awaits server calls; if anything captured above changed, or another
        // tab became current, the selection is abandoned with false.
        if (cancellationToken.IsCancellationRequested || generation != _linkListGeneration || ClassId != rootClassId || ObjectId != rootObjectId || !string.Equals(_viewName, rootViewName, StringComparison.Ordinal) || GetCurrentTab() != tab)
            return false;
        var selection = new ViewSelectionObject { ClassId = classId, ObjectId = objectId };
        bool selected;
        // Viewholder and GridFlatList restore the selection in the grid, the two tree types select
        // the loaded object in the tree, and any other view type, -1 included, returns false.
        if ((_currentViewType == (int)ViewTypes.Viewholder || _currentViewType == (int)ViewTypes.GridFlatList) && SmGrid != null)
            selected = await SmGrid.RestoreSelectionAsync(selection, cancellationToken, onRestored: items => NotifyRestoredSelectionAsync(items, onRestored));
        else if ((_currentViewType == (int)ViewTypes.GridTreeList || _currentViewType == (int)ViewTypes.FlatTreeList) && SmTree != null)
            selected = await SmTree.SelectLoadedObjectAsync(classId, objectId, cancellationToken, items => NotifyRestoredSelectionAsync(items, onRestored));
        else return false;
        // The same conditions are checked again after the selection await, so true means the
        // selection happened and the context it was made in is still the visible one.
        return selected && !cancellationToken.IsCancellationRequested && generation == _linkListGeneration && ClassId == rootClassId && ObjectId == rootObjectId && string.Equals(_viewName, rootViewName, StringComparison.Ordinal) && GetCurrentTab() == tab;
    }

    /// <summary>Stores the restored LinkList rows as the current selection and passes them on to the caller or the selection handler.</summary>
    private async Task NotifyRestoredSelectionAsync(List<PririDex.Common.Objects.SeltavanItem> items, Func<List<PririDex.Common.Objects.SeltavanItem>, Task> onRestored)
    {
        // The restored rows become the current selection before the caller's callback runs; only
        // when no callback was given is OnSelectionChanged raised instead.
        _currentSelection = items;
        if (onRestored != null) await onRestored(items);
        else OnSelectionChanged?.Invoke(items);
    }

    /// <summary>
    /// Selects all rows in the current link view.
    /// </summary>
    public async Task SelectAll()
    {
        // Calls the grid whenever it exists, whatever _currentViewType is; the same holds for
        // SetCurrentObject, ExportGrid and, once a tab is selected, HardRefreshViewAsync.
        if (SmGrid != null)
        {
            await SmGrid.SelectAll();
        }
    }

    /// <summary>
    /// Sets the current object context in the internal link grid.
    /// </summary>
    public void SetCurrentObject(int classId, int objectId)
    {
        if (SmGrid != null)
        {
            SmGrid.SetCurrentObject(classId, objectId);
        }
    }

    /// <summary>
    /// Exports the current grid view when a link grid is active.
    /// </summary>
    public async Task ExportGrid()
    {
        if (SmGrid != null)
        {
            await SmGrid.ExportGrid();
        }
    }

    /// <summary>
    /// Performs a hard refresh of the current link view.
    /// </summary>
    public async Task HardRefreshViewAsync()
    {
        if (GetCurrentTab() == null)
            return;
        if (SmGrid != null)
        {
            await SmGrid.HardRefreshViewAsync();
        }
    }
    /// <summary>
    /// In grid mode the owner object, not the dropped row, becomes the upload target and the row
    /// text goes to the grid; in tree mode the first selected tree object becomes the target.
    /// Exceptions are swallowed and an empty string is always returned.
    /// </summary>
    [JSInvokable]
    public string SetDroppedRow(string obj)
    {
        try
        {
            if (IsGridView())
            {
                // With no valid owner the previously recorded drop target stays in place.
                if (TryGetCurrentObject(out int classId, out int objectId))
                    _currentDragDropItem = (classId, objectId);
                CurrentGrid?.SetDroppedRow(obj);
            }
            else
            {
                var currentTree = SmTree;
                if (currentTree != null)
                {
                    var selected = currentTree.SelectedObjects;
                    if (selected != null && selected.Count > 0)
                    {
                        // Reads the selection again through SmTree rather than through the
                        // selected list checked above.
                        _currentDragDropItem = (SmTree.SelectedObjects[0].GetClassId(),
                            SmTree.SelectedObjects[0].GetObjectId());
                    }
                }
            }
        }
        catch
        {
        }

        return string.Empty;
    }

    /// <summary>
    /// Both strings must parse as integers; null, non-numeric or overflowing values throw, and then
    /// in tree mode the first selected tree object is used, while in grid mode the previous drop
    /// target stays.
    /// </summary>
    [Microsoft.JSInterop.JSInvokable]
    public string SetDroppedTreeItem(string classId, string objectId)
    {
        try
        {
            _currentDragDropItem = (int.Parse(classId), int.Parse(objectId));
        }
        catch
        {
            if (!IsGridView())
            {
                var currentTree = SmTree;
                if (currentTree != null)
                {
                    var selected = currentTree.SelectedObjects;
                    if (selected != null && selected.Count > 0)
                    {
                        _currentDragDropItem = (SmTree.SelectedObjects[0].GetClassId(),
                            SmTree.SelectedObjects[0].GetObjectId());
                    }
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Removes all currently displayed link tabs and their loaded link views.
    /// </summary>
    public async Task ClearLinksAsync()
    {
        // Raising both counters makes running displays stale and stops a pending owner
        // registration in OnAfterRenderSafeAsync; the -1 ids make TryGetCurrentObject fail until
        // the next DisplayLinksAsync.
        _linkListGeneration++;
        _linkListClearVersion++;
        _pendingTabDisplay = null;
        // A new owner selection must not request tabs that belonged to its previous context.
        _currentShownClassId = -1;
        ClassId = -1;
        ObjectId = -1;
        // Each tab drops its runtime grid view context before the list is emptied, so no grid
        // context of the old owner outlives the clear.
        foreach (var tab in _tabPages)
            tab.ClearRuntimeGridViewContext();
        _tabPages.Clear();
        // The owner is detached before the render and unsubscribed only afterwards, so callbacks
        // arriving in between find no current owner and do nothing.
        var oldParent = this._currentParentObject;
        this._currentParentObject = null;
        await InvokeAsync(StateHasChanged);
        await UnregisterObjectAsync(oldParent);
    }

    /// <summary>
    /// Loads linked objects for an owner object and displays the resulting tabs.
    /// </summary>
    public async Task DisplayLinksAsync(int classId, int objectId, string viewName, bool showSelection, CancellationToken cancelToken, Func<bool> isCurrent = null)
    {
        // While offline the call returns before anything changes; an isCurrent callback that
        // already reports false also returns before the generation is raised.
        if (StateProvider.IsOnline == false) return;
        // Display requests must not mutate the visible tab set for a stale tree or grid selection.
        if (isCurrent != null && !isCurrent()) return;
        // Any earlier call still awaiting something sees a different generation at its next Stale
        // check and returns without touching the tabs.
        long generation = ++_linkListGeneration;
        _currentShownClassId = -1;
        // A different view name counts as an owner change just like different ids.
        bool ownerChanged = !ClassId.HasValue || ClassId.Value != classId ||
                            !ObjectId.HasValue || ObjectId.Value != objectId ||
                            !string.Equals(_viewName, viewName, StringComparison.Ordinal);
        if (ownerChanged)
        {
            // Tab instances live beyond each request and RuntimeGridViewKey is the DataGrid instance identity.
            // Rebuilding or refreshing tabs for a new owner must not keep an old grid context alive.
            foreach (var oldTab in _tabPages)
                oldTab.ClearRuntimeGridViewContext();
        }
        ClassId = classId;
        ObjectId = objectId;
        _viewName = viewName;
        
        // The saved order is rebuilt for every call; it stays empty when the view settings carry
        // no LinkOrder.
        this._linkTabOrder = new Dictionary<int, int>();

        ClassManager cm = StateProvider.GetClassManager();
        if (cm == null)
            return;

        Class cls = await cm.GetClassAsync(classId);
        if (Stale(generation, isCurrent)) return;

        if (cls == null)
            return;

        // The endpoint is relative to the HTTP client's base address; with ShowRecycled the
        // trash-bin variant is used instead.
        var url = StateProvider.GetHttpClient().BaseAddress?.ToString() + "GetPossibleLinks";
        if (ShowRecycled)
            url = StateProvider.GetHttpClient().BaseAddress?.ToString() + "TrashBin/GetPossibleLinksRecycled";

        var linkRequest = new PossibleLinkRequest
        {
            ObjectId = objectId,
            ClassId = classId,
            GetLinkClassIds = true,
            Token = StateProvider.GetTokenId()
        };

        // Hierarchical links are requested unless the option is exactly
        // GotoOnlychildClassesOfList; missing options count as requesting them.
        var showLinks = StateProvider.GetOptions()?.LinkListShowHierachicalLinks;
        if (showLinks.HasValue && showLinks.Value == TabSettingsEnum.GotoOnlychildClassesOfList)
            linkRequest.GetHLinks = false;
        else
            linkRequest.GetHLinks = true;

        // The tab visibility is owned by the view the user is currently viewing.
        // Reading another cached display setting here let that view decide the parent-object tab,
        // for example showing an unrelated parent tab inside an article-only child-link view.
        GetViewQueryResponse gridViewSettings =
            await SmGridHelper.GetGridViewSettingsAsync(StateProvider, viewName, false, currentViewQuery: string.Empty, parentClass: null, childClass: null, objectId: null, cancelToken: cancelToken,
                showRecycled: ShowRecycled, direction: LinkViewDirection.Child);
        if (Stale(generation, isCurrent)) return;

        ViewSettingsData vsd = null;
        if (gridViewSettings != null && !string.IsNullOrEmpty(gridViewSettings.ViewSettings))
        {
            // The persisted settings are decoded for the view name, with the device flag set for
            // mobile and tablet.
            vsd =
                SmGridHelper.ExtractViewSettingsFromBase64(gridViewSettings.ViewSettings, viewName,
                    StateProvider.DeviceMode is DeviceClass.Mobile or DeviceClass.Tablet);
        }

        if (vsd != null)
        {
            var vso = new ViewSettingsObject();
            SmGridHelper.ApplyPersistedViewSettings(vso, vsd);
            // Parent links are requested only when the persisted settings set ShowParentInLinkList
            // to true; without settings the request keeps its default.
            linkRequest.IncludeParentLinks = vso.ShowParentInLinkList == true;
        }

        // The request body uses camelCase names and indented output, separately from the standard
        // serializer options used for the notify messages.
        var opt = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true
        };
        var content = new StringContent(JsonSerializer.Serialize(linkRequest, opt),
            Encoding.UTF8, "application/json");

        // A failed or cancelled post becomes a null response; the tab list is then neither cleared
        // nor rebuilt, and the method still goes on to display the current tab from the old list.
        HttpResponseMessage? response;
        try
        {
            response = await StateProvider.GetHttpClient().PostAsync(url, content, cancelToken);
        }
        catch
        {
            response = null;
        }
        if (Stale(generation, isCurrent)) return;

        // LinkOrder is Base64 UTF-8 text of "classId,position" pairs joined by semicolons. For
        // example "12,0;7,1" yields {12→0, 7→1} and maxOrder 1. Entries without exactly two parts
        // are skipped; a parse error ends the loop but keeps the pairs already read, and invalid
        // Base64 leaves the map empty.
        int maxOrder = -1;
        if (vsd != null && !string.IsNullOrEmpty(vsd.LinkOrder))
        {
            try
            {
                var decodedOrder = Encoding.UTF8.GetString(Convert.FromBase64String(vsd.LinkOrder));
                foreach (var linkTab in decodedOrder.Split(';'))
                {
                    var tabValues = linkTab.Split(',');
                    if (tabValues.Length == 2)
                    {
                        var newOrder = int.Parse(tabValues[1]);
                        var id = int.Parse(tabValues[0]);
                        if (newOrder > maxOrder)
                            maxOrder = newOrder;
                        if (this._linkTabOrder.ContainsKey(id))
                            this._linkTabOrder[id] = newOrder;
                        else
                            this._linkTabOrder.Add(id, newOrder);
                    }
                }
            }
            catch
            {
            }
        }

        // clear current tab-pages
        if (response != null && response.IsSuccessStatusCode)
        {
            // The selected class and direction and the old tab instances are kept before clearing,
            // so the same tab can be reselected and runtime grid contexts carried over to the new
            // instances.
            LinkListTabPages selectedTab = GetCurrentTab();
            var tabsBeforeRefresh = _tabPages.ToList();
            int? selectedClass = selectedTab?.ClassId;
            PririDex.Common.Requests.LinkViewDirection? selectedDirection = selectedTab?.Direction;
            // The list is emptied before the body is read; an exception while reading or building
            // leaves it partly filled or empty, as the catch below describes.
            _tabPages.Clear();
            try
            {
                // Key for deduplication: one tab per class and direction, with the first instance
                // kept.
                var tabPageIds = new HashSet<(int ClassId, PririDex.Common.Requests.LinkViewDirection Direction)>();
                var lnkResponses = await response.Content.ReadFromJsonAsync<PossibleLinkResponse>(cancelToken);
                // A stale result returns at once, leaving _tabPages as it stands at that point.
                if (Stale(generation, isCurrent)) return;

                ClassManager cm2 = StateProvider.GetClassManager();
                if (lnkResponses != null && cm2 != null)
                {
                    // PossibleLinkClassIds, which carry direction and link class, take precedence;
                    // PossibleLinkIds is read only when that list is null.
                    if (lnkResponses.PossibleLinkClassIds != null)
                    {
                        foreach (var link in lnkResponses.PossibleLinkClassIds)
                        {
                            Class childClass = await cm2.GetClassAsync(link.LinkedClassId ?? -1);
                            if (Stale(generation, isCurrent)) return;
                            // A class without read right is skipped; a class that could not be
                            // loaded passes this check but matches none of the following branches,
                            // which all require it.
                            if (childClass != null && cm2.HasRight(childClass.Id, RightType.Read) == false)
                                continue;
                            
                            // Ordinary classes, meaning not super, not structure and not named
                            // "Tabellendaten", become tabs when the link has a link class and that
                            // link class is readable too.
                            if (childClass != null && link.LinkClassId.HasValue && (cm2.IsSuperClass(childClass) == false && childClass.IsStructureClass() == false && childClass.Name != "Tabellendaten"))
                            {
                                if (!cm2.HasRight(link.LinkClassId ?? -1, RightType.Read))
                                    continue;

                                await cm2.GetClassAsync(childClass.Id);
                                if (Stale(generation, isCurrent)) return;

                                // Parent-direction tabs get a title prefix, so both directions of
                                // the same class remain distinguishable in the strip.
                                var linkTab = new LinkListTabPages()
                                {
                                    ClassId = childClass.Id,
                                    BaseViewName = viewName,
                                    TabTitle = link.Direction == LinkViewDirection.Parent ? $"Übergeordnet: {childClass.DisplayName}" : childClass.DisplayName,
                                    ParentClassId = cls.Id,
                                    ObjectId = objectId,
                                    Direction = link.Direction
                                };
                                // A second entry for the same class and direction is dropped,
                                // keeping the first instance.
                                if (!tabPageIds.Add((linkTab.ClassId, linkTab.Direction)))
                                    continue;

                                _tabPages.Add(linkTab);
                                continue;
                            }

                            // Structure classes that are not super classes never get a tab.
                            if (childClass != null && link.LinkClassId.HasValue && (cm2.IsSuperClass(childClass) == false && childClass.IsStructureClass() && childClass.Name != "Tabellendaten"))
                                continue;

                            //for automatic view selection
                            if (childClass != null && link.LinkClassId.HasValue && (cm2.IsSuperClass(childClass) && cm2.GetChildClasses(childClass.Id).Count == 0))
                            {
                                // A super class becomes a tab only when it has no child classes
                                // and the link class is readable; super classes with child classes
                                // are dropped.
                                if (cm2.HasRight(link.LinkClassId ?? -1, RightType.Read))
                                {
                                    await cm2.GetClassAsync(childClass.Id);
                                    if (Stale(generation, isCurrent)) return;

                                    var linkTab = new LinkListTabPages()
                                    {
                                        ClassId = childClass.Id,
                                        BaseViewName = viewName,
                                        TabTitle = link.Direction == LinkViewDirection.Parent ? $"Übergeordnet: {childClass.DisplayName}" : childClass.DisplayName,
                                        ParentClassId = cls.Id,
                                        ObjectId = objectId,
                                        Direction = link.Direction
                                    };
                                    // Preserve the first tab instance for a duplicate class-direction combination.
                                    // Replacing it can destroy references while LintList still selects or verifies it.
                                    if (tabPageIds.Add((linkTab.ClassId, linkTab.Direction)))
                                        _tabPages.Add(linkTab);
                                }
                            }
                        }
                    }
                    else if (lnkResponses.PossibleLinkIds != null)
                    {
                        // This older form carries class ids only: tabs keep the default Direction,
                        // no link class right is checked, and the same class filters apply as
                        // above.
                        for (var i = 0; i < lnkResponses.PossibleLinkIds.Count; i++)
                        {
                            Class childClass = await cm2.GetClassAsync(lnkResponses.PossibleLinkIds[i]);
                            if (Stale(generation, isCurrent)) return;
                            if (childClass != null && cm2.HasRight(childClass.Id, RightType.Read) == false)
                                continue;
                            if (childClass != null && (cm2.IsSuperClass(childClass) == false && childClass.IsStructureClass() == false && childClass.Name != "Tabellendaten"))
                            {
                                await cm2.GetClassAsync(childClass.Id);
                                if (Stale(generation, isCurrent)) return;

                                var linkTab = new LinkListTabPages()
                                {
                                    ClassId = childClass.Id,
                                    BaseViewName = viewName,
                                    TabTitle = childClass.DisplayName,
                                    ParentClassId = cls.Id,
                                    ObjectId = objectId
                                };
                                // Deduplication uses the default Direction, so a class listed
                                // twice yields one tab.
                                if (tabPageIds.Add((linkTab.ClassId, linkTab.Direction)))
                                    _tabPages.Add(linkTab);
                                continue;
                            }

                            if (childClass != null && (cm2.IsSuperClass(childClass) == false && childClass.IsStructureClass() && childClass.Name != "Tabellendaten"))
                                continue;

                            //for automatic view selection
                            if (childClass != null && (cm2.IsSuperClass(childClass) && cm2.GetChildClasses(childClass.Id).Count == 0))
                            {
                                // As in the first branch, a super class is accepted only when it
                                // has no child classes.
                                await cm2.GetClassAsync(childClass.Id);
                                if (Stale(generation, isCurrent)) return;

                                var linkTab = new LinkListTabPages()
                                {
                                    ClassId = childClass.Id,
                                    BaseViewName = viewName,
                                    TabTitle = childClass.DisplayName,
                                    ParentClassId = cls.Id,
                                    ObjectId = objectId
                                };
                                if (tabPageIds.Add((linkTab.ClassId, linkTab.Direction)))
                                    _tabPages.Add(linkTab);
                            }
                        }
                    }
                }
            }
            catch
            {
                // If the response body is invalid, leave the cleared tab set in place.
            }

            // Each new tab receives the list of previous instances to restore its runtime grid
            // view context from.
            foreach (var tab in _tabPages)
                tab.RestoreRuntimeGridViewContext(tabsBeforeRefresh);
            // Saved order is applied first, then the remembered class and direction are
            // reselected; without a previous selection the -1 class makes SetSelectedTab fall back
            // to the first Child tab or the first tab.
            SortLinkList(maxOrder);
            SetSelectedTab(selectedClass ?? -1, selectedDirection ?? PririDex.Common.Requests.LinkViewDirection.Child);
        }

        // Start the view-information request as soon as the tab set is known, before the state-changed round trip blocks.
        Task<GetViewInformationResponse>? prefetchedViewInfo = null;
        // The view information request is started before the render below, so its server round
        // trip overlaps with rendering; DisplayCurrentTabAsync awaits the task instead of starting
        // a second request.
        var curTab = GetCurrentTab();
        if (curTab != null && !string.IsNullOrEmpty(curTab.BaseViewName)
            && TryGetCurrentObject(out int pcid, out int poid) && pcid > 0 && poid > 0)
        {
            prefetchedViewInfo = SmGridHelper.GetViewInformationAsync(StateProvider,
                curTab.BaseViewName, true, pcid, curTab.ClassId, pcid, poid, CancellationToken.None);
        }

        // Rendering here shows the new tabs before the view loads; a newer request started
        // meanwhile ends this one.
        await InvokeAsync(StateHasChanged);
        if (Stale(generation, isCurrent)) return;
        // On cancellation the owner context is cleared to null and the shown class to -1, so
        // TryGetCurrentObject fails, while the tab list stays as built.
        if (cancelToken.CanBeCanceled && cancelToken.IsCancellationRequested)
        {
            this._currentShownClassId = -1;
            this.ClassId = null;
            this.ObjectId = null;
            this._viewName = string.Empty;
            return;
        }

        // The display goes through the queue, so it waits behind a display already running.
        await DisplayCurrentTabAsync(cancelToken, prefetchedViewInfo, isCurrent);
        if (Stale(generation, isCurrent)) return;
        // With showSelection the tab selection window opens once the tab view is loaded.
        if (showSelection)
        {
            await ShowTabPageSelectionAsync();
        }

        // With no tabs, -5 is passed to ChangeViewCountAsync without waiting for it.
        if (_tabPages.Count == 0)
            _ = StateProvider.ChangeViewCountAsync("", -5);
    }

    /// <summary>
    /// After the comparer sort, each saved position 0..maxOrder is filled with the class saved for
    /// it. Example: tabs [A(3), B(5), C(9)] with order {9→0, 3→1}: i=0 moves C to the front, giving
    /// [C, A, B]; i=1 moves A to index 1, leaving [C, A, B].
    /// </summary>
    private void SortLinkList(int maxOrder = -1)
    {
        LinkListTabPagesComparer comparer = new LinkListTabPagesComparer();
        this._tabPages.Sort(comparer);
        if (maxOrder > -1)
        {
            for (int i = 0; i <= maxOrder; i++)
            {
                int ii = 0;
                // The first key found with position i wins; class id 0 is treated as no match
                // because of the check below.
                foreach (var k in this._linkTabOrder.Keys)
                {
                    if (this._linkTabOrder[k] == i)
                    {
                        ii = k;
                        break;
                    }
                }
                if (ii > 0)
                {
                    LinkListTabPages? dd = null;
                    // Child tabs are enumerated first, so when a class has both directions its
                    // Child tab is the one moved; positions beyond the list length are left alone.
                    foreach (var tabPage in this._tabPages.OrderByDescending(candidate => candidate.Direction == PririDex.Common.Requests.LinkViewDirection.Child))
                    {
                        if (tabPage.ClassId == ii)
                        {
                            if (i >= _tabPages.Count)
                                break;
                            _tabPages.Remove(tabPage);
                            dd = tabPage;
                            break;
                        }
                    }

                    if (dd != null)
                    {
                        try
                        {
                            _tabPages.Insert(i, dd);
                        }
                        catch
                        {
                            _tabPages.Add(dd);
                        }
                    }
                }
            }
        }
    }
    /// <summary>
    /// Index of the selected tab in _tabPages, read by ActiveTabId through the ActiveTabIndex
    /// property.
    /// </summary>
    private int _activeTabIndex = 0;
    // Each display request gets a new generation; results of an older generation are discarded.
    private long _linkListGeneration;
    // Incremented when the links are cleared or disposed, so a pending owner registration is abandoned.
    private long _linkListClearVersion;
    /// <summary>
    /// At most one display waits here; a newer request overwrites an older one, and clear or
    /// dispose drops it.
    /// </summary>
    private PendingTabDisplay? _pendingTabDisplay;
    /// <summary>
    /// True while the loop in DisplayCurrentTabAsync runs; later calls only queue their request.
    /// </summary>
    private bool _isDisplayingCurrentTab;
    /// <summary>
    /// A queued display: the generation it was queued under, its token, the optional prefetched
    /// view information and the optional currency check.
    /// </summary>
    private sealed record PendingTabDisplay(long Generation, CancellationToken CancelToken, Task<GetViewInformationResponse> Prefetched, Func<bool> IsCurrent);
    // True when a newer request superseded this one or its owner is no longer current.
    private bool Stale(long generation, Func<bool> isCurrent) => generation != _linkListGeneration || (isCurrent != null && !isCurrent());

    /// <summary>
    /// Displays the view of the active tab. <paramref name="prefetchedViewInfo"/> is a view-information request already started by the caller, otherwise null.
    /// A request arriving while another one runs is queued and executed afterwards.
    /// </summary>
    private async Task DisplayCurrentTabAsync(CancellationToken cancelToken, Task<GetViewInformationResponse>? prefetchedViewInfo = null, Func<bool> isCurrent = null)
    {
        // A call arriving during a running display returns at once after queuing, so its caller's
        // await finishes before that display actually runs.
        if (_isDisplayingCurrentTab)
        {
            _pendingTabDisplay = new PendingTabDisplay(_linkListGeneration, cancelToken, prefetchedViewInfo, isCurrent);
            return;
        }

        _isDisplayingCurrentTab = true;
        System.Runtime.ExceptionServices.ExceptionDispatchInfo failure = null;
        try
        {
            // The request is stamped with the current generation, not one passed by the caller, so
            // Stale in the core method compares against the counter as of this call.
            var displayRequest = new PendingTabDisplay(_linkListGeneration, cancelToken, prefetchedViewInfo, isCurrent);
            while (true)
            {
                try
                {
                    await DisplayCurrentTabCoreAsync(displayRequest.Generation, displayRequest.CancelToken, displayRequest.Prefetched, displayRequest.IsCurrent);
                }
                catch (Exception exception)
                {
                    // Only the first exception is kept; the loop still processes the queue, and
                    // the exception is rethrown with its original stack after the flags are reset.
                    failure ??= System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception);
                }
                var pending = _pendingTabDisplay;
                _pendingTabDisplay = null;
                // The loop ends when nothing is queued, the queued request is from an older
                // generation, or its owner is no longer current.
                if (pending == null || pending.Generation != _linkListGeneration ||
                    (pending.IsCurrent != null && !pending.IsCurrent()))
                    break;
                var displayed = GetCurrentTab();
                // A queued request for a tab that the last pass already shows would only reload
                // the same view, so the loop ends.
                if (displayed != null && displayed.ClassId == _currentShownClassId &&
                    displayed.Direction == _currentShownDirection)
                    break;
                displayRequest = pending;
            }
        }
        finally
        {
            // Resetting the flags in finally keeps a failed display from blocking every later one.
            _isDisplayingCurrentTab = false;
            _pendingTabDisplay = null;
        }
        failure?.Throw();
    }

    /// <summary>
    /// Both class lookups are started before either is awaited; without a class manager, or when
    /// either class is missing, the method returns before _currentViewType changes.
    /// </summary>
    private async Task DisplayCurrentTabCoreAsync(long generation, CancellationToken cancelToken, Task<GetViewInformationResponse>? prefetchedViewInfo, Func<bool> isCurrent)
    {
        LinkListTabPages curTab = GetCurrentTab();
        if (curTab == null)
            return;

        // Both class lookups run in parallel.
        var classTask = StateProvider.GetClassManager()?.GetClassAsync(curTab.ClassId);
        var parentClassTask = StateProvider.GetClassManager()?.GetClassAsync(curTab.ParentClassId);
        if (classTask == null || parentClassTask == null) return;
        await Task.WhenAll(classTask, parentClassTask);
        if (Stale(generation, isCurrent)) return;

        Class cls = await classTask;
        if (cls == null)
            return;
        Class parentClass = await parentClassTask;
        if (parentClass == null)
            return;
        
        int currentViewType = -1;

        // View information is only requested for a tab with a base view name and a valid owner; a
        // failed prefetched request counts as no information, leaving the view type at -1.
        if (!string.IsNullOrEmpty(curTab.BaseViewName)
            && TryGetCurrentObject(out int pcid, out int poid) && pcid > 0 && poid > 0)
        {
            GetViewInformationResponse viewInformation;
            if (prefetchedViewInfo != null)
            {
                try
                {
                    viewInformation = await prefetchedViewInfo;
                }
                catch
                {
                    viewInformation = null;
                }
            }
            else
            {
                viewInformation = await SmGridHelper.GetViewInformationAsync(StateProvider,
                    curTab.BaseViewName, true, pcid, cls.Id, pcid, poid);
            }
            if (viewInformation != null)
            {
                if (viewInformation.ViewType.HasValue)
                    currentViewType = viewInformation.ViewType.Value;
            }
        }
        if (Stale(generation, isCurrent)) return;

        // Written only after the stale check; -1 hides both grid and tree and loads neither.
        _currentViewType = currentViewType;

        // Shown class and direction are recorded before loading, so OnAfterRenderSafeAsync does
        // not start the same display again on the renders that follow.
        _currentShownClassId = cls.Id;
        _currentShownDirection = curTab.Direction;
        if ((currentViewType == (int)ViewTypes.GridFlatList || currentViewType == (int)ViewTypes.Viewholder) && SmGrid != null)
        {
            SmGrid tmpGrid = this.SmGrid;
            if (tmpGrid != null)
            {
                // The grid state is saved before the grid switches to the new class; LockFitting
                // and UnLockFitting are paired in finally so the lock is released even when
                // ShowViewAsync throws.
                await tmpGrid.SaveGridStateAsync();
                if (Stale(generation, isCurrent)) return;
                var sLock = tmpGrid.LockFitting();
                // In the recycled mode the grid gets settings that only set ShowRecycled;
                // otherwise no custom settings are passed.
                ViewSettingsObject? customSettings = ShowRecycled ? new ViewSettingsObject { ShowRecycled = true } : null;
                try
                {
                    await tmpGrid.ShowViewAsync(curTab.BaseViewName, string.Empty, cls, parentClass,
                        ObjectId, cancelToken, null, customSettings, linkDirection: curTab.Direction);
                }
                finally
                {
                    tmpGrid.UnLockFitting(sLock);
                }
                
            }
        }
        else if ((currentViewType == (int)ViewTypes.GridTreeList || currentViewType == (int)ViewTypes.FlatTreeList) && TryGetCurrentObject(out int parentClassId, out int parentObjectId))
        {
            if (SmTree != null && parentClassId > 0 && parentObjectId > 0)
            {
                // Rendering first applies the new view type to the tree's Class; SmTree is checked
                // again after that await because disposal can set it to null meanwhile.
                await InvokeAsync(StateHasChanged);
                if (Stale(generation, isCurrent)) return;
                if (SmTree != null)
                    await SmTree.DisplayLinkTree(curTab.BaseViewName, cls.Id, parentClassId, parentObjectId, this.ShowRecycled, curTab.Direction, curTab.RuntimeGridViewKey);
            }
        }

        await InvokeAsync(StateHasChanged);
    }
    

    /// <summary>
    /// Returns the first tab marked selected, or null when none is, such as after ClearLinksAsync.
    /// </summary>
    private LinkListTabPages GetCurrentTab()
    {
        foreach (var serverTabPage in _tabPages)
        {
            if (serverTabPage.IsSelected)
                return serverTabPage;
        }

        return null;
    }

    /// <summary>
    /// Picks the exact class and direction, else the Child tab of that class, else the first Child
    /// tab overall, else the first tab; an empty list selects nothing. Example: with tabs [A
    /// Parent, B Child], asking for (A, Child) finds no Child tab of A and falls back to B Child.
    /// </summary>
    private void SetSelectedTab(int classId, PririDex.Common.Requests.LinkViewDirection direction)
    {
        LinkListTabPages oppositeDirectionTab = null;
        foreach (var tab in _tabPages)
        {
            if (tab.ClassId != classId) continue;
            if (tab.Direction == direction)
            {
                if (!tab.IsSelected)
                    SetSelectedTab(tab);
                return;
            }

            if (tab.Direction == PririDex.Common.Requests.LinkViewDirection.Child)
                oppositeDirectionTab = tab;
        }

        if (oppositeDirectionTab != null)
        {
            SetSelectedTab(oppositeDirectionTab);
        }
        else if (_tabPages.Count > 0)
        {
            var fallbackTab = _tabPages.FirstOrDefault(tab => tab.Direction == PririDex.Common.Requests.LinkViewDirection.Child) ?? _tabPages[0];
            SetSelectedTab(fallbackTab);
        }
    }

    /// <summary>
    /// Marks exactly the given tab as selected; a tab not in the list leaves every tab unselected
    /// and the index unchanged.
    /// </summary>
    private void SetSelectedTab(LinkListTabPages t)
    {
        foreach (var serverTabPage in _tabPages)
        {
            serverTabPage.IsSelected = serverTabPage == t;
        }

        if (t.IsSelected)
        {
            // The field is written directly, bypassing the ActiveTabIndex setter and its call back
            // into this method.
            _activeTabIndex = _tabPages.IndexOf(t);
        }
    }

    /// <summary>
    /// Indices outside the list are ignored, as is the already selected tab.
    /// </summary>
    private void TelerikTabStrip_ActiveTabChanged(int newIndex)
    {
        if (newIndex >= 0 && newIndex < _tabPages.Count)
        {
            if (_tabPages[newIndex].IsSelected == false)
                SetSelectedTab(_tabPages[newIndex]);
        }
    }

    /// <summary>
    /// Runs once; raising both counters makes running displays and owner registrations stale.
    /// Unless called from disposal, the grid state is saved first, then grid and tree start
    /// disposing, the owner is unsubscribed, and a render empties the content because _disposing is
    /// set. Each step swallows its own exceptions.
    /// </summary>
    public async Task StartDisposeAsync(bool fromDispose = false)
    {
        if (_disposing)
            return;

        _disposing = true;
        _linkListGeneration++;
        _linkListClearVersion++;
        _pendingTabDisplay = null;
        if (SmGrid != null)
        {
            try
            {
                if (!fromDispose)
                    await SmGrid.SaveGridStateAsync();
            }
            catch
            {
            }

            try
            {
                await SmGrid.StartDisposeAsync();
            }
            catch
            {
            }
        }

        if (SmTree != null)
        {
            try
            {
                await SmTree.StartDisposeAsync();
            }
            catch
            {
            }
        }

        await UnregisterObjectAsync(this._currentParentObject);

        try
        {
            await InvokeAsync(StateHasChanged);
        }
        catch
        {
        }

        // Yields and waits briefly before returning, after the render request above.
        await Task.Yield();
        await Task.Delay(1);
    }

    /// <inheritdoc />
    protected override async ValueTask DisposeAsyncCore(bool disposing)
    {
        // Owner callbacks and the tab selection are released first, so nothing later in disposal
        // reaches the owner.
        ReleaseOwner();

        if (!_disposing)
        {
            try
            {
                // Passing true skips saving the grid state inside StartDisposeAsync.
                await StartDisposeAsync(true);
            }
            catch
            {
            }
        }

        if (SmGrid != null)
        {
            try
            {
                await SmGrid.DisposeAsync();
            }
            catch
            {
            }

            SmGrid = null;
        }

        if (SmTree != null)
        {
            try
            {
                await SmTree.DisposeAsync();
            }
            catch
            {
            }

            SmTree = null;
        }

        if (IndexDotNetInstance != null)
        {
            try
            {
                IndexDotNetInstance.Dispose();
            }
            catch
            {
            }

            IndexDotNetInstance = null;
        }

        if (_dropZoneInstance != null)
        {
            try
            {
                // The script's dispose function runs before the reference itself is released;
                // failures are ignored.
                await _dropZoneInstance.InvokeVoidAsync("dispose");
                await _dropZoneInstance.DisposeAsync();
            }
            catch
            {
            }

            _dropZoneInstance = null;
        }

        await UnregisterObjectAsync(this._currentParentObject);
        // The keys are copied and the dictionary cleared before unsubscribing each object; the
        // TryRemove inside UnregisterObjectAsync then finds nothing, which is harmless.
        var registeredObjects = _registeredObjects.Keys.ToList();
        _registeredObjects.Clear();
        foreach (var registeredObject in registeredObjects)
            await UnregisterObjectAsync(registeredObject);

        // Mirrors OnInitializedSafeAsync: the server is told to stop notifying this key, the
        // callback is removed and the key emptied so this block runs at most once.
        if (!string.IsNullOrEmpty(this._registerKey))
        {
            RegisterObjectNotifyRequest regu = new RegisterObjectNotifyRequest();
            JsonSerializerOptions options = StandardSerializerOptions.GetOptions();
            regu.RegisterKey = this._registerKey;
            regu.Token = StateProvider.GetTokenId();
            var functioncall = JsonSerializer.Serialize(regu, options);
            PririDex.Common.HelpFunctions.SendMessageToClient(SeltavanClient, "UnRegisterObjectNotify", functioncall);
            await SeltavanClient.UnRegisterCallBackMethod(_registerKey);
            _registerKey = string.Empty;
        }

        if (SmTree != null)
        {
            try
            {
                await SmTree.DisposeAsync();
            }
            catch
            {
            }

            SmTree = null;
        }

        ProfileCardModel = null;
        await base.DisposeAsyncCore(disposing);
    }

    /// <summary>
    /// Clears every reference to the owner's callbacks and view and unregisters the tab selection
    /// helper.
    /// </summary>
    private void ReleaseOwner()
    {
        OnSelectionChanged = null;
        OpenLinkViewRequested = null;
        SeltavanView = null;
        _lnkListSelection?.Unregister();
        _lnkListSelection = null;
    }

    /// <summary>
    /// With no argument the view toggles; true only switches grid to tree, false only tree to grid.
    /// An unknown view type (-1) counts as grid.
    /// </summary>
    public async Task RequestViewChangeAsync(bool? showAsTree = null)
    {
        if ((this._currentViewType < 0 || this._currentViewType == (int)ViewTypes.GridFlatList) && SmGrid != null)
        {
            if (showAsTree != false)
                await SmGrid.RequestTreeViewAsync();
        }
        else if (SmTree != null && showAsTree != true)
        {
            await SmTree.RequestGridViewAsync();
        }
    }

    /// <summary>
    /// Reports a filter only in grid mode, where -1 counts as grid, and only while the grid exists.
    /// </summary>
    public bool IsFiltered()
    {
        return (this._currentViewType < 0 || this._currentViewType == (int)ViewTypes.GridFlatList) && SmGrid is { FilterSet: true };
    }

    /// <summary>
    /// Same grid-mode rule as IsFiltered, asking the grid for its sort state.
    /// </summary>
    public bool IsSorted()
    {
        return (this._currentViewType < 0 || this._currentViewType == (int)ViewTypes.GridFlatList) && SmGrid != null && SmGrid.IsSorted();
    }

    /// <summary>
    /// Removes the active grid filter from the current link tab.
    /// </summary>
    public async Task DeleteFilter()
    {
        // Does nothing in tree mode; the grid gets a fresh MouseEventArgs as if a button had been
        // clicked.
        if ((this._currentViewType < 0 || this._currentViewType == (int)ViewTypes.GridFlatList) && SmGrid != null)
        {
            await SmGrid.DeleteFilter(new MouseEventArgs());
        }
    }

    /// <summary>
    /// Removes the active sorting from the current link tab.
    /// </summary>
    public async Task DeleteSorting()
    {
        // Does nothing in tree mode or without a grid.
        if ((this._currentViewType < 0 || this._currentViewType == (int)ViewTypes.GridFlatList) && SmGrid != null)
        {
            await SmGrid.DeleteSortingAsync();
        }
    }

    /// <summary>
    /// The grid's or tree's switch request becomes a stored view type: GridFlatList for the grid,
    /// GridTreeList for the tree.
    /// </summary>
    private async Task RequestGridView(GridViewObject obj)
    {
        await RequestViewByType(obj, (int)ViewTypes.GridFlatList);
    }

    private async Task RequestTreeView(GridViewObject obj)
    {
        await RequestViewByType(obj, (int)ViewTypes.GridTreeList);
    }

    /// <summary>
    /// Requires a view name and a query. The edited query is stored on the current tab, but if it
    /// cannot be applied or the tab belongs to another owner than the current one, the context is
    /// cleared and nothing is saved.
    /// </summary>
    private async Task RequestViewByType(GridViewObject obj, int viewType)
    {
        if (obj != null && obj.ViewName != null && obj.ViewQuery != null)
        {
            SetViewInformationResponse? ret = null;
            LinkListTabPages curTab = GetCurrentTab();
            if (curTab != null)
            {
                // A user-edited query belongs to this exact link tab and owner context.
                // It is not memory published by whichever tab happens to be current later.
                var runtimeContextApplied = curTab.TryUpdateRuntimeGridViewContext(obj);
                var requestMatchesCurrentOwner =
                    TryGetCurrentObject(out int currentParentClassId, out int currentParentObjectId) &&
                    curTab.ParentClassId == currentParentClassId &&
                    curTab.ObjectId == currentParentObjectId;
                if (!runtimeContextApplied || !requestMatchesCurrentOwner)
                {
                    curTab.ClearRuntimeGridViewContext();
                    return;
                }
            }
            // With parent and child class known and a valid owner, the type is stored for the link
            // view of this owner; otherwise only by view name with -1 for every id.
            if (obj is { ChildClass: not null, ParentClass: not null }
                && TryGetCurrentObject(out int pcid, out int poid) && curTab != null)
            {
                ret = await SmGridHelper.SetViewInformationAsync(
                    StateProvider,
                    curTab.BaseViewName, true, obj.ParentClass.Id, obj.ChildClass.Id, pcid, poid, viewType);
            }
            else
            {
                ret = await SmGridHelper.SetViewInformationAsync(StateProvider,
                    obj.ViewName, false, -1, -1, -1, -1, viewType);
            }

            if (ret != null)
            {
                if (ret.ViewType != null)
                {
                    // Only a changed type triggers a reload: -1 first hides both views, then the
                    // tab is displayed again and picks up the stored type.
                    if (ret.ViewType.Value != this._currentViewType)
                    {
                        this._currentViewType = -1;
                        await InvokeAsync(StateHasChanged);
                        await this.DisplayCurrentTabAsync(CancellationToken.None);
                        await InvokeAsync(StateHasChanged);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Swiping only opens the selection window when the helper exists and there are at least two
    /// tabs; the class ids are passed in tab order.
    /// </summary>
    private async Task OnSwipe(SwipeEventArgs obj)
    {
        if (_lnkListSelection == null)
            return;

        if (_tabPages.Count <= 1)
            return;

        int[] cls = new int[this._tabPages.Count];
        for (int i = 0; i < this._tabPages.Count; i++)
        {
            cls[i] = this._tabPages[i].ClassId;
        }

        if (cls.Length == 0)
            return;

        await _lnkListSelection.ShowWindow(cls, TabPageSelectionCallBack, false);
    }

    /// <summary>
    /// Unlike OnSwipe, the window also opens with zero or one tab, showing an empty or one-entry
    /// list.
    /// </summary>
    public async Task ShowTabPageSelectionAsync()
    {
        if (_lnkListSelection == null)
            return;

        int[] cls = new int[this._tabPages.Count];
        for (int i = 0; i < this._tabPages.Count; i++)
        {
            cls[i] = this._tabPages[i].ClassId;
        }

        await _lnkListSelection.ShowWindow(cls, TabPageSelectionCallBack, false);
    }

    /// <summary>
    /// The argument is a class id; zero or negative values are ignored. The first tab with that
    /// class, in either direction, becomes active through ActiveTabIndex, and the following render
    /// lets OnAfterRenderSafeAsync display it.
    /// </summary>
    private async Task TabPageSelectionCallBack(int arg)
    {
        if (arg > 0)
        {
            int selIdx = -1;
            for (int i = 0; i < this._tabPages.Count; i++)
            {
                if (this._tabPages[i].ClassId == arg)
                {
                    selIdx = i;
                    break;
                }
            }

            if (selIdx > -1)
            {
                ActiveTabIndex = selIdx;
                await InvokeAsync(StateHasChanged);
            }
        }
    }
}
