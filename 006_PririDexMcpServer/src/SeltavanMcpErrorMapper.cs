/*
 * Turns a Seltavan response, whose payload may hold errorCode, errorMessage and an errors array,
 * into readable text for MCP tool results and for startup failure messages. Both uses share
 * Describe, which joins a base line, code-specific guidance, the server's own message and one line
 * per validation error. The startup flag only changes the fallback guidance for unrecognised or
 * missing codes. A missing or non-string field is treated as absent rather than failing.
 */
using System;
using System.Net;
using System.Text;
using System.Text.Json;
using ModelContextProtocol.Protocol;

namespace PririDex.McpServer;

/// <summary>
/// Converts the stable Seltavan HTTP error envelope into actionable MCP tool errors and startup diagnostics.
/// </summary>
internal static class SeltavanMcpErrorMapper
{
    /// <summary>
    /// The text block carries the formatted description while StructuredContent passes the raw
    /// payload through, so the client receives both.
    /// </summary>
    internal static CallToolResult CreateToolError(SeltavanLlmApiResponse response) =>
        new()
        {
            Content = { new TextContentBlock { Text = Describe(response, startup: false) } },
            StructuredContent = response.Payload,
            IsError = true
        };

    internal static string DescribeStartupFailure(SeltavanLlmApiResponse response) =>
        Describe(response, startup: true);

    private static string Describe(SeltavanLlmApiResponse response, bool startup)
    {
        string? errorCode = ReadString(response.Payload, "errorCode");
        string? serverMessage = ReadString(response.Payload, "errorMessage");
        // Without an errorCode the base line reports the status, e.g. 503 gives Seltavan server
        // returned HTTP 503 (ServiceUnavailable).
        string baseMessage = errorCode is null
            ? $"Seltavan server returned HTTP {(int)response.StatusCode} ({response.StatusCode})."
            : $"Seltavan request failed ({errorCode}).";
        // Recognised codes pick their guidance whatever the startup flag; only unrecognised or
        // missing codes reach the startup arms, where 401 gets key guidance and any other status
        // URL guidance, while tool calls get the generic text.
        string guidance = errorCode switch
        {
            "INVALID_API_KEY" =>
                "The configured LLM API key is invalid, expired, or revoked. Create a fresh key and update SELTAVAN_LLM_API_KEY.",
            "DISABLED" =>
                "The LLM feature is off on this server. Enable SeltavanConfiguration:LlmApi:Enabled or use another server.",
            "UNAVAILABLE" =>
                "The LLM feature is configured but unavailable on this server. Check server startup logs and the LLM key-store schema.",
            "RIGHTS_UNAVAILABLE" =>
                "The acting user's live class rights could not be loaded. Retry once, then inspect the matching Sentry trace or server rights service.",
            "RATE_LIMITED" =>
                "Wait and retry after the current request or rate-limit window completes.",
            "NO_CLIENT_CONNECTED" =>
                "Tell the user to start and log into the PririDex client, then retry seltavan_whoami before opening the view.",
            "NO_LEGACY_CLIENT" =>
                "Tell the acting user to start CalmeLor and log in, then retry seltavan_query or seltavan_aggregate.",
            "INVALID_QUERY" =>
                "Fix all validation errors listed below in one round trip, then retry. Aggregate E130-E141 entries identify the exact aggregate field or limit to correct.",
            "ACCESS_DENIED" =>
                "The acting user lacks permission for at least one requested class. Re-discover the schema with this key.",
            "BRIDGE_CALLBACK_TIMEOUT" =>
                "The connected CalmeLor client did not answer the query bridge within its deadline. Narrow the query and retry once; if it persists, inspect server/client bridge health.",
            "BRIDGE_PREPARATION_FAILED" =>
                "The connected CalmeLor client did not prepare usable query SQL. Inspect server/client bridge health and version compatibility before retrying.",
            "BRIDGE_TIMEOUT" =>
                "An older server reported an undifferentiated bridge timeout. Verify that the acting user is logged into CalmeLor, inspect bridge health, and upgrade the server for a precise failure code.",
            "QUERY_TIMEOUT" =>
                "Bounded SQL execution timed out. Narrow the filters or result scope and retry.",
            "VALIDATION_ERROR" =>
                "Correct the requested class, column, or pagination value and retry.",
            _ when startup && response.StatusCode == HttpStatusCode.Unauthorized =>
                "The configured key was rejected. Create a fresh user-scoped LLM API key and update SELTAVAN_LLM_API_KEY.",
            _ when startup =>
                "Verify SELTAVAN_SERVER_URL points to the Seltavan server root and that its LLM feature is healthy.",
            _ =>
                "Review the server error and correct the request before retrying."
        };

        // Base line and guidance share the first line; the server message and each validation
        // error follow on their own lines.
        var message = new StringBuilder(baseMessage).Append(' ').Append(guidance);
        if (!string.IsNullOrWhiteSpace(serverMessage))
        {
            message.AppendLine().Append("Server: ").Append(serverMessage);
        }

        AppendValidationErrors(message, response.Payload);
        return message.ToString();
    }

    private static void AppendValidationErrors(StringBuilder message, JsonElement? payload)
    {
        // Anything other than an object holding an errors array adds nothing.
        if (payload is not { ValueKind: JsonValueKind.Object } body ||
            !body.TryGetProperty("errors", out JsonElement errors) ||
            errors.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (JsonElement error in errors.EnumerateArray())
        {
            // Every field has a default, so even a non-object entry produces the line - UNKNOWN at
            // /: Validation failed.
            string code = ReadString(error, "code") ?? "UNKNOWN";
            string path = ReadString(error, "path") ?? "/";
            string text = ReadString(error, "message") ?? "Validation failed.";
            string? suggestion = ReadString(error, "suggestion");
            message.AppendLine().Append("- ").Append(code).Append(" at ").Append(path).Append(": ").Append(text);
            if (!string.IsNullOrWhiteSpace(suggestion))
            {
                message.Append(" Suggestion: ").Append(suggestion);
            }
        }
    }

    /// <summary>
    /// A null payload returns null before the element overload runs.
    /// </summary>
    private static string? ReadString(JsonElement? payload, string propertyName) =>
        payload is { } value ? ReadString(value, propertyName) : null;

    /// <summary>
    /// A property that exists but is not a string, such as a numeric errorCode, reads as null and
    /// is treated as absent.
    /// </summary>
    private static string? ReadString(JsonElement element, string propertyName) =>
        element.ValueKind == JsonValueKind.Object &&
        element.TryGetProperty(propertyName, out JsonElement value) &&
        value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
