/*
 * Builds the whole main window as one render tree: a style block, a tab strip for the open tabs,
 * one keyed container per tab holding a SeltavanView, and a fixed set of dialogs and tool windows.
 * The flag HasKopfleiste picks one of two layouts for the tab strip. In both layouts the strip
 * shows only tab headers, bound two-way to ActiveTabId, while the views live in separate divs
 * below it. Each tab model in Tabs supplies its view's parameters and receives the live view back
 * through a reference capture. Child windows report back through EventCallbacks whose receiver is
 * this component, and their references are kept in fields of this class.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using PririDex.Common;
using PririDex.Common.Enum;
using PririDex.SharedComponents.Tools;
using PririDex.Common.Identity;
using PririDex.Common.Requests;
using PririDex.SharedComponents.ApiWindows;
using PririDex.SharedComponents.Admin;
using PririDex.SharedComponents.Cart;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Search;
using PririDex.SharedComponents.Views;
using PririDex.SharedComponents.QrLogin;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PririDex.SharedComponents.LinkList;
using static Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers;

namespace PririDex.SharedComponents.Application;

public partial class MainWindow : ComponentBase, IDisposable
{
    /// <summary>
    /// Renders in a fixed order: styles, the file downloader, the header area, the tab body and
    /// then the dialogs. Because the dialogs come last, they sit after the tab body in the DOM.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // The style element is part of the render output, so its rules are emitted again on every
        // MainWindow render, and its dynamic part follows the current options.
        __builder.OpenElement(0, "style");
        // These fixed rules serve both header layouts. The Sm-Main-Tabs rules hide the strip's own
        // content area and pin it to the --sm-main-header height, because the views are drawn in
        // the per-tab divs further down rather than inside the strip. Trash tabs get fixed light
        // and dark colours marked !important, so no theme rule overrides them.
        __builder.AddMarkupContent(1, "\r\n    .sm-mainwindow-button {\r\n        height: 16px;\r\n    }\r\n\r\n    .sm-mainwindow-button-hidden {\r\n        height: 16px;\r\n        display: none;\r\n    }\r\n\r\n    /* Script spinner in the tab header, between the title and the close button. */\r\n    .sm-mainwindow-script-loader {\r\n        margin-inline-start: 6px;\r\n    }\r\n\r\n    .sm-mainwindow-dock-button {\r\n        height: 16px;\r\n    }\r\n\r\n    .sm-mainwindow-dock-button-hidden {\r\n        height: 16px;\r\n        display: none;\r\n    }\r\n\r\n    .sm-mainwindow .k-tabstrip-content, .sm-mainwindow .k-tabstrip > .k-content {\r\n    padding-block: 0px;\r\n    padding-inline: 0px;\r\n    }\r\n\r\n    /* D7: the stored Kopfleiste colors paint the tabs only in the automatic theme. GetRootSettings emits the variables only\r\n       there and ThemeSync marks html[data-sm-theme-auto] in step with it, so every other swatch keeps its Telerik tab colors. */\r\n    html[data-sm-theme-auto] .sm-mainwindow .k-tabstrip-items {\r\n    background-color: var(--sm-main-tab-background-color);\r\n    }\r\n\r\n    html[data-sm-theme-auto] .sm-mainwindow .k-tabstrip-item {\r\n    background-color: var(--sm-main-tab-inactive-background-color);\r\n    }\r\n\r\n\r\n    /* Share the selected background with the Profilkarte/Viewer/Planungsansicht tabs in every view layout. */\r\n    html[data-sm-theme-auto] .sm-mainwindow .k-tabstrip-items-wrapper .k-active, html[data-sm-theme-auto] .sm-mainwindow .k-tabstrip-items-wrapper .k-selected {\r\n    background-color: var(--sm-main-tabpage-background-color);\r\n    }\r\n\r\n    /* Own tab items of every main-tab strip (MainWindow and the SeltavanView Profilkarte/Planungsansicht strips): Telerik\r\n       renders li.k-tabstrip-item without .k-item, so they are styled through .k-tabstrip-item. The html:root prefix outranks the\r\n       tab rules of all ten swatches (some paint the text, the active fill or a hover tint), independent of source order; the\r\n       child combinator keeps nested tab strips inside the content on their own styling. Text uses the colour GetRootSettings\r\n       adjusted for exactly the fill drawn in that state (D16); hover and focus keep the fill of their state. An unselected tab\r\n       uses the inactive pair, the selected tab the tabpage pair; the strip variable only fills the row behind the tabs. */\r\n    html[data-sm-theme-auto]:root .sm-mainwindow > .k-tabstrip-items-wrapper .k-tabstrip-item {\r\n    background-color: var(--sm-main-tab-inactive-background-color);\r\n    color: var(--sm-main-tab-inactive-fore-color);\r\n    --kendo-tabstrip-indicator-color: var(--sm-main-tab-indicator-color, var(--kendo-color-primary-on-surface));\r\n    }\r\n\r\n    html[data-sm-theme-auto]:root .sm-mainwindow > .k-tabstrip-items-wrapper .k-tabstrip-item:is(:active, .k-active, .k-selected) {\r\n    background-color: var(--sm-main-tabpage-background-color);\r\n    color: var(--sm-main-tabpage-fore-color, var(--sm-main-tab-inactive-fore-color));\r\n    }\r\n\r\n    /* The tab strips that carry OptionModel.AccentTabsCssClass (Profilkarte, Linkliste, Neu erstellen, Optionen, Grid- and\r\n       TreeView-Einstellungen) use the three main-window tab colors in the automatic theme: the row behind the tabs is the Kopfleiste\r\n       color, an unselected tab the inactive pair and the selected tab the tabpage pair, text by contrast as above. The background\r\n       shorthand also clears the gradient background-image the Profilkarte and Neu erstellen strips paint on their row and tabs; the\r\n       LinkList tab of a Profilkarte keeps its own link color. The direct-child combinator keeps a Linkliste nested in a Profilkarte\r\n       on its own strip's rules. Every other theme keeps its Telerik tab colors, as the main-window tabs do. */\r\n    html[data-sm-theme-auto]:root .sm-accent-tabs > .k-tabstrip-items-wrapper > .k-tabstrip-items {\r\n    background: var(--sm-main-tab-background-color);\r\n    }\r\n\r\n    html[data-sm-theme-auto]:root .sm-accent-tabs > .k-tabstrip-items-wrapper .k-tabstrip-item:not(.sm-link-profilecard-tab) {\r\n    background: var(--sm-main-tab-inactive-background-color);\r\n    color: var(--sm-main-tab-inactive-fore-color);\r\n    --kendo-tabstrip-indicator-color: var(--sm-main-tab-indicator-color, var(--kendo-color-primary-on-surface));\r\n    }\r\n\r\n    html[data-sm-theme-auto]:root .sm-accent-tabs > .k-tabstrip-items-wrapper .k-tabstrip-item:not(.sm-link-profilecard-tab):is(:active, .k-active, .k-selected) {\r\n    background: var(--sm-main-tabpage-background-color);\r\n    color: var(--sm-main-tabpage-fore-color, var(--sm-main-tab-inactive-fore-color));\r\n    }\r\n\r\n    .sm-mainwindow .k-link {\r\n    font-size: 20px;\r\n    }\r\n\r\n    /* Remove hidden tab content to avoid extra height */\r\n    .Sm-Main-Tabs .k-tabstrip-content {\r\n        display: none !important;\r\n    }\r\n\r\n    .Sm-Main-Tabs .k-tabstrip-items-wrapper {\r\n        height: var(--sm-main-header);\r\n    }\r\n\r\n    .Sm-Main-Tabs .k-tabstrip-items {\r\n        height: var(--sm-main-header);\r\n    }\r\n\r\n    .Sm-Main-Tabs .sm-mainwindow .k-tabstrip-items-wrapper .k-tabstrip-item.sm-trash-tab,\r\n    .Sm-Main-Tabs .sm-mainwindow .k-tabstrip-items-wrapper .k-tabstrip-item.sm-trash-tab:hover,\r\n    .Sm-Main-Tabs .sm-mainwindow .k-tabstrip-items-wrapper .k-tabstrip-item.sm-trash-tab.k-active,\r\n    .Sm-Main-Tabs .sm-mainwindow .k-tabstrip-items-wrapper .k-tabstrip-item.sm-trash-tab.k-selected {\r\n        background-color: #fee2e2 !important;\r\n        color: #991b1b !important;\r\n    }\r\n\r\n    .Sm-Main-Tabs .sm-mainwindow .k-tabstrip-items-wrapper .k-tabstrip-item.sm-trash-tab .k-link,\r\n    .Sm-Main-Tabs .sm-mainwindow .k-tabstrip-items-wrapper .k-tabstrip-item.sm-trash-tab .k-button {\r\n        color: #991b1b !important;\r\n    }\r\n\r\n    /* data-sm-theme-mode follows the ACTIVE theme; data-theme only follows the OS light/dark setting. */\r\n    html[data-sm-theme-mode='dark'] .Sm-Main-Tabs .sm-mainwindow .k-tabstrip-items-wrapper .k-tabstrip-item.sm-trash-tab,\r\n    html[data-sm-theme-mode='dark'] .Sm-Main-Tabs .sm-mainwindow .k-tabstrip-items-wrapper .k-tabstrip-item.sm-trash-tab:hover,\r\n    html[data-sm-theme-mode='dark'] .Sm-Main-Tabs .sm-mainwindow .k-tabstrip-items-wrapper .k-tabstrip-item.sm-trash-tab.k-active,\r\n    html[data-sm-theme-mode='dark'] .Sm-Main-Tabs .sm-mainwindow .k-tabstrip-items-wrapper .k-tabstrip-item.sm-trash-tab.k-selected {\r\n        background-color: #7f1d1d !important;\r\n        color: #fecaca !important;\r\n    }\r\n\r\n    html[data-sm-theme-mode='dark'] .Sm-Main-Tabs .sm-mainwindow .k-tabstrip-items-wrapper .k-tabstrip-item.sm-trash-tab .k-link,\r\n    html[data-sm-theme-mode='dark'] .Sm-Main-Tabs .sm-mainwindow .k-tabstrip-items-wrapper .k-tabstrip-item.sm-trash-tab .k-button {\r\n        color: #fecaca !important;\r\n    }\r\n\r\n    ");
        // Appends the option-dependent tab styling that GetTabSettings builds from ThemesFactory.
        // When GetOptions returns null, the null-conditional yields null and AddContent renders
        // nothing, so only the fixed rules above apply.
        __builder.AddContent(2, StateProvider.GetOptions()?.GetTabSettings(ThemesFactory));
        // The semicolon follows the dynamic text inside the style element whether or not any
        // settings were written.
        __builder.AddMarkupContent(3, ";\r\n\r\n\r\n");
        __builder.CloseElement();
        __builder.AddMarkupContent(4, "\r\n\r\n");
        // Rendered once with no parameters, ahead of both header layouts.
        __builder.OpenComponent<PririDex.SharedComponents.Controls.FileDownloader>(5);
        __builder.CloseComponent();
        // With a Kopfleiste, the tab strip and an info popover are handed to it as slots. Without
        // one, the strip and a status bar are rendered directly inside the body div below. Only
        // one branch exists per render, so only the references belonging to that branch (TabRef
        // plus _infoPopover or _statusBar) are assigned by it.
        if (this.HasKopfleiste)
        {
            __builder.OpenComponent<Kopfleiste>(6);
            // TabsSlot and RightSlot are RenderFragments, so their content is built when the
            // Kopfleiste renders them, not at this point.
            __builder.AddAttribute(7, "TabsSlot", (RenderFragment)((RenderTreeBuilder __builder2) =>
            {
                __builder2.OpenElement(8, "div");
                __builder2.AddAttribute(9, "class", "Sm-Main-Tabs");
                // The inline flex and height keep the header row at --sm-main-header, and the
                // Sm-Main-Tabs class ties this wrapper to the rules in the style block.
                __builder2.AddAttribute(10, "style", "display: flex; align-items: center; height: var(--sm-main-header);");
                __builder2.OpenComponent<TelerikTabStrip>(11);
                __builder2.AddComponentParameter(12, "Class", "sm-mainwindow");
                // In this layout, tabs that do not fit collapse into a menu whose button comes
                // from the suffix template below. The layout without a Kopfleiste scrolls instead.
                __builder2.AddComponentParameter(13, "OverflowMode", TypeCheck<TabStripOverflowMode>(TabStripOverflowMode.Menu));
                __builder2.AddComponentParameter(14, "Width", "100%");
                __builder2.AddComponentParameter(15, "Height", "var(--sm-main-header)");
                __builder2.AddComponentParameter(16, "TabPosition", TypeCheck<TabPosition>(TabPosition.Top));
                __builder2.AddComponentParameter(17, "PersistTabContent", TypeCheck<bool>(true));
                // ActiveTabId and ActiveTabIdChanged form a two-way binding. When the user picks a
                // tab, the callback writes the new id back to ActiveTabId, and because this
                // component is the callback's receiver, MainWindow re-renders afterwards.
                __builder2.AddComponentParameter(18, "ActiveTabId", TypeCheck<string>(ActiveTabId));
                __builder2.AddComponentParameter(19, "ActiveTabIdChanged", TypeCheck<EventCallback<string>>(EventCallback.Factory.Create<string>(this, CreateInferredEventCallback<string>((object)this, __value => ActiveTabId = __value, ActiveTabId))));
                __builder2.AddAttribute(20, "TabStripSuffixTemplate", (RenderFragment)((RenderTreeBuilder __builder3) =>
                {
                    // SmTabStripOverflowMenu lists the tabs that do not fit. Each entry is drawn
                    // by RenderOverflowTabItem, passed in as a RenderFragment<TabStripTab>.
                    __builder3.OpenComponent<PririDex.SharedComponents.Controls.SmTabStripOverflowMenu>(21);
                    __builder3.AddComponentParameter(22, "ItemTemplate", (RenderFragment<TabStripTab>)(new RenderFragment<TabStripTab>(RenderOverflowTabItem)));
                    __builder3.CloseComponent();
                }));
                // The strip's children are only the tab headers from TabStripItems; no view
                // content is placed inside the strip.
                __builder2.AddAttribute(23, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder3) => __builder3.AddContent(24, TabStripItems)));
                // Keeps the live strip in TabRef; the layout without a Kopfleiste assigns the same
                // field.
                __builder2.AddComponentReferenceCapture(25, ((object __value) => TabRef = (TelerikTabStrip)__value));
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }));
            __builder.AddAttribute(26, "RightSlot", (RenderFragment)((RenderTreeBuilder __builder2) =>
            {
                __builder2.OpenComponent<KopfleisteInfoPopover>(27);
                // The popover receives the method itself rather than a string, so it can fetch the
                // header text asynchronously whenever it needs it.
                __builder2.AddComponentParameter(28, "TextProvider", (object)new Func<Task<string>>(GetHeaderTextAsync));
                // The about request reuses the status bar's info handler and passes an empty
                // string as the link.
                __builder2.AddComponentParameter(29, "AboutRequested", TypeCheck<EventCallback>(EventCallback.Factory.Create(this, (Func<Task>)(() => OnStatusBarInfoClicked(string.Empty)))));
                __builder2.AddComponentReferenceCapture(30, ((object __value) => _infoPopover = (KopfleisteInfoPopover)__value));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
        }
        // BodyStyle styles the container that holds every tab view and, when there is no
        // Kopfleiste, the header row as well.
        __builder.OpenElement(31, "div");
        __builder.AddAttribute(32, "style", BodyStyle);
        if (!HasKopfleiste)
        {
            __builder.OpenElement(33, "div");
            __builder.AddAttribute(34, "class", "Sm-Main-Tabs");
            __builder.AddAttribute(35, "style", "display: flex; align-items: center; height: var(--sm-main-header);");
            __builder.OpenComponent<TelerikTabStrip>(36);
            __builder.AddComponentParameter(37, "Class", "sm-mainwindow");
            // Tabs that overflow scroll sideways in this layout; there is no suffix menu here.
            __builder.AddComponentParameter(38, "OverflowMode", TypeCheck<TabStripOverflowMode>(TabStripOverflowMode.Scroll));
            __builder.AddComponentParameter(39, "Width", "100%");
            __builder.AddComponentParameter(40, "Height", "var(--sm-main-header)");
            __builder.AddComponentParameter(41, "TabPosition", TypeCheck<TabPosition>(TabPosition.Top));
            __builder.AddComponentParameter(42, "PersistTabContent", TypeCheck<bool>(true));
            __builder.AddComponentParameter(43, "ActiveTabId", TypeCheck<string>(ActiveTabId));
            // The same two-way binding as in the Kopfleiste layout, so switching layouts keeps the
            // selected tab id.
            __builder.AddComponentParameter(44, "ActiveTabIdChanged", TypeCheck<EventCallback<string>>(EventCallback.Factory.Create<string>(this, CreateInferredEventCallback<string>((object)this, __value => ActiveTabId = __value, ActiveTabId))));
            __builder.AddAttribute(45, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder2) => __builder2.AddContent(46, TabStripItems)));
            __builder.AddComponentReferenceCapture(47, ((object __value) => TabRef = (TelerikTabStrip)__value));
            __builder.CloseComponent();
            // On mobile devices the status bar is left out, and the header row holds only the tab
            // strip.
            if (!StateProvider.IsMobileDevice)
            {
                __builder.OpenElement(48, "span");
                // Each colour falls back to a Telerik variable, so the status bar still has a
                // surface and text colour in themes where the --sm-main-tab variables are not
                // emitted.
                __builder.AddAttribute(49, "style", "margin-left: 0px; background-color: var(--sm-main-tab-background-color, var(--kendo-color-surface)); color: var(--sm-main-tab-fore-color, var(--kendo-color-on-app-surface)); height: var(--sm-main-header);");
                __builder.OpenComponent<StatusBar>(50);
                // The status bar passes the clicked link on to OnStatusBarInfoClicked, the same
                // handler the Kopfleiste popover calls with an empty link.
                __builder.AddComponentParameter(51, "OnInfoClicked", TypeCheck<EventCallback<string>>(EventCallback.Factory.Create<string>(this, (Func<string, Task>)(link => OnStatusBarInfoClicked(link)))));
                __builder.AddComponentReferenceCapture(52, ((object __value) => _statusBar = (StatusBar)__value));
                __builder.CloseComponent();
                __builder.CloseElement();
            }
            __builder.CloseElement();
        }
        // One div per tab, each keyed by the tab id. A tab that is closed or reordered therefore
        // keeps its own SeltavanView instance and state instead of taking over the view of a
        // neighbouring index. Visibility comes from GetDisplayStyle, so hidden tabs stay mounted.
        for (int i1 = 0; i1 < this.Tabs.Count; ++i1)
        {
            // The for-loop variable is shared by all iterations, so the closures below capture
            // this per-iteration copy instead. If they captured i1, every callback would see the
            // final value Tabs.Count and index past the end.
            int i = i1;
            // The id is read once and used for both keys, so the outer div and its SeltavanView
            // stay paired with the same tab.
            string id = this.Tabs[i].Id;
            __builder.OpenElement(53, "div");
            __builder.AddAttribute(54, "style", this.Tabs[i].GetDisplayStyle());
            // The key is prefixed with "Div-" so that it does not collide with the "SeltavanView-"
            // key of the child that carries the same id.
            __builder.SetKey("Div-" + id);
            if (i < this.Tabs.Count)
            {
                // Each tab's ScriptActivity is cascaded to everything inside its view. With
                // IsFixed, descendants take the value once and are not notified if a different
                // instance is assigned to the tab later, so that instance must stay the same for
                // the tab's lifetime.
                __builder.OpenComponent<CascadingValue<ViewScriptActivity>>(55);
                __builder.AddComponentParameter(56, "Value", TypeCheck<ViewScriptActivity>(this.Tabs[i].ScriptActivity));
                __builder.AddComponentParameter(57, "IsFixed", TypeCheck<bool>(true));
                // The four branches below each render a SeltavanView under the same key and differ
                // only in the extra parameters they pass. They are tested in order, so a planner
                // tab takes the first branch even when it is also a link view, and a link view
                // wins over a ViewQuery.
                __builder.AddComponentParameter(58, "ChildContent", (RenderFragment)((RenderTreeBuilder __builder2) =>
                {
                    if (this.Tabs[i].IsPlaner)
                    {
                        __builder2.OpenComponent<SeltavanView>(59);
                        __builder2.AddComponentParameter(60, "IsLinkView", TypeCheck<bool?>(new bool?(this.Tabs[i].IsLinkView)));
                        __builder2.AddComponentParameter(61, "OpenLinkList", TypeCheck<bool?>(this.Tabs[i].OpenLinkList));
                        // Every tab view gets the same OpenLinkViewRequested handler, so a link
                        // view requested from any tab is handled by MainWindow.
                        __builder2.AddComponentParameter(62, "OpenLinkViewRequested", (object)(Action<PririDex.SharedComponents.LinkList.LinkViewRequest>)(new Action<PririDex.SharedComponents.LinkList.LinkViewRequest>(OpenLinkViewRequested)));
                        __builder2.AddComponentParameter(63, "MobileMode", TypeCheck<DeviceClass>(StateProvider.DeviceMode));
                        __builder2.AddComponentParameter(64, "FulltextSearch", TypeCheck<FullTextSearchRequest>(this.Tabs[i].FullTextSearch));
                        __builder2.AddComponentParameter(65, "Path", TypeCheck<string>(this.Tabs[i].Path));
                        // The callback ignores the string SeltavanView passes. When it fires, it
                        // looks the tab up as Tabs[i], using the index captured during this
                        // render, and MainWindow re-renders after RequestClose completes because
                        // it is the receiver.
                        __builder2.AddComponentParameter(66, "RequestClose", TypeCheck<EventCallback<string>>(EventCallback.Factory.Create<string>(this, (Func<Task>)(() => RequestClose(Tabs[i])))));
                        // Only this branch sets IsPlaner; the other branches leave the view's own
                        // default.
                        __builder2.AddComponentParameter(67, "IsPlaner", TypeCheck<bool>(true));
                        // IsTrashView and TrashClassId are passed in all four branches, so a trash
                        // tab is shown in whichever form its other flags select.
                        __builder2.AddComponentParameter(68, "IsTrashView", TypeCheck<bool>(this.Tabs[i].IsTrashView));
                        __builder2.AddComponentParameter(69, "TrashClassId", TypeCheck<int>(this.Tabs[i].TrashClassId));
                        __builder2.SetKey("SeltavanView-" + id);
                        // The captured view reference is stored on the tab model, which gives
                        // tab-level code access to the live SeltavanView. It is reassigned on every
                        // render that recreates the component.
                        __builder2.AddComponentReferenceCapture(70, ((object __value) => this.Tabs[i].View = (SeltavanView)__value));
                        __builder2.CloseComponent();
                    }
                    else if (this.Tabs[i].IsLinkView)
                    {
                        __builder2.OpenComponent<SeltavanView>(71);
                        __builder2.AddComponentParameter(72, "IsLinkView", TypeCheck<bool?>(new bool?(this.Tabs[i].IsLinkView)));
                        __builder2.AddComponentParameter(73, "OpenLinkList", TypeCheck<bool?>(this.Tabs[i].OpenLinkList));
                        __builder2.AddComponentParameter(74, "OpenLinkViewRequested", (object)(Action<PririDex.SharedComponents.LinkList.LinkViewRequest>)(new Action<PririDex.SharedComponents.LinkList.LinkViewRequest>(OpenLinkViewRequested)));
                        __builder2.AddComponentParameter(75, "MobileMode", TypeCheck<DeviceClass>(StateProvider.DeviceMode));
                        __builder2.AddComponentParameter(76, "FulltextSearch", TypeCheck<FullTextSearchRequest>(this.Tabs[i].FullTextSearch));
                        __builder2.AddComponentParameter(77, "Path", TypeCheck<string>(this.Tabs[i].Path));
                        __builder2.AddComponentParameter(78, "RequestClose", TypeCheck<EventCallback<string>>(EventCallback.Factory.Create<string>(this, (Func<Task>)(() => RequestClose(Tabs[i])))));
                        __builder2.AddComponentParameter(79, "IsTrashView", TypeCheck<bool>(this.Tabs[i].IsTrashView));
                        __builder2.AddComponentParameter(80, "TrashClassId", TypeCheck<int>(this.Tabs[i].TrashClassId));
                        __builder2.SetKey("SeltavanView-" + id);
                        __builder2.AddComponentReferenceCapture(81, ((object __value) => this.Tabs[i].View = (SeltavanView)__value));
                        __builder2.CloseComponent();
                    }
                    else if (!string.IsNullOrWhiteSpace(this.Tabs[i].ViewQuery))
                    {
                        __builder2.OpenComponent<SeltavanView>(82);
                        __builder2.AddComponentParameter(83, "IsLinkView", TypeCheck<bool?>(new bool?(this.Tabs[i].IsLinkView)));
                        __builder2.AddComponentParameter(84, "OpenLinkList", TypeCheck<bool?>(this.Tabs[i].OpenLinkList));
                        __builder2.AddComponentParameter(85, "OpenLinkViewRequested", (object)(Action<PririDex.SharedComponents.LinkList.LinkViewRequest>)(new Action<PririDex.SharedComponents.LinkList.LinkViewRequest>(OpenLinkViewRequested)));
                        __builder2.AddComponentParameter(86, "MobileMode", TypeCheck<DeviceClass>(StateProvider.DeviceMode));
                        __builder2.AddComponentParameter(87, "FulltextSearch", TypeCheck<FullTextSearchRequest>(this.Tabs[i].FullTextSearch));
                        __builder2.AddComponentParameter(88, "Path", TypeCheck<string>(this.Tabs[i].Path));
                        __builder2.AddComponentParameter(89, "RequestClose", TypeCheck<EventCallback<string>>(EventCallback.Factory.Create<string>(this, (Func<Task>)(() => RequestClose(Tabs[i])))));
                        __builder2.AddComponentParameter(90, "IsTrashView", TypeCheck<bool>(this.Tabs[i].IsTrashView));
                        __builder2.AddComponentParameter(91, "TrashClassId", TypeCheck<int>(this.Tabs[i].TrashClassId));
                        __builder2.SetKey("SeltavanView-" + id);
                        __builder2.AddComponentReferenceCapture(92, ((object __value) => this.Tabs[i].View = (SeltavanView)__value));
                        __builder2.CloseComponent();
                    }
                    else
                    {
                        __builder2.OpenComponent<SeltavanView>(93);
                        __builder2.AddComponentParameter(94, "IsLinkView", TypeCheck<bool?>(new bool?(this.Tabs[i].IsLinkView)));
                        __builder2.AddComponentParameter(95, "OpenLinkList", TypeCheck<bool?>(this.Tabs[i].OpenLinkList));
                        __builder2.AddComponentParameter(96, "OpenLinkViewRequested", (object)(Action<PririDex.SharedComponents.LinkList.LinkViewRequest>)(new Action<PririDex.SharedComponents.LinkList.LinkViewRequest>(OpenLinkViewRequested)));
                        __builder2.AddComponentParameter(97, "MobileMode", TypeCheck<DeviceClass>(StateProvider.DeviceMode));
                        __builder2.AddComponentParameter(98, "FulltextSearch", TypeCheck<FullTextSearchRequest>(this.Tabs[i].FullTextSearch));
                        __builder2.AddComponentParameter(99, "Path", TypeCheck<string>(this.Tabs[i].Path));
                        // For example, a tab with IsPlaner and IsLinkView false and a blank
                        // ViewQuery reaches this line, so its ViewName reaches the view.
                        __builder2.AddComponentParameter(100, "ViewName", TypeCheck<string>(this.Tabs[i].ViewName));
                        __builder2.AddComponentParameter(101, "RequestClose", TypeCheck<EventCallback<string>>(EventCallback.Factory.Create<string>(this, (Func<Task>)(() => RequestClose(Tabs[i])))));
                        __builder2.AddComponentParameter(102, "IsTrashView", TypeCheck<bool>(this.Tabs[i].IsTrashView));
                        __builder2.AddComponentParameter(103, "TrashClassId", TypeCheck<int>(this.Tabs[i].TrashClassId));
                        __builder2.SetKey("SeltavanView-" + id);
                        __builder2.AddComponentReferenceCapture(104, ((object __value) => this.Tabs[i].View = (SeltavanView)__value));
                        __builder2.CloseComponent();
                    }
                }));
                __builder.CloseComponent();
            }
            __builder.CloseElement();
        }
        __builder.CloseElement();
        __builder.AddMarkupContent(105, "\r\n\r\n");
        // The dialogs and tool windows below are rendered on every pass, whatever the layout or
        // the number of tabs. Each one's reference goes into a field that stays null until that
        // component has rendered.
        __builder.OpenComponent<PririDex.SharedComponents.Views.ViewSelectionWindow>(106);
        __builder.AddComponentReferenceCapture(107, ((object __value) => this._defineViewWindow = (PririDex.SharedComponents.Views.ViewSelectionWindow)__value));
        __builder.CloseComponent();
        __builder.AddMarkupContent(108, "\r\n");
        __builder.OpenComponent<PririDex.SharedComponents.Controls.FileSelection>(109);
        __builder.AddComponentReferenceCapture(110, ((object __value) => this._fileSelection = (PririDex.SharedComponents.Controls.FileSelection)__value));
        __builder.CloseComponent();
        __builder.AddMarkupContent(111, "\r\n");
        __builder.OpenComponent<PririDex.SharedComponents.Controls.AboutDialog>(112);
        // The about dialog's window count is recomputed on every render as the number of tabs
        // whose Visible flag is set; for example, three tabs with two visible pass 2.
        __builder.AddComponentParameter(113, "OpenWindowCount", TypeCheck<int>(Enumerable.Count<MainWindow.MyTabModel>((IEnumerable<MainWindow.MyTabModel>)this.Tabs, (Func<MainWindow.MyTabModel, bool>)(t => t.Visible))));
        // A speed-test request from the about dialog runs ShowSpeedtestWindowAsync.
        __builder.AddComponentParameter(114, "SpeedtestRequested", TypeCheck<EventCallback>(EventCallback.Factory.Create(this, (Func<Task>)(() => ShowSpeedtestWindowAsync()))));
        __builder.AddComponentReferenceCapture(115, ((object __value) => this._aboutDialog = (PririDex.SharedComponents.Controls.AboutDialog)__value));
        __builder.CloseComponent();
        __builder.AddMarkupContent(116, "\r\n");
        __builder.OpenComponent<PririDex.SharedComponents.Controls.SpeedtestResultWindow>(117);
        // The result window gets SpeedtestService as its execution service, so it works with the
        // service instance this component holds.
        __builder.AddComponentParameter(118, "ExecutionService", TypeCheck<PririDex.SharedComponents.Controls.SpeedtestExecutionService>(SpeedtestService));
        __builder.AddComponentReferenceCapture(119, ((object __value) => this._speedtestWindow = (PririDex.SharedComponents.Controls.SpeedtestResultWindow)__value));
        __builder.CloseComponent();
        __builder.AddMarkupContent(120, "\r\n");
        __builder.OpenComponent<PririDex.SharedComponents.Controls.PhotoSelection>(121);
        __builder.AddComponentReferenceCapture(122, ((object __value) => this._photoSelection = (PririDex.SharedComponents.Controls.PhotoSelection)__value));
        __builder.CloseComponent();
        __builder.AddMarkupContent(123, "\r\n");
        __builder.OpenComponent<MdiFrame>(124);
        // MdiFrame has no captured reference. It reaches MainWindow only through OpenWindow, which
        // routes its open-view requests to OpenWindow_Requested.
        __builder.AddComponentParameter(125, "OpenWindow", TypeCheck<EventCallback<MdiFrameOpenViewRequest>>(EventCallback.Factory.Create<MdiFrameOpenViewRequest>(this, new Func<MdiFrameOpenViewRequest, Task>(this.OpenWindow_Requested))));
        __builder.CloseComponent();
        __builder.AddMarkupContent(126, "\r\n");
        __builder.OpenComponent<PririDex.SharedComponents.Controls.ObjectLockWindow>(127);
        __builder.AddComponentReferenceCapture(128, ((object __value) => this._lockDialog = (PririDex.SharedComponents.Controls.ObjectLockWindow)__value));
        __builder.CloseComponent();
        __builder.AddMarkupContent(129, "\r\n");
        __builder.OpenComponent<PririDex.SharedComponents.Controls.GotoObjectWindow>(130);
        __builder.AddComponentReferenceCapture(131, ((object __value) => this._gotoObjectWindow = (PririDex.SharedComponents.Controls.GotoObjectWindow)__value));
        __builder.CloseComponent();
        __builder.AddMarkupContent(132, "\r\n");
        __builder.OpenComponent<PririDex.SharedComponents.Views.OpenViewByNameWindow>(133);
        __builder.AddComponentReferenceCapture(134, ((object __value) => this._openViewByNameWindow = (PririDex.SharedComponents.Views.OpenViewByNameWindow)__value));
        __builder.CloseComponent();
        __builder.AddMarkupContent(135, "\r\n");
        __builder.OpenComponent<TrashBinWindow>(136);
        // Picking a class in the trash bin calls OpenTrashViewAsync with that class id, and
        // MainWindow re-renders afterwards as the receiver.
        __builder.AddComponentParameter(137, "OnClassSelected", TypeCheck<EventCallback<int>>(EventCallback.Factory.Create<int>(this, new Func<int, Task>(OpenTrashViewAsync))));
        __builder.AddComponentReferenceCapture(138, ((object __value) => this._trashBinWindow = (TrashBinWindow)__value));
        __builder.CloseComponent();
        __builder.AddMarkupContent(139, "\r\n");
        // ApiWindows takes no parameters and has no captured reference, so nothing in this class
        // addresses it directly.
        __builder.OpenComponent<PririDex.SharedComponents.ApiWindows.ApiWindows>(140);
        __builder.CloseComponent();
        __builder.AddMarkupContent(141, "\r\n");
        __builder.OpenComponent<PririDex.SharedComponents.Search.SearchWindow>(142);
        __builder.AddComponentReferenceCapture(143, ((object __value) => this._searchWindow = (PririDex.SharedComponents.Search.SearchWindow)__value));
        __builder.CloseComponent();
        __builder.AddMarkupContent(144, "\r\n");
        __builder.OpenComponent<NewObjectMenu>(145);
        __builder.AddComponentReferenceCapture(146, ((object __value) => this._newObjectWindow = (NewObjectMenu)__value));
        __builder.CloseComponent();
        __builder.AddMarkupContent(147, "\r\n");
        __builder.OpenComponent<PririDex.SharedComponents.Cart.ObjectCartWindow>(148);
        __builder.AddComponentReferenceCapture(149, ((object __value) => this._objectCartWindow = (PririDex.SharedComponents.Cart.ObjectCartWindow)__value));
        __builder.CloseComponent();
        __builder.AddMarkupContent(150, "\r\n");
        __builder.OpenComponent<CurrentSelection>(151);
        // CurrentSelection receives this component itself as a parameter, which gives it direct
        // access to MainWindow rather than going through callbacks.
        __builder.AddComponentParameter(152, "MainWindow", TypeCheck<MainWindow>(this));
        __builder.AddComponentReferenceCapture(153, ((object __value) => this._currentSelection = (CurrentSelection)__value));
        __builder.CloseComponent();
        __builder.AddMarkupContent(154, "\r\n");
        __builder.OpenComponent<PririDex.SharedComponents.Admin.UpdatePassword>(155);
        __builder.AddComponentReferenceCapture(156, ((object __value) => this._updatePassword = (PririDex.SharedComponents.Admin.UpdatePassword)__value));
        __builder.CloseComponent();
        __builder.AddMarkupContent(157, "\r\n");
        __builder.OpenComponent<PririDex.SharedComponents.QrLogin.QrLoginWindow>(158);
        __builder.AddComponentReferenceCapture(159, ((object __value) => this._qrLoginWindow = (PririDex.SharedComponents.QrLogin.QrLoginWindow)__value));
        __builder.CloseComponent();
        __builder.AddMarkupContent(160, "\r\n");
        __builder.OpenComponent<MandantSelection>(161);
        // The string the selection dialog reports when it closes is ignored. OnMandantClosed runs
        // without it, and MainWindow re-renders afterwards.
        __builder.AddComponentParameter(162, "OnWindowClosed", TypeCheck<EventCallback<string>>(EventCallback.Factory.Create<string>(this, (Func<Task>)(() => OnMandantClosed()))));
        __builder.AddComponentReferenceCapture(163, ((object __value) => this._mandantDialog = (MandantSelection)__value));
        __builder.CloseComponent();
        __builder.AddMarkupContent(164, "\r\n");
        // Like the other windows, it is mounted from the first render, so the stored reference is
        // available without any condition in the markup.
        __builder.OpenComponent<PririDex.SharedComponents.Controls.SmAiChatWindow>(165);
        __builder.AddComponentReferenceCapture(166, ((object __value) => this._aiChatWindow = (PririDex.SharedComponents.Controls.SmAiChatWindow)__value));
        __builder.CloseComponent();
    }
}
