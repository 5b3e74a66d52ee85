namespace PririDex.Common.Requests;

/// <summary>Resolved output column.</summary>
/// <param name="FieldName">RCvT field name that caller can use via Records endpoint.</param>
public sealed record LlmQueryResolvedColumn(string ClassAlias, int ClassId, string ClassName, string Column, string FieldName);
