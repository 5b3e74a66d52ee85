/*
 * Reads rows forward across one or more aggregate result sets, by column ordinal, and is disposed
 * asynchronously.
 */
namespace PririDex.Server.WebApi.Services.Llm;

internal interface ILlmAggregateResultReader : IAsyncDisposable
{
	int FieldCount { get; }

	Task<bool> ReadAsync(CancellationToken cancellationToken);
	Task<bool> NextResultAsync(CancellationToken cancellationToken);
	bool IsDBNull(int ordinal);
	object GetValue(int ordinal);
}
