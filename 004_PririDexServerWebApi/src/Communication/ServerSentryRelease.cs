using System;
using System.Reflection;

namespace PririDex.Server.WebApi.Communication;

/// <summary>
/// Sentry release tag of the server, '&lt;assembly name&gt;@&lt;version&gt;'. The version is the assembly's
/// informational version, falling back to the assembly version. 'SENTRY_RELEASE' overrides the tag.
/// </summary>
internal static class ServerSentryRelease
{
    /// <summary>
    /// Recomputed on every read, so a change to SENTRY_RELEASE takes effect at once.
    /// </summary>
    public static string Current => Compute();

    private static string Compute()
    {
        string? explicitRelease = Environment.GetEnvironmentVariable("SENTRY_RELEASE");

        // A blank variable counts as unset and falls through to the assembly version.
        if (!string.IsNullOrWhiteSpace(explicitRelease))
        {
            return explicitRelease;
        }

        Assembly assembly = typeof(ServerSentryRelease).Assembly;
        string name = assembly.GetName().Name ?? "PririDex.Server";
        string? version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

        if (string.IsNullOrEmpty(version))
        {
            version = assembly.GetName().Version?.ToString() ?? "0.0.0.0";
        }

        // A version that already holds a release tag is used as it is.
        return version.Contains('@') ? version : $"{name}@{version}";
    }
}
