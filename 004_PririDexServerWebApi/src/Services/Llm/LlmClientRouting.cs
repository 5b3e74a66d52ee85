/*
 * Supporting types for choosing which connected client serves an LLM request. LlmClientCandidate
 * describes one connection, and LlmHubClientRegistrationSource exposes the hub's registration
 * snapshot. LlmTimeoutConfiguration reads three timeouts, fills in defaults and clamps them so
 * that the probe never exceeds the resolve timeout and the bridge timeout is at least the resolve
 * timeout plus one second. Two exceptions report that no client, or no legacy client, could be
 * reached, and the latter also carries elapsed milliseconds and a failure stage.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using PririDex.Server.WebApi.Communication;
using PririDex.Server.WebApi.Hubs;

namespace PririDex.Server.WebApi.Services.Llm;

public sealed record LlmClientCandidate(
    string SessionToken,
    string ClientId,
    string ConnectionId,
    string ClientType,
    long Recency);

/// <summary>
/// Reads the process-local snapshot maintained by SeltavanClientHub.
/// </summary>
internal sealed class LlmHubClientRegistrationSource : ILlmClientRegistrationSource
{
    public IReadOnlyList<SeltavanClientRegistration> GetSnapshot() =>
        SeltavanClientHub.GetRegisteredClientsSnapshot();
}

internal static class LlmTimeoutConfiguration
{
    private const double MinimumTimeoutSeconds = 0.01d;
    private const double MaximumProbeTimeoutSeconds = 60d;
    private const double MaximumResolveTimeoutSeconds = 300d;
    private const double MaximumBridgeTimeoutSeconds = 3600d;
    private const double ResolveClassificationSlackSeconds = 1d;

    internal static (double ProbeSeconds, double TotalSeconds) GetClientResolutionTimeouts(
        IConfiguration configuration)
    {
        // The probe timeout defaults to 2 s and is clamped to 0.01 through 60 s.
        var probeSeconds = GetBoundedSeconds(
            configuration,
            "SeltavanConfiguration:LlmApi:ClientProbeTimeoutSeconds",
            2d,
            MinimumTimeoutSeconds,
            MaximumProbeTimeoutSeconds);
        // The probe value is the resolve minimum, so a probe of 10 with a configured resolve of 5
        // yields a resolve of 10.
        var resolveSeconds = GetBoundedSeconds(
            configuration,
            "SeltavanConfiguration:LlmApi:ClientResolveTimeoutSeconds",
            5d,
            probeSeconds,
            MaximumResolveTimeoutSeconds);

        return (probeSeconds, resolveSeconds);
    }

    internal static double GetBridgeTimeoutSeconds(IConfiguration configuration)
    {
        var (_, resolveSeconds) = GetClientResolutionTimeouts(configuration);
        // The floor is the resolve timeout plus one second, capped at 3600: a resolve of 5 gives
        // 6, and a resolve of 300 gives 301.
        var legacyMinimum = Math.Min(MaximumBridgeTimeoutSeconds, resolveSeconds + ResolveClassificationSlackSeconds);
        // Without configuration this gives 60 s unless the floor is higher, so a resolve of 100
        // gives 101. A configured 3 with a resolve of 5 becomes 6.
        return GetBoundedSeconds(
            configuration,
            "SeltavanConfiguration:LlmApi:BridgeTimeoutSeconds",
            MaximumProbeTimeoutSeconds,
            legacyMinimum,
            MaximumBridgeTimeoutSeconds);
    }

    private static double GetBoundedSeconds(
        IConfiguration configuration,
        string key,
        double defaultSeconds,
        double minimumSeconds,
        double maximumSeconds)
    {
        // A missing key yields null, which fails parsing and takes the default. With the invariant
        // culture "1.5" parses, while "1,5" fails and also takes the default.
        var configuredValue = configuration[key];
        // "NaN" and "Infinity" parse successfully but are then replaced by the default through the
        // IsFinite check.
        if (!double.TryParse(configuredValue, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var seconds)
            || !double.IsFinite(seconds))
        {
            seconds = defaultSeconds;
        }

        // Every caller passes a minimum no larger than its maximum, so Math.Clamp never throws
        // here.
        return Math.Clamp(seconds, minimumSeconds, maximumSeconds);
    }
}

public sealed class LlmNoClientConnectedException : Exception
{
    public LlmNoClientConnectedException()
        : base("Kein verbundener PririDex-Client fuer diesen Benutzer gefunden. " +
               "Bitte den Client starten und anmelden.")
    {
    }
}

/// <summary>
/// Resolver outcome surfaced when no connected legacy MIROVIOSoft client could be reached for the caller.
/// </summary>
public sealed class LlmNoLegacyClientException : Exception
{
    /// <summary>
    /// The parameterless form reports 0 ms and the stage "resolve".
    /// </summary>
    public LlmNoLegacyClientException() : this(0L, null)
    {
    }

    internal LlmNoLegacyClientException(long bridgeMs, Exception? innerException)
        : this(bridgeMs, innerException, "resolve")
    {
    }

    internal LlmNoLegacyClientException(long bridgeMs, Exception? innerException, string failureStage)
        : base("Kein verbundener MIROVIOSoft-Client fuer diesen Benutzer gefunden. " +
               "Bitte MIROVIOSoft starten und anmelden.", innerException)
    {
        // A negative elapsed time is stored as 0.
        BridgeMs = Math.Max(0L, bridgeMs);
        FailureStage = failureStage;
    }

    internal string FailureStage { get; }

    /// <summary>
    /// Milliseconds spent inside the legacy resolver before giving up.
    /// </summary>
    internal long BridgeMs { get; }
}
