using PririDex.Common.Objects;

namespace PririDex.Server.WebApi.Services.QrLogin;

/// <summary>
/// Authentication capabilities held by the composition root.
/// The QR service intentionally does not depend on AuthenticationController.
/// </summary>
public interface IQrLoginAuthenticationGateway
{
    /// <summary>
    /// Validates a live session token.
    /// </summary>
    QrLoginSessionContext ValidateSession(string sessionToken);

    /// <summary>
    /// Signs in by login name alone, with no password; a null lifetime takes the default.
    /// </summary>
    AuthenticationToken AuthenticatePasswordless(
        string login,
        TimeSpan? tokenLifetime = null);

    /// <summary>
    /// Ends the session for this token.
    /// </summary>
    void EndSession(string token);
}
