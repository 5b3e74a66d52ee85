/*
 * Prepares or executes a query request, each with or without an explicit caller context.
 * Preparation yields a prepared query and execution yields a result; cancellation defaults to
 * none.
 */
using PririDex.Common.Requests;

namespace PririDex.Server.WebApi.Services.Llm;

public interface ILlmQueryService
{
	Task<LlmPreparedQuery> PrepareAsync(
		LlmExecuteQueryRequest request,
		CancellationToken cancellationToken = default);

	Task<LlmPreparedQuery> PrepareAsync(
		LlmCallerContext caller,
		LlmExecuteQueryRequest request,
		CancellationToken cancellationToken = default);

	Task<LlmQueryExecutionResult> ExecuteAsync(
		LlmExecuteQueryRequest request,
		CancellationToken cancellationToken = default);

	Task<LlmQueryExecutionResult> ExecuteAsync(
		LlmCallerContext caller,
		LlmExecuteQueryRequest request,
		CancellationToken cancellationToken = default);
}
