/*
 * Names the bridge stages at which a call can fail: resolve, send, callback and prepare, as
 * lowercase strings.
 */
namespace PririDex.Server.WebApi.Services.Llm;

internal static class LlmBridgeFailureStages
{
	public const string Resolve = "resolve";
	public const string Send = "send";
	public const string Callback = "callback";
	public const string Prepare = "prepare";
}
