using log4net;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

using PririDex.Common.Requests.QrLogin;
using PririDex.Infrastructure.Jwt;
using PririDex.Server.WebApi.Communication;
using PririDex.Server.WebApi.Services.QrLogin;

namespace PririDex.Server.WebApi.Controllers;

/// <summary>
/// QR-code login: one valid session mints a login code; redeeming that
/// code returns the session's token.
/// </summary>
[ApiController]
[Route("QrLogin")]
public sealed class QrLoginController : ControllerBase
{
    // One shared wording for the "server unavailable" answer on every
    // endpoint in this feature.
    public const string UnavailableMessage =
        "QR-Code-Anmeldung ist auf diesem Server nicht verfügbar.";

    private readonly IQrLoginService _service;
    private readonly QrLoginAvailability _availability;
    private readonly ILogger<QrLoginController> _logger;

    public QrLoginController(
        IQrLoginService service,
        QrLoginAvailability availability,
        ILogger<QrLoginController> logger)
    {
        _service = service;
        _availability = availability;
        _logger = logger;
    }

    /// <summary>
    /// Mints a code for the caller's session, identified by the token in
    /// the request.
    /// </summary>
    [Route("Create")]
    [HttpPost]
    public async Task<IActionResult> Create(
        [FromBody] QrLoginCreateRequest request,
        CancellationToken cancellationToken)
    {
        // Availability is checked before the token, so an unavailable server answers 503 even to a
        // bad token.
        if (!_availability.IsAvailable) return Unavailable();

        try
        {
            var result = await _service.MintAsync(
                request.Token,
                request.TargetLogin,
                cancellationToken);
            return Ok(result);
        }
        catch (QrLoginException ex)
        {
            // Only QrLoginException is turned into a 400; any other exception from minting passes
            // through this method.
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Enumerates the login names a QR scan may target, for the client's
    /// target dropdown. Same token/availability gates as
    /// <see cref="Create"/>.
    /// </summary>
    [Route("Users")]
    [HttpPost]
    public async Task<IActionResult> Users(
        [FromBody] QrLoginUsersRequest request,
        CancellationToken cancellationToken)
    {
        if (!_availability.IsAvailable) return Unavailable();

        try
        {
            var users = await _service.ListUsersAsync(request.Token, cancellationToken);
            return Ok(users);
        }
        catch (QrLoginException ex)
        {
            return BadRequest(ex.Message);
        }
    }

    /// <summary>
    /// Consumes a code and returns the target session's token. Anonymous
    /// on purpose (the caller is giving proof, not presenting one).
    /// </summary>
    [AllowAnonymous]
    [Route("Redeem")]
    [HttpPost]
    public async Task<IActionResult> Redeem(
        [FromBody] QrLoginRedeemRequest request,
        CancellationToken cancellationToken)
    {
        if (!_availability.IsAvailable) return Unavailable();

        try
        {
            var result = await _service.RedeemAsync(
                request.Code,
                cancellationToken);

            // An empty token and a token without a readable user are rejected with the same
            // message.
            if (string.IsNullOrWhiteSpace(result.Token))
                return BadRequest("Ungültiges Token.");

            string? userName = TokenHelper.ReadUserFromToken(result.Token);
            if (string.IsNullOrWhiteSpace(userName))
                return BadRequest("Ungültiges Token.");

            // Called before the token leaves this method, so the token is
            // already known when the desktop uses it.
            ClientCom.AddTokenToIdentity(result.Token, userName);

            return Ok(result);
        }
        // A license refusal is passed on with the desktop's "MSG:" prefix.
        catch (LicenseRefusedException ex)
        {
            return BadRequest("MSG:" + ex.Message);
        }
        catch (QrLoginException ex)
        {
            // User-facing credential/state message (already German).
            return BadRequest(ex.Message);
        }
        catch (Exception ex)
        {
            // Logged so an unexpected failure shows up in the server log
            // as distinct from a wrong code.
            _logger.LogError(ex, "QR login redemption failed after the code was submitted.");
            return BadRequest("Ungültiger oder abgelaufener QR Code.");
        }
    }

    /// <summary>
    /// 503 with the shared wording, for every endpoint of this feature.
    /// </summary>
    private ObjectResult Unavailable()
        => StatusCode(StatusCodes.Status503ServiceUnavailable, UnavailableMessage);
}
