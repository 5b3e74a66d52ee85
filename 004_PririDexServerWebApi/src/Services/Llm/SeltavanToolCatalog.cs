using System.Text.Json;

namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>
/// Behaviour hints published with a tool: whether it only reads, reaches beyond this server,
/// destroys data, or can be repeated with the same effect.
/// </summary>
public sealed record SeltavanToolAnnotations(bool ReadOnly, bool OpenWorld, bool Destructive, bool Idempotent);

/// <summary>
/// One Seltavan tool as offered to a model: name, description and JSON Schema of its arguments.
/// </summary>
public sealed record SeltavanToolDefinition(
    string Name,
    string Description,
    JsonElement InputSchema,
    SeltavanToolAnnotations Annotations);

/// <summary>
/// The Seltavan tools shared by the MCP server and the server's own chat loop, in the order they
/// are offered.
/// </summary>
public static class SeltavanToolCatalog
{
    private static readonly SeltavanToolAnnotations Reading = new(ReadOnly: true, OpenWorld: false, Destructive: false, Idempotent: true);

    /// <summary>
    /// Opening a view changes the live client (a new temporary tab each call) but no stored data.
    /// </summary>
    private static readonly SeltavanToolAnnotations OpeningView = new(ReadOnly: false, OpenWorld: false, Destructive: false, Idempotent: false);

    public static IReadOnlyList<SeltavanToolDefinition> All { get; } =
    [
        new("seltavan_whoami", SeltavanToolDescriptions.WhoAmI, SeltavanToolSchemas.EmptyObject, Reading),
        new("seltavan_describe_schema", SeltavanToolDescriptions.DescribeSchema, SeltavanToolSchemas.DescribeSchema, Reading),
        new("seltavan_describe_profilecard", SeltavanToolDescriptions.DescribeProfileCard, SeltavanToolSchemas.DescribeProfileCard, Reading),
        new("seltavan_get_lookup_values", SeltavanToolDescriptions.GetLookupValues, SeltavanToolSchemas.GetLookupValues, Reading),
        new("seltavan_query", SeltavanToolDescriptions.Query, SeltavanToolSchemas.Query, Reading),
        new("seltavan_aggregate", SeltavanToolDescriptions.Aggregate, SeltavanToolSchemas.Aggregate, Reading),
        new("seltavan_open_view", SeltavanToolDescriptions.OpenView, SeltavanToolSchemas.OpenView, OpeningView)
    ];
}
