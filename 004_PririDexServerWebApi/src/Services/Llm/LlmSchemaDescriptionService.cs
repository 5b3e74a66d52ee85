/*
 * Immutable records carry LLM-facing requests and results. Requests hold a token plus a class
 * given as raw JSON, and results describe a class's columns, its parent-child link combinations,
 * class references and lookup values. A column's LookupValues are left out of serialized output
 * when null.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PririDex.Server.WebApi.Services.Llm;

// ── LlmDescribeProfileCard ───────────────────────────────────────────────────

public sealed record LlmSchemaColumnDescription(
    string Name,
    string DisplayName,
    string Type,
    int Length,
    bool Mandatory,
    int RefClassId,
    int RefType,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<LlmLookupValue> LookupValues);

public sealed record LlmSchemaLinkCombinationDescription(
    int LinkClassId,
    string LinkClassName,
    int ParentClassId,
    string ParentClassName,
    int ChildClassId,
    string ChildClassName);

public sealed record LlmSchemaClassReference(
    int ClassId,
    string Name,
    string DisplayName);

public sealed record LlmLookupValue(int Id, string Text);

/// <summary>
/// Class is an unparsed JsonElement, so any JSON value shape deserializes here.
/// </summary>
public sealed record LlmDescribeProfileCardRequest(
    string Token,
    JsonElement Class);

// ── LlmGetLookupValues ──────────────────────────────────────────────────────

public sealed record LlmGetLookupValuesRequest(
    string Token,
    JsonElement Class,
    string Column);

/// <summary>
/// Values are paired with the numeric class id they belong to.
/// </summary>
public sealed record LlmLookupResult(
    int ClassId,
    IReadOnlyList<LlmLookupValue> Values);
