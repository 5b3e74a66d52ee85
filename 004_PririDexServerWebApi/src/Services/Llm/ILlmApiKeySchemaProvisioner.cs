namespace PririDex.Server.WebApi.Services.Llm;

public interface ILlmApiKeySchemaProvisioner
{
    /// <summary>
    /// Creates the Seltavan's &quot;LLMApiKey“ table if absent.
    /// </summary>
    Task EnsureSchemaAsync(CancellationToken cancellationToken);
}
