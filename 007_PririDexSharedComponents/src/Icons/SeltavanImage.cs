/*
 * Blazor component that renders an SVG file inline at a given size when SVG icons are enabled.
 * OnParametersSetAsync looks the file up in the local SVG cache and otherwise fetches it from the
 * icon server's Datamodel/GetSvgIcon route. UpdateSvgContent then writes Width and Height onto the
 * svg element. BuildRenderTree emits the stored markup unescaped, or nothing while it is empty.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using PririDex.Common.Identity;
using PririDex.Common.Icons;
using PririDex.Common.Logging;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.NavBar;
using Exception = System.Exception;

namespace PririDex.SharedComponents.Icons;

public class SeltavanImage : ComponentBase
{
	private string _svgContent;

	// Image constraints (html attrs width/height)
	[Parameter]
	[EditorRequired]
	public string Width { get; set; } = string.Empty;

	[Parameter]
	[EditorRequired]
	public string Height { get; set; } = string.Empty;

	[Inject]
	private IAccountManagement StateProvider { get; set; }

	[Inject]
	private IImageCacheService ImageCacheService { get; set; }

	[Inject]
	private PririDex.Infrastructure.Service.IHelperService HelperService { get; set; }

	[Inject]
	private PririDex.Infrastructure.Service.ICameraService CameraService { get; set; }

	[Inject]
	private SplashScreenHandler Splash { get; set; }

	[Inject]
	private MemoryLogger Logger { get; set; }

	[Inject]
	private PririDex.Common.DisplaySettings.ThemeFactory ThemesFactory { get; set; }

	[Inject]
	private PririDex.SharedComponents.Application.MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }

	[Inject]
	private PririDex.SharedComponents.DisplaySettings.OptionsWindowHandler OptionsWindowHandling { get; set; }

	[Inject]
	private PririDex.SharedComponents.Services.ClipboardService ClipboardService { get; set; }

	[Inject]
	private PririDex.Common.Objects.Seltavan.BasicObjectManager Bom { get; set; }

	[Inject]
	private PririDex.Common.Infrastructure.ISeltavanClientClient SeltavanClient { get; set; }

	[Inject]
	private IJSRuntime Js { get; set; }

	[Parameter]
	public string SvgFilePath { get; set; }

	protected override async Task OnParametersSetAsync()
	{
		// Nur im SVG-Modus nachladen; im PNG-Modus kümmert sich SeltavanIcon selbst.
		if (!MenuLoader.UseSvgIcons)
			return;

		// With no path, the previous _svgContent is kept and rendered again.
		if (!string.IsNullOrEmpty(SvgFilePath))
		{
			try
			{
				// 1) Versuch: aus lokalem Cache
				_svgContent = SeltavanSvgIcon.FindSvgContent(SvgFilePath, false);
				if (!string.IsNullOrEmpty(_svgContent))
				{
					_svgContent = UpdateSvgContent(_svgContent);
					return;
				}

				var client = StateProvider.GetIconHttpClient();
				// The name is escaped, so icons/a b.svg travels as icons%2Fa%20b.svg. BaseAddress
				// needs a trailing slash because the URL is concatenated.
				var requestUri = $"{client.BaseAddress}Datamodel/GetSvgIcon?name={Uri.EscapeDataString(SvgFilePath)}";

				var msg = await client.GetAsync(requestUri);
				// On a failed status the empty cache result stays in _svgContent, so nothing is
				// drawn.
				if (msg.IsSuccessStatusCode)
				{
					_svgContent = await msg.Content.ReadAsStringAsync();
					_svgContent = UpdateSvgContent(_svgContent);
				}
			}
			catch (Exception ex)
			{
				// Malformed XML makes LoadXml throw inside UpdateSvgContent. On the cache path,
				// _svgContent then still holds the unsized markup, which is rendered as is.
				Log4NetLogger.Debug(typeof(SeltavanImage), "OnParametersSetAsync failed", ex);
			}
		}
	}

	//Set Height and Width
	private string UpdateSvgContent(string xml)
	{
		string updXml = xml;
		// Parses _svgContent rather than xml; callers assign _svgContent first, so both hold the
		// same text. Both sizes must be set, or the markup is returned unchanged.
		if (!string.IsNullOrEmpty(Height) && !string.IsNullOrEmpty(Width) && !string.IsNullOrWhiteSpace(_svgContent))
		{
			// find root svg node
			var document = new System.Xml.XmlDocument();
			document.LoadXml(_svgContent);
			var nodeListSvg = document.SelectNodes("//*[local-name()='svg']");

			if (nodeListSvg != null && nodeListSvg.Count > 0)
			{
				foreach (System.Xml.XmlNode node in nodeListSvg)
				{
					//set width
					if (node.Attributes != null)
					{
						var itemWidth = node.Attributes["width"];
						if (itemWidth == null)
						{
							var itemWidthAttribute = document.CreateAttribute("width");
							itemWidthAttribute.Value = Width;
							node.Attributes.Append(itemWidthAttribute);
						}
						else
						{
							itemWidth.Value = Width;
						}
					}

					//set height
					if (node.Attributes != null)
					{
						var itemHeight = node.Attributes["height"];
						if (itemHeight == null)
						{
							var itemHeightAttribute = document.CreateAttribute("height");
							itemHeightAttribute.Value = Height;
							node.Attributes.Append(itemHeightAttribute);
						}
						else
						{
							itemHeight.Value = Height;
						}
					}

					// Every svg element gets the sizes, but only the outer XML of the last one in
					// document order is returned. For a single root, any declaration or comment
					// outside it is dropped.
					updXml = node.OuterXml;
				}
			}
		}

		return updXml;
	}

	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		if (!String.IsNullOrEmpty(this._svgContent))
		{
			__builder.AddContent(0, (MarkupString)_svgContent);
			return;
		}
	}
}
