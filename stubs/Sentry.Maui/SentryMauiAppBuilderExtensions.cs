// Stand-in for Sentry.Maui (not served here): UseSentry starts the served Sentry SDK with the
// given options and registers it for the app's services.
using Microsoft.Extensions.DependencyInjection;
using Sentry;
using Sentry.Extensibility;
using Sentry.Maui;

namespace Microsoft.Maui.Hosting;

public static class SentryMauiAppBuilderExtensions
{
    public static MauiAppBuilder UseSentry(this MauiAppBuilder builder, Action<SentryMauiOptions> configureOptions)
    {
        var options = new SentryMauiOptions();
        configureOptions(options);
        builder.Services.AddSingleton(options);
        builder.Services.AddSingleton<IHub>(HubAdapter.Instance);
        SentrySdk.Init(options);
        return builder;
    }
}
