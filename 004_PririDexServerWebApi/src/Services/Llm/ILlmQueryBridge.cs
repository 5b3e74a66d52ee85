/*
 * Obtains the SQL text for a query definition on behalf of a caller.
 */
using PririDex.Common.Requests;

namespace PririDex.Server.WebApi.Services.Llm;

public interface ILlmQueryBridge
{
	Task<string> GetSqlAsync(
		LlmQueryDefinition definition,
		LlmCallerContext caller,
		CancellationToken cancellationToken);
}
