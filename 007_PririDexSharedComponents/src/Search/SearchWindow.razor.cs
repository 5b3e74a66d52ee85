/*
 * Shows a modal search dialog that loads the class list, lets the user pick a class, enter search
 * terms and optionally include document contents, then posts a full-text search and opens the
 * resulting view. ShowWindow drives the flow: it shows the window with a spinner, waits for all
 * classes to load, then switches to the class combo box and text boxes. A class preselection that
 * arrives before the combo box exists is parked in _onSelectClass and applied after the next
 * render. Search_Clicked builds the request from the captured child components, reports
 * "E$"-prefixed errors in a message box, or hides this window and asks the account service to open
 * the view.
 */
using BlazorBarcodeScanner.ZXing.JS;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using NCalc;
using PririDex.Common;
using PririDex.Common.BaCop;
using PririDex.Common.Dialog;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Identity;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Query;
using PririDex.Common.Requests;
using PririDex.Infrastructure.Data;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Grid;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Menu;
using PririDex.SharedComponents.Search;
using PririDex.SharedComponents.Services;
using PririDex.SharedComponents.Tree;
using PririDex.SharedComponents.Views;
using System;
using System.Threading.Tasks;
using System.Xml;

namespace PririDex.SharedComponents.Search
{
    /// <summary>
    /// Search a given class.
    /// </summary>
    public class SearchWindow : SeltavanComponentBase
    {
        /// <summary>
        /// Set by the reference capture on the modal window, so it is null until the first render
        /// has run and ShowWindow does nothing before then.
        /// </summary>
        private SmModalWindow BaseWindow;
        private SearchInfoWindow _SearchInfoWindow;
        /// <summary>
        /// Rendered only in the non-loading branch, so this stays null while IsLoading is true and
        /// Search_Clicked then does nothing.
        /// </summary>
        private SearchTextBoxCollection _textBoxCollection;
        [Inject] private IAccountManagement StateProvider { get; set; }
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

