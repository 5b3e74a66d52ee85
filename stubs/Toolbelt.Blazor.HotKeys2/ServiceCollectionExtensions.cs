// Stand-in for Toolbelt.Blazor.HotKeys2 (not served here): service registration.
using Microsoft.Extensions.DependencyInjection;
using Toolbelt.Blazor.HotKeys2;

namespace Toolbelt.Blazor.Extensions.DependencyInjection;

public static class HotKeys2ServiceCollectionExtensions
{
    public static IServiceCollection AddHotKeys2(this IServiceCollection services)
    {
        return services.AddScoped<HotKeys>();
    }
}
