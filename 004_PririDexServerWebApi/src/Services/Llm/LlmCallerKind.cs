/*
 * Distinguishes callers authenticated by API key from those using a live session.
 */
namespace PririDex.Server.WebApi.Services.Llm;

public enum LlmCallerKind
{
	ApiKey,
	Session
}
