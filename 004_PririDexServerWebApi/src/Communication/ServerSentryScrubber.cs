using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using PririDex.Common.Observability;
using PririDex.Server.WebApi.Services;
using Sentry;
using Sentry.Protocol;

namespace PririDex.Server.WebApi.Communication;

/// <summary>
/// Removes credentials from every Sentry payload (events, transactions, structured logs,
/// breadcrumbs, extras, tags and spans): URL/query values, auth/cookie headers, credential tags,
/// request bodies of credential routes, secret form fields and secret JSON properties.
/// Any exception while scrubbing an event or transaction drops it entirely.
/// </summary>
internal static class ServerSentryScrubber
{
    private const string RedactedPlaceholder = "[redacted]";
    private const string UrlFullAttributeKey = "url.full";
    private const string LogUserNameAttributeKey = "user.name";

    private static readonly string[] CredentialHeaderNames =
    [
        "Authorization", "Cookie", "Set-Cookie", "Proxy-Authorization",
        "X-Seltavan-Standby-Capability", "X-Seltavan-Server-Credential",
    ];
    private static readonly string[] CredentialNameFragments = ["token", "password", "secret", "api-key", "apikey"];

    /// <summary>
    /// Routes whose request bodies carry credentials; their bodies are dropped, and their URL
    /// and query string are scrubbed independently of the body.
    /// </summary>
    private static readonly string[] CredentialRouteSuffixes =
    [
        "/AuthenticateJwt", "/ChangePassword", "/IsPasswordExpired",
        "/Authenticate/CheckAuthenticate", "/QrLogin/Create", "/QrLogin/Users",
        "/QrLogin/Redeem", "/PasswordReset/Request", "/PasswordReset/Redeem", "/GetAuthenticationJwt",
    ];

    /// <summary>
    /// Scrubs an event in place and returns it; returns null to drop the event entirely.
    /// Warnings from the IIS server and the request size limit filter are dropped before being sent.
    /// </summary>
    public static SentryEvent? ScrubEvent(SentryEvent sentryEvent)
    {
        if (sentryEvent.Level == SentryLevel.Warning
            && (sentryEvent.Logger == "Microsoft.AspNetCore.Server.IIS.Core.IISHttpServer"
                || sentryEvent.Logger == "Microsoft.AspNetCore.Mvc.Filters.RequestSizeLimitFilter"))
        {
            return null;
        }
        try
        {
            ScrubRequest(sentryEvent.Request);
            ScrubBreadcrumbs(sentryEvent.Breadcrumbs);
            ScrubExtra(sentryEvent);
            ScrubTags(sentryEvent);
            if (sentryEvent.Message is not null)
            {
                sentryEvent.Message.Message = RedactSensitiveText(sentryEvent.Message.Message);
                sentryEvent.Message.Formatted = RedactSensitiveText(sentryEvent.Message.Formatted);
            }
            foreach (var exception in sentryEvent.SentryExceptions ?? [])
            {
                exception.Value = RedactSensitiveText(exception.Value);
            }
        }
        catch (Exception)
        {
            // If any step throws, the event is dropped rather than sent partly scrubbed.
            sentryEvent.Request.Data = null;
            return null;
        }
        return sentryEvent;
    }

    /// <summary>Scrubs a transaction the same way.</summary>
    public static SentryTransaction? ScrubTransaction(SentryTransaction transaction)
    {
        try
        {
            ScrubRequest(transaction.Request);
            transaction.Description = RedactSensitiveText(transaction.Description);
            ScrubBreadcrumbs(transaction.Breadcrumbs);
            ScrubExtra(transaction);
            ScrubTags(transaction);
            foreach (var span in transaction.Spans)
            {
                ScrubSpan(span);
            }
        }
        catch (Exception)
        {
            // Same fallback as for events: the transaction is dropped rather than sent partly
            // scrubbed.
            transaction.Request.Data = null;
            return null;
        }
        return transaction;
    }

