/*
 * Defines round number badges for the Telerik SVG icon system: the digits zero to nine and a
 * nine-plus badge, each a private class nested in a Blazor component. Every nested class sets
 * Name, Content and ViewBox in its constructor, so an instance is complete once created. No icon
 * class holds state or depends on another. The component itself gets its services by property
 * injection and renders no markup.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using Telerik.SvgIcons;

namespace PririDex.SharedComponents.Icons;
/// <summary>
/// SeltavanIcons extends the Telerik SvgIcons.
/// </summary>
public partial class SeltavanIcons : ComponentBase
{
    /// <summary>
    /// Blazor calls this to build the component's output; since nothing is added to the builder,
    /// placing SeltavanIcons in a page renders nothing visible.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
    }

    /// <summary>
    /// Service for caching SVG icon content to avoid repeated HTTP requests.
    /// </summary>
    [Inject] private IImageCacheService ImageCacheService { get; set; } = null!;
    /// <summary>
    /// The Blazor container assigns each [Inject] property when the component is created, before
    /// lifecycle methods run. The null! initializer only silences nullable warnings. A service that
    /// is not registered makes component creation throw rather than leaving a null here.
    /// </summary>
    [Inject] private IHelperService HelperService { get; set; } = null!;
    [Inject] private ICameraService CameraService { get; set; } = null!;
    [Inject] private SplashScreenHandler Splash { get; set; } = null!;
    [Inject] private MemoryLogger Logger { get; set; } = null!;
    [Inject] private ThemeFactory ThemesFactory { get; set; } = null!;
    [Inject] private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = null!;
    [Inject] private OptionsWindowHandler OptionsWindowHandling { get; set; } = null!;
    [Inject] private ClipboardService ClipboardService { get; set; } = null!;
    [Inject] private BasicObjectManager Bom { get; set; } = null!;
    [Inject] private ISeltavanClientClient SeltavanClient { get; set; } = null!;
    [Inject] private IJSRuntime Js { get; set; } = null!;


    /// <summary>
    /// All icons share one layout: a white circle centered at 15.5,15.5 with radius 14 and a 1-unit
    /// stroke. It spans 1 to 30 and so stays inside the 32 by 32 view box. The half-unit
    /// coordinates put 1-unit strokes on pixel centers at 32 pixels, which keeps lines sharp.
    /// Because these classes are private, only code inside SeltavanIcons can create them.
    /// </summary>
    private class Number0Svg : SvgIconBase
    {
        /// <summary>
        /// All values are set here, so a new icon carries everything the Telerik icon needs and
        /// nothing changes afterwards.
        /// </summary>
        public Number0Svg()
        {
            // Names follow a number-plus-digit pattern, and number9Plus is the one name with an
            // extra suffix.
            Name = "number0";
            // The ring path draws the circle as four cubic segments with control offset 7.732,
            // which is 14 times 0.5523, the usual factor for approximating a radius-14 circle. The
            // zero is a closed oval from x 11.5 to 19.5 and y 8.5 to 22.5, so it is 8 units wide
            // and 14 tall.
            Content = """
                      <g id="icon">
                          <path d="M15.5,1.5c7.732,0,14,6.268,14,14s-6.268,14,-14,14S1.5,23.232,1.5,15.5S7.768,1.5,15.5,1.5z" fill="#FFFFFF" stroke="#383838" stroke-width="1" stroke-miterlimit="5"/>
                          <path d="M15.5,8.5c-3.406,0,-4,3.134,-4,7s0.594,7,4,7c3.406,0,4,-3.134,4,-7S18.906,8.5,15.5,8.5z" fill="none" stroke="#228BCB" stroke-width="1" stroke-miterlimit="5"/>
                        </g>
                      """;
            // A 32 by 32 view box makes one unit one pixel at 32 pixels. Every icon here uses it
            // so the ring geometry matches across all of them.
            ViewBox = "0 0 32 32";
        }
    }

    private class Number1Svg : SvgIconBase
    {
        public Number1Svg()
        {
            Name = "number1";
            // In a C# raw string literal, each content line must begin with the closing
            // delimiter's indentation, and that indentation is stripped. The ring is a circle
            // element here rather than the curve path used elsewhere. The digit runs from
            // 12.3,11.6 up 3.1 units to 15.4,8.5, steps 0.1 to x 15.5, then drops 14.567 to about
            // y 23.07, so the stem sits on the ring's center column.
            Content = """
                        <g id="icon">
                          <circle cx="15.5" cy="15.5" r="14" fill="#FFFFFF" stroke="#383838" stroke-width="1" stroke-miterlimit="5"/>
                          <path d="M12.3,11.6l3.1,-3.1h0.1v14.567" fill="none" stroke="#228BCB" stroke-width="1" stroke-miterlimit="5"/>
                        </g>
                      """;
            ViewBox = "0 0 32 32";
        }
    }


    private class Number2Svg : SvgIconBase
    {
        public Number2Svg()
        {
            Name = "number2";
            // The stroke starts at the base's right end, 20.402,22.5, and runs left 8.871 units to
            // x 11.531. It then climbs the diagonal and bowl, tops out at y 8.5 and ends on the
            // upper left near 11.58,11.70.
            Content = """
                        <g id="icon">
                          <path d="M15.498,1.504c7.731,0,13.998,6.267,13.998,13.998S23.229,29.5,15.498,29.5S1.5,23.233,1.5,15.502S7.767,1.504,15.498,1.504z" fill="#FFFFFF" stroke="#383838" stroke-width="1" stroke-miterlimit="5"/>
                          <path d="M20.402,22.5h-8.871l0.029,-1.433c0.016,-0.763,0.369,-1.489,0.982,-2.016l6.105,-5.242c0.308,-0.383,0.753,-1.01,0.753,-1.965C19.4,9.997,17.649,8.5,15.488,8.5c-2.106,0,-3.822,1.421,-3.908,3.203" fill="none" stroke="#228BCB" stroke-width="1" stroke-miterlimit="5"/>
                        </g>
                      """;
            ViewBox = "0 0 32 32";
        }
    }

    private class Number3Svg : SvgIconBase
    {
        public Number3Svg()
        {
            Name = "number3";
            // Two subpaths, each opened with M, draw the upper and lower bowls. Both end with a
            // 0.651-unit stroke at y 15.5, so they meet in the middle.
            Content = """
                        <g id="icon">
                          <path d="M1.5,15.5c0,7.732,6.268,14,14,14s14,-6.268,14,-14S23.232,1.5,15.5,1.5S1.5,7.768,1.5,15.5z" fill="#FFFFFF" stroke="#383838" stroke-width="1" stroke-miterlimit="5"/>
                          <path d="M11.5,11.808C11.571,10.52,12.283,8.5,15.497,8.5c3.409,0,4.003,2.272,4.003,3.534c0,1.797,-1.432,3.072,-3.973,3.466h-0.651M11.5,19.184c0.071,1.288,0.783,3.308,3.997,3.308c3.409,0,4.003,-2.272,4.003,-3.534c0,-1.634,-1.422,-3.067,-3.973,-3.458h-0.651" fill="none" stroke="#228BCB" stroke-width="1" stroke-miterlimit="5"/>
                        </g>
                      """;
            ViewBox = "0 0 32 32";
        }
    }

    private class Number4Svg : SvgIconBase
    {
        public Number4Svg()
        {
            Name = "number4";
            // The points run from 20,18.5 left to 9.5,18.5 for the crossbar, up the diagonal to
            // 16.3,8, then down the stem at x 16.5 to y 23. The miter join keeps the corners
            // pointed within the miter limit of 5.
            Content = """
                        <g id="icon">
                          <circle cx="15.5" cy="15.5" r="14" fill="#FFFFFF" stroke="#383838" stroke-width="1" stroke-miterlimit="5"/>
                          <polyline points="20,18.5 9.5,18.5 9.5,18.3 16.3,8 16.5,8 16.5,23" fill="none" stroke="#228BCB" stroke-width="1" stroke-miterlimit="5" stroke-linejoin="miter"/>
                        </g>
                      """;
            ViewBox = "0 0 32 32";
        }
    }

    private class Number5Svg : SvgIconBase
    {
        public Number5Svg()
        {
            Name = "number5";
            // From 10.46,22.5 the base runs 5.324 units right and the bowl closes at about
            // 11.75,15.5. The stroke then rises 0.978 right and 7 up to 12.73,8.5, and H20.4
            // finishes the top bar at an absolute x.
            Content = """
                        <g id="icon">
                          <path d="M15.5,1.5c7.732,0,14,6.268,14,14s-6.268,14,-14,14S1.5,23.232,1.5,15.5S7.768,1.5,15.5,1.5z" fill="#FFFFFF" stroke="#383838" stroke-width="1" stroke-miterlimit="5"/>
                          <path d="M10.46,22.5h5.324c3.231,0,3.794,-2.25,3.794,-3.5c0,-1.25,-0.563,-3.5,-3.794,-3.5h-4.032l0.978,-7H20.4" fill="none" stroke="#228BCB" stroke-width="1" stroke-miterlimit="5"/>
                        </g>
                      """;
            ViewBox = "0 0 32 32";
        }
    }

    private class Number6Svg : SvgIconBase
    {
        public Number6Svg()
        {
            Name = "number6";
            // The first subpath is a closed loop centered near 15.51,18.43. The second, starting
            // at 11.528,18.4, is the rising tail that ends near the upper right.
            Content = """
                        <g id="icon">
                          <path d="M15.5,1.5c7.732,0,14,6.268,14,14s-6.268,14,-14,14S1.5,23.232,1.5,15.5S7.768,1.5,15.5,1.5z" fill="#FFFFFF" stroke="#383838" stroke-width="1" stroke-miterlimit="5"/>
                          <path d="M11.5,18.43c0,1.453,0.596,4.07,4.014,4.07c3.418,0,4.014,-2.617,4.014,-4.07c0,-1.453,-0.596,-4.07,-4.014,-4.07C12.096,14.359,11.5,16.976,11.5,18.43zM11.528,18.4v-3.136c0,-3.035,-0.18,-7.289,6.879,-6.69l0.582,0.138" fill="none" stroke="#228BCB" stroke-width="1" stroke-miterlimit="5"/>
                        </g>
                      """;
            ViewBox = "0 0 32 32";
        }
    }

    private class Number7Svg : SvgIconBase
    {
        public Number7Svg()
        {
            Name = "number7";
            // After the diagonal from 13.489,23 to 19.027,12.343 and a curve, V8.5 goes up to an
            // absolute y. Then h-8.474 draws the top bar left to x 11.026.
            Content = """
                        <g id="icon">
                          <path d="M15.5,1.5c7.732,0,14,6.268,14,14s-6.268,14,-14,14S1.5,23.232,1.5,15.5S7.768,1.5,15.5,1.5z" fill="#FFFFFF" stroke="#383838" stroke-width="1" stroke-miterlimit="5"/>
                          <path d="M13.489,23l5.538,-10.657c0.312,-0.603,0.473,-1.261,0.473,-1.927V8.5h-8.474" fill="none" stroke="#228BCB" stroke-width="1" stroke-miterlimit="5"/>
                        </g>
                      """;
            ViewBox = "0 0 32 32";
        }
    }

    private class Number8Svg : SvgIconBase
    {
        public Number8Svg()
        {
            Name = "number8";
            // The upper loop spans x 11.8 to 19.3 and y 8.5 to 15.047. The lower loop spans x 11.3
            // to 19.757 and y 15.047 to 22.5, so both loops touch near y 15.047.
            Content = """
                      <g id="icon">
                          <path d="M15.5,1.5c7.732,0,14,6.268,14,14s-6.268,14,-14,14S1.5,23.232,1.5,15.5S7.768,1.5,15.5,1.5z" fill="#FFFFFF" stroke="#383838" stroke-width="1" stroke-miterlimit="5"/>
                          <path d="M15.498,8.5c3.149,0,3.802,2.073,3.802,3.25s-0.653,3.297,-3.802,3.297S11.8,12.927,11.8,11.75S12.349,8.5,15.498,8.5zM11.3,18.747c0,1.321,0.619,3.753,4.17,3.753s4.287,-2.432,4.287,-3.753s-0.736,-3.7,-4.287,-3.7S11.3,17.426,11.3,18.747z" fill="none" stroke="#228BCB" stroke-width="1" stroke-miterlimit="5"/>
                        </g>
                      """;
            ViewBox = "0 0 32 32";
        }
    }

    private class Number9Svg : SvgIconBase
    {
        public Number9Svg()
        {
            Name = "number9";
            // A closed loop centered near 15.52,12.59 forms the head. A second subpath from
            // 19.501,12.617 draws the tail down and to the left.
            Content = """
                      <g id="icon">
                          <path d="M15.5,1.5c7.732,0,14,6.268,14,14s-6.268,14,-14,14S1.5,23.232,1.5,15.5S7.768,1.5,15.5,1.5z" fill="#FFFFFF" stroke="#383838" stroke-width="1" stroke-miterlimit="5"/>
                          <path d="M19.529,12.587c0,-1.453,-0.596,-4.07,-4.014,-4.07c-3.418,0,-4.014,2.617,-4.014,4.07c0,1.453,0.596,4.07,4.014,4.07C18.933,16.658,19.529,14.04,19.529,12.587zM19.501,12.617v3.136c0,3.035,0.18,7.289,-6.879,6.69l-0.582,-0.138" fill="#FFFFFF" stroke="#228BCB" stroke-width="1" stroke-miterlimit="5"/>
                        </g>
                      """;
            ViewBox = "0 0 32 32";
        }
    }

    private class Number9PlusSvg : SvgIconBase
    {
        public Number9PlusSvg()
        {
            Name = "number9Plus";
            // The nine uses the same relative commands as Number9Svg, shifted 3 units left (start
            // x 19.529 becomes 16.529). The plus is a 7-unit bar from 18 to 25 at y 15.5 and a
            // 7-unit bar at x 21.5 from 12 to 19, crossing at 21.5,15.5.
            Content = """
                        <g id="icon">
                          <path d="M15.5,1.5c7.732,0,14,6.268,14,14s-6.268,14,-14,14S1.5,23.232,1.5,15.5S7.768,1.5,15.5,1.5z" fill="#FFFFFF" stroke="#383838" stroke-width="1" stroke-miterlimit="5"/>
                          <path d="M16.529,12.587c0,-1.453,-0.596,-4.07,-4.014,-4.07c-3.418,0,-4.014,2.617,-4.014,4.07c0,1.453,0.596,4.07,4.014,4.07C15.933,16.658,16.529,14.04,16.529,12.587zM16.501,12.617v3.136c0,3.035,0.18,7.289,-6.879,6.69l-0.582,-0.138M18,15.5h7M21.5,12v7" fill="none" stroke="#228BCB" stroke-width="1" stroke-miterlimit="5"/>
                        </g>
                      """;
            // Keeping the shared view box lets the shifted nine and the plus sit inside the same
            // ring as the single digits.
            ViewBox = "0 0 32 32";
        }
    }
}
