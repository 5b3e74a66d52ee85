/*
 * Plain enums for password policy violations and for standby claim decisions and states. MinLength
 * shares TooShort's value, so the two compare equal.
 */
namespace PririDex.Common.Infrastructure;

public enum PasswordPolicyViolation
{
    TooShort,
    MissingUpperCase,
    MissingDigit,
    MissingSpecialCharacter,

    // Names other callers use.
    MinLength = TooShort,
}

public enum StandbyClaimDecision
{
    Accepted,
    CapabilityRejected,
    AlreadyClaimed,
    DuplicateDelivery
}

public enum StandbyClaimState
{
    Idle,
    Accepted,
    Completed,
    Cancelled
}
