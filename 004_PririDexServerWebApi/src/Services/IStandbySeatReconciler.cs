/*
 * Tries to release the seat held under a claim id for a process, returning success.
 */
namespace PririDex.Server.WebApi.Services;

internal interface IStandbySeatReconciler
{
	bool TryReleaseSeat(string claimId, int processId);
}