    /// <summary>
    /// Scrubs a Sentry structured log in place and returns it; returns null to drop it entirely
    /// when its message or template contains sensitive text, or when scrubbing fails. The log is
    /// first enriched with selected tags and the user name of the current scope.
    /// </summary>
    public static SentryLog? ScrubLog(SentryLog log)
    {
        try
        {
            // Enrichment runs before the sensitive-text check, so scope values copied into
            // attributes are never re-checked here; only the message, template and url.full are
            // inspected.
            EnrichLogFromScope(log);
            // Logs with credentials in the message or template are dropped whole instead of
            // redacted.
            if (ContainsSensitiveText(log.Message) || ContainsSensitiveText(log.Template))
            {
                return null;
            }
            if (log.TryGetAttribute(UrlFullAttributeKey, out var urlValue) && urlValue is string url)
            {
                var scrubbed = RedactSensitiveText(url);
                if (!string.Equals(scrubbed, url, StringComparison.Ordinal))
                {
                    log.SetAttribute(UrlFullAttributeKey, scrubbed);
                }
            }
        }
        catch (Exception)
        {
            // A log that fails to scrub is dropped rather than sent partly redacted.
            return null;
        }
        return log;
    }

    private static void EnrichLogFromScope(SentryLog log)
    {
        SentrySdk.ConfigureScope(scope =>
        {
            if (scope.Tags.TryGetValue("seltavan.token_hash", out var hash))
            {
                log.SetAttribute("seltavan.token_hash", hash);
            }
            if (scope.Tags.TryGetValue("seltavan.base_address", out var baseAddress))
            {
                log.SetAttribute("seltavan.base_address", baseAddress);
            }
            if (scope.Tags.TryGetValue("seltavan.component", out var component))
            {
                log.SetAttribute("seltavan.component", component);
            }
            if (!string.IsNullOrEmpty(scope.User.Username))
            {
                log.SetAttribute(LogUserNameAttributeKey, scope.User.Username);
            }
        });
    }

    // =========================
    // EXTRA AND TAG SCRUBBING
    // =========================
    private static void ScrubExtra(IHasExtra target)
    {
        foreach (var key in target.Extra.Keys.ToList())
        {
            // Only string extras are redacted; other value types pass through untouched.
            if (!target.Extra.TryGetValue(key, out var value) || value is not string text) continue;
            var scrubbed = RedactSensitiveText(text);
            if (!string.Equals(scrubbed, text, StringComparison.Ordinal))
            {
                target.SetExtra(key, scrubbed);
            }
        }
    }

    // =========================
    // REQUEST SCRUBBING
    // =========================
    private static void ScrubRequest(SentryRequest? request)
    {
        if (request is null) return;

        ScrubHeaders(request.Headers);
        // Cookies are cleared unconditionally, separate from the Cookie header removed above.
        request.Cookies = null;

        // The route check must use the raw URL, before redaction can rewrite the path.
        var credentialRoute = IsCredentialRoute(request.Url);
        request.Url = RedactSensitiveText(request.Url);
        // URL and query string are redacted even on credential routes, where the body is dropped.
        request.QueryString = RedactSensitiveText(request.QueryString);

        // Credential routes: the body is dropped regardless of its shape.
        if (credentialRoute)
        {
            request.Data = null;
            return;
        }

        if (request.Data is string bodyText)
        {
            // JSON properties are redacted first, then free-text credential patterns across the
            // result. A body that parses as JSON is re-serialized, so its whitespace may change.
            request.Data = RedactSensitiveText(RedactJsonSecrets(bodyText));
        }
        else if (request.Data is IDictionary<string, IEnumerable<string>> formData)
        {
            request.Data = RedactFormData(formData);
        }
        else if (request.Data is not null)
        {
            // Unknown body representations are dropped rather than risk leaking them.
            request.Data = null;
        }
    }

