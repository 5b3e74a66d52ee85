/*
 * Holds the injected application configuration for a controller routed at the path taken from its
 * own class name.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using PririDex.Common.Requests;
using PririDex.Common.Objects;

namespace PririDex.Server.WebApi.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class CheckAuthenticateController : ControllerBase
    {
        private readonly IConfiguration configuration;

        public CheckAuthenticateController(IConfiguration iConfig)
        {
            this.configuration = iConfig;
        }
    }
}
