/*
 * Runs the built MCP server as a child process over stdio and checks both ends of one tool call.
 * An HttpListener on a free loopback port answers every request with canned JSON and records each
 * request's path and body in arrival order. The test writes JSON-RPC lines to the server's stdin
 * and collects the three replies by id. It then checks the initialize capabilities, the tool count
 * and the tool text. It also checks that the server called WhoAmI before Aggregate and that the
 * API key travelled in the request body.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace PririDex.McpServer.Tests;

/// <summary>
/// Starts the built MCP server over stdio against an HttpListener that stands for the server's /llm routes.
/// </summary>
public class EndToEndTests
{
    /// <summary>
    /// Binding to port 0 lets the OS choose a free loopback port, which is read back from the
    /// endpoint; the socket is released when disposed, so the HttpListener below can bind that
    /// number.
    /// </summary>
    static int FreePort()
    {
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }

    [Fact]
    public async Task ToolCallOverStdioPostsToTheServerAndReturnsItsAnswer()
    {
        int port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/WebApi/");
        listener.Start();
        var requests = new List<(string Path, string Body)>();
        // Serves requests in the background until the listener stops, recording the path and full
        // body of each one before answering, so the assertions can check call order and payloads.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                string path = context.Request.Url!.AbsolutePath;
                requests.Add((path, await new StreamReader(context.Request.InputStream).ReadToEndAsync()));
                // A path ending in /WhoAmI gets the user-name payload; any other path, such as
                // /WebApi/llm/Aggregate, gets the one-metric payload that the tool text is later
                // checked against.
                byte[] answer = Encoding.UTF8.GetBytes(path.EndsWith("/WhoAmI")
                    ? """{"statusCode":"200","response":{"userName":"anna"}}"""
                    : """{"statusCode":"200","response":{"metrics":[{"kind":"count","value":3}]}}""");
                await context.Response.OutputStream.WriteAsync(answer);
                context.Response.Close();
            }
        });

        // DOTNET_HOST_PATH, when set, names the dotnet host running the tests, with plain "dotnet"
        // as the fallback; the working directory is the test output folder, where the server DLL
        // must sit next to the tests.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", "PririDex.McpServer.dll")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        // The URL has no trailing slash, yet the recorded paths still start with /WebApi/llm/, so
        // the server keeps the /WebApi segment when it builds its routes.
        start.Environment["SELTAVAN_SERVER_URL"] = $"http://127.0.0.1:{port}/WebApi";
        start.Environment["SELTAVAN_LLM_API_KEY"] = "llm-key";
        using var process = Process.Start(start)!;
        // The order follows the MCP handshake: initialize, then the initialized notification,
        // which has no id and gets no reply, and only then tools/list and tools/call.
        process.StandardInput.WriteLine("""{"jsonrpc":"2.0","id":1,"method":"initialize","params":{"protocolVersion":"2025-06-18","capabilities":{},"clientInfo":{"name":"test","version":"1"}}}""");
        process.StandardInput.WriteLine("""{"jsonrpc":"2.0","method":"notifications/initialized"}""");
        process.StandardInput.WriteLine("""{"jsonrpc":"2.0","id":2,"method":"tools/list"}""");
        process.StandardInput.WriteLine("""{"jsonrpc":"2.0","id":3,"method":"tools/call","params":{"name":"seltavan_aggregate","arguments":{"aggregateVersion":1}}}""");
        process.StandardInput.Flush();
        var answers = new Dictionary<int, JsonNode>();
        // Stops after three replies keyed by id, or when stdout ends and ReadLineAsync yields
        // null; each read times out after 30 seconds with a TimeoutException instead of hanging
        // the test.
        while (answers.Count < 3 && await process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)) is { } line)
        {
            var message = JsonNode.Parse(line)!;
            answers[(int)message["id"]!] = message;
        }

        // Closing stdin ends the stdio session so the server exits; the wait for exit is also
        // bounded by 30 seconds.
        process.StandardInput.Close();
        await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Null(answers[1]["result"]!["capabilities"]!["logging"]);
        Assert.Equal(7, answers[2]["result"]!["tools"]!.AsArray().Count);
        var result = answers[3]["result"]!;
        Assert.False((bool)result["isError"]!);
        // The tool text opens with the response's metrics field lifted onto a "metrics:" line as
        // compact JSON.
        Assert.StartsWith("metrics: [{\"kind\":\"count\",\"value\":3}]", (string)result["content"]![0]!["text"]!);
        Assert.Equal(["/WebApi/llm/WhoAmI", "/WebApi/llm/Aggregate"], requests.Select(request => request.Path));
        // The second request carries the tool arguments under "aggregate" and the configured key
        // as "Token", which shows the key is sent in the body.
        Assert.Equal("""{"aggregate":{"aggregateVersion":1},"Token":"llm-key"}""", requests[1].Body);
    }
}
