namespace PririDex.Server.WebApi.Services.PasswordReset;

/// <summary>Best-effort email dispatch abstraction; exceptions are never client-observable.</summary>
public interface IPasswordResetMailDispatcher
{
	/// <summary>
	/// Returns false on failure rather than throwing.
	/// </summary>
	Task<bool> SendAsync(
		RenderedMail mail,
		string recipient,
		Guid requestId,
		int timeoutSeconds);
}
