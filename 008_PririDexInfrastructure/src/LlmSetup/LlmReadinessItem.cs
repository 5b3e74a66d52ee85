/*
 * Immutable result of one readiness check: its state and a message.
 */
namespace PririDex.Infrastructure.LlmSetup;

public sealed record LlmReadinessItem(
    string Id,
    string DisplayName,
    LlmReadinessState State,
    string Message);
