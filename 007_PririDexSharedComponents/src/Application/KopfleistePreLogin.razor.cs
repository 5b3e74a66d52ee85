using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using PririDex.Common.Infrastructure;
using PririDex.Common.Models.Identity;

namespace PririDex.SharedComponents.Application;

/// <summary>
/// Kopfleiste shown before the login, tinted with the configured theme color.
/// </summary>
public class KopfleistePreLogin : Core.SeltavanComponentBase
{
    [Inject]
    private IServiceProvider Services { get; set; } = null!;

    [Inject]
    private Common.Icons.IImageCacheService ImageCacheService { get; set; } = null!;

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
    /// Background fill of the bar, taken from <see cref="ConfigurationHelper.ThemeColor"/>
    /// with a default when that color is not a valid hex value.
    /// </summary>
    private string _fill = "#8BA0BC";

    /// <summary>
    /// Readable foreground for <see cref="_fill"/>.
    /// </summary>
    private string _text = string.Empty;

    /// <summary>
    /// Renders the bar with its colors and the app name.
    /// </summary>
    /// <param name="builder">
    /// The <see cref="RenderTreeBuilder"/>.
    /// </param>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "smtitle-menu sm-kopfleiste sm-kopfleiste-prelogin");
        builder.AddAttribute(2, "style", $"background: {_fill}; color: {_text}");
        builder.OpenComponent<KopfleisteAppName>(3);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Resolves the bar colors from the theme color.
    /// </summary>
    protected override void OnInitialized()
    {
        base.OnInitialized();

        // An invalid or missing theme color falls back to the same default that the field starts
        // with.
        _fill = Common.DisplaySettings.ThemeColorPolicy.TryNormalizeHex(
            ConfigurationHelper.ThemeColor, out string? normalized)
            ? normalized!
            : "#8BA0BC";
        // The text color is derived from the final fill, so a fallback fill also gets a readable
        // foreground.
        _text = Common.DisplaySettings.ThemeColorPolicy.PickTextColor(_fill);
    }

    /// <summary>
    /// After the first render, tells a window chrome host, if one is registered,
    /// that the bar is rendered and which colors it uses.
    /// </summary>
    /// <param name="firstRender">True at the first render.</param>
    protected override Task OnAfterRenderSafeAsync(bool firstRender)
    {
        // The host is resolved optionally; without a registered IWindowChromeHost the bar renders
        // and reports nothing.
        if (firstRender &&
            Services.GetService(typeof(IWindowChromeHost)) is IWindowChromeHost host)
        {
            // The host is told the bar is rendered before it gets the colors, and only on the
            // first render, so each is reported once per instance.
            host.NotifyStripRendered();
            host.ReportStripColors(_fill, _text);
        }

        return Task.CompletedTask;
    }
}
