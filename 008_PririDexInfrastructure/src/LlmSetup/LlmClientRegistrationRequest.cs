/*
 * Immutable input for registering a client: a server address, a credential target and an
 * executable path.
 */
namespace PririDex.Infrastructure.LlmSetup;

public sealed record LlmClientRegistrationRequest(
    Uri ServerUrl,
    string CredentialTarget,
    string McpExecutablePath);
