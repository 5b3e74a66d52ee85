/*
 * Renders an editable card for one object class as a Blazor component. Card pages of a main model,
 * and optionally a linked model, appear as bottom tabs, with an optional collapsible flyout pane,
 * an OK/Cancel/Audit Trail bar in update mode, hidden dialogs and a file input that doubles as a
 * drop zone. Models arrive either as parameters or through SetProfileCardAsync, which fetches card
 * definitions over HTTP and builds new models. ApplyProfileCardModel and ApplyLinkProfileCardModel
 * move event handlers and a script callback from the old model to the new one under a version
 * counter. Tabs are addressed by one rendered index that counts visible main pages first, then
 * visible link pages. Flyout width and collapsed state persist per view and class, and disposal
 * runs in stages: StartDisposeAsync, then DisposeAsync.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.BaCop;
using PririDex.Common.Dialog;
using PririDex.Common.Enum;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Common.Serialization;
using PririDex.Infrastructure.Data;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.ProfileCard.Model;
using PririDex.SharedComponents.ProfileCard.Settings;
using Sentry;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Telerik.Blazor.Components;
using PririDex.Common;
using Exception = System.Exception;

namespace PririDex.SharedComponents.ProfileCard
{
    /// <summary>
    /// Models can be swapped while the component stays alive, so most handlers compare against the
    /// _profileCardModel backing field rather than the parameter property, and every asynchronous
    /// continuation re-checks _isDisposing before touching a model.
    /// </summary>
    public class ProfileCard : ComponentBase, IAsyncDisposable
    {

        /// <summary>
        /// Rendered tab index across both models: visible main pages take indices 0..n-1 and
        /// visible link pages continue from n. It is not an index into CardPages.
        /// </summary>
        private int _activeTabPage;
        private ProfileCardPageModel? _activePageModel;
        private ProfileCardModel? _profileCardModel;
        private ProfileCardModel? _linkProfileCardModel;
        private bool _isDisposing;
        private bool _isDisposed;
        /// <summary>
        /// Set once a HasAuditTrail request has been started for _lastAuditId, so CanAuditTrail,
        /// which runs on every render, sends at most one request per object id.
        /// </summary>
        private bool _auditTailChecked;
        private int? _lastAuditId;
        /// <summary>
        /// Result of the last audit-trail check. It stays false until a response with HasAuditTrail
        /// true arrives, and it is reset whenever the main model is replaced.
        /// </summary>
        private bool _canAuditTrail;
        private bool showOverlay;
        /// <summary>
        /// Raised by ExecuteScriptOk when a script result carries no lookup sender to resume.
        /// OnAfterRenderAsync consumes it and reloads the object data once.
        /// </summary>
        private bool _getObjectData;
        /// <summary>
        /// Incremented on every main or link model swap. Each queued swap continuation captures its
        /// own value and re-renders only if no later swap has happened in the meantime.
        /// </summary>
        private long _modelVersion;

        #region layout

        /// <summary>
        /// The style element comes first, before the disposing check, so even a disposing card
        /// keeps its scoped CSS. The CSS is rebuilt on every render from the flyout width, overlay
        /// display, PcClassName, both gradient colours and the link-tab colour.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "style");
            builder.AddMarkupContent(1, "\n.component-container { position: relative; width: 100%; height: 100%; }\n.overlay { position: absolute; top: 0; left: calc(100% - ");
            builder.AddContent(2, GetFlyoutWidth());
            builder.AddMarkupContent(3, "); width: ");
            builder.AddContent(4, GetFlyoutWidth());
            builder.AddMarkupContent(5, "; height: 100%; background-color: rgba(0, 0, 255, 0.9); z-index: 9000; display: ");
            builder.AddContent(6, OverlayDisplay);
            builder.AddMarkupContent(7, "; }\n.overlay-main-button { position: absolute; top: 10px; right: 20px; z-index: 9020; }\n.overlay-button { position: absolute; top: 10px; right: 10px; z-index: 90020; }\n.");
            builder.AddContent(8, PcClassName);
            builder.AddContent(9, " .k-tabstrip-content, .");
            builder.AddContent(10, PcClassName);
            builder.AddMarkupContent(11, " .k-tabstrip > .k-content { padding-block: 0px; padding-inline: 0px; }\n.");
            builder.AddContent(12, PcClassName);
            builder.AddContent(13, " .k-tabstrip-items, .");
            builder.AddContent(14, PcClassName);
            builder.AddMarkupContent(15, " .sm-profilecard-tab { background-image: linear-gradient(180deg, ");
            builder.AddContent(16, BackgroundGradientFrom);
            builder.AddContent(17, ", ");
            builder.AddContent(18, BackgroundGradientTo);
            builder.AddMarkupContent(19, "); }\n.");
            builder.AddContent(20, PcClassName);
            builder.AddMarkupContent(21, " .sm-profilecard-script-loader { margin-inline-start: 6px; }\n.");
            builder.AddContent(22, PcClassName);
            builder.AddMarkupContent(23, " .sm-link-profilecard-tab { background-image: linear-gradient(180deg, ");
            // GetLinkListColor runs twice per render here, and each call reads the user options
            // and may also query a database parameter.
            builder.AddContent(24, GetLinkListColor());
            builder.AddContent(25, ", ");
            builder.AddContent(26, GetLinkListColor());
            builder.AddMarkupContent(27, " ); }\n.pc-control-visible { display: flex; }\n.pc-control-hidden { display: none; }\n.tts-control-visible { height: calc(100% - 64px); }\n.tts-control-hidden { height: 100%; }\n.drop-zone.hover { border-style: solid; border: 2px dashed #0087F7; }\n");
            builder.CloseElement();

            // While disposing, only the style element is produced. No content or child component
            // then reads the models or pages that StartDisposeAsync is tearing down.
            if (_isDisposing)
                return;

            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "component-container drop-zone sm-profilecard");
            builder.AddAttribute(30, "ondragstart", "return false;");
            builder.AddAttribute(31, "ondrop", "return false;");
            // This container is the target for both JS modules. OnAfterRenderAsync binds the drop
            // zone and the focus helper to it, and the focus calls scope their search to it.
            builder.AddElementReferenceCapture(32, element => dropZoneElement = element);

            // The input stays hidden (display none). Its element is handed to the drop-zone script
            // after the first render, so dropped files surface through OnChange like picked files.
            builder.OpenComponent<InputFile>(33);
            builder.AddComponentParameter(34, "class", "pc-control-hidden");
            builder.AddComponentParameter(35, "OnChange", EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnChange));
            builder.AddComponentReferenceCapture(36, component => inputFile = (InputFile)component);
            builder.CloseComponent();

            // Cascades this instance under the name "ProfileCard", so nested pages and controls
            // can reach the card without it being passed through every level.
            builder.OpenComponent<CascadingValue<ProfileCard>>(38);
            builder.AddComponentParameter(39, "Value", this);
            builder.AddComponentParameter(40, "Name", "ProfileCard");
            builder.AddComponentParameter(41, "ChildContent", (RenderFragment)RenderCardContent);
            builder.CloseComponent();

            builder.CloseElement();
        }

        /// <summary>
        /// The tooltip and the three dialogs render even when no model is loaded. Their references
        /// are therefore captured early, and ApplyProfileCardModel can hand a model to them as soon
        /// as one arrives.
        /// </summary>
        private void RenderCardContent(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TelerikTooltip>(0);
            builder.AddComponentParameter(1, "TargetSelector", ".sm-tooltip-pc");
            builder.AddComponentParameter(2, "ShowDelay", 500);
            builder.AddComponentParameter(3, "Template", (RenderFragment<TooltipTemplateContext>)RenderTooltip);
            builder.CloseComponent();

            // Card content and the control bar appear only when the main model has a resolved
            // Class. A model without one shows nothing but the dialogs.
            if (ProfileCardModel?.Class is not null)
            {
                builder.OpenElement(4, "div");
                builder.AddAttribute(5, "data-pc-content");
                builder.AddAttribute(6, "style", "display: contents");
                // The inert attribute takes the boolean IsSaving directly, so the pages and tabs
                // cannot be clicked or focused while a save is in progress.
                builder.AddAttribute(7, "inert", ProfileCardModel.IsSaving);
                // A card with any flyout page uses the splitter layout. Otherwise the plain strip
                // gets TabStripClass, whose CSS shrinks it by 64px when the control bar is
                // visible.
                if (HasFlyout())
                    RenderFlyoutSplitter(builder);
                else
                    RenderTabStrip(builder, TabStripClass + " " + PcClassName + " sm-accent-tabs", false, true);
                builder.CloseElement();

                builder.OpenElement(8, "div");
                // ControlBarClass switches between the pc-control-visible and pc-control-hidden
                // rules, which SetUpdateMode chooses from the update mode and
                // ShowOkCancelButtonsOnUpdate.
                builder.AddAttribute(9, "class", ControlBarClass);
                builder.AddAttribute(10, "style", "width: 100%; height: 64px; align-items: center; background-image: linear-gradient(180deg, " + BackgroundGradientFrom + ", " + BackgroundGradientTo + ");");

                builder.OpenElement(11, "div");
                builder.AddAttribute(12, "data-pc-save-focus");
                builder.AddAttribute(13, "style", "margin-right: 10px; margin-left: 10px;");
                builder.AddContent(14, RenderBarButton("Ok", "check.ico", OnAcceptClickHandler));
                builder.CloseElement();

                builder.OpenElement(15, "div");
                builder.AddAttribute(16, "style", "margin-left: 10px;");
                builder.AddContent(17, RenderBarButton("Abbrechen", "forbidden.ico", OnCancelClickHandler));
                builder.CloseElement();

                // On its first call for an object, CanAuditTrail may only start the server check
                // and return false. The button appears on the render that CheckAuditTrail requests
                // after the response.
                if (CanAuditTrail())
                {
                    builder.OpenElement(18, "div");
                    builder.AddAttribute(19, "style", "margin-left: 10px;");
                    builder.AddContent(20, RenderBarButton("Audit Trail", "text_rich_colored.ico", RequestAuditTrail));
                    builder.CloseElement();
                }

                builder.CloseElement();
            }

            builder.OpenComponent<AddObjectWindow>(21);
            builder.AddComponentParameter(22, "OnClose", EventCallback.Factory.Create<PririDex.Common.Enum.DialogResult>(this, AddObject_OnClose));
            builder.AddComponentReferenceCapture(23, component => _addObjectWindow = (AddObjectWindow)component);
            builder.CloseComponent();

            builder.OpenComponent<ObjectSelection>(24);
            // The selection window renders above the cart dialog only while the cart reports a
            // pending value selection; OnValueSelectPendingChanged stores that flag for the next
            // render.
            builder.AddComponentParameter(25, "StackAboveCart", _stackObjectSelectionAboveCart);
            builder.AddComponentReferenceCapture(26, component => _objectSelectionWindow = (ObjectSelection)component);
            builder.CloseComponent();

            builder.OpenComponent<ObjectCartSelection>(27);
            builder.AddComponentParameter(28, "ValueSelectPendingChanged", EventCallback.Factory.Create<bool>(this, OnValueSelectPendingChanged));
            builder.AddComponentReferenceCapture(29, component => _objectCartSelectionWindow = (ObjectCartSelection)component);
            builder.CloseComponent();
        }

        private static RenderFragment RenderTooltip(TooltipTemplateContext context) => builder =>
        {
            // Line breaks in a title become <br> and the text is rendered as raw markup, so a
            // title shows as several lines. Any other markup in the title is encoded and shown as
            // plain text.
            var title = System.Net.WebUtility.HtmlEncode(context.Title).Replace(Environment.NewLine, "<br>");
            builder.AddContent(0, (MarkupString)title);
        };

        /// <summary>
        /// Every bar button has a fixed 150x32 size, the icon on the left and centred text. The
        /// click callback is bound to this component, so the card re-renders after the handler
        /// completes.
        /// </summary>
        private RenderFragment RenderBarButton(string caption, string imageFile, Func<MouseEventArgs, Task> onClick) => builder =>
        {
            builder.OpenComponent<CoButton>(0);
            builder.AddComponentParameter(1, "Caption", caption);
            builder.AddComponentParameter(2, "ImageFile", imageFile);
            builder.AddComponentParameter(3, "Width", 150);
            builder.AddComponentParameter(4, "Height", 32);
            builder.AddComponentParameter(5, "ButtonIconPosition", Settings.IconPosition.Left);
            builder.AddComponentParameter(6, "ButtonTextPosition", Settings.TextPosition.Center);
            builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            builder.CloseComponent();
        };

        /// <summary>
        /// Collapse, expand and resize all route to OnFlyoutSplitterChanged, which reads the
        /// splitter state back, because the pane parameters alone do not report a dragged width.
        /// </summary>
        private void RenderFlyoutSplitter(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TelerikSplitter>(0);
            builder.AddComponentParameter(1, "Orientation", Telerik.Blazor.SplitterOrientation.Horizontal);
            builder.AddComponentParameter(2, "Class", TabStripClass);
            builder.AddComponentParameter(3, "OnCollapse", EventCallback.Factory.Create<SplitterCollapseEventArgs>(this, OnFlyoutSplitterChanged));
            builder.AddComponentParameter(4, "OnExpand", EventCallback.Factory.Create<SplitterExpandEventArgs>(this, OnFlyoutSplitterChanged));
            builder.AddComponentParameter(5, "OnResize", EventCallback.Factory.Create<SplitterResizeEventArgs>(this, OnFlyoutSplitterChanged));
            builder.AddComponentParameter(6, "SplitterPanes", (RenderFragment)RenderFlyoutPanes);
            builder.AddComponentReferenceCapture(7, component => _flyoutSplitter = (TelerikSplitter)component);
            builder.CloseComponent();
        }

        /// <summary>
        /// The left pane always holds the tab strip and cannot collapse. The right pane holds the
        /// flyout page, with a size from GetFlyoutPaneSize and its collapsed state two-way bound to
        /// FlyoutCollapsed, the inverse of showOverlay.
        /// </summary>
        private void RenderFlyoutPanes(RenderTreeBuilder builder)
        {
            builder.OpenComponent<SplitterPane>(0);
            builder.AddComponentParameter(1, "Collapsible", false);
            builder.AddComponentParameter(2, "ChildContent", (RenderFragment)(pane => RenderTabStrip(pane, PcClassName + " sm-accent-tabs", true, false)));
            builder.CloseComponent();

            builder.OpenComponent<SplitterPane>(3);
            builder.AddComponentParameter(4, "Size", GetFlyoutPaneSize());
            builder.AddComponentParameter(5, "Collapsible", true);
            builder.AddComponentParameter(6, "Collapsed", FlyoutCollapsed);
            builder.AddComponentParameter(7, "CollapsedChanged", EventCallback.Factory.Create<bool>(this, value => FlyoutCollapsed = value));
            builder.AddComponentParameter(8, "ChildContent", (RenderFragment)RenderFlyoutPage);
            builder.CloseComponent();
        }

        private void RenderFlyoutPage(RenderTreeBuilder builder)
        {
            builder.OpenComponent<TelerikButton>(0);
            builder.AddComponentParameter(1, "Class", "overlay-button");
            // The close button calls HideOverlay, which sets showOverlay false, so on the next
            // render the pane's Collapsed parameter becomes true and the choice is persisted.
            builder.AddComponentParameter(2, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, HideOverlay));
            builder.AddComponentParameter(3, "FillMode", "flat");
            builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<TelerikSvgIcon>(0);
                content.AddComponentParameter(1, "ThemeColor", "base");
                content.AddComponentParameter(2, "Icon", Telerik.SvgIcons.SvgIcon.X);
                content.CloseComponent();
            }));
            builder.CloseComponent();

            // Only the first page flagged IsFlyoutPage is shown in the pane, even if more pages
            // carry the flag. GetFlyoutWidth still measures all of them.
            ProfileCardPageModel? flyoutPage = null;
            for (int i = 0; i < ProfileCardModel!.CardPages.Count; i++)
            {
                if (ProfileCardModel.CardPages[i].IsFlyoutPage)
                {
                    flyoutPage = ProfileCardModel.CardPages[i];
                    _hasFlyout = true;
                    break;
                }
            }

            if (flyoutPage is not null)
            {
                builder.OpenComponent<ProfileCardPage>(5);
                builder.AddComponentParameter(6, "CardPage", flyoutPage);
                builder.AddComponentParameter(7, "ProfileCardControl", this);
                builder.AddComponentParameter(8, "BackgroundGradientFrom", BackgroundGradientFrom);
                builder.AddComponentParameter(9, "BackgroundGradientTo", BackgroundGradientTo);
                builder.AddComponentParameter(10, "ButtonClicked", EventCallback.Factory.Create<MouseEventArgs>(this, ButtonClicked));
                builder.AddComponentParameter(11, "ColumnDropped", EventCallback.Factory.Create<ColumnDroppedEventArgs>(this, ColumnDroppedAsync));
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// fillHeight applies only inside the splitter pane, where the strip must fill it.
        /// inPlainStrip controls whether main tabs get a title and a keyed page component.
        /// </summary>
        private void RenderTabStrip(RenderTreeBuilder builder, string cssClass, bool fillHeight, bool inPlainStrip)
        {
            builder.OpenComponent<TelerikTabStrip>(0);
            builder.AddComponentParameter(1, "Class", cssClass);
            builder.AddComponentParameter(2, "OverflowMode", TabStripOverflowMode.Scroll);
            if (fillHeight)
                builder.AddComponentParameter(3, "Height", "100%");
            builder.AddComponentParameter(4, "Width", "100%");
            builder.AddComponentParameter(5, "TabPosition", Telerik.Blazor.TabPosition.Bottom);
            // PersistTabContent keeps every page component alive when the user switches tabs, so
            // control state on hidden pages survives a tab change.
            builder.AddComponentParameter(6, "PersistTabContent", true);
            builder.AddComponentParameter(7, "ActiveTabId", ActiveTabId);
            // Tab changes come back as tab ids. The ActiveTabId setter turns them into a rendered
            // index, and pages that are not rendered never get an id.
            builder.AddComponentParameter(8, "ActiveTabIdChanged", EventCallback.Factory.Create<string>(this, value => ActiveTabId = value));
            builder.AddComponentParameter(9, "ChildContent", (RenderFragment)(tabs => RenderTabs(tabs, inPlainStrip)));
            builder.AddComponentReferenceCapture(10, component => TabRef = (TelerikTabStrip)component);
            builder.CloseComponent();
        }

        /// <summary>
        /// Emits main pages, then link pages, skipping those whose IsRendered is false. This is the
        /// same order RenderedTabIds yields, and the id-to-index mapping depends on that.
        /// </summary>
        private void RenderTabs(RenderTreeBuilder builder, bool inPlainStrip)
        {
            for (int i = 0; ProfileCardModel is not null && i < ProfileCardModel.CardPages.Count; i++)
            {
                var tab = ProfileCardModel.CardPages[i];
                if (tab.IsRendered)
                    RenderTab(builder, tab, false, inPlainStrip);
            }

            if (LinkProfileCardModel?.Class is not null)
            {
                // The loop re-tests LinkProfileCardModel for null on every pass, as the main loop
                // does for ProfileCardModel, because a model can be swapped during rendering.
                for (int i = 0; LinkProfileCardModel is not null && i < LinkProfileCardModel.CardPages.Count; i++)
                {
                    var tab = LinkProfileCardModel.CardPages[i];
                    if (tab.IsRendered)
                        RenderTab(builder, tab, true, inPlainStrip);
                }
            }
        }

        // Main pages of the plain tab strip also carry a title and a keyed page component.
        private void RenderTab(RenderTreeBuilder builder, ProfileCardPageModel tab, bool isLinkTab, bool inPlainStrip)
        {
            bool plainMainTab = inPlainStrip && !isLinkTab;
            // Link ids get the "LNK" prefix, so a link page whose page id equals a main page id
            // still has a distinct tab id and render key.
            string tabId = isLinkTab ? LinkTabId(tab) : MainTabId(tab);

            builder.OpenComponent<TabStripTab>(0);
            builder.AddComponentParameter(1, "Class", isLinkTab ? "sm-link-profilecard-tab" : "sm-profilecard-tab");
            builder.AddComponentParameter(2, "Id", tabId);
            if (plainMainTab)
                builder.AddComponentParameter(3, "Title", tab.ProfileCardPage.Description);
            builder.AddComponentParameter(4, "HeaderTemplate", RenderTabHeader(tab));
            builder.AddComponentParameter(5, "Content", RenderTabContent(tab, plainMainTab));
            // Keying the tab by its id makes Blazor move an existing tab instead of rebuilding it
            // when pages before it become visible or hidden.
            builder.SetKey(tabId);
            builder.CloseComponent();
        }

        /// <summary>
        /// A required page shows its description in bold, followed by a small red warning icon.
        /// Either kind of header then gets the script spinner, which renders nothing unless a
        /// script is running on that page.
        /// </summary>
        private static RenderFragment RenderTabHeader(ProfileCardPageModel tab) => builder =>
        {
            if (tab.IsRequired)
            {
                builder.OpenElement(0, "strong");
                builder.AddContent(1, tab.ProfileCardPage.Description);
                builder.CloseElement();
                builder.AddMarkupContent(2, " ");
                builder.OpenComponent<TelerikSvgIcon>(3);
                builder.AddComponentParameter(4, "ThemeColor", "error");
                builder.AddComponentParameter(5, "Icon", Telerik.SvgIcons.SvgIcon.WarningCircle);
                builder.AddComponentParameter(6, "Size", "sm");
                builder.CloseComponent();
            }
            else
            {
                builder.AddContent(7, tab.ProfileCardPage.Description);
            }

            builder.AddContent(8, RenderPageScriptSpinner(tab));
        };

        private RenderFragment RenderTabContent(ProfileCardPageModel tab, bool keyed) => builder =>
        {
            builder.OpenComponent<ProfileCardPage>(0);
            builder.AddComponentParameter(1, "CardPage", tab);
            builder.AddComponentParameter(2, "ProfileCardControl", this);
            builder.AddComponentParameter(3, "TabRef", TabRef);
            builder.AddComponentParameter(4, "BackgroundGradientFrom", BackgroundGradientFrom);
            builder.AddComponentParameter(5, "BackgroundGradientTo", BackgroundGradientTo);
            builder.AddComponentParameter(6, "ColumnDropped", EventCallback.Factory.Create<ColumnDroppedEventArgs>(this, ColumnDroppedAsync));
            // The page component is keyed by the page id only in the plain strip's main tabs, so
            // swapping a definition there creates fresh page components instead of reusing old
            // ones.
            if (keyed)
                builder.SetKey(tab.ProfileCardPage.Id);
            builder.CloseComponent();
        };

        #endregion

        /// <summary>
        /// The setter touches state only when the value changes: it flags a focus pass if the card
        /// is in update mode and writes the combined index into the main model. It always
        /// re-resolves the active page model, even for an unchanged value, so ShownPage follows
        /// page visibility changes.
        /// </summary>
        public int ActiveTabPage
        {
            get => _activeTabPage;
            set
            {
                if (_activeTabPage != value)
                {
                    if (_isInUpdateMode) _focusFirstPending = true;
                    _activeTabPage = value;
                    if (ProfileCardModel != null) ProfileCardModel.ActiveTabPage = _activeTabPage;
                }

                // This runs even when the value is unchanged, because the same index may now point
                // at a different page after tabs were shown or hidden.
                SetActivePageModel(ResolveRenderedPage(_activeTabPage));
            }
        }

        // The tab strip is keyed by rendered (= visible) pages, so it is addressed by that
        // visible page's id. Tab ids map to rendered indices 1:1, main pages first.
        private string ActiveTabId
        {
            // Example from RenderedTabIds: main pages A, B (not rendered) and C, plus link page D,
            // give the ids "A", "C", "LNKD". Rendered index 2 is therefore the tab "LNKD".
            get => TabStripTabIds.IdAt(RenderedTabIds(), ActiveTabPage);
            set
            {
                // An id that is not among the rendered tabs gives a negative index, and the
                // current tab is left unchanged.
                int renderedIndex = TabStripTabIds.IndexOf(RenderedTabIds(), value);
                if (renderedIndex >= 0) ActiveTabPage = renderedIndex;
            }
        }

        private static string MainTabId(ProfileCardPageModel page)
            => page.ProfileCardPage.Id;

        private static string LinkTabId(ProfileCardPageModel page)
            => "LNK" + page.ProfileCardPage.Id;

        /// <summary>
        /// Computed fresh on every call, so it always reflects the current IsRendered flags of both
        /// models. Its order must stay identical to RenderTabs.
        /// </summary>
        private IEnumerable<string> RenderedTabIds()
        {
            if (ProfileCardModel is null)
                yield break;

            foreach (var page in ProfileCardModel.CardPages)
                if (page.IsRendered)
                    yield return MainTabId(page);

            if (LinkProfileCardModel?.Class is not null)
                foreach (var page in LinkProfileCardModel.CardPages)
                    if (page.IsRendered)
                        yield return LinkTabId(page);
        }

        /// <summary>
        /// Both models receive the same page object as ShownPage, even if the page belongs to only
        /// one of them, so each model knows which page the user sees.
        /// </summary>
        private void SetActivePageModel(ProfileCardPageModel? page)
        {
            _activePageModel = page;
            if (ProfileCardModel is not null) ProfileCardModel.ShownPage = page;
            if (LinkProfileCardModel is not null) LinkProfileCardModel.ShownPage = page;
        }

        /// <summary>
        /// Maps a rendered index to the page on either the main or the link model.
        /// </summary>
        private ProfileCardPageModel? ResolveRenderedPage(int renderedIndex)
        {
            // A null model or a negative index yields no page. Out-of-range indices fall through
            // to the link model.
            if (ProfileCardModel is null || renderedIndex < 0)
                return null;

            var page = ProfileCardTabIndexMapper.FromRenderedIndex(ProfileCardModel.CardPages, renderedIndex);
            if (page is not null)
                return page;

            if (LinkProfileCardModel is null)
                return null;

            // When the main model has no page at this index, the index is shifted into the link
            // model. With 3 rendered main pages, rendered index 4 becomes link index 1.
            int mainRendered = ProfileCardTabIndexMapper.CountRendered(ProfileCardModel.CardPages);
            return ProfileCardTabIndexMapper.FromRenderedIndex(
                LinkProfileCardModel.CardPages,
                renderedIndex - mainRendered);
        }

        /// <summary>
        /// The inverse of ResolveRenderedPage. A link page's local rendered index is offset by the
        /// number of rendered main pages, so link index 0 with 3 rendered main pages gives 3. A
        /// page found in neither model gives null.
        /// </summary>
        private int? ResolveRenderedIndex(ProfileCardPageModel? page)
        {
            if (ProfileCardModel is null || page is null)
                return null;

            var mainIndex = ProfileCardTabIndexMapper.ToRenderedIndex(ProfileCardModel.CardPages, page);
            if (mainIndex.HasValue)
                return mainIndex;

            if (LinkProfileCardModel is null)
                return null;

            var linkIndex = ProfileCardTabIndexMapper.ToRenderedIndex(LinkProfileCardModel.CardPages, page);
            if (!linkIndex.HasValue)
                return null;

            int mainRendered = ProfileCardTabIndexMapper.CountRendered(ProfileCardModel.CardPages);
            return linkIndex.Value + mainRendered;
        }

        /// <summary>
        /// Called after the set of visible tabs changes. If the shown page is still rendered, it
        /// stays selected at its new index; otherwise the card falls back to the first rendered
        /// tab.
        /// </summary>
        private void EnsureActiveTabVisible()
        {
            if (ProfileCardModel is null)
                return;

            var resolved = ResolveRenderedIndex(_activePageModel);
            if (resolved.HasValue)
            {
                ActiveTabPage = resolved.Value;
                return;
            }

            ActiveTabPage = 0;
            SetActivePageModel(ResolveRenderedPage(0));
        }

        /// <summary>
        /// The splitter pane is bound to this inverse of showOverlay. Setting it changes only the
        /// flag; OnFlyoutSplitterChanged then updates OverlayDisplay and persists the state.
        /// </summary>
        private bool FlyoutCollapsed
        {
            get => !showOverlay;
            set => showOverlay = !value;
        }

        public ObjectSelection? GetObjectSelection()
        {
            return _objectSelectionWindow;
        }

        /// <summary>
        /// Stores the cart's pending flag; it reaches the selection window as StackAboveCart on the
        /// next render.
        /// </summary>
        private void OnValueSelectPendingChanged(bool isPending)
        {
            _stackObjectSelectionAboveCart = isPending;
        }

        [Parameter] public EventCallback<ColumnDroppedEventArgs> ColumnDropped { get; set; }

        /// <summary>
        /// Used both as the tab strip's class and as the scoping prefix of the generated CSS
        /// selectors, so two cards with different values can carry different tab styles.
        /// </summary>
        [Parameter] public string PcClassName { get; set; } = "sm-pc-tabstrip";
        [Parameter] public string BackgroundGradientFrom { get; set; } = "#DEE9F5";
        [Parameter] public string BackgroundGradientTo { get; set; } = "#EFF6FD";
        /// <summary>
        /// When false, DisposeAsync leaves both models alone, because they may be owned and reused
        /// elsewhere, such as by a cache.
        /// </summary>
        [Parameter] public bool AllowDisposeModel { get; set; } = true;
        [Inject] private IAccountManagement StateProvider { get; set; } = null!;
        [Inject] private IImageCacheService ImageCacheService { get; set; } = null!;
        [Inject] private IHelperService HelperService { get; set; } = null!;
        [Inject] private ICameraService CameraService { get; set; } = null!;
        [Inject] private PririDex.SharedComponents.Loading.SplashScreenHandler Splash { get; set; } = null!;
        [Inject] private MemoryLogger Logger { get; set; } = null!;
        [Inject] private PririDex.Common.DisplaySettings.ThemeFactory ThemesFactory { get; set; } = null!;
        [Inject] private PririDex.SharedComponents.Application.MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = null!;
        [Inject] private PririDex.SharedComponents.DisplaySettings.OptionsWindowHandler OptionsWindowHandling { get; set; } = null!;
        [Inject] private PririDex.SharedComponents.Services.ClipboardService ClipboardService { get; set; } = null!;
        [Inject] private BasicObjectManager Bom { get; set; } = null!;
        [Inject] private ISeltavanClientClient? SeltavanClient { get; set; }
        [Inject] private IJSRuntime Js { get; set; } = null!;
        /// <summary>
        /// Setting this property alone changes nothing but rendering. The model takes effect only
        /// once OnParametersSet or SetProfileCardModel passes it through ApplyProfileCardModel.
        /// </summary>
        [Parameter] public ProfileCardModel? ProfileCardModel { get; set; }

        /// <summary>
        /// Script activity is owned by the view and cascaded from the shared profile-card content.
        /// </summary>
        [CascadingParameter] public PririDex.SharedComponents.Application.ViewScriptActivity? ViewScriptActivity { get; set; }

        /// <summary>
        /// Loader shown in a profile card tab header while scripts run on that card page.
        /// </summary>
        private static RenderFragment RenderPageScriptSpinner(ProfileCardPageModel cardPage) => builder =>
        {
            // The title attribute lists the running script names, so hovering the spinner shows
            // which scripts are busy.
            if (cardPage.ScriptActivity.IsRunning)
            {
                builder.OpenElement(0, "span");
                builder.AddAttribute(1, "class", "sm-profilecard-script-loader");
                builder.AddAttribute(2, "title", cardPage.ScriptActivity.RunningScriptNames);
                builder.OpenComponent<TelerikLoader>(3);
                builder.AddComponentParameter(4, nameof(TelerikLoader.Size), "sm");
                builder.AddComponentParameter(5, nameof(TelerikLoader.Type), LoaderType.InfiniteSpinner);
                builder.CloseComponent();
                builder.CloseElement();
            }
        };

        /// <summary>
        /// Applying the same instance again returns at once, so the OnParametersSet call on every
        /// parent render does nothing until the reference changes. The synchronous part wires the
        /// dialogs, the link model and the selection-window query into the new model. Unregistering
        /// the old model, disposing it and registering the new one happen later on the dispatcher.
        /// </summary>
        private void ApplyProfileCardModel(ProfileCardModel? value)
        {
            if (ReferenceEquals(_profileCardModel, value)) return;

            var oldModel = _profileCardModel;
            var newModel = value;
            _profileCardModel = value;
            // The audit button stays hidden for the new model until CanAuditTrail has checked its
            // object.
            _canAuditTrail = false;

            if (_addObjectWindow is not null && !ReferenceEquals(_addObjectWindow.ProfileCardModel, _profileCardModel))
            {
                _addObjectWindow.ProfileCardModel = _profileCardModel;
            }

            if (_objectSelectionWindow is not null && !ReferenceEquals(_objectSelectionWindow.ProfileCardModel, _profileCardModel))
            {
                _objectSelectionWindow.ProfileCardModel = _profileCardModel;
            }

            if (_profileCardModel != null)
            {
                // The model asks through this delegate whether the selection window is open. It
                // reads the current window reference on each call, so a recreated window is still
                // found.
                _profileCardModel.IsSelectionWindowOpen = () => _objectSelectionWindow?.IsVisible ?? false;
                _profileCardModel.ScriptActivity = ViewScriptActivity;
            }

            if (_objectCartSelectionWindow is not null && !ReferenceEquals(_objectCartSelectionWindow.ProfileCardModel, _profileCardModel))
            {
                _objectCartSelectionWindow.ProfileCardModel = _profileCardModel;
            }

            // A freshly built main model does not know the link model that is already attached, so
            // it is reattached here.
            if (_profileCardModel != null && !ReferenceEquals(_profileCardModel.LinkProfileCardModel, _linkProfileCardModel))
            {
                _profileCardModel.LinkProfileCardModel = _linkProfileCardModel;
            }

            // A view can reuse this ProfileCard instance for a new model in the same render. Swap
            // event handlers for the definition that is actually being shown, and only then
            // refresh the UI. The version guard prevents a fast A->B switch from leaving A or
            // refreshing after B has already been replaced.
            var version = ++_modelVersion;
            // The tab index is reset synchronously only when the class changes, so the render that
            // follows does not apply an old tab index to a different page layout.
            if (newModel != null && oldModel?.ClassId != newModel.ClassId)
            {
                newModel.ActiveTabPage = 0;
                ActiveTabPage = 0;
                SetActivePageModel(ResolveRenderedPage(0));
            }

            // Example of a fast switch A to B to C: the versions become 1, 2 and 3. When B's
            // continuation runs, the current model is already C, so B is never registered, and
            // only C's continuation (version 3) re-renders. Exceptions from disposing the old
            // model are discarded, so one bad model cannot block the swap.
            _ = InvokeAsync(async () =>
            {
                if (oldModel != null)
                {
                    await UnRegisterProfileCardModelAsync(oldModel);
                    try { oldModel.Dispose(); }
                    catch { }
                }

                // After registration, the tab is reset to the first rendered page and the
                // persisted flyout state for this view and class is applied before the render.
                if (!_isDisposing && ReferenceEquals(_profileCardModel, newModel) && newModel != null)
                {
                    await RegisterProfileCardModelAsync(newModel);
                    ActiveTabPage = 0;
                    newModel.ActiveTabPage = 0;
                    SetActivePageModel(ResolveRenderedPage(0));
                    await ApplyPersistedFlyoutStateAsync(newModel);
                }

                if (version == _modelVersion)
                    StateHasChanged();
            });
        }

        /// <summary>
        /// Keeps the parameter property and the backing field in step, so a later OnParametersSet
        /// with the same reference does nothing. Callers in this component pass null to clear the
        /// card.
        /// </summary>
        public void SetProfileCardModel(ProfileCardModel model)
        {
            ProfileCardModel = model;
            ApplyProfileCardModel(model);
        }

        [Parameter] public ProfileCardModel? LinkProfileCardModel { get; set; }

        /// <summary>
        /// Mirrors ApplyProfileCardModel for the linked model, but never resets the tab index. The
        /// new link model is attached to the current main model and flagged with
        /// LinkProfileCardSet.
        /// </summary>
        private void ApplyLinkProfileCardModel(ProfileCardModel? value)
        {
            if (ReferenceEquals(_linkProfileCardModel, value)) return;

            var oldModel = _linkProfileCardModel;
            var newModel = value;
            _linkProfileCardModel = value;
            if (_profileCardModel != null && !ReferenceEquals(_profileCardModel.LinkProfileCardModel, _linkProfileCardModel))
            {
                _profileCardModel.LinkProfileCardModel = _linkProfileCardModel;
            }
            // This reads the main model's link after the assignment above, so the flag is set on
            // the link model just attached.
            if (_profileCardModel?.LinkProfileCardModel != null)
                _profileCardModel.LinkProfileCardModel.LinkProfileCardSet = true;
            if (_linkProfileCardModel != null)
                _linkProfileCardModel.ScriptActivity = ViewScriptActivity;
            // Shares _modelVersion with main-model swaps, so a main swap queued after this one
            // also suppresses this re-render.
            var version = ++_modelVersion;
            _ = InvokeAsync(async () =>
            {
                if (oldModel != null)
                {
                    await UnRegisterProfileCardModelAsync(oldModel);
                    try { oldModel.Dispose(); }
                    catch { }
                }

                if (!_isDisposing && ReferenceEquals(_linkProfileCardModel, newModel) && newModel != null)
                    await RegisterProfileCardModelAsync(newModel);
                if (version == _modelVersion)
                    StateHasChanged();
            });
        }

        public void SetLinkProfileCardModel(ProfileCardModel model)
        {
            LinkProfileCardModel = model;
            ApplyLinkProfileCardModel(model);
        }

        /// <summary>
        /// The main model is applied first, so a new link model is then attached to the new main
        /// model rather than to the one being replaced.
        /// </summary>
        protected override void OnParametersSet()
        {
            ApplyProfileCardModel(ProfileCardModel);
            ApplyLinkProfileCardModel(LinkProfileCardModel);
        }

        /// <summary>
        /// Picks the link-tab colour by priority: the user option PcLinkTabColor, then a database
        /// parameter, then light green. An empty value at each step falls through to the next.
        /// </summary>
        private string GetLinkListColor()
        {
            string color = String.Empty;
            var option = StateProvider.GetOptions();
            if (option != null)
            {
                color = option.PcLinkTabColor ?? String.Empty;
            }

            if (String.IsNullOrEmpty(color))
            {
                // The parameter holds a Win32 colour integer, converted with
                // ColorTranslator.FromWin32. For example, "255" gives pure red, because Win32
                // colours keep red in the lowest byte. A value equal to the default sentinel after
                // trimming and upper-casing, or one that is not an integer, is ignored.
                var c = DatabaseParameter.GetParameterValue(StateProvider, "LinkList", "HLinkTabPageColor", "(LEER)");
                if (c.Trim().ToUpper() != "(LEER)")
                {
                    if (int.TryParse(c, out var i))
                    {
                        color = PcHelpFunctions.HexConverter(System.Drawing.ColorTranslator.FromWin32(i));
                    }
                }
            }

            if (String.IsNullOrEmpty(color))
            {
                color = PcHelpFunctions.HexConverter(Color.LightGreen);
            }

            return color;
        }

        /// <summary>
        /// Re-renders when IsRequired or ActiveTabPage is reported and ignores every other
        /// property.
        /// </summary>
        private void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ProfileCardModel.IsRequired))
            {
                StateHasChanged();
            }
            else if (e.PropertyName == nameof(ProfileCardModel.ActiveTabPage))
            {
                StateHasChanged();
            }
        }

        /// <summary>
        /// Runs during rendering. While in update mode with a stored object (ObjectId &gt; 0), a
        /// new object id starts exactly one check: object 17 twice sends one request, and switching
        /// to 23 sends another and hides the button until it answers. Leaving update mode clears
        /// all three audit fields.
        /// </summary>
        public bool CanAuditTrail()
        {
            if (ProfileCardModel is not null && ProfileCardModel.IsInUpdateMode)
            {
                var basicObject = _profileCardModel?.GetBasicObject();
                if (basicObject is not null && basicObject.ObjectId > 0)
                {
                    if (!_lastAuditId.HasValue || _lastAuditId != basicObject.ObjectId)
                    {
                        _auditTailChecked = false;
                        _lastAuditId = basicObject.ObjectId;
                        // The check is started without being awaited, so rendering is not blocked.
                        // Its result arrives through _canAuditTrail and the re-render that
                        // CheckAuditTrail requests.
                        CheckAuditTrail(basicObject);
                    }
                }
            }
            else
            {
                _auditTailChecked = false;
                _canAuditTrail = false;
                _lastAuditId = null;
            }

            return _canAuditTrail;
        }

        /// <summary>
        /// Posts to Datamodel/HasAuditTrail for the given object, inside a telemetry span. The
        /// button is enabled only when the response's HasAuditTrail is exactly true; a null
        /// response or a null or false flag keeps it hidden.
        /// </summary>
        private async Task CheckAuditTrail(BasicObject basicObject)
        {
            if (!_auditTailChecked)
            {
                // The flag is raised before the first await, so a render that runs while the
                // request is pending does not send a second one.
                _auditTailChecked = true;
                _canAuditTrail = false;
                PostData<HasAuditTrailResponse> postData = new PostData<HasAuditTrailResponse>(StateProvider);

                var requestModel = new HasAuditTrailRequest()
                {
                    Token = StateProvider.GetTokenId(),
                    ClassId = basicObject.ClassId,
                    ObjectId = basicObject.ObjectId,
                };
                JsonSerializerOptions options = StandardSerializerOptions.GetOptions();

                var auditSpan = ProfileCardTelemetry.StartChild("profilecard.audit_trail", "HasAuditTrail");
                ProfileCardTelemetry.Tag(auditSpan, "pc.class_id", basicObject.ClassId.ToString());
                HasAuditTrailResponse? response = null;
                try
                {
                    response = await postData.PostDataObject("Datamodel/HasAuditTrail", StateProvider.GetHttpClient(), requestModel, typeof(HasAuditTrailRequest), options);
                    ProfileCardTelemetry.Finish(auditSpan, SpanStatus.Ok);
                }
                catch (Exception ex)
                {
                    ProfileCardTelemetry.Finish(auditSpan, ex);
                    ProfileCardTelemetry.Capture(ex, "ProfileCard.HasAuditTrail", basicObject.ClassId, basicObject.ObjectId);
                    // A failed request is finished and captured in telemetry, then rethrown.
                    // _canAuditTrail stays false and no re-render is requested.
                    throw;
                }

                if (response != null)
                {
                    if (response.HasAuditTrail == true)
                    {
                        _canAuditTrail = true;
                    }
                }

                // Rendering goes through InvokeAsync because the continuation after the HTTP call
                // may not be on the renderer's context.
                await InvokeAsync(() => StateHasChanged());
            }
        }

        /// <summary>
        /// The hover helper is initialised with the JS runtime before the base lifecycle runs, so
        /// it is ready before the card's first render.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            await HoverComponent.Initialize(Js);
            await base.OnInitializedAsync();
        }

        /// <summary>
        /// A drop from a page is forwarded only when the parent bound ColumnDropped. DisposeAsync
        /// resets the callback so later drops are dropped silently.
        /// </summary>
        private async Task ColumnDroppedAsync(ColumnDroppedEventArgs args)
        {
            if (ColumnDropped.HasDelegate)
                await ColumnDropped.InvokeAsync(args);
        }

        /// <summary>
        /// Reverses RegisterProfileCardModelAsync and also works on a model that was never
        /// registered: removing a handler that is absent does nothing, and the callback lookup
        /// simply misses. Dialogs are cleared only if they still point at this exact model, so a
        /// dialog already moved to a newer model keeps it.
        /// </summary>
        private async Task UnRegisterProfileCardModelAsync(ProfileCardModel model)
        {
            model.PropertyChanged -= ProfileCardModel_PropertyChanged;
            model.EnteredUpdateMode -= ProfileCardModel_EnteredUpdateMode;
            model.DoubleClicked -= DoubleClick;

            // The key stored for the model is the only record of its script callback, so removing
            // it here also marks the model as unregistered.
            if (_executeScriptOkKeys.TryGetValue(model, out var key))
            {
                await SeltavanClient!.UnRegisterCallBackMethod(key);
                _executeScriptOkKeys.Remove(model);
            }

            if (_addObjectWindow is not null && _addObjectWindow.ProfileCardModel is not null && ReferenceEquals(_addObjectWindow.ProfileCardModel, model))
            {
                _addObjectWindow.ProfileCardModel = null;
            }

            if (_objectSelectionWindow is not null && _objectSelectionWindow.ProfileCardModel is not null && ReferenceEquals(_objectSelectionWindow.ProfileCardModel, model))
            {
                _objectSelectionWindow.ProfileCardModel = null;
            }

            if (_objectCartSelectionWindow is not null && _objectCartSelectionWindow.ProfileCardModel is not null && ReferenceEquals(_objectCartSelectionWindow.ProfileCardModel, model))
            {
                _objectCartSelectionWindow.ProfileCardModel = null;
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// The callback dictionary doubles as the "already registered" marker, so a model is never
        /// subscribed twice. Handlers are attached before the callback, and a failed callback
        /// registration rolls both back and rethrows.
        /// </summary>
        private async Task RegisterProfileCardModelAsync(ProfileCardModel model)
        {
            if (_isDisposing || _executeScriptOkKeys.ContainsKey(model)) return;

            model.PropertyChanged += ProfileCardModel_PropertyChanged;
            model.EnteredUpdateMode += ProfileCardModel_EnteredUpdateMode;
            model.DoubleClicked += DoubleClick;

            // The key includes the model's CallBackId, so each model gets its own callback entry.
            // ExecuteScriptOk also compares that id before acting.
            var key = "ExecuteScriptOk" + model.CallBackId;
            _executeScriptOkKeys.Add(model, key);
            try
            {
                await SeltavanClient!.RegisterCallBackMethod(key, ExecuteScriptOk);
            }
            catch
            {
                await UnRegisterProfileCardModelAsync(model);
                throw;
            }

            if (_isDisposing)
            {
                // Registration finished after disposal started: remove exactly what was added above.
                await SeltavanClient!.UnRegisterCallBackMethod(key);
                await UnRegisterProfileCardModelAsync(model);
            }
        }

        /// <summary>
        /// Recomputed by HasFlyout on every render and also set by RenderFlyoutPage.
        /// </summary>
        private bool _hasFlyout = false;
        /// <summary>
        /// The component's copy of the model's update-mode state. It drives SetUpdateMode's bar
        /// visibility and allows the focus pass after render.
        /// </summary>
        private bool _isInUpdateMode = false;

        /// <summary>
        /// Scans all card pages on every call, so a page that becomes a flyout page switches the
        /// layout on the next render.
        /// </summary>
        private bool HasFlyout()
        {
            _hasFlyout = false;

            if (ProfileCardModel != null)
            {
                for (int i = 0; i < ProfileCardModel.CardPages.Count; i++)
                {
                    if (ProfileCardModel.CardPages[i].IsFlyoutPage == true)
                    {
                        _hasFlyout = true;
                        break;
                    }
                }
            }

            return _hasFlyout;
        }

        /// <summary>
        /// The width is the rightmost control edge (Left + Width) over all flyout pages, plus 20px.
        /// For example, controls at Left 10 Width 300 and Left 200 Width 250 give 450, returned as
        /// "470px". Without a model or with no controls, the result is "50%".
        /// </summary>
        private string GetFlyoutWidth()
        {
            string returnValue = "50%";
            if (ProfileCardModel != null)
            {
                int width = 0;
                for (int i = 0; i < ProfileCardModel.CardPages.Count; i++)
                {
                    ProfileCardPageModel? cardPage = null;
                    cardPage = ProfileCardModel.CardPages[i];

                    if (cardPage.IsFlyoutPage == true)
                    {
                        for (int j = 0; j < cardPage.ProfileCardPage.Controls.Count; j++)
                        {
                            var w = cardPage.ProfileCardPage.Controls[j].Left + cardPage.ProfileCardPage.Controls[j].Width;
                            if (width < w)
                            {
                                width = w;
                            }
                        }
                    }
                }

                if (width > 0)
                {
                    returnValue = (width + 20).ToString() + "px";
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Callback invoked by the script client with a JSON result. A message is handled only if
        /// its CallBackId matches the current main model, so results for a replaced model are
        /// ignored. The return value is always an empty string.
        /// </summary>
        private async Task<string> ExecuteScriptOk(string sender, string showMessageBoxMessage)
        {
            // The message is deserialized off the renderer thread with the Seltavan type converter.
            var result = await Task.Run(() =>
            {
                JsonSerializerOptions options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    Converters = { new PririDex.Common.Objects.Seltavan.TypeConverter() }
                };
                ExecuteScriptResultMessage? message = System.Text.Json.JsonSerializer.Deserialize<ExecuteScriptResultMessage>(showMessageBoxMessage, options);
                return message;
            });

            if (result != null && _profileCardModel != null && result.CallBackId == _profileCardModel.CallBackId)
            {
                var basicObject = _profileCardModel.GetBasicObject();
                // The "SENDER" key marks a result meant to resume a pending lookup. When it is
                // present and the object holds a sender of the matching delegate type, that
                // delegate is cleared and then awaited with the deserialized LookupControl.
                var i = result.Keys.IndexOf("SENDER");
                if (basicObject != null && i >= 0)
                {
                    if (basicObject.GetSender() is Func<LookupControl, Task> t)
                    {
                        basicObject.ClearSender(t);
                        // A Values list shorter than Keys, or an empty value, produces a default
                        // LookupControl instead of failing.
                        var data = i < result.Values.Count ? result.Values[i] : string.Empty;
                        var lookupControl = !string.IsNullOrEmpty(data) ? System.Text.Json.JsonSerializer.Deserialize<LookupControl>(data) ?? new LookupControl() : new LookupControl();
                        await t(lookupControl);
                    }
                    else
                    {
                        // With no resumable sender, the object data is reloaded on the next
                        // after-render pass, via _getObjectData, rather than here in the callback.
                        _getObjectData = true;
                    }
                }
                else
                {
                    _getObjectData = true;
                }

                await InvokeAsync(StateHasChanged);
            }

            return "";
        }

        /// <summary>
        /// Loads the definition for classId, swaps in a new main model if the class differs, then
        /// resolves and loads the link card for linkedClassId. Returns the fetched definition,
        /// which may be null. If the current model is in update mode and storing fails, nothing is
        /// swapped and the current model's definition is returned.
        /// </summary>
        public async Task<Common.Objects.ProfileCard.ProfileCard?> SetProfileCardAsync(int classId, int linkedClassId = -1)
        {
            var setTx = ProfileCardTelemetry.StartOperation("profilecard.set", "ui.load", $"class {classId}");
            ProfileCardTelemetry.Tag(setTx, "pc.class_id", classId.ToString());
            if (linkedClassId > 0)
                ProfileCardTelemetry.Tag(setTx, "pc.linked_class_id", linkedClassId.ToString());
            try
            {
            ClassManager cm = StateProvider.GetClassManager();
            var fetchSpan = ProfileCardTelemetry.StartChild("profilecard.fetch_definition", $"class {classId}");
            // The definition is fetched before any model is touched, so a class lookup failure
            // below leaves the card empty rather than showing the old class.
            var pc = await GetProfileCard(StateProvider.GetTokenId(), classId);
            ProfileCardTelemetry.Tag(fetchSpan, "pc.found", (pc != null).ToString());
            ProfileCardTelemetry.Finish(fetchSpan, pc != null ? SpanStatus.Ok : SpanStatus.NotFound);

            if (ProfileCardModel == null || ProfileCardModel.ClassId != classId)
            {
                // Leaving an object that is being edited first tries to store it. A false result
                // cancels the switch, so unsaved edits are not discarded by loading another class.
                if (ProfileCardModel?.IsInUpdateMode == true)
                {
                    if (await ProfileCardModel.StoreObjectDataAsync(false) == false)
                    {
                        return ProfileCardModel.ProfileCard;
                    }
                }

                // The link model is cleared before the main model, so the old link is detached and
                // disposed while its main model is still current.
                SetLinkProfileCardModel(null);
                LinkClassId = -1;
                SetProfileCardModel(null);
                if (pc != null && cm != null)
                {
                    var c = await cm.GetClassAsync(classId);
                    if (c != null)
                    {
                        var model = new ProfileCardModel(StateProvider, cm, pc, SeltavanClient!, Bom, c.Id);
                        SetProfileCardModel(model);
                        ClassId = c.Id;
                    }
                }
            }

            // Example: current class 10 with SuperClassId 5, linked class 20, and a LINK2FORMS
            // combination with Parent 5, Child 20 and LinkClassId 30. The first branch matches, so
            // the link card of class 30 is loaded. A LINK combination must match child classId and
            // parent linkedClassId exactly, without superclasses.
            if (linkedClassId > 0 && cm != null)
            {
                var currentClass = await cm.GetClassAsync(classId);
                var linkClass = await cm.GetClassAsync(linkedClassId);

                int lnkClassId = -1;
                // The LinkClassId could belong to a parent, so we have to check it
                if (currentClass != null && linkClass != null)
                {
                    foreach (var linkCombination in currentClass.LinkCombinations)
                    {
                        if (linkCombination.ClassType == ClassType.LINK
                            && linkCombination.ChildClassId == classId
                            && linkCombination.ParentClassId == linkedClassId)
                        {
                            lnkClassId = linkCombination.LinkClassId;
                            break;
                        }
                        else if (linkCombination.ClassType == ClassType.LINK2FORMS)
                        {
                            if (linkCombination.ParentClassId == currentClass.Id ||
                                linkCombination.ParentClassId == currentClass.SuperClassId)
                            {
                                if (linkCombination.ChildClassId == linkClass.Id ||
                                    linkCombination.ChildClassId == linkClass.SuperClassId)
                                {
                                    lnkClassId = linkCombination.LinkClassId;
                                    break;
                                }
                            }
                            else if (linkCombination.ChildClassId == currentClass.Id ||
                                linkCombination.ChildClassId == currentClass.SuperClassId)
                            {
                                if (linkCombination.ParentClassId == linkClass.Id ||
                                    linkCombination.ParentClassId == linkClass.SuperClassId)
                                {
                                    lnkClassId = linkCombination.LinkClassId;
                                    break;
                                }
                            }
                        }
                    }
                }

                if (lnkClassId > 0)
                {
                    // An already loaded link model of the same class is kept, so edits on it are
                    // not lost when the same link is requested again.
                    if (LinkProfileCardModel == null
                        || LinkProfileCardModel.ClassId != lnkClassId)
                    {
                        Class? c = await cm.GetClassAsync(lnkClassId);
                        if (c != null)
                        {
                            var linkPc = await GetProfileCard(StateProvider.GetTokenId(), lnkClassId);
                            if (linkPc != null)
                            {
                                var linkModel = new ProfileCardModel(StateProvider, cm, linkPc, SeltavanClient!, Bom, c.Id);
                                SetLinkProfileCardModel(linkModel);
                                LinkClassId = c.Id;
                            }
                        }
                    }
                }
                else
                {
                    // No matching combination: the link model and LinkClassId are cleared.
                    SetLinkProfileCardModel(null);
                    LinkClassId = -1;
                }
            }
            else
            {
                SetLinkProfileCardModel(null);
                LinkClassId = -1;
            }

            // This value is returned even when the main model was kept, because the class was
            // unchanged, or not built, because the class lookup failed.
            return pc;
            }
            catch (Exception ex)
            {
                ProfileCardTelemetry.Finish(setTx, ex);
                ProfileCardTelemetry.Capture(ex, "SetProfileCardAsync", classId);
                throw;
            }
            finally
            {
                ProfileCardTelemetry.Finish(setTx, SpanStatus.Ok);
            }
        }

        [Parameter] public int ClassId { get; set; }

        [Parameter] public int LinkClassId { get; set; } = -1;

        [Parameter] public int LinkObjectId { get; set; } = -1;

        /// <summary>
        /// -1 means "no object". DisplayObjectData then falls back to the ids held by the model.
        /// </summary>
        [Parameter] public int ObjectId { get; set; } = -1;


        /// <summary>
        /// <para>This Property Indicates if the OK/Cancel-Buttons should be shown on update mode</para>
        /// <para>Default: true</para>
        /// </summary>
        public bool ShowOkCancelButtonsOnUpdate { get; set; } = true;


        /// <summary>
        /// Shows or hides the overlay (if any).
        /// </summary>
        private string OverlayDisplay { get; set; } = "none";

        private string ControlBarClass { get; set; } = "pc-control-hidden";
        private string TabStripClass { get; set; } = "tts-control-hidden";
        private string ControlBarHeight { get; set; } = "0px";

        /// <summary>
        /// Each icon name in the image list is cached at 16, 24, 32 and 48 pixels, so three icons
        /// produce twelve requests. Lookup icons are cached only at 16 pixels and only when both an
        /// icon name and a key exist and the lookup has a class id. All requests start first and
        /// are awaited together with a seven-day lifetime, so one failure faults the whole call.
        /// </summary>
        private static async Task CacheProfileCardImages(IImageCacheService imgCache, IAccountManagement stateProvider, Common.Objects.ProfileCard.ProfileCard? profileCard)
        {
            // Diese Methode cached alle Bilder die in einer Profilekarte verlinkt sind.
            // Diese Methode wird nur in den "Static Overloads" benutzt um die Bilder beim Vorladen,
            // die für die ProfileCard benötigt werden schon mit zu cachen

            if (profileCard?.ImageCache == null || imgCache is null) return;

            var tasks = new List<Task>();

            if (profileCard.ImageCache.Images != null && profileCard.ImageCache.Images.Count > 0)
            {
                foreach (var item in profileCard.ImageCache.Images)
                {
                    // cache standard-sized icons used by option lists
                    if (!String.IsNullOrEmpty(item.IconName))
                    {
                        string fileName = item.IconName;

                        foreach (int size in new[] { 16, 24, 32, 48 })
                        {
                            string url;
                            // Names ending in .ico, in any case, go through GetImageUrl, and all
                            // other files through GetSpecialImageUrl.
                            if (fileName.ToUpper().EndsWith(".ICO"))
                                url = NavBar.MenuLoader.GetImageUrl(null, stateProvider, size, fileName);
                            else
                                url = NavBar.MenuLoader.GetSpecialImageUrl(null, stateProvider, size, fileName);

                            tasks.Add(imgCache.EnsureCachedAsync(url, TimeSpan.FromDays(7)));
                        }
                    }
                }
            }

            if (profileCard.ImageCache.Lookups != null && profileCard.ImageCache.Lookups.Count > 0)
            {
                foreach (var lookup in profileCard.ImageCache.Lookups)
                {
                    if (lookup.ImageCacheItems != null)
                    {
                        foreach (var item in lookup.ImageCacheItems)
                        {
                            // cache standard-sized icons for lookup
                            if (!String.IsNullOrEmpty(item.IconName) && !String.IsNullOrEmpty(item.Key))
                            {
                                if (lookup.LookupClassId.HasValue)
                                {
                                    var url = NavBar.MenuLoader.GetLookupImageUrl(null, stateProvider, 16, lookup.LookupClassId.Value, true, item.Key);
                                    tasks.Add(imgCache.EnsureCachedAsync(url, TimeSpan.FromDays(7)));
                                }
                            }
                        }
                    }
                }
            }

            await Task.WhenAll(tasks);
        }


        /// <summary>
        /// Delegates to the static overload using the injected StateProvider; the token argument is
        /// not read.
        /// </summary>
        private async Task<Common.Objects.ProfileCard.ProfileCard?> GetProfileCard(string token, int classId)
        {
            return await GetProfileCard(StateProvider, classId);
        }

        /// <summary>
        /// Mobile devices try the "Mobile" card, then "Mobile (Standard)", then "Standard",
        /// stopping at the first one found. Other devices request only "Standard" and get null if
        /// it does not exist.
        /// </summary>
        public static async Task<Common.Objects.ProfileCard.ProfileCard?> GetProfileCard(IAccountManagement stateProvider, int classId)
        {
            Common.Objects.ProfileCard.ProfileCard? result = null;
            string pcMode = "Standard";
            if (stateProvider.IsMobileDevice)
            {
                pcMode = "Mobile";
            }

            result = await GetProfileCard(stateProvider, classId, pcMode);

            if (result == null && stateProvider.IsMobileDevice)
            {
                result = await GetProfileCard(stateProvider, classId, "Mobile (Standard)");

                if (result == null && stateProvider.IsMobileDevice)
                {
                    result = await GetProfileCard(stateProvider, classId, "Standard");
                }
            }

            return result;
        }

        public static async Task<Common.Objects.ProfileCard.ProfileCard?> GetProfileCard(IAccountManagement stateProvider, int classId, string pcMode)
        {
            // The fetch is cached under "ProfileCard_{mode}_{classId}", so each card mode of a
            // class has its own entry. The literal {Version} token stays in the path for
            // FetchDataObjectGet to handle.
            string currentPath = "ProfileCard_" + pcMode + "_" + classId.ToString();
            string path = "Datamodel/ProfileCard/" + classId.ToString();
            path += "?token=" + stateProvider.GetTokenId();
            path += "&classId=" + classId.ToString();
            path += "&cardName=" + pcMode;
            // Only this overload sends removeGroups=1. The image-cache overload below requests the
            // card without it.
            path += "&Version={Version}";
            path += "&removeGroups=1";

            var result = await new FetchData<Common.Objects.ProfileCard.ProfileCard>(currentPath).FetchDataObjectGet(path, stateProvider.GetLocalStorage()!, stateProvider.GetHttpClient()!);

            // Wir cachen alle Bilder, auch die welche nur in der ProfileCard verlinkt sind
            await CacheProfileCardImages(stateProvider.GetImageCacheService(), stateProvider, result);

            return result;
        }

        /// <summary>
        /// mobileOnly forces the "Mobile" card even on a desktop. The fallback chain runs only on
        /// mobile devices, so a desktop with mobileOnly and no mobile card gets null.
        /// </summary>
        public static async Task<Common.Objects.ProfileCard.ProfileCard?> GetProfileCard(IImageCacheService imgCache, IAccountManagement stateProvider, int classId, bool mobileOnly = false)
        {
            Common.Objects.ProfileCard.ProfileCard? result = null;
            string pcMode = "Standard";
            if (stateProvider.IsMobileDevice)
            {
                pcMode = "Mobile";
            }

            if (mobileOnly)
            {
                pcMode = "Mobile";
            }

            result = await GetProfileCard(imgCache, stateProvider, classId, pcMode);

            if (result == null && stateProvider.IsMobileDevice)
            {
                result = await GetProfileCard(imgCache, stateProvider, classId, "Mobile (Standard)");

                if (result == null && stateProvider.IsMobileDevice)
                {
                    result = await GetProfileCard(imgCache, stateProvider, classId, "Standard");
                }
            }

            return result;
        }

        /// <summary>
        /// Same request as the overload without an image cache, except that removeGroups is not
        /// sent and the images are cached through the given service.
        /// </summary>
        public static async Task<Common.Objects.ProfileCard.ProfileCard?> GetProfileCard(IImageCacheService imgCache, IAccountManagement stateProvider, int classId, string pcMode)
        {
            string currentPath = "ProfileCard_" + pcMode + "_" + classId.ToString();
            string path = "Datamodel/ProfileCard/" + classId.ToString();
            path += "?token=" + stateProvider.GetTokenId();
            path += "&classId=" + classId.ToString();
            path += "&cardName=" + pcMode;
            path += "&Version={Version}";

            var result = await new FetchData<Common.Objects.ProfileCard.ProfileCard>(currentPath).FetchDataObjectGet(path, stateProvider.GetLocalStorage()!, stateProvider.GetHttpClient()!);
            await CacheProfileCardImages(imgCache, stateProvider, result);

            return result;
        }

        #region subscribtion handling

        /// <summary>
        /// The event may be raised off the renderer, so the work is moved to the dispatcher. The
        /// model must still be in update mode when it runs. The bar is shown without an extra
        /// render, a focus pass is flagged, and the card re-renders once.
        /// </summary>
        private void ProfileCardModel_EnteredUpdateMode(object? sender, EventArgs e)
        {
            _ = InvokeAsync(() =>
            {
                if (!_isDisposing && sender is ProfileCardModel model && model.IsInUpdateMode)
                {
                    _isInUpdateMode = true;
                    SetUpdateMode(false);
                    _focusFirstPending = true;
                    StateHasChanged();
                }
            });
        }

        private void ProfileCardModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (ProfileCardModel == null) return;

            // The sender is preferred, so events from the link model are read from the link model.
            // Without a typed sender, the main model is used.
            var model = sender as ProfileCardModel ?? ProfileCardModel;

            // Script activity changes arrive from script execution, so the re-render is marshalled
            // onto the renderer.
            if (e.PropertyName == nameof(ProfileCardModel.PageScriptActivity))
            {
                _ = InvokeAsync(StateHasChanged);
            }
            else if (!String.IsNullOrWhiteSpace(e.PropertyName) && e.PropertyName == nameof(ProfileCardModel.IsInUpdateMode))
            {
                _isInUpdateMode = model.IsInUpdateMode;
                SetUpdateMode(true);
            }
            else if (!String.IsNullOrWhiteSpace(e.PropertyName) && e.PropertyName == nameof(ProfileCardModel.ObjectId))
            {
                StateHasChanged();
            }
            else if (!string.IsNullOrWhiteSpace(e.PropertyName) && e.PropertyName == nameof(ProfileCardModel.ActiveTabPage))
            {
                // A link model reports its own local index. It is offset by the rendered main
                // pages, so 1 from the link with 3 rendered main pages selects combined index 4.
                int renderedIndex = model.ActiveTabPage;
                if (ReferenceEquals(model, LinkProfileCardModel) && ProfileCardModel is not null)
                    renderedIndex += ProfileCardTabIndexMapper.CountRendered(ProfileCardModel.CardPages);

                ActiveTabPage = renderedIndex;
                StateHasChanged();
            }
            else if (!string.IsNullOrWhiteSpace(e.PropertyName) && e.PropertyName == nameof(ProfileCardModel.VisibleTabsVersion))
            {
                // Visibility changes are deferred to the dispatcher, so EnsureActiveTabVisible
                // reads the final IsRendered flags of all pages.
                _ = InvokeAsync(() =>
                {
                    EnsureActiveTabVisible();
                    StateHasChanged();
                });
            }
            else if (!String.IsNullOrWhiteSpace(e.PropertyName) && e.PropertyName == nameof(ProfileCardModel.IsRequired))
            {
                StateHasChanged();
            }
            else if (!String.IsNullOrWhiteSpace(e.PropertyName) && e.PropertyName == nameof(ProfileCardModel.IsSaving))
            {
                // The flag is captured now, so the queued work acts on the state reported by this
                // event even if the save has ended before it runs.
                bool saving = model.IsSaving;
                _ = InvokeAsync(async () =>
                {
                    // Move the focus away from the controls as soon as the save begins.
                    if (saving) await ReleaseFocusForSaveAsync();
                    StateHasChanged();
                });
            }
        }

        /// <summary>
        /// Asks the focus script to move focus out of the card. It does nothing while disposing or
        /// before the module has loaded, and errors are logged only if the card is still alive.
        /// </summary>
        private async Task ReleaseFocusForSaveAsync()
        {
            if (_focusModule is null || _isDisposing) return;

            try
            {
                await _focusModule.InvokeVoidAsync("releaseFocusForSave", dropZoneElement);
            }
            catch (Exception ex)
            {
                if (!_isDisposing) Logger.LogError("ProfileCard could not release focus for the save", ex);
            }
        }

        #endregion
        #region flyout

        private void HideOverlay()
        {
            ShowOverlay(false);
        }

        /// <summary>
        /// Persists only when the visibility actually changes, but always re-renders, so
        /// OverlayDisplay reaches the generated CSS.
        /// </summary>
        private void ShowOverlay(bool show)
        {
            var changed = showOverlay != show;
            showOverlay = show;
            OverlayDisplay = show ? "block" : "none";
            if (changed)
                PersistFlyoutState();
            StateHasChanged();
        }

        // ---- flyout width / collapsed persistence (per view, per class tab) ----

        private ProfileCardFlyoutPersistentState? _flyoutState;
        /// <summary>
        /// View whose stored state _flyoutState holds. A different ViewName forces a reload from
        /// the store.
        /// </summary>
        private string? _flyoutStateViewName;
        /// <summary>
        /// Class whose stored state has already been applied. It prevents a re-apply from
        /// overwriting the user's changes for the same class.
        /// </summary>
        private int _flyoutAppliedClassId;

        private TelerikSplitter? _flyoutSplitter;
        /// <summary>
        /// Width of the flyout pane in pixels from persistence or dragging; 0 means "use the
        /// computed default".
        /// </summary>
        private int _flyoutWidthPx;

        // Only a positive pixel width is ever used; anything else falls back to the default.
        private string GetFlyoutPaneSize()
        {
            // Example: a dragged width of 412 gives "412px". A value of 0 falls back to
            // GetFlyoutWidth, such as "470px" or "50%".
            if (_flyoutWidthPx > 0)
                return _flyoutWidthPx.ToString() + "px";
            return GetFlyoutWidth();
        }
        // Reads the splitter state after a collapse, expand or resize so the toggle or a dragged
        // width reaches the backing fields and the overlay display; then persists it.
        private void OnFlyoutSplitterChanged()
        {
            try
            {
                var state = _flyoutSplitter?.GetState();
                var panes = state?.Panes;
                // The flyout is always the second pane, so a state with fewer than two panes
                // changes nothing.
                if (panes != null && panes.Count > 1)
                {
                    var flyoutPane = panes[1];
                    showOverlay = !flyoutPane.Collapsed;
                    OverlayDisplay = showOverlay ? "block" : "none";

                    // Only pixel sizes are accepted and parsed with the invariant culture:
                    // "412.6px" becomes 413. A percentage size leaves the stored width unchanged.
                    if (flyoutPane.Size is not null
                        && flyoutPane.Size.EndsWith("px", StringComparison.OrdinalIgnoreCase)
                        && double.TryParse(flyoutPane.Size[..^2], NumberStyles.Any, CultureInfo.InvariantCulture, out var dragged)
                        && dragged > 0)
                        _flyoutWidthPx = (int)Math.Round(dragged);
                }
            }
            catch
            {
                // ignore — the state is simply not updated this round
            }
            // This runs even when reading the state failed, so the last known values are written
            // again.
            PersistFlyoutState();
        }

        /// <summary>
        /// Loads the stored state once per view name and applies it once per class. A class without
        /// an entry opens with the flyout collapsed and the default width. Without a view name or a
        /// positive class id, nothing changes.
        /// </summary>
        private async Task ApplyPersistedFlyoutStateAsync(ProfileCardModel model)
        {
            if (string.IsNullOrWhiteSpace(ViewName) || model is null)
                return;

            var classId = model.ClassId;
            if (classId <= 0)
                return;

            if (_flyoutStateViewName != ViewName)
            {
                _flyoutState = await ProfileCardFlyoutStateStore.LoadAsync(StateProvider, ViewName);
                _flyoutStateViewName = ViewName;
                _flyoutAppliedClassId = 0;
            }

            if (_flyoutAppliedClassId == classId)
                return;

            _flyoutAppliedClassId = classId;
            // The width is cleared before the lookup, so a class without a stored width does not
            // inherit the previous class's dragged width.
            _flyoutWidthPx = 0;

            if (_flyoutState != null && _flyoutState.Entries.TryGetValue(classId, out var entry))
            {
                showOverlay = !entry.Collapsed;
                _flyoutWidthPx = entry.WidthPx;
            }
            else
            {
                showOverlay = false;
            }

            OverlayDisplay = showOverlay ? "block" : "none";
        }

        /// <summary>
        /// Writes the current collapsed flag and width for the main model's class into the
        /// in-memory state and saves it without awaiting. Marking the class as applied keeps a
        /// later ApplyPersistedFlyoutStateAsync for the same class from replacing what the user
        /// just set.
        /// </summary>
        private void PersistFlyoutState()
        {
            var view = ViewName;
            var classId = ProfileCardModel?.ClassId ?? 0;
            if (string.IsNullOrWhiteSpace(view) || classId <= 0)
                return;

            _flyoutState ??= new ProfileCardFlyoutPersistentState();
            _flyoutState.Entries[classId] = new ProfileCardFlyoutEntry
            {
                Collapsed = !showOverlay,
                WidthPx = _flyoutWidthPx,
            };

            _flyoutStateViewName = view;
            _flyoutAppliedClassId = classId;
            _ = ProfileCardFlyoutStateStore.SaveAsync(StateProvider, view, _flyoutState);
        }
        #endregion
        public string Token { get; set; } = String.Empty;
        /// <summary>
        /// Key under which the flyout state is stored. A blank view name turns persistence off in
        /// both directions.
        /// </summary>
        [Parameter] public string ViewName { get; set; } = null!;
        public TelerikTabStrip? TabRef { get; set; }

        /// <summary>
        /// Can be called from any thread, because the render request is marshalled through
        /// InvokeAsync.
        /// </summary>
        public async Task UpdateProfileCardAsync()
        {
            await InvokeAsync(() => StateHasChanged());
        }

        /// <summary>
        /// Records the currently focused control so the next update-mode focus pass can return to it.
        /// </summary>
        public async Task PrepareUpdateFocusAsync(bool preserveFocusedControl)
        {
            // Without preserveFocusedControl, or before the focus module loads, the preference is
            // cleared, so the next focus pass goes to the first control. The id is used once, by
            // the focusFirst call in OnAfterRenderAsync.
            _preferredFocusControlId = preserveFocusedControl && _focusModule is not null
                ? await _focusModule.InvokeAsync<string?>("getFocusedControlId", dropZoneElement)
                : null;
        }

        /// <summary>
        /// A double-click outside update mode runs the std.UpdateObject command. In update mode it
        /// is ignored.
        /// </summary>
        private async Task DoubleClick(object? sender, ControlValueModel e)
        {
            if (ProfileCardModel is not null && ProfileCardModel.IsInUpdateMode == false)
            {
                await StateProvider.ExecuteCommandAsync(this, new ExecuteScriptArgs() { Command = "std.UpdateObject", Script = string.Empty });
            }
        }

        public async Task StoreObject() => await OnAcceptClickHandler(null);

        public async Task CancelObject () => await OnCancelClickHandler(null);

        /// <summary>
        /// TryBeginSave returns a scope for this save. A null scope on an existing model means a
        /// save is already running, so the click is dropped, and the finally block always releases
        /// the scope.
        /// </summary>
        private async Task OnAcceptClickHandler(MouseEventArgs? e)
        {
            var saveModel = ProfileCardModel;
            var saveScope = saveModel?.TryBeginSave();
            try
            {
            if (saveModel is not null && saveScope is null)
                return;

            if (ProfileCardModel != null && ProfileCardModel.ObjDataModel != null)
            {
                // A true result stops the save and shows message 53. A false result continues with
                // the script check and the store, and the store happens only in update mode.
                var tempResult = await ProfileCardModel.ObjDataModel.CheckRequiredFields();
                if (!tempResult)
                {
                    if (ProfileCardModel != null && ProfileCardModel.IsInUpdateMode == true)
                    {
                        JsonSerializerOptions options;
                        options = StandardSerializerOptions.GetOptions();
                        CheckClassScriptRequest requestModelBody = new CheckClassScriptRequest();
                        requestModelBody.ClassId = ProfileCardModel.ClassId;
                        // Existing objects (ObjectId > 0) are checked for AfterUpdate scripts and
                        // new ones for AfterCreate, and this check is sent before the data is
                        // stored.
                        requestModelBody.EventTypes = ProfileCardModel.ObjectId > 0 ? new[] { "AfterUpdate" } : new[] { "AfterCreate" };
                        string json = System.Text.Json.JsonSerializer.Serialize(requestModelBody, options);
                        await BacopHelper.SendMessage(StateProvider, SeltavanClient!, "CheckScriptMethods", json, string.Empty, false);
                        await saveModel!.StoreObjectDataAsync(saveScope);
                    }
                }
                else
                {
                    // Message 53 is also shown when the model has no ObjDataModel at all, so there
                    // is nothing to validate or store.
                    if (StateProvider.GetMessageBoxHandler() is SmMessageBox messageBox)
                    {
                        await messageBox.ShowMessageBoxAsync(53, MessageType.Warning, MessageBoxButtons.OK);
                    }

                    await InvokeAsync(() => StateHasChanged());
                }
            }
            else if (ProfileCardModel != null)
            {
                if (StateProvider.GetMessageBoxHandler() is SmMessageBox messageBox)
                {
                    await messageBox.ShowMessageBoxAsync(53, MessageType.Warning, MessageBoxButtons.OK);
                }
            }
            }
            finally
            {
                saveScope?.Dispose();
            }
        }

        /// <summary>
        /// Posts to Datamodel/PrepareAuditTrail for the edited object. When the response names a
        /// view, that view is opened with the command "execview:" plus its name, and the update
        /// mode of this card is then cancelled.
        /// </summary>
        private async Task RequestAuditTrail(MouseEventArgs? e)
        {
            if (ProfileCardModel is not null && ProfileCardModel.IsInUpdateMode && ProfileCardModel.ObjDataModel != null)
            {
                var basicObject = _profileCardModel?.GetBasicObject();
                if (basicObject is not null)
                {
                    PostData<HasAuditTrailResponse> postData = new PostData<HasAuditTrailResponse>(StateProvider);

                    var requestModel = new HasAuditTrailRequest()
                    {
                        Token = StateProvider.GetTokenId(),
                        ClassId = basicObject.ClassId,
                        ObjectId = basicObject.ObjectId,
                    };
                    JsonSerializerOptions options = StandardSerializerOptions.GetOptions();

                    var auditSpan = ProfileCardTelemetry.StartChild("profilecard.audit_trail", "PrepareAuditTrail");
                    ProfileCardTelemetry.Tag(auditSpan, "pc.class_id", basicObject.ClassId.ToString());
                    HasAuditTrailResponse? response = null;
                    try
                    {
                        response = await postData.PostDataObject("Datamodel/PrepareAuditTrail", StateProvider.GetHttpClient(), requestModel, typeof(HasAuditTrailRequest), options);
                        ProfileCardTelemetry.Finish(auditSpan, SpanStatus.Ok);
                    }
                    catch (Exception ex)
                    {
                        ProfileCardTelemetry.Finish(auditSpan, ex);
                        ProfileCardTelemetry.Capture(ex, "ProfileCard.PrepareAuditTrail", basicObject.ClassId, basicObject.ObjectId);
                        throw;
                    }

                    if (response != null)
                    {
                        if (response.Request != null && !string.IsNullOrEmpty(response.Request.ViewName))
                        {
                            ExecuteScriptArgs execScript = new ExecuteScriptArgs()
                            {
                                Command = "execview:" + response.Request.ViewName
                            };
                            await StateProvider.ExecuteCommandAsync(execScript);
                            await OnCancelClickHandler(null);
                        }
                    }
                }
            }
        }

        private async Task OnCancelClickHandler(MouseEventArgs? e)
        {
            // Cancel is ignored during a save, so the bar cannot leave update mode while data is
            // being written.
            if (ProfileCardModel is not null && ProfileCardModel.IsSaving)
                return;

            if (ProfileCardModel != null && ProfileCardModel.IsInUpdateMode == true)
            {
                await ProfileCardModel.CancelUpdateModeAsync(false);
            }

            if (ProfileCardModel != null && ProfileCardModel.ObjDataModel != null)
            {
                // The required-field check is run again after cancelling; its result is not used
                // here.
                ProfileCardModel.ObjDataModel.CheckRequiredFields();
            }
        }

        /// <summary>
        /// Example: with ObjectId left at -1 and a model already showing object 42, the model's own
        /// class, object and link ids are reloaded. With ObjectId set, the component's ClassId,
        /// ObjectId, LinkClassId and LinkObjectId parameters are used instead.
        /// </summary>
        private async Task DisplayObjectData()
        {
            if (ProfileCardModel is not null)
            {
                if (ObjectId <= 0 && ProfileCardModel.ObjectId > 0)
                {
                    await ProfileCardModel.DisplayObjectDataAsync(ProfileCardModel.ClassId, ProfileCardModel.ObjectId,
                        ProfileCardModel.LinkedClassId, ProfileCardModel.LinkedObjectId);
                }
                else
                {
                    await ProfileCardModel.DisplayObjectDataAsync(ClassId, ObjectId,
                        LinkClassId, LinkObjectId);
                }
            }
        }

        /// <summary>
        /// The bar is visible only in update mode with ShowOkCancelButtonsOnUpdate true; the strip
        /// then takes calc(100% - 64px) so it and the bar fill the card. In every other case both
        /// use their hidden, full-height settings. stateChange chooses whether to re-render now or
        /// leave it to the caller.
        /// </summary>
        private void SetUpdateMode(bool stateChange)
        {
            if (_isInUpdateMode)
            {
                if (ShowOkCancelButtonsOnUpdate)
                {
                    ControlBarClass = "pc-control-visible";
                    ControlBarHeight = "64px";
                    TabStripClass = "tts-control-visible";
                }
                else
                {
                    ControlBarClass = "pc-control-hidden";
                    ControlBarHeight = "0px";
                    TabStripClass = "tts-control-hidden";
                }
            }
            else
            {
                ControlBarClass = "pc-control-hidden";
                ControlBarHeight = "0px";
                TabStripClass = "tts-control-hidden";
            }

            if (stateChange)
                StateHasChanged();
        }

        private void HandleCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            StateHasChanged();
        }

        /// <summary>
        /// Maps each registered model to its callback key. Presence of a model here is what
        /// RegisterProfileCardModelAsync treats as "already registered".
        /// </summary>
        private readonly Dictionary<ProfileCardModel, string> _executeScriptOkKeys = [];

        /// <summary>
        /// Formats all 32 bits as eight uppercase hex digits, alpha first: -16776961 (0xFF0000FF)
        /// gives "#FF0000FF".
        /// </summary>
        private string ColorFromArgb(int argbValue)
        {
            return $"#{argbValue:X8}";
        }

        /// <summary>
        /// Builds absolute positioning, size, z-order, colour and font for a control from its
        /// stored pixel values.
        /// </summary>
        private string GetStyle(PcControl control)
        {
            return $"position:absolute; top:{control.Top}px; left:{control.Left}px; z-index:{control.ZPos}; " +
                   $"width:{control.Width}px; height:{control.Height}px; " +
                   $"color:{ColorFromArgb(control.Color)}; font:{control.Font};";
        }

        /// <summary>
        /// Stops rendering and releases retained control models.
        /// </summary>
        public async Task StartDisposeAsync()
        {
            // Only the first call proceeds. Setting the flag first makes BuildRenderTree render
            // only the style and makes any in-flight registration undo itself.
            if (_isDisposing) return;
            _isDisposing = true;

            // Block async work before destroying the model(s) it reads.
            if (_addObjectWindow != null)
            {
                // The add-object window is stopped first, because its background work reads the
                // model that is cleared below; errors are ignored.
                try { await _addObjectWindow.StartDisposeAsync(); }
                catch { }
            }

            if (ProfileCardModel != null)
            {
                // The pages are copied to a list before the loop, because CardPages is cleared
                // afterwards. A failure on one page is swallowed, so the remaining pages are still
                // cleared.
                var pages = ProfileCardModel.CardPages.ToList();
                foreach (var page in pages)
                {
                    try
                    {
                        foreach (var control in page.Controls)
                            control.Disposed = true;

                        // Each page's controls are flagged Disposed, and one render plus a 1 ms
                        // yield run before their lists are cleared. Components therefore see the
                        // flag before their models disappear.
                        await InvokeAsync(() => StateHasChanged());
                        await Task.Delay(1);

                        page.ProfileCardPage.Controls.Clear();
                    }
                    catch { }
                }
                try { if (ProfileCardModel != null) ProfileCardModel.CardPages.Clear(); } catch { }
            }

            try { await InvokeAsync(() => StateHasChanged()); } catch { }
            await Task.Delay(1);
        }
        // No script callback may reach this component after Blazor disposes it.
        public async ValueTask DisposeAsync()
        {
            // The flag makes the method run once. It also sets _isDisposing, so asynchronous
            // callbacks still queued see the card as gone even if StartDisposeAsync never ran.
            if (_isDisposed) return;
            _isDisposed = true;
            _isDisposing = true;
            _focusFirstPending = false;
            ColumnDropped = default;

            // The keys are copied first, because UnRegisterProfileCardModelAsync removes entries
            // from the dictionary during the loop.
            foreach (var model in _executeScriptOkKeys.Keys.ToArray())
                await UnRegisterProfileCardModelAsync(model);

            // Always complete lifecycle cleanup, even if releasing the JS objects fails part way through.
            try
            {
                await ReleaseJsObjectsAsync();
            }
            finally
            {
                await DisposeOwnedWindowsAndModelsAsync();
            }
        }

        /// <summary>
        /// Each window reference is copied and nulled before disposal, so other code sees null at
        /// once. The model is detached before the window is disposed. The link model is released
        /// before the main model, and only when AllowDisposeModel permits it.
        /// </summary>
        private async Task DisposeOwnedWindowsAndModelsAsync()
        {
            var addObjectWindow = _addObjectWindow;
            _addObjectWindow = null;
            if (addObjectWindow is not null)
            {
                addObjectWindow.ProfileCardModel = null;
                await addObjectWindow.DisposeAsync();
            }

            var objectSelection = _objectSelectionWindow;
            _objectSelectionWindow = null;
            if (objectSelection is not null)
            {
                objectSelection.ProfileCardModel = null;
                await objectSelection.DisposeAsync();
            }

            var objectCartSelection = _objectCartSelectionWindow;
            _objectCartSelectionWindow = null;
            if (objectCartSelection is not null)
            {
                objectCartSelection.ProfileCardModel = null;
                await objectCartSelection.DisposeAsync();
            }

            // A ProfileCard can render a model owned by a cache/background operation. Release it
            // only when this component was explicitly allowed to own that model.
            if (LinkProfileCardModel is not null && AllowDisposeModel)
                SetLinkProfileCardModel(null!);

            // Clearing goes through SetProfileCardModel, so ApplyProfileCardModel queues the
            // unregistration and disposal of the old model on the dispatcher.
            if (ProfileCardModel is not null && AllowDisposeModel)
                SetProfileCardModel(null!);
        }

        /// <summary>
        /// The fields are nulled before any await, so a concurrent render or a second call cannot
        /// use references that are being released. Instances are released before the modules that
        /// created them.
        /// </summary>
        private async Task ReleaseJsObjectsAsync()
        {
            var focusInstance = _focusInstance;
            var focusModule = _focusModule;
            var instance = _dropZoneInstance;
            var module = _module;
            _focusInstance = null;
            _focusModule = null;
            _dropZoneInstance = null;
            _module = null;

            if (focusInstance is not null)
                await PririDex.SharedComponents.Core.JsInteropDisposer.DisposeInstanceAsync(focusInstance);
            if (focusModule is not null)
                await PririDex.SharedComponents.Core.JsInteropDisposer.DisposeReferenceAsync(focusModule);
            if (instance is not null)
                await PririDex.SharedComponents.Core.JsInteropDisposer.DisposeInstanceAsync(instance);
            if (module is not null)
                await PririDex.SharedComponents.Core.JsInteropDisposer.DisposeReferenceAsync(module);
        }

        private AddObjectWindow? _addObjectWindow;
        private ObjectSelection? _objectSelectionWindow;
        private ObjectCartSelection? _objectCartSelectionWindow;
        private bool _stackObjectSelectionAboveCart = false;

        #region InputFile and DropZone handling

        /// <summary>
        /// Module of dropZone.js, imported on the first render; _dropZoneInstance is the drop zone
        /// it creates for the container.
        /// </summary>
        private Microsoft.JSInterop.IJSObjectReference? _module;
        private Microsoft.JSInterop.IJSObjectReference? _dropZoneInstance;
        /// <summary>
        /// Module of profileCardFocus.js; _focusInstance is its per-card instance created with the
        /// container.
        /// </summary>
        private Microsoft.JSInterop.IJSObjectReference? _focusModule;
        private Microsoft.JSInterop.IJSObjectReference? _focusInstance;
        /// <summary>
        /// Requests one focus pass after the next render. It is set on entering update mode or when
        /// the tab changes during it.
        /// </summary>
        private bool _focusFirstPending;
        /// <summary>
        /// Control id recorded by PrepareUpdateFocusAsync that the next focus pass should return
        /// to. It is cleared once used.
        /// </summary>
        private string? _preferredFocusControlId;
        ElementReference dropZoneElement;
        InputFile inputFile = null!;
        #endregion
        /// <summary>
        /// Picked or dropped files go to the shared upload window, with a new GUID, the model, its
        /// basic object and the "ProfileCard" source tag. Without a model or an upload window, the
        /// files are ignored.
        /// </summary>
        private async Task OnChange(InputFileChangeEventArgs e)
        {
            if (_profileCardModel != null)
            {
                if (StateProvider.GetUploadWindow() is UploadWindow uploadWindow)
                {
                    await uploadWindow.ShowUploadWindowAsync(Guid.NewGuid().ToString(), e, _profileCardModel, _profileCardModel.GetBasicObject(), "ProfileCard");
                }
            }
        }

        /// <summary>
        /// On the first render, the focus module and the drop-zone module load separately, so a
        /// failure of one is logged and leaves the other working. Every render then re-points the
        /// dialogs at the current model, runs a pending object-data reload and a pending focus
        /// pass.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {

            // Attach JS interop only after the container has been rendered.
            if (firstRender)
            {
                try
                {
                    _focusModule = await Js.InvokeAsync<Microsoft.JSInterop.IJSObjectReference>(
                        "import", "./_content/PririDex.SharedComponents/profileCardFocus.js");
                    _focusInstance = await _focusModule.InvokeAsync<Microsoft.JSInterop.IJSObjectReference>(
                        "initialize", dropZoneElement);
                }
                catch (Exception ex)
                {
                    Logger.LogError("ProfileCard focus module failed to load", ex);
                }

                try
                {
                    _module = await Js.InvokeAsync<Microsoft.JSInterop.IJSObjectReference>("import", "./_content/PririDex.SharedComponents/dropZone.js");
                }
                catch (Exception ex)
                {
                    Logger.LogError("ProfileCard drop-zone module failed to load", ex);
                }

                // The drop zone needs the container, the hidden input's element and the module. If
                // creating it fails, the card works without drag and drop.
                if (inputFile is not null && _module is not null)
                {
                    try
                    {
                        _dropZoneInstance = await _module.InvokeAsync<Microsoft.JSInterop.IJSObjectReference>("initializeFileDropZone", null, dropZoneElement, inputFile.Element);
                    }
                    catch
                    {
                        // the card stays usable without the drop zone
                    }
                }

                // Disposal can finish while the imports above are awaited. The references just
                // created are then released here, since ReleaseJsObjectsAsync had nothing to
                // release when it ran.
                if (_isDisposed)
                {
                    await ReleaseJsObjectsAsync();
                    return;
                }
            }

            // A view can reuse this component root for a freshly built profile-card model.
            if (ProfileCardModel is not null && _addObjectWindow is not null
                && !ReferenceEquals(_addObjectWindow.ProfileCardModel, ProfileCardModel))
            {
                // Covers a model that was set after the dialog existed but without passing through
                // ApplyProfileCardModel's dialog wiring.
                _addObjectWindow.ProfileCardModel = ProfileCardModel;
            }

            if (ProfileCardModel is not null && _objectCartSelectionWindow is not null
                && !ReferenceEquals(_objectCartSelectionWindow.ProfileCardModel, ProfileCardModel))
            {
                _objectCartSelectionWindow.ProfileCardModel = ProfileCardModel;
            }

            // The flag is cleared before the await, so a render triggered by the reload does not
            // start a second reload.
            if (_getObjectData)
            {
                _getObjectData = false;
                await DisplayObjectData();
                await InvokeAsync(StateHasChanged);
            }

            // The pending flag is consumed even when the card is no longer in update mode. A stale
            // request therefore never moves focus later.
            if (_focusFirstPending && _focusModule is not null)
            {
                _focusFirstPending = false;
                string? preferredFocusControlId = _preferredFocusControlId;
                _preferredFocusControlId = null;

                try
                {
                    // Never steal focus after the card left edit mode.
                    if (!_isDisposing && _isInUpdateMode)
                        await _focusModule.InvokeVoidAsync("focusFirst", dropZoneElement, preferredFocusControlId);
                }
                catch (Exception ex)
                {
                    if (!_isDisposing) Logger.LogError("ProfileCard could not focus its first control", ex);
                }
            }
        }

        private async Task ButtonClicked(MouseEventArgs obj)
        {
        }

        private void AddObject_OnClose(PririDex.Common.Enum.DialogResult obj)
        {
        }
    }
}
