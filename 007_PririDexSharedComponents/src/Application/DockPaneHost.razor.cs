using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;

namespace PririDex.SharedComponents.Application
{
    /// <summary>
    /// Represents a docking pane host component that displays registered content for a specified pane.
    /// If no content is registered for the given pane, a default message is shown.
    /// </summary>
    public class DockPaneHost : ComponentBase
    {
        /// <summary>
        /// Supplies the fragment registered for each pane id. A lookup happens on every render, so
        /// a registration made later shows up only after this host rerenders.
        /// </summary>
        [Inject] private DockViewRegistry Registry { get; set; } = default!;
        #region Services and properties
        /// <summary>
        /// Gets or sets the service used to retrieve and cache image resources for use within the application.
        /// </summary>
        /// <remarks>This property is typically injected by the framework and should not be set
        /// manually. It provides access to image loading and caching functionality, which can help improve performance
        /// when using images in components.</remarks>
        [Inject]
        private IImageCacheService ImageCacheService { get; set; } = default!;

        /// <summary>
        /// Gets or sets the service used to retrieve helper information.
        /// </summary>
        /// <remarks>This property is typically injected by the dependency injection framework and should
        /// not be null during normal operation. It provides access to service helper functionality required by the
        /// application.</remarks>
        [Inject]
        private IHelperService HelperService { get; set; } = default!;

        /// <summary>
        /// Gets or sets the camera service used to manage camera-related operations.
        /// </summary>
        /// <remarks>This property is injected by the dependency injection framework and should not be
        /// assigned manually in most cases. The service provides access to camera functionality required by the
        /// application.</remarks>
        [Inject]
        private ICameraService CameraService { get; set; } = default!;

        /// <summary>
        /// Gets or sets the splash screen handler responsible for managing the display and dismissal of the application
        /// splash screen.
        /// </summary>
        [Inject]
        private SplashScreenHandler Splash { get; set; } = default!;

        /// <summary>
        /// Injected but not used by the rendering shown here.
        /// </summary>
        [Inject]
        private MemoryLogger Logger { get; set; } = default!;

        [Inject]
        private ThemeFactory ThemesFactory { get; set; } = default!;
        /// <summary>
        /// Gets or sets the handler responsible for managing the display and interaction of the mandant selection
        /// window in the user interface.
        /// </summary>
        /// <remarks>This property is typically injected by the dependency injection framework and should
        /// not be set manually. It centralizes logic for opening, closing, and managing the mandant selection process
        /// within components. Use MandantSelectionWindowsHandling to subscribe to events or trigger actions related to
        /// client selection workflows.</remarks>
        [Inject]
        private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = default!;
        /// <summary>
        /// Gets or sets the handler responsible for managing the display and interaction of the options window within
        /// the user interface.
        /// </summary>
        /// <remarks>This property is typically injected by the dependency injection framework and should
        /// not be set manually. Use the OptionsWindowHandling instance to subscribe to events or control the options
        /// dialog's behavior in a type-safe and testable manner.</remarks>
        [Inject]
        private OptionsWindowHandler OptionsWindowHandling { get; set; } = default!;
        /// <summary>
        /// Gets or sets the clipboard service used to manage clipboard operations within the application.
        /// </summary>
        /// <remarks>This property is typically injected by the dependency injection container and
        /// provides access to clipboard functionality such as reading and writing data. It is essential for features
        /// that require copy-paste or data transfer between the application and the system clipboard. Ensure that the
        /// service is properly registered in the DI container to avoid null reference exceptions.</remarks>
        [Inject]
        private ClipboardService ClipboardService { get; set; } = default!;
        /// <summary>
        /// Gets or sets the object manager responsible for managing Seltavan basic objects.
        /// </summary>
        /// <remarks>This property is typically injected by the dependency injection container.
        /// Components rely on this manager to retrieve, create, and manage Seltavan basic object instances as part of
        /// data operations or business logic. It should not be set manually; ensure that the container is properly
        /// configured to provide the required implementation.</remarks>
        [Inject]
        private BasicObjectManager Bom { get; set; } = default!;
        /// <summary>
        /// Gets or sets the client used to communicate with the Seltavan server infrastructure.
        /// </summary>
        /// <remarks>This property is typically injected by the dependency injection framework and should
        /// not be null during normal operation. Use this client to send and receive data from Seltavan server endpoints.
        /// Ensure that the client is properly configured before use to guarantee reliable communication.</remarks>
        [Inject]
        private ISeltavanClientClient SeltavanClient { get; set; } = default!;
        /// <summary>
        /// Injected but not used by the rendering shown here.
        /// </summary>
        [Inject]
        private IJSRuntime Js { get; set; } = default!;

        #endregion


        /// <summary>
        /// Gets or sets the unique identifier for the panel.
        /// </summary>
        [Parameter] public string PaneId { get; set; } = "";


        /// <summary>
        /// When the registry has content for PaneId, that fragment is rendered as is. Otherwise a
        /// muted placeholder naming the id is shown. An empty PaneId, the default, is looked up
        /// like any other key.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            // The null-forgiving operator relies on TryGet returning true only alongside a
            // non-null fragment.
            if (Registry.TryGet(PaneId, out var fragment))
                __builder.AddContent(0, fragment!);
            else
            {
                // The sequence numbers start at 1, so they do not collide with the 0 used for the
                // registered fragment in the other branch.
                __builder.OpenElement(1, "div");
                __builder.AddAttribute(2, "class", "text-muted");
                __builder.AddContent(3, "No content registered for ");
                // The id is added as text content, so it is HTML-encoded rather than read as
                // markup.
                __builder.AddContent(4, PaneId);
                __builder.CloseElement();
            }
        }
    }
}
