using System.Net;

namespace PririDex.SharedComponents.HelpFunctions;

/// <summary>Fehler beim Erzeugen oder Lesen eines QR-Logins; trägt eine Meldung für die Nutzeroberfläche.</summary>
public sealed class QrLoginRequestException : Exception
{
	/// <summary>
	/// The base message is fixed text and UserMessage carries what the UI shows. StatusCode can be
	/// a success code when the body was empty.
	/// </summary>
	public QrLoginRequestException(HttpStatusCode statusCode, string userMessage) : base("The QR-login request failed.")
	{
		StatusCode = statusCode;
		UserMessage = userMessage;
	}

	public HttpStatusCode StatusCode { get; }

	/// <summary>Meldung, die der Server bereitgestellt hat, oder den generischen QR-Login-Fehler im Client.</summary>
	public string UserMessage { get; }
}
