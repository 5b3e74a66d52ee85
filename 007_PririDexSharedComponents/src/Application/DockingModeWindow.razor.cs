using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Dialog;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Icons;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.NavBar;
using PririDex.SharedComponents.Services;
using Telerik.Blazor.Components;

namespace PririDex.SharedComponents.Application
{
    /// <summary>
    /// Represents a modal window that offers the available docking layout templates.
    /// </summary>
    /// <remarks>The window positions itself relative to the user's mouse location. Selecting a template
    /// closes the window and reports the path of the chosen layout file through <see cref="OnSwitchDockMode"/>.</remarks>
    public class DockingModeWindow : SeltavanComponentBase
    {
        /// <summary>
        /// Raised after the window has been hidden, with the layout file path of the clicked
        /// template, for example "wwwroot/_content/PririDex.SharedComponents/pane_horizontal.json".
        /// Any exception thrown by the handler is swallowed, so the caller cannot rely on an error
        /// reaching this component.
        /// </summary>
        [Parameter]
        public EventCallback<string> OnSwitchDockMode { get; set; }

        /// <summary>
        /// Represents a single item or entry to be added
        /// </summary>
        public class AddItemClass
        {
            /// <summary>
            /// Gets or sets the class of the object
            /// </summary>
            public int ClassId { get; set; }
            /// <summary>
            /// Gets or sets the link type of the object
            /// </summary>
            public int LnkType { get; set; }
            /// <summary>
            /// Gets or sets the display name of the object
            /// </summary>
            public string ClassName { get; set; } = string.Empty;

        }
        #region Services and properties
        /// <summary>
        /// Gets or sets the StateProvider instance responsible for managing and providing stateful data or context
        /// within the application.
        /// </summary>
        /// <remarks>This property is typically injected by the dependency injection framework and should
        /// not be null during normal operation. Use this property to access or update the application's state
        /// information as needed. The specific behavior and lifetime of the StateProvider instance depend on the
        /// application's configuration and the responsibilities of the provider implementation.</remarks>
        [Inject]
        private IAccountManagement StateProvider { get; set; } = default!;

        [Inject]
        private IImageCacheService ImageCacheService { get; set; } = default!;

        /// <summary>
        /// Gets or sets the service used to retrieve service information.
        /// </summary>
        /// <remarks>This property is typically injected by the dependency injection framework and should
        /// not be null during normal operation. It provides access to service-related information required by the
        /// application.</remarks>
        [Inject]
        private IHelperService HelperService { get; set; } = default!;

        /// <summary>
        /// Gets or sets the camera service used to manage camera operations.
        /// </summary>
        /// <remarks>This property is injected by the dependency injection framework and should not be
        /// set manually. It is essential for performing camera-related tasks within the context where it is
        /// used.</remarks>
        [Inject]
        private ICameraService CameraService { get; set; } = default!;

        /// <summary>
        /// Gets or sets the splash screen handler responsible for managing the display and dismissal of the application
        /// splash screen.
        /// </summary>
        [Inject]
        private SplashScreenHandler Splash { get; set; } = default!;

        [Inject]
        private MemoryLogger Logger { get; set; } = default!;

