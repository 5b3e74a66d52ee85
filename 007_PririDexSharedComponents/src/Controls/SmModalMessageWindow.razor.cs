/*
 * Wraps a modal Telerik window around caller-supplied content and a button bar, and adds a title
 * icon, an optional close action, theme-dependent CSS classes and a media query that switches to a
 * mobile layout. Visibility lives in _isVisible, which is two-way bound to the window's Visible
 * parameter. Making the window visible also turns off the wait indicator on the injected
 * account-management service. The media query feeds MobileMode, and its setter re-renders so that
 * WidthStyle is recomputed. The close action hides the window, re-renders and only then raises
 * OnCloseClicked.
 */
using System.Reflection.Emit;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Models;
using PririDex.Common.Models.DisplaySettings;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.NavBar;
using PririDex.SharedComponents.Services;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;

namespace PririDex.SharedComponents.Controls;

public class SmModalMessageWindow : SeltavanComponentBase
{

    /// <summary>
    /// Backing field for MobileMode; it is set only by the TelerikMediaQuery callback.
    /// </summary>
    private bool _mobileMode;

    /// <summary>
    /// Backing field for IsVisible; it starts false, so the window is hidden until a caller or the
    /// window's VisibleChanged event sets it.
    /// </summary>
    private bool _isVisible;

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

    [Parameter]
    public bool AllowCloseWindow { get; set; }

    /// <summary>
    /// Hosts the dialog inside an existing app Telerik window (Chromeless): the window is maximized to fill
    /// the host and drops its own titlebar/border so a nested chrome window doesn't appear.
    /// </summary>
    [Parameter]
    public bool Chromeless { get; set; }

    [Parameter]
    public bool FlipButtonBar { get; set; }

    [Parameter]
    public string Size { get; set; } = "";

    /// <summary>
    /// Pixel width used on desktop only when it is greater than zero; the default of -1, or zero,
    /// falls back to WidthCss.
    /// </summary>
    [Parameter]
    public int Width { get; set; } = -1;

    [Parameter]
    public required RenderFragment WindowContent { get; set; }

    [Parameter]
    public required RenderFragment ButtonBar { get; set; }

    [Parameter]
    public string WindowTitle { get; set; } = string.Empty;

    [Parameter]
    public string WindowIcon { get; set; } = "window.ico";

    /// <summary>
    /// When true, raises the dialog above other Telerik windows. Telerik assigns a window z-index only
    /// on focusin and keeps a stale value across show/hide, so a window opened from a lower-z window
    /// can render underneath it; the component's style pins the wrapper's z-index to keep such dialogs on top.
    /// </summary>
    [Parameter]
    public bool Topmost { get; set; }

    [Parameter]
    public string WidthCss { get; set; } = string.Empty;
    [Parameter]
    public string HeightCss { get; set; } = string.Empty;

    /// <summary>
    /// Mobile mode always yields "90%" and ignores both Width and WidthCss. Otherwise Width 400
    /// gives "400px", and Width -1 returns WidthCss, which may be empty.
    /// </summary>
    private string WidthStyle
    {
        get
        {
            if (!MobileMode)
            {
                return Width > 0 ? Width.ToString() + "px" : WidthCss;
            }
            return "90%";
        }
    }

    private string HeightStyle
    {
        get
        {
            return HeightCss;
        }
    }

    /// <summary>
    /// Builds a space-separated class list from three independent parts. With the default or auto
    /// theme, Chromeless true and Topmost false, the result is "Sm-SmModalMessageWindow-Window
    /// Sm-ModalWindow-Chromeless". With any other theme the same flags give "
    /// Sm-ModalWindow-Chromeless", so the glass styling selectors in the style block no longer
    /// match.
    /// </summary>
    private string WindowClass => (HasSeparateStyle()? "" : "Sm-SmModalMessageWindow-Window") +
        (Chromeless ? " Sm-ModalWindow-Chromeless" : "") +
        (Topmost ? " sm-messagebox-topmost" : "");

    public bool IsVisible
    {
        get { return _isVisible; }
        // The setter does not call StateHasChanged itself, so a caller that flips this value must
        // trigger a render for the window to follow.
        set
        {
            _isVisible = value;

            if (_isVisible)
            {
                // Opening the dialog clears the global waiting indicator so it does not stay over
                // the modal; closing leaves the indicator untouched.
                StateProvider.ShowWaitingIndicator = false;
            }
        }
    }

    [Parameter]
    public EventCallback OnCloseClicked { get; set; }

