// Stand-in for Microsoft.AspNetCore.Components.WebView.Maui (not served here): the service
// registrations the client calls.
using Microsoft.AspNetCore.Components.WebView.Maui;

namespace Microsoft.Extensions.DependencyInjection;

public static class BlazorWebViewServiceCollectionExtensions
{
    /// <summary>Registers the Blazor web view services once.</summary>
    public static IServiceCollection AddMauiBlazorWebView(this IServiceCollection services)
    {
        services.AddBlazorWebView();
        services.AddSingleton(new BlazorWebViewDeveloperTools());
        return services;
    }

    /// <summary>Turns the browser developer tools of the web view on.</summary>
    public static IServiceCollection AddBlazorWebViewDeveloperTools(this IServiceCollection services)
    {
        services.AddSingleton(new BlazorWebViewDeveloperTools { Enabled = true });
        return services;
    }
}
