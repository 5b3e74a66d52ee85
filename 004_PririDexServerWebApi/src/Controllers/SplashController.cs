/*
 * Serves the splash template at GET /Splash/GetTemplate by delegating to a TemplateServingCore set
 * up for the Splash template kind. The template path is handed over as a delegate over
 * HelpFunctions.GetSplashTemplatePath, so the core resolves it from configuration when it calls
 * the delegate.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using PririDex.Common.Splash;
using PririDex.Server.WebApi.Services;

namespace PririDex.Server.WebApi.Controllers
{
    [ApiController]
    [Route("/")]
    public sealed class SplashController : ControllerBase
    {
        private readonly TemplateServingCore _templateCore;

        public SplashController(IConfiguration configuration)
        {
            _templateCore = new TemplateServingCore(
                TemplateKinds.Splash,
                "Splash",
                () => HelpFunctions.GetSplashTemplatePath(configuration),
                log4net.LogManager.GetLogger("SplashController"));
        }

        /// <summary>
        /// The controller route "/" combined with this route gives /Splash/GetTemplate; the hash
        /// and the response go straight to the core.
        /// </summary>
        [HttpGet]
        [Route("[controller]/GetTemplate")]
        public Task<IActionResult> GetTemplateAsync([FromQuery] string hash, CancellationToken cancellationToken)
            => _templateCore.GetTemplateAsync(Response, hash, cancellationToken);
    }
}
