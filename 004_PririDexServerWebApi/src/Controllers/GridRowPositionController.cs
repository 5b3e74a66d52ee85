/*
 * Exposes POST GridRowPosition/Locate, which checks the request and its token and then hands the
 * lookup to a GridRowPositionService built per call with the configuration, static resources and
 * this controller's logger. Failures map to responses whose Reason names the case: invalid-request
 * (400), authentication-failed (401) or position-unavailable (500).
 */
using log4net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using PririDex.Common.Requests;
using PririDex.Server.WebApi.Communication;
using PririDex.Server.WebApi.Services;

using System.Threading;
using System.Threading.Tasks;

namespace PririDex.Server.WebApi.Controllers
{
  [ApiController]
  [Route("[controller]")]
  public sealed class GridRowPositionController : ControllerBase
  {
    private readonly IConfiguration _configuration;
    private readonly StaticSeltavanResourcesService _resources;
    private readonly ILog _logger = LogManager.GetLogger("GridRowPositionController");

    public GridRowPositionController(
      IConfiguration configuration,
      StaticSeltavanResourcesService resources)
    {
      _configuration = configuration;
      _resources = resources;
    }

    [HttpPost("Locate")]
    public async Task<ActionResult<LocateGridRowResponse>> Locate(
      LocateGridRowRequest request,
      CancellationToken cancellationToken)
    {
      // A missing body or a blank token is rejected before the token check runs.
      if (request == null || string.IsNullOrWhiteSpace(request.Token))
        return BadRequest(new LocateGridRowResponse
        {
          Reason = "invalid-request"
        });

      string checkTokenError = string.Empty;
      ClientCom.CheckToken(_configuration, request.Token, ref checkTokenError);

      if (!string.IsNullOrWhiteSpace(checkTokenError))
        return Unauthorized(new LocateGridRowResponse
        {
          Reason = "authentication-failed"
        });

      try
      {
        GridRowPositionService service = new GridRowPositionService(
          _configuration,
          _resources,
          _logger);

        LocateGridRowResponse response = await service.LocateAsync(request, cancellationToken);
        return Ok(response);
      }
      catch (System.ArgumentException)
      {
        return BadRequest(new LocateGridRowResponse
        {
          Reason = "invalid-request"
        });
      }
      catch (System.OperationCanceledException) when (cancellationToken.IsCancellationRequested)
      {
        return StatusCode(499);
      }
      catch (System.Exception exception)
      {
        // Only unexpected exceptions are logged; the client sees just the Reason.
        _logger.Error("Grid row position lookup failed.", exception);
        return StatusCode(500, new LocateGridRowResponse
        {
          Reason = "position-unavailable"
        });
      }
    }
  }
}
