using System.Security.Cryptography;
using System.Text;
using PririDex.Common.Splash;

namespace PririDex.ClientMaui.Components;

/// <summary>
/// Where a server-provided template (splash or wait page) is fetched from and cached: the server
/// serves it at {api}/{Kind}/GetTemplate?hash=..., and the client keeps one copy per server under
/// {app data}/templates/{kind}/{server key}/ as template.html plus its hash in template.hash.
/// </summary>
internal static class SplashTemplateLocation
{
    private const string TemplateFileName = "template.html";
    private const string HashFileName = "template.hash";

    /// <summary>The request for the kind's template; a known local hash lets the server answer 304.</summary>
    internal static Uri BuildRequestUri(TemplateKindDescriptor kind, Uri apiBaseUri, string? localHash)
    {
        string controller = char.ToUpperInvariant(kind.Name[0]) + kind.Name[1..];
        string relative = controller + "/GetTemplate";
        if (!string.IsNullOrEmpty(localHash))
        {
            relative += "?hash=" + Uri.EscapeDataString(localHash);
        }

        return new Uri(apiBaseUri, relative);
    }

    /// <summary>
    /// Resolves the API base address (an absolute http or https address, taken as a folder) and
    /// the cache files for it; false for a missing or unusable address or app data directory.
    /// </summary>
    internal static bool TryResolve(
        TemplateKindDescriptor kind,
        string? apiAddress,
        string? appDataDirectory,
        out Uri apiBaseUri,
        out string cacheDirectory,
        out string templatePath,
        out string hashPath)
    {
        apiBaseUri = null!;
        cacheDirectory = templatePath = hashPath = string.Empty;
        if (string.IsNullOrWhiteSpace(apiAddress) || string.IsNullOrWhiteSpace(appDataDirectory)
            || !Uri.TryCreate(apiAddress.Trim(), UriKind.Absolute, out Uri? uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return false;
        }

        var builder = new UriBuilder(uri) { Query = string.Empty, Fragment = string.Empty };
        if (!builder.Path.EndsWith('/'))
        {
            builder.Path += "/";
        }

        apiBaseUri = builder.Uri;
        string serverKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(apiBaseUri.AbsoluteUri.ToLowerInvariant())))[..16].ToLowerInvariant();
        cacheDirectory = Path.Combine(appDataDirectory, "templates", kind.Name, serverKey);
        templatePath = Path.Combine(cacheDirectory, TemplateFileName);
        hashPath = Path.Combine(cacheDirectory, HashFileName);
        return true;
    }
}
