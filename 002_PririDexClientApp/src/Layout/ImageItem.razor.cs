/*
 * Renders one square img element whose source is the server's icon endpoint. The URL is built from
 * BaseAddress, IconSize and IconName, and IconSize also sets the rendered width and height in
 * pixels.
 */
using Microsoft.AspNetCore.Components;
using PririDex.Common.Icons;
using PririDex.Common.Logging;
using Microsoft.Extensions.Configuration;
using PririDex.Common.DisplaySettings;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.Common.Infrastructure;
using PririDex.Common.Objects.Language;
using PririDex.SharedComponents.Services;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Identity;

namespace PririDex.ClientApp.Layout
{
    /// <summary>
    /// Displays an icon fetched by URL; the component keeps no state beyond its parameters.
    /// </summary>
    public class ImageItem : ComponentBase
    {
        // Injected Services

        [Inject]
        private IImageCacheService ImageCacheService { get; set; } = default!;

        [Inject]
        private MemoryLoggerConfiguration LoggerConfig { get; set; } = default!;

        [Inject]
        private MemoryLogger Logger { get; set; } = default!;

        [Inject]
        private IConfiguration Configuration { get; set; } = default!;

        [Inject]
        private ThemeFactory ThemesFactory { get; set; } = default!;

        [Inject]
        private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = default!;

        [Inject]
        private OptionsWindowHandler OptionsWindow { get; set; } = default!;

        [Inject]
        private ISyncLocalStorageService LocalStorage { get; set; } = default!;

        [Inject]
        private LanguageResources LngResources { get; set; } = default!;

        [Inject]
        private UserAgentService UserAgentService { get; set; } = default!;

        [Inject]
        private BasicObjectManager Bom { get; set; } = default!;

        [Inject]
        private ISeltavanClientClient SeltavanClient { get; set; } = default!;

        [Inject]
        private IAccountManagement StateProvider { get; set; } = default!;


        // Fields: Parameters

        /// <summary>
        /// The icon size in pixel (1:1).
        /// </summary>
        [Parameter]
        public int IconSize { get; set; } = 16;


        // Methods

        /// <summary>
        /// Renders this component.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // The sequence numbers 0 to 4 are fixed per attribute so the renderer can diff the
            // element between renders.
            __builder.OpenElement(0, "img");
            // The URL is computed on every render, so changing any of the three parameters updates
            // the source.
            __builder.AddAttribute(1, "src", GetIconUrl());
            __builder.AddAttribute(2, "alt", "Test");
            // The same IconSize is used in the URL and for both dimensions, which keeps the image
            // at 1:1.
            __builder.AddAttribute(3, "width", IconSize);
            __builder.AddAttribute(4, "height", IconSize);
            __builder.CloseElement();
        }

        private string GetIconUrl()
        {
            var _name = this.IconName;

            // IconName is inserted into the query as it stands. For example, BaseAddress "base",
            // IconSize 16 and IconName "save" give "base/WebApi/Datamodel/GetIcon/16?name=save".
            return $"{this.BaseAddress}/WebApi/Datamodel/GetIcon/{this.IconSize}?name={_name}";
        }

        /// <summary>
        /// The name of the icon without extension, which will appended before asking the server for it.
        /// </summary>
        [Parameter]
        public string IconName { get; set; } = null;

        /// <summary>
        /// The base address of the server.
        /// </summary>
        [Parameter]
        public string BaseAddress { get; set; } = null;

        /// <summary>
        /// The token in a wasm host, null for a server host.
        /// </summary>
        [Parameter]
        public string Token { get; set; } = null;
    }
}
