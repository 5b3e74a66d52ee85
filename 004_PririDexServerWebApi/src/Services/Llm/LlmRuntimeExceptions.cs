/*
 * Defines the exceptions that the query runtime raises for access denial, bridge timeout,
 * data-query timeout and bridge failure. The two bridge types carry an internal FailureStage and
 * BridgeMs. Their public parameterless or message-only constructors pass fixed defaults, callback
 * or prepare with 0 ms.
 */
namespace PririDex.Server.WebApi.Services.Llm;

public sealed class LlmQueryAccessDeniedException : Exception
{
    public LlmQueryAccessDeniedException()
        : base("Die Abfrage wurde abgelehnt: Keine ausreichende Select-Berechtigung.")
    {
    }
}

/// <summary>The dedicated bridge operation exceeded its allotted time.</summary>
public sealed class LlmBridgeTimeoutException : TimeoutException
{
    public LlmBridgeTimeoutException()
        : this("callback", 0)
    {
    }

    internal LlmBridgeTimeoutException(string failureStage, long bridgeMs)
        : base("Die Legacy-Abfrage konnte nicht innerhalb des Zeitlimits vorbereitet werden.")
    {
        FailureStage = failureStage;
        // Math.Max clamps a negative elapsed time to 0, so -5 is stored as 0.
        BridgeMs = Math.Max(0, bridgeMs);
    }

    internal string FailureStage { get; }

    internal long BridgeMs { get; }
}

/// <summary>The data query exceeded its time limit.</summary>
public sealed class LlmSqlTimeoutException(Exception innerException)
    : TimeoutException("Die Datenabfrage hat das Zeitlimit überschritten.", innerException);

public sealed class LlmQueryBridgeException : Exception
{
    public LlmQueryBridgeException(string message, Exception? innerException = null)
        : this(message, innerException, "prepare", 0)
    {
    }

    internal LlmQueryBridgeException(
        string message,
        Exception? innerException,
        string failureStage,
        long bridgeMs)
        : base(message, innerException)
    {
        FailureStage = failureStage;
        // The same clamp as in the timeout type, so BridgeMs is never negative.
        BridgeMs = Math.Max(0, bridgeMs);
    }

    internal string FailureStage { get; }

    internal long BridgeMs { get; }
}
