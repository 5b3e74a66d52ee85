using System.Globalization;

using log4net;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

using PririDex.Common.Requests.PasswordReset;
using PririDex.Infrastructure.Jwt;
using PririDex.Server.WebApi.Communication;
using PririDex.Server.WebApi.Services.PasswordReset;

namespace PririDex.Server.WebApi.Controllers;

/// <summary>
/// Forgot-password endpoints. Anonymous on purpose (the caller has no
/// token), so — like <see cref="QrLoginController.Redeem"/> — a successful
/// redemption registers the user's token identity rather than just
/// returning a JWT.
///
/// Gated on <see cref="PasswordResetAvailability"/>; a rate-limit hit gets
/// its own response.
/// </summary>
[ApiController]
[Route("PasswordReset")]
public sealed class PasswordResetController : ControllerBase
{
    // One shared wording for the "server unavailable" answer on every
    // endpoint in this feature, so the client can match on it.
    public const string UnavailableMessage =
        "Kennwort vergessen ist auf diesem Server nicht verfügbar.";

    private readonly IPasswordResetService _service;
    private readonly PasswordResetAvailability _availability;
    private readonly ILogger<PasswordResetController> _logger;

    public PasswordResetController(
        IPasswordResetService service,
        PasswordResetAvailability availability,
        ILogger<PasswordResetController> logger)
    {
        _service = service;
        _availability = availability;
        _logger = logger;
    }

    // Answers the same way whether or not the address was known, so the
    // response does not reveal it; only an unavailable server or a
    // rate-limit hit answers differently.
    [AllowAnonymous]
    [HttpPost("Request")]
    public IActionResult RequestCode([FromBody] PasswordResetRequest request)
    {
        // Checked before the service is called, so an unavailable server never sends codes.
        if (!_availability.IsAvailable) return Unavailable();

        PasswordResetRequestOutcome outcome = _service.Request(request.Email);
        if (outcome.IsRateLimited)
        {
            // Retry-After is written in invariant culture so the header is always a plain integer.
            Response.Headers.RetryAfter = outcome.RetryAfterSeconds.ToString(CultureInfo.InvariantCulture);
            return StatusCode(StatusCodes.Status429TooManyRequests, new PasswordResetRateLimitedResponse(
                outcome.RetryAfterSeconds));
        }

        return Ok(new PasswordResetRequestResponse(
            "Wenn die Adresse bekannt ist, wurde ein Anmeldecode gesendet."));
    }

    /// <summary>
    /// Verifies email + code; on success, registers the user's token
    /// identity and returns the token, like a successful QR scan.
    /// </summary>
    [AllowAnonymous]
    [HttpPost("Redeem")]
    public async Task<IActionResult> Redeem(
        [FromBody] PasswordResetRedeemRequest request,
        CancellationToken cancellationToken)
    {
        if (!_availability.IsAvailable) return Unavailable();

        try
        {
            var result = await _service.RedeemAsync(
                request.Email,
                request.Code,
                cancellationToken);

            // A missing token becomes an empty string, which yields no user name and is rejected
            // as an invalid code.
            string userName = TokenHelper.ReadUserFromToken(result.Token ?? string.Empty);
            if (string.IsNullOrWhiteSpace(userName))
                return BadRequest("Ungültiger oder abgelaufener Anmeldecode.");

            // Called before the token leaves this method, so the token is
            // already known when the client uses it.
            ClientCom.AddTokenToIdentity(result.Token, userName);

            return Ok(result);
        }
        // A license refusal is passed on with the client's "MSG:" prefix.
        catch (LicenseRefusedException ex)
        {
            return BadRequest("MSG:" + ex.Message);
        }
        catch (PasswordResetException ex)
        {
            // User-facing, already worded in German.
            return BadRequest(ex.Message);
        }
        catch (Exception ex)
        {
            // Unexpected failures are logged but answered like a wrong code, so the client sees
            // one message.
            _logger.LogError(ex, "Password reset redemption failed after the code was submitted.");
            return BadRequest("Ungültiger oder abgelaufener Anmeldecode.");
        }
    }

    /// <summary>
    /// 503 with the shared wording, for every endpoint of this feature.
    /// </summary>
    private ObjectResult Unavailable()
        => StatusCode(StatusCodes.Status503ServiceUnavailable, UnavailableMessage);
}
