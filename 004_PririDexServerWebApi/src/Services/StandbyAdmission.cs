/*
 * Declares the outcomes a standby request can end in, a reply pairing one outcome with a reason
 * that defaults to empty, and a reservation record.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace PririDex.Server.WebApi.Services;

internal enum StandbyReplyKind
{
    Accepted,
    Expired,
    ReleaseAccepted,
    ReleaseMissing,
    Unavailable,
    Refused,
    NotSent,
    NoReply,
    Uncertain,
}

internal readonly record struct StandbyReply(StandbyReplyKind Kind, string Reason = "");

internal sealed record StandbyReservation(
    string ClaimId,
    string ClientId,
    string CapabilityKey,
    int ProcessId,
    DateTime ProcessStartUtc,
    string Capability,
    string ConnectionId)
{
    /// <summary>
    /// Example: ClaimId "abc" prints as StandbyReservation(abc); the other fields never appear in
    /// the text.
    /// </summary>
    public sealed override string ToString() => "StandbyReservation(" + ClaimId + ")";
}
