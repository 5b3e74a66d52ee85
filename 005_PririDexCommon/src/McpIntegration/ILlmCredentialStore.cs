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

    /// <summary>
    /// Stores <paramref name="secret"/> under <paramref name="target"/>, replacing what was there.
    /// A store that can only read refuses.
    /// </summary>
    void Write(string target, string secret) => throw new NotSupportedException("This credential store can only read.");

    /// <summary>
    /// Removes the credential under <paramref name="target"/>; false when none existed. A store that
    /// can only read refuses.
    /// </summary>
    bool Delete(string target) => throw new NotSupportedException("This credential store can only read.");
}
