/*
 * Serves POST GridRuntimeOptions/Load, which asks ViewDialogService for the runtime grid options
 * of a view and grid key and reports whether the view is registered and whether natural sorting is
 * on.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Requests;
using PririDex.Server.WebApi.Communication;
using PririDex.Server.WebApi.Services;

namespace PririDex.Server.WebApi.Controllers;

[ApiController]
[Route("GridRuntimeOptions")]
public sealed class GridRuntimeOptionsController : ControllerBase
{
  private readonly IConfiguration _configuration;
  private readonly StaticSeltavanResourcesService _resources;

  public GridRuntimeOptionsController(IConfiguration configuration, StaticSeltavanResourcesService resources)
  {
    _configuration = configuration;
    _resources = resources;
  }

  [HttpPost("Load")]
  public IActionResult Load(GridRuntimeOptionsRequest request)
  {
    try
    {
      ViewDialogViewOptions? options = ViewDialogService.ResolveRuntimeGridOptions(
        _configuration,
        _resources,
        request.Token,
        request.View,
        request.RuntimeGridViewKey);
      // NaturalSort != false is true for a null options object or an unset or true flag, so only
      // an explicit false turns natural sorting off. ViewDialogRequestException becomes a 400 with
      // its code and message; other exceptions are not caught here.
      return Ok(new GridRuntimeOptionsResponse
      {
        IsRegisteredView = options != null,
        NaturalSortEnabled = options?.NaturalSort != false
      });
    }
    catch (ViewDialogRequestException exception)
    {
      return BadRequest(new
      {
        error = exception.ErrorCode,
        message = exception.Message
      });
    }
  }
}
