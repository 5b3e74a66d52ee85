/*
 * Runs engine SQL for a query definition and returns one page chosen by offset and maxRows.
 */
namespace PririDex.Server.WebApi.Services.Llm;

public interface ILlmQuerySqlExecutor
{
	Task<LlmQueryDataPage> ExecuteAsync(
		string engineSql,
		LlmQueryDefinition definition,
		int offset,
		int maxRows,
		CancellationToken cancellationToken);
}
