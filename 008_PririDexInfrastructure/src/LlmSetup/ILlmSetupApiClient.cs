/*
 * Declares async server calls that each return an LlmSetupApiResult wrapper: setup status,
 * listing, creating and revoking API keys, and a WhoAmI check that takes an API key string.
 * Creating a key takes a label and an optional lifetime in days; revoking one takes an integer key
 * id.
 */
using PririDex.Common.Requests.Llm;

namespace PririDex.Infrastructure.LlmSetup;

public interface ILlmSetupApiClient
{
   Task<LlmSetupApiResult<LlmSetupStatusResponse>> GetSetupStatusAsync( CancellationToken cancellationToken = default );
   Task<LlmSetupApiResult<IReadOnlyList<LlmApiKeyInfo>>> ListApiKeysAsync( CancellationToken cancellationToken = default );
   Task<LlmSetupApiResult<LlmMintedApiKey>> CreateApiKeyAsync( string label, int? lifetimeDays, CancellationToken cancellationToken = default );
   Task<LlmSetupApiResult<bool>> RevokeApiKeyAsync( int keyId, CancellationToken cancellationToken = default );
   Task<LlmSetupApiResult<LlmWhoAmIResponse>> WhoAmIAsync( string apiKey, CancellationToken cancellationToken = default );
}
