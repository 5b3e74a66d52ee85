namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>
/// Operator codes of a resolved condition row (the query grammar's OPERATOR attribute: ge is 3,
/// lt is 4).
/// </summary>
internal static class LlmComparisonOperator
{
    public const int GreaterThanOrEqual = 3;
    public const int LessThan = 4;
}
