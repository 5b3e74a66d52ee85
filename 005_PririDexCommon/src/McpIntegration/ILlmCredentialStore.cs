namespace PririDex.McpIntegration;

/// <summary>
/// Local store of deployed LLM API keys, addressed by credential target name.
/// </summary>
public interface ILlmCredentialStore
{
    /// <summary>
    /// Returns the key stored under <paramref name="target"/>, or null when no credential exists there.
    /// </summary>
    string? Read(string target);
}
