/*
 * Renders a modal Telerik window with a titlebar icon, title text, an optional title fragment, an
 * optional close action, the caller's content and a button bar, plus a media query that switches
 * to a mobile layout. When the viewport is at most 640.98px wide, the media query sets MobileMode,
 * whose setter re-renders. In that mode width and height become 100%, the position is pinned to
 * 0px, and the button bar moves above the content. Moves and height changes from the window go
 * back to the caller through WindowLeftChanged, WindowTopChanged and HeightChanged. The close
 * action sets IsVisible false before raising CloseRequested. The CSS classes on the window come
 * from GetStyle and depend on the theme in the StateProvider options.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.CompilerServices;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using PririDex.Common.Icons;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.NavBar;
using PririDex.SharedComponents.Services;
using PririDex.Common.Dialog;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Logging;
using PririDex.Common.Models.DisplaySettings;
using Microsoft.JSInterop;
using Telerik.Blazor.Components;

namespace PririDex.SharedComponents.Controls {
	public class SmModalWindow : SeltavanBaseWindow {
		protected override void BuildRenderTree(RenderTreeBuilder builder) {
			// The outer span carries the instance Id and the Sm-ModalWindow class, and the style
			// block below is emitted again with every instance.
			builder.OpenElement(1, "span");
			builder.AddAttribute(2, "id", Id);
			builder.AddAttribute(3, "class", "Sm-ModalWindow");
			// These rules target the classes that GetStyle adds (Sm-ModalWindow-Window,
			// Sm-ModalWindow-Window-content) and the spans built in the title fragment, so
			// renaming a class on either side breaks the styling.
			builder.AddMarkupContent(4, @"<style>
        .Sm-ModalWindow-Window-content .k-window-content {
            max-height: 100vh; /* cap to viewport if window height is auto */
        }
        .Sm-ModalWindow-Window .k-window-titlebar {
        /* A light-to-dark gradient to mimic glass */
        background: linear-gradient(to bottom, #f9f9f9 0%, #C1D8FF 50%, #DDEAFD 100%);
        /* Older vendor prefixes if needed:
        background: -moz-linear-gradient(top, #f9f9f9 0%, #e3e6e8 50%, #d5d8da 100%);
        background: -webkit-linear-gradient(top, #f9f9f9 0%, #e3e6e8 50%, #d5d8da 100%);
        */
        /* A thin border to define the window edge */
        border: 1px solid #b5b5b5;
        border-bottom: none; /* typically the title bar has no bottom border */
        /* Add a little shadow “glow” effect inside the titlebar */
        box-shadow: inset 0 1px 0 rgba(255, 255, 255, 0.6);
        /* Text styling */
        color: #4041A0; /* text color */
        text-shadow: 0 1px 0 #fff; /* helps text pop on lighter backgrounds */
        padding: 6px 10px; /* spacing for title text */
        /* To ensure gradient covers entire bar, make sure the height is set
        (or let Kendo’s default sizing handle it). */
        min-height: 28px;
        }

        /* The light-blue glass title bar with its brand-blue text belongs to the default theme only (the profile-card gradient
           below follows the same rule through the theme list). Every other swatch, the dark ones included, keeps the title-bar
           colours of its own theme, so no bright strip sits on a dark window. */
        html:not([data-sm-theme='default-main']) .Sm-ModalWindow-Window .k-window-titlebar {
        background: var(--kendo-color-surface);
        border-color: var(--kendo-color-border);
        box-shadow: none;
        color: var(--kendo-color-on-app-surface);
        text-shadow: none;
        }

        .Sm-ModalWindow-Window .k-window-title {
        padding-block: 0em;
        }

        /* Wrapper of TitleContent: it borrows the drag-ignore class of Telerik's action area, so reset that area's layout. */
        .Sm-ModalWindow-Window .sm-modal-title-content {
        display: inline-flex;
        align-items: center;
        margin: 0 0 0 12px;
        padding: 0;
        flex: 0 0 auto;
        }

        /* With a title fragment the title becomes a row: only the text truncates, the fragment keeps its full width
           (a narrow window clipped the ""Persönlich"" segment of the Optionen level switch). */
        .Sm-ModalWindow-Window .k-window-title:has(.sm-modal-title-content) {
        display: flex;
        align-items: center;
        min-width: 0;
        }

        .Sm-ModalWindow-Window .k-window-title:has(.sm-modal-title-content) > img {
        flex: 0 0 auto;
        }

        .Sm-ModalWindow-Window .sm-modal-title-text {
        flex: 1 1 auto;
        min-width: 0;
        overflow: hidden;
        text-overflow: ellipsis;
        white-space: nowrap;
        }

        /* The gradient comes from the root variables of MainLayout (OptionModel.GetRootSettings), not from this block: windows
           with persisted content render this block once, possibly with the options of the previous session, and kept that
           theme's gradient (D13: auto showed the dark theme's transparent body). The fallback is the Default gradient. */
        .Sm-ModalWindow-Window .k-window-content {
            background: linear-gradient(180deg, var(--sm-profilecard-gradient-from, #DEE9F5), var(--sm-profilecard-gradient-to, #EFF6FD)) !important;
        }

        .Sm-ModalWindow-Window .sm-window-content {
            background: linear-gradient(180deg, var(--sm-profilecard-gradient-from, #DEE9F5), var(--sm-profilecard-gradient-to, #EFF6FD)) !important;
        }

        .Sm-ModalWindow-Window .k-list-item {
        border: 1px groove var(--kendo-color-border-alt)
        }

    </style>

    ");
			// Each integer is a sequence number that the renderer uses to match frames between
			// renders. The numbers must stay constant and unique for their position, so a new
			// frame needs new numbers rather than a shifted order.
			builder.OpenComponent<TelerikWindow>(5);
			// Class is recomputed on every render, so a theme change or a MobileMode change takes
			// effect on the next render.
			builder.AddComponentParameter(6, "Class", RuntimeHelpers.TypeCheck(GetStyle()));
			builder.AddComponentParameter(7, "Width", RuntimeHelpers.TypeCheck(WidthStyle));
			builder.AddComponentParameter(8, "Height", RuntimeHelpers.TypeCheck(HeightStyle));
			builder.AddComponentParameter(9, "Size", RuntimeHelpers.TypeCheck(Size));
			builder.AddComponentParameter(10, "Modal", RuntimeHelpers.TypeCheck(true));
			// Modal is always on. With PersistContent the window content stays in the DOM while
			// the window is hidden, instead of being rebuilt.
			builder.AddComponentParameter(11, "PersistContent", RuntimeHelpers.TypeCheck(true));
			// A new height is only forwarded through OnHeightChanged and is never stored here, so
			// HeightWeb keeps whatever the parent passes.
			builder.AddComponentParameter(12, "HeightChanged",
				RuntimeHelpers.TypeCheck(EventCallback.Factory.Create<string>(this, OnHeightChanged)));

			builder.AddComponentParameter(13, "Resizable", RuntimeHelpers.TypeCheck(Resizable));
			builder.AddComponentParameter(14, "Visible", RuntimeHelpers.TypeCheck(IsVisible));
			// Visible is bound both ways to IsVisible. When the window closes itself, false is
			// written back here without raising CloseRequested; only the close action's handler
			// raises that.
			builder.AddComponentParameter(15, "VisibleChanged",
				RuntimeHelpers.TypeCheck(EventCallback.Factory.Create<bool>(this,
				RuntimeHelpers.CreateInferredEventCallback(this, delegate(bool __value) { IsVisible = __value; }, IsVisible))));
			// Top and Left are read through BoundWindowTop and BoundWindowLeft, so in mobile mode
			// the window sits at 0px while WindowTop and WindowLeft keep the last desktop values.
			// A move first writes the stored value and then reports it to the parent.
			builder.AddComponentParameter(16, "Top", RuntimeHelpers.TypeCheck(BoundWindowTop));
			builder.AddComponentParameter(17, "TopChanged",
				EventCallback.Factory.Create<string>(this, async (string __value) => { BoundWindowTop = __value; await WindowTopChanged.InvokeAsync(__value); }));
			builder.AddComponentParameter(18, "Left", RuntimeHelpers.TypeCheck(BoundWindowLeft));
			builder.AddComponentParameter(19, "LeftChanged",
				EventCallback.Factory.Create<string>(this, async (string __value) => { BoundWindowLeft = __value; await WindowLeftChanged.InvokeAsync(__value); }));
			builder.AddAttribute(20, "WindowTitle", (RenderFragment)(__builder2 =>
			{
				__builder2.OpenElement(21, "img");
				__builder2.AddAttribute(22, "src", MenuLoader.GetImageUrl(ImageCacheService, StateProvider, 24, WindowIcon));
				__builder2.AddAttribute(23, "alt", " ");
				__builder2.AddAttribute(24, "width", "20");
				__builder2.AddAttribute(25, "height", "20");
				__builder2.CloseElement();
				// Without TitleContent the title is plain text after a non-breaking space. With
				// it, the text gets its own span so that the style block's :has rules turn the
				// title into a flex row where only the text is truncated.
				if (TitleContent == null) {
					__builder2.AddContent(26, $"\u00a0{WindowTitle}");
				} else {
					__builder2.OpenElement(27, "span");
					__builder2.AddAttribute(28, "class", "sm-modal-title-text");
					__builder2.AddContent(29, $"\u00a0{WindowTitle}");
					__builder2.CloseElement();
					__builder2.OpenElement(30, "span");
					__builder2.AddAttribute(31, "class", "k-window-titlebar-actions sm-modal-title-content");
					__builder2.AddContent(32, TitleContent);
					__builder2.CloseElement();
				}
			}));
			builder.AddAttribute(33, "WindowActions", (RenderFragment)(__builder2 =>
			{
				// AllowCloseWindow defaults to false, so by default the title bar has no close
				// action at all.
				if (AllowCloseWindow) {
					__builder2.OpenComponent<WindowAction>(34);
					__builder2.AddComponentParameter(35, "Title", "Schließen");
					__builder2.AddComponentParameter(36, "Icon",
						RuntimeHelpers.TypeCheck<object>(Telerik.SvgIcons.SvgIcon.X));
					__builder2.AddComponentParameter(37, "OnClick",
						RuntimeHelpers.TypeCheck<EventCallback<MouseEventArgs>>(EventCallback.Factory.Create<MouseEventArgs>(
						this, OnCancelClickHandler)));
					__builder2.CloseComponent();
				}
			}));
			builder.AddAttribute(38, "WindowContent", (RenderFragment)(__builder2 =>
			{
				// Exactly one of the two MobileMode branches adds ButtonBar, so it appears once
				// per render: above the content on mobile and below it otherwise.
				if (MobileMode) {
					__builder2.AddContent(39, ButtonBar);
				}

				__builder2.AddContent(40, WindowContent);
				if (!MobileMode) {
					__builder2.AddContent(41, ButtonBar);
				}
			}));
			builder.CloseComponent();
			builder.AddMarkupContent(42, "\r\n    ");
			// OnChange passes true while the viewport matches the query. Assigning MobileMode
			// calls StateHasChanged, so the layout switches at once.
			builder.OpenComponent<TelerikMediaQuery>(43);
			builder.AddComponentParameter(44, "Media", "(max-width: 640.98px)");
			builder.AddComponentParameter(45, "OnChange",
				RuntimeHelpers.TypeCheck(EventCallback.Factory.Create<bool>(this, delegate(bool changed) { MobileMode = changed; })));
			builder.CloseComponent();
			builder.CloseElement();
		}

		[Parameter] public bool AllowCloseWindow { get; set; }

		[Parameter] public RenderFragment TitleContent { get; set; }

		[Parameter] [EditorRequired] public RenderFragment WindowContent { get; set; }

		[Parameter] [EditorRequired] public RenderFragment ButtonBar { get; set; }

		[Parameter] public EventCallback<string> HeightChanged { get; set; }

		[Parameter] public EventCallback<MouseEventArgs> CloseRequested { get; set; }

		/// <summary>
		/// The setter always writes WindowLeft, even in mobile mode, where the getter ignores it.
		/// The value is also raised through WindowLeftChanged, so a parent binding it keeps the
		/// same position on its next render.
		/// </summary>
		private string? BoundWindowLeft {
			get { return MobileMode ? "0px" : WindowLeft; }
			set { WindowLeft = value; }
		}

		private string? BoundWindowTop {
			get { return MobileMode ? "0px" : WindowTop; }
			set { WindowTop = value; }
		}

		/// <summary>
		/// Width takes priority when it is positive: Width 500 gives "500px", while the default -1
		/// (or 0) falls back to WidthWeb, which is empty unless set. Mobile mode overrides both
		/// with "100%".
		/// </summary>
		private string WidthStyle {
			get {
				if (MobileMode) {
					return "100%";
				}

				return Width > 0 ? Width + "px" : WidthWeb;
			}
		}

		/// <summary>
		/// There is no integer height counterpart to Width; only HeightWeb is used outside mobile
		/// mode.
		/// </summary>
		private string HeightStyle {
			get { return MobileMode ? "100%" : HeightWeb; }
		}

		[Inject] private IImageCacheService ImageCacheService { get; set; }

		[Inject] private IHelperService HelperService { get; set; }

		[Inject] private ICameraService CameraService { get; set; }

		[Inject] private SplashScreenHandler Splash { get; set; }

		[Inject] private MemoryLogger Logger { get; set; }

		[Inject] private ThemeFactory ThemesFactory { get; set; }

		[Inject] private PririDex.SharedComponents.Application.MandantSelectionWindowsHandler
			MandantSelectionWindowsHandling { get; set; }

		[Inject] private PririDex.SharedComponents.DisplaySettings.OptionsWindowHandler OptionsWindowHandling { get; set; }

		[Inject] private ClipboardService ClipboardService { get; set; }

		[Inject] private PririDex.Common.Objects.Seltavan.BasicObjectManager Bom { get; set; }

		[Inject] private PririDex.Common.Infrastructure.ISeltavanClientClient SeltavanClient { get; set; }

		[Inject] private IJSRuntime Js { get; set; }

		[Parameter] public string BackgroundGradientFrom { get; set; } = "#BDDAFE";

		[Parameter] public string BackgroundGradientTo { get; set; } = "#BDDAFE";

		[Parameter] public string Size { get; set; } = "";

		[Parameter] public int Width { get; set; } = -1;

		[Parameter] public string WidthWeb { get; set; } = "";

		[Parameter] public string HeightWeb { get; set; } = "";

		[Parameter] public string WindowTitle { get; set; } = string.Empty;

		[Parameter] public string WindowIcon { get; set; } = "window.ico";

		[Parameter] public bool Resizable { get; set; } = true;

		[Parameter] public string WindowLeft { get; set; } = string.Empty;

		[Parameter] public string WindowTop { get; set; } = string.Empty;

		/// <summary>Reports the window's new left position when it is moved (two-way WindowLeft).</summary>
		[Parameter] public EventCallback<string> WindowLeftChanged { get; set; }

		/// <summary>Reports the window's new top position when it is moved (two-way WindowTop).</summary>
		[Parameter] public EventCallback<string> WindowTopChanged { get; set; }

		private bool _mobileMode;

		/// <summary>
		/// Only the media query callback sets MobileMode. Every assignment triggers a render, even
		/// when the value is unchanged.
		/// </summary>
		public bool MobileMode {
			get { return _mobileMode; }
			private set {
				_mobileMode = value;
				StateHasChanged();
			}
		}

		private void VisibleChangedHandler(bool currVisible) {
		}

		/// <summary>
		/// With theme "default-main" on desktop the result is "Sm-ModalWindow-Window
		/// Sm-ModalWindow-Window-content ". With any other theme on mobile it is "", leaving only
		/// Telerik's own styling.
		/// </summary>
		public string GetStyle() {
			string result = "";
			if (!HasSeparateStyle()) {
				result = result + "Sm-ModalWindow-Window ";
			}

			if (!MobileMode) {
				result += "Sm-ModalWindow-Window-content ";
			}

			return result;
		}

		/// <summary>
		/// IsVisible is cleared first, so the window hides even when no CloseRequested handler is
		/// attached. The handler receives the original click event.
		/// </summary>
		private async Task OnCancelClickHandler(MouseEventArgs e) {
			IsVisible = false;
			if (CloseRequested.HasDelegate) {
				await CloseRequested.InvokeAsync(e);
			}
		}

		/// <summary>
		/// Setting WidthWeb to "80%" has no effect while Width is positive, and a later parent
		/// render that passes WidthWeb replaces it. InvokeAsync lets this be called from outside
		/// the renderer's context.
		/// </summary>
		public async Task InvokeStateChange() {
			WidthWeb = "80%";
			await InvokeAsync(StateHasChanged);
		}

		/// <summary>
		/// The result is false only for the themes "auto" and "default-main". Missing options count
		/// as a separate style, so with null options the Sm-ModalWindow-Window class is left out.
		/// </summary>
		private bool HasSeparateStyle() {
			bool result = true;
			OptionModel optionModel = StateProvider.GetOptions();
			if (optionModel != null) {
				string theme = optionModel.Theme;
				if (theme == "auto" || theme == "default-main") {
					result = false;
				}
			}

			return result;
		}

		/// <summary>
		/// Without a listener the new height is dropped.
		/// </summary>
		private async Task OnHeightChanged(string height) {
			if (HeightChanged.HasDelegate) {
				await HeightChanged.InvokeAsync(height);
			}
		}
	}
}
