/*
 * Immutable outcome of a client launch attempt: a success flag and a message.
 */
namespace PririDex.Infrastructure.LlmSetup;

public sealed record LlmClientLaunchResult(
    bool Success,
    string Message);
