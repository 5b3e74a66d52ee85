/*
 * Renders the icon of one lookup entry: in the list for ClassId, the entry whose display text
 * equals LookupValue supplies an image path, which is used only if it ends in .svg. The SVG text
 * comes from a local cache or else from the server's Datamodel/GetSvgIcon endpoint, gets its width
 * and height set, and is rendered as raw markup. Without it the component shows an img for
 * AltImageUrl or nothing. Results are kept until ClassId or LookupValue changes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using Sentry;
using PririDex.Common.Identity;
using PririDex.Common.Icons;
using PririDex.Common.Logging;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.ProfileCard;
using PririDex.SharedComponents.ProfileCard.Model;
using System.Net.Http;
using System.Xml;
using Exception = System.Exception;

namespace PririDex.SharedComponents.Icons;

public class SeltavanLookupImage : ComponentBase
{
	private string _svgContent;

	/// <summary>
	/// Together with _resolvedLookupValue, holds the inputs the current result belongs to; the two
	/// start at 0 and null.
	/// </summary>
	private int _resolvedClassId;

	private string _resolvedLookupValue;

	// Lookup als Quelle
	[Parameter]
	[EditorRequired]
	public int ClassId { get; set; }

	[Parameter]
	[EditorRequired]
	public string LookupValue { get; set; }

	// Image constraints (html attrs width/height)
	[Parameter]
	[EditorRequired]
	public string Width { get; set; } = string.Empty;

	[Parameter]
	[EditorRequired]
	public string Height { get; set; } = string.Empty;

	[Parameter]
	public string AltImageUrl { get; set; }

	// interne Cache/Zwischenergebnis (nach Laden gesetzt)
	private string SvgFilePath { get; set; }

	// Services/Injections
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

	protected override async Task OnParametersSetAsync()
	{
		// A changed key clears the old result so the lookup runs again; with an unchanged key a
		// found path is reused, but its SVG text is loaded again.
		if (ClassId != _resolvedClassId || LookupValue != _resolvedLookupValue)
		{
			_resolvedClassId = ClassId;
			_resolvedLookupValue = LookupValue;
			SvgFilePath = null;
			_svgContent = null;
		}

		// 1) Lookup auflösen (falls SvgFilePath nicht vorbelegt)
		if (string.IsNullOrEmpty(SvgFilePath))
		{
			var all = await ProfileCardHelper.GetLookupListAsync(StateProvider, ClassId);
			if (all != null && all.Count > 0)
			{
				for (int i = 0; i < all.Count; i++)
				{
					// Only the first matching entry counts: if its image is not an SVG (compared
					// via ToUpper), the loop still stops and no icon loads.
					if (all[i].DisplayText == LookupValue)
					{
						if (all[i].Image.ToUpper().EndsWith(".SVG"))
						{
							SvgFilePath = all[i].Image;
						}

						break;
					}
				}
			}
		}

		// 2) SVG laden/inject, falls Icon definiert ist
		if (!string.IsNullOrEmpty(SvgFilePath))
		{
			try
			{
				// 1) Versuch: aus lokalem Cache
				_svgContent = SeltavanSvgIcon.FindSvgContent(SvgFilePath, false);
				// A cache hit returns before any HTTP request; an empty result falls through to
				// the server.
				if (!string.IsNullOrEmpty(_svgContent))
				{
					SentrySdk.AddBreadcrumb("SVG icon from cache: " + SvgFilePath,
						category: "svg",
						data: new Dictionary<string, string> { ["path"] = SvgFilePath });
					_svgContent = UpdateSvgContent(_svgContent);
					return;
				}

				var client = StateProvider.GetHttpClient();
				// The escaped path follows BaseAddress directly, so BaseAddress must end with a
				// slash; "icons/a b.svg" becomes icons%2Fa%20b.svg.
				var requestUri = $"{client.BaseAddress}Datamodel/GetSvgIcon?name={Uri.EscapeDataString(SvgFilePath)}";

				SentrySdk.AddBreadcrumb("Fetching SVG icon: " + SvgFilePath,
					category: "svg",
					data: new Dictionary<string, string> { ["path"] = SvgFilePath, ["url"] = requestUri });

				using var msg = await client.GetAsync(requestUri);
				// A failed status leaves _svgContent null, so rendering falls back to AltImageUrl.
				if (msg.IsSuccessStatusCode)
				{
					_svgContent = await msg.Content.ReadAsStringAsync();
					_svgContent = UpdateSvgContent(_svgContent);

					SentrySdk.AddBreadcrumb("SVG icon fetched: " + SvgFilePath,
						category: "svg",
						data: new Dictionary<string, string> { ["path"] = SvgFilePath });
				}
			}
			catch (Exception ex)
			{
				// Errors, including XML parse errors from UpdateSvgContent, are only logged at
				// debug level; content stored before the error is rendered without resizing.
				Log4NetLogger.Debug(typeof(SeltavanLookupImage), "OnParametersSetAsync failed", ex);
			}
		}
	}

	//Set Height and Width
	private string UpdateSvgContent(string xml)
	{
		string updXml = xml;
		// Both callers store the same text in _svgContent first, so parsing the field matches xml;
		// without both Width and Height the input comes back unchanged.
		if (!string.IsNullOrEmpty(Height) && !string.IsNullOrEmpty(Width) && !string.IsNullOrWhiteSpace(_svgContent))
		{
			// find root svg node
			var document = new XmlDocument();
			document.LoadXml(_svgContent);
			// local-name() also matches svg elements in the SVG namespace, which a plain //svg
			// path would miss.
			var nodeListSvg = document.SelectNodes("//*[local-name()='svg']");

			if (nodeListSvg != null && nodeListSvg.Count > 0)
			{
				foreach (XmlNode node in nodeListSvg)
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

					// The last svg element in document order wins; for a single root that is the
					// whole document minus any XML declaration, with, for example, width="24" and
					// height="24" added or overwritten.
					updXml = node.OuterXml;
				}
			}
		}

		return updXml;
	}

	protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
	{
		if (!String.IsNullOrEmpty(_svgContent))
		{
			// MarkupString inserts the text as raw HTML, without encoding.
			__builder.AddContent(0, (MarkupString)_svgContent);
			return;
		}

		if (!String.IsNullOrEmpty(AltImageUrl))
		{
			__builder.OpenElement(1, "img");
			__builder.AddAttribute(2, "src", AltImageUrl);
			__builder.AddAttribute(3, "alt"); // legt leeren Text bzw. Alt fest
			__builder.AddAttribute(4, "width", Width);
			__builder.AddAttribute(5, "height", Height);
			__builder.CloseElement();
		}
	}
}
