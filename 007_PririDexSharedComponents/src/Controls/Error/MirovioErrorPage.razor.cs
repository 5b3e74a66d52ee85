/*
 * Renders a full-screen error card with a fixed gear graphic, the Title and Subtitle texts and a
 * fixed notice, built by hand in BuildRenderTree. OnParametersSet keeps a formatted copy of the
 * Exception parameter and reformats only when a different exception instance arrives. After the
 * first render, the component looks up an optional IWindowChromeHost and tells it the strip is
 * unavailable. The render output is driven only by the two text parameters and the two markup
 * constants.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;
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
using PririDex.SharedComponents.HelpFunctions;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using Exception = System.Exception;

namespace PririDex.SharedComponents.Controls.Error
{
    public class MirovioErrorPage : ComponentBase
    {
        /// <summary>
        /// AddMarkupContent inserts this as raw HTML without encoding, so it must stay well-formed.
        /// The two gear groups keep their own class names, and the "!" badge sits after the svg
        /// inside the same wrapper div.
        /// </summary>
        private const string GearsMarkup =
            "<div class=\"mirovio-gearwrap\"><svg class=\"mirovio-gears\" viewBox=\"-52 -64 152 116\" aria-hidden=\"true\">" +
            "<g class=\"mirovio-gear-a\"><path fill=\"#788f9b\" d=\"M35.56 -5.63 L45.75 -4.81 L45.75 4.81 L35.56 5.63 L33.61 12.90 L42.02 18.71 L37.21 27.04 L27.98 22.66 L22.66 27.98 L27.04 37.21 L18.71 42.02 L12.90 33.61 L5.63 35.56 L4.81 45.75 L-4.81 45.75 L-5.63 35.56 L-12.90 33.61 L-18.71 42.02 L-27.04 37.21 L-22.66 27.98 L-27.98 22.66 L-37.21 27.04 L-42.02 18.71 L-33.61 12.90 L-35.56 5.63 L-45.75 4.81 L-45.75 -4.81 L-35.56 -5.63 L-33.61 -12.90 L-42.02 -18.71 L-37.21 -27.04 L-27.98 -22.66 L-22.66 -27.98 L-27.04 -37.21 L-18.71 -42.02 L-12.90 -33.61 L-5.63 -35.56 L-4.81 -45.75 L4.81 -45.75 L5.63 -35.56 L12.90 -33.61 L18.71 -42.02 L27.04 -37.21 L22.66 -27.98 L27.98 -22.66 L37.21 -27.04 L42.02 -18.71 L33.61 -12.90 Z\"></path>" +
            "<circle r=\"14\" fill=\"#5f7480\"></circle>" +
            "<circle r=\"5\" fill=\"#46565f\"></circle></g>" +
            "<g class=\"mirovio-gear-b\"><path fill=\"#8cbf3c\" d=\"M85.48 -32.99 L94.68 -32.59 L94.68 -23.41 L85.48 -23.01 L83.19 -16.73 L89.99 -10.51 L84.08 -3.48 L76.78 -9.09 L70.99 -5.75 L72.20 3.38 L63.15 4.98 L61.16 -4.01 L54.58 -5.17 L49.64 2.60 L41.68 -2.00 L45.94 -10.16 L41.65 -15.28 L32.86 -12.51 L29.72 -21.14 L38.23 -24.66 L38.23 -31.34 L29.72 -34.86 L32.86 -43.49 L41.65 -40.72 L45.94 -45.84 L41.68 -54.00 L49.64 -58.60 L54.58 -50.83 L61.16 -51.99 L63.15 -60.98 L72.20 -59.38 L70.99 -50.25 L76.78 -46.91 L84.08 -52.52 L89.99 -45.49 L83.19 -39.27 Z\"></path>" +
            "<circle cx=\"62\" cy=\"-28\" r=\"10\" fill=\"#6f9331\"></circle>" +
            "<circle cx=\"62\" cy=\"-28\" r=\"4.2\" fill=\"#4f6d24\"></circle></g></svg>" +
            "<div class=\"mirovio-badge\">!</div></div>";

        /// <summary>
        /// This fixed German notice is rendered whatever the Exception holds, and it does not
        /// include the exception text. The br tags work only because the string goes in as markup
        /// content.
        /// </summary>
        private const string DetailsMarkup =
            "<div class=\"mirovio-details\"><pre class=\"mirovio-trace\">Wir haben die Nachricht erhalten und werden uns bemühen, <br>" +
            "Situationen dieser Art in Zukunft zu vermeiden. <br>" +
            "Wir danken für Ihr Verständnis.</pre></div>";

        /// <summary>
        /// Services is used only to look up the optional IWindowChromeHost with GetService, which
        /// returns null when that type is not registered. The other injected properties throw at
        /// component creation if their type is missing from the container.
        /// </summary>
        [Inject]
        private IServiceProvider Services { get; set; } = default!;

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
        /// EditorRequired only warns at build time when the parameter is omitted in markup, so at
        /// runtime the value can still be null, and OnParametersSet handles that case.
        /// </summary>
        [Parameter]
        [EditorRequired]
        public Exception? Exception { get; set; }

        /// <summary>
        /// These defaults apply only when the parent omits the parameter. An explicit null renders
        /// an empty title div.
        /// </summary>
        [Parameter]
        public string? Title { get; set; } = "Oops, da ist etwas schief gelaufen …";

        [Parameter]
        public string? Subtitle { get; set; } = "Bitte starten Sie die App neu";

        /// <summary>
        /// The last seen exception is held by reference so that re-renders with the same instance
        /// skip formatting.
        /// </summary>
        private Exception? _lastException;
        private string _formattedException = string.Empty;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The counter is incremented once per frame, and the tree has no branches, so every
            // render assigns the same numbers and diffing matches frames across renders. The
            // overlay takes 0 to 1 and the card takes 2 to 4. The inner div takes 5, the title
            // takes 6 to 8, the subtitle takes 9 to 11 and the details take 12.
            var seq = 0;

            builder.OpenElement(seq++, "div");
            builder.AddAttribute(seq++, "class", "mirovio-error-overlay");

            builder.OpenElement(seq++, "div");
            builder.AddAttribute(seq++, "class", "mirovio-card");
            builder.AddMarkupContent(seq++, GearsMarkup);

            builder.OpenElement(seq++, "div");
            AddTextBlock(builder, ref seq, "mirovio-title", Title);
            AddTextBlock(builder, ref seq, "mirovio-sub", Subtitle);
            // This closes the text wrapper, and the next two CloseElement calls close the card and
            // then the overlay, in reverse order of opening.
            builder.CloseElement();

            builder.AddMarkupContent(seq++, DetailsMarkup);
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Passing seq by ref lets the caller's counter advance. Each call consumes exactly three
        /// numbers: one for the element, one for the class and one for the text.
        /// </summary>
        private static void AddTextBlock(RenderTreeBuilder builder, ref int seq, string cssClass, string? text)
        {
            builder.OpenElement(seq++, "div");
            builder.AddAttribute(seq++, "class", cssClass);
            // AddContent HTML-encodes the text, unlike the markup constants, so markup characters
            // in Title or Subtitle show as literal text.
            builder.AddContent(seq++, text);
            builder.CloseElement();
        }

        protected override void OnParametersSet()
        {
            // This also matches when both are null, so a null Exception is never formatted. On the
            // first call, _lastException is null, so any non-null Exception gets formatted.
            if (ReferenceEquals(_lastException, Exception))
            {
                return;
            }

            _lastException = Exception;
            _formattedException = Exception == null
                ? string.Empty
                : HelpFunctions.HelpFunctions.FormatException(
                    Exception);
        }

        protected override void OnAfterRender(bool firstRender)
        {
            // The check runs only on the first render, so the host is notified once per component
            // instance. If no host is registered, GetService yields null, the pattern match fails
            // and nothing happens.
            if (firstRender &&
                Services.GetService(typeof(IWindowChromeHost)) is IWindowChromeHost chromeHost)
            {
                chromeHost.NotifyStripUnavailable();
            }
        }
    }
}
