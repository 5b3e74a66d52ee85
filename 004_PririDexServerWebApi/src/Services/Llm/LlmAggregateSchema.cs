/*
 * Defines, as JSON Schema draft 2020-12 text, the shape of an aggregate request: a base class, up
 * to 20 joined links, a where filter tree, object links of class plus positive objectId, a record
 * state of current or all, up to 10 metrics, up to 100 group-by columns, a date histogram, up to 8
 * named buckets and an evidence setting. Every object in it forbids unknown properties, and the
 * root requires aggregateVersion, fixed at 1, and class.
 */
namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>
/// Class and link selectors accept a positive integer or a non-empty string, while column selectors
/// accept only a non-empty string. An optional class scope on leaves, metrics, group-by columns and
/// the histogram takes the same integer-or-string form. Links require class and alias, and optional
/// and includeColumns default to false.
/// </summary>
public static class LlmAggregateSchema
{
	/// <summary>
	/// A where node is exactly one of a leaf, an all group or an any group. A leaf has column and
	/// op, plus an optional value, values (at least one scalar) or caseSensitive (default false).
	/// Each group needs at least one node, so filters can nest to any depth. Metric kinds are
	/// count, countDistinct or missing. Histogram intervals are day, month, quarter or year. Each
	/// bucket pairs a non-empty name with its own node, and evidence.perBucket runs from 1 to 20.
	/// Example:
	/// {"all":[{"column":"State","op":"in","values":["a","b"]},{"any":[{"column":"Due","op":"isEmpty"}]}]}
	/// is a valid node.
	/// </summary>
	public const string JsonSchema = """
{
  "$schema": "https://json-schema.org/draft/2020-12/schema",
  "$id": "https://schemas.vendor.example/schemas/llm-aggregate-v1.json",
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
}
