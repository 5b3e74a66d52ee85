using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>
/// Typed payload returned by <c>describeProfileCard</c>. Mirrors the shape the
/// LLM expects to receive as the verbatim tool_result, so the backend can keep
/// it in sync if the contract evolves.
/// </summary>
public sealed record LlmDescribeProfileCardResponse(
    int ClassId,
    string Name,
    string DisplayName,
    string ScreenName,
    IReadOnlyList<LlmProfileCardTabDescription> Tabs);

/// <summary>
/// One tab of the card. Order is sent as its own value, so the position in the list need not match
/// it.
/// </summary>
public sealed record LlmProfileCardTabDescription(
    string Name,
    int Order,
    IReadOnlyList<LlmProfileCardControlDescription> Controls);

/// <summary>
/// One control on a tab. The nullable members are dropped from the output when null, so each
/// control only carries the keys that apply to its kind.
/// </summary>
public sealed record LlmProfileCardControlDescription(
    string Label,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ColumnName,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ColumnType,
    string ControlType,
    string Hint,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] int? ProjectionId,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] LlmSchemaClassReference? RefClass,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] LlmProfileCardTableDataReference? TableDataRef);

/// <summary>
/// Link to the table behind a control. ThousandsSeparator is left out of the JSON when null, so a
/// missing key means no separator was set. Callers should not treat that as an empty string.
/// </summary>
public sealed record LlmProfileCardTableDataReference(
    string ClassName,
    string TableName,
    bool DisplayLocked,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ThousandsSeparator);

/// <summary>Payload returned by <c>describeSchema</c>.</summary>
public sealed record LlmDescribeSchemaResponse(
    IReadOnlyList<LlmSchemaClassDescription> Classes,
    int TotalCount,
    bool Truncated);

/// <summary>
/// More specific authentication failure — e.g. email has no PririDex account,
/// or no OWNERSHIP row for the bound class. The error code is echoed to the UI
/// / tool_result so the LLM can explain precisely.
/// </summary>
public sealed class LlmAuthenticationException : Exception
{
    /// <summary>
    /// ErrorCode travels separately from the message, so the UI and the LLM can branch on the code
    /// whatever the wording.
    /// </summary>
    public LlmAuthenticationException(string errorCode, string message) : base(message)
    {
        ErrorCode = errorCode;
    }
    public string ErrorCode { get; }
}

/// <summary>
/// Wraps a handler-level failure with the HTTP status code that
/// <see cref="LlmDiscoveryController"/> should return.
/// </summary>
public sealed class LlmDiscoveryException : Exception
{
    /// <summary>
    /// HttpStatus is stored as a plain int, so nothing here checks that it is a valid HTTP status.
    /// </summary>
    public LlmDiscoveryException(int httpStatus, string errorCode, string message) : base(message)
    {
        HttpStatus = httpStatus;
        ErrorCode = errorCode;
    }
    public int HttpStatus { get; }
    public string ErrorCode { get; }
}
