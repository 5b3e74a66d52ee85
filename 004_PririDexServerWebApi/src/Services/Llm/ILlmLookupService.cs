/*
 * Fetches lookup values for a request under the given token, synchronously.
 */
using PririDex.Common.Requests;

namespace PririDex.Server.WebApi.Services.Llm;

public interface ILlmLookupService
{
	LlmLookupResult GetValues(
		LlmGetLookupValuesRequest request,
		string token);
}
