/*
 * Checks the text that SeltavanMcpErrorMapper builds from failed LLM API responses.
 * CreateToolError turns a response into an MCP tool result flagged as an error. Its text gives
 * guidance picked by the server's errorCode, or a generic fallback with the HTTP status. It also
 * lists any validation errors. DescribeStartupFailure picks startup guidance from the status code
 * when there is no errorCode.
 */
using System.Net;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using PririDex.McpServer;

namespace PririDex.McpServer.Tests;

public class SeltavanMcpErrorMapperTests
{
    /// <summary>
    /// An empty body becomes a null JSON element; otherwise the root is cloned so it stays usable
    /// apart from its JsonDocument, and the raw body is kept too.
    /// </summary>
    static SeltavanLlmApiResponse Response(HttpStatusCode status, string body) =>
        new(status, body.Length == 0 ? null : JsonDocument.Parse(body).RootElement.Clone(), body);

    /// <summary>
    /// Known codes get their own advice, an unknown code falls back to "Review the server error",
    /// and an empty body falls back to the status number and name, for example "HTTP 404
    /// (NotFound)".
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, "{\"errorCode\":\"INVALID_API_KEY\",\"errorMessage\":\"expired\"}", "Seltavan request failed (INVALID_API_KEY). The configured LLM API key is invalid")]
    [InlineData(HttpStatusCode.Conflict, "{\"errorCode\":\"NO_CLIENT_CONNECTED\"}", "start and log into the PririDex client")]
    [InlineData(HttpStatusCode.TooManyRequests, "{\"errorCode\":\"RATE_LIMITED\"}", "Wait and retry")]
    [InlineData(HttpStatusCode.BadGateway, "{\"errorCode\":\"SOMETHING_NEW\"}", "Review the server error")]
    [InlineData(HttpStatusCode.NotFound, "", "Seltavan server returned HTTP 404 (NotFound). Review the server error")]
    public void ToolErrorsCarryGuidanceForTheCode(HttpStatusCode status, string body, string expected)
    {
        var result = SeltavanMcpErrorMapper.CreateToolError(Response(status, body));

        Assert.True(result.IsError);
        Assert.Contains(expected, Assert.IsType<TextContentBlock>(Assert.Single(result.Content)).Text);
    }

    [Fact]
    public void ValidationErrorsAndServerMessageAreListed()
    {
        // The errors array holds one complete entry and the bare number 7, which is not an object.
        var result = SeltavanMcpErrorMapper.CreateToolError(Response(HttpStatusCode.BadRequest,
            "{\"errorCode\":\"INVALID_QUERY\",\"errorMessage\":\"2 errors\",\"errors\":[{\"code\":\"E101\",\"path\":\"/columns/0\",\"message\":\"Unknown column.\",\"suggestion\":\"CN_ID\"},7]}"));

        string text = ((TextContentBlock)result.Content[0]).Text;
        // After the server message, each error is one line of the form "- code at path: message
        // Suggestion: x". The non-object entry falls back to UNKNOWN at "/" with "Validation
        // failed.".
        Assert.EndsWith(
            $"{Environment.NewLine}Server: 2 errors{Environment.NewLine}- E101 at /columns/0: Unknown column. Suggestion: CN_ID{Environment.NewLine}- UNKNOWN at /: Validation failed.",
            text);
        // The structured content still holds the server's errorCode for the caller.
        Assert.Equal("INVALID_QUERY", result.StructuredContent!.Value.GetProperty("errorCode").GetString());
    }

    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, "The configured key was rejected.")]
    [InlineData(HttpStatusCode.InternalServerError, "Verify SELTAVAN_SERVER_URL points to the Seltavan server root")]
    public void StartupFailuresWithoutCodeGetStartupGuidance(HttpStatusCode status, string expected)
    {
        // A "{}" body has no errorCode, so the advice follows the status: 401 says the key was
        // rejected, and 500 points to checking the server URL variable.
        Assert.Contains(expected, SeltavanMcpErrorMapper.DescribeStartupFailure(Response(status, "{}")));
    }
}
