/*
 * Lists the wildcard matching modes: none, like, contains, starts-with and ends-with.
 */
namespace PririDex.Server.WebApi.Services.Llm;

internal enum LlmWildcardMode
{
	None,
	Like,
	Contains,
	StartsWith,
	EndsWith
}
