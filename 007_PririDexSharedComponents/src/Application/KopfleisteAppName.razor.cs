using PririDex.Common.Models.Identity;

using PririDex.Common.Icons;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;

namespace PririDex.SharedComponents.Application;

/// <summary>
/// The kopfleiste app name. Shows the shared <see cref="ConfigurationHelper.AppName"/>,
/// falls back to a fixed name when none is configured and repaints itself whenever
/// the configured name changes.
/// </summary>
public class KopfleisteAppName : ComponentBase, IDisposable
{
    [Inject]
    private IImageCacheService ImageCacheService { get; set; } = null!;

    [Inject]
    private Infrastructure.Service.IHelperService HelperService { get; set; } = null!;

    [Inject]
    private Infrastructure.Service.ICameraService CameraService { get; set; } = null!;

    [Inject]
    private Loading.SplashScreenHandler Splash { get; set; } = null!;

    [Inject]
    private Common.Logging.MemoryLogger Logger { get; set; } = null!;

    [Inject]
    private Common.DisplaySettings.ThemeFactory ThemesFactory { get; set; } = null!;

    [Inject]
    private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = null!;

    [Inject]
    private DisplaySettings.OptionsWindowHandler OptionsWindowHandling { get; set; } = null!;

    [Inject]
    private Services.ClipboardService ClipboardService { get; set; } = null!;

    [Inject]
    private Common.Objects.Seltavan.BasicObjectManager Bom { get; set; } = null!;

    [Inject]
    private Common.Infrastructure.ISeltavanClientClient SeltavanClient { get; set; } = null!;

    [Inject]
    private IJSRuntime Js { get; set; } = null!;

    /// <summary>
    /// Used whenever the configured name is null, empty or only whitespace.
    /// </summary>
    private const string FallbackName = "MIROVIOSoft";

    private bool _disposed;

    /// <summary>
    /// The configured name, or the fallback when none is configured.
    /// </summary>
    private string DisplayName
        => string.IsNullOrWhiteSpace(ConfigurationHelper.AppName) ? FallbackName : ConfigurationHelper.AppName;

    /// <summary>
    /// Renders the name as a span with the name as its tooltip.
    /// </summary>
    /// <param name="builder">
    /// The <see cref="RenderTreeBuilder"/>.
    /// </param>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "span");
        builder.AddAttribute(1, "class", "sm-kopfleiste-appname");
        builder.AddAttribute(2, "title", DisplayName);
        builder.AddContent(3, DisplayName);
        builder.CloseElement();
    }

    /// <summary>
    /// Subscribes to the configured name.
    /// </summary>
    protected override void OnInitialized()
    {
        // The handler is static-event wiring, so this subscription keeps the component reachable
        // until Dispose removes it again.
        ConfigurationHelper.AppNameChanged += OnAppNameChanged;
    }

    /// <summary>
    /// Repaints when the configured name changes.
    /// </summary>
    /// <param name="name">
    /// The new name.
    /// </param>
    private void OnAppNameChanged(string name)
    {
        // A name change can still arrive after Dispose has started, since the event source is
        // shared; the flag keeps such late calls from queuing a render on a disposed component.
        if (!_disposed)
        {
            // The event may be raised off the renderer's dispatcher, so the repaint is marshalled
            // with InvokeAsync; the task is not awaited so the raiser is never held up.
            _ = InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Unsubscribes from the shared configuration.
    /// </summary>
    public void Dispose()
    {
        // The flag is set before unsubscribing so a change raised concurrently with disposal is
        // already ignored.
        _disposed = true;
        ConfigurationHelper.AppNameChanged -= OnAppNameChanged;
    }
}
