/*
 * Serves the wait template over HTTP by delegating to a TemplateServingCore set up for the Wait
 * template kind, whose path comes from configuration through HelpFunctions.GetWaitTemplatePath.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;

using PririDex.Common.Splash;

namespace PririDex.Server.WebApi.Controllers
{
    [ApiController]
    [Route("/")]
    public sealed class WaitController : ControllerBase
    {
        private readonly TemplateServingCore _templateCore;

        public WaitController(IConfiguration configuration)
        {
            // The path is passed as a lambda, so configuration is read each time
            // TemplateServingCore invokes it, not once in this constructor.
            _templateCore = new TemplateServingCore(
                TemplateKinds.Wait,
                "Wait",
                () => Services.HelpFunctions.GetWaitTemplatePath(configuration),
                log4net.LogManager.GetLogger("WaitController"));
        }

        [HttpGet]
        [Route("[controller]/GetTemplate")]
        public Task<IActionResult> GetTemplateAsync(
            [FromQuery] string? hash,
            CancellationToken cancellationToken)
        {
            return _templateCore.GetTemplateAsync(Response, hash, cancellationToken);
        }
    }
}
