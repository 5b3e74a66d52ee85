namespace PririDex.Server.WebApi.Services;

/// <summary>
/// Decides whether the server listens on HTTPS while the configured hub URL uses plain HTTP.
/// </summary>
public static class HttpsHubUrlWarning
{
    internal const string Message = "SeltavanConfiguration:SignalRHub is an HTTP URL, but the server listens on HTTPS and redirects HTTP requests to it. ClientCore follows the redirect, validates the HTTPS certificate with the Windows store of the server user, and does not read AllowUntrustedServerCertificates; use the HTTPS hub URL with a certificate trusted on this host.";

    /// <summary>
    /// Returns the warning to log at startup, or null when no downgrade is configured.
    /// </summary>
    /// <param name="urls">The effective server URL binding.</param>
    /// <param name="signalRHub">The configured SignalRHub URL.</param>
    /// <returns>The warning message, or null.</returns>
    public static string? Get(string? urls, string? signalRHub)
    {
        if (string.IsNullOrWhiteSpace(urls) || string.IsNullOrWhiteSpace(signalRHub))
        {
            return null;
        }

        // Urls is a semicolon-separated list; one HTTPS entry among several is enough.
        var bindsHttps = urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(url => url.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
        var hubIsHttp = signalRHub.Trim().StartsWith("http://", StringComparison.OrdinalIgnoreCase);

        return bindsHttps && hubIsHttp ? Message : null;
    }
}
