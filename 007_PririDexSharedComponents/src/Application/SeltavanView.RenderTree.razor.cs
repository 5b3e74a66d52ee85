/*
 * Builds the view's whole render tree on every render. It first emits page-wide style rules, an
 * optional trash banner and the docking hover-zone rules. Everything else goes inside a
 * SafeErrorBoundary, whose ErrorContent replaces the view when a child fails. Inside the boundary,
 * MobileMode chooses between two shapes: a mobile layout, where all five controls are rendered at
 * once and shown or hidden by CSS class, and a desktop wrapper holding one of four layouts (the
 * planner, a Telerik dock manager, a side-by-side splitter or the default stacked splitter). State
 * such as the collapse flags, IsLinkListVisible, CurrentViewType, ActiveTabId and _isDisposing
 * decides which children exist on a pass, while reference captures write the created components
 * back into fields and callbacks carry user actions to handlers on this view. Keys built from Id,
 * _mainGrid, _profileCardKey, _dockKey and IsTrashView decide when a child is reused and when it
 * is rebuilt.
 */
using System.Security.Cryptography;
using BlazorBarcodeScanner.ZXing.JS;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common;
using PririDex.Common.Dialog;
using PririDex.Common.Enum;
using PririDex.Common.Infrastructure;
using PririDex.Common.Models;
using PririDex.Common.Models.Views;
using PririDex.Common.Objects;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects.Views;
using PririDex.Common.Requests;
using PririDex.SharedComponents.Grid;
using PririDex.SharedComponents.LinkList;
using PririDex.SharedComponents.ProfileCard;
using PririDex.SharedComponents.ProfileCard.Model;
using PririDex.SharedComponents.SmSchichtplaner;
using PririDex.SharedComponents.Tree;
using PririDex.SharedComponents.Viewer;
using Telerik.Blazor.Components;
using BaseView = PririDex.Common.Models.Views.SeltavanView;

namespace PririDex.SharedComponents.Application