        [Inject]
        private ThemeFactory ThemesFactory { get; set; } = default!;
        /// <summary>
        /// Gets or sets the handler responsible for managing the display and interaction of the mandant selection
        /// window in the user interface.
        /// </summary>
        /// <remarks>This property is typically injected by the dependency injection framework and should
        /// not be set manually. It centralizes logic for opening, closing, and managing the mandant selection process
        /// within components. Use MandantSelectionWindowsHandling to subscribe to events or trigger actions related to
        /// client selection workflows.</remarks>
        [Inject]
        private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = default!;
        /// <summary>
        /// Gets or sets the handler responsible for managing the display and interaction of the options window within
        /// the user interface.
        /// </summary>
        /// <remarks>This property is typically injected by the dependency injection framework and should
        /// not be set manually. Use the OptionsWindowHandling instance to subscribe to events or control the options
        /// dialog's behavior in a type-safe and testable manner.</remarks>
        [Inject]
        private OptionsWindowHandler OptionsWindowHandling { get; set; } = default!;
        /// <summary>
        /// Gets or sets the clipboard service used to manage clipboard operations within the application.
        /// </summary>
        /// <remarks>This property is typically injected by the dependency injection container and
        /// provides access to clipboard functionality such as reading and writing data. It is essential for features
        /// that require copy-paste or data transfer between the application and the system clipboard. Ensure that the
        /// service is properly registered in the DI container to avoid null reference exceptions.</remarks>
        [Inject]
        private ClipboardService ClipboardService { get; set; } = default!;
        /// <summary>
        /// Gets or sets the object manager responsible for managing Seltavan basic objects.
        /// </summary>
        /// <remarks>This property is typically injected by the dependency injection container.
        /// Components rely on this manager to retrieve, create, and manage Seltavan basic object instances as part of
        /// data operations or business logic. It should not be set manually; ensure that the container is properly
        /// configured to provide the required implementation.</remarks>
        [Inject]
        private BasicObjectManager Bom { get; set; } = default!;
        /// <summary>
        /// Gets or sets the client used to communicate with the Seltavan server infrastructure.
        /// </summary>
        /// <remarks>This property is typically injected by the dependency injection framework and should
        /// not be null during normal operation. Use this client to send and receive data from Seltavan server endpoints.
        /// Ensure that the client is properly configured before use to guarantee reliable communication.</remarks>
        [Inject]
        private ISeltavanClientClient SeltavanClient { get; set; } = default!;
        [Inject]
        private IJSRuntime Js { get; set; } = default!;

        #endregion

        #region Window handling
        /// <summary>
        /// Captured during rendering, so it is null until the first render has completed.
        /// ShowWindow does nothing while it is null, and both render fragments below produce no
        /// markup until it is set and visible.
        /// </summary>
        private SmModalWindow? _baseWindow;
        /// <summary>
        /// Stored by ShowWindow so the selection has context; the template buttons do not read it.
        /// </summary>
        private BasicObject? _currentObject;

        /// <summary>
        /// Pixel strings such as "120px" produced by ShowWindow and kept in sync through the
        /// two-way WindowLeftChanged and WindowTopChanged bindings. An empty string passes no
        /// position to the modal window.
        /// </summary>
        private string WindowLeft { get; set; } = "";
        private string WindowTop { get; set; } = "";
        private int _activeTabIndex = 0;

        /// <summary>
        /// Gets or sets the index of the active tab.
        /// </summary>
        public int ActiveTabIndex
        {
            // ShowWindow writes the backing field directly, so setting a tab there does not
            // trigger this render.
            get { return _activeTabIndex; }
            set
            {
                _activeTabIndex = value;
                // Every assignment rerenders, even when the value has not changed.
                StateHasChanged();
            }
        }

        /// <summary>
        /// Cleared on every ShowWindow call. No template button adds to it, so it stays empty in
        /// the flows shown here.
        /// </summary>
        private List<AddItemClass> _itemsToAdd = new List<AddItemClass>();

        /// <summary>
        /// Lightweight filter text bound to the hidden search input of the window.
        /// </summary>
        private string SearchText
        {
            get => _searchText;
            set
            {
                // Rerendering only on an actual change stops the two-way textbox binding from
                // feeding itself repeatedly.
                if (_searchText != value)
                {
                    _searchText = value;
                    StateHasChanged();
                }
            }
        }

        private string _searchText = string.Empty;

        #endregion

        #region Rendering
        /// <summary>
        /// The gradient colours are not stored here. BuildRenderTree writes the two colour values
        /// and the comma between them, then appends StyleSheetTail to close the linear-gradient
        /// call and the rule. Head and tail therefore depend on each other, and neither produces
        /// valid CSS on its own.
        /// </summary>
        private const string StyleSheetHead = @"
    /* Make the TelerikWindow content a flex column that fills the window and scrolls when needed */
    .Sm-DockingModeWindow .k-window-content {
        display: flex;
        flex-direction: column;
        height: 100%; /* use the window's available height when set */
        box-sizing: border-box;
        padding: 10px; /* keep your original padding, condensed */
        gap: 8px; /* small spacing between rows */
        max-height: 85vh; /* cap to viewport if window height is auto */
        overflow: hidden; /* inner areas manage their own overflow */
    }

    /* Row with search input (optional on desktop) */
    .Sm-DockingModeWindow .sm-toolbar {
        flex: 0 0 auto;
        width: 100%;
    }

    /* Scrollable content area that MUST shrink/grow with the window */
    .Sm-DockingModeWindow .sm-body {
        flex: 1 1 auto; /* take the remaining height */
        min-height: 0; /* allow inner scroll (critical for flex children) */
        display: flex;
        flex-direction: column;
        gap: 8px;
        overflow: hidden;
    }

