/*
 * Tells a client whether feedback is enabled after validating its token; every outcome is sent as
 * HTTP 200, with success or failure carried in the envelope's StatusCode and ErrorMessage.
 */
using Microsoft.AspNetCore.Mvc;
using PririDex.Common.Requests;
using PririDex.Server.WebApi.Communication;

namespace PririDex.Server.WebApi.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class FeedbackController : ControllerBase
    {
        private IConfiguration _configuration;

        public FeedbackController(IConfiguration configuration)
        {
            this._configuration = configuration;
        }

        [HttpPost("IsEnabled")]
        public IActionResult IsEnabled([FromBody] SeltavanApiRequest request)
        {
            var returnValue = new SeltavanApiResponse<FeedbackEnabledResponse>
            {
                StatusCode = "400"
            };

            if (string.IsNullOrWhiteSpace(request.Token))
            {
                returnValue.ErrorMessage = "Invalid Token.";
                return Ok(returnValue);
            }

            var command = string.Empty;

            // CheckToken writes its rejection text into command; here that text goes back inside
            // the envelope rather than as a BadRequest.
            ClientCom.CheckToken(this._configuration, request.Token, ref command);

            if (!string.IsNullOrWhiteSpace(command))
            {
                returnValue.ErrorMessage = command;
                return Ok(returnValue);
            }

            // A missing setting counts as "FALSE"; the flag is on when the value starts with T in
            // any case, so "true" or "T" enable it while "yes" or "1" do not.
            var feedback = this._configuration["SeltavanConfiguration:FeedbackEnabled"] ?? "FALSE";
            var isEnabled = !string.IsNullOrEmpty(feedback) && feedback.ToUpper().StartsWith("T");

            returnValue.Response = new()
            {
                Enabled = isEnabled
            };
            returnValue.StatusCode = "200";

            return Ok(returnValue);
        }
    }
}
