/*
 * Holds the dslVersion 1 read-query contract as one JSON Schema string, plus five example queries
 * that are each kept as their own string constant and then paired with a short name and
 * description in WorkedExamples. A query needs dslVersion, a class and one to fifty columns. Links
 * are capped at 20, sort keys at 10, and limit must fall between 1 and 100000. Conditions form a
 * tree of leaves and non-empty all/any groups. The examples are plain strings with no tie to the
 * schema, so any change to a limit, field or operator name means rechecking each example by hand.
 */
namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>Machine-readable read-query schema and worked examples.</summary>
public static class LlmQuerySchema
{
    /// <summary>JSON Schema for dslVersion 1 read queries.</summary>
    public const string JsonSchema = """
        {
          "$schema": "https://json-schema.org/draft/2020-12/schema",
          "$id": "https://schemas.example/llm-query-v1.json",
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
    /// Smallest complete query: one class, two plain columns, a where tree holding a single leaf
    /// inside an all group, one descending sort key, and limit 50 in place of the schema's declared
    /// default of 10000. Fields such as links, distinct and onlyValid are left out, so only the
    /// defaults that the schema declares describe them. The leaf carries an integer value, which
    /// the scalar definition accepts next to strings, numbers and booleans.
    /// </summary>
    public const string SimpleFilterExample = """
        {
          "dslVersion": 1,
          "class": "Arbeitsauftrag",
          "columns": [
            { "column": "CN_ID" },
            { "column": "CN_AUFTR_STATUS" }
          ],
          "where": {
            "all": [
              { "column": "CN_AUFTR_STATUS", "op": "ne", "value": 7 }
            ]
          },
          "sort": [
            { "column": "CN_ID", "direction": "desc" }
          ],
          "limit": 50
        }
        """;

    /// <summary>
    /// Shows how a link alias is used. The link entry names the class Documentation and gives it
    /// the alias Inv. Projections and leaves then write Inv in their own class field to point at
    /// that linked class. Columns with no class field, such as CN_ID here, belong to the main
    /// class. The class field of a link must follow the selector rule, a positive integer or a
    /// non-empty string. The alias must be a non-empty string.
    /// </summary>
    public const string LinkedClassExample = """
        {
          "dslVersion": 1,
          "class": "Arbeitsauftrag",
          "columns": [
            { "column": "CN_ID" },
            { "class": "Inv", "column": "CN_KKS_NUMMER" }
          ],
          "links": [
            {
              "class": "Documentation",
              "alias": "Inv",
              "optional": false,
              "includeColumns": false
            }
          ],
          "where": {
            "all": [
              { "class": "Inv", "column": "CN_KKS_NUMMER", "op": "startsWith", "value": "A-" }
            ]
          }
        }
        """;

    /// <summary>
    /// Uses linkedToObject instead of a where clause. Each entry needs both a class selector and an
    /// integer objectId of at least 1, so 4711 passes and 0 would not. The array has no maxItems,
    /// unlike links and sort.
    /// </summary>
    public const string LinkedObjectExample = """
        {
          "dslVersion": 1,
          "class": "Arbeitsauftrag",
          "columns": [
            { "column": "CN_ID" }
          ],
          "linkedToObject": [
            { "class": "Projekt", "objectId": 4711 }
          ]
        }
        """;

    /// <summary>
    /// Nesting follows the node definition, where each item is a leaf, an all group or an any
    /// group. Read as logic, this tree is (status eq 1 or status eq 2) and CN_ID eq 2026. Neither
    /// group may be empty, because both all and any have minItems 1.
    /// </summary>
    public const string NestedConditionExample = """
        {
          "dslVersion": 1,
          "class": "Arbeitsauftrag",
          "columns": [
            { "column": "CN_ID" },
            { "column": "CN_AUFTR_STATUS" }
          ],
          "where": {
            "all": [
              {
                "any": [
                  { "column": "CN_AUFTR_STATUS", "op": "eq", "value": 1 },
                  { "column": "CN_AUFTR_STATUS", "op": "eq", "value": 2 }
                ]
              },
              { "column": "CN_ID", "op": "eq", "value": 2026 }
            ]
          }
        }
        """;

    /// <summary>
    /// Joins the other patterns in one query: four columns, one of which sets a display label; a
    /// required link aliased Inv; two leaf conditions under all; a sort; and limit 100. It also
    /// sets distinct to true, which matches the declared default, and sets recordState to current.
    /// recordState allows only current or all and has no declared default.
    /// </summary>
    public const string NorthStarExample = """
        {
          "dslVersion": 1,
          "class": "Arbeitsauftrag",
          "columns": [
            { "column": "CN_ID" },
            { "column": "CN_AUFTR_ART" },
            { "column": "CN_AUFTR_STATUS" },
            { "class": "Inv", "column": "CN_KKS_NUMMER", "display": "Inventar" }
          ],
          "links": [
            {
              "class": "Documentation",
              "alias": "Inv",
              "optional": false,
              "includeColumns": false
            }
          ],
          "where": {
            "all": [
              {
                "column": "CN_AUFTR_ART",
                "op": "eq",
                "value": "Planmaessige Instandhaltung"
              },
              {
                "column": "CN_AUFTR_STATUS",
                "op": "ne",
                "value": 7
              }
            ]
          },
          "sort": [
            { "column": "CN_ID", "direction": "desc" }
          ],
          "limit": 100,
          "distinct": true,
          "recordState": "current"
        }
        """;

    /// <summary>
    /// Get-only property with an initializer, so it is built once and every read returns the same
    /// list. It holds five entries in a fixed order, and each name is unique and in kebab-case.
    /// Each Json field points at one of the constants above, so an edit to a constant shows up here
    /// as well.
    /// </summary>
    public static IReadOnlyList<LlmQueryExample> WorkedExamples { get; } =
    [
        new(
            "simple-filter",
            "Filter and sort one result class.",
            SimpleFilterExample),
        new(
            "linked-class",
            "Project and filter a logically linked class.",
            LinkedClassExample),
        new(
            "linked-object",
            "Restrict results to an exact linked object.",
            LinkedObjectExample),
        new(
            "nested-conditions",
            "Combine nested AND and OR condition groups.",
            NestedConditionExample),
        new(
            "north-star",
            "Find open planned-maintenance work orders linked to inventory.",
            NorthStarExample)
    ];
}