        #region Properties
        /// <summary>
        /// Starts true so the first display shows the spinner. It is set to false only after
        /// LoadAllClassesAsync reports success, and nothing here sets it back to true.
        /// </summary>
        private bool IsLoading {  get; set; } = true;
        /// <summary>
        /// Captured only once the loading branch is left, so it can still be null right after
        /// IsLoading turns false.
        /// </summary>
        private ClassComboBox _classComboBox;
        /// <summary>
        /// int.MinValue is the "nothing pending" marker; any value above zero is a class id still
        /// waiting to be selected in the combo box.
        /// </summary>
        private int _onSelectClass = int.MinValue;
        /// <summary>
        /// Controls whether the document-content checkbox is rendered; recomputed from the database
        /// setting on every ShowWindow call.
        /// </summary>
        bool _showSearchDocContent = true;
        /// <summary>
        /// Bound two ways to the checkbox; reset to false on each ShowWindow and read by
        /// Search_Clicked for both SearchDocumentContent and UseFulltext.
        /// </summary>
        private bool _searchDocContent = false;
        #endregion
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "span");
            __builder.AddAttribute(1, "id", Id);
            __builder.AddAttribute(2, "class", "Sm-SearchWindow");
            __builder.OpenComponent<SmModalWindow>(3);
            __builder.AddComponentParameter(4, "WindowTitle", (object)"Suchen - Dialog");
            __builder.AddComponentParameter(5, "WindowIcon", (object)"document_find.ico");
            __builder.AddComponentParameter(6, "AllowCloseWindow", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
            __builder.AddComponentParameter(7, "Width", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(400));
            __builder.AddAttribute(8, "WindowContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenElement(9, "div");
                // The content height subtracts 40px, which matches the fixed 40px height of the
                // button bar below it, so the two fill the window without overflow.
                __builder2.AddAttribute(10, "style", (BaseWindow?.MobileMode ?? false ? "width: calc(100% - 2px);" : "width: 100%;") + "   height: calc(100% - 40px);");
                if (IsLoading)
                {
                    __builder2.OpenComponent<MudBlazor.MudProgressCircular>(11);
                    __builder2.AddComponentParameter(12, "Color", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Color>(MudBlazor.Color.Primary));
                    __builder2.AddComponentParameter(13, "Style", (object)"height:70px;width:70px;");
                    __builder2.AddComponentParameter(14, "Indeterminate", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(true));
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(15, "\r\n                        ");
                    __builder2.AddMarkupContent(16, "<p><strong style=\"color: var(--kendo-color-primary-on-surface, var(--mud-palette-primary));\">Klassen werden geladen.</strong></p>");
                }
                else
                {
                    __builder2.OpenComponent<ClassComboBox>(17);
                    // The reference is assigned while this render is applied, not when ShowWindow
                    // sets IsLoading, which is why a preselected class may have to wait for
                    // OnAfterRenderSafeAsync.
                    __builder2.AddComponentReferenceCapture(18, value => _classComboBox = (ClassComboBox)value);
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(19, "\r\n                        <br>\r\n                        ");
                    __builder2.OpenComponent<SearchTextBoxCollection>(20);
                    __builder2.AddComponentReferenceCapture(21, value => _textBoxCollection = (SearchTextBoxCollection)value);
                    __builder2.CloseComponent();
                    if (_showSearchDocContent)
                    {
                        __builder2.OpenElement(22, "span");
                        __builder2.AddAttribute(23, "style", "display: block; margin-top: 5px;");
                        __builder2.OpenComponent<SmTelerikCheckBox<bool>>(24);
                        __builder2.AddComponentParameter(25, "Id", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(Id + "SearchDocContent"));
                        __builder2.AddComponentParameter(26, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<bool>(this._searchDocContent));
                        // The change callback writes straight back into _searchDocContent, and the
                        // ValueExpression on the next line points at the same field for the
                        // checkbox's validation metadata.
                        __builder2.AddComponentParameter(27, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<bool>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<bool>((object)this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback((object)this, __value => _searchDocContent = __value, _searchDocContent))));
                        __builder2.AddComponentParameter(28, "ValueExpression", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<bool>>>((System.Linq.Expressions.Expression<System.Func<bool>>)(() => _searchDocContent)));
                        __builder2.CloseComponent();
                        __builder2.AddMarkupContent(29, "\r\n                                ");
                        __builder2.OpenElement(30, "label");
                        __builder2.AddAttribute(31, "style", "margin-left: 5px;");
                        // The for attribute uses the same Id + "SearchDocContent" string as the
                        // checkbox Id, so clicking the label text toggles the checkbox.
                        __builder2.AddAttribute(32, "for", Id + "SearchDocContent");
                        __builder2.AddContent(33, "Auch Dokumenteninhalte durchsuchen");
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                    }
                }
                __builder2.CloseElement();
            }
            ));
            __builder.AddAttribute(34, "ButtonBar", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenElement(35, "div");
                __builder2.AddAttribute(36, "style", "display: flex;\r\n                width: 100%;\r\n                height: 40px;\r\n                align-items: center;\r\n                justify-content: space-between;");
                __builder2.OpenElement(37, "div");
                __builder2.AddAttribute(38, "style", "margin-left: 0px;");
                __builder2.OpenComponent<CoButton>(39);
                __builder2.AddComponentParameter(40, "Caption", (object)"");
                __builder2.AddComponentParameter(41, "ImageFile", (object)"question.ico");
                // In mobile mode the buttons grow to 64x38 instead of 34x32 (or 150x32 for the
                // search button) for larger touch targets.
                __builder2.AddComponentParameter(42, "Width", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(BaseWindow?.MobileMode ?? false ? 64 : 34));
                __builder2.AddComponentParameter(43, "Height", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(BaseWindow?.MobileMode ?? false ? 38 : 32));
                __builder2.AddComponentParameter(44, "ButtonIconPosition", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<PririDex.SharedComponents.ProfileCard.Settings.IconPosition>(PririDex.SharedComponents.ProfileCard.Settings.IconPosition.Center));
                __builder2.AddComponentParameter(45, "ButtonTextPosition", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<PririDex.SharedComponents.ProfileCard.Settings.TextPosition>(PririDex.SharedComponents.ProfileCard.Settings.TextPosition.Center));
                __builder2.AddComponentParameter(46, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new Func<MouseEventArgs, Task>(this.OnShowInfo_Clicked))));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(47, "\r\n\r\n                \r\n                ");
                __builder2.OpenElement(48, "div");
                __builder2.AddAttribute(49, "style", "margin-right: 0px;");
                __builder2.OpenComponent<CoButton>(50);
                // The search button drops its caption in mobile mode and keeps only the icon,
                // which also moves to the right.
                __builder2.AddComponentParameter(51, "Caption", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<string>(BaseWindow?.MobileMode ?? false ? "" : "Suchen"));
                __builder2.AddComponentParameter(52, "ImageFile", (object)"find.ico");
                __builder2.AddComponentParameter(53, "Width", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(BaseWindow?.MobileMode ?? false ? 64 : 150));
                __builder2.AddComponentParameter(54, "Height", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<int>(BaseWindow?.MobileMode ?? false ? 38 : 32));
                __builder2.AddComponentParameter(55, "ButtonIconPosition", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<PririDex.SharedComponents.ProfileCard.Settings.IconPosition>(BaseWindow?.MobileMode ?? false ? PririDex.SharedComponents.ProfileCard.Settings.IconPosition.Right : PririDex.SharedComponents.ProfileCard.Settings.IconPosition.Left));
                __builder2.AddComponentParameter(56, "ButtonTextPosition", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<PririDex.SharedComponents.ProfileCard.Settings.TextPosition>(PririDex.SharedComponents.ProfileCard.Settings.TextPosition.Center));
                __builder2.AddComponentParameter(57, "OnClick", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>((object)this, new Func<MouseEventArgs, Task>(this.Search_Clicked))));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            ));
            // Captures the modal window instance that ShowWindow and Search_Clicked use to toggle
            // IsVisible and read MobileMode.
            __builder.AddComponentReferenceCapture(58, value => BaseWindow = (SmModalWindow)value);
            __builder.CloseComponent();
            __builder.AddMarkupContent(59, "\r\n    ");
            __builder.OpenComponent<SearchInfoWindow>(60);
            __builder.AddComponentReferenceCapture(61, value => _SearchInfoWindow = (SearchInfoWindow)value);
            __builder.CloseComponent();
            __builder.CloseElement();

        }
        /// <summary>
        /// Applies a class selection that ShowWindow could not apply because the combo box did not
        /// exist yet. The pending id is cleared before the await, so a render caused by
        /// SelectClassAsync does not select it again. Example: ShowWindow(12) while the combo box
        /// is null stores 12; after the render that creates the combo box, 12 is selected and the
        /// field returns to int.MinValue.
        /// </summary>
        protected override async Task OnAfterRenderSafeAsync(bool firstRender)
        {
            if (_onSelectClass > 0 && _classComboBox != null)
            {
                int classId = _onSelectClass;
                _onSelectClass = int.MinValue;
                await _classComboBox.SelectClassAsync(classId);
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Order matters here. The window is made visible first, so the spinner shows during
        /// loading. IsLoading is cleared only after a successful load, and the class is selected
        /// last. If the class manager is null, nothing is shown. If loading returns false, the
        /// window stays visible and no class is selected.
        /// </summary>
        public async Task ShowWindow(int classId)
        {
            _searchDocContent = false;
            // A missing database parameter or setting yields "", which does not start with "F", so
            // the checkbox is shown. For example, "False" hides the checkbox, while "True" or ""
            // shows it.
            string searchDocContentSetting = StateProvider.GetDatabaseParameter()?.GetSettingsValue("IXVONIXClient", "FullTextSearch", "AllowFullTextSearch", false) ?? "";
            _showSearchDocContent = !searchDocContentSetting.StartsWith("F");
            if (BaseWindow != null)
            {
                var classManager = StateProvider.GetClassManager();
                if (classManager != null)
                {
                    BaseWindow.IsVisible = true;
                    await InvokeAsync(StateHasChanged);
                    if (await classManager.LoadAllClassesAsync())
                    {
                        IsLoading = false;
                        await InvokeAsync(StateHasChanged);
                        // A classId of zero or below means no preselection is wanted.
                        if (classId > 0 && _classComboBox != null)
                        {
                            await _classComboBox.SelectClassAsync(classId);
                            await InvokeAsync(StateHasChanged);
                        }
                        else if (classId > 0)
                        {
                            // Deferred to OnAfterRenderSafeAsync, which runs once the render
                            // requested just above has created the combo box.
                            _onSelectClass = classId;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens the help/info dialog if its reference has been captured; otherwise the click is
        /// ignored.
        /// </summary>
        private async Task OnShowInfo_Clicked(MouseEventArgs obj)
        {
            if (_SearchInfoWindow != null)
            {
                await _SearchInfoWindow.ShowWindow();
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Does nothing unless the text box collection exists and returns a query. The class id and
        /// view title come from the combo box when a class is selected. Otherwise the view name
        /// stays empty and the query's own ClassId is left untouched.
        /// </summary>
        private async Task Search_Clicked(MouseEventArgs obj)
        {
            if (_textBoxCollection != null)
            {
                FullTextQuery query = _textBoxCollection.GetFullTextQuery();
                if (query != null)
                {
                    string viewName = string.Empty;
                    if (_classComboBox != null && _classComboBox.SelectedClass != null)
                    {
                        query.ClassId = _classComboBox.SelectedClass.Id;
                        viewName = "Erweiterte Suche - " + _classComboBox.SelectedClass.DisplayName;
                    }
                    // Sets true when the checkbox is ticked and null otherwise, so an unticked box
                    // leaves the property unset rather than explicitly false.
                    query.SearchDocumentContent = _searchDocContent ? true : null;
                    var next = new PostData<FullTextSearchResponse>(StateProvider);

                    FullTextSearchRequest req = new FullTextSearchRequest()
                    {
                        Token = StateProvider.GetTokenId(),
                        Query = query,
                        Viewname = viewName,
                        UseFulltext = _searchDocContent
                    };

                    // The waiting indicator is switched on around the request; the finally block
                    // clears it even if the post, the XML parsing or the view opening throws.
                    StateProvider.ShowWaitingIndicator = true;
                    try
                    {
                        var task = BacopHelper.AddTask(StateProvider, SeltavanClient, "Alle Spalten", "1973cd36bf854442b79be67ee4b320c1|FulltextSearch", true);

                        // The request object is posted with its type passed explicitly; the
                        // response carries either an error marker in ViewName or a view name plus
                        // an XML view query.
                        var result = await next.PostDataObject("OpenViewAdvanced/FulltextSearch", StateProvider.GetHttpClient(), req, typeof(FullTextSearchRequest));

                        task.Stop();
                        // A ViewName starting with "E$" signals an error, and the text after those
                        // two characters is shown. For example, "E$No hits" displays "No hits". If
                        // no SmMessageBox handler is available, the method falls through without
                        // opening a view, and the window stays open.
                        if (result != null && !string.IsNullOrEmpty(result.ViewName) && result.ViewName.StartsWith("E$"))
                        {
                            if (StateProvider.GetMessageBoxHandler() is SmMessageBox handler)
                            {
                                await handler.ShowMessageBoxAsync(result.ViewName.Substring(2), MessageType.Error, MessageBoxButtons.Ok);

                                await InvokeAsync(StateHasChanged);
                                return;
                            }
                        }
                        else if (result != null && !string.IsNullOrEmpty(result.ViewName) && !string.IsNullOrEmpty(result.ViewQuery) && BaseWindow != null)
                        {
                            XmlDocument doc = new XmlDocument();
                            // LoadXml throws on malformed XML, which ends the search through the
                            // finally block. If the root holds a QUERYSQL/QUERY element, only the
                            // inner XML of the first one is kept. For example,
                            // <QUERYSQL><QUERY>abc</QUERY></QUERYSQL> becomes "abc". Otherwise
                            // ViewQuery is passed on unchanged.
                            doc.LoadXml(result.ViewQuery);
                            var root = doc.DocumentElement;
                            if (root != null)
                            {
                                var list = root.SelectNodes("/QUERYSQL/QUERY");
                                if (list != null && list.Count > 0 && list[0] != null)
                                {
                                    result.ViewQuery = list[0].InnerXml;
                                }
                            }
                            // The original search request is attached as FullTextSearch, so the
                            // opened view receives the same query, view name and full-text flag
                            // that produced it.
                            var openViewReq = new MdiFrameOpenViewRequest()
                            {
                                ViewName = result.ViewName,
                                ViewQuery = result.ViewQuery,
                                ViewType = 1,
                                FullTextSearch = req
                            };
                            // The dialog is hidden and re-rendered before the view is opened, so
                            // the new view does not appear behind the modal window.
                            BaseWindow.IsVisible = false;
                            await InvokeAsync(StateHasChanged);
                            await StateProvider.OpenView(openViewReq);
                        }
                    }
                    finally
                    {
                        StateProvider.ShowWaitingIndicator = false;
                    }
                }
            }

        }
    }
}