    private static void ScrubHeaders(IDictionary<string, string> headers)
    {
        // The keys are copied to a list first because removing from the dictionary while
        // enumerating it would throw.
        foreach (var key in headers.Keys.ToList())
        {
            if (IsCredentialHeaderName(key))
            {
                headers.Remove(key);
            }
        }
        // Runs after removal so values of the remaining headers are redacted; the key list is
        // copied because the dictionary is modified inside the loop.
        foreach (var key in headers.Keys.ToList())
        {
            var value = RedactSensitiveText(headers[key]);
            if (!string.Equals(value, headers[key], StringComparison.Ordinal))
            {
                // A null result keeps the original value, because the header dictionary holds
                // non-null strings.
                headers[key] = value ?? headers[key];
            }
        }
    }

    private static bool IsCredentialHeaderName(string name)
    {
        foreach (var credentialName in CredentialHeaderNames)
        {
            if (string.Equals(name, credentialName, StringComparison.OrdinalIgnoreCase)) return true;
        }
        foreach (var fragment in CredentialNameFragments)
        {
            if (name.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        return false;
    }

    private static void ScrubTags(IHasTags target)
    {
        // Credential-named tags are removed first; the second pass redacts values of the tags that
        // remain.
        foreach (var key in target.Tags.Keys.ToList())
        {
            if (IsCredentialTagKey(key))
            {
                target.UnsetTag(key);
            }
        }
        foreach (var key in target.Tags.Keys.ToList())
        {
            var value = target.Tags[key];
            var scrubbed = RedactSensitiveText(value);
            if (!string.Equals(scrubbed, value, StringComparison.Ordinal))
            {
                // A null redaction result keeps the original value.
                target.SetTag(key, scrubbed ?? value);
            }
        }
    }

    // The token hash tag is kept even though its key contains a credential fragment.
    private static bool IsCredentialTagKey(string key)
    {
        // Exact ordinal match, so a differently cased key containing "token" is still removed.
        if (string.Equals(key, "seltavan.token_hash", StringComparison.Ordinal)) return false;
        foreach (var fragment in CredentialNameFragments)
        {
            if (key.IndexOf(fragment, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Recognizes the credential routes by path suffix, ignoring query, fragment and trailing
    /// slashes. Case-insensitive.
    /// </summary>
    internal static bool IsCredentialRoute(string? urlOrPath)
    {
        if (string.IsNullOrEmpty(urlOrPath)) return false;
        var path = urlOrPath;
        // Cutting at the first '?' or '#' ignores query and fragment, so "/QrLogin/Redeem/?x=1"
        // matches the "/QrLogin/Redeem" suffix after the trailing slash is trimmed.
        var queryIndex = path.IndexOfAny(['?', '#']);
        if (queryIndex >= 0)
        {
            path = path[..queryIndex];
        }
        path = path.TrimEnd('/');
        foreach (var suffix in CredentialRouteSuffixes)
        {
            // Suffix matching also hits longer segments, so "/FooAuthenticateJwt" counts as
            // "/AuthenticateJwt".
            if (path.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    private static Dictionary<string, IEnumerable<string>> RedactFormData(
        IDictionary<string, IEnumerable<string>> formData)
    {
        var redacted = new Dictionary<string, IEnumerable<string>>(formData.Count);
        foreach (var field in formData)
        {
            // Each secret field becomes a single placeholder value, whatever its original count;
            // other fields keep their value sequence.
            redacted[field.Key] = IsSecretPropertyName(field.Key) ? new[] { RedactedPlaceholder } : field.Value;
        }
        return redacted;
    }

    // =================================
    // JSON / FORM SECRET REDACTION
    // =================================
    /// <summary>
    /// Redacts credential properties inside JSON bodies; arrays and nested objects are descended.
    /// Bodies that are not JSON fall back to the shared free-text credential redaction.
    /// </summary>
    internal static string RedactJsonSecrets(string bodyText)
    {
        if (string.IsNullOrEmpty(bodyText)) return bodyText;

        try
        {
            var root = JsonNode.Parse(bodyText);
            // Parsing the literal "null" yields a null root, which is returned unchanged.
            if (root is null) return bodyText;
            RedactJsonNode(root);
            return root.ToJsonString();
        }
        catch (JsonException)
        {
            // Only JsonException falls back to free-text redaction; any other exception reaches
            // the caller's catch.
            return ClientCoreSentryContract.RedactCredentials(bodyText) ?? bodyText;
        }
    }

    private static void RedactJsonNode(JsonNode node)
    {
        if (node is JsonObject obj)
        {
            // Read the property names before mutating the object.
            foreach (var name in obj.Select(property => property.Key).ToList())
            {
                if (IsSecretPropertyName(name))
                {
                    // The whole value is replaced, even when it is an object or array.
                    obj[name] = RedactedPlaceholder;
                }
                else
                {
                    // Null property values are not guarded here.
                    RedactJsonNode(obj[name]!);
                }
            }
        }
        else if (node is JsonArray array)
        {
            foreach (var item in array)
            {
                // Array items that are JSON null are not guarded here.
                RedactJsonNode(item!);
            }
        }
    }

    private static bool IsSecretPropertyName(string name) =>
        ClientCoreSentryContract.IsCredentialJsonPropertyName(name);

    // ======================
    // SELTAVAN SCRUBBING RULES
    // ======================
    private static void ScrubBreadcrumbs(IReadOnlyCollection<Breadcrumb> breadcrumbs)
    {
        // Read-only collections are left unscrubbed; only list-backed breadcrumbs can be replaced
        // in place.
        if (breadcrumbs is not IList<Breadcrumb> mutable) return;
        for (var index = 0; index < mutable.Count; index++)
        {
            var crumb = mutable[index];
            var message = RedactSensitiveText(crumb.Message);
            var data = RedactBreadcrumbData(crumb.Data);
            // A new breadcrumb is built only when the message or data actually changed, because
            // replacement changes the entry.
            if (!string.Equals(message, crumb.Message, StringComparison.Ordinal) || !ReferenceEquals(data, crumb.Data))
            {
                // A null message or type becomes an empty string when the breadcrumb is rebuilt.
                mutable[index] = new Breadcrumb(message ?? string.Empty, crumb.Type ?? string.Empty, data, crumb.Category, crumb.Level);
            }
        }
    }

    private static IReadOnlyDictionary<string, string>? RedactBreadcrumbData(IReadOnlyDictionary<string, string>? data)
    {
        if (data is null) return null;
        Dictionary<string, string>? copy = null;
        foreach (var pair in data)
        {
            var value = RedactSensitiveText(pair.Value);
            if (!string.Equals(value, pair.Value, StringComparison.Ordinal))
            {
                // Data is copied on the first change only; unchanged data keeps the original
                // reference, which the caller compares by reference.
                copy ??= new Dictionary<string, string>(data);
                copy[pair.Key] = value ?? pair.Value;
            }
        }
        // The original dictionary is returned when nothing changed.
        return (IReadOnlyDictionary<string, string>?)copy ?? data;
    }

    private static void ScrubSpan(SentrySpan span)
    {
        span.Description = RedactSensitiveText(span.Description);
        foreach (var key in span.Data.Keys.ToList())
        {
            // Only string span data is redacted; other value types pass through untouched.
            if (!span.Data.TryGetValue(key, out var value) || value is not string text) continue;
            var scrubbed = RedactSensitiveText(text);
            if (!string.Equals(scrubbed, text, StringComparison.Ordinal))
            {
                span.SetData(key, scrubbed);
            }
        }
    }

    /// <summary>
    /// Credential redaction runs first, then capability redaction on its output.
    /// </summary>
    internal static string? RedactSensitiveText(string? value) =>
        StandbyClaimCoordinator.Shared.RedactCapabilities(ClientCoreSentryContract.RedactCredentials(value));

    /// <summary>
    /// Returns true if either the credential patterns or a capability value match.
    /// </summary>
    internal static bool ContainsSensitiveText(string? value) =>
        ClientCoreSentryContract.ContainsCredentials(value) || StandbyClaimCoordinator.Shared.ContainsCapability(value);
}
