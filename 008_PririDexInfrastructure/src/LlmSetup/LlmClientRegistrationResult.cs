/*
 * Immutable outcome of a registration attempt: its state, whether a restart is needed, and a
 * message.
 */
namespace PririDex.Infrastructure.LlmSetup;

public sealed record LlmClientRegistrationResult(
    bool Success,
    LlmClientRegistrationState State,
    bool RestartRequired,
    string Message);
