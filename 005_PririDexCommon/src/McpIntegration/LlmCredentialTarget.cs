namespace PririDex.McpIntegration;

/// <summary>
/// Rules for credential target names and the server URL they belong to.
/// </summary>
public static class LlmCredentialTarget
{
    /// <summary>
    /// Longest generic target name the Windows Credential Manager accepts.
    /// </summary>
    private const int MaximumLength = 32767;

    /// <summary>
    /// Throws <see cref="ArgumentException"/> when the name is blank, too long, or holds control characters.
    /// </summary>
    public static void ValidateValue(string target)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(target);
        if (target.Length > MaximumLength || target.Any(char.IsControl))
        {
            throw new ArgumentException("The credential target name is not valid.", nameof(target));
        }
    }

    /// <summary>
    /// Accepts an absolute http/https URL without credentials, query, or fragment and returns it with
    /// a trailing slash, so relative routes resolve below its path (e.g. /WebApi/).
    /// </summary>
    public static Uri NormalizeServerOrigin(string serverUrl)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(serverUrl);
        if (!Uri.TryCreate(serverUrl.Trim(), UriKind.Absolute, out Uri? uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) ||
            uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
        {
            throw new ArgumentException("The server URL must be an absolute http/https URL without credentials, query, or fragment.", nameof(serverUrl));
        }

        return uri.AbsolutePath.EndsWith('/') ? uri : new UriBuilder(uri) { Path = uri.AbsolutePath + "/" }.Uri;
    }
}
