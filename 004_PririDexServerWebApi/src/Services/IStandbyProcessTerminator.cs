/*
 * Ends a process matched by id and start time, reporting confirmation within a time window.
 */
namespace PririDex.Server.WebApi.Services;

internal interface IStandbyProcessTerminator
{
	bool EndAndConfirm(
		int processId,
		DateTime startTimeUtc,
		TimeSpan confirmWithin);
}