    public bool MobileMode
    {
        get => _mobileMode;
        // Calling StateHasChanged here makes WidthStyle's mobile and desktop switch take effect as
        // soon as the media query reports a change.
        private set
        {
            _mobileMode = value;
            StateHasChanged();
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "span");
        __builder.AddAttribute(1, "id", Id);
        __builder.AddAttribute(2, "class", "Sm-SmModalMessageWindow");
        // The style block is emitted with every instance. The default theme gets a glass gradient
        // title bar and a light-blue content area, while other themes fall back to Kendo CSS
        // variables selected through the html data-sm-theme attribute. The Chromeless and Topmost
        // rules key off the classes that WindowClass adds.
        __builder.AddMarkupContent(3, "<style>\r\n        .Sm-SmModalMessageWindow-Window .k-window-titlebar {\r\n        /* A light-to-dark gradient to mimic glass */\r\n        background: linear-gradient(to bottom, #f9f9f9 0%, #C1D8FF 50%, #DDEAFD 100%);\r\n        /* Older vendor prefixes if needed:\r\n        background: -moz-linear-gradient(top, #f9f9f9 0%, #e3e6e8 50%, #d5d8da 100%);\r\n        background: -webkit-linear-gradient(top, #f9f9f9 0%, #e3e6e8 50%, #d5d8da 100%);\r\n        */\r\n        /* A thin border to define the window edge */\r\n        border: 1px solid #b5b5b5;\r\n        border-bottom: none; /* typically the title bar has no bottom border */\r\n        /* Add a little shadow “glow” effect inside the titlebar */\r\n        box-shadow: inset 0 1px 0 rgba(255, 255, 255, 0.6);\r\n        /* Text styling */\r\n        color: #4041A0; /* text color */\r\n        text-shadow: 0 1px 0 #fff; /* helps text pop on lighter backgrounds */\r\n        padding: 6px 10px; /* spacing for title text */\r\n        /* To ensure gradient covers entire bar, make sure the height is set\r\n        (or let Kendo’s default sizing handle it). */\r\n        min-height: 28px;\r\n        }\r\n\r\n        /* The light-blue glass title bar with its brand-blue text and the light-blue content belong to the default theme only.\r\n           Every other swatch, the dark ones included, keeps the title-bar and content colours of its own theme: the content text\r\n           colour comes from the theme, so a fixed light-blue fill would make it unreadable on the dark swatches. */\r\n        html:not([data-sm-theme='default-main']) .Sm-SmModalMessageWindow-Window .k-window-titlebar {\r\n        background: var(--kendo-color-surface);\r\n        border-color: var(--kendo-color-border);\r\n        box-shadow: none;\r\n        color: var(--kendo-color-on-app-surface);\r\n        text-shadow: none;\r\n        }\r\n\r\n        .Sm-SmModalMessageWindow-Window .k-window-title {\r\n        padding-block: 0em;\r\n        }\r\n\r\n        .Sm-SmModalMessageWindow-Window .k-window-content {\r\n        background-color: #BDDAFE;\r\n        }\r\n\r\n        html:not([data-sm-theme='default-main']) .Sm-SmModalMessageWindow-Window .k-window-content {\r\n        background-color: var(--kendo-color-surface);\r\n        }\r\n\r\n\r\n        .Sm-SmModalMessageWindow-Window .k-list-item {\r\n        border: 1px groove var(--kendo-color-border-alt)\r\n        }\r\n\r\n        /* Chromeless / embedded mode: fill the host window, no titlebar (so no X), no border/round. */\r\n        .Sm-ModalWindow-Chromeless .k-window-titlebar {\r\n        display: none !important;\r\n        }\r\n\r\n        .Sm-ModalWindow-Chromeless {\r\n        border: 0 !important;\r\n        border-radius: 0 !important;\r\n        box-shadow: none !important;\r\n        }\r\n\r\n        /* Same rule as SmMessageBox.razor: Telerik assigns a window z-index only on focusin and keeps\r\n           the stale value across hide/show, so a Topmost dialog pins its wrapper above every\r\n           Telerik-managed window and below HoverComponent (19101) / ViewWait (20001). */\r\n        .k-dialog-wrapper:has(> .sm-messagebox-topmost) {\r\n        z-index: 12000 !important;\r\n        }\r\n\r\n    </style>\r\n\r\n    ");
        __builder.OpenComponent<TelerikWindow>(4);
        __builder.AddComponentParameter(5, "Class", RuntimeHelpers.TypeCheck<string>(WindowClass));
        // Chromeless windows start maximized so they fill the host, which together with the hidden
        // title bar makes them look embedded.
        __builder.AddComponentParameter(6, "State", RuntimeHelpers.TypeCheck<WindowState>(Chromeless ? WindowState.Maximized : WindowState.Default));
        __builder.AddComponentParameter(7, "Width", RuntimeHelpers.TypeCheck<string>(WidthStyle));
        __builder.AddComponentParameter(8, "Height", RuntimeHelpers.TypeCheck<string>(HeightStyle));
        __builder.AddComponentParameter(9, "Size", RuntimeHelpers.TypeCheck<string>(Size));
        // Modal is fixed to true, so the window always blocks the page behind it.
        __builder.AddComponentParameter(10, "Modal", RuntimeHelpers.TypeCheck<bool>(true));
        __builder.AddComponentParameter(11, "PersistContent", RuntimeHelpers.TypeCheck<bool>(true));
        __builder.AddComponentParameter(12, "Top", RuntimeHelpers.TypeCheck<string>(MobileMode ? "" : ""));
        __builder.AddComponentParameter(13, "Left", RuntimeHelpers.TypeCheck<string>(MobileMode ? "" : ""));
        __builder.AddComponentParameter(14, "Visible", RuntimeHelpers.TypeCheck<bool>(IsVisible));
        // Two-way binding: when Telerik reports a visibility change, it goes through the IsVisible
        // setter, so the wait-indicator reset also applies to Telerik-initiated changes.
        __builder.AddComponentParameter(15, "VisibleChanged", RuntimeHelpers.TypeCheck<EventCallback<bool>>(EventCallback.Factory.Create<bool>(this, RuntimeHelpers.CreateInferredEventCallback<bool>(this, (Action<bool>)(__value =>
        {
            IsVisible = __value;
        }), IsVisible))));
        __builder.AddAttribute(16, "WindowTitle", (RenderFragment)(__builder2 =>
        {
            __builder2.OpenElement(17, "img");
            // The icon is requested at size 24 from the image cache and then drawn at 20 by 20
            // pixels.
            __builder2.AddAttribute(18, "src", MenuLoader.GetImageUrl(ImageCacheService, StateProvider, 24, WindowIcon));
            __builder2.AddAttribute(19, "alt", " ");
            __builder2.AddAttribute(20, "width", "20");
            __builder2.AddAttribute(21, "height", "20");
            __builder2.CloseElement();
            __builder2.AddMarkupContent(22, "\r\n            &nbsp;");
            __builder2.AddContent(23, WindowTitle);
        }));
        __builder.AddAttribute(24, "WindowActions", (RenderFragment)(__builder2 =>
        {
            // The close button is rendered only when AllowCloseWindow is set; otherwise the title
            // bar has no close action of its own.
            if (AllowCloseWindow)
            {
                __builder2.OpenComponent<WindowAction>(25);
                __builder2.AddComponentParameter(26, "Title", "Schließen");
                __builder2.AddComponentParameter(27, "Icon", RuntimeHelpers.TypeCheck<object>(SvgIcon.X));
                __builder2.AddComponentParameter(28, "OnClick", RuntimeHelpers.TypeCheck<EventCallback<MouseEventArgs>>(EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelClickHandler)));
                __builder2.CloseComponent();
            }
        }));
        __builder.AddAttribute(29, "WindowContent", (RenderFragment)(__builder2 =>
        {
            // While hidden, neither WindowContent nor ButtonBar is built, so caller content is
            // created only when the window is shown.
            if (!IsVisible)
            {
                return;
            }
            // FlipButtonBar places the button bar above the content instead of below it.
            if (FlipButtonBar)
            {
                __builder2.AddContent(30, ButtonBar);
                __builder2.AddContent(31, WindowContent);
            }
            else
            {
                __builder2.AddContent(32, WindowContent);
                __builder2.AddContent(33, ButtonBar);
            }
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(34, "\r\n    ");
        __builder.OpenComponent<TelerikMediaQuery>(35);
        // The query matches viewports up to 640.98px wide. OnChange passes true inside that range
        // and false above it, and the value goes straight into MobileMode.
        __builder.AddComponentParameter(36, "Media", "(max-width: 640.98px)");
        __builder.AddComponentParameter(37, "OnChange", RuntimeHelpers.TypeCheck<EventCallback<bool>>(EventCallback.Factory.Create<bool>(this, (Action<bool>)(changed =>
        {
            MobileMode = changed;
        }))));
        __builder.CloseComponent();
        __builder.CloseElement();
    }

    /// <summary>
    /// Runs for the title-bar close action only.
    /// </summary>
    private async Task OnCancelClickHandler(MouseEventArgs e)
    {            
        // Hiding comes first, so an OnCloseClicked handler already sees IsVisible as false.
        IsVisible = false;
        // An explicit render is needed because the IsVisible setter does not schedule one.
        await InvokeAsync(() => { this.StateHasChanged(); });
        // Without a registered handler the window just hides and the parent is not notified.
        if (OnCloseClicked.HasDelegate)
        {
            await OnCloseClicked.InvokeAsync(null);
        }
    }

    /// <summary>
    /// Returns false only when options exist and their theme is "auto" or "default-main". Any other
    /// theme, missing options or a null StateProvider returns true, which leaves out the glass
    /// window class. For example, Theme "auto" gives false, so WindowClass includes
    /// "Sm-SmModalMessageWindow-Window".
    /// </summary>
    private bool HasSeparateStyle()
    {
        bool result = true;
        OptionModel options = this.StateProvider?.GetOptions();
        // The "or" pattern applies to options.Theme, so this reads as: options non-null and Theme
        // equal to one of the two strings.
        if (options is not null && options.Theme is "auto" or "default-main")
        {
            result = false;
        }
        return result;
    }
}
