/*
 * Declares a request model holding one optional uploaded file, and a controller under the
 * ViewSelection route. The controller's Load and Save POST actions pass their request, the
 * injected configuration and the resources service to ViewDialogService and return its result with
 * 200.
 */
using System.IO;
using System.Text.Json;
using log4net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using PririDex.Common;
using PririDex.Common.Enum;
using PririDex.Common.Requests;
using PririDex.Server.WebApi.Communication;
using PririDex.Server.WebApi.Services;

namespace PririDex.Server.WebApi.Controllers
{
    public sealed class UploadDocumentByVaultPathRequest
    {
        /// <summary>
        /// Null when the request carries no file.
        /// </summary>
        public IFormFile? File { get; set; }
    }

    [ApiController]
    [Route("ViewSelection")]
    public sealed class ViewSelectionController : ControllerBase
    {
        private IConfiguration configuration;
        private StaticSeltavanResourcesService resources;

        public ViewSelectionController(IConfiguration configuration, StaticSeltavanResourcesService resources)
        {
            this.configuration = configuration;
            this.resources = resources;
        }

        [HttpPost("Load")]
        public IActionResult Load(LoadViewSelectionRequest request)
        {
            try
            {
                return Ok(ViewDialogService.LoadViewSelection(this.configuration, this.resources, request));
            }
            catch (ViewDialogRequestException error)
            {
                // The service's error code and message go back as a 400 body; any other exception
                // type is not caught here and propagates.
                return BadRequest(new { ErrorCode = error.ErrorCode, Message = error.Message });
            }
        }

        [HttpPost("Save")]
        public IActionResult Save(SaveViewSelectionRequest request)
        {
            try
            {
                return Ok(ViewDialogService.SaveViewSelection(this.configuration, this.resources, request));
            }
            catch (ViewDialogRequestException error)
            {
                // Same mapping as Load, so clients handle both actions' failures the same way.
                return BadRequest(new { ErrorCode = error.ErrorCode, Message = error.Message });
            }
        }
    }
}
