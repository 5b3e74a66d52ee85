using Microsoft.Extensions.Configuration;

namespace PririDex.Server.WebApi.Communication;

/// <summary>Reads one typed setting from the server configuration.</summary>
internal static class ConfigHelpers
{
    public static T? GetValue<T>(IConfiguration configuration, string key) => configuration.GetValue<T>(key);
}
