namespace PririDex.Server.WebApi.Services.PasswordReset;

/// <summary>Typed method boundary for ClientCore's existing XML entry point.</summary>
public interface IClientCoreXmlGateway
{
	/// <summary>
	/// The timeout is in seconds; the result is the XML response string.
	/// </summary>
	string Execute(
		string xml,
		string addArgs,
		int timeoutSeconds);
}
