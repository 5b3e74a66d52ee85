/*
 * Result types for standby claims and abandons; an abandon settles only when ended and reconciled.
 */
namespace PririDex.Server.WebApi.Services;

internal sealed record StandbyClaimResult(StandbyClaimOutcome Outcome,
    StandbyReservation? Reservation);

internal readonly record struct StandbyAbandonResult(bool Ended, bool Reconciled)
{
    internal bool Settled => Ended && Reconciled;
}
