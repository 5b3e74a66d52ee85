/*
 * Per-client registration snapshot that adds a display name and whether the client can be
 * launched.
 */
namespace PririDex.Infrastructure.LlmSetup;

public sealed record LlmClientRegistrationStatus(
    string ClientId,
    string DisplayName,
    LlmClientRegistrationState State,
    bool RestartRequired,
    bool CanLaunch,
    string Message);
