namespace PririDex.Server.WebApi.Services.PasswordReset;

/// <summary>Non-blocking handoff of a prepared mail to the background worker.</summary>
public interface IPasswordResetMailJobQueue
{
	/// <summary>
	/// Returns false when the job is not accepted; it never blocks.
	/// </summary>
	bool TryEnqueue(PasswordResetMailJob job);
}
