/*
 * Checks that a configured client can reach the Seltavan server and authenticate by posting one
 * WhoAmI request under a timeout. The outcome becomes a result record holding either a stable
 * error code or the caller's identity details. Timeouts, connection errors, non-success statuses
 * and malformed identity payloads each map to a failure result rather than an exception, and
 * helper factories build configuration and internal failure results. Serialize renders any result
 * as camelCase JSON without null fields, so failure output carries only the code, message,
 * versions and, where known, the server URL.
 */
using System;
using System.Net.Http;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace PririDex.McpServer;

/// <summary>
/// Fields after AdapterVersion are nullable because failure results leave them unset.
/// </summary>
internal sealed record SeltavanMcpDiagnosticResult(
    int SchemaVersion,
    bool Success,
    string? ErrorCode,
    string Message,
    string AdapterVersion,
    string? ServerUrl,
    string? ServerVersion,
    string? UserName,
    int? UserId,
    DateTimeOffset? KeyExpiresUtc,
    bool? ClientConnected);

/// <summary>
/// Read-only startup diagnostic for MCP client registration. It issues exactly one WhoAmI probe and
/// returns a versioned result containing no credential material.
/// </summary>
internal static class SeltavanMcpDiagnostics
{
    private const int SchemaVersion = 1;

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Falls back to unknown when there is no entry assembly or it carries no version.
    /// </summary>
    internal static string AdapterVersion =>
        System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "unknown";

    internal static async Task<SeltavanMcpDiagnosticResult> RunAsync(
        SeltavanLlmApiClient client,
        Uri serverUrl,
        TimeSpan timeout,
        string adapterVersion,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(client);
        ArgumentNullException.ThrowIfNull(serverUrl);
        ArgumentException.ThrowIfNullOrWhiteSpace(adapterVersion);
        // Linking the caller's token lets either the timeout or the caller cancel the probe; the
        // catch filter below tells the two apart.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        SeltavanLlmApiResponse response;
        try
        {
            response = await client.PostAsync("WhoAmI", new JsonObject(), timeoutSource.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only cancellation the caller did not request counts as a timeout; caller
            // cancellation propagates as OperationCanceledException.
            return Failure("SERVER_TIMEOUT", "The Seltavan server did not answer the diagnostic probe in time.", adapterVersion, serverUrl);
        }
        catch (HttpRequestException)
        {
            // Connection-level HTTP failures become a result; any other exception from PostAsync
            // propagates.
            return Failure("SERVER_UNREACHABLE", "The Seltavan server could not be reached.", adapterVersion, serverUrl);
        }

        if (!response.IsSuccessStatusCode)
        {
            // Four statuses get dedicated codes; any other non-success status, such as 500 or 400,
            // becomes SERVER_ERROR.
            return response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => Failure("AUTHENTICATION_FAILED", "The deployed LLM key is invalid, expired, or revoked.", adapterVersion, serverUrl),
                HttpStatusCode.Forbidden => Failure("FEATURE_UNAVAILABLE", "The LLM API is disabled or unavailable for this server.", adapterVersion, serverUrl),
                HttpStatusCode.TooManyRequests => Failure("RATE_LIMITED", "The diagnostic request was rate limited; retry later.", adapterVersion, serverUrl),
                HttpStatusCode.NotFound => Failure("INCOMPATIBLE_SERVER", "The server does not expose the required LLM diagnostic endpoint.", adapterVersion, serverUrl),
                _ => Failure("SERVER_ERROR", "The Seltavan server rejected the diagnostic request.", adapterVersion, serverUrl)
            };
        }

        // A successful status still yields INCOMPATIBLE_RESPONSE unless the payload carries every
        // identity field.
        if (!TryReadIdentity(response.Payload, out string userName, out int userId, out bool clientConnected, out string serverVersion, out DateTimeOffset keyExpiresUtc))
        {
            return Failure("INCOMPATIBLE_RESPONSE", "The server returned an incompatible WhoAmI response.", adapterVersion, serverUrl);
        }

        // ErrorCode stays null, so the serialized success result has no errorCode property.
        return new SeltavanMcpDiagnosticResult(
            SchemaVersion,
            true,
            null,
            "Seltavan MCP configuration is ready.",
            adapterVersion,
            serverUrl.AbsoluteUri,
            serverVersion,
            userName,
            userId,
            keyExpiresUtc,
            clientConnected);
    }

    internal static SeltavanMcpDiagnosticResult ConfigurationFailure(string adapterVersion)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(adapterVersion);
        // No server URL is passed, so serialized configuration failures omit serverUrl.
        return Failure(
            "CONFIGURATION_ERROR",
            "MCP configuration is incomplete or invalid. Repair the deployed key and client registration.",
            adapterVersion,
            null);
    }

    internal static SeltavanMcpDiagnosticResult InternalFailure(string adapterVersion) =>
        Failure("INTERNAL_ERROR", "The diagnostic probe could not be completed.", adapterVersion, null);

    internal static string Serialize(SeltavanMcpDiagnosticResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // A rate-limited probe serializes to schemaVersion 1, success false, errorCode
        // RATE_LIMITED, message, adapterVersion and serverUrl, with the five identity properties
        // dropped as null.
        return JsonSerializer.Serialize(result, SerializerOptions);
    }

    private static bool TryReadIdentity(
        JsonElement? payload,
        out string userName,
        out int userId,
        out bool clientConnected,
        out string serverVersion,
        out DateTimeOffset keyExpiresUtc)
    {
        // Outs get placeholder values first because the chained check below can return before
        // assigning them.
        userName = null!;
        userId = 0;
        clientConnected = false;
        serverVersion = null!;
        keyExpiresUtc = default;
        // Needs an object payload whose response object holds userName and serverVersion strings,
        // an integer userId, a boolean clientConnected and an expiresUtc string that parses as a
        // date-time offset; a userId of 3.5 or beyond Int32 range fails.
        if (payload is not { ValueKind: JsonValueKind.Object } root ||
            !root.TryGetProperty("response", out JsonElement response) ||
            response.ValueKind != JsonValueKind.Object ||
            !response.TryGetProperty("userName", out JsonElement userNameElement) ||
            userNameElement.ValueKind != JsonValueKind.String ||
            !response.TryGetProperty("userId", out JsonElement userIdElement) ||
            !userIdElement.TryGetInt32(out userId) ||
            !response.TryGetProperty("clientConnected", out JsonElement clientElement) ||
            clientElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False) ||
            !response.TryGetProperty("serverVersion", out JsonElement versionElement) ||
            versionElement.ValueKind != JsonValueKind.String ||
            !response.TryGetProperty("expiresUtc", out JsonElement expiresElement) ||
            expiresElement.ValueKind != JsonValueKind.String ||
            !expiresElement.TryGetDateTimeOffset(out keyExpiresUtc))
        {
            return false;
        }

        userName = userNameElement.GetString()!;
        serverVersion = versionElement.GetString()!;
        clientConnected = clientElement.GetBoolean();
        // Blank or whitespace-only names or versions are rejected even though the outs are already
        // filled.
        return !string.IsNullOrWhiteSpace(userName) && !string.IsNullOrWhiteSpace(serverVersion);
    }

    /// <summary>
    /// Fills only the code, message, adapter version and optional URL, leaving every identity field
    /// null.
    /// </summary>
    private static SeltavanMcpDiagnosticResult Failure(string errorCode, string message, string adapterVersion, Uri? serverUrl) =>
        new(
            SchemaVersion, false, errorCode, message, adapterVersion,
            serverUrl?.AbsoluteUri, null, null, null, null, null);
}
