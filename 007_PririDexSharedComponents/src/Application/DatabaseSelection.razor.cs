/*
 * Shows a modal window that lists database entries as buttons and reports the clicked entry to the
 * parent component. ShowWindow copies ConfigurationHelper.DbSelection into _itemsToAdd and makes
 * the window visible. Rendering then draws one button per entry, labelled with the text before the
 * first "|". Outside mobile mode a search box filters these buttons. A click hides the window,
 * re-renders, and passes the full entry string to OnWindowClosed. All these steps use the
 * SmModalWindow reference captured during rendering, so none of them has an effect before the
 * first render has stored it in _baseWindow.
 */
using Microsoft.AspNetCore.Components;
using PririDex.Common.Logging;
using PririDex.Common.Models.Identity;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Services;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.SharedComponents.NavBar;
using Microsoft.AspNetCore.Components.Web;
using PririDex.SharedComponents.Loading;
using PririDex.Common.Infrastructure;
using PririDex.Common.DisplaySettings;
using Microsoft.JSInterop;

namespace PririDex.SharedComponents.Application
{
    /// <summary>
    /// Auswahl Fenster das an und aus geschaltet werden kann
    /// </summary>
    public partial class DatabaseSelection : SeltavanComponentBase
    {

        /// <summary>
        /// Entries shown as buttons, each a string whose part before the first "|" serves as label
        /// and alt text. The list is refilled on every ShowWindow call, and the window content is
        /// drawn only while it holds at least one entry.
        /// </summary>
        private List<string> _itemsToAdd = new List<string>();

        #region Klassen Variablen

        /// <summary>
        /// Filter text read directly by the render loop; an empty or whitespace-only value disables
        /// filtering.
        /// </summary>
        private string _searchText = string.Empty;

        /// <summary>
        /// Bound two-way to the search text box through its Value, ValueChanged and ValueExpression
        /// parameters.
        /// </summary>
        private string SearchText
        {
            get => _searchText;
            set
            {
                // The equality check skips a re-render when the text box reports an unchanged
                // value; a new value re-renders so the button list is filtered again on each
                // change.
                if (_searchText != value)
                {
                    _searchText = value;
                    StateHasChanged();
                }
            }
        }

        #endregion

        #region DI - Benötigte Services aus DI Service holen

        /// <summary>
        /// Schnellzugriff auf AccountManagement
        /// </summary>
        [Inject]
        private IAccountManagement StateProvider { get; set; } 

        /// <summary>
        /// Schnellzugriff auf ImageCacheService
        /// </summary>
        [Inject]
        private IImageCacheService ImageCacheService { get; set; } 

        /// <summary>
        /// Helper Service für verschiedenste Dinge
        /// </summary>
        [Inject]
        private IHelperService HelperService { get; set; }

        [Inject]
        private ICameraService CameraService { get; set; }
        
        /// <summary>
        /// Splashscreen
        /// </summary>
        [Inject]
        private SplashScreenHandler Splash { get; set; }

        /// <summary>
        /// Schnellzugriff auf MemoryLogger
        /// </summary>
        [Inject]
        private MemoryLogger Logger { get; set; }

        /// <summary>
        /// Schnellzugriff auf ThemesFactory
        /// </summary>
        [Inject]
        private ThemeFactory ThemesFactory { get; set; }

        /// <summary>
        /// Schnellzugriff auf MandantSelectionWindowsHandling -> Mandantenauswahl Fenster
        /// </summary>
        [Inject]
        private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }

        /// <summary>
        /// Schnellzugriff auf ShowDefaultOptions -> Generelle Einstellungen Fenster
        /// </summary>
        [Inject]
        private OptionsWindowHandler OptionsWindowHandling { get; set; }

        /// <summary>
        /// Schnellzugriff auf Zwischenablage
        /// </summary>
        [Inject]
        private ClipboardService ClipboardService { get; set; }

        /// <summary>
        /// Schnellzugriff auf Basic Object Manager
        /// </summary>
        [Inject]
        private BasicObjectManager Bom { get; set; }

        /// <summary>
        /// Schnellzugriff auf SeltavanClient
        /// </summary>
        [Inject]
        private ISeltavanClientClient SeltavanClient { get; set; }

        /// <summary>
        /// Schnellzugriff auf IJSRuntime
        /// </summary>
        [Inject]
        private IJSRuntime Js { get; set; }

        #endregion

        #region Blazor Elemente

        /// <summary>
        /// Basisfenster, wegen Positionieren + Sichtbarkeit
        /// </summary>
        private SmModalWindow _baseWindow;

