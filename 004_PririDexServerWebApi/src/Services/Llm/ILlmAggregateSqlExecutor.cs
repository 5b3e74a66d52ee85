/*
 * Runs a SQL batch for an already validated aggregate and returns the execution outcome.
 */
namespace PririDex.Server.WebApi.Services.Llm;

public interface ILlmAggregateSqlExecutor
{
	Task<LlmAggregateSqlExecution> ExecuteAsync(
		LlmAggregateSqlBatch batch,
		LlmValidatedAggregate aggregate,
		CancellationToken cancellationToken);
}
