/*
 * Enumerates standby claim results: not available, accepted, transport failure, or acceptance
 * unresolved.
 */
namespace PririDex.Server.WebApi.Services;

internal enum StandbyClaimOutcome
{
	NotAvailable,
	Accepted,
	TransportFailure,
	AcceptanceUnresolved
}
