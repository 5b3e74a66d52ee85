namespace PririDex.Server.WebApi.Services.PasswordReset;

/// <summary>Whether the reset mail files are written for inspection (only with --devmode).</summary>
public sealed record PasswordResetMailOptions(bool IsDevMode);

/// <summary>The login owner an email address belongs to.</summary>
public sealed record PasswordResetUserRecord(int ObjectId, string Login, string Email);

/// <summary>Outcome of looking an address up: the user only when Kind is Eligible.</summary>
public sealed record PasswordResetLookupResult(PasswordResetLookupKind Kind, PasswordResetUserRecord? User = null);
