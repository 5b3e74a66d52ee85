using System.Text.Json;

namespace PririDex.Server.WebApi.Services.Llm;

/// <summary>
/// Generic execution entry point used by the LLM gateway. The gateway owns
/// protocol validation, bearer authentication, rate enforcement and audit;
/// every domain operation is reached only through a registered definition.
/// Unknown names and unreachable transports are safe structured failures.
/// </summary>
public interface ISeltavanToolDispatcher
{
	/// <summary>
	/// Executes <paramref name="invocation"/> for <paramref name="caller"/>.
	/// The dispatcher never writes directly to the client socket. Remote
	/// execution delegates transport to the communication layer, which owns
	/// message identity and request/response correlation.
	/// </summary>
	Task<SeltavanToolResult> ExecuteAsync(
		LlmCallerContext caller,
		SeltavanToolInvocation invocation,
		CancellationToken ct);
}
