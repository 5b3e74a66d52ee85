/*
 * Holds the JSON Schema documents that describe tool inputs, each handed out as a parsed
 * JsonElement. The two large schemas, one for row queries and one for aggregates, are kept as raw
 * string literals, and the other properties are small inline schemas. Every JsonElement property
 * is expression-bodied, so each read parses its text again through the shared Parse helper and
 * returns a new detached element. OpenView is built from QueryJson, so any change to the query
 * schema also changes what OpenView accepts.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PririDex.McpServer;

/// <summary>
/// Stateless holder. No field caches a parsed result, so callers that read a property many times
/// pay for a full parse on each read.
/// </summary>
internal static class SeltavanMcpSchemas
{
    /// <summary>
    /// Query schema. dslVersion must be exactly 1, class must be present, and columns must hold 1
    /// to 50 projections. The recursive "node" definition lets where nest leaves inside "all" and
    /// "any" groups to any depth. Every "default" here, such as limit 10000 or distinct true, is
    /// only an annotation in JSON Schema. A validator does not insert it, so code that reads an
    /// omitted property sees nothing. Limit is bounded 1..100000, so 0 or 100001 fails.
    /// </summary>
    internal const string QueryJson = """
        {
          "$schema": "https://json-schema.org/draft/2020-12/schema",
          "$id": "https://schemas.example/schemas/llm-query-v1.json",
          "title": "Seltavan LLM query",
          "type": "object",
          "additionalProperties": false,
          "required": ["dslVersion", "class", "columns"],
          "properties": {
            "dslVersion": { "const": 1 },
            "class": { "$ref": "#/$defs/selector" },
            "columns": {
              "type": "array",
              "minItems": 1,
              "maxItems": 50,
              "items": { "$ref": "#/$defs/projection" }
            },
            "links": {
              "type": "array",
              "maxItems": 20,
              "items": { "$ref": "#/$defs/link" },
              "default": []
            },
            "where": { "$ref": "#/$defs/node" },
            "linkedToObject": {
              "type": "array",
              "items": { "$ref": "#/$defs/objectLink" },
              "default": []
            },
            "sort": {
              "type": "array",
              "maxItems": 10,
              "items": { "$ref": "#/$defs/sort" },
              "default": []
            },
            "limit": { "type": "integer", "minimum": 1, "maximum": 100000, "default": 10000 },
            "distinct": { "type": "boolean", "default": true },
            "recordState": { "enum": ["current", "all"] },
            "onlyNewestVersion": { "type": "boolean", "default": false },
            "onlyValid": { "type": "boolean", "default": false }
          },
          "$defs": {
            "selector": {
              "oneOf": [
                { "type": "integer", "minimum": 1 },
                { "type": "string", "minLength": 1 }
              ]
            },
            "columnSelector": {
              "type": "string",
              "minLength": 1
            },
            "scope": {
              "oneOf": [
                { "type": "integer", "minimum": 1 },
                { "type": "string", "minLength": 1 }
              ]
            },
            "scalar": {
              "type": ["string", "number", "integer", "boolean"]
            },
            "projection": {
              "type": "object",
              "additionalProperties": false,
              "required": ["column"],
              "properties": {
                "class": { "$ref": "#/$defs/scope" },
                "column": { "$ref": "#/$defs/columnSelector" },
                "display": { "type": "string", "minLength": 1 }
              }
            },
            "link": {
              "type": "object",
              "additionalProperties": false,
              "required": ["class", "alias"],
              "properties": {
                "class": { "$ref": "#/$defs/selector" },
                "alias": { "type": "string", "minLength": 1 },
                "linkClass": { "$ref": "#/$defs/selector" },
                "optional": { "type": "boolean", "default": false },
                "includeColumns": { "type": "boolean", "default": false }
              }
            },
            "leaf": {
              "type": "object",
              "additionalProperties": false,
              "required": ["column", "op"],
              "properties": {
                "class": { "$ref": "#/$defs/scope" },
                "column": { "$ref": "#/$defs/columnSelector" },
                "op": {
                  "enum": [
                    "eq", "ne", "le", "ge", "lt", "gt", "like", "notLike",
                    "contains", "startsWith", "endsWith", "in", "notIn",
                    "isEmpty", "isNotEmpty"
                  ]
                },
                "value": { "$ref": "#/$defs/scalar" },
                "values": {
                  "type": "array",
                  "minItems": 1,
                  "items": { "$ref": "#/$defs/scalar" }
                },
                "caseSensitive": { "type": "boolean", "default": false }
              }
            },
            "allGroup": {
              "type": "object",
              "additionalProperties": false,
              "required": ["all"],
              "properties": {
                "all": {
                  "type": "array",
                  "minItems": 1,
                  "items": { "$ref": "#/$defs/node" }
                }
              }
            },
            "anyGroup": {
              "type": "object",
              "additionalProperties": false,
              "required": ["any"],
              "properties": {
                "any": {
                  "type": "array",
                  "minItems": 1,
                  "items": { "$ref": "#/$defs/node" }
                }
              }
            },
            "node": {
              "oneOf": [
                { "$ref": "#/$defs/leaf" },
                { "$ref": "#/$defs/allGroup" },
                { "$ref": "#/$defs/anyGroup" }
              ]
            },
            "objectLink": {
              "type": "object",
              "additionalProperties": false,
              "required": ["class", "objectId"],
              "properties": {
                "class": { "$ref": "#/$defs/selector" },
                "objectId": { "type": "integer", "minimum": 1 }
              }
            },
            "sort": {
              "type": "object",
              "additionalProperties": false,
              "required": ["column"],
              "properties": {
                "class": { "$ref": "#/$defs/scope" },
                "column": { "$ref": "#/$defs/columnSelector" },
                "direction": { "enum": ["asc", "desc"], "default": "asc" }
              }
            }
          }
        }
        """;

    /// <summary>
    /// Aggregate schema. It reuses the query's selector, link, leaf and group definitions, but it
    /// has no columns, sort, limit, distinct, onlyNewestVersion or onlyValid. Because
    /// additionalProperties is false, a query-shaped object carrying "limit" is rejected here. Only
    /// aggregateVersion (exactly 1) and class are required, so {"aggregateVersion":1,"class":5}
    /// passes with no metrics. Buckets allow at most 8, and each must have a name and its own where
    /// tree. Evidence.perBucket is limited to 1..20. A metric requires only kind, so
    /// {"kind":"missing"} validates even without a column.
    /// </summary>
    internal static string AggregateJson => """
        {
          "$schema": "https://json-schema.org/draft/2020-12/schema",
          "$id": "https://schemas.example/schemas/llm-aggregate-v1.json",
          "title": "Seltavan LLM aggregate",
          "type": "object",
          "additionalProperties": false,
          "required": ["aggregateVersion", "class"],
          "properties": {
            "aggregateVersion": { "const": 1 },
            "class": { "$ref": "#/$defs/selector" },
            "links": {
              "type": "array",
              "maxItems": 20,
              "items": { "$ref": "#/$defs/link" },
              "default": []
            },
            "where": { "$ref": "#/$defs/node" },
            "linkedToObject": {
              "type": "array",
              "items": { "$ref": "#/$defs/objectLink" },
              "default": []
            },
            "recordState": { "enum": ["current", "all"] },
            "metrics": {
              "type": "array",
              "maxItems": 10,
              "items": { "$ref": "#/$defs/metric" },
              "default": []
            },
            "groupBy": {
              "type": "array",
              "maxItems": 100,
              "items": { "$ref": "#/$defs/artifactColumn" },
              "default": []
            },
            "dateHistogram": { "$ref": "#/$defs/dateHistogram" },
            "buckets": {
              "type": "array",
              "maxItems": 8,
              "items": { "$ref": "#/$defs/bucket" },
              "default": []
            },
            "evidence": { "$ref": "#/$defs/evidence" }
          },
          "$defs": {
            "selector": {
              "oneOf": [
                { "type": "integer", "minimum": 1 },
                { "type": "string", "minLength": 1 }
              ]
            },
            "columnSelector": {
              "type": "string",
              "minLength": 1
            },
            "scope": {
              "oneOf": [
                { "type": "integer", "minimum": 1 },
                { "type": "string", "minLength": 1 }
              ]
            },
            "scalar": {
              "type": ["string", "number", "integer", "boolean"]
            },
            "link": {
              "type": "object",
              "additionalProperties": false,
              "required": ["class", "alias"],
              "properties": {
                "class": { "$ref": "#/$defs/selector" },
                "alias": { "type": "string", "minLength": 1 },
                "linkClass": { "$ref": "#/$defs/selector" },
                "optional": { "type": "boolean", "default": false },
                "includeColumns": { "type": "boolean", "default": false }
              }
            },
            "leaf": {
              "type": "object",
              "additionalProperties": false,
              "required": ["column", "op"],
              "properties": {
                "class": { "$ref": "#/$defs/scope" },
                "column": { "$ref": "#/$defs/columnSelector" },
                "op": {
                  "enum": [
                    "eq", "ne", "le", "ge", "lt", "gt", "like", "notLike",
                    "contains", "startsWith", "endsWith", "in", "notIn",
                    "isEmpty", "isNotEmpty"
                  ]
                },
                "value": { "$ref": "#/$defs/scalar" },
                "values": {
                  "type": "array",
                  "minItems": 1,
                  "items": { "$ref": "#/$defs/scalar" }
                },
                "caseSensitive": { "type": "boolean", "default": false }
              }
            },
            "allGroup": {
              "type": "object",
              "additionalProperties": false,
              "required": ["all"],
              "properties": {
                "all": {
                  "type": "array",
                  "minItems": 1,
                  "items": { "$ref": "#/$defs/node" }
                }
              }
            },
            "anyGroup": {
              "type": "object",
              "additionalProperties": false,
              "required": ["any"],
              "properties": {
                "any": {
                  "type": "array",
                  "minItems": 1,
                  "items": { "$ref": "#/$defs/node" }
                }
              }
            },
            "node": {
              "oneOf": [
                { "$ref": "#/$defs/leaf" },
                { "$ref": "#/$defs/allGroup" },
                { "$ref": "#/$defs/anyGroup" }
              ]
            },
            "objectLink": {
              "type": "object",
              "additionalProperties": false,
              "required": ["class", "objectId"],
              "properties": {
                "class": { "$ref": "#/$defs/selector" },
                "objectId": { "type": "integer", "minimum": 1 }
              }
            },
            "artifactColumn": {
              "type": "object",
              "additionalProperties": false,
              "required": ["column"],
              "properties": {
                "class": { "$ref": "#/$defs/scope" },
                "column": { "$ref": "#/$defs/columnSelector" }
              }
            },
            "metric": {
              "type": "object",
              "additionalProperties": false,
              "required": ["kind"],
              "properties": {
                "kind": { "enum": ["count", "countDistinct", "missing"] },
                "class": { "$ref": "#/$defs/scope" },
                "column": { "$ref": "#/$defs/columnSelector" },
                "placeholderValues": {
                  "type": "array",
                  "minItems": 1,
                  "items": { "$ref": "#/$defs/scalar" }
                }
              }
            },
            "dateHistogram": {
              "type": "object",
              "additionalProperties": false,
              "required": ["column", "interval"],
              "properties": {
                "class": { "$ref": "#/$defs/scope" },
                "column": { "$ref": "#/$defs/columnSelector" },
                "interval": { "enum": ["day", "month", "quarter", "year"] }
              }
            },
            "bucket": {
              "type": "object",
              "additionalProperties": false,
              "required": ["name", "where"],
              "properties": {
                "name": { "type": "string", "minLength": 1 },
                "where": { "$ref": "#/$defs/node" }
              }
            },
            "evidence": {
              "type": "object",
              "additionalProperties": false,
              "properties": {
                "perBucket": { "type": "integer", "minimum": 1, "maximum": 20 }
              }
            }
          }
        }
        """;

    /// <summary>
    /// Parses AggregateJson again on every access. Each returned element is a separate clone, so
    /// callers never share one underlying document.
    /// </summary>
    internal static JsonElement Aggregate => Parse(AggregateJson);
    /// <summary>
    /// Like Aggregate, this parses the constant QueryJson afresh each time it is read.
    /// </summary>
    internal static JsonElement Query => Parse(QueryJson);

    /// <summary>
    /// Declares no properties and sets additionalProperties to false. The only input that validates
    /// is the empty object {}, and something like {"x":1} fails.
    /// </summary>
    internal static JsonElement EmptyObject => Parse("""
        {
          "type": "object",
          "additionalProperties": false
        }
        """);

    /// <summary>
    /// Every property is optional, so {} is valid. The search property requires at least one
    /// character when present. Skip may be 0 but take must be at least 1, so skip 0 with take 0
    /// fails on take. Each classIds entry must be an integer of 1 or more, while an empty classIds
    /// array is allowed.
    /// </summary>
    internal static JsonElement DescribeSchema => Parse("""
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
    /// The class property repeats the selector shape inline: a positive integer or a non-empty
    /// string. Because the two branches use different JSON types, a value can match at most one
    /// branch of oneOf. Both 0 and "" match neither branch and are rejected.
    /// </summary>
    internal static JsonElement DescribeProfileCard => Parse("""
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

    /// <summary>
    /// Both class and column are required, and column must be a non-empty string. The class
    /// property takes the same integer-or-string selector shape as DescribeProfileCard.
    /// </summary>
    internal static JsonElement GetLookupValues => Parse("""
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
    /// Wraps the entire query schema as the required "query" property, next to an optional
    /// non-empty viewName. JsonNode.Parse makes a separate node tree, so inserting it into the new
    /// JsonObject does not run into a node that already has a parent. The embedded schema keeps its
    /// own $schema, $id and $defs, while the outer object defines no $defs. Its "#/$defs/…"
    /// references therefore depend on the embedded $id marking it as its own schema resource. The
    /// object is serialized and parsed once more so the result is a JsonElement like the other
    /// properties.
    /// </summary>
    internal static JsonElement OpenView => Parse(
        new JsonObject
        {
            ["type"] = "object", ["additionalProperties"] = false,
            ["required"] = new JsonArray("query"),
            ["properties"] = new JsonObject
            {
                ["query"] = JsonNode.Parse(QueryJson),
                ["viewName"] = new JsonObject
                {
                    ["type"] = "string", ["minLength"] = 1
                }
            }
        }.ToJsonString());

    /// <summary>
    /// Turns schema text into a JsonElement that outlives the JsonDocument it was read from.
    /// Malformed text would throw JsonException from JsonDocument.Parse.
    /// </summary>
    private static JsonElement Parse(string json)
    {
        // JsonDocument rents pooled buffers, and the using declaration returns them when the
        // method exits.
        using var doc = JsonDocument.Parse(json);
        // After the document is disposed, its RootElement can no longer be read. Clone copies the
        // element into storage of its own so the value stays valid for the caller.
        return doc.RootElement.Clone();
    }
}
