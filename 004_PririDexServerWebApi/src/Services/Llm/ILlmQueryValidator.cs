using PririDex.Common.Requests;

namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>
/// Canonicalizes the public contract and applies database-free invariants
/// before schema resolution, SQL construction or execution.
/// </summary>
public interface ILlmQueryValidator
{
	/// <summary>
	/// Runs before any database access, so invalid input never reaches SQL.
	/// </summary>
	LlmValidatedQuery Validate(
		LlmQueryRequest query,
		string token);
}
