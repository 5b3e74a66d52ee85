/*
 * Opens a view for a request in three forms: bare, with an explicit caller, or with a caller plus
 * an origin binding; each is asynchronous and cancellable.
 */
using PririDex.Common.Requests;

namespace PririDex.Server.WebApi.Services.Llm;

public interface ILlmOpenViewService
{
	Task<LlmOpenViewResult> OpenAsync(
		LlmOpenViewRequest request,
		CancellationToken cancellationToken = default);

	Task<LlmOpenViewResult> OpenAsync(
		LlmCallerContext caller,
		LlmOpenViewRequest request,
		CancellationToken cancellationToken = default);

	Task<LlmOpenViewResult> OpenAsync(
		LlmCallerContext caller,
		LlmOpenViewRequest request,
		SeltavanOriginBinding origin,
		CancellationToken cancellationToken = default);
}
