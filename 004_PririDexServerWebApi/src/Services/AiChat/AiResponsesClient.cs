/*
 * Sends one turn to an AI responses endpoint over HTTP and turns the reply into an
 * AiResponsesResult. CreateAsync serializes the request with BuildRequestBody and posts it with
 * the configured api-key header. It reads the body through ReadBoundedAsync, so no reply larger
 * than MaxResponseBytes is kept. A non-success status becomes an AiResponsesException carrying the
 * error type, code and Retry-After delay. A success body is parsed into output items, function
 * calls, text, refusal and token usage, and transport failures and timeouts not requested by the
 * caller become exceptions with status 0.
 */
namespace PririDex.Server.WebApi.Services.AiChat;

using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Options;
using PririDex.Server.WebApi.Services.Llm;

/// <summary>
/// Input items are copied into the request body as they are, and ForceAnswer asks the provider not
/// to call any tool.
/// </summary>
public sealed record AiResponsesRequest(
    string Instructions,
    IReadOnlyList<JsonElement> Input,
    IReadOnlyList<SeltavanToolDefinition> Tools,
    bool ForceAnswer = false);

/// <summary>
/// When parsing, CallId and Name are required, while Id falls back to an empty string and Arguments
/// to an empty JSON object.
/// </summary>
public sealed record AiFunctionCall(string Id, string CallId, string Name, string Arguments);

public sealed class AiResponsesClient(IHttpClientFactory httpClientFactory, IOptions<AiChatOptions> options) : IAiResponsesClient
{
    public const string HttpClientName = "AiChatResponses";

    public async Task<AiResponsesResult> CreateAsync(AiResponsesRequest request, CancellationToken cancellationToken)
    {
        var settings = options.Value;
        if (!settings.IsAvailable)
        {
            // Status 0 marks failures that never received a provider reply.
            throw new AiResponsesException(0, "not_configured");
        }

        using var message = new HttpRequestMessage(HttpMethod.Post, settings.ResponsesEndpoint)
        {
            Content = new ByteArrayContent(BuildRequestBody(settings, request))
        };
        message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        message.Headers.Add("api-key", settings.ApiKey);

        var client = httpClientFactory.CreateClient(HttpClientName);
        try
        {
            // Reading only the headers first leaves the body unbuffered, so the size cap below is
            // enforced while streaming.
            using var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            var body = await ReadBoundedAsync(response.Content, settings.MaxResponseBytes, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                throw CreateHttpException(response, body);
            }

            return ParseResponse(body);
        }
        catch (HttpRequestException exception)
        {
            throw new AiResponsesException(0, "network", exception: exception);
        }
        catch (OperationCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new AiResponsesException(0, "timeout", exception: exception);
        }
    }

    /// <summary>
    /// Writes the JSON body: model, instructions, the caller's input items, each tool as a
    /// non-strict function with its schema, and fixed generation options.
    /// </summary>
    private static byte[] BuildRequestBody(AiChatOptions settings, AiResponsesRequest request)
    {
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream);
        writer.WriteStartObject();
        writer.WriteString("model", settings.Deployment);
        writer.WriteString("instructions", request.Instructions);
        writer.WriteStartArray("input");
        foreach (var item in request.Input)
        {
            item.WriteTo(writer);
        }

        writer.WriteEndArray();
        writer.WriteStartArray("tools");
        foreach (var tool in request.Tools)
        {
            writer.WriteStartObject();
            writer.WriteString("type", "function");
            writer.WriteString("name", tool.Name);
            writer.WriteString("description", tool.Description);
            writer.WritePropertyName("parameters");
            tool.InputSchema.WriteTo(writer);
            writer.WriteBoolean("strict", false);
            writer.WriteEndObject();
        }

        writer.WriteEndArray();
        // The provider is asked not to store the response, and encrypted reasoning content is
        // requested back in the output items instead.
        writer.WriteBoolean("store", false);
        writer.WriteStartArray("include");
        writer.WriteStringValue("reasoning.encrypted_content");
        writer.WriteEndArray();
        writer.WriteStartObject("reasoning");
        writer.WriteString("effort", settings.ReasoningEffort);
        writer.WriteEndObject();
        if (request.ForceAnswer)
        {
            writer.WriteString("tool_choice", "none");
        }

        // Parallel tool calls are turned off for every request.
        writer.WriteBoolean("parallel_tool_calls", false);
        writer.WriteNumber("max_output_tokens", settings.MaxOutputTokens);
        writer.WriteEndObject();
        // Flush is required before ToArray because the writer buffers and is only disposed after
        // the array is taken.
        writer.Flush();

