/*
 * A Blazor component that shows a text line beside an info button and hides the text by switching
 * its CSS class between fade-hidden and fade-visible, whose styles it renders inline. Hovering
 * reveals the text, Show and Hide set the class directly, and ShowTextForAsync reveals the text
 * for a given time. Clicking the button raises OnInfoClicked.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Sentry;
using System.Text.Json;
using System.Threading.Tasks;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;
using static System.Net.WebRequestMethods;

namespace PririDex.SharedComponents.Application
{
	public class StatusBar : ComponentBase
	{
		/// <summary>
		/// Starts hidden, and this field alone decides whether the text is visible.
		/// </summary>
		private string CssClass = "fade-hidden";

		public string Text { get; set; }

		[Inject]
		private Common.Icons.IImageCacheService ImageCacheService { get; set; }

		[Inject]
		private Infrastructure.Service.IHelperService HelperService { get; set; }

		[Inject]
		private Infrastructure.Service.ICameraService CameraService { get; set; }

		[Inject]
		private Loading.SplashScreenHandler Splash { get; set; }

		[Inject]
		private Common.Logging.MemoryLogger Logger { get; set; }

		[Inject]
		private Common.DisplaySettings.ThemeFactory ThemesFactory { get; set; }

		[Inject]
		private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }

		[Inject]
		private DisplaySettings.OptionsWindowHandler OptionsWindowHandling { get; set; }

		[Inject]
		private Services.ClipboardService ClipboardService { get; set; }

		[Inject]
		private Common.Objects.Seltavan.BasicObjectManager Bom { get; set; }

		[Inject]
		private Common.Infrastructure.ISeltavanClientClient SeltavanClient { get; set; }

		[Inject]
		private Microsoft.JSInterop.IJSRuntime Js { get; set; }

		[Parameter]
		public EventCallback<string> OnInfoClicked { get; set; }

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			builder.AddMarkupContent(0, "<style>\r\n    .statusbar-container {\r\n        display: inline-flex;\r\n        align-items: center;\r\n        transition: all 0.3s ease-in-out;\r\n    }\r\n\r\n    .statusbar-text {\r\n        display: inline-block;\r\n        margin-right: 6px;\r\n        white-space: nowrap;\r\n        overflow: hidden;\r\n        transition: opacity 0.3s ease-in-out, width 0.3s ease-in-out, margin-right 0.3s ease-in-out;\r\n    }\r\n\r\n    .fade-visible {\r\n        opacity: 1;\r\n        width: auto;\r\n        margin-right: 6px;\r\n    }\r\n\r\n    .fade-hidden {\r\n        opacity: 0;\r\n        width: 0;\r\n        margin-right: 0;\r\n    }\r\n</style>\r\n\r\n");
			builder.OpenElement(1, "div");
			builder.AddAttribute(2, "class", "statusbar-container");
			// Handlers wired through EventCallback re-render the component after they run, which
			// is why OnMouseOver and OnMouseOut need no StateHasChanged.
			builder.AddAttribute(3, "onmouseover", EventCallback.Factory.Create<MouseEventArgs>(this, OnMouseOver));
			builder.AddAttribute(4, "onmouseout", EventCallback.Factory.Create<MouseEventArgs>(this, OnMouseOut));

			builder.OpenElement(5, "div");
			builder.AddAttribute(6, "class", "statusbar-text " + this.CssClass);
			// Text is wrapped in MarkupString, so it is rendered as HTML rather than as escaped
			// text.
			builder.AddContent(7, new MarkupString(this.Text ?? string.Empty));
			builder.CloseElement();

			builder.AddMarkupContent(8, "\r\n    ");

			builder.OpenComponent<TelerikButton>(9);
			builder.AddComponentParameter(10, "Icon", SvgIcon.InfoCircle);
			builder.AddComponentParameter(11, "FillMode", "flat");
			// The button keeps fade-visible at all times; only the text fades.
			builder.AddComponentParameter(12, "Class", "fade-visible");
			builder.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ButtonClicked));
			builder.CloseComponent();

			builder.CloseElement();
		}

		private void OnMouseOver()
		{
			CssClass = "fade-visible";
		}

		private void OnMouseOut()
		{
			CssClass = "fade-hidden";
		}

		/// <summary>
		/// Show and Hide only set the class, so the change appears at the next render, which
		/// something else has to trigger.
		/// </summary>
		public void Show()
		{
			CssClass = "fade-visible";
		}

		public void Hide()
		{
			CssClass = "fade-hidden";
		}

		/// <summary>
		/// A null text keeps the current Text. Each StateHasChanged renders one state. Task.Delay
		/// throws for negative values other than -1, and -1 waits forever.
		/// </summary>
		public async Task ShowTextForAsync(int milliseconds, string text = null)
		{
			if (text != null)
			{
				this.Text = text;
			}

			this.CssClass = "fade-visible";
			this.StateHasChanged();
			await Task.Delay(milliseconds);
			this.CssClass = "fade-hidden";
			this.StateHasChanged();
		}

		#region "info button"

		/// <summary>
		/// Runs only when a handler is bound and passes it an empty string. Exceptions from the
		/// handler are caught and dropped, so they do not surface from the click.
		/// </summary>
		private async Task ButtonClicked(Microsoft.AspNetCore.Components.Web.MouseEventArgs obj)
		{
			if (this.OnInfoClicked.HasDelegate)
			{
				try
				{
					await this.OnInfoClicked.InvokeAsync(string.Empty);
				}
				catch
				{

				}
			}
		}
		#endregion
	}
}
