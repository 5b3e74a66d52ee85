/*
 * Reads scheduler settings for a token's user. Token checks and Scheduler.ReadSettings run in
 * sequence. Every outcome, including failures, is returned as HTTP 200, with the failure text in
 * the SeltavanApiResponse ErrorMessage.
 */
using log4net;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;

using PririDex.Common.Helpers;
using PririDex.Common.Requests;
using PririDex.Server.WebApi.Communication;
using PririDex.Server.WebApi.Hubs;
using PririDex.Server.WebApi.Services;

namespace PririDex.Server.WebApi.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class SchedulerController : ControllerBase
    {
        private IConfiguration _configuration;
        private StaticSeltavanResourcesService _resourcesService;
        private readonly IHubContext<IXVONIXClientHub> _hubContext;
        private readonly ILog _logger;

        public SchedulerController(IConfiguration iConfig, IHubContext<IXVONIXClientHub> clientHub, StaticSeltavanResourcesService seltavanResources)
        {
            _configuration = iConfig;
            _resourcesService = seltavanResources;
            _hubContext = clientHub;
            // Log entries from this controller appear under the logger name
            // "OpenViewAdvancedController".
            _logger = LogManager.GetLogger("OpenViewAdvancedController");
        }

        [HttpPost(nameof(ReadSettings), Name = nameof(ReadSettings))]
        public async Task<IActionResult> ReadSettings(SchedulerSettingsRequest settingsRequest)
        {
            SeltavanApiResponse<SchedulerSettingsResponse> result = new SeltavanApiResponse<SchedulerSettingsResponse>();
            try
            {
                string sError = string.Empty;
                // A blank token is rejected before CheckToken is called.
                if (string.IsNullOrWhiteSpace(settingsRequest.Token)) 
                {
                    result.ErrorMessage = "Invalid Token.";
                    return Ok(result);
                } 
                string sUser = string.Empty;
                int iLicenseUsed = 0;
                // CheckToken reports failure in sError and supplies the user name that
                // ReadSettings receives.
                ClientCom.CheckToken(this._configuration, settingsRequest.Token, ref sError, ref sUser, ref iLicenseUsed);
                if (!string.IsNullOrWhiteSpace(sError))
                {
                    result.ErrorMessage = sError;
                    return Ok(result);
                }

                result.Response = await Scheduler.ReadSettings(this._configuration, this._logger, _resourcesService, settingsRequest, sUser);
                return Ok(result);
            }
            catch (Exception ex)
            {
                // The exception is logged only when error logging is enabled, under a
                // "FetchDataDts error" prefix.
                if (this._logger.IsErrorEnabled)
                    this._logger.Error("FetchDataDts error: " + ex.Message, ex);
                
                // The client sees the raw exception message in ErrorMessage, still with status
                // 200.
                result.ErrorMessage = ex.Message;
                return Ok(result);
            }
        }
    }
}
