namespace PririDex.Server.WebApi.Services;

/// <summary>
/// Derives the browser-visible origin for a request.
/// </summary>
public static class PublicRequestInfo
{
    /// <summary>
    /// Gets the effective browser-visible scheme.
    /// </summary>
    public static string GetPublicScheme(Microsoft.AspNetCore.Http.HttpRequest request)
    {
        // The scheme comes straight from the request, so it reflects whatever scheme handling ran
        // earlier in the pipeline.
        ArgumentNullException.ThrowIfNull(request);
        return request.Scheme;
    }

    /// <summary>
    /// Gets the authority, including any non-default port, from a valid public
    /// <c>Host</c>.
    /// </summary>
    public static string GetPublicHost(Microsoft.AspNetCore.Http.HttpRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The parsed value is only used to validate; the returned authority is the raw Host
        // header, so a non-default port is kept as sent.
        if (TryParseAuthority(request.Host.Value, out var host))
        {
            host = request.Host;
            return host.Value;
        }

        // Missing, blank, or malformed hosts (with user info, a path, a query or a fragment) fail
        // here instead of producing a broken URL.
        throw new InvalidOperationException("The request does not contain a valid host.");
    }

    /// <summary>
    /// Gets a single filename segment derived from only the public host name.
    /// </summary>
    public static string GetFilenameHost(Microsoft.AspNetCore.Http.HttpRequest request)
    {
        var hostAuthority = GetPublicHost(request);
        string hostName;
        try
        {
            // Only the host part is kept, so "example.org:8443" yields "example.org" and the port
            // never reaches the filename.
            hostName = Microsoft.AspNetCore.Http.HostString.FromUriComponent(hostAuthority).Host;
        }
        catch (FormatException) when (request.Host.HasValue)
        {
            hostName = request.Host.Host;
        }
        // Every character other than a letter, digit, '-', '.' or '_' becomes '-', and leading or
        // trailing dashes are trimmed; "[::1]" becomes "--1".
        var filenameHost = new string(hostName.Select(character =>
            char.IsLetterOrDigit(character) || character is '-' or '.' or '_'
                ? character
                : '-').ToArray()).Trim('-');
        // A host made only of replaced characters trims to empty, which is rejected rather than
        // returned as a blank filename.
        if (string.IsNullOrWhiteSpace(filenameHost))
        {
            throw new InvalidOperationException("The public host does not contain a filename-safe value.");
        }

        return filenameHost;
    }

    /// <summary>
    /// Builds an absolute URL from the configured path base and a
    /// root-relative resource path.
    /// </summary>
    public static string GetPublicUrl(
        Microsoft.AspNetCore.Http.HttpRequest request,
        Microsoft.AspNetCore.Http.PathString path)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The path must start with '/', so PathBase.Add joins it without inserting or doubling a
        // separator.
        if (!path.HasValue || path.Value[0] != '/')
        {
            throw new ArgumentException("The public path must be root-relative.", nameof(path));
        }

        var publicPath = request.PathBase.Add(path);
        return $"{GetPublicScheme(request)}://{GetPublicHost(request)}{publicPath}";
    }

    private static bool TryParseAuthority(string? value, out Microsoft.AspNetCore.Http.HostString host)
    {
        host = default;
        // Prefixing a scheme lets Uri parse a bare authority; a real authority parses to path "/",
        // so anything else signals extra content after the host.
        if (string.IsNullOrWhiteSpace(value) ||
            !Uri.TryCreate("https://" + value, UriKind.Absolute, out var parsed) ||
            !string.IsNullOrEmpty(parsed.UserInfo) ||
            parsed.AbsolutePath != "/" ||
            !string.IsNullOrEmpty(parsed.Query) ||
            !string.IsNullOrEmpty(parsed.Fragment))
        {
            return false;
        }

        host = Microsoft.AspNetCore.Http.HostString.FromUriComponent(parsed);
        return host.HasValue;
    }
}
