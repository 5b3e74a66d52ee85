/*
 * Checks a caller's session token and forwards password-less sign-in and session ending to the
 * static ClientCom helpers, handing them the injected configuration and hub context.
 * ValidateSession returns an identity only when ClientCom.CheckToken reports success and also
 * yields a positive user id and a non-blank login; every other outcome raises QrLoginException.
 */
using System;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using PririDex.Common.Objects;
using PririDex.Server.WebApi.Communication;
using PririDex.Server.WebApi.Hubs;

namespace PririDex.Server.WebApi.Services.QrLogin;

/// <summary>
/// Identity read from a validated server or QR-login token. Nothing here comes from a
/// request body.
/// </summary>
public sealed record QrLoginSessionContext(int UserId, string Login);

/// <summary>
/// Adapter around the server's existing token and login helpers in <see cref="ClientCom"/>.
/// </summary>
public sealed class QrLoginAuthenticationGateway : IQrLoginAuthenticationGateway {

	private readonly IConfiguration _configuration;
	private readonly IHubContext<IXVONIXClientHub> _hubContext;

	public QrLoginAuthenticationGateway(IConfiguration configuration,
			IHubContext<IXVONIXClientHub> hubContext) {
		_configuration = configuration;
		_hubContext = hubContext;
	}

	public QrLoginSessionContext ValidateSession(string sessionToken) {
		string connectionString = string.Empty;
		string login = string.Empty;
		int userId = 0;
		// The literal token "APIKEY" is refused before CheckToken runs, so it can never produce a
		// session context. CheckToken receives the three variables by reference, and the values it
		// leaves there are checked next.
		bool tokenAccepted = !string.Equals(sessionToken, "APIKEY", StringComparison.Ordinal) &&
				ClientCom.CheckToken(_configuration, sessionToken, ref connectionString, ref login, ref userId);
		// A zero or negative id, or a blank login, counts as failure even when CheckToken returned
		// true.
		if (!tokenAccepted || userId <= 0 || string.IsNullOrWhiteSpace(login)) {
			throw new QrLoginException("Ungültiges Token.");
		}
		return new QrLoginSessionContext(userId, login);
	}

	public AuthenticationToken AuthenticatePasswordless(string login, TimeSpan? tokenLifetime = null) {
		return ClientCom.GetAuthenticationPasswordless(_configuration, login, _hubContext, tokenLifetime);
	}

	public void EndSession(string token) {
		string answerXml = string.Empty;
		ClientCom.HandleXMLDocument(log4net.LogManager.GetLogger("HandleXMLDocument"), _configuration,
			"<ENDAPP></ENDAPP>", token, string.Empty, _hubContext, ref answerXml);
	}
}
