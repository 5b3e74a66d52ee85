/*
 * Supplies Telerik SVG icons through static properties of the nested SvgIcons class. The icon
 * classes derive from SvgIconBase and set Name and Content, the inner SVG markup, and the two
 * drawn signs also set a ViewBox; those signs use a fixed white stroke with no fill.
 */
using Microsoft.AspNetCore.Components;
using Telerik.SvgIcons;

namespace PririDex.SharedComponents.Icons;

public partial class SeltavanIcons : ComponentBase
{
	public static class SvgIcons
	{
		/// <summary>
		/// Each getter builds a new instance, so changes to a returned icon don't reach other
		/// callers.
		/// </summary>
		public static ISvgIcon Number0 { get { return new Number0Svg(); } }
		public static ISvgIcon Number1 { get { return new Number1Svg(); } }
		public static ISvgIcon Number2 { get { return new Number2Svg(); } }
		public static ISvgIcon Number3 { get { return new Number3Svg(); } }
		public static ISvgIcon Number4 { get { return new Number4Svg(); } }
		public static ISvgIcon Number5 { get { return new Number5Svg(); } }
		public static ISvgIcon Number6 { get { return new Number6Svg(); } }
		public static ISvgIcon Number7 { get { return new Number7Svg(); } }
		public static ISvgIcon Number8 { get { return new Number8Svg(); } }
		public static ISvgIcon Number9 { get { return new Number9Svg(); } }
		public static ISvgIcon Number9Plus { get { return new Number9PlusSvg(); } }
		/// <summary>
		/// The type is qualified because inside SvgIcons the bare name SeltavanLogo resolves to this
		/// property, not the nested icon class; the same holds for WebLogo and AppLogo.
		/// </summary>
		public static ISvgIcon SeltavanLogo { get { return new SeltavanIcons.SeltavanLogo(); } }
		public static ISvgIcon WebLogo { get { return new SeltavanIcons.WebLogo(); } }
		public static ISvgIcon AppLogo { get { return new SeltavanIcons.AppLogo(); } }

		public static ISvgIcon DuplicateSign { get { return new DuplicateSignSvg(); } }
		public static ISvgIcon PlusSign { get { return new PlusSignSvg(); } }

	}

	/// <summary>
	/// A 20-unit rounded square inset 2 units in the 24-unit box, crossed at its centre (12,12) by
	/// two 7-unit strokes.
	/// </summary>
	private class PlusSignSvg : SvgIconBase
	{
		public PlusSignSvg()
		{
			Name = "PlusSign";
			Content = "<g id=\"Complete\">\r\n\r\n" +
				"<g id=\"add-square\">\r\n\r\n" +
				"<g>\r\n\r\n" +
				"<rect data-name=\"--Rectangle\" fill=\"none\" height=\"20\" id=\"_--Rectangle\" rx=\"2\" ry=\"2\" stroke=\"#FFFFFF\" stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" width=\"20\" x=\"2\" y=\"2\"/>\r\n\r\n" +
				"<line fill=\"none\" stroke=\"#FFFFFF\" stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" x1=\"15.5\" x2=\"8.5\" y1=\"12\" y2=\"12\"/>\r\n\r\n" +
				"<line fill=\"none\" stroke=\"#FFFFFF\" stroke-linecap=\"round\" stroke-linejoin=\"round\" stroke-width=\"2\" x1=\"12\" x2=\"12\" y1=\"15.5\" y2=\"8.5\"/>\r\n\r\n" +
				"</g>\r\n\r\n" +
				"</g>\r\n\r\n" +
				"</g>";
			ViewBox = "0 0 24 24";
		}
	}

	/// <summary>
	/// Within the translate(2 2) group the first path is the front square, x 4.5 to 16.5 and y 0.5
	/// to 12.5. The matrix(0 1 -1 0 17 -4) maps (x,y) to (17-y, x-4), turning the vertical plus
	/// stroke (10.5,3.5)-(10.5,9.5) into (13.5,6.5)-(7.5,6.5), so both strokes cross at the
	/// square's centre (10.5,6.5).
	/// </summary>
	private class DuplicateSignSvg : SvgIconBase
	{
		public DuplicateSignSvg()
		{
			Name = "DuplicateSign";
			Content = "<g fill=\"none\" fill-rule=\"evenodd\" stroke=\"#FFFFFF\" stroke-linecap=\"round\" stroke-linejoin=\"round\" transform=\"translate(2 2)\">\n\r" +
				"<path d=\"m16.5 10.5v-8c0-1.1045695-.8954305-2-2-2h-8c-1.1045695 0-2 .8954305-2 2v8c0 1.1045695.8954305 2 2 2h8c1.1045695 0 2-.8954305 2-2z\"/>\n\r" +
				"<path d=\"m4.5 4.50345827h-2c-1.1045695 0-2 .8954305-2 2v7.99654173c0 1.1045695.8954305 2 2 2h.00345528l8.00000002-.0138241c1.1032187-.001906 1.9965447-.8967767 1.9965447-1.9999971v-1.9827205\"/>\n\r" +
				"<path d=\"m10.5 3.5v6\"/>\n\r" +
				"<path d=\"m10.5 3.5v6\" transform=\"matrix(0 1 -1 0 17 -4)\"/>\n\r" +
				"</g>";
			ViewBox = "0 0 21 21";
		}
	}

	// The logo artwork is not in the repository: these three are plain stand-ins (name, empty
	// content) until the artwork is added.
	private class SeltavanLogo : SvgIconBase
	{
		/// <summary>
		/// Unlike the two signs, these logo classes set no ViewBox.
		/// </summary>
		public SeltavanLogo()
		{
			Name = "SeltavanLogo";
			Content = string.Empty;
		}
	}

	private class WebLogo : SvgIconBase
	{
		public WebLogo()
		{
			Name = "WebLogo";
			Content = string.Empty;
		}
	}

	private class AppLogo : SvgIconBase
	{
		public AppLogo()
		{
			Name = "AppLogo";
			Content = string.Empty;
		}
	}
}
