/*
 * Serves an anonymous page at /link/{Key} that turns a key of the form "objectId,classId" into a
 * custom-scheme link and redirects the browser to it. OnParametersSet clears any earlier target,
 * builds the public origin from the current request and asks TryBuildTarget for the link.
 * BuildRenderTree then reads TargetUrl. With a target, the page adds a zero-delay meta refresh, an
 * open button and a download link. Without one, it shows an alert and only the download link.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using PririDex.Server.WebApi.Services;

namespace PririDex.Server.Components.Pages;

[AllowAnonymous]
[Route("/link/{Key}")]
public class OpenClient : ComponentBase
{
	private const string DownloadLinkText = "Client herunterladen";
	private const string DownloadLinkStyle = "color:#52616B";

	/// <summary>
	/// Two runs of ASCII digits separated by exactly one comma; signs, spaces and extra commas
	/// fail.
	/// </summary>
	private static readonly Regex ObjectKeyPattern = new(
		pattern: "^[0-9]+,[0-9]+$",
		options: RegexOptions.CultureInvariant);

	[Parameter]
	public string? Key { get; set; }

	[CascadingParameter]
	private HttpContext? HttpContext { get; set; }

	private string? TargetUrl { get; set; }

	private bool HasValidTarget => TargetUrl is not null;

	/// <summary>
	/// Root of the application under the path base, e.g. path base "/app" gives "/app/", an empty
	/// base gives "/", and no HttpContext falls back to "/".
	/// </summary>
	private string InstallerPageUrl =>
		HttpContext?.Request.PathBase.Add("/").Value ?? "/";

	protected override void OnParametersSet()
	{
		// Reset first so that new parameters on the same instance never keep an earlier link.
		TargetUrl = null;

		// Without an HttpContext no origin can be built, so the page renders the invalid-link
		// state.
		if (HttpContext is null)
		{
			return;
		}

		var origin =
			$"{PublicRequestInfo.GetPublicScheme(HttpContext.Request)}://" +
			PublicRequestInfo.GetPublicHost(HttpContext.Request);
		if (TryBuildTarget(Key, origin, out var target))
		{
			TargetUrl = target;
		}
	}

	internal static bool TryBuildTarget(
		string? rawKey,
		string origin,
		out string target)
	{
		target = string.Empty;

		if (string.IsNullOrWhiteSpace(rawKey))
		{
			return false;
		}

		string generation;
		try
		{
			// The route value may still carry percent escapes such as %2C for the comma; a
			// UriFormatException here rejects the key.
			generation = Uri.UnescapeDataString(rawKey);
		}
		catch (UriFormatException)
		{
			return false;
		}

		// The pattern is checked after unescaping, so an escaped comma is accepted but anything
		// besides digits and one comma is not.
		if (!ObjectKeyPattern.IsMatch(generation))
		{
			return false;
		}

		var parts = generation.Split(',', 2);
		// Digits alone can still overflow int, e.g. "9999999999,1" matches the pattern but fails
		// here; NumberStyles.None also forbids signs and whitespace.
		if (!int.TryParse(
				parts[0],
				NumberStyles.None,
				CultureInfo.InvariantCulture,
				out var objectId) ||
			!int.TryParse(
				parts[1],
				NumberStyles.None,
				CultureInfo.InvariantCulture,
				out var objectClassId))
		{
			return false;
		}

		// The comma is written as %2c in the path and the origin is fully escaped so it stays one
		// query value; re-formatting the parsed ints turns "007" into "7".
		target =
			$"mirovio://soft.app/{objectId}%2c{objectClassId}" +
			$"?origin={Uri.EscapeDataString(origin)}";
		return true;
	}

	protected override void BuildRenderTree(RenderTreeBuilder builder)
	{
		RenderFragment titleContent = title => title.AddContent(2, "CalmeLor - Link");

		// Sequence numbers are fixed per source position so the renderer can diff; the valid and
		// invalid branches use disjoint numbers.
		builder.OpenComponent<PageTitle>(0);
		builder.AddAttribute(1, nameof(PageTitle.ChildContent), titleContent);
		builder.CloseComponent();

		// The meta refresh with delay 0 opens the link as soon as the head is applied; it is
		// emitted only when a target exists.
		if (HasValidTarget)
		{
			RenderFragment headContent = head =>
			{
				head.OpenElement(5, "meta");
				head.AddAttribute(6, "http-equiv", "refresh");
				head.AddAttribute(7, "content", "0;url=" + TargetUrl);
				head.CloseElement();
			};

			builder.OpenComponent<HeadContent>(3);
			builder.AddAttribute(4, nameof(HeadContent.ChildContent), headContent);
			builder.CloseComponent();
		}

		builder.OpenElement(8, "main");
		builder.AddAttribute(9, "style",
			"min-height:100vh;display:flex;align-items:center;justify-content:center;padding:24px 20px;" +
			"background:radial-gradient(125% 95% at 50% 26%,#FBFCFC 0%,#F0F4F6 54%,#E6EDF0 100%);" +
			"font-family:'Segoe UI',Tahoma,system-ui,sans-serif;color:#2C333C");

		builder.OpenElement(10, "section");
		builder.AddAttribute(11, "style",
			"width:min(640px,100%);background:#FFFFFF;border-radius:28px;border:1px solid #E2E9EC;" +
			"box-shadow:0 32px 70px -30px rgba(84,110,122,.35),0 10px 26px -12px rgba(84,110,122,.2);" +
			"padding:clamp(28px,5vw,48px);text-align:center");
		builder.AddMarkupContent(12,
			"<h1 style=\"margin:0 0 14px;font-size:clamp(28px,5vw,40px);line-height:1.1\">CalmeLor-Link</h1>");

		// Valid state: a short notice, a button to the same link in case the refresh does nothing,
		// and the download link.
		if (HasValidTarget)
		{
			builder.AddMarkupContent(13,
				"<p style=\"margin:0;color:#66727C;font-size:17px;line-height:1.6\">\r\n" +
				"                CalmeLor wird geöffnet. Falls nichts geschieht, verwenden Sie bitte die Schaltfläche.\r\n" +
				"            </p>\r\n            ");

			builder.OpenElement(14, "a");
			builder.AddAttribute(15, "class", "ec-btn");
			builder.AddAttribute(16, "href", TargetUrl);
			builder.AddMarkupContent(17, "CalmeLor öffnen");
			builder.CloseElement();

			builder.AddMarkupContent(18, "\r\n            ");

			builder.OpenElement(19, "div");
			builder.AddAttribute(20, "style", "margin-top:20px");
			builder.OpenElement(21, "a");
			builder.AddAttribute(22, "href", InstallerPageUrl);
			builder.AddAttribute(23, "style", DownloadLinkStyle);
			builder.AddContent(24, DownloadLinkText);
			builder.CloseElement();
			builder.CloseElement();
		}
		else
		{
			// Invalid state: an alert paragraph followed by the same download link.
			builder.AddMarkupContent(25,
				"<p role=\"alert\" style=\"margin:0;color:#9B2C2C;font-size:17px;line-height:1.6\">\r\n" +
				"                Der Link ist ungültig und kann nicht geöffnet werden.\r\n" +
				"            </p>\r\n            ");

			builder.OpenElement(26, "div");
			builder.AddAttribute(27, "style", "margin-top:20px");
			builder.OpenElement(28, "a");
			builder.AddAttribute(29, "href", InstallerPageUrl);
			builder.AddAttribute(30, "style", DownloadLinkStyle);
			builder.AddContent(31, DownloadLinkText);
			builder.CloseElement();
			builder.CloseElement();
		}

		// Closes the section, then main, in the reverse order of opening.
		builder.CloseElement();
		builder.CloseElement();
	}
}