    /* Tab strip row should size to content height only */
    .Sm-DockingModeWindow .sm-tabs {
        flex: 0 0 auto;
        width: 100%;
    }

    /* Scrollable list of buttons fills the rest */
    .Sm-DockingModeWindow .sm-list {
        flex: 1 1 auto;
        min-height: 0; /* enable scrolling within */
        overflow: auto;
        padding-right: 4px; /* small room for scrollbar */
    }

    /* Keep original styles */
    .k-checkbox-label {
        overflow: hidden;
        text-overflow: ellipsis;
        white-space: nowrap;
    }

    .sm-filter-buttons {
        width: 100%;
        justify-content: left;
    }

        .sm-filter-buttons:hover {
            width: 100%;
            justify-content: left;
        }

    .sm-dialog-buttons {
        width: 100px;
        margin-left: 5px;
    }

    .button-container {
        text-align: right;
    }

    /* Remove hidden tab content to avoid extra height */
    .sm-tabs .k-tabstrip-content {
        display: none !important;
    }

    /* Themed tab header background */
    .Sm-DockingModeWindowTab .k-tabstrip-items, .Sm-DockingModeWindowTab .Sm-DockingModeWindowTabTab {
        background-image: linear-gradient(180deg,
        ";

        /// <summary>
        /// Finishes the linear-gradient call begun at the end of StyleSheetHead and closes its rule
        /// block.
        /// </summary>
        private const string StyleSheetTail = @"
        );
    }
";

        /// <summary>
        /// Builds the tree by hand, so sequence numbers must stay constant for each call site;
        /// reusing or reordering them confuses the renderer's diffing. The style block is emitted
        /// on every render so that theme colour changes take effect.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "style");
            __builder.AddMarkupContent(1, StyleSheetHead);
            // When no options are available, both gradient ends fall back to the same colour,
            // which gives a flat background. Example result: "linear-gradient(180deg, #BDDAFE,
            // #BDDAFE)".
            __builder.AddContent(2, StateProvider.GetOptions()?.GetProfileCardGradientFrom(ThemesFactory) ?? "#BDDAFE");
            // This markup separator sits between the two colour arguments and has to stay a comma,
            // or the gradient declaration becomes invalid.
            __builder.AddMarkupContent(3, ",\r\n        ");
            __builder.AddContent(4, StateProvider.GetOptions()?.GetProfileCardGradientTo(ThemesFactory) ?? "#BDDAFE");
            __builder.AddMarkupContent(5, StyleSheetTail);
            __builder.CloseElement();

            __builder.OpenElement(6, "span");
            __builder.AddAttribute(7, "id", Id);
            __builder.AddAttribute(8, "class", "Sm-DockingModeWindow");
            __builder.OpenComponent<SmModalWindow>(9);
            __builder.AddComponentParameter(10, "WindowTitle", "Docking Templates");
            __builder.AddComponentParameter(11, "WindowIcon", "window_gear.ico");
            __builder.AddComponentParameter(12, "AllowCloseWindow", true);
            __builder.AddComponentParameter(13, "Width", 350);
            __builder.AddComponentParameter(14, "WindowLeft", WindowLeft);
            __builder.AddComponentParameter(15, "WindowLeftChanged", EventCallback.Factory.Create<string>(this, value => WindowLeft = value));
            __builder.AddComponentParameter(16, "WindowTop", WindowTop);
            __builder.AddComponentParameter(17, "WindowTopChanged", EventCallback.Factory.Create<string>(this, value => WindowTop = value));
            __builder.AddAttribute(18, "WindowContent", (RenderFragment)RenderWindowContent);
            __builder.AddAttribute(19, "ButtonBar", (RenderFragment)RenderButtonBar);
            // The reference only exists after this render. That is why ShowWindow has to run after
            // the first render before it can open the window.
            __builder.AddComponentReferenceCapture(20, reference => _baseWindow = (SmModalWindow)reference);
            __builder.CloseComponent();
            __builder.CloseElement();
        }

