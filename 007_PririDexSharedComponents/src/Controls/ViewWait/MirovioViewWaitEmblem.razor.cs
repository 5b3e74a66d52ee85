/*
 * Draws the wait-window emblem as one block of static SVG markup. It holds two gear groups, each
 * made of a darker toothed path and a lighter ring path in a square viewBox. The component has no
 * parameters and keeps no state, so every render emits the same single markup frame. After the
 * first render, the diff has nothing to update.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Splash;
using PririDex.Common.DisplaySettings;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;

namespace PririDex.SharedComponents.Controls.ViewWait
{
    /// <summary>
    /// Renders the wait-window emblem: two grouped gears as static SVG, chosen via
    /// MirovioViewWaitSkin.EmblemComponent.
    /// </summary>
    public class MirovioViewWaitEmblem : ComponentBase
    {
        /// <summary>
        /// AddMarkupContent passes this string to the DOM as raw HTML, so any edit must keep tags
        /// and quotes balanced. The viewBox is 529 by 529 units starting at (-4, -13), so the
        /// drawing keeps a square aspect ratio and scales to whatever size CSS gives the svg. The
        /// root class and the classes sm-viewwait-gear-a and sm-viewwait-gear-b are the hooks
        /// stylesheets can target per gear. aria-hidden keeps assistive technology from announcing
        /// the decorative graphic. The second gear's offset sits on an inner g with
        /// translate(10.32,-10.32), apart from the classed outer group. A CSS transform set on
        /// sm-viewwait-gear-b therefore replaces only the outer group's transform and leaves that
        /// offset intact.
        /// </summary>
        private const string EmblemMarkup =
            "<svg class=\"sm-viewwait-emblem-mirovio\" viewBox=\"-4 -13 529 529\" aria-hidden=\"true\">" +
            "<g class=\"sm-viewwait-gear-a\">" +
            "<path d=\"m 200.7,184.25 21.15,-30.1 c 1,-1.4 2.35,-2.3 4.15,-2.5 7.45,-0.85 14.6,-0.05 21.15,2.35 6.55,2.35 12.5,6.35 17.65,11.8 1.25,1.3 1.75,2.85 1.6,4.6 l -3.2,36.6 c -0.35,4.05 1.3,7.7 4.55,10.2 3.55,2.7 6.95,5.6 10.25,8.6 3,2.8 6.9,3.75 10.8,2.7 l 35.55,-9.5 c 1.7,-0.45 3.3,-0.2 4.8,0.75 6.25,4.15 11.2,9.35 14.7,15.4 3.5,6 5.5,12.9 5.95,20.4 0.1,1.8 -0.5,3.3 -1.75,4.55 l -25.95,26 c -2.85,2.85 -4,6.7 -3.1,10.65 1,4.35 1.8,8.8 2.35,13.25 0.5,4.05 2.85,7.3 6.55,9.05 l 33.3,15.55 c 1.6,0.75 2.7,1.95 3.2,3.65 2.15,7.2 2.6,14.35 1.35,21.25 -1.2,6.85 -4.05,13.4 -8.55,19.45 -1.05,1.45 -2.5,2.2 -4.25,2.35 l -36.6,3.25 c -4.05,0.35 -7.35,2.55 -9.2,6.2 -2.1,4 -4.35,7.85 -6.75,11.6 -2.2,3.45 -2.5,7.45 -0.75,11.15 l 15.5,33.3 c 0.75,1.6 0.8,3.25 0.1,4.85 -3,6.9 -7.25,12.7 -12.6,17.15 -5.35,4.5 -11.75,7.7 -19.1,9.45 -1.7,0.4 -3.3,0.05 -4.75,-0.95 l -30.1,-21.05 c -3.35,-2.35 -7.3,-2.75 -11.1,-1.15 -4.1,1.7 -8.3,3.25 -12.65,4.6 -3.85,1.2 -6.65,4.05 -7.7,8 l -9.55,35.5 c -0.45,1.65 -1.45,2.95 -3.05,3.75 -6.7,3.35 -13.7,5.05 -20.65,5.05 -6.95,0 -13.95,-1.7 -20.65,-5.05 -1.6,-0.8 -2.6,-2.1 -3.05,-3.75 l -9.55,-35.5 c -1.05,-3.95 -3.85,-6.8 -7.7,-8 -4.35,-1.35 -8.55,-2.9 -12.65,-4.6 -3.8,-1.6 -7.75,-1.2 -11.1,1.15 L 89.2,477.3 c -1.45,1 -3.05,1.35 -4.75,0.95 -7.35,-1.75 -13.75,-4.95 -19.1,-9.45 -5.35,-4.45 -9.6,-10.25 -12.6,-17.15 -0.7,-1.6 -0.65,-3.25 0.1,-4.85 l 15.5,-33.3 c 1.75,-3.7 1.45,-7.7 -0.75,-11.1 -2.45,-3.8 -4.7,-7.65 -6.75,-11.65 C 59,387.1 55.7,384.9 51.6,384.55 L 15.05,381.3 C 13.3,381.15 11.85,380.4 10.8,378.95 6.3,372.9 3.45,366.35 2.25,359.5 1,352.6 1.45,345.45 3.6,338.25 c 0.5,-1.7 1.6,-2.9 3.2,-3.65 l 33.3,-15.55 c 3.7,-1.75 6.05,-5 6.55,-9.05 0.55,-4.45 1.35,-8.9 2.35,-13.2 0.9,-4 -0.25,-7.85 -3.1,-10.7 l -25.95,-26 c -1.25,-1.25 -1.85,-2.75 -1.75,-4.55 0.45,-7.5 2.45,-14.4 5.95,-20.4 3.5,-6.05 8.45,-11.25 14.7,-15.4 1.5,-0.95 3.1,-1.2 4.8,-0.75 l 35.5,9.5 c 3.95,1.05 7.85,0.1 10.85,-2.7 3.25,-3 6.7,-5.9 10.25,-8.6 3.25,-2.5 4.9,-6.15 4.55,-10.2 l -3.2,-36.6 c -0.15,-1.75 0.35,-3.3 1.6,-4.6 5.15,-5.45 11.1,-9.45 17.65,-11.8 6.55,-2.4 13.7,-3.2 21.15,-2.35 1.8,0.2 3.15,1.1 4.15,2.5 l 21.15,30.1 c 2.3,3.35 5.9,5.1 10,4.9 4.45,-0.2 8.95,-0.2 13.4,0 4.1,0.2 7.7,-1.55 10,-4.9 z M 184,272 c -30.95,0 -56,25.05 -56,56 0,30.95 25.05,56 56,56 30.95,0 56,-25.05 56,-56 0,-30.95 -25.05,-56 -56,-56 z\" fill=\"#788f9b\"></path>" +
            "<path d=\"m 184,208 c 66.25,0 120,53.75 120,120 0,66.25 -53.75,120 -120,120 C 117.75,448 64,394.25 64,328 64,261.75 117.75,208 184,208 Z m 0,48 c -39.75,0 -72,32.25 -72,72 0,39.75 32.25,72 72,72 39.75,0 72,-32.25 72,-72 0,-39.75 -32.25,-72 -72,-72 z\" fill=\"#afbdc3\"></path></g>" +
            "<g class=\"sm-viewwait-gear-b\"><g transform=\"translate(10.32,-10.32)\">" +
            "<path d=\"m 385.25,40 c 1.55,-0.7 2.9,-1.75 4.05,-3.2 l 22,-27.4 c 1.05,-1.3 2.45,-2.05 4.15,-2.15 7.15,-0.35 13.9,0.85 20,3.55 6.1,2.7 11.6,6.85 16.2,12.35 1.05,1.35 1.45,2.85 1.2,4.5 l -5.3,34.75 c -0.3,1.8 -0.15,3.55 0.4,5.15 2,2.1 3.85,4.3 5.6,6.55 1.55,0.8 3.25,1.2 5.05,1.2 l 35.15,0.1 c 1.65,0 3.1,0.65 4.25,1.9 4.75,5.4 8,11.45 9.7,17.85 1.75,6.45 1.9,13.3 0.45,20.35 -0.35,1.7 -1.3,2.95 -2.75,3.75 l -30.45,17.5 c -1.6,0.95 -2.85,2.15 -3.8,3.55 -0.4,2.9 -0.95,5.7 -1.65,8.5 0.35,1.65 1.1,3.25 2.25,4.7 l 21.8,27.5 c 1,1.3 1.45,2.85 1.15,4.5 -1.25,7.1 -3.95,13.4 -7.9,18.75 -3.95,5.35 -9.25,9.75 -15.65,13 -1.5,0.8 -3.1,0.8 -4.65,0.2 l -32.65,-12.9 c -1.7,-0.65 -3.45,-0.9 -5.15,-0.75 -2.45,1.45 -5.05,2.8 -7.65,4.05 -1.1,1.3 -1.85,2.85 -2.3,4.65 l -7.9,34.2 c -0.4,1.6 -1.3,2.9 -2.8,3.7 -6.3,3.45 -12.9,5.3 -19.6,5.5 -6.65,0.25 -13.35,-1.1 -19.9,-4.1 -1.55,-0.7 -2.55,-1.9 -3.05,-3.5 l -10.3,-33.6 c -0.5,-1.75 -1.4,-3.25 -2.55,-4.45 -2.75,-1.05 -5.4,-2.2 -7.95,-3.5 -1.7,-0.05 -3.4,0.35 -5.05,1.1 L 307.95,223 c -1.5,0.7 -3.05,0.8 -4.65,0.15 -6.6,-2.8 -12.2,-6.8 -16.5,-11.9 -4.35,-5.05 -7.45,-11.15 -9.2,-18.15 -0.4,-1.65 -0.1,-3.2 0.85,-4.55 l 19.8,-29 c 1.05,-1.5 1.65,-3.1 1.9,-4.8 -0.9,-2.75 -1.6,-5.55 -2.25,-8.4 -1,-1.35 -2.35,-2.45 -4,-3.25 l -31.6,-15.35 c -1.5,-0.7 -2.55,-1.9 -3,-3.5 -1.95,-6.95 -2.25,-13.8 -1,-20.35 1.25,-6.55 4.1,-12.8 8.45,-18.5 1.05,-1.35 2.45,-2.05 4.1,-2.2 l 35.05,-2.55 c 1.8,-0.15 3.5,-0.65 4.95,-1.55 1.6,-2.4 3.3,-4.7 5.1,-6.9 0.45,-1.65 0.45,-3.45 0.05,-5.2 l -7.7,-34.3 c -0.35,-1.6 -0.1,-3.15 0.9,-4.55 4.2,-5.85 9.35,-10.35 15.25,-13.45 5.9,-3.1 12.550,-4.8 19.75,-4.95 1.7,0 3.15,0.65 4.25,1.85 l 23.85,25.8 c 1.25,1.35 2.7,2.3 4.3,2.9 2.9,-0.25 5.75,-0.35 8.65,-0.3 z M 384,96 c -17.65,0 -32,14.35 -32,32 0,17.65 14.35,32 32,32 17.65,0 32,-14.35 32,-32 0,-17.65 -14.35,-32 -32,-32 z\" fill=\"#f98b00\"></path>" +
            "<path d=\"m 384,48 c 44.2,0 80,35.8 80,80 0,44.2 -35.8,80 -80,80 -44.2,0 -80,-35.8 -80,-80 0,-44.2 35.8,-80 80,-80 z m 0,32 c -26.5,0 -48,21.5 -48,48 0,26.5 21.5,48 48,48 26.5,0 48,-21.5 48,-48 0,-26.5 -21.5,-48 -48,-48 z\" fill=\"#ffb54c\"></path></g></g></svg>";

        /// <summary>
        /// Blazor fills this and each following [Inject] property from the service provider when
        /// the component is instantiated. If any of these types is not registered, creating the
        /// emblem throws. Every one of these services must therefore be available in the container
        /// wherever the emblem is rendered.
        /// </summary>
        [Inject]
        private IImageCacheService ImageCacheService { get; set; } = default!;

        [Inject]
        private IHelperService HelperService { get; set; } = default!;

        [Inject]
        private ICameraService CameraService { get; set; } = default!;

        [Inject]
        private SplashScreenHandler Splash { get; set; } = default!;

        [Inject]
        private MemoryLogger Logger { get; set; } = default!;

        [Inject]
        private ThemeFactory ThemesFactory { get; set; } = default!;

        [Inject]
        private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = default!;

        [Inject]
        private OptionsWindowHandler OptionsWindowHandling { get; set; } = default!;

        [Inject]
        private ClipboardService ClipboardService { get; set; } = default!;

        [Inject]
        private BasicObjectManager Bom { get; set; } = default!;

        [Inject]
        private ISeltavanClientClient SeltavanClient { get; set; } = default!;

        [Inject]
        private IJSRuntime Js { get; set; } = default!;

        /// <summary>
        /// The render tree is written directly in code rather than from a markup template, and it
        /// consists of a single markup frame.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence number 0 is constant, and the content is a constant string. Re-renders
            // therefore produce an identical frame, and the renderer makes no DOM changes after
            // the first.
            builder.AddMarkupContent(0, EmblemMarkup);
        }
    }
}
