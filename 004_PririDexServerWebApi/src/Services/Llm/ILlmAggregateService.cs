/*
 * Runs an aggregate request with or without an explicit caller context and returns the execution
 * result; cancellation defaults to none.
 */
using PririDex.Common.Requests;

namespace PririDex.Server.WebApi.Services.Llm;

public interface ILlmAggregateService
{
	Task<LlmAggregateExecutionResult> ExecuteAsync(
		LlmExecuteAggregateRequest request,
		CancellationToken cancellationToken = default);

	Task<LlmAggregateExecutionResult> ExecuteAsync(
		LlmCallerContext caller,
		LlmExecuteAggregateRequest request,
		CancellationToken cancellationToken = default);
}
