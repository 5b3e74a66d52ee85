namespace PririDex.Common.Infrastructure;

/// <summary>
/// Optional static type hint for cart editor columns.
/// </summary>
public enum CartEditColumnType
{
    /// <summary>
    /// Only a hint; Text is the zero default.
    /// </summary>
    Text,
    Integer,
    Double,
    DateTime,
    Boolean,

    // Names other callers use.
    IncrementNumeric,
    IncrementText,
}
