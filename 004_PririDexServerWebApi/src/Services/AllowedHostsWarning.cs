using Microsoft.AspNetCore.Http;

namespace PririDex.Server.WebApi.Services;

/// <summary>
/// Builds the startup warning for an accept-any <c>AllowedHosts</c> configuration. With
/// <c>AllowedHosts = *</c> or no value at all, Host-header based DNS-rebind protection is inert.
/// </summary>
public static class AllowedHostsWarning
{
    internal const string Message =
        "AllowedHosts is '*', '0.0.0.0' or '[::]' (or not set), so the server accepts any Host "
        + "header. Set AllowedHosts to the semicolon-separated host names that clients use, for "
        + "example 'ixvonix.example.com'; see docs/server-configuration.md. A tunnel or Connector "
        + "that rewrites the Host header must be listed too.";

    /// <summary>
    /// Returns the warning text for an accept-any or missing <paramref name="value"/>, or
    /// <c>null</c> when the value is fine or the host is running in the Development environment.
    /// </summary>
    public static string? Get(string? value, bool isDevelopment)
    {
        if (isDevelopment)
        {
            return null;
        }

        var entries = (value ?? string.Empty)
            .Split(';', StringSplitOptions.RemoveEmptyEntries);
        if (entries.Length == 0 || entries.Any(entry => IsAllowAllEntry(new HostString(entry).ToUriComponent())))
        {
            return Message;
        }

        return null;
    }

    private static bool IsAllowAllEntry(string entry) =>
        entry == "*" || entry == "0.0.0.0" || entry == "[::]";
}