        return stream.ToArray();
    }

    private static async Task<byte[]> ReadBoundedAsync(HttpContent content, int limit, CancellationToken cancellationToken)
    {
        // A declared length over the limit fails before any reading; when no length is declared
        // the comparison is false and the loop enforces the cap.
        if (content.Headers.ContentLength > limit)
        {
            throw new AiResponsesException(0, "response_too_large");
        }

        await using var source = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        int read;
        while ((read = await source.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // A body of exactly limit bytes is accepted; one byte more fails as soon as the chunk
            // holding it arrives, before it is copied.
            if (buffer.Length + read > limit)
            {
                throw new AiResponsesException(0, "response_too_large");
            }

            buffer.Write(chunk, 0, read);
        }

        return buffer.ToArray();
    }

    private static AiResponsesException CreateHttpException(HttpResponseMessage response, byte[] body)
    {
        string? type = null;
        string? code = null;
        try
        {
            // Only error.type and error.code are kept, and an empty or non-JSON body leaves both
            // null.
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.Object)
            {
                type = ReadString(error, "type");
                code = ReadString(error, "code");
            }
        }
        catch (JsonException)
        {
            // Keep HTTP status/code only; provider error bodies may include request details.
        }

        // Retry-After may be a delay or a date. A date becomes a delay from now, a past date is
        // clamped to zero, and an absent header leaves the value null.
        TimeSpan? retryAfter = response.Headers.RetryAfter?.Delta
            ?? (response.Headers.RetryAfter?.Date is { } retryDate
                ? retryDate - DateTimeOffset.UtcNow
                : (TimeSpan?)null);
        if (retryAfter < TimeSpan.Zero)
        {
            retryAfter = TimeSpan.Zero;
        }

        return new(
            (int)response.StatusCode,
            type,
            code,
            retryAfter
        );
    }

    private static AiResponsesResult ParseResponse(byte[] body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            // A reply without a status is treated as completed.
            var status = ReadString(root, "status") ?? "completed";
            if (status == "failed")
            {
                var error = root.TryGetProperty("error", out var failed) && failed.ValueKind == JsonValueKind.Object
                    ? ReadString(failed, "code")
                    : null;

                // A failed response arrives with HTTP 200, so it is reported with that status and
                // the provider's error code, if any.
                throw new AiResponsesException(200, "response_failed", error);
            }

            // The reason is null unless incomplete_details is an object with a string reason.
            var incomplete = root.TryGetProperty("incomplete_details", out var details) && details.ValueKind == JsonValueKind.Object
                ? ReadString(details, "reason")
                : null;
            var output = new List<JsonElement>();
            var calls = new List<AiFunctionCall>();
            var text = new StringBuilder();
            string? refusal = null;

            if (root.TryGetProperty("output", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in items.EnumerateArray())
                {
                    // Each item is cloned because the document is disposed when the method
                    // returns, and the clones must outlive it.
                    output.Add(item.Clone());
                    switch (ReadString(item, "type"))
                    {
                        case "function_call":
                            // A function call missing call_id or name fails the whole parse as
                            // invalid_response; that exception is not a JsonException, so it
                            // passes the catch below unchanged.
                            calls.Add(new(
                                ReadString(item, "id") ?? "",
                                ReadString(item, "call_id") ?? throw new AiResponsesException(200, "invalid_response"),
                                ReadString(item, "name") ?? throw new AiResponsesException(200, "invalid_response"),
                                ReadString(item, "arguments") ?? "{}"
                            ));

                            break;

                        case "message":
                            if (item.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array)
                            {
                                foreach (var block in content.EnumerateArray())
                                {
                                    switch (ReadString(block, "type"))
                                    {
                                        case "output_text":
                                            // Text from every output_text block in every message
                                            // is concatenated in order, without separators.
                                            text.Append(ReadString(block, "text"));
                                            break;

                                        case "refusal":
                                            // A later refusal overwrites an earlier one, and a
                                            // refusal without text still yields an empty string,
                                            // so the result shows that one occurred.
                                            refusal = ReadString(block, "refusal") ?? "";
                                            break;
                                    }
                                }
                            }

                            break;
                    }
                }
            }

            return new(status, incomplete, refusal, output, calls, text.ToString(), ReadUsage(root));
        }
        catch (JsonException exception)
        {
            throw new AiResponsesException(200, "invalid_response", exception: exception);
        }
    }

    private static AiResponsesUsage ReadUsage(JsonElement root)
    {
        // Missing usage yields all-zero counts rather than an error.
        if (!root.TryGetProperty("usage", out var usage) || usage.ValueKind != JsonValueKind.Object)
        {
            return new(0, 0, 0, 0);
        }

        return new(
            ReadLong(usage, "input_tokens"),
            ReadLong(usage, "output_tokens"),
            usage.TryGetProperty("output_tokens_details", out var output) ? ReadLong(output, "reasoning_tokens") : 0,
            usage.TryGetProperty("input_tokens_details", out var input) ? ReadLong(input, "cached_tokens") : 0
        );
    }

    /// <summary>
    /// Checking the element kind first lets this be called on any element, such as an array item,
    /// and return null instead of throwing.
    /// </summary>
    private static string? ReadString(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object &&
        element.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Missing or non-numeric values, and numbers that are not integers within the long range, read
    /// as 0.
    /// </summary>
    private static long ReadLong(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.Number &&
        value.TryGetInt64(out var result)
            ? result
            : 0;
}
