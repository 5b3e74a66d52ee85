
/*
 * Supplies the JSON Schema documents used as LLM tool parameter definitions, each exposed as a
 * JsonElement property. Every getter parses or builds its schema again on each access, so callers
 * get a fresh element that does not depend on any JsonDocument staying alive. Most schemas are
 * literal JSON text. Aggregate and Query reuse schema text from LlmAggregateSchema and
 * LlmQuerySchema, and OpenView nests the query schema as one of its own properties.
 */
namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>
/// JSON Schemas exposed as LLM tool definitions.
/// </summary>
internal static class SeltavanToolSchemas {
    internal static System.Text.Json.JsonElement Aggregate => Parse (LlmAggregateSchema.JsonSchema);

    internal static System.Text.Json.JsonElement Query => Parse (LlmQuerySchema.JsonSchema);

    internal static System.Text.Json.JsonElement EmptyObject => Parse ("""
        {
          "type": "object",
          "additionalProperties": false
        }
        """);

    /// <summary>
    /// Every property is optional, so an empty object validates; search must be non-empty when
    /// given, and take must be at least 1 while skip may be 0.
    /// </summary>
    internal static System.Text.Json.JsonElement DescribeSchema => Parse ("""
        {
          "type": "object",
          "additionalProperties": false,
          "properties": {
            "search": { "type": "string", "minLength": 1 },
            "skip": { "type": "integer", "minimum": 0 },
            "take": { "type": "integer", "minimum": 1 },
            "classIds": {
              "type": "array",
              "items": { "type": "integer", "minimum": 1 }
            }
          }
        }
        """);

    /// <summary>
    /// class accepts either a positive integer or a non-empty string, for example 42 or any
    /// non-empty text; 0 and an empty string both fail validation.
    /// </summary>
    internal static System.Text.Json.JsonElement DescribeProfileCard => Parse ("""
        {
          "type": "object",
          "additionalProperties": false,
          "required": ["class"],
          "properties": {
            "class": {
              "oneOf": [
                { "type": "integer", "minimum": 1 },
                { "type": "string", "minLength": 1 }
              ]
            }
          }
        }
        """);

    internal static System.Text.Json.JsonElement GetLookupValues => Parse ("""
        {
          "type": "object",
          "additionalProperties": false,
          "required": ["class", "column"],
          "properties": {
            "class": {
              "oneOf": [
                { "type": "integer", "minimum": 1 },
                { "type": "string", "minLength": 1 }
              ]
            },
            "column": { "type": "string", "minLength": 1 }
          }
        }
        """);

    /// <summary>
    /// Built as a node tree so the query schema can sit under properties.query; the result requires
    /// query, allows an optional non-empty viewName, and rejects any other key.
    /// </summary>
    internal static System.Text.Json.JsonElement OpenView => System.Text.Json.JsonSerializer.SerializeToElement (
        new System.Text.Json.Nodes.JsonObject {
            ["type"] = "object",
            ["additionalProperties"] = false,
            ["required"] = new System.Text.Json.Nodes.JsonArray ("query"),
            ["properties"] = new System.Text.Json.Nodes.JsonObject {
                ["query"] = System.Text.Json.Nodes.JsonNode.Parse (LlmQuerySchema.JsonSchema)!,
                ["viewName"] = new System.Text.Json.Nodes.JsonObject {
                    ["type"] = "string",
                    ["minLength"] = 1
                }
            }
        });

    /// <summary>
    /// Clone copies the root element out of the document so the returned value stays valid after
    /// the using block disposes that document.
    /// </summary>
    private static System.Text.Json.JsonElement Parse (string json) {
        using System.Text.Json.JsonDocument document = System.Text.Json.JsonDocument.Parse (json);
        return document.RootElement.Clone ();
    }
}
