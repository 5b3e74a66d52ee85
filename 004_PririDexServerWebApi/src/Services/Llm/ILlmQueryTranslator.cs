/*
 * Translates a query request into a query definition, using the token.
 */
using System.Text.Json;
using PririDex.Common.Requests;

namespace PririDex.Server.WebApi.Services.Llm;

public interface ILlmQueryTranslator
{
	LlmQueryDefinition Translate(
		LlmQueryRequest query,
		string token);
}
