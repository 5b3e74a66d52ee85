/*
 * Immutable records carry API key rows, user groups, a schema-description request and per-class
 * schema descriptions between the service and its callers; System.Text.Json serializes them as
 * plain data.
 */
using System.Text.Json.Serialization;

namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>
/// Stores a token hash, not the token itself.
/// </summary>
public sealed record LlmApiKeyRecord (
  int ObjectId,
  int UserId,
  string Label,
  string TokenHash,
  DateTime CreatedUtc,
  DateTime ExpiresUtc,
  bool Revoked,
  DateTime? LastUsedUtc
);

public sealed record LlmUserGroup (
  int Id,
  string Name
);

public sealed record LlmDescribeSchemaRequest (
  string Token,
  string? Search,
  int? Skip,
  int? Take,
  int[]? ClassIds
);

/// <summary>
/// The three optional lists default to null and are left out of serialized JSON while null, so a
/// class can be described briefly or in full.
/// </summary>
public sealed record LlmSchemaClassDescription (
  int ClassId,
  string Name,
  string DisplayName,
  int SuperClassId,
  int HierarchyParentClassId,
  int ColumnCount,
  [property: JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
  IReadOnlyList<LlmSchemaColumnDescription>? Columns = null,
  [property: JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
  IReadOnlyList<LlmSchemaLinkCombinationDescription>? LinkCombinations = null,
  [property: JsonIgnore (Condition = JsonIgnoreCondition.WhenWritingNull)]
  IReadOnlyList<LlmSchemaClassReference>? HierarchyChildren = null
);