        /// <summary>
        /// Left Position des Dialog Fensters bei Änderung speichern
        /// </summary>
        private string WindowLeft { get; set; } = "";

        /// <summary>
        /// Top Position des Dialog Fensters bei Änderung speichern
        /// </summary>
        private string WindowTop { get; set; } = "";

        #endregion

        #region Blazor Events

        /// <summary>
        /// Event für Dialog schliessen -> braucht der Aufrufer
        /// </summary>
        [Parameter]
        public EventCallback<string> OnWindowClosed { get; set; }

        #endregion

        /// <summary>
        /// Builds the markup: a style block, then a span carrying the component Id that wraps an
        /// SmModalWindow. The window's content and button bar are render fragments, evaluated each
        /// time the window renders. The sequence numbers passed to the builder identify each node
        /// for diffing, so each must stay fixed to its position in this method.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // The styles cap the button list at 350px height with vertical scrolling, and keep
            // long checkbox labels on one line with an ellipsis.
            __builder.AddMarkupContent(0, "<style>\r\n    .Sm-DatabaseSelection .k-window-content {\r\n    padding-left: 10px;\r\n    padding-right: 10px;\r\n    padding-top: 10px;\r\n    padding-bottom: 10px;\r\n    }\r\n\r\n    .k-checkbox-label {\r\n    overflow: hidden;\r\n    text-overflow: ellipsis;\r\n    white-space: nowrap;\r\n    }\r\n\r\n    .sm-filter-buttons {\r\n    width: 100%;\r\n    justify-content: left;\r\n    }\r\n\r\n    .sm-dialog-buttons {\r\n    width: 100px;\r\n    margin-left: 5px;\r\n    }\r\n\r\n    .button-container {\r\n    text-align: right; /* Ensure buttons are aligned to the right */\r\n    }\r\n\r\n    .sm-filter-buttons:hover {\r\n    width: 100%;\r\n    justify-content: left;\r\n    }\r\n\r\n    .sm-buttons {\r\n    overflow-y: auto;\r\n    max-height: 350px;\r\n    }\r\n\r\n</style>\r\n\r\n\r\n");
            __builder.OpenElement(1, "span");
            __builder.AddAttribute(2, "id", Id);
            __builder.AddAttribute(3, "class", "Sm-DatabaseSelection");
            // Title, icon, close permission and a fixed width of 350 are plain parameters; the
            // position parameters below are bound two-way.
            __builder.OpenComponent<PririDex.SharedComponents.Controls.SmModalWindow>(4);
            __builder.AddComponentParameter(5, "WindowTitle", (object)"Datenbank-Auswahl");
            __builder.AddComponentParameter(6, "WindowIcon", (object)"data_new.ico");
            __builder.AddComponentParameter(7, "AllowCloseWindow", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
            __builder.AddComponentParameter(8, "Width", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Int32>(350));
            // WindowLeft and WindowTop receive the window's position through the Changed
            // callbacks, so a moved window keeps its place when this component re-renders.
            __builder.AddComponentParameter(9, "WindowLeft", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(WindowLeft));
            __builder.AddComponentParameter(10, "WindowLeftChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<string>((object)this, __value => WindowLeft = __value, WindowLeft));
            __builder.AddComponentParameter(11, "WindowTop", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(WindowTop));
            __builder.AddComponentParameter(12, "WindowTopChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<string>((object)this, __value => WindowTop = __value, WindowTop));
            // The content fragment reads _baseWindow afresh on each render.
            __builder.AddAttribute(13, "WindowContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                SmModalWindow baseWindow = _baseWindow;
                // Nothing is rendered before the reference capture has run, while the window is
                // hidden, or while the entry list is empty.
                if ((baseWindow != null) && (baseWindow.IsVisible) && _itemsToAdd.Count > 0)
                {
                    // The search box exists only outside mobile mode; in mobile mode _searchText
                    // keeps its last value and still filters the list below.
                    if (!_baseWindow.MobileMode)
                    {
                        __builder2.OpenElement(14, "div");
                        __builder2.AddAttribute(15, "class", "sm-buttons");
                        __builder2.AddAttribute(16, "style", (_baseWindow.MobileMode ? "width: calc(100% - 2px);" : "width: 100%;") + "   height: calc(100% - 0px);");
                        __builder2.OpenElement(17, "div");
                        __builder2.AddAttribute(18, "style", "width: calc(100% - 25px);");
                        __builder2.AddMarkupContent(19, "<label class=\"k-label k-form-label\">Suchen:</label>\r\n                            ");
                        __builder2.OpenComponent<Telerik.Blazor.Components.TelerikTextBox>(20);
                        __builder2.AddComponentParameter(21, "AriaLabel", (object)"Suchen");
                        __builder2.AddComponentParameter(22, "ShowClearButton", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Boolean>(true));
                        __builder2.AddComponentParameter(23, "Value", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(SearchText));
                        __builder2.AddComponentParameter(24, "ValueChanged", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<System.String>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<System.String>(this, 
                                                  Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<string>(this, __value => SearchText = __value, SearchText))));
                        __builder2.AddComponentParameter(25, "ValueExpression", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Linq.Expressions.Expression<System.Func<System.String>>>(() => SearchText));
                        __builder2.CloseComponent();
                        __builder2.CloseElement();
                        __builder2.CloseElement();
                        __builder2.AddMarkupContent(26, "\r\n                    <br>");
                    }
                    __builder2.OpenElement(27, "div");
                    __builder2.AddAttribute(28, "class", "sm-buttons");
                    __builder2.AddAttribute(29, "style", (_baseWindow.MobileMode ? "width: calc(100% - 2px);" : "width: 100%;") + "   height: calc(100% - 0px);");

                    // Buttons appear in the order the entries were copied from configuration;
                    // every iteration reuses the same sequence numbers for its div and button.
                    foreach (var item in _itemsToAdd)
                    {
                        // Case-insensitive substring match on the label only: both sides are
                        // upper-cased and compared ordinally. Example: entry "Archiv|x" with
                        // search "chi" gives "ARCHIV".IndexOf("CHI") = 2, so the button is shown;
                        // search "x" gives -1 because the part after "|" is not checked.
                        if (string.IsNullOrWhiteSpace(_searchText) || GetButtonText(item).ToUpper().IndexOf(_searchText.ToUpper(), StringComparison.Ordinal) > -1)
                        {
                            __builder2.OpenElement(30, "div");
                            __builder2.AddAttribute(31, "style", "width: calc(100% - 15px);");
                            __builder2.OpenComponent<Telerik.Blazor.Components.TelerikButton>(32);
                            __builder2.AddComponentParameter(33, "Class", (object)"sm-filter-buttons");
                            __builder2.AddComponentParameter(34, "ThemeColor", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("base"));
                            __builder2.AddComponentParameter(35, "Rounded", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("sm"));
                            __builder2.AddComponentParameter(36, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("sm"));
                            __builder2.AddComponentParameter(37, "FillMode", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("solid"));
                            // The lambda captures the foreach variable, which is a fresh variable
                            // per iteration, so each button reports its own entry.
                            __builder2.AddComponentParameter(38, "OnClick", (object)Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, (MouseEventArgs args) => ButtonClicked(args, item)));
                            __builder2.AddAttribute(39, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                                string imageUrl = string.Empty;
                                string className = string.Empty;
                                string iconOpen = string.Empty;

                                // Size 32 is the image size requested from MenuLoader and matches
                                // the 32px width and height used below.
                                GetImageUrl(item, ref imageUrl, ref className, ref iconOpen, 32);

                                // An icon path ending in ".svg" in any letter case, ignoring
                                // surrounding spaces, is drawn through SeltavanImage. Otherwise an
                                // img tag is used when both the URL and the alt text are
                                // non-empty. If neither branch applies, the button shows only its
                                // text.
                                if (!string.IsNullOrEmpty(iconOpen) && iconOpen.Trim().ToUpper().EndsWith(".SVG"))
                                {
                                    __builder3.OpenElement(40, "span");
                                    __builder3.OpenComponent<PririDex.SharedComponents.Icons.SeltavanImage>(41);
                                    __builder3.AddComponentParameter(42, "SvgFilePath", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(iconOpen));
                                    __builder3.AddComponentParameter(43, "Width", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("32px"));
                                    __builder3.AddComponentParameter(44, "Height", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>("32px"));
                                    __builder3.CloseComponent();
                                    __builder3.CloseElement();
                                }
                                else if (!string.IsNullOrEmpty(imageUrl) && !string.IsNullOrEmpty(className))
                                {
                                    __builder3.OpenElement(45, "span");
                                    __builder3.OpenElement(46, "img");
                                    __builder3.AddAttribute(47, "src", imageUrl);
                                    __builder3.AddAttribute(48, "alt", className);
                                    __builder3.AddAttribute(49, "width", "32px");
                                    __builder3.AddAttribute(50, "height", "32px");
                                    __builder3.CloseElement();
                                    __builder3.CloseElement();
                                }

                                // The label is prefixed with a space to separate it from the icon.
                                string buttonText = GetButtonText(item);

                                __builder3.OpenElement(51, "span");
                                __builder3.AddContent(52, " " + buttonText);
                                __builder3.CloseElement();
                            }));
                            __builder2.CloseComponent();
                            __builder2.CloseElement();
                        }
                    }

                    __builder2.CloseElement();
                }
            }));
            // While the window is visible the button bar holds only an empty, zero-height flex
            // container.
            __builder.AddAttribute(53, "ButtonBar", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                var currentWindow = _baseWindow;
                if (currentWindow != null && currentWindow.IsVisible)
                {
                    __builder2.AddMarkupContent(54, "<div style=\"display: flex;\r\n                width: 100%;\r\n                height: 0px;\r\n                align-items: center;\r\n                justify-content: space-between;\"></div>");
                }
            }));
            // Stores the SmModalWindow instance after render; ShowWindow and ButtonClicked depend
            // on this reference.
            __builder.AddComponentReferenceCapture(55, (__value) => {
                _baseWindow = (PririDex.SharedComponents.Controls.SmModalWindow)__value;
            }
            );
            __builder.CloseComponent();
            __builder.CloseElement();
        }

        /// <summary>
        /// Fills the three ref outputs for one list entry; size is forwarded to MenuLoader to
        /// choose the image size. className receives the label part of the entry and is used as the
        /// img alt text.
        /// </summary>
        void GetImageUrl(string item, ref string imageUrl, ref string className, ref string iconOpen, int size)
        {
            // This overload always sets iconOpen to "data.ico", which does not end in ".SVG".
            // Entries built through it are therefore drawn with the img branch, not with
            // SeltavanImage.
            iconOpen = "data.ico";
            imageUrl = MenuLoader.GetImageUrl(ImageCacheService, StateProvider, size, "data.ico");

            // Split returns the whole string when there is no "|", so index 0 always exists and an
            // entry without a separator uses its full text.
            className = item.Split("|")[0];
        }


        /// <summary>
        /// Maps a numeric type to an icon URL: 6 and 7 each select their own icon file, and every
        /// other value yields an empty URL.
        /// </summary>
        void GetImageUrl(int type, ref string imageUrl, int size)
        {
            if (type == 6)
            {
                imageUrl = MenuLoader.GetImageUrl(ImageCacheService, StateProvider, size, "branch_element_new.ico");
            }
            else if (type == 7)
            {
                imageUrl = MenuLoader.GetImageUrl(ImageCacheService, StateProvider, size, "link_new.ico");
            }
            else
            {
                imageUrl = string.Empty;
            }
        }

        /// <summary>
        /// Same label rule as className in GetImageUrl. The render loop calls this both for
        /// filtering and for the visible label, so a change here affects both.
        /// </summary>
        string GetButtonText(string item)
        {
            return item.Split("|")[0];
        }
        
        /// <summary>
        /// Zeigt dieses Dialog Fenster an
        /// </summary>
        /// <returns></returns>
        public async Task ShowWindow()
        {
            // Without a captured window reference the call returns with no effect.
            if (_baseWindow != null)
            {

                // When the configured list is null, the window stays hidden and the previous
                // entries are kept.
                if (ConfigurationHelper.DbSelection != null)
                {
                    // Clearing before AddRange keeps repeated calls from duplicating entries. The
                    // component keeps its own list, so entries added to the configured collection
                    // later appear only after the next ShowWindow.
                    _itemsToAdd.Clear();
                    _itemsToAdd.AddRange(ConfigurationHelper.DbSelection);

                    // Setting IsVisible before re-rendering makes the content fragment's
                    // visibility check pass.
                    _baseWindow.IsVisible = true;
                    // InvokeAsync runs the re-render on the component's dispatcher, so ShowWindow
                    // can be called from outside the render context.
                    await InvokeAsync(StateHasChanged);
                }
            }
        }
        

        /// <summary>
        /// Schliesst das Fenster und meldet die angeklickte Datenbank an den Aufrufer
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="selectedItem"></param>
        /// <returns></returns>
        private async Task ButtonClicked(MouseEventArgs obj, string selectedItem)
        {
            // Clicks before the window reference exists are ignored, and no callback fires.
            if (_baseWindow != null)
            {
                // The window is hidden and a re-render is requested before the parent is notified,
                // so the dialog is already closed while the parent handles the selection.
                _baseWindow.IsVisible = false;
                await InvokeAsync(StateHasChanged);

                // Passes the complete entry, including everything after "|", not just the label.
                // With no handler bound, a click only closes the window.
                if (OnWindowClosed.HasDelegate)
                {
                    await OnWindowClosed.InvokeAsync(selectedItem);
                }
            }
        }
    }
}
