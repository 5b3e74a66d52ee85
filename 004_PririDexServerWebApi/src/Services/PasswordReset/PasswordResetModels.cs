/*
 * Defines the outcome codes for password-reset user lookup, request rate limiting and code
 * redemption.
 */
using PririDex.Common.Objects;

namespace PririDex.Server.WebApi.Services.PasswordReset;

public enum PasswordResetLookupKind { None, Duplicate, Ineligible, Eligible }
public enum PasswordResetRateOutcome { Allowed, Cooldown, Blocked }
public enum PasswordResetRedeemResult { Success, Wrong, Dead, Expired, None, Busy }
