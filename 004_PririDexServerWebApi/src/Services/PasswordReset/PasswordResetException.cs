/*
 * Exception raised by the password reset flow, carrying a user-facing message.
 */
namespace PririDex.Server.WebApi.Services.PasswordReset;

public sealed class PasswordResetException : System.Exception
{
    public PasswordResetException(string message) : base(message) { }
}