{
    public partial class SeltavanView : PririDex.SharedComponents.Core.SeltavanComponentBase
    {
        /// <summary>
        /// Called by the renderer on every render of the view. It only reads state and hands out
        /// callbacks; the component fields are filled afterwards by the reference captures, not
        /// while this method runs. The integer on each builder call is that call's fixed sequence
        /// position, which the renderer uses to pair frames between the old and new tree. Each
        /// number must therefore stay with its call when code is moved or a branch is added, or
        /// unrelated frames will be matched and rebuilt.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // Page-wide styles for the view. They are emitted on every render, in all layouts and
            // before the error boundary, so a failing child never takes the styling with it.
            __builder.AddMarkupContent(0, "<style>\r\n\r\n    .viewcontrol-normal {\r\n    display: block;\r\n    }\r\n\r\n    .viewcontrol-hidden {\r\n    display: none;\r\n    }\r\n\r\n    .pc-hidden {\r\n    display: none;\r\n    }\r\n\r\n    .pc-normal {\r\n    display: block;\r\n    }\r\n    \r\n    .hide-docking .k-dock-manager-splitter .k-pane-content, .hide-docking .k-dock-manager-unpinned-container .k-pane-content {\r\n        padding-block: 0px;\r\n        padding-inline: 0px;        \r\n    }\r\n\r\n    .hide-docking .k-dock-manager-splitter .k-pane-header, .hide-docking .k-dock-manager-unpinned-container .k-pane-header {\r\n        padding-block: 0px;\r\n        padding-inline: 0px;\r\n        display: none;\r\n    }\r\n\r\n\r\n    .viewhover-area {\r\n        position: absolute;\r\n        top: 5px;\r\n        right: 10px;\r\n        width: 28px; /* Adjust hover detection area width */\r\n        height: 28px; /* Adjust hover detection area height */\r\n        background-color: transparent; /*  Keep the area invisible */\r\n        z-index: 1; /* Ensure it’s above other content */\r\n         /* pointer-events: none;   allow click-through */\r\n    }\r\n\r\n    .viewhidden-button {\r\n        position: absolute;\r\n        top: 5px; /* Adjust as needed */\r\n        right: 5px; /* Adjust as needed */\r\n        opacity: 0;\r\n        transition: opacity 0.3s ease;\r\n        pointer-events: none; /* Initially prevent interaction */\r\n        z-index: 2; /* Ensure it’s above the hover-area */\r\n    }\r\n\r\n    .viewhover-area:hover + .viewhidden-button,\r\n    .viewhidden-button:hover {\r\n        opacity: 1;\r\n        pointer-events: auto; /* Enable interaction when visible */\r\n            background-color: var(--kendo-color-surface, #fafafa);\r\n    }\r\n\r\n    .linkviewhover-area {\r\n        position: absolute;\r\n        top: 35px;\r\n        right: 10px;\r\n        width: 28px; /* Adjust hover detection area width */\r\n        height: 28px; /* Adjust hover detection area height */\r\n        background-color: transparent; /*  Keep the area invisible */\r\n        z-index: 1; /* Ensure it’s above other content */\r\n        /* pointer-events: none;   allow click-through */\r\n    }\r\n\r\n    .linkviewhidden-button {\r\n        position: absolute;\r\n        top: 35px; /* Adjust as needed */\r\n        right: 5px; /* Adjust as needed */\r\n        opacity: 0;\r\n        transition: opacity 0.3s ease;\r\n        pointer-events: none; /* Initially prevent interaction */\r\n        z-index: 2; /* Ensure it’s above the hover-area */\r\n    }\r\n\r\n    .linkviewhover-area:hover + .linkviewhidden-button,\r\n    .linkviewhidden-button:hover {\r\n        opacity: 1;\r\n        pointer-events: auto; /* Enable interaction when visible */\r\n        background-color: var(--kendo-color-surface, #fafafa);\r\n    }\r\n\r\n    /* Hide toolbar by default */\r\n    .k-dock-manager .k-toolbar {\r\n        display: none !important;\r\n    }\r\n\r\n    .sm-trash-banner {\r\n        padding: 6px 10px;\r\n        border-bottom: 1px solid #dc2626;\r\n        background-color: #fee2e2;\r\n        color: #7f1d1d;\r\n        font-weight: 600;\r\n    }\r\n\r\n    /* data-sm-theme-mode follows the ACTIVE theme; data-theme only follows the OS light/dark setting. */\r\n    html[data-sm-theme-mode='dark'] .sm-trash-banner {\r\n        border-bottom-color: #f87171;\r\n        background-color: #5f1b1b;\r\n        color: #ffe4e6;\r\n    }\r\n\r\n    /* Telerik 14 removed LoaderContainer.OverlayThemeColor (breaking changes 14.0.0). The overlay is now styled via\r\n       Class: keep the former \"dark\" overlay by using the theme's dark color; themes without --kendo-color-dark\r\n       fall back to --kendo-color-inverse, which is the new default overlay color. */\r\n    .sm-view-loader .k-loader-container-overlay {\r\n        background-color: var(--kendo-color-dark, var(--kendo-color-inverse));\r\n    }\r\n    /* Querverweise divider tab: compact toggle overlaid on the grid pane, attached to the LinkList splitbar. */\r\n    .sm-qv-tab {\r\n        position: absolute;\r\n        z-index: 5;\r\n        box-sizing: border-box;\r\n        display: flex;\r\n        align-items: center;\r\n        justify-content: flex-start;\r\n        gap: 6px;\r\n        width: 40px;\r\n        /* Exactly the height of the small grid pager below it (Telerik pager-sm): button text line plus the button's\r\n           2 x spacing-0.5 padding, the pager's 2 x spacing-1 padding and 2px of borders, so the tab's top edge lines\r\n           up with the pager's top border (the 2px allowance was checked against the rendered pager, not derived). */\r\n        height: calc(var(--kendo-font-size, 0.875rem) * var(--kendo-line-height, 1.4285714286) + 2 * var(--kendo-spacing-0\\.5, 0.125rem) + 2 * var(--kendo-spacing-1, 0.25rem) + 2px);\r\n        padding: 0 8px;\r\n        overflow: hidden;\r\n        white-space: nowrap;\r\n        cursor: pointer;\r\n        color: var(--kendo-color-base-on-surface, #3d3d3d);\r\n        background-color: var(--kendo-color-base, #f5f5f5);\r\n        border: 1px solid var(--kendo-color-border, rgba(0, 0, 0, 0.16));\r\n        transition: width 160ms ease, background-color 160ms ease, color 160ms ease;\r\n    }\r\n\r\n    /* Both layouts open the LinkList below the grid pane, so the tab hangs on that divider's upper edge, centred. */\r\n    .sm-qv-tab--bottom {\r\n        bottom: 0;\r\n        left: 50%;\r\n        transform: translateX(-50%);\r\n        border-bottom: 0;\r\n        border-radius: 4px 4px 0 0;\r\n    }\r\n\r\n    /* While the LinkList is collapsed the tab is the only expand control, so the owning splitter hides the pane's\r\n       own splitbar icon: the LinkList is the next pane in the vertical layout and the previous pane in the\r\n       horizontal one. visibility keeps the splitbar geometry and drops the icon's pointer events. */\r\n    .k-splitter.sm-qv-collapsed.k-splitter-vertical > .k-splitbar > .k-collapse-next,\r\n    .k-splitter.sm-qv-collapsed.k-splitter-horizontal > .k-splitbar > .k-collapse-prev {\r\n        visibility: hidden;\r\n    }\r\n\r\n    /* 24px icon box plus 2 x 8px padding gives the 40px resting width. */\r\n    .sm-qv-tab .k-svg-icon,\r\n    .sm-qv-tab .k-icon {\r\n        flex: 0 0 auto;\r\n        width: 24px;\r\n        height: 24px;\r\n    }\r\n\r\n    .sm-qv-tab__label {\r\n        opacity: 0;\r\n        transition: opacity 160ms ease;\r\n    }\r\n\r\n    /* sm-qv-tab--revealed is the hook the approach-band script toggles; hover and keyboard focus\r\n       must reach the identical end state without it. */\r\n    .sm-qv-tab:hover,\r\n    .sm-qv-tab:focus-visible,\r\n    .sm-qv-tab.sm-qv-tab--revealed {\r\n        width: 186px;\r\n        background-color: var(--kendo-color-base-hover, #ebebeb);\r\n    }\r\n\r\n    .sm-qv-tab:hover .sm-qv-tab__label,\r\n    .sm-qv-tab:focus-visible .sm-qv-tab__label,\r\n    .sm-qv-tab.sm-qv-tab--revealed .sm-qv-tab__label {\r\n        opacity: 1;\r\n    }\r\n\r\n    .sm-qv-tab:focus-visible {\r\n        outline: 2px solid var(--kendo-color-primary, #ff6358);\r\n        outline-offset: -2px;\r\n    }\r\n\r\n    /* While Shift is held (class set by smGrid.js) the tab steps aside like the SmGrid header buttons, so it does\r\n       not cover the grid content below it. !important beats the hover and revealed rules above. */\r\n    html.sm-shift-down .sm-qv-tab {\r\n        display: none !important;\r\n    }\r\n\r\n    /* Coarse pointers never hover, so the label stays visible and the whole tab stays tappable. */\r\n    @media (pointer: coarse) {\r\n        .sm-qv-tab {\r\n            width: 186px;\r\n        }\r\n\r\n        .sm-qv-tab__label {\r\n            opacity: 1;\r\n        }\r\n    }\r\n\r\n    @media (prefers-reduced-motion: reduce) {\r\n        .sm-qv-tab,\r\n        .sm-qv-tab__label {\r\n            transition: none;\r\n        }\r\n    }\r\n</style>");
            // The trash banner sits above the boundary and stays visible even when the error
            // content replaces the view. Trash mode is also passed down to the grid and link list,
            // which turn off their drop zones there.
            if (IsTrashView)
            {
                // The banner text is fixed markup with no bound values; in English it says the
                // recycle bin is read-only and restoring is the only action. Its colours come from
                // the sm-trash-banner rule in the block above. The dark variant applies whenever
                // the html element carries data-sm-theme-mode='dark', whatever the operating
                // system setting is.
                __builder.AddMarkupContent(1, "<div class=\"sm-trash-banner\">Papierkorb - Objekte sind schreibgeschützt; Wiederherstellen ist die einzige Aktion.</div>");
            }
            // The hover-zone rules are only needed when the dock manager is in use. Its toolbar is
            // hidden by the page-wide rule above and is only shown again while the pointer is over
            // .sm-toolbar-hoverzone or the toolbar itself.
            if (_useDocking)
            {
                // This second style block depends only on _useDocking, while the
                // sm-toolbar-hoverzone div is emitted in every desktop layout, so outside docking
                // mode that div gets no size or position from here. The z-index of 1001 lifts the
                // 60px by 60px hover square above the dock manager so it receives the pointer. The
                // !important on display is needed to beat the page-wide rule that hides the dock
                // toolbar with !important.
                __builder.AddMarkupContent(2, "<style>\r\n            \r\n        .sm-toolbar-hoverzone {\r\n            position: absolute; /* stays at top while scrolling */\r\n            top: 10px;\r\n            height: 60px; /* hover area size */\r\n            width: 60px;\r\n            z-index: 1001;\r\n            background: transparent;\r\n            pointer-events: auto; /* MUST receive hover */\r\n        }\r\n\r\n        .sm-toolbar-hoverzone:hover + .k-dock-manager .k-dock-manager-toolbar,\r\n        .sm-toolbar-hoverzone + .k-dock-manager .k-dock-manager-toolbar:hover {\r\n            display: flex !important;\r\n            pointer-events: auto;\r\n        }\r\n    </style>");
            }
            // Everything that can throw while rendering sits inside this boundary. A render
            // failure in any child replaces the whole view with ErrorContent below; the trash
            // banner and the style blocks stay.
            __builder.OpenComponent<PririDex.SharedComponents.Core.SafeErrorBoundary>(3);
            // The fragment is a closure over this view. It reads IsDisposed, MobileMode and the
            // other members when the boundary renders its child content, not when BuildRenderTree
            // runs. Every builder call inside writes to __builder2, which belongs to the
            // boundary's own subtree, so an exception thrown in here is caught by the boundary
            // rather than by the view itself.
            __builder.AddAttribute(4, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                // Once disposed, the view renders nothing inside the boundary, so no child is
                // re-created or re-bound to a torn-down instance.
                if (!IsDisposed)
                {
                    // On mobile all five controls are rendered together and only one is visible at
                    // a time. GetCurrentSelectedControlCss picks the CSS class for each wrapper,
                    // so switching controls keeps the component instances, their state and the
                    // captured references.
                    if (MobileMode == DeviceClass.Mobile)
                {
                // Each of the five mobile wrappers is opened, filled and closed in turn. Their
                // order here is also their order in the DOM, and all five stay in the tree on
                // every render regardless of which control is selected.
                __builder2.OpenElement(5, "div");
                // The class is recomputed on every render, so a change of the selected control
                // shows only once the view re-renders. Switching the class leaves the component
                // inside the wrapper untouched; only its wrapper's visibility changes.
                __builder2.AddAttribute(6, "class", GetCurrentSelectedControlCss(PririDex.Common.Enum.ViewControlType.MainView));
                // Every mobile wrapper uses the same inline size, so whichever one is shown fills
                // the whole area of the view. The inline style says nothing about visibility,
                // which is left entirely to the class.
                __builder2.AddAttribute(7, "style", "width: 100%; height: 100%;");
                // The view type decides the main control: 1 gives the grid, 8 or 16 give the tree.
                // Any other value leaves the wrapper empty, and Grid and Tree keep whatever they
                // last held.
                if (CurrentViewType == 1)
                {
                    // This grid gets the same parameters as the desktop grids except
                    // OnDataChanged, and its key is fixed. The Grid field is shared with the
                    // desktop layouts, so code that uses Grid sees whichever grid was captured
                    // most recently.
                    __builder2.OpenComponent<PririDex.SharedComponents.Grid.SmGrid>(8);
                    __builder2.AddComponentParameter(9, "ViewName", ViewName);
                    __builder2.AddComponentParameter(10, "PlanningSession", _planningSession);
                    __builder2.AddComponentParameter(11, "IsUsedInSelectionView", IsUsedInSelectionView);
                    __builder2.AddComponentParameter(12, "FulltextSearch", FulltextSearch);
                    // The child view is the view opened by ViewName, then opened again by the same
                    // name with the flag set to true. The same expression is used in every layout,
                    // so all layouts give the grid the same child view.
                    __builder2.AddComponentParameter(13, "ChildView", PririDex.Common.Models.Views.ViewManager.GetInstance(SeltavanClient).OpenView(ViewName).OpenView(ViewName, true));
                    __builder2.AddComponentParameter(14, "GeoControl", _geoControl);
                    // Selection from the main grid or tree always goes through
                    // OnRootViewSelectionChanged with false as the second argument, in every
                    // layout.
                    __builder2.AddComponentParameter(15, "OnSelectionChanged", (System.Action<System.Collections.Generic.List<PririDex.Common.Objects.SeltavanItem>>)((List<SeltavanItem> args) => OnRootViewSelectionChanged(args, false)));
                    // The method group is typed Func<int, Task>, so the grid passes the new class
                    // id as an int and can await the handler's task before it continues.
                    __builder2.AddComponentParameter(16, "OnClassIdChanged", (System.Func<int, System.Threading.Tasks.Task>)(OnClassIdChanged));
                    // RequestTreeView hands the grid's GridViewObject to the view unchanged; the
                    // lambda only forwards the argument, so the grid can ask the view to switch to
                    // a tree for that object.
                    __builder2.AddComponentParameter(17, "RequestTreeView", (System.Action<PririDex.Common.Objects.Views.GridViewObject>)((GridViewObject args) => RequestTreeView(args)));
                    __builder2.AddComponentParameter(18, "ProfileCardModel", ProfileCardModel);
                    // OnFirstRead is an EventCallback with this view as receiver. The framework
                    // therefore dispatches the call through the view's event handling instead of
                    // invoking Main_OnGridFirstRead directly, as the plain delegates above are.
                    // The grid and the tree raise different OnFirstReadEventArgs types from their
                    // own namespaces, which is why each has its own handler.
                    __builder2.AddComponentParameter(19, "OnFirstRead", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<PririDex.SharedComponents.Grid.OnFirstReadEventArgs>((object)this, (System.Func<PririDex.SharedComponents.Grid.OnFirstReadEventArgs, System.Threading.Tasks.Task>)((PririDex.SharedComponents.Grid.OnFirstReadEventArgs args) => Main_OnGridFirstRead(args))));
                    // The row double-click passes Telerik's GridRowClickEventArgs straight to
                    // OnRowDoubleClicked, so the handler sees the clicked row's event data exactly
                    // as the grid reports it.
                    __builder2.AddComponentParameter(20, "OnRowDoubleClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Telerik.Blazor.Components.GridRowClickEventArgs>((object)this, OnRowDoubleClicked));
                    __builder2.AddComponentParameter(21, "IsTrashView", IsTrashView);
                    __builder2.AddComponentParameter(22, "TrashClassId", TrashClassId);
                    // AllowDropZone is the negation of IsTrashView. The grid therefore never
                    // offers a drop zone in trash mode and always offers one otherwise; the link
                    // lists use the same pairing.
                    __builder2.AddComponentParameter(23, "AllowDropZone", !IsTrashView);
                    // A fixed key keeps the same grid instance across re-renders on mobile. Unlike
                    // the desktop layouts, this key carries no _mainGrid suffix, so changing
                    // _mainGrid does not rebuild the mobile grid.
                    __builder2.SetKey("MainGrid");
                    // The renderer sets Grid once the component instance exists, not while this
                    // method runs. Removing the grid later, for example by changing
                    // CurrentViewType, does not clear the field, so Grid can still point at a
                    // component that has left the tree.
                    __builder2.AddComponentReferenceCapture(24, (__value) => {
 Grid = (PririDex.SharedComponents.Grid.SmGrid)__value; }
);
                    __builder2.CloseComponent();
                }
                else if (CurrentViewType == 8 || CurrentViewType == 16)
                {
                    // The mobile tree takes no OnDataChanged and none of the trash parameters the
                    // grid receives. Its fixed key is the same MainTree used in the desktop
                    // layouts.
                    __builder2.OpenComponent<PririDex.SharedComponents.Tree.SmTree>(25);
                    __builder2.AddComponentParameter(26, "OnSelectionChanged", (System.Action<System.Collections.Generic.List<PririDex.Common.Objects.SeltavanItem>>)((List<SeltavanItem> args) => OnRootViewSelectionChanged(args, false)));
                    __builder2.AddComponentParameter(27, "OnClassIdChanged", (System.Func<int, System.Threading.Tasks.Task>)(OnClassIdChanged));
                    __builder2.AddComponentParameter(28, "RequestGridView", (System.Action<PririDex.Common.Objects.Views.GridViewObject>)((GridViewObject args) => RequestGridView(args)));
                    // Path is passed only to the tree; the grid has no Path parameter and works
                    // from ViewName instead.
                    __builder2.AddComponentParameter(29, "Path", Path);
                    __builder2.AddComponentParameter(30, "OnFirstRead", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<PririDex.SharedComponents.Tree.OnFirstReadEventArgs>((object)this, (System.Func<PririDex.SharedComponents.Tree.OnFirstReadEventArgs, System.Threading.Tasks.Task>)((PririDex.SharedComponents.Tree.OnFirstReadEventArgs args) => Main_OnTreeFirstRead(args))));
                    // OnLoadFailed uses the untyped EventCallback factory, so the tree's parameter
                    // is a plain EventCallback rather than one typed with event arguments like
                    // OnFirstRead.
                    __builder2.AddComponentParameter(31, "OnLoadFailed", Microsoft.AspNetCore.Components.EventCallback.Factory.Create((object)this, Main_OnTreeLoadFailed));
                    __builder2.AddComponentParameter(32, "ProfileCardModel", ProfileCardModel);
                    __builder2.SetKey("MainTree");
                    // Like Grid, Tree keeps the last captured instance. Only one of the two
                    // branches runs per pass, so one of the two fields can still hold a component
                    // from an earlier view type.
                    __builder2.AddComponentReferenceCapture(33, (__value) => {
 Tree = (PririDex.SharedComponents.Tree.SmTree)__value; }
);
                    __builder2.CloseComponent();
                }
                // The wrapper is closed whether or not a grid or tree was rendered. An unknown
                // view type therefore still yields an empty, full-size wrapper carrying the
                // MainView class.
                __builder2.CloseElement();
                // These whitespace frames sit between the wrappers and only add text nodes to the
                // DOM; they carry no content.
                __builder2.AddMarkupContent(34, "\r\n                ");
                __builder2.OpenElement(35, "div");
                __builder2.AddAttribute(36, "class", GetCurrentSelectedControlCss(PririDex.Common.Enum.ViewControlType.Profilkarte));
                __builder2.AddAttribute(37, "style", "width: 100%; height: 100%;");
                __builder2.OpenComponent<PririDex.SharedComponents.ProfileCard.ProfileCard>(38);
                // Both gradient ends fall back to the same colour when no options are available,
                // which gives a flat background.
                __builder2.AddComponentParameter(39, "BackgroundGradientTo", StateProvider.GetOptions()?.GetProfileCardGradientTo(ThemesFactory) ?? "#BDDAFE");
                // Each gradient end calls StateProvider.GetOptions() again and falls back on its
                // own. When options exist but one getter returns null, only that end takes the
                // fallback, so the other end can still carry a theme colour.
                __builder2.AddComponentParameter(40, "BackgroundGradientFrom", StateProvider.GetOptions()?.GetProfileCardGradientFrom(ThemesFactory) ?? "#BDDAFE");
                // The card, grid, tree and link list all take ProfileCardModel as a parameter, so
                // this member is the common point through which they see the current profile-card
                // data. When it changes, all of them receive the new value on the next render.
                __builder2.AddComponentParameter(41, "ProfileCardModel", ProfileCardModel);
                __builder2.AddComponentParameter(42, "ViewName", ViewName);
                // The key includes _profileCardKey. Changing that value discards the current
                // ProfileCard and creates a new one, together with its internal state; the same
                // key is used in the desktop layouts.
                __builder2.SetKey("MainProfileCard" + _profileCardKey);
                // After a key change the capture runs for the newly built card, so ProfileCard
                // follows the card created under the current _profileCardKey. The mobile and
                // desktop cards write to the same field.
                __builder2.AddComponentReferenceCapture(43, (__value) => {
 ProfileCard = (PririDex.SharedComponents.ProfileCard.ProfileCard)__value; }
);
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(44, "\r\n                ");
                __builder2.OpenElement(45, "div");
                __builder2.AddAttribute(46, "class", GetCurrentSelectedControlCss(PririDex.Common.Enum.ViewControlType.LinkList));
                __builder2.AddAttribute(47, "style", "width: 100%; height: 100%;");
                // The mobile link list is always rendered. SuppressLinkList and IsLinkListVisible
                // are not checked here, unlike in the desktop layouts, where the list exists only
                // while it is visible.
                __builder2.OpenComponent<PririDex.SharedComponents.LinkList.LinkListControl>(48);
                __builder2.AddComponentParameter(49, "IsLinkView", IsLinkView);
                // The link list gets the parent view as opened by ViewName, not the child view the
                // grid receives.
                __builder2.AddComponentParameter(50, "SeltavanView", PririDex.Common.Models.Views.ViewManager.GetInstance(SeltavanClient).OpenView(ViewName));
                // Link-list selection goes to OnLinkSelectionChanged, a separate handler from the
                // one the grid and tree use. It again passes false as the second argument and
                // again uses a plain Action, so no re-render follows automatically.
                __builder2.AddComponentParameter(51, "OnSelectionChanged", (System.Action<System.Collections.Generic.List<PririDex.Common.Objects.SeltavanItem>>)((List<SeltavanItem> args) => OnLinkSelectionChanged(args, false)));
                // The method group is cast to Action<LinkViewRequest>, so the link list calls
                // OnOpenLinkViewRequested synchronously and gets no task to await.
                __builder2.AddComponentParameter(52, "OpenLinkViewRequested", (System.Action<PririDex.SharedComponents.LinkList.LinkViewRequest>)(OnOpenLinkViewRequested));
                __builder2.AddComponentParameter(53, "ProfileCardModel", ProfileCardModel);
                // ShowRecycled mirrors IsTrashView, so the list shows recycled objects exactly
                // when the view is in trash mode, and AllowDropZone below is the opposite value.
                __builder2.AddComponentParameter(54, "ShowRecycled", IsTrashView);
                __builder2.AddComponentParameter(55, "AllowDropZone", !IsTrashView);
                // MainLinkList is a fixed key in every layout, so the instance is not rebuilt by a
                // change of Id or ViewName. In the desktop layouts it is discarded only by leaving
                // the tree, for example when its pane collapses.
                __builder2.SetKey("MainLinkList");
                __builder2.AddComponentReferenceCapture(56, (__value) => {
 LinkListControl = (PririDex.SharedComponents.LinkList.LinkListControl)__value; }
);
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(57, "\r\n                ");
                __builder2.OpenElement(58, "div");
                __builder2.AddAttribute(59, "class", GetCurrentSelectedControlCss(PririDex.Common.Enum.ViewControlType.ObjectViewer));
                __builder2.AddAttribute(60, "style", "width: 100%; height: 100%;");
                // The viewer is always rendered on mobile, even when no document is selected. The
                // wrapper class alone decides whether it is shown.
                __builder2.OpenComponent<PririDex.SharedComponents.Viewer.PdfViewer>(61);
                // The handler is cast to Func<PdfAnnotationLink, Task>, so HandleAnnotationClicked
                // receives the clicked link and is awaited through the callback, with this view as
                // receiver.
                __builder2.AddComponentParameter(62, "OnAnnotationClicked", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<PririDex.SharedComponents.Viewer.PdfAnnotationLink>((object)this, (System.Func<PririDex.SharedComponents.Viewer.PdfAnnotationLink, System.Threading.Tasks.Task>)(HandleAnnotationClicked)));
                __builder2.SetKey("MainViewer");
                __builder2.AddComponentReferenceCapture(63, (__value) => {
 // _PdfViewer is shared by the mobile and desktop layouts. On desktop the viewer leaves the tree
 // when the profile-card pane collapses, and the field keeps the old instance.
 _PdfViewer = (PririDex.SharedComponents.Viewer.PdfViewer)__value; }
);
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(64, "\r\n                ");
                __builder2.OpenElement(65, "div");
                __builder2.AddAttribute(66, "class", GetCurrentSelectedControlCss(PririDex.Common.Enum.ViewControlType.Geo));
                __builder2.AddAttribute(67, "style", "width: 100%; height: 100%;");
                // The map's reference is captured into _geoControl, and the grid in every layout
                // receives that field. On the first render the grid comes before the map, so it
                // gets whatever _geoControl held before.
                __builder2.OpenComponent<PririDex.SharedComponents.Geo.GeoControl>(68);
                // Map selection goes to OnGeoSelectionChanged, which takes only the list and no
                // second flag, unlike the grid, tree and link-list handlers.
                __builder2.AddComponentParameter(69, "OnSelectionChanged", (System.Action<System.Collections.Generic.List<PririDex.Common.Objects.SeltavanItem>>)((List<SeltavanItem> args) => OnGeoSelectionChanged(args)));
                // This method captures _geoControl only in the mobile layout, since no desktop
                // layout renders a GeoControl. The desktop grids receive whatever the field
                // already holds.
                __builder2.SetKey("MainGeo");
                __builder2.AddComponentReferenceCapture(70, (__value) => {
 _geoControl = (PririDex.SharedComponents.Geo.GeoControl)__value; }
);
                __builder2.CloseComponent();
                __builder2.CloseElement();
                // The loader only exists in the mobile layout. It overlays the controls while
                // IsLoading is set, and its sm-view-loader class takes the overlay colour from the
                // style rule above.
                __builder2.OpenComponent<Telerik.Blazor.Components.TelerikLoaderContainer>(71);
                // The overlay follows IsLoading on each render, so setting the flag has no visible
                // effect until the view re-renders.
                __builder2.AddComponentParameter(72, "Visible", IsLoading);
                __builder2.AddComponentParameter(73, "Size", "lg");
                __builder2.AddComponentParameter(74, "ThemeColor", "primary");
                __builder2.AddComponentParameter(75, "Class", "sm-view-loader");
                __builder2.AddComponentParameter(76, "LoaderPosition", Telerik.Blazor.Components.LoaderPosition.Top);
                // Size, theme colour, position, text and spinner type are fixed values; the German
                // text says that an object is being loaded.
                __builder2.AddComponentParameter(77, "Text", "Objekt wird geladen...");
                __builder2.AddComponentParameter(78, "LoaderType", Telerik.Blazor.Components.LoaderType.ConvergingSpinner);
                __builder2.CloseComponent();
            }
            else
            {
                // Every desktop layout sits inside this single wrapper div, which is closed after
                // the layout branches. The docking-mode window and the link-list tab selection are
                // rendered after it.
                __builder2.OpenElement(79, "div");
                // data-parent-id ties this wrapper to the view's Id, so DOM lookups for one view
                // do not reach another view on the same page.
                __builder2.AddAttribute(80, "class", "hoverView " + GetDockClass());
                __builder2.AddAttribute(81, "data-parent-id", Id);
                // Only the height is set. The wrapper spans the available height so that the
                // splitters and the dock manager inside, which ask for 100%, have a height to
                // fill.
                __builder2.AddAttribute(82, "style", "height: 100%;");
                // The toolbar hover zone must come before the dock manager, because the CSS
                // reaches the toolbar through the adjacent-sibling selector.
                __builder2.AddMarkupContent(83, "<div class=\"sm-toolbar-hoverzone\"></div>");
                // The planner takes precedence over every other desktop layout. While IsPlaner is
                // set, no grid, tree, link list, profile card or dock manager is rendered.
                if (IsPlaner)
                {
                    // The planner gets no parameters from this view. All contact with it goes
                    // through the SmSchichtplaner field captured below.
                    __builder2.OpenComponent<PririDex.SharedComponents.SmSchichtplaner.SmSchichtplaner>(84);
                    // The planner's key includes Id, so each view instance gets its own planner.
                    __builder2.SetKey("SmSchichtplaner" + Id);
                    __builder2.AddComponentReferenceCapture(85, (__value) => {
 SmSchichtplaner = (PririDex.SharedComponents.SmSchichtplaner.SmSchichtplaner)__value; }
);
                    __builder2.CloseComponent();
                }
                else if (_useDocking)
                {
                    // Docking layout: the grid/tree and the link list are stacked on the left, and
                    // the profile card sits on the right. Each pane's Content here is an empty
                    // fragment.
                    __builder2.OpenComponent<Telerik.Blazor.Components.TelerikDockManager>(86);
                    // Dock, undock and state events go to handlers on this view. OnStateInit and
                    // OnStateChanged are where the dock layout state is handled.
                    __builder2.AddComponentParameter(87, "OnDock", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Telerik.Blazor.Components.DockManagerDockEventArgs>((object)this, (System.Func<Telerik.Blazor.Components.DockManagerDockEventArgs, System.Threading.Tasks.Task>)(OnDockAsync)));
                    __builder2.AddComponentParameter(88, "OnUndock", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Telerik.Blazor.Components.DockManagerUndockEventArgs>((object)this, (System.Func<Telerik.Blazor.Components.DockManagerUndockEventArgs, System.Threading.Tasks.Task>)(OnUndockAsync)));
                    __builder2.AddComponentParameter(89, "OnStateChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Telerik.Blazor.Components.DockManagerStateEventArgs>((object)this, (System.Func<Telerik.Blazor.Components.DockManagerStateEventArgs, System.Threading.Tasks.Task>)(OnStateChanged)));
                    __builder2.AddComponentParameter(90, "OnStateInit", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Telerik.Blazor.Components.DockManagerStateEventArgs>((object)this, (System.Func<Telerik.Blazor.Components.DockManagerStateEventArgs, System.Threading.Tasks.Task>)(OnStateInit)));
                    // The pane tree is built from nested split panes: an outer horizontal split
                    // holds an inner vertical split with the Liste/Baum and Querverweise panes,
                    // followed by the Profilkarte pane.
                    __builder2.AddAttribute(91, "DockManagerPanes", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.OpenComponent<Telerik.Blazor.Components.DockManagerSplitPane>(92);
                        __builder3.AddComponentParameter(93, "Orientation", Telerik.Blazor.Components.DockManagerPaneOrientation.Horizontal);
                        __builder3.AddAttribute(94, "Panes", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                            __builder4.OpenComponent<Telerik.Blazor.Components.DockManagerSplitPane>(95);
                            // The inner split stacks its two content panes, so Liste/Baum sits
                            // above Querverweise inside the first part of the outer split.
                            __builder4.AddComponentParameter(96, "Orientation", Telerik.Blazor.Components.DockManagerPaneOrientation.Vertical);
                            __builder4.AddAttribute(97, "Panes", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                                __builder5.OpenComponent<Telerik.Blazor.Components.DockManagerContentPane>(98);
                                // Pane ids are built from the view name, so two views with the
                                // same ViewName on one page would produce the same pane ids.
                                __builder5.AddComponentParameter(99, "Id", "Main" + ViewName);
                                __builder5.AddComponentParameter(100, "Class", GetDockClass());
                                __builder5.AddComponentParameter(101, "HeaderText", "Liste/Baum");
                                // _panesCloseable is shared by all three panes, so either every
                                // pane can be closed or none can.
                                __builder5.AddComponentParameter(102, "Closeable", _panesCloseable);
                                // Unpinned is two-way bound to the collapse flag, so unpinning a
                                // pane in the UI also updates IsMainViewCollapsed, and the other
                                // layouts read that same flag.
                                __builder5.AddComponentParameter(103, "Unpinned", IsMainViewCollapsed);
                                // The inferred callback only assigns the new value to
                                // IsMainViewCollapsed. Nothing else, such as saving the layout,
                                // happens here when a pane is pinned or unpinned.
                                __builder5.AddComponentParameter(104, "UnpinnedChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => IsMainViewCollapsed = __value, IsMainViewCollapsed)));
                                __builder5.AddAttribute(105, "Content", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {}));
                                __builder5.CloseComponent();
                                __builder5.AddMarkupContent(106, "\r\n                                                ");
                                __builder5.OpenComponent<Telerik.Blazor.Components.DockManagerContentPane>(107);
                                __builder5.AddComponentParameter(108, "Id", "LinkList" + ViewName);
                                __builder5.AddComponentParameter(109, "Class", GetDockClass());
                                __builder5.AddComponentParameter(110, "HeaderText", "Querverweise");
                                __builder5.AddComponentParameter(111, "Closeable", _panesCloseable);
                                // The docking layout binds the raw IsLinkListCollapsed flag, while
                                // the splitter layouts drive their link-list pane from
                                // IsLinkListVisible. Both write IsLinkListCollapsed when the user
                                // changes the pane.
                                __builder5.AddComponentParameter(112, "Unpinned", IsLinkListCollapsed);
                                __builder5.AddComponentParameter(113, "UnpinnedChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => IsLinkListCollapsed = __value, IsLinkListCollapsed)));
                                __builder5.AddAttribute(114, "Content", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {}));
                                __builder5.CloseComponent();
                            }));
                            __builder4.CloseComponent();
                            __builder4.AddMarkupContent(115, "\r\n                                        ");
                            __builder4.OpenComponent<Telerik.Blazor.Components.DockManagerContentPane>(116);
                            // The Profilkarte pane is the second child of the outer split, beside
                            // the inner vertical split.
                            __builder4.AddComponentParameter(117, "Id", "Profilkarte" + ViewName);
                            __builder4.AddComponentParameter(118, "Class", GetDockClass());
                            __builder4.AddComponentParameter(119, "HeaderText", "Profilkarte");
                            __builder4.AddComponentParameter(120, "Closeable", _panesCloseable);
                            // IsProfileCardCollapsed is the same flag the splitter layouts use for
                            // their profile-card pane, so unpinning here and collapsing there
                            // share one piece of state.
                            __builder4.AddComponentParameter(121, "Unpinned", IsProfileCardCollapsed);
                            __builder4.AddComponentParameter(122, "UnpinnedChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => IsProfileCardCollapsed = __value, IsProfileCardCollapsed)));
                            __builder4.AddAttribute(123, "Content", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {}));
                            __builder4.CloseComponent();
                        }));
                        __builder3.CloseComponent();
                    }));
                    // The dock manager is keyed by _dockKey. Giving _dockKey a new value rebuilds
                    // the dock manager and all of its panes, and drops any layout it holds
                    // internally.
                    __builder2.SetKey(_dockKey);
                    // DockManager is captured only in docking mode. After _dockKey changes, the
                    // field is assigned the rebuilt instance.
                    __builder2.AddComponentReferenceCapture(124, (__value) => {
 DockManager = (Telerik.Blazor.Components.TelerikDockManager)__value; }
);
                    __builder2.CloseComponent();
                }
                else if (_isVerticalSplitter)
                {
                    // Side-by-side layout: the outer splitter places its two panes next to each
                    // other, with the main control and the link list in the first pane and the
                    // profile card in the second.
                    __builder2.OpenComponent<Telerik.Blazor.Components.TelerikSplitter>(125);
                    __builder2.AddComponentParameter(126, "Orientation", Telerik.Blazor.SplitterOrientation.Horizontal);
                    // Height 100% fills the wrapper, whose own height is also 100%. The chain of
                    // percentage heights has to stay unbroken for the splitter to get a real
                    // height.
                    __builder2.AddComponentParameter(127, "Height", "100%");
                    // Collapse and resize persist the layout through SaveStateToJson. Expand goes
                    // through OnSplitterExpandAsync instead, because expanding can have more to do
                    // than save.
                    __builder2.AddComponentParameter(128, "OnCollapse", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Telerik.Blazor.Components.SplitterCollapseEventArgs>((object)this, (System.Func<System.Threading.Tasks.Task>)(() => SaveStateToJson())));
                    // The splitter events ignore their arguments, so the handlers always work out
                    // which pane changed from the bound collapse flags, not from the event.
                    __builder2.AddComponentParameter(129, "OnExpand", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Telerik.Blazor.Components.SplitterExpandEventArgs>((object)this, (System.Func<System.Threading.Tasks.Task>)(() => OnSplitterExpandAsync())));
                    // OnResize saves through the same SaveStateToJson call as OnCollapse, so a
                    // saved layout reflects both drags and collapses of the outer panes.
                    __builder2.AddComponentParameter(130, "OnResize", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Telerik.Blazor.Components.SplitterResizeEventArgs>((object)this, (System.Func<System.Threading.Tasks.Task>)(() => SaveStateToJson())));
                    __builder2.AddAttribute(131, "SplitterPanes", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.OpenComponent<Telerik.Blazor.Components.SplitterPane>(132);
                        // The first pane starts at 55%. The profile-card pane has no Size and
                        // takes the remaining 45%.
                        __builder3.AddComponentParameter(133, "Size", "55%");
                        // This pane is collapsible but has no Collapsed binding. Collapsing it is
                        // therefore seen only by the OnCollapse save, not by any flag this method
                        // reads.
                        __builder3.AddComponentParameter(134, "Collapsible", true);
                        __builder3.AddAttribute(135, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                            // Without a link list, the left pane holds only the main control, with
                            // no inner splitter and no Querverweise tab. The return exits only
                            // this pane fragment; the outer splitter and the profile-card pane are
                            // still built.
                            if (SuppressLinkList)
                            {
                                __builder4.OpenElement(136, "div");
                                // The id and the key are both "Main" + Id. The key keeps this
                                // wrapper matched to the same DOM element across renders of the
                                // view.
                                __builder4.AddAttribute(137, "id", "Main" + Id);
                                __builder4.AddAttribute(138, "class", "dock-content");
                                __builder4.AddAttribute(139, "style", "height:100%;");
                                __builder4.SetKey("Main" + Id);
                                // The main control is only rendered while its pane is expanded and
                                // the view is not being disposed. Collapsing the pane destroys the
                                // grid or tree, and expanding it builds a new one.
                                if ((!IsMainViewCollapsed) && (!_isDisposing))
                                {
                                if (CurrentViewType == 1)
                                {
                                    __builder4.OpenComponent<PririDex.SharedComponents.Grid.SmGrid>(140);
                                    __builder4.AddComponentParameter(141, "ViewName", ViewName);
                                    __builder4.AddComponentParameter(142, "PlanningSession", _planningSession);
                                    __builder4.AddComponentParameter(143, "IsUsedInSelectionView", IsUsedInSelectionView);
                                    __builder4.AddComponentParameter(144, "FulltextSearch", FulltextSearch);
                                    __builder4.AddComponentParameter(145, "ChildView", PririDex.Common.Models.Views.ViewManager.GetInstance(SeltavanClient).OpenView(ViewName).OpenView(ViewName, true));
                                    __builder4.AddComponentParameter(146, "GeoControl", _geoControl);
                                    __builder4.AddComponentParameter(147, "OnSelectionChanged", (System.Action<System.Collections.Generic.List<PririDex.Common.Objects.SeltavanItem>>)((List<SeltavanItem> args) => OnRootViewSelectionChanged(args, false)));
                                    __builder4.AddComponentParameter(148, "OnClassIdChanged", (System.Func<int, System.Threading.Tasks.Task>)(OnClassIdChanged));
                                    __builder4.AddComponentParameter(149, "RequestTreeView", (System.Action<PririDex.Common.Objects.Views.GridViewObject>)((GridViewObject args) => RequestTreeView(args)));
                                    __builder4.AddComponentParameter(150, "ProfileCardModel", ProfileCardModel);
                                    __builder4.AddComponentParameter(151, "OnFirstRead", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<PririDex.SharedComponents.Grid.OnFirstReadEventArgs>((object)this, (System.Func<PririDex.SharedComponents.Grid.OnFirstReadEventArgs, System.Threading.Tasks.Task>)((PririDex.SharedComponents.Grid.OnFirstReadEventArgs args) => Main_OnGridFirstRead(args))));
                                    __builder4.AddComponentParameter(152, "OnRowDoubleClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Telerik.Blazor.Components.GridRowClickEventArgs>((object)this, OnRowDoubleClicked));
                                    // The grid here reports data changes through
                                    // OnGridDataChanged; the mobile grid has no such callback.
                                    __builder4.AddComponentParameter(153, "OnDataChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<PririDex.SharedComponents.Grid.OnDataChangedEventArgs>((object)this, OnGridDataChanged));
                                    __builder4.AddComponentParameter(154, "IsTrashView", IsTrashView);
                                    __builder4.AddComponentParameter(155, "TrashClassId", TrashClassId);
                                    __builder4.AddComponentParameter(156, "AllowDropZone", !IsTrashView);
                                    // The key includes _mainGrid. Changing that value is how a
                                    // fresh grid instance is forced in the desktop layouts.
                                    __builder4.SetKey("MainGrid" + _mainGrid);
                                    __builder4.AddComponentReferenceCapture(157, (__value) => {
 Grid = (PririDex.SharedComponents.Grid.SmGrid)__value; }
);
                                    __builder4.CloseComponent();
                                }
                                else if (CurrentViewType == 8 || CurrentViewType == 16)
                                {
                                    __builder4.OpenComponent<PririDex.SharedComponents.Tree.SmTree>(158);
                                    __builder4.AddComponentParameter(159, "Path", Path);
                                    __builder4.AddComponentParameter(160, "OnSelectionChanged", (System.Action<System.Collections.Generic.List<PririDex.Common.Objects.SeltavanItem>>)((List<SeltavanItem> args) => OnRootViewSelectionChanged(args, false)));
                                    __builder4.AddComponentParameter(161, "OnClassIdChanged", (System.Func<int, System.Threading.Tasks.Task>)(OnClassIdChanged));
                                    __builder4.AddComponentParameter(162, "RequestGridView", (System.Action<PririDex.Common.Objects.Views.GridViewObject>)((GridViewObject args) => RequestGridView(args)));
                                    __builder4.AddComponentParameter(163, "OnFirstRead", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<PririDex.SharedComponents.Tree.OnFirstReadEventArgs>((object)this, (System.Func<PririDex.SharedComponents.Tree.OnFirstReadEventArgs, System.Threading.Tasks.Task>)((PririDex.SharedComponents.Tree.OnFirstReadEventArgs args) => Main_OnTreeFirstRead(args))));
                                    __builder4.AddComponentParameter(164, "OnLoadFailed", Microsoft.AspNetCore.Components.EventCallback.Factory.Create((object)this, Main_OnTreeLoadFailed));
                                    __builder4.AddComponentParameter(165, "ProfileCardModel", ProfileCardModel);
                                    // The tree keeps a fixed key in every layout. Only one layout
                                    // branch renders per pass, so the shared keys do not collide.
                                    __builder4.SetKey("MainTree");
                                    __builder4.AddComponentReferenceCapture(166, (__value) => {
 Tree = (PririDex.SharedComponents.Tree.SmTree)__value; }
);
                                    __builder4.CloseComponent();
                                }
                                }
                                // The div must be closed before returning, because every element
                                // opened in a fragment has to be closed in that fragment. The
                                // early exit skips the inner splitter, the link list and the
                                // Querverweise tab.
                                __builder4.CloseElement();
                                return;
                            }
                            // Inner splitter: it stacks the main control above the link list
                            // inside the first outer pane.
                            __builder4.OpenComponent<Telerik.Blazor.Components.TelerikSplitter>(167);
                            __builder4.AddComponentParameter(168, "Orientation", Telerik.Blazor.SplitterOrientation.Vertical);
                            __builder4.AddComponentParameter(169, "Height", "100%");
                            // LinkListSplitterClass adds the sm-qv-collapsed hook. While the link
                            // list is collapsed, the splitter's own expand icon is hidden and the
                            // tab below is the only way to expand it.
                            __builder4.AddComponentParameter(170, "Class", LinkListSplitterClass);
                            // Expanding the link list goes through LinkListExpand, which is
                            // separate from the handler used by the outer splitter.
                            __builder4.AddComponentParameter(171, "OnExpand", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Telerik.Blazor.Components.SplitterExpandEventArgs>((object)this, LinkListExpand));
                            // Only resizes are saved from the inner splitter. It has no
                            // OnCollapse, so collapsing the main or link-list pane here is
                            // recorded only through the two-way collapse flags.
                            __builder4.AddComponentParameter(172, "OnResize", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Telerik.Blazor.Components.SplitterResizeEventArgs>((object)this, (System.Func<System.Threading.Tasks.Task>)(() => SaveStateToJson())));
                            __builder4.AddAttribute(173, "SplitterPanes", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                                __builder5.OpenComponent<Telerik.Blazor.Components.SplitterPane>(174);
                                // The main pane starts at 65%. The link-list pane below has no
                                // Size and takes the remaining 35%.
                                __builder5.AddComponentParameter(175, "Size", "65%");
                                __builder5.AddComponentParameter(176, "Collapsible", true);
                                __builder5.AddComponentParameter(177, "Resizable", true);
                                // Collapsed is two-way bound to IsMainViewCollapsed, so dragging
                                // the pane shut also unmounts the grid in the pane content.
                                __builder5.AddComponentParameter(178, "Collapsed", IsMainViewCollapsed);
                                // The setter runs when the user collapses or expands the pane. The
                                // same IsMainViewCollapsed flag is bound in the docking layout and
                                // in the top pane of the default layout.
                                __builder5.AddComponentParameter(179, "CollapsedChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => IsMainViewCollapsed = __value, IsMainViewCollapsed)));
                                __builder5.AddAttribute(180, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                    __builder6.OpenElement(181, "div");
                                    // The id and key "Main" + Id match the SuppressLinkList
                                    // branch, so the main wrapper keeps one id in both shapes of
                                    // this layout.
                                    __builder6.AddAttribute(182, "id", "Main" + Id);
                                    __builder6.AddAttribute(183, "class", "dock-content");
                                    __builder6.AddAttribute(184, "style", "height:100%;");
                                    __builder6.SetKey("Main" + Id);
                                    // This check covers only the main control. The Querverweise
                                    // tab below is outside it, so the tab is still rendered while
                                    // the grid or tree is not.
                                    if ((!IsMainViewCollapsed) && (!_isDisposing))
                                    {
                                    if (CurrentViewType == 1)
                                    {
                                        __builder6.OpenComponent<PririDex.SharedComponents.Grid.SmGrid>(185);
                                        __builder6.AddComponentParameter(186, "ViewName", ViewName);
                                        __builder6.AddComponentParameter(187, "PlanningSession", _planningSession);
                                        __builder6.AddComponentParameter(188, "IsUsedInSelectionView", IsUsedInSelectionView);
                                        __builder6.AddComponentParameter(189, "FulltextSearch", FulltextSearch);
                                        __builder6.AddComponentParameter(190, "ChildView", PririDex.Common.Models.Views.ViewManager.GetInstance(SeltavanClient).OpenView(ViewName).OpenView(ViewName, true));
                                        __builder6.AddComponentParameter(191, "GeoControl", _geoControl);
                                        __builder6.AddComponentParameter(192, "OnSelectionChanged", (System.Action<System.Collections.Generic.List<PririDex.Common.Objects.SeltavanItem>>)((List<SeltavanItem> args) => OnRootViewSelectionChanged(args, false)));
                                        __builder6.AddComponentParameter(193, "OnClassIdChanged", (System.Func<int, System.Threading.Tasks.Task>)(OnClassIdChanged));
                                        __builder6.AddComponentParameter(194, "RequestTreeView", (System.Action<PririDex.Common.Objects.Views.GridViewObject>)((GridViewObject args) => RequestTreeView(args)));
                                        __builder6.AddComponentParameter(195, "ProfileCardModel", ProfileCardModel);
                                        __builder6.AddComponentParameter(196, "OnFirstRead", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<PririDex.SharedComponents.Grid.OnFirstReadEventArgs>((object)this, (System.Func<PririDex.SharedComponents.Grid.OnFirstReadEventArgs, System.Threading.Tasks.Task>)((PririDex.SharedComponents.Grid.OnFirstReadEventArgs args) => Main_OnGridFirstRead(args))));
                                        __builder6.AddComponentParameter(197, "OnRowDoubleClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Telerik.Blazor.Components.GridRowClickEventArgs>((object)this, OnRowDoubleClicked));
                                        __builder6.AddComponentParameter(198, "OnDataChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<PririDex.SharedComponents.Grid.OnDataChangedEventArgs>((object)this, OnGridDataChanged));
                                        __builder6.AddComponentParameter(199, "IsTrashView", IsTrashView);
                                        __builder6.AddComponentParameter(200, "TrashClassId", TrashClassId);
                                        __builder6.AddComponentParameter(201, "AllowDropZone", !IsTrashView);
                                        __builder6.SetKey("MainGrid" + _mainGrid);
                                        __builder6.AddComponentReferenceCapture(202, (__value) => {
 Grid = (PririDex.SharedComponents.Grid.SmGrid)__value; }
);
                                        __builder6.CloseComponent();
                                    }
                                        else if (CurrentViewType == 8 || CurrentViewType == 16)
                                        {
                                            __builder6.OpenComponent<PririDex.SharedComponents.Tree.SmTree>(203);
                                            __builder6.AddComponentParameter(204, "Path", Path);
                                            __builder6.AddComponentParameter(205, "OnSelectionChanged", (System.Action<System.Collections.Generic.List<PririDex.Common.Objects.SeltavanItem>>)((List<SeltavanItem> args) => OnRootViewSelectionChanged(args, false)));
                                            __builder6.AddComponentParameter(206, "OnClassIdChanged", (System.Func<int, System.Threading.Tasks.Task>)(OnClassIdChanged));
                                            __builder6.AddComponentParameter(207, "RequestGridView", (System.Action<PririDex.Common.Objects.Views.GridViewObject>)((GridViewObject args) => RequestGridView(args)));
                                            __builder6.AddComponentParameter(208, "OnFirstRead", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<PririDex.SharedComponents.Tree.OnFirstReadEventArgs>((object)this, (System.Func<PririDex.SharedComponents.Tree.OnFirstReadEventArgs, System.Threading.Tasks.Task>)((PririDex.SharedComponents.Tree.OnFirstReadEventArgs args) => Main_OnTreeFirstRead(args))));
                                            __builder6.AddComponentParameter(209, "OnLoadFailed", Microsoft.AspNetCore.Components.EventCallback.Factory.Create((object)this, Main_OnTreeLoadFailed));
                                            __builder6.AddComponentParameter(210, "ProfileCardModel", ProfileCardModel);
                                            __builder6.SetKey("MainTree");
                                            __builder6.AddComponentReferenceCapture(211, (__value) => {
 Tree = (PririDex.SharedComponents.Tree.SmTree)__value; }
);
                                            __builder6.CloseComponent();
                                        }
                                    }
                                    // The tab is rendered inside the main pane's div, not inside
                                    // the link list pane. This lets it stay visible while the link
                                    // list is collapsed; sm-qv-tab--bottom pins it to the bottom
                                    // edge, next to the divider.
                                    if (ShowLinkListTab)
                                    {
                                        // The tab is a real button element, so it can be reached
                                        // by keyboard and fires its click handler on Enter and
                                        // Space as any button does.
                                        __builder6.OpenElement(212, "button");
                                        // type=button keeps the tab from submitting a form if the
                                        // view is ever placed inside one.
                                        __builder6.AddAttribute(213, "type", "button");
                                        __builder6.AddAttribute(214, "class", "sm-qv-tab sm-qv-tab--bottom");
                                        // title and aria-label carry the same text, so the hover
                                        // tooltip and the accessible name always agree.
                                        __builder6.AddAttribute(215, "title", LinkListTabAccessibleName);
                                        __builder6.AddAttribute(216, "aria-label", LinkListTabAccessibleName);
                                        // aria-expanded always holds the literal "true" or
                                        // "false", never a missing attribute.
                                        __builder6.AddAttribute(217, "aria-expanded", IsLinkListVisible ? "true" : "false");
                                        // aria-controls is set only while the list is open;
                                        // passing null removes the attribute, so it never points
                                        // at an empty pane.
                                        __builder6.AddAttribute(218, "aria-controls", IsLinkListVisible ? LinkListPaneDomId : null);
                                        // The click handler drops the MouseEventArgs and calls
                                        // ToggleLinkListAsync. Every click therefore toggles the
                                        // list once, whatever button or modifier keys were used.
                                        __builder6.AddAttribute(219, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, (System.Func<System.Threading.Tasks.Task>)(() => ToggleLinkListAsync())));
                                        // Both desktop layouts capture this button into
                                        // _linkListTab. Only one layout renders at a time, so the
                                        // field always refers to the tab that is currently shown.
                                        __builder6.AddElementReferenceCapture(220, (__value) => {
 _linkListTab = __value; }
);
                                        __builder6.OpenComponent<Telerik.Blazor.Components.TelerikSvgIcon>(221);
                                        // The caret points down when the list is open and up when
                                        // it is collapsed, matching a list that opens below the
                                        // grid.
                                        __builder6.AddComponentParameter(222, "Icon", IsLinkListVisible ? Telerik.SvgIcons.SvgIcon.CaretAltDown : Telerik.SvgIcons.SvgIcon.CaretAltUp);
                                        __builder6.CloseComponent();
                                        __builder6.AddMarkupContent(223, "\n                                                                ");
                                        __builder6.OpenElement(224, "span");
                                        __builder6.AddAttribute(225, "class", "sm-qv-tab__label");
                                        // AddContent emits LinkListTabLabel as text, so any markup
                                        // characters in the label are shown as typed and not
                                        // parsed as HTML.
                                        __builder6.AddContent(226, LinkListTabLabel);
                                        __builder6.CloseElement();
                                        // Closes the button. Its only children are the icon and
                                        // the label span, which the tab CSS sizes as a 24px icon
                                        // plus a label that fades in.
                                        __builder6.CloseElement();
                                    }
                                    // Closes the main-pane div, which holds the grid or tree when
                                    // present and the Querverweise tab.
                                    __builder6.CloseElement();
                                }));
                                // The pane key includes Id, so panes of different views never
                                // match up when the renderer compares them.
                                __builder5.SetKey("PaneGrid" + Id);
                                __builder5.CloseComponent();
                                __builder5.AddMarkupContent(227, "\n                                                ");
                                __builder5.OpenComponent<Telerik.Blazor.Components.SplitterPane>(228);
                                __builder5.AddComponentParameter(229, "Collapsible", true);
                                // The pane is driven by IsLinkListVisible, but collapsing it by
                                // drag only writes IsLinkListCollapsed. The visible state is then
                                // derived from that flag on the next render.
                                __builder5.AddComponentParameter(230, "Collapsed", !IsLinkListVisible);
                                // Unlike the other collapse bindings, this one is a hand-written
                                // lambda rather than an inferred callback. The value bound into
                                // the pane, !IsLinkListVisible, is not the flag that the lambda
                                // writes.
                                __builder5.AddComponentParameter(231, "CollapsedChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>((object)this, (collapsed) => IsLinkListCollapsed = collapsed));
                                __builder5.AddAttribute(232, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                    __builder6.OpenElement(233, "div");
                                    // LinkListPaneDomId is the id that the tab's aria-controls
                                    // points at while the list is visible.
                                    __builder6.AddAttribute(234, "id", LinkListPaneDomId);
                                    // display:contents keeps this wrapper out of the pane layout.
                                    // It still gives the tab's aria-controls an element with a
                                    // stable id, even while the pane is collapsed.
                                    __builder6.AddAttribute(235, "style", "display:contents");
                                    // The link list, like the main control, only exists while it
                                    // is visible and the view is not disposing. Collapsing it
                                    // discards its instance.
                                    if ((IsLinkListVisible) && (!_isDisposing)) {
                                        __builder6.OpenElement(236, "span");
                                        // The empty span only carries the class built from Id and
                                        // ViewName, which makes this pane findable per view.
                                        __builder6.AddAttribute(237, "class", GetClassName( "SpanLinkList" + Id + ViewName));
                                        __builder6.CloseElement();
                                        __builder6.AddMarkupContent(238, "\n                                                        ");
                                        // The desktop link list receives the same parameters as
                                        // the mobile one and uses the same fixed key.
                                        __builder6.OpenComponent<PririDex.SharedComponents.LinkList.LinkListControl>(239);
                                        __builder6.AddComponentParameter(240, "IsLinkView", IsLinkView);
                                        // The link list gets the parent view, not the child view,
                                        // in every layout.
                                        __builder6.AddComponentParameter(241, "SeltavanView", PririDex.Common.Models.Views.ViewManager.GetInstance(SeltavanClient).OpenView(ViewName));
                                        __builder6.AddComponentParameter(242, "OnSelectionChanged", (System.Action<System.Collections.Generic.List<PririDex.Common.Objects.SeltavanItem>>)((List<SeltavanItem> args) => OnLinkSelectionChanged(args, false)));
                                        __builder6.AddComponentParameter(243, "OpenLinkViewRequested", (System.Action<PririDex.SharedComponents.LinkList.LinkViewRequest>)(OnOpenLinkViewRequested));
                                        __builder6.AddComponentParameter(244, "ProfileCardModel", ProfileCardModel);
                                        __builder6.AddComponentParameter(245, "ShowRecycled", IsTrashView);
                                        __builder6.AddComponentParameter(246, "AllowDropZone", !IsTrashView);
                                        __builder6.SetKey("MainLinkList");
                                        __builder6.AddComponentReferenceCapture(247, (__value) => {
 LinkListControl = (PririDex.SharedComponents.LinkList.LinkListControl)__value; }
);
                                        __builder6.CloseComponent();
                                    }
                                    __builder6.CloseElement();
                                }));
                                // PaneLink + Id keys the link-list pane per view, alongside
                                // PaneGrid and PanePc for the other two panes.
                                __builder5.SetKey("PaneLink" + Id);
                                __builder5.CloseComponent();
                            }));
                            // The inner splitter's key includes Id. Both desktop layouts capture
                            // it into the same field under the same key, and only one layout is
                            // rendered at a time.
                            __builder4.SetKey("HZSplitter" + Id);
                            __builder4.AddComponentReferenceCapture(248, (__value) => {
 // In this layout the field receives the inner splitter, which stacks its panes. In the default
 // layout the same field receives the lower splitter, which places its panes side by side.
 HorizonalSplitter = (Telerik.Blazor.Components.TelerikSplitter)__value; }
);
                            __builder4.CloseComponent();
                        }));
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(249, "\n                                ");
                        // The profile-card pane has no Size and takes the width the first pane
                        // leaves; its contents follow below.
                        __builder3.OpenComponent<Telerik.Blazor.Components.SplitterPane>(250);
                        __builder3.AddComponentParameter(251, "Collapsible", true);
                        __builder3.AddComponentParameter(252, "Collapsed", IsProfileCardCollapsed);
                        __builder3.AddComponentParameter(253, "CollapsedChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => IsProfileCardCollapsed = __value, IsProfileCardCollapsed)));
                        __builder3.AddAttribute(254, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                            // The profile-card pane's contents exist only while the pane is
                            // expanded and the view is not disposing. Collapsing it drops the
                            // card, the viewer and the planning host.
                            if ((!IsProfileCardCollapsed) && (!_isDisposing)) {
                                __builder4.OpenElement(255, "span");
                                // GetClassName receives "SpanProfilkarte" + Id + ViewName. With Id
                                // "A" and ViewName "V", the argument is "SpanProfilkarteAV",
                                // whatever GetClassName then makes of it.
                                __builder4.AddAttribute(256, "class", GetClassName("SpanProfilkarte" + Id + ViewName));
                                __builder4.CloseElement();
                                // The tab strip only appears when the viewer or the scheduler mode
                                // is on. It is 35px high, so it shows only the headers; the panels
                                // below are shown or hidden through their classes, which are
                                // driven by ActiveTabId.
                                if (HasProfileCardMode(ProfileCardMode.Viewer) || HasProfileCardMode(ProfileCardMode.Scheduler))
                                {
                                    __builder4.OpenComponent<Telerik.Blazor.Components.TelerikTabStrip>(257);
                                    __builder4.AddComponentParameter(258, "Class", "sm-mainwindow");
                                    __builder4.AddComponentParameter(259, "OverflowMode", Telerik.Blazor.Components.TabStripOverflowMode.Scroll);
                                    __builder4.AddComponentParameter(260, "Width", "100%");
                                    __builder4.AddComponentParameter(261, "Height", "35px");
                                    __builder4.AddComponentParameter(262, "TabPosition", Telerik.Blazor.TabPosition.Top);
                                    // PersistTabContent keeps each tab's content alive when
                                    // switching tabs, so switching tabs does not recreate the
                                    // content.
                                    __builder4.AddComponentParameter(263, "PersistTabContent", true);
                                    // ActiveTabId is two-way bound. Clicking a tab writes that
                                    // tab's Id (TbProfilkarte, TbViewer or TbScheduler) into the
                                    // field, and the panels below pick it up on the next render.
                                    __builder4.AddComponentParameter(264, "ActiveTabId", ActiveTabId);
                                    __builder4.AddComponentParameter(265, "ActiveTabIdChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => ActiveTabId = __value, ActiveTabId)));
                                    __builder4.AddAttribute(266, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                                        __builder5.OpenComponent<Telerik.Blazor.Components.TabStripTab>(267);
                                        __builder5.AddComponentParameter(268, "Title", "Profilkarte");
                                        __builder5.AddComponentParameter(269, "Id", "TbProfilkarte");
                                        __builder5.AddComponentParameter(270, "Disabled", false);
                                        // The Profilkarte tab is always visible. The other two
                                        // appear only when their mode is enabled, so at least one
                                        // tab can always be selected.
                                        __builder5.AddComponentParameter(271, "Visible", true);
                                        __builder5.AddAttribute(272, "HeaderTemplate", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                            __builder6.AddContent(273, "Profilkarte");
                                        }));
                                        __builder5.SetKey("TbProfilkarte");
                                        __builder5.CloseComponent();
                                        __builder5.AddMarkupContent(274, "\r\n                                                ");
                                        __builder5.OpenComponent<Telerik.Blazor.Components.TabStripTab>(275);
                                        __builder5.AddComponentParameter(276, "Title", "Viewer");
                                        __builder5.AddComponentParameter(277, "Id", "TbViewer");
                                        __builder5.AddComponentParameter(278, "Disabled", false);
                                        // The Viewer tab is shown exactly when the viewer mode is
                                        // set. HasProfileCardMode is called again here rather than
                                        // reusing the result of the check above the strip.
                                        __builder5.AddComponentParameter(279, "Visible", HasProfileCardMode(ProfileCardMode.Viewer));
                                        __builder5.AddAttribute(280, "HeaderTemplate", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                            __builder6.AddContent(281, "Viewer");
                                        }));
                                        __builder5.SetKey("TbViewer");
                                        __builder5.CloseComponent();
                                        __builder5.AddMarkupContent(282, "\r\n                                                ");
                                        __builder5.OpenComponent<Telerik.Blazor.Components.TabStripTab>(283);
                                        __builder5.AddComponentParameter(284, "Title", "Kalender");
                                        __builder5.AddComponentParameter(285, "Id", "TbScheduler");
                                        __builder5.AddComponentParameter(286, "Disabled", false);
                                        // The scheduler tab follows the scheduler mode in the same
                                        // way, and the scheduler panel below is rendered only
                                        // under the same check.
                                        __builder5.AddComponentParameter(287, "Visible", HasProfileCardMode(ProfileCardMode.Scheduler));
                                        __builder5.AddAttribute(288, "HeaderTemplate", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                            __builder6.AddContent(289, "Planungsansicht");
                                        }));
                                        __builder5.SetKey("TbScheduler");
                                        __builder5.CloseComponent();
                                    }));
                                    __builder4.CloseComponent();
                                }
                                __builder4.OpenElement(290, "div");
                                // All three panels share GetProfileCardStyle. Each one's own class
                                // decides which panel is showing.
                                __builder4.AddAttribute(291, "style", GetProfileCardStyle());
                                // GetProfileCardClass decides whether this panel is showing. On
                                // mobile the card has no such panel class and is shown through
                                // GetCurrentSelectedControlCss instead.
                                __builder4.AddAttribute(292, "class", GetProfileCardClass());
                                __builder4.OpenComponent<PririDex.SharedComponents.ProfileCard.ProfileCard>(293);
                                // The gradients use the same fallback as on mobile, so the card
                                // has the same background in both layouts when no options are
                                // loaded.
                                __builder4.AddComponentParameter(294, "BackgroundGradientTo", StateProvider.GetOptions()?.GetProfileCardGradientTo(ThemesFactory) ?? "#BDDAFE");
                                __builder4.AddComponentParameter(295, "BackgroundGradientFrom", StateProvider.GetOptions()?.GetProfileCardGradientFrom(ThemesFactory) ?? "#BDDAFE");
                                __builder4.AddComponentParameter(296, "ProfileCardModel", ProfileCardModel);
                                // Dropping a grid column on the card is handled only in the
                                // desktop layouts; the mobile card gets no ColumnDropped handler.
                                __builder4.AddComponentParameter(297, "ColumnDropped", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<PririDex.SharedComponents.Controls.ColumnDroppedEventArgs>((object)this, (System.Func<PririDex.SharedComponents.Controls.ColumnDroppedEventArgs, System.Threading.Tasks.Task>)(args => ColumnDroppedAsync(args))));
                                __builder4.AddComponentParameter(298, "ViewName", ViewName);
                                // The desktop card uses the same key expression as the mobile one.
                                // Collapsing the pane still discards the card, even without a key
                                // change.
                                __builder4.SetKey("MainProfileCard" + _profileCardKey);
                                __builder4.AddComponentReferenceCapture(299, (__value) => {
 ProfileCard = (PririDex.SharedComponents.ProfileCard.ProfileCard)__value; }
);
                                __builder4.CloseComponent();
                                __builder4.CloseElement();
                                __builder4.AddMarkupContent(300, "\r\n                                        ");
                                __builder4.OpenElement(301, "div");
                                // The viewer is rendered even without viewer mode, so _PdfViewer
                                // keeps pointing at an instance while the profile-card pane is
                                // expanded.
                                __builder4.AddAttribute(302, "style", GetProfileCardStyle());
                                __builder4.AddAttribute(303, "class", GetViewerClass());
                                __builder4.OpenComponent<PririDex.SharedComponents.Viewer.PdfViewer>(304);
                                __builder4.AddComponentParameter(305, "OnAnnotationClicked", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<PririDex.SharedComponents.Viewer.PdfAnnotationLink>((object)this, (System.Func<PririDex.SharedComponents.Viewer.PdfAnnotationLink, System.Threading.Tasks.Task>)(HandleAnnotationClicked)));
                                __builder4.SetKey("MainViewer");
                                __builder4.AddComponentReferenceCapture(306, (__value) => {
 _PdfViewer = (PririDex.SharedComponents.Viewer.PdfViewer)__value; }
);
                                __builder4.CloseComponent();
                                __builder4.CloseElement();
                                // The scheduler wrapper exists only in scheduler mode, and the
                                // host inside it exists only once there is a planning session.
                                if (HasProfileCardMode(ProfileCardMode.Scheduler))
                                {
                                    __builder4.OpenElement(307, "div");
                                    __builder4.AddAttribute(308, "style", GetProfileCardStyle());
                                    // GetSchedulerClass shows or hides this panel. The div is
                                    // rendered even without a planning session, so the scheduler
                                    // panel can be empty.
                                    __builder4.AddAttribute(309, "class", GetSchedulerClass());
                                    if (_planningSession != null)
                                    {
                                        __builder4.OpenComponent<PririDex.SharedComponents.Scheduler.PlanningViewHost>(310);
                                        // The host receives the current _planningSession, the same
                                        // session the grids receive as PlanningSession.
                                        __builder4.AddComponentParameter(311, "Session", _planningSession);
                                        // Docking the plan out to its own window is offered only
                                        // when the window service exists and reports support; with
                                        // no service it stays off.
                                        __builder4.AddComponentParameter(312, "CanDockOut", _planningWindowService?.IsSupported ?? false);
                                        // Dock-out, focus and dock-in requests go back to three
                                        // separate handlers on this view, each wrapped as an
                                        // untyped EventCallback with the view as receiver.
                                        __builder4.AddComponentParameter(313, "DockOutRequested", Microsoft.AspNetCore.Components.EventCallback.Factory.Create((object)this, DockOutPlanningViewAsync));
                                        __builder4.AddComponentParameter(314, "FocusRequested", Microsoft.AspNetCore.Components.EventCallback.Factory.Create((object)this, FocusPlanningWindowAsync));
                                        __builder4.AddComponentParameter(315, "DockInRequested", Microsoft.AspNetCore.Components.EventCallback.Factory.Create((object)this, DockInPlanningViewAsync));
                                        // The host has no key, so it is matched by position.
                                        // _planningViewHost keeps the last host even after the
                                        // session becomes null and the host is removed.
                                        __builder4.AddComponentReferenceCapture(316, (__value) => {
 _planningViewHost = (PririDex.SharedComponents.Scheduler.PlanningViewHost)__value; }
);
                                        __builder4.CloseComponent();
                                    }
                                    __builder4.CloseElement();
                                }
                            }
                        }));
                        // PanePc + Id keys the profile-card pane per view; the default layout uses
                        // the same key for its profile-card pane.
                        __builder3.SetKey("PanePc" + Id);
                        __builder3.CloseComponent();
                    }));
                    // The outer key includes IsTrashView. Switching between normal and trash mode
                    // rebuilds the whole splitter tree with fresh controls, not reusing the ones
                    // from the other mode.
                    __builder2.SetKey("VTSplitter" + Id + IsTrashView);
                    __builder2.AddComponentReferenceCapture(317, (__value) => {
 // VerticalSplitter holds the outer splitter in both splitter layouts. After a trash-mode switch,
 // it receives the rebuilt instance.
 VerticalSplitter = (Telerik.Blazor.Components.TelerikSplitter)__value; }
);
                    __builder2.CloseComponent();
                }
                else
                {
                    // Default layout: the grid/tree is on top at 30%, and below it the link list
                    // and the profile card sit side by side.
                    __builder2.OpenComponent<Telerik.Blazor.Components.TelerikSplitter>(318);
                    // The outer splitter here stacks its two panes, whereas the side-by-side
                    // layout uses a horizontal outer splitter.
                    __builder2.AddComponentParameter(319, "Orientation", Telerik.Blazor.SplitterOrientation.Vertical);
                    __builder2.AddComponentParameter(320, "Height", "100%");
                    __builder2.AddComponentParameter(321, "OnCollapse", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Telerik.Blazor.Components.SplitterCollapseEventArgs>((object)this, (System.Func<System.Threading.Tasks.Task>)(() => SaveStateToJson())));
                    // In this layout, expanding an outer pane saves directly through
                    // SaveStateToJson. The side-by-side layout routes its outer expand through
                    // OnSplitterExpandAsync, as does the lower splitter here.
                    __builder2.AddComponentParameter(322, "OnExpand", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Telerik.Blazor.Components.SplitterExpandEventArgs>((object)this, (System.Func<System.Threading.Tasks.Task>)(() => SaveStateToJson())));
                    __builder2.AddComponentParameter(323, "OnResize", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Telerik.Blazor.Components.SplitterResizeEventArgs>((object)this, (System.Func<System.Threading.Tasks.Task>)(() => SaveStateToJson())));
                    __builder2.AddAttribute(324, "SplitterPanes", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                        __builder3.OpenComponent<Telerik.Blazor.Components.SplitterPane>(325);
                        // The top pane starts at 30%. The lower pane has no Size and takes the
                        // remaining 70%.
                        __builder3.AddComponentParameter(326, "Size", "30%");
                        __builder3.AddComponentParameter(327, "Collapsible", true);
                        __builder3.AddComponentParameter(328, "Resizable", true);
                        __builder3.AddComponentParameter(329, "Collapsed", IsMainViewCollapsed);
                        __builder3.AddComponentParameter(330, "CollapsedChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => IsMainViewCollapsed = __value, IsMainViewCollapsed)));
                        __builder3.AddAttribute(331, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                            __builder4.OpenElement(332, "div");
                            // Same wrapper id and key as in the side-by-side layout, so code that
                            // looks up "Main" + Id finds the main control in either layout.
                            __builder4.AddAttribute(333, "id", "Main" + Id);
                            __builder4.AddAttribute(334, "class", "dock-content");
                            __builder4.AddAttribute(335, "style", "height:100%;");
                            __builder4.SetKey("Main" + Id);
                            // As in the other layouts, a collapsed main pane or a disposing view
                            // leaves the wrapper empty. The tab below is still rendered, so the
                            // link list can still be toggled.
                            if ((!IsMainViewCollapsed) && (!_isDisposing))
                            {
                                if (CurrentViewType == 1)
                                {
                                    __builder4.OpenComponent<PririDex.SharedComponents.Grid.SmGrid>(336);
                                    __builder4.AddComponentParameter(337, "ViewName", ViewName);
                                    __builder4.AddComponentParameter(338, "PlanningSession", _planningSession);
                                    __builder4.AddComponentParameter(339, "IsUsedInSelectionView", IsUsedInSelectionView);
                                    __builder4.AddComponentParameter(340, "FulltextSearch", FulltextSearch);
                                    __builder4.AddComponentParameter(341, "ChildView", PririDex.Common.Models.Views.ViewManager.GetInstance(SeltavanClient).OpenView(ViewName).OpenView(ViewName, true));
                                    __builder4.AddComponentParameter(342, "GeoControl", _geoControl);
                                    __builder4.AddComponentParameter(343, "OnSelectionChanged", (System.Action<System.Collections.Generic.List<PririDex.Common.Objects.SeltavanItem>>)((List<SeltavanItem> args) => OnRootViewSelectionChanged(args, false)));
                                    __builder4.AddComponentParameter(344, "OnClassIdChanged", (System.Func<int, System.Threading.Tasks.Task>)(OnClassIdChanged));
                                    __builder4.AddComponentParameter(345, "RequestTreeView", (System.Action<PririDex.Common.Objects.Views.GridViewObject>)((GridViewObject args) => RequestTreeView(args)));
                                    __builder4.AddComponentParameter(346, "ProfileCardModel", ProfileCardModel);
                                    __builder4.AddComponentParameter(347, "OnFirstRead", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<PririDex.SharedComponents.Grid.OnFirstReadEventArgs>((object)this, (System.Func<PririDex.SharedComponents.Grid.OnFirstReadEventArgs, System.Threading.Tasks.Task>)((PririDex.SharedComponents.Grid.OnFirstReadEventArgs args) => Main_OnGridFirstRead(args))));
                                    __builder4.AddComponentParameter(348, "OnRowDoubleClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Telerik.Blazor.Components.GridRowClickEventArgs>((object)this, OnRowDoubleClicked));
                                    __builder4.AddComponentParameter(349, "OnDataChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<PririDex.SharedComponents.Grid.OnDataChangedEventArgs>((object)this, OnGridDataChanged));
                                    __builder4.AddComponentParameter(350, "IsTrashView", IsTrashView);
                                    __builder4.AddComponentParameter(351, "TrashClassId", TrashClassId);
                                    __builder4.AddComponentParameter(352, "AllowDropZone", !IsTrashView);
                                    __builder4.SetKey("MainGrid" + _mainGrid);
                                    __builder4.AddComponentReferenceCapture(353, (__value) => {
 Grid = (PririDex.SharedComponents.Grid.SmGrid)__value; }
);
                                    __builder4.CloseComponent();
                                }
                                else if (CurrentViewType == 8 || CurrentViewType == 16)
                                {
                                    __builder4.OpenComponent<PririDex.SharedComponents.Tree.SmTree>(354);
                                    __builder4.AddComponentParameter(355, "Path", Path);
                                    __builder4.AddComponentParameter(356, "OnSelectionChanged", (System.Action<System.Collections.Generic.List<PririDex.Common.Objects.SeltavanItem>>)((List<SeltavanItem> args) => OnRootViewSelectionChanged(args, false)));
                                    __builder4.AddComponentParameter(357, "OnClassIdChanged", (System.Func<int, System.Threading.Tasks.Task>)(OnClassIdChanged));
                                    __builder4.AddComponentParameter(358, "RequestGridView", (System.Action<PririDex.Common.Objects.Views.GridViewObject>)((GridViewObject args) => RequestGridView(args)));
                                    __builder4.AddComponentParameter(359, "OnFirstRead", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<PririDex.SharedComponents.Tree.OnFirstReadEventArgs>((object)this, (System.Func<PririDex.SharedComponents.Tree.OnFirstReadEventArgs, System.Threading.Tasks.Task>)((PririDex.SharedComponents.Tree.OnFirstReadEventArgs args) => Main_OnTreeFirstRead(args))));
                                    __builder4.AddComponentParameter(360, "OnLoadFailed", Microsoft.AspNetCore.Components.EventCallback.Factory.Create((object)this, Main_OnTreeLoadFailed));
                                    __builder4.AddComponentParameter(361, "ProfileCardModel", ProfileCardModel);
                                    __builder4.SetKey("MainTree");
                                    __builder4.AddComponentReferenceCapture(362, (__value) => {
 Tree = (PririDex.SharedComponents.Tree.SmTree)__value; }
);
                                    __builder4.CloseComponent();
                                }
                            }
                            // The same tab markup as in the vertical-splitter layout, bound to the
                            // same state. Changes to one need the same change in the other to keep
                            // both layouts consistent.
                            if (ShowLinkListTab)
                            {
                                // Here the tab sits inside the top pane's wrapper, after the main
                                // control, so it hangs on the lower edge of the top pane, where
                                // the lower splitter begins.
                                __builder4.OpenElement(363, "button");
                                __builder4.AddAttribute(364, "type", "button");
                                __builder4.AddAttribute(365, "class", "sm-qv-tab sm-qv-tab--bottom");
                                __builder4.AddAttribute(366, "title", LinkListTabAccessibleName);
                                __builder4.AddAttribute(367, "aria-label", LinkListTabAccessibleName);
                                __builder4.AddAttribute(368, "aria-expanded", IsLinkListVisible ? "true" : "false");
                                __builder4.AddAttribute(369, "aria-controls", IsLinkListVisible ? LinkListPaneDomId : null);
                                __builder4.AddAttribute(370, "onclick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, (System.Func<System.Threading.Tasks.Task>)(() => ToggleLinkListAsync())));
                                __builder4.AddElementReferenceCapture(371, (__value) => {
 _linkListTab = __value; }
);
                                __builder4.OpenComponent<Telerik.Blazor.Components.TelerikSvgIcon>(372);
                                __builder4.AddComponentParameter(373, "Icon", IsLinkListVisible ? Telerik.SvgIcons.SvgIcon.CaretAltDown : Telerik.SvgIcons.SvgIcon.CaretAltUp);
                                __builder4.CloseComponent();
                                __builder4.AddMarkupContent(374, "\r\n                                                ");
                                __builder4.OpenElement(375, "span");
                                __builder4.AddAttribute(376, "class", "sm-qv-tab__label");
                                __builder4.AddContent(377, LinkListTabLabel);
                                __builder4.CloseElement();
                                __builder4.CloseElement();
                            }
                            __builder4.CloseElement();
                        }));
                        // PaneGrid + Id is the same key the side-by-side layout gives its main
                        // pane.
                        __builder3.SetKey("PaneGrid" + Id);
                        __builder3.CloseComponent();
                        __builder3.AddMarkupContent(378, "\r\n                                ");
                        // The lower pane is collapsible but has no Collapsed binding, so its state
                        // is not kept in any flag this method reads.
                        __builder3.OpenComponent<Telerik.Blazor.Components.SplitterPane>(379);
                        __builder3.AddComponentParameter(380, "Collapsible", true);
                        // The lower pane holds a horizontal splitter, so the link list and the
                        // profile card split the width.
                        __builder3.AddAttribute(381, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                            // Lower splitter: its panes sit side by side, link list first and
                            // profile card second. That is why the horizontal sm-qv-collapsed rule
                            // hides the previous-pane collapse icon.
                            __builder4.OpenComponent<Telerik.Blazor.Components.TelerikSplitter>(382);
                            __builder4.AddComponentParameter(383, "Orientation", Telerik.Blazor.SplitterOrientation.Horizontal);
                            __builder4.AddComponentParameter(384, "Height", "100%");
                            __builder4.AddComponentParameter(385, "Class", LinkListSplitterClass);
                            // Expanding either lower pane calls OnSplitterExpandAsync, the same
                            // handler the side-by-side layout's outer splitter uses;
                            // LinkListExpand is not used here.
                            __builder4.AddComponentParameter(386, "OnExpand", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Telerik.Blazor.Components.SplitterExpandEventArgs>((object)this, (System.Func<System.Threading.Tasks.Task>)(() => OnSplitterExpandAsync())));
                            __builder4.AddComponentParameter(387, "OnResize", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Telerik.Blazor.Components.SplitterResizeEventArgs>((object)this, (System.Func<System.Threading.Tasks.Task>)(() => SaveStateToJson())));
                            __builder4.AddAttribute(388, "SplitterPanes", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) => {
                                // Without a link list, its pane is left out entirely and the
                                // profile-card pane is the only pane in the lower splitter.
                                if (!SuppressLinkList)
                                {
                                    // The link-list pane starts at 30% of the lower width. The
                                    // profile-card pane after it takes the remaining 70%, or the
                                    // full width when SuppressLinkList drops this pane.
                                    __builder5.OpenComponent<Telerik.Blazor.Components.SplitterPane>(389);
                                    __builder5.AddComponentParameter(390, "Size", "30%");
                                    __builder5.AddComponentParameter(391, "Collapsible", true);
                                    __builder5.AddComponentParameter(392, "Resizable", true);
                                    // The collapsed state comes from IsLinkListVisible, the same
                                    // as in the vertical-splitter layout.
                                    __builder5.AddComponentParameter(393, "Collapsed", !IsLinkListVisible);
                                    __builder5.AddComponentParameter(394, "CollapsedChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>((object)this, (collapsed) => IsLinkListCollapsed = collapsed));
                                    __builder5.AddAttribute(395, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                        __builder6.OpenElement(396, "div");
                                        __builder6.AddAttribute(397, "id", LinkListPaneDomId);
                                        __builder6.AddAttribute(398, "style", "display:contents");
                                        // As in the side-by-side layout, the list exists only
                                        // while it is visible and the view is not disposing; the
                                        // id wrapper around it always remains.
                                        if ((IsLinkListVisible) && (!_isDisposing))
                                        {
                                            __builder6.OpenElement(399, "span");
                                            __builder6.AddAttribute(400, "class", GetClassName("SpanLinkList" + Id + ViewName));
                                            __builder6.CloseElement();
                                            __builder6.AddMarkupContent(401, "\n                                                        ");
                                            __builder6.OpenComponent<PririDex.SharedComponents.LinkList.LinkListControl>(402);
                                            __builder6.AddComponentParameter(403, "IsLinkView", IsLinkView);
                                            __builder6.AddComponentParameter(404, "SeltavanView", PririDex.Common.Models.Views.ViewManager.GetInstance(SeltavanClient).OpenView(ViewName));
                                            __builder6.AddComponentParameter(405, "OnSelectionChanged", (System.Action<System.Collections.Generic.List<PririDex.Common.Objects.SeltavanItem>>)((List<SeltavanItem> args) => OnLinkSelectionChanged(args, false)));
                                            __builder6.AddComponentParameter(406, "OpenLinkViewRequested", (System.Action<PririDex.SharedComponents.LinkList.LinkViewRequest>)(OnOpenLinkViewRequested));
                                            __builder6.AddComponentParameter(407, "ProfileCardModel", ProfileCardModel);
                                            __builder6.AddComponentParameter(408, "ShowRecycled", IsTrashView);
                                            __builder6.AddComponentParameter(409, "AllowDropZone", !IsTrashView);
                                            __builder6.SetKey("MainLinkList");
                                            __builder6.AddComponentReferenceCapture(410, (__value) => {
 LinkListControl = (PririDex.SharedComponents.LinkList.LinkListControl)__value; }
);
                                            __builder6.CloseComponent();
                                        }
                                        __builder6.CloseElement();
                                    }));
                                    __builder5.SetKey("PaneLink" + Id);
                                    __builder5.CloseComponent();
                                }
                                // The profile-card pane is always rendered in the lower splitter,
                                // and its Collapsed state follows IsProfileCardCollapsed.
                                __builder5.OpenComponent<Telerik.Blazor.Components.SplitterPane>(411);
                                __builder5.AddComponentParameter(412, "Collapsible", true);
                                __builder5.AddComponentParameter(413, "Resizable", true);
                                __builder5.AddComponentParameter(414, "Collapsed", IsProfileCardCollapsed);
                                __builder5.AddComponentParameter(415, "CollapsedChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => IsProfileCardCollapsed = __value, IsProfileCardCollapsed)));
                                __builder5.AddAttribute(416, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) => {
                                    // The contents match the side-by-side profile pane: the marker
                                    // span, the optional tab strip, the card, the viewer and the
                                    // optional scheduler panel.
                                    if ((!IsProfileCardCollapsed) && (!_isDisposing))
                                    {
                                        __builder6.OpenElement(417, "span");
                                        __builder6.AddAttribute(418, "class", GetClassName("SpanProfilkarte" + Id + ViewName));
                                        __builder6.CloseElement();
                                        if (HasProfileCardMode(ProfileCardMode.Viewer) || HasProfileCardMode(ProfileCardMode.Scheduler))
                                        {
                                            // The tab strip, tab ids and visibility rules match
                                            // the side-by-side layout, so ActiveTabId keeps
                                            // pointing at the same tab when the layout changes.
                                            __builder6.OpenComponent<Telerik.Blazor.Components.TelerikTabStrip>(419);
                                            __builder6.AddComponentParameter(420, "Class", "sm-mainwindow");
                                            __builder6.AddComponentParameter(421, "OverflowMode", Telerik.Blazor.Components.TabStripOverflowMode.Scroll);
                                            __builder6.AddComponentParameter(422, "Width", "100%");
                                            __builder6.AddComponentParameter(423, "Height", "35px");
                                            __builder6.AddComponentParameter(424, "TabPosition", Telerik.Blazor.TabPosition.Top);
                                            __builder6.AddComponentParameter(425, "PersistTabContent", true);
                                            __builder6.AddComponentParameter(426, "ActiveTabId", ActiveTabId);
                                            __builder6.AddComponentParameter(427, "ActiveTabIdChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => ActiveTabId = __value, ActiveTabId)));
                                            __builder6.AddAttribute(428, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder7) => {
                                                __builder7.OpenComponent<Telerik.Blazor.Components.TabStripTab>(429);
                                                __builder7.AddComponentParameter(430, "Title", "Profilkarte");
                                                __builder7.AddComponentParameter(431, "Id", "TbProfilkarte");
                                                __builder7.AddComponentParameter(432, "Disabled", false);
                                                __builder7.AddComponentParameter(433, "Visible", true);
                                                __builder7.AddAttribute(434, "HeaderTemplate", (Microsoft.AspNetCore.Components.RenderFragment)((__builder8) => {
                                                    __builder8.AddContent(435, "Profilkarte");
                                                }));
                                                __builder7.SetKey("TbProfilkarte");
                                                __builder7.CloseComponent();
                                                __builder7.AddMarkupContent(436, "\r\n                                                            ");
                                                __builder7.OpenComponent<Telerik.Blazor.Components.TabStripTab>(437);
                                                __builder7.AddComponentParameter(438, "Title", "Viewer");
                                                __builder7.AddComponentParameter(439, "Id", "TbViewer");
                                                __builder7.AddComponentParameter(440, "Disabled", false);
                                                __builder7.AddComponentParameter(441, "Visible", HasProfileCardMode(ProfileCardMode.Viewer));
                                                __builder7.AddAttribute(442, "HeaderTemplate", (Microsoft.AspNetCore.Components.RenderFragment)((__builder8) => {
                                                    __builder8.AddContent(443, "Viewer");
                                                }));
                                                __builder7.SetKey("TbViewer");
                                                __builder7.CloseComponent();
                                                __builder7.AddMarkupContent(444, "\r\n                                                            ");
                                                __builder7.OpenComponent<Telerik.Blazor.Components.TabStripTab>(445);
                                                __builder7.AddComponentParameter(446, "Title", "Kalender");
                                                __builder7.AddComponentParameter(447, "Id", "TbScheduler");
                                                __builder7.AddComponentParameter(448, "Disabled", false);
                                                __builder7.AddComponentParameter(449, "Visible", HasProfileCardMode(ProfileCardMode.Scheduler));
                                                __builder7.AddAttribute(450, "HeaderTemplate", (Microsoft.AspNetCore.Components.RenderFragment)((__builder8) => {
                                                    __builder8.AddContent(451, "Planungsansicht");
                                                }));
                                                __builder7.SetKey("TbScheduler");
                                                __builder7.CloseComponent();
                                            }));
                                            __builder6.CloseComponent();
                                        }
                                        __builder6.OpenElement(452, "div");
                                        __builder6.AddAttribute(453, "style", GetProfileCardStyle());
                                        __builder6.AddAttribute(454, "class", GetProfileCardClass());
                                        __builder6.OpenComponent<PririDex.SharedComponents.ProfileCard.ProfileCard>(455);
                                        __builder6.AddComponentParameter(456, "BackgroundGradientTo", StateProvider.GetOptions()?.GetProfileCardGradientTo(ThemesFactory) ?? "#BDDAFE");
                                        __builder6.AddComponentParameter(457, "BackgroundGradientFrom", StateProvider.GetOptions()?.GetProfileCardGradientFrom(ThemesFactory) ?? "#BDDAFE");
                                        __builder6.AddComponentParameter(458, "ProfileCardModel", ProfileCardModel);
                                        // The lambda is cast to Func<ColumnDroppedEventArgs,
                                        // Task>, so the card awaits ColumnDroppedAsync with the
                                        // drop arguments.
                                        __builder6.AddComponentParameter(459, "ColumnDropped", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<PririDex.SharedComponents.Controls.ColumnDroppedEventArgs>((object)this, (System.Func<PririDex.SharedComponents.Controls.ColumnDroppedEventArgs, System.Threading.Tasks.Task>)(args => ColumnDroppedAsync(args))));
                                        __builder6.AddComponentParameter(460, "ViewName", ViewName);
                                        __builder6.SetKey("MainProfileCard" + _profileCardKey);
                                        __builder6.AddComponentReferenceCapture(461, (__value) => {
 ProfileCard = (PririDex.SharedComponents.ProfileCard.ProfileCard)__value; }
);
                                        __builder6.CloseComponent();
                                        __builder6.CloseElement();
                                        __builder6.AddMarkupContent(462, "\r\n                                                    ");
                                        __builder6.OpenElement(463, "div");
                                        __builder6.AddAttribute(464, "style", GetProfileCardStyle());
                                        __builder6.AddAttribute(465, "class", GetViewerClass());
                                        __builder6.OpenComponent<PririDex.SharedComponents.Viewer.PdfViewer>(466);
                                        __builder6.AddComponentParameter(467, "OnAnnotationClicked", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<PririDex.SharedComponents.Viewer.PdfAnnotationLink>((object)this, (System.Func<PririDex.SharedComponents.Viewer.PdfAnnotationLink, System.Threading.Tasks.Task>)(HandleAnnotationClicked)));
                                        __builder6.SetKey("MainViewer");
                                        __builder6.AddComponentReferenceCapture(468, (__value) => {
 _PdfViewer = (PririDex.SharedComponents.Viewer.PdfViewer)__value; }
);
                                        __builder6.CloseComponent();
                                        __builder6.CloseElement();
                                        if (HasProfileCardMode(ProfileCardMode.Scheduler))
                                        {
                                            __builder6.OpenElement(469, "div");
                                            __builder6.AddAttribute(470, "style", GetProfileCardStyle());
                                            __builder6.AddAttribute(471, "class", GetSchedulerClass());
                                            if (_planningSession != null)
                                            {
                                                __builder6.OpenComponent<PririDex.SharedComponents.Scheduler.PlanningViewHost>(472);
                                                __builder6.AddComponentParameter(473, "Session", _planningSession);
                                                __builder6.AddComponentParameter(474, "CanDockOut", _planningWindowService?.IsSupported ?? false);
                                                __builder6.AddComponentParameter(475, "DockOutRequested", Microsoft.AspNetCore.Components.EventCallback.Factory.Create((object)this, DockOutPlanningViewAsync));
                                                __builder6.AddComponentParameter(476, "FocusRequested", Microsoft.AspNetCore.Components.EventCallback.Factory.Create((object)this, FocusPlanningWindowAsync));
                                                __builder6.AddComponentParameter(477, "DockInRequested", Microsoft.AspNetCore.Components.EventCallback.Factory.Create((object)this, DockInPlanningViewAsync));
                                                __builder6.AddComponentReferenceCapture(478, (__value) => {
 _planningViewHost = (PririDex.SharedComponents.Scheduler.PlanningViewHost)__value; }
);
                                                __builder6.CloseComponent();
                                            }
                                            __builder6.CloseElement();
                                        }
                                    }
                                }));
                                __builder5.SetKey("PanePc" + Id);
                                __builder5.CloseComponent();
                            }));
                            // In this layout the field receives the lower, side-by-side splitter;
                            // the side-by-side layout puts its inner stacked splitter into the
                            // same field.
                            __builder4.SetKey("HZSplitter" + Id);
                            __builder4.AddComponentReferenceCapture(479, (__value) => {
 HorizonalSplitter = (Telerik.Blazor.Components.TelerikSplitter)__value; }
);
                            __builder4.CloseComponent();
                        }));
                        // This pane reuses the key "Main" + Id, which the main wrapper div inside
                        // the first pane also uses. The two sit in different parts of the render
                        // tree.
                        __builder3.SetKey("Main" + Id);
                        __builder3.CloseComponent();
                    }));
                    // Keyed by IsTrashView as in the vertical-splitter layout, so a mode switch
                    // rebuilds the whole tree.
                    __builder2.SetKey("VTSplitter" + Id + IsTrashView);
                    // Same VerticalSplitter field as the side-by-side layout, although here the
                    // captured splitter stacks its panes.
                    __builder2.AddComponentReferenceCapture(480, (__value) => {
 VerticalSplitter = (Telerik.Blazor.Components.TelerikSplitter)__value; }
);
                    __builder2.CloseComponent();
                }
                // Closes the desktop wrapper opened before the layout choice; all four layout
                // branches end inside it.
                __builder2.CloseElement();
                // The docking-mode window exists only in docking mode and sits outside the layout
                // wrapper. Switching the dock mode is routed through OnSwitchDockMode.
                if (_useDocking)
                {
                    // The window is rendered after the wrapper, as a sibling of the layout rather
                    // than part of it, so a change of _dockKey does not rebuild it.
                    __builder2.OpenComponent<DockingModeWindow>(481);
                    // The chosen mode arrives as a string and is passed unchanged to
                    // OnSwitchDockMode.
                    __builder2.AddComponentParameter(482, "OnSwitchDockMode", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>((object)this, (System.Func<string, System.Threading.Tasks.Task>)(mode => OnSwitchDockMode(mode))));
                    __builder2.AddComponentReferenceCapture(483, (__value) => {
 _dockingModeWindow = (DockingModeWindow)__value; }
);
                    __builder2.CloseComponent();
                }
                }
                // The link-list tab-page selection is rendered for both web device modes, outside
                // the layout branches. On mobile it is skipped unless the state provider's device
                // mode is also one of these two web modes.
                if((StateProvider.DeviceMode == DeviceClass.Web_Landscape || StateProvider.DeviceMode == DeviceClass.Web_Portrait))
                {
                    // The tab-page selection is rendered after both layout branches, so in the web
                    // device modes it exists whichever layout the view uses.
                    __builder2.OpenComponent<PririDex.SharedComponents.LinkList.SmLinkListTabPageSelection>(484);
                    // When the selection window closes, LinkListTab_Closed receives its
                    // DialogResult. The component stays in the tree between uses and is reached
                    // through _lnkListSelection.
                    __builder2.AddComponentParameter(485, "OnWindowClosed", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<PririDex.Common.Dialog.DialogResult>((object)this, LinkListTab_Closed));
                    __builder2.AddComponentReferenceCapture(486, (__value) => {
 _lnkListSelection = (PririDex.SharedComponents.LinkList.SmLinkListTabPageSelection)__value; }
);
                    __builder2.CloseComponent();
                }
                }

            }
            ));
            // The error content shows a mail link and the formatted exception, both built from the
            // caught exception.
            __builder.AddAttribute(487, "ErrorContent", (Microsoft.AspNetCore.Components.RenderFragment<System.Exception>)((Exception) => (__builder2) => {
                // The lambda's parameter is named Exception, the same as the type, so inside it
                // Exception refers to the caught exception instance.
                __builder2.OpenElement(488, "div");
                __builder2.AddAttribute(489, "class", "alert alert-danger");
                __builder2.AddAttribute(490, "role", "alert");
                // Fixed German heading; it says that, unfortunately, an error has occurred.
                __builder2.AddMarkupContent(491, "<p class=\"fs-3 fw-bold\">⚠️ Bedauerlicherweise ist ein Fehler aufgetreten.</p>\r\n            <br>\r\n            ");
                // Fixed German text saying an error occurred in the view and asking the user to
                // reload it.
                __builder2.AddMarkupContent(492, "<div>\r\n                Es ist ein Fehler im View aufgetreten. Bitte laden Sie die Ansicht neu.\r\n                <br>\r\n                <br></div>\r\n            ");
                __builder2.OpenElement(493, "a");
                // The link target is whatever FormatExceptionEMail returns for the exception; the
                // renderer writes it as an attribute value.
                __builder2.AddAttribute(494, "href", PririDex.SharedComponents.HelpFunctions.HelpFunctions.FormatExceptionEMail(Exception));
                // The link text means send e-mail.
                __builder2.AddContent(495, "E-Mail senden");
                __builder2.CloseElement();
                __builder2.AddMarkupContent(496, "\r\n            ");
                __builder2.OpenElement(497, "div");
                __builder2.AddAttribute(498, "style", "color: #eb4949;");
                __builder2.AddMarkupContent(499, "<br>\r\n                ");
                // The FormatException output is added as text, so characters in exception messages
                // are shown literally and not parsed as HTML. The red colour comes from the inline
                // style on this div.
                __builder2.AddContent(500, PririDex.SharedComponents.HelpFunctions.HelpFunctions.FormatException(Exception, true, null, null));
                __builder2.CloseElement();
                __builder2.CloseElement(); }
            ));
            // The boundary reference is kept so the view can act on the boundary from code after
            // rendering.
            __builder.AddComponentReferenceCapture(501, (__value) => {
 _errorBoundaryRef = (PririDex.SharedComponents.Core.SafeErrorBoundary)__value; }
);
            __builder.CloseComponent();
        }
    }
}