        private void RenderWindowContent(RenderTreeBuilder builder)
        {
            // While the window is hidden, no content is built, so the buttons and textbox exist
            // only while it is open.
            if (_baseWindow == null || !_baseWindow.IsVisible)
                return;

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "sm-toolbar");
            // The search row is rendered but hidden. SearchText still binds to it, yet nothing in
            // the list filters on it.
            builder.AddAttribute(2, "hidden", true);
            builder.AddMarkupContent(3, "<label class=\"k-label k-form-label\">Suchen:</label>");
            builder.OpenComponent<TelerikTextBox>(4);
            builder.AddComponentParameter(5, "AriaLabel", "Suchen");
            builder.AddComponentParameter(6, "ShowClearButton", true);
            builder.AddComponentParameter(7, "Value", SearchText);
            builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SearchText = value));
            builder.AddComponentParameter(9, "ValueExpression", (Expression<Func<string>>)(() => SearchText));
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "sm-body");
            // Each button is wrapped in its own region because RenderDockModeButton restarts its
            // sequence numbers at 0. Without regions, the two calls would clash in the diff.
            builder.OpenRegion(12);
            RenderDockModeButton(builder, "wwwroot/_content/PririDex.SharedComponents/pane_standard.json", "window.ico", "Standard");
            builder.CloseRegion();
            builder.OpenRegion(13);
            RenderDockModeButton(builder, "wwwroot/_content/PririDex.SharedComponents/pane_horizontal.json", "window_split_hor.ico", "Horizontal");
            builder.CloseRegion();
            builder.CloseElement();
        }

        /// <summary>
        /// Renders one clickable template entry. layoutFile is passed through unchanged as the
        /// OnSwitchDockMode argument, and caption is the visible label.
        /// </summary>
        private void RenderDockModeButton(RenderTreeBuilder builder, string layoutFile, string iconName, string caption)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "sm-list");
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "style", "width: 100%;");
            builder.OpenComponent<TelerikButton>(4);
            builder.AddComponentParameter(5, "Class", "sm-filter-buttons");
            builder.AddComponentParameter(6, "ThemeColor", "base");
            builder.AddComponentParameter(7, "Rounded", "sm");
            builder.AddComponentParameter(8, "Size", "sm");
            builder.AddComponentParameter(9, "FillMode", "solid");
            // The lambda captures layoutFile, so each button reports its own path.
            builder.AddComponentParameter(10, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, args => ButtonClicked(args, layoutFile)));
            builder.AddAttribute(11, "ChildContent", (RenderFragment)(content =>
            {
                string imageUrl = string.Empty;
                string className = string.Empty;
                string iconOpen = string.Empty;
                GetImageUrl(iconName, ref imageUrl, ref className, ref iconOpen, 32);
                // The check ignores case and surrounding whitespace, so " Icon.svg " takes the SVG
                // path. For ".ico" names the cached image URL is used, and when that URL is empty,
                // only the caption text is shown.
                if (!string.IsNullOrEmpty(iconOpen) && iconOpen.Trim().ToUpper().EndsWith(".SVG"))
                {
                    content.OpenElement(0, "span");
                    content.OpenComponent<SeltavanImage>(1);
                    content.AddComponentParameter(2, "SvgFilePath", iconOpen);
                    content.AddComponentParameter(3, "Width", "32px");
                    content.AddComponentParameter(4, "Height", "32px");
                    content.CloseComponent();
                    content.CloseElement();
                }
                else if (!string.IsNullOrEmpty(imageUrl))
                {
                    content.OpenElement(5, "span");
                    content.OpenElement(6, "img");
                    content.AddAttribute(7, "src", imageUrl);
                    content.AddAttribute(8, "alt", className);
                    content.AddAttribute(9, "width", "32");
                    content.AddAttribute(10, "height", "32");
                    content.CloseElement();
                    content.CloseElement();
                }
                content.OpenElement(11, "span");
                content.AddContent(12, caption);
                content.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderButtonBar(RenderTreeBuilder builder)
        {
            if (_baseWindow != null && _baseWindow.IsVisible)
            {
                // Renders a zero-height flex row, so the button bar takes up no visible space and
                // shows no actions; closing is left to the window's own close control.
                builder.AddMarkupContent(0, "<div style=\"display: flex; width: 100%; height: 0; align-items: center; justify-content: space-between;\"></div>");
            }
        }
        #endregion

        /// <summary>
        /// className is always cleared here, so the img alt attribute ends up empty.
        /// </summary>
        private void GetImageUrl(string iconName, ref string imageUrl, ref string className, ref string iconOpen, int size)
        {
            iconOpen = iconName;
            imageUrl = MenuLoader.GetImageUrl(ImageCacheService, StateProvider, size, iconName);
            className = string.Empty;
        }
        /// <summary>
        /// Only types 6 and 7 have icons. Any other value yields an empty URL, which callers treat
        /// as "no image".
        /// </summary>
        private void GetImageUrl(int type, ref string imageUrl, int size)
        {
            if (type == 6) // hierarchical link
            {
                imageUrl = MenuLoader.GetImageUrl(ImageCacheService, StateProvider, size, "branch_element_new.ico");
            }
            else if (type == 7) // logical link
            {
                imageUrl = MenuLoader.GetImageUrl(ImageCacheService, StateProvider, size, "link_new.ico");
            }
            else
            {   //other
                imageUrl = string.Empty;
            }
        }
        /// <summary>
        /// Returns an empty string when the class manager or the class cannot be found. The suffix
        /// is added only for link types 6 and 7.
        /// </summary>
        private string GetButtonText(AddItemClass a)
        {
            string text = "";
            ClassManager state = StateProvider.GetClassManager()!;
            if (state != null)
            {
                Class l = state.GetClass(a.ClassId);
                if (l != null)
                {
                    text += l.DisplayName;
                    if (a.LnkType == 6)
                    {
                        text += " (hierarchisch)";
                    }
                    else if (a.LnkType == 7)
                    {
                        text += " (logisch)";
                    }
                }
            }
            return text;
        }

        /// <summary>
        /// Displays the docking template window for the specified object and positions the
        /// window near the user's current mouse location.
        /// </summary>
        /// <remarks>The window position is calculated based on the user's mouse coordinates. This method
        /// does not perform any action if the window object reference is not set.</remarks>
        /// <param name="currentObject">The current basic object. Must not be null.</param>
        /// <param name="activeWindow">The index of the tab to activate.</param>
        /// <returns>A task that represents the asynchronous operation of showing the window.</returns>
        public async Task ShowWindow(BasicObject? currentObject = null, int activeWindow = 0)
        {
            // Calling this before the first render is a silent no-op, and the window does not
            // open.
            if (_baseWindow != null)
            {
                _itemsToAdd.Clear();
                _currentObject = currentObject;
                // The backing field is set directly so that only the single render at the end
                // happens.
                _activeTabIndex = activeWindow;
                IMouseInfo mouseInfo = StateProvider.MouseInfo!;
                if (mouseInfo != null)
                {
                    MousePosition mp = mouseInfo.GetMousePosition();
                    // When no screen size is available, the previous position is kept, because
                    // both coordinates are written only in this branch.
                    ScreenSize ss = (await mouseInfo.GetScreenSizeAsync())!;
                    if (ss != null)
                    {
                        // The mouse Y is clamped so the top offset never goes negative. For
                        // example, MouseY 10 becomes 30, giving "0px"; MouseY 200 gives "170px".
                        // MouseX is not clamped, so an X below 30 gives a negative left value.
                        if (mp.MouseY < 30)
                            mp.MouseY = 30;
                        WindowTop = (mp.MouseY - 30).ToString("0") + "px";
                        WindowLeft = (mp.MouseX - 30).ToString("0") + "px";
                    }
                }

                _baseWindow.IsVisible = true;
                // InvokeAsync marshals the render onto the renderer's synchronization context,
                // because callers may come from outside it.
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Handles the button click event, closes the associated modal window and switches to the selected dock mode.
        /// </summary>
        /// <remarks>This method hides the modal window associated with the button click and then notifies
        /// the parent through OnSwitchDockMode. Exceptions raised by the callback are ignored.</remarks>
        /// <param name="obj">The mouse event arguments associated with the button click that triggered this event.</param>
        /// <param name="mode">The mode string indicating which dock mode to switch to.</param>
        /// <returns>A task that represents the asynchronous operation of handling the button click.</returns>
        private async Task ButtonClicked(MouseEventArgs obj, string mode)
        {
            if (_baseWindow != null)
            {
                // The window is hidden and rerendered before the callback runs, so it closes even
                // when the handler throws or takes a long time.
                _baseWindow.IsVisible = false;
                await InvokeAsync(StateHasChanged);
            }
            // With no handler bound, a click only closes the window.
            if (OnSwitchDockMode.HasDelegate)
            {
                try
                {
                    await OnSwitchDockMode.InvokeAsync(mode);
                }
                catch
                {

                }
            }
        }

    }
}
