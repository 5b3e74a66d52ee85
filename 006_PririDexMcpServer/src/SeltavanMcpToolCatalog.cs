/*
 * Builds the MCP tool list by pairing each definition in SeltavanToolCatalog.All, in catalog
 * order, with a handler method on one executor bound to the given client.
 */
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using PririDex.Server.WebApi.Services.Llm;

namespace PririDex.McpServer;

static class SeltavanMcpToolCatalog
{
    internal static IReadOnlyList<McpServerTool> Create(SeltavanLlmApiClient client)
    {
        ArgumentNullException.ThrowIfNull(client);

        // A single executor serves every tool, so all tool calls go through the same client.
        var executor = new SeltavanMcpToolExecutor(client);
        // Keys must match every definition name in SeltavanToolCatalog.All; a definition without an
        // entry here makes the indexer throw KeyNotFoundException when the catalog is built.
        var handlers =
            new Dictionary<string, Func<IReadOnlyDictionary<string, System.Text.Json.JsonElement>, CancellationToken, Task<CallToolResult>>>
            {
                ["seltavan_whoami"] = executor.WhoAmIAsync,
                ["seltavan_describe_schema"] = executor.DescribeSchemaAsync,
                ["seltavan_describe_profilecard"] = executor.DescribeProfileCardAsync,
                ["seltavan_get_lookup_values"] = executor.GetLookupValuesAsync,
                ["seltavan_query"] = executor.QueryAsync,
                ["seltavan_aggregate"] = executor.AggregateAsync,
                ["seltavan_open_view"] = executor.OpenViewAsync
            };

        // Only definitions produce tools. A handler entry whose name has no definition is never
        // exposed.
        return SeltavanToolCatalog.All
            .Select(definition => (McpServerTool)new SeltavanMcpTool(definition, handlers[definition.Name]))
            .ToList();
    }
}
