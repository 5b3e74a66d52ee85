/*
 * Executes a SQL batch under a command timeout in seconds and returns an asynchronously disposable
 * reader over its results.
 */
namespace PririDex.Server.WebApi.Services.Llm;

internal interface ILlmAggregateSqlBatchRunner
{
	Task<ILlmAggregateResultReader> ExecuteAsync(
		LlmAggregateSqlBatch batch,
		int commandTimeoutSeconds,
		CancellationToken cancellationToken);
}
