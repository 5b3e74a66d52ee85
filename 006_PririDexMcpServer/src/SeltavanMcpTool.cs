/*
 * Adapts one shared tool definition into an MCP server tool. The protocol description comes from
 * the definition, and each call is forwarded to a handler delegate together with a copy of the
 * call's arguments.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using PririDex.Server.WebApi.Services.Llm;

namespace PririDex.McpServer;

sealed class SeltavanMcpTool(
    SeltavanToolDefinition definition,
    Func<IReadOnlyDictionary<string, JsonElement>, CancellationToken, Task<CallToolResult>> handler)
    : McpServerTool
{
    /// <summary>
    /// No extra metadata is attached to these tools.
    /// </summary>
    public override IReadOnlyList<object> Metadata { get; } = [];

    /// <summary>
    /// Built once from the shared definition, so the name, schema and hints match what
    /// SeltavanToolCatalog declares.
    /// </summary>
    public override Tool ProtocolTool { get; } = new()
    {
        Name = definition.Name,
        Description = definition.Description,
        InputSchema = definition.InputSchema,
        Annotations = new ToolAnnotations
        {
            ReadOnlyHint = definition.Annotations.ReadOnly,
            OpenWorldHint = definition.Annotations.OpenWorld,
            DestructiveHint = definition.Annotations.Destructive,
            IdempotentHint = definition.Annotations.Idempotent
        }
    };

    public override ValueTask<CallToolResult> InvokeAsync(
        RequestContext<CallToolRequestParams> request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Copies the arguments into a new dictionary so the handler gets its own snapshot. Missing
        // params or missing arguments give the shared empty dictionary instead of null.
        IReadOnlyDictionary<string, JsonElement> arguments = request.Params?.Arguments is { } values
            ? values.ToDictionary(pair => pair.Key, pair => pair.Value)
            : EmptyArguments;
        // The handler's Task is wrapped in a ValueTask, and the caller's cancellation token is
        // passed straight through.
        return new(handler(arguments, cancellationToken));
    }

    /// <summary>
    /// Shared by all instances. The read-only wrapper stops a handler from adding entries.
    /// </summary>
    static readonly ReadOnlyDictionary<string, JsonElement> EmptyArguments =
        new(new Dictionary<string, JsonElement>());
}
