// Stand-in for Telerik UI for Blazor: the localizer the components ask for their own texts.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Telerik.Blazor.Services
{
    public interface ITelerikStringLocalizer
    {
        string this[string name] { get; }
    }

    /// <summary>Returns each key as its own text.</summary>
    internal sealed class KeyStringLocalizer : ITelerikStringLocalizer
    {
        public string this[string name] => name;
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class TelerikServiceCollectionExtensions
    {
        public static IServiceCollection AddTelerikBlazor(this IServiceCollection services)
        {
            services.TryAddSingleton<Telerik.Blazor.Services.ITelerikStringLocalizer, Telerik.Blazor.Services.KeyStringLocalizer>();
            return services;
        }
    }
}
