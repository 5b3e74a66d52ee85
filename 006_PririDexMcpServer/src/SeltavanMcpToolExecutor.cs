/*
 * Runs Seltavan tools by converting MCP argument maps into JSON bodies, posting them to a named
 * action, and turning the response into an MCP result. Query and Aggregate nest the arguments
 * under a "query" or "aggregate" key; the other tools send them at the top level. Non-success
 * statuses go through SeltavanMcpErrorMapper. For Query, Aggregate and OpenView, a successful
 * object response gets a short text preface of key fields ahead of the full JSON.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ModelContextProtocol.Protocol;

namespace PririDex.McpServer;

sealed class SeltavanMcpToolExecutor(SeltavanLlmApiClient client)
{
    internal Task<CallToolResult> WhoAmIAsync(
        IReadOnlyDictionary<string, JsonElement> arguments,
        CancellationToken cancellationToken) =>
        PostAsync("WhoAmI", ToJsonObject(arguments), false, cancellationToken);

    internal Task<CallToolResult> DescribeSchemaAsync(
        IReadOnlyDictionary<string, JsonElement> arguments,
        CancellationToken cancellationToken) =>
        PostAsync("DescribeSchema", ToJsonObject(arguments), false, cancellationToken);

    internal Task<CallToolResult> DescribeProfileCardAsync(
        IReadOnlyDictionary<string, JsonElement> arguments,
        CancellationToken cancellationToken) =>
        PostAsync("DescribeProfileCard", ToJsonObject(arguments), false, cancellationToken);

    internal Task<CallToolResult> GetLookupValuesAsync(
        IReadOnlyDictionary<string, JsonElement> arguments,
        CancellationToken cancellationToken) =>
        PostAsync("GetLookupValues", ToJsonObject(arguments), false, cancellationToken);

    internal Task<CallToolResult> QueryAsync(
        IReadOnlyDictionary<string, JsonElement> arguments,
        CancellationToken cancellationToken)
    {
        // For example, arguments {"entity":"x"} become {"query":{"entity":"x"}}.
        var body = new JsonObject
        {
            ["query"] = ToJsonObject(arguments)
        };
        return PostAsync("Query", body, true, cancellationToken);
    }

    internal Task<CallToolResult> AggregateAsync(
        IReadOnlyDictionary<string, JsonElement> arguments,
        CancellationToken cancellationToken)
    {
        var body = new JsonObject
        {
            ["aggregate"] = ToJsonObject(arguments)
        };
        return PostAsync("Aggregate", body, true, cancellationToken);
    }

    internal Task<CallToolResult> OpenViewAsync(
        IReadOnlyDictionary<string, JsonElement> arguments,
        CancellationToken cancellationToken) =>
        PostAsync("OpenView", ToJsonObject(arguments), true, cancellationToken);

    /// <summary>
    /// Exceptions thrown by client.PostAsync are not caught here. Only a returned non-success
    /// status becomes an error result.
    /// </summary>
    async Task<CallToolResult> PostAsync(
        string action,
        JsonObject body,
        bool highlightResponseMetadata,
        CancellationToken cancellationToken)
    {
        var response = await client.PostAsync(action, body, cancellationToken);
        return CreateResult(response, highlightResponseMetadata);
    }

    static CallToolResult CreateResult(SeltavanLlmApiResponse response, bool highlightResponseMetadata)
    {
        if (!response.IsSuccessStatusCode)
            return SeltavanMcpErrorMapper.CreateToolError(response);

        // A parsed payload is re-serialized with indentation. Without one, the raw body text is
        // used.
        var text = response.Payload is { } payload
            ? JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true })
            : response.Body;

        if (highlightResponseMetadata && response.Payload is { ValueKind: JsonValueKind.Object } root)
        {
            // Fields are read from the inner "response" object when there is one, otherwise from
            // the top level. For example, {"response":{"truncated":true}} gives the line
            // "truncated: true".
            var data = root.TryGetProperty("response", out var inner)
                && inner.ValueKind == JsonValueKind.Object
                ? inner
                : root;
            var prefix = new StringBuilder();
            // Short values are written compactly on one line each, while resolved and warnings are
            // printed indented on their own lines.
            if (data.TryGetProperty("truncated", out var truncated))
                prefix.Append("truncated: ").AppendLine(truncated.GetRawText());
            if (data.TryGetProperty("metrics", out var metrics))
                prefix.Append("metrics: ").AppendLine(metrics.GetRawText());
            if (data.TryGetProperty("bucketCounts", out var buckets))
                prefix.Append("bucketCounts: ").AppendLine(buckets.GetRawText());
            if (data.TryGetProperty("resolved", out var resolved))
                prefix.AppendLine("resolved:")
                    .AppendLine(JsonSerializer.Serialize(resolved, new JsonSerializerOptions { WriteIndented = true }));
            if (data.TryGetProperty("warnings", out var warnings))
                prefix.AppendLine("warnings:")
                    .AppendLine(JsonSerializer.Serialize(warnings, new JsonSerializerOptions { WriteIndented = true }));
            // The "response:" label and the full JSON are added only when at least one field was
            // found, so a response with none of them keeps its plain text.
            if (prefix.Length > 0)
                text = prefix.AppendLine("response:")
                    .Append(text)
                    .ToString();
        }

        // The structured content is the parsed payload as-is, unaffected by the text preface.
        return new CallToolResult
        {
            Content = [new TextContentBlock { Text = text }],
            StructuredContent = response.Payload,
            IsError = false
        };
    }

    static JsonObject ToJsonObject(IReadOnlyDictionary<string, JsonElement> arguments)
    {
        var result = new JsonObject();
        foreach (var (key, value) in arguments)
            result[key] = JsonNode.Parse(value.GetRawText());
        return result;
    }
}
