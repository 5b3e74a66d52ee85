/*
 * Runs SeltavanMcpToolExecutor over a real SeltavanLlmApiClient whose HttpClient handler returns
 * one fixed status and body. The tests check how each tool turns the reply into a CallToolResult.
 * A query result gets truncated and warnings lines ahead of the indented payload. A describe
 * result is only the indented payload. A body that is not JSON is passed through as text with no
 * structured content. A failure status becomes a tool error.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using PririDex.McpServer;

namespace PririDex.McpServer.Tests;

public class SeltavanMcpToolExecutorTests
{
    /// <summary>
    /// Ignores the request and answers every send with the given status and body as UTF-8 JSON.
    /// </summary>
    sealed class CannedHandler(HttpStatusCode status, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
    }

    /// <summary>
    /// The base address ends with a slash, and "key" is the API key the client is given.
    /// </summary>
    static SeltavanMcpToolExecutor Executor(HttpStatusCode status, string body) =>
        new(new SeltavanLlmApiClient(new HttpClient(new CannedHandler(status, body)) { BaseAddress = new Uri("http://server/WebApi/") }, "key"));

    static readonly Dictionary<string, JsonElement> NoArguments = [];

    /// <summary>
    /// Fails the test unless the result has exactly one content block and that block is text.
    /// </summary>
    static string Text(CallToolResult result) => ((TextContentBlock)Assert.Single(result.Content)).Text;

    [Fact]
    public async Task QueryResultPutsMetadataAheadOfTheResponse()
    {
        string body = """{"statusCode":"200","response":{"truncated":true,"warnings":["w"],"rows":[]}}""";

        var result = await Executor(HttpStatusCode.OK, body).QueryAsync(NoArguments, default);

        Assert.False(result.IsError);
        string indented = JsonSerializer.Serialize(JsonDocument.Parse(body).RootElement, new JsonSerializerOptions { WriteIndented = true });
        // The expected layout is "truncated: true", then "warnings:" with the array indented on
        // the next lines, then "response:" with the whole body indented, including statusCode, not
        // just its response field.
        Assert.Equal(
            $"truncated: true{Environment.NewLine}warnings:{Environment.NewLine}[{Environment.NewLine}  \"w\"{Environment.NewLine}]{Environment.NewLine}response:{Environment.NewLine}{indented}",
            Text(result));
        // The structured content keeps the body's own shape, with truncated still nested under
        // response.
        Assert.True(result.StructuredContent!.Value.GetProperty("response").GetProperty("truncated").GetBoolean());
    }

    [Fact]
    public async Task DescribeResultIsThePlainIndentedPayload()
    {
        // Only Query, Aggregate and OpenView lift metadata; a describe result stays the plain payload.
        var result = await Executor(HttpStatusCode.OK, """{"response":{"truncated":false}}""").DescribeSchemaAsync(NoArguments, default);

        // The expected text is the body re-serialized with two-space indentation and nothing
        // placed ahead of it.
        Assert.Equal($"{{{Environment.NewLine}  \"response\": {{{Environment.NewLine}    \"truncated\": false{Environment.NewLine}  }}{Environment.NewLine}}}", Text(result));
    }

    [Fact]
    public async Task NonJsonBodyIsPassedAsText()
    {
        var result = await Executor(HttpStatusCode.OK, "plain answer").AggregateAsync(NoArguments, default);

        Assert.Equal("plain answer", Text(result));
        // Non-JSON text is passed through unchanged, and no structured content is attached.
        Assert.Null(result.StructuredContent);
    }

    [Fact]
    public async Task FailureBecomesToolError()
    {
        // A 403 reply whose body carries errorCode DISABLED becomes an error result, and its text
        // opens with that code.
        var result = await Executor(HttpStatusCode.Forbidden, """{"errorCode":"DISABLED"}""").OpenViewAsync(NoArguments, default);

        Assert.True(result.IsError);
        Assert.StartsWith("Seltavan request failed (DISABLED).", Text(result));
    }
}
