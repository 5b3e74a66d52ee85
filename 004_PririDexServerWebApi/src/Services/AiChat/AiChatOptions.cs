/*
 * Binds the AiChat configuration section to a settings object and validates it. A section that is
 * absent, or that throws InvalidOperationException while binding, yields defaults, and their empty
 * endpoint, deployment and key fail validation. GetProblems collects every failed rule instead of
 * stopping at the first. IsAvailable is true only when the flag is on and that list is empty, so
 * turning the flag on with a broken configuration still leaves the feature unavailable.
 */
using Microsoft.Extensions.Configuration;

namespace PririDex.Server.WebApi.Services.AiChat;

/// <summary>
/// AI assistant settings. The runtime feature flag and Azure settings are
/// deliberately separate so deployment can carry configuration while the code
/// remains hidden until the flag is enabled.
/// </summary>
public sealed class AiChatOptions
{
    public const string SectionName = "AiChat";

    public bool Enabled { get; set; }
    /// <summary>
    /// Reruns the full validation on every read.
    /// </summary>
    public bool IsAvailable => Enabled && GetProblems().Count == 0;

    /// <summary>
    /// These empty defaults fail GetProblems, so all three must be configured before IsAvailable
    /// can be true.
    /// </summary>
    public string ResponsesEndpoint { get; set; } = "";
    public string Deployment { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public string ReasoningEffort { get; set; } = "medium";
    /// <summary>
    /// Each default in this block, and ReasoningEffort's medium, lies inside the range GetProblems
    /// checks for it.
    /// </summary>
    public int MaxOutputTokens { get; set; } = 2048;
    public int MaxMessageChars { get; set; } = 4000;
    public int MaxRoundsPerTurn { get; set; } = 12;
    public int MaxToolCallsPerTurn { get; set; } = 16;
    public int TurnTimeoutSeconds { get; set; } = 180;
    public int IdleExpiryMinutes { get; set; } = 30;
    public int MaxCompletedTurns { get; set; } = 20;
    public int MaxContextBytes { get; set; } = 131072;
    public int MaxConversations { get; set; } = 128;
    public int MaxConversationsPerSession { get; set; } = 2;
    public int MaxToolResultBytes { get; set; } = 32768;
    public int MaxRoundToolResultBytes { get; set; } = 65536;
    public int MaxResponseBytes { get; set; } = 1048576;
    public int ProviderConcurrency { get; set; } = 2;
    public int ProviderRequestsPerMinute { get; set; } = 60;
    public int ProviderTokensPerMinute { get; set; } = 300000;
    public int OriginGraceSeconds { get; set; } = 10;

    public static AiChatOptions Load(IConfiguration configuration)
    {
        try
        {
            // An absent section binds to null, which falls back to the defaults.
            return configuration.GetSection(SectionName).Get<AiChatOptions>() ?? new AiChatOptions();
        }
        catch (InvalidOperationException)
        {
            // An invalid section must keep the feature disabled instead of
            // preventing the service from starting.
            return new AiChatOptions();
        }
    }

    public IReadOnlyList<string> GetProblems()
    {
        var problems = new List<string>();

        if (!Uri.TryCreate(ResponsesEndpoint, UriKind.Absolute, out var endpoint) ||
            endpoint.Scheme != Uri.UriSchemeHttps)
        {
            problems.Add("ResponsesEndpoint must be an absolute https URL.");
        }

        if (string.IsNullOrWhiteSpace(Deployment))
        {
            problems.Add("Deployment is required.");
        }

        if (string.IsNullOrWhiteSpace(ApiKey))
        {
            problems.Add("ApiKey is required.");
        }

        // The comparison is case-sensitive, so Medium or HIGH is rejected.
        if (ReasoningEffort is not ("low" or "medium" or "high"))
        {
            problems.Add("ReasoningEffort must be low, medium or high.");
        }

        // Bounds are inclusive, and each out-of-range value adds its own message. For example,
        // TurnTimeoutSeconds 3 yields "TurnTimeoutSeconds must be between 5 and 900."
        CheckRange(problems, nameof(MaxOutputTokens), MaxOutputTokens, 1, 32768);
        CheckRange(problems, nameof(MaxMessageChars), MaxMessageChars, 1, 20000);
        CheckRange(problems, nameof(MaxRoundsPerTurn), MaxRoundsPerTurn, 1, 32);
        CheckRange(problems, nameof(MaxToolCallsPerTurn), MaxToolCallsPerTurn, 1, 64);
        CheckRange(problems, nameof(TurnTimeoutSeconds), TurnTimeoutSeconds, 5, 900);
        CheckRange(problems, nameof(IdleExpiryMinutes), IdleExpiryMinutes, 1, 1440);
        CheckRange(problems, nameof(MaxCompletedTurns), MaxCompletedTurns, 1, 100);
        CheckRange(problems, nameof(MaxContextBytes), MaxContextBytes, 4096, 2097152);
        CheckRange(problems, nameof(MaxConversations), MaxConversations, 1, 1024);
        CheckRange(problems, nameof(MaxConversationsPerSession), MaxConversationsPerSession, 1, 16);
        CheckRange(problems, nameof(MaxToolResultBytes), MaxToolResultBytes, 1024, 262144);
        CheckRange(problems, nameof(MaxRoundToolResultBytes), MaxRoundToolResultBytes, 1024, 1048576);
        CheckRange(problems, nameof(MaxResponseBytes), MaxResponseBytes, 16384, 16777216);
        CheckRange(problems, nameof(ProviderConcurrency), ProviderConcurrency, 1, 16);
        CheckRange(problems, nameof(ProviderRequestsPerMinute), ProviderRequestsPerMinute, 1, 600);
        CheckRange(problems, nameof(ProviderTokensPerMinute), ProviderTokensPerMinute, 100, 2000000);
        CheckRange(problems, nameof(OriginGraceSeconds), OriginGraceSeconds, 1, 120);

        return problems;
    }

    private static void CheckRange(List<string> problems, string name, int value, int min, int max)
    {
        if (value < min || value > max)
        {
            problems.Add($"{name} must be between {min} and {max}.");
        }
    }
}
