/*
 * Cleans up input text for a given language asynchronously, with cancellation.
 */
namespace PririDex.Server.WebApi.Services;

public interface ITextCleanupService
{
	Task<string> CleanupAsync(
		string input,
		string language,
		CancellationToken ct);
}
