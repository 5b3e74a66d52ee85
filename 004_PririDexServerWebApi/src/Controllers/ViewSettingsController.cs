/*
 * Exposes HTTP endpoints that read, reset and save per-view display settings by handing each
 * request to Communication.ViewSettings or ViewDialogService together with the injected
 * configuration. These settings include view trees, docking, planning and flyout state, grid
 * columns, grid state and view dialogs. Most endpoints wrap their outcome in a SeltavanApiResponse
 * envelope and reply with HTTP 200, carrying the real status as a string ("200", "401", "400",
 * "500"). The token/viewName endpoints instead answer BadRequest with the error text. Save
 * endpoints that need a view class pass ResolveRegisteredViewClassId as a callback; it reads the
 * stored view definitions from the database and accepts a class id only when every matching row
 * agrees on it.
 */
using log4net;
using log4net.Repository.Hierarchy;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using PririDex.Common;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Requests;
using PririDex.Server.WebApi.Communication;
using PririDex.Server.WebApi.Hubs;
using PririDex.Server.WebApi.Services;
namespace PririDex.Server.WebApi.Controllers
{
    /// <summary>
    /// Routed at the root, so LinkViewSettings and ViewSettings are reached directly by name, while
    /// routes using the [controller] token resolve under the ViewSettings prefix, for example
    /// ViewSettings/SaveTreeSettings.
    /// </summary>
    [ApiController]
    [Route("/")]
    public class ViewSettingsController(
        Microsoft.Extensions.Configuration.IConfiguration iConfig,
        StaticSeltavanResourcesService seltavanResources,
        Microsoft.Extensions.Logging.ILogger<ViewSettingsController> logger) : ControllerBase
    {
        private readonly Microsoft.Extensions.Logging.ILogger<ViewSettingsController> _logger = logger;
        /// <summary>
        /// Handed to every Communication call and also the source of the connection string used by
        /// ResolveRegisteredViewClassId.
        /// </summary>
        readonly Microsoft.Extensions.Configuration.IConfiguration configuration = iConfig;
        private readonly StaticSeltavanResourcesService _seltavanResources = seltavanResources;



        [HttpPost("LinkViewSettings")]
        public IActionResult LinkViewSettings(string token, string viewName)
        {
            // Communication.ViewSettings reports failure by writing into this ref string; any
            // non-blank text after the call means the call failed, whatever it returned.
            string sError = string.Empty;

            // Identical to the ViewSettings endpoint further down except that the fifth argument
            // is true here and false there; both pass -1 in the fourth position.
            string jsonTree = Communication.ViewSettings.ExtractViewSettings(configuration, token, viewName,-1,true, ref sError, false);
            if (!string.IsNullOrWhiteSpace(sError))
            {
                return BadRequest(sError);
            }

            return Ok(jsonTree);
        }
        [HttpPost("[controller]/ResetViewSettings", Name = "ResetViewSettings")]
        public IActionResult ResetViewSettings(string token, string viewName, bool isMobile = false, string? databaseViewName = null)
        {
            string sError = string.Empty;
            // The token is checked before anything is reset; CheckToken signals a bad token only
            // through sError.
            Communication.ClientCom.CheckToken(configuration, token, ref sError);
            if (!string.IsNullOrWhiteSpace(sError))
            {
                return BadRequest(sError);
            }


            string registeredViewName = viewName;
            // A view name may carry a " - $" suffix, and only the part before it is the registered
            // name. Example: in "Orders - $2" the marker is found at index 6, so Substring(0, 6)
            // resets "Orders".
            if (registeredViewName.IndexOf(" - $", StringComparison.Ordinal) > -1)
            {
                registeredViewName = registeredViewName.Substring(0, registeredViewName.IndexOf(" - $", StringComparison.Ordinal));
            }

            // Fails when the reset returns false or sets an error; a false result with no text
            // still yields a 400 with a fixed message, so the client never gets an empty error.
            if (!Communication.ViewSettings.ResetViewSettings(configuration, token, registeredViewName, isMobile, ref sError) ||
                !string.IsNullOrWhiteSpace(sError))
            {
                return BadRequest(string.IsNullOrWhiteSpace(sError)
                    ? "ResetViewSettings failed without an error message."
                    : sError);
            }

            // Cached view data is dropped only when the client names the database view, and only
            // after the reset succeeded; without that name the cache is left as it is.
            if (!string.IsNullOrWhiteSpace(databaseViewName))
            {
                _seltavanResources.ViewCache.RemoveViewData(token, databaseViewName, true);
            }

            return Ok();
        }

        [HttpPost("[controller]/SaveTreeSettings", Name = "SaveTreeSettings")]
        public async System.Threading.Tasks.Task<IActionResult> SaveTreeSettings(SaveTreeSettingsRequest request)
        {
            // From here on the envelope endpoints always reply with HTTP 200; success or failure
            // travels in the envelope's StatusCode and ErrorMessage.
            var result = new SeltavanApiResponse<SaveTreeSettingsResponse>();

            try
            {
                string sError = string.Empty;

                // Both a tree setting and a token are needed; when one is missing the save is not
                // attempted and the envelope gets "401" with the message.
                if (request.TreeSetting != null && !string.IsNullOrEmpty(request.Token))
                {
                    result.Response = await Communication.ViewSettings.SaveTreeSetting(configuration, request);
                }
                else if (request.TreeSetting == null)
                {
                    sError = "Viewname ist nicht angegeben.";
                }
                else if (string.IsNullOrEmpty(request.Token))
                {
                    sError = "Token ist nicht angegeben.";
                }

                // A missing input produces "401" and a null Response; an exception thrown by the
                // save produces "400" with the exception message in the catch below.
                if (!string.IsNullOrWhiteSpace(sError))
                {
                    result.Response = null;
                    result.StatusCode = "401";
                    result.ErrorMessage = sError;
                }
                else
                {
                    result.StatusCode = "200";
                }

                return Ok(result);
            }
            catch (Exception ex)
            {
                result.Response = null;
                result.StatusCode = "400";
                result.ErrorMessage = ex.Message;

                return Ok(result);
            }
        }
        [HttpPost("[controller]/LoadTreeSettings", Name = "LoadTreeSettings")]
        public IActionResult LoadTreeSettings(LoadTreeSettingsRequest request)
        {
            var result = new SeltavanApiResponse<LoadTreeSettingsResponse>();

            try
            {
                string sError = string.Empty;

                if (!string.IsNullOrEmpty(request.ViewName) && !string.IsNullOrEmpty(request.Token))
                {
                    // The loader fills sError on failure; in that case any returned Response is
                    // discarded and replaced by null below.
                    result.Response = Communication.ViewSettings.LoadTreeSetting(configuration, request, ref sError);
                }
                else if (string.IsNullOrEmpty(request.ViewName))
                {
                    sError = "Viewname ist nicht angegeben.";
                }
                else if (string.IsNullOrEmpty(request.Token))
                {
                    sError = "Token ist nicht angegeben.";
                }

                if (!string.IsNullOrWhiteSpace(sError))
                {
                    result.Response = null;
                    result.StatusCode = "401";
                    result.ErrorMessage = sError;
                }
                else
                {
                    result.StatusCode = "200";
                }

                return Ok(result);

            }
            catch (Exception ex)
            {
                result.Response = null;
                result.StatusCode = "400";
                result.ErrorMessage = ex.Message;

                return Ok(result);
            }
        }
        [HttpPost("[controller]/LoadDockingState", Name = "LoadDockingState")]
        public IActionResult LoadDockingState(SaveDockingStateRequest request)
        {
            var result = new SeltavanApiResponse<SaveDockingStateResponse>();

            try
            {
                string sError = string.Empty;

                if (!string.IsNullOrEmpty(request.ViewName) && !string.IsNullOrEmpty(request.Token))
                {
                    // The load result is not assigned here; the response below returns
                    // request.DockState as it stands after this call.
                    Communication.ViewSettings.LoadDockingState(configuration, request, ref sError, false);
                }
                else if (string.IsNullOrEmpty(request.ViewName))
                {
                    sError = "Viewname ist nicht angegeben.";
                }
                else if (string.IsNullOrEmpty(request.Token))
                {
                    sError = "Token ist nicht angegeben.";
                }

                if (!string.IsNullOrWhiteSpace(sError))
                {
                    result.Response = new SaveDockingStateResponse() { Result = "ERROR" };
                    result.StatusCode = "401";
                    result.ErrorMessage = sError;
                }
                else
                {
                    // Only the success path echoes the dock state back; on a validation error
                    // Result is "ERROR" and no state is returned.
                    result.Response = new SaveDockingStateResponse() { Result = "OK", DockState = request.DockState };
                    result.StatusCode = "200";
                }

                return Ok(result);

            }
            catch (Exception ex)
            {
                // Unlike the tree endpoints, Response is not set here, so the client gets only the
                // status and the exception message.
                result.StatusCode = "400";
                result.ErrorMessage = ex.Message;

                return Ok(result);
            }
        }
        [HttpPost("[controller]/SaveDockingState", Name = "SaveDockingState")]
        public IActionResult SaveDockingState(SaveDockingStateRequest request)
        {
            var result = new SeltavanApiResponse<SaveDockingStateResponse>();

            try
            {
                string sError = string.Empty;
                // The callback ignores its second argument and resolves the class id from the view
                // name alone via ResolveRegisteredViewClassId, which throws if the database lookup
                // fails; such an exception reaching this action becomes a "400" envelope.
                Communication.ViewSettings.SaveDockingState(configuration, request, ref sError, false, (viewName, _) => ResolveRegisteredViewClassId(viewName));
                if (!string.IsNullOrWhiteSpace(sError))
                {
                    result.Response = new SaveDockingStateResponse() { Result = "ERROR" };
                    result.StatusCode = "401";
                    result.ErrorMessage = sError;
                }
                else
                {
                    result.Response = new SaveDockingStateResponse() { Result = "OK" };
                    result.StatusCode = "200";
                }

                return Ok(result);

            }
            catch (Exception ex)
            {
                result.StatusCode = "400";
                result.ErrorMessage = ex.Message;

                return Ok(result);
            }
        }
        [HttpPost("[controller]/LoadPlanningState", Name = "LoadPlanningState")]
        public IActionResult LoadPlanningState(SavePlanningStateRequest request)
        {
            var result = new SeltavanApiResponse<SavePlanningStateResponse>();

            try
            {
                string sError = string.Empty;

                // Same validation as LoadDockingState, but the final branch has no condition:
                // reaching it means the view name was present and the token was empty.
                if (!string.IsNullOrEmpty(request.ViewName) && !string.IsNullOrEmpty(request.Token))
                {
                    Communication.ViewSettings.LoadPlanningState(configuration, request, ref sError, false);
                }
                else if (string.IsNullOrEmpty(request.ViewName))
                {
                    sError = "Viewname ist nicht angegeben.";
                }
                else
                {
                    sError = "Token ist nicht angegeben.";
                }

                if (!string.IsNullOrWhiteSpace(sError))
                {
                    result.Response = new SavePlanningStateResponse() { Result = "ERROR" };
                    result.StatusCode = "401";
                    result.ErrorMessage = sError;
                }
                else
                {
                    // The planning state is echoed back as Base64 from the request after the load
                    // call, in the same way LoadDockingState returns the dock state.
                    result.Response = new SavePlanningStateResponse()
                    {
                        Result = "OK",
                        PlanningStateBase64 = request.PlanningStateBase64
                    };
                    result.StatusCode = "200";
                }

                return Ok(result);

            }
            catch (Exception ex)
            {
                result.StatusCode = "400";
                result.ErrorMessage = ex.Message;

                return Ok(result);
            }
        }
        [HttpPost("[controller]/SavePlanningState", Name = "SavePlanningState")]
        public IActionResult SavePlanningState(SavePlanningStateRequest request)
        {
            var result = new SeltavanApiResponse<SavePlanningStateResponse>();

            try
            {
                string sError = string.Empty;
                Communication.ViewSettings.SavePlanningState(configuration, request, ref sError, false, (viewName, _) => ResolveRegisteredViewClassId(viewName));
                if (!string.IsNullOrWhiteSpace(sError))
                {
                    result.Response = new SavePlanningStateResponse() { Result = "ERROR" };
                    result.StatusCode = "401";
                    result.ErrorMessage = sError;
                }
                else
                {
                    result.Response = new SavePlanningStateResponse() { Result = "OK" };
                    result.StatusCode = "200";
                }

                return Ok(result);

            }
            catch (Exception ex)
            {
                result.StatusCode = "400";
                result.ErrorMessage = ex.Message;

                return Ok(result);
            }
        }
        [HttpPost("[controller]/LoadProfileCardFlyoutState", Name = "LoadProfileCardFlyoutState")]
        public IActionResult LoadProfileCardFlyoutState(SaveProfileCardFlyoutStateRequest request)
        {
            var result = new SeltavanApiResponse<SaveProfileCardFlyoutStateResponse>();

            try
            {
                string sError = string.Empty;

                if (!string.IsNullOrEmpty(request.ViewName) && !string.IsNullOrEmpty(request.Token))
                {
                    // Same pattern as LoadPlanningState, returning FlyoutStateBase64 from the
                    // request after the load call.
                    Communication.ViewSettings.LoadProfileCardFlyoutState(configuration, request, ref sError, false);
                }
                else if (string.IsNullOrEmpty(request.ViewName))
                {
                    sError = "Viewname ist nicht angegeben.";
                }
                else
                {
                    sError = "Token ist nicht angegeben.";
                }

                if (!string.IsNullOrWhiteSpace(sError))
                {
                    result.Response = new SaveProfileCardFlyoutStateResponse() { Result = "ERROR" };
                    result.StatusCode = "401";
                    result.ErrorMessage = sError;
                }
                else
                {
                    result.Response = new SaveProfileCardFlyoutStateResponse()
                    {
                        Result = "OK",
                        FlyoutStateBase64 = request.FlyoutStateBase64
                    };
                    result.StatusCode = "200";
                }

                return Ok(result);

            }
            catch (Exception ex)
            {
                result.StatusCode = "400";
                result.ErrorMessage = ex.Message;

                return Ok(result);
            }
        }
        [HttpPost("[controller]/SaveProfileCardFlyoutState", Name = "SaveProfileCardFlyoutState")]
        public IActionResult SaveProfileCardFlyoutState(SaveProfileCardFlyoutStateRequest request)
        {
            var result = new SeltavanApiResponse<SaveProfileCardFlyoutStateResponse>();

            try
            {
                string sError = string.Empty;
                // Uses the same class id callback as the other save endpoints.
                Communication.ViewSettings.SaveProfileCardFlyoutState(configuration, request, ref sError, false, (viewName, _) => ResolveRegisteredViewClassId(viewName));
                if (!string.IsNullOrWhiteSpace(sError))
                {
                    result.Response = new SaveProfileCardFlyoutStateResponse() { Result = "ERROR" };
                    result.StatusCode = "401";
                    result.ErrorMessage = sError;
                }
                else
                {
                    result.Response = new SaveProfileCardFlyoutStateResponse() { Result = "OK" };
                    result.StatusCode = "200";
                }

                return Ok(result);

            }
            catch (Exception ex)
            {
                result.StatusCode = "400";
                result.ErrorMessage = ex.Message;

                return Ok(result);
            }
        }
        [HttpPut("[controller]/SaveGridColumns", Name = "SaveGridColumns")]
        public IActionResult SaveGridColumns(string token, UpdateColumnSettingsRequest request)
        {
            string sError = string.Empty;
            // A missing IsMobile flag counts as false. Errors in sError come back as BadRequest
            // with that text; this action has no catch block, so exceptions from the save or the
            // class id lookup propagate to the ASP.NET Core pipeline.
            string jsonResult = Communication.ViewSettings.SaveGridColumns(configuration, request, ref sError, request.IsMobile.GetValueOrDefault(), (viewName, _) => ResolveRegisteredViewClassId(viewName));
            if (!string.IsNullOrWhiteSpace(sError))
            {
                return BadRequest(sError);
            }
            return Ok(jsonResult);
        }
        [HttpPut("[controller]/SaveGridState", Name = "SaveGridState")]
        public IActionResult SaveGridState(string token, string viewName, bool linkSettings,
            PririDex.Common.FilterAndGroups.GridState gridState)
        {
            string sError = string.Empty;

            // A null grid state is treated as non-mobile instead of failing on the IsMobile
            // access; linkSettings is passed through unchanged.
            string jsonResult = Communication.ViewSettings.SaveGridState(configuration, token, viewName, linkSettings,
                gridState, ref sError, gridState?.IsMobile ?? false, (registeredViewName, _) => ResolveRegisteredViewClassId(registeredViewName));
            if (!string.IsNullOrWhiteSpace(sError))
            {
                return BadRequest(sError);
            }

            return Ok(jsonResult);
        }

        [HttpPost("[controller]/LoadViewDialog", Name = "LoadViewDialog")]
        public IActionResult LoadViewDialog(LoadViewDialogRequest request)
        {
            var result = new SeltavanApiResponse<LoadViewDialogResponse>();

            try
            {
                // ViewDialogService signals problems by throwing: a ViewDialogRequestException
                // carries a machine-readable ErrorCode, and any other exception counts as an
                // internal failure.
                result.Response = ViewDialogService.Load(
                    configuration,
                    _seltavanResources,
                    request);
                result.StatusCode = "200";
            }
            catch (ViewDialogRequestException ex)
            {
                // Only the "authentication-required" code maps to "401"; every other request error
                // is "400". The HTTP status stays 200 in all cases.
                result.StatusCode = ex.ErrorCode == "authentication-required" ? "401" : "400";
                result.ErrorCode = ex.ErrorCode;
                result.ErrorMessage = ex.Message;
                _logger.LogWarning(
                    "LoadViewDialog rejected: {ErrorCode} - {Message}",
                    ex.ErrorCode,
                    ex.Message);
            }
            catch (Exception ex)
            {
                // The exception details go only to the log; the client receives a fixed message
                // and the "view-dialog-load-failed" code.
                result.StatusCode = "500";
                result.ErrorCode = "view-dialog-load-failed";
                _logger.LogError(ex, "LoadViewDialog failed.");
                result.ErrorMessage = "The view dialog could not be loaded.";
            }

            return Ok(result);
        }

        [HttpPost("[controller]/SaveViewDialog", Name = "SaveViewDialog")]
        public IActionResult SaveViewDialog(SaveViewDialogRequest request)
        {
            var result = new SeltavanApiResponse<SaveViewDialogResponse>();

            try
            {
                // Unlike the other envelope endpoints, this one sets real HTTP status codes, 502
                // and 500, for outcomes the client must not treat as handled input.
                result.Response = ViewDialogService.Save(
                    configuration,
                    _seltavanResources,
                    request);
                result.StatusCode = "200";
                return Ok(result);
            }
            catch (ViewDialogUnknownOutcomeException)
            {
                // Signalled with a real 502 so the client neither assumes success nor saves again
                // blindly; the message asks for a reload before the next save.
                result.StatusCode = "502";
                result.ErrorCode = "save-outcome-unknown";
                result.ErrorMessage = "The save outcome is unknown. Reload before another save.";
                return StatusCode(StatusCodes.Status502BadGateway, result);
            }
            catch (ViewDialogRequestException ex)
            {
                // An authentication failure is reported the same way as in LoadViewDialog, as
                // "401" inside an HTTP 200 envelope, and is not logged.
                if (ex.ErrorCode == "authentication-required")
                {
                    result.StatusCode = "401";
                    result.ErrorCode = ex.ErrorCode;
                    result.ErrorMessage = ex.Message;
                    return Ok(result);
                }

                _logger.LogWarning(
                    "SaveViewDialog rejected: {ErrorCode} - {Message}",
                    ex.ErrorCode,
                    ex.Message);
                // Other request errors do not count as failures of the call: the envelope says
                // "200" and the Response carries Outcome InputRejected with the error code, not
                // the message, in its ErrorMessage.
                result.StatusCode = "200";
                result.Response = new SaveViewDialogResponse
                {
                    Outcome = ViewDialogSaveOutcome.InputRejected,
                    ErrorMessage = ex.ErrorCode
                };
                return Ok(result);
            }
            catch (Exception ex)
            {
                // Here the HTTP status is a real 500, whereas LoadViewDialog keeps 200 for the
                // same case.
                result.StatusCode = "500";
                result.ErrorCode = "view-dialog-save-failed";
                _logger.LogError(ex, "SaveViewDialog failed.");
                result.ErrorMessage = "The view dialog could not be saved.";
                return StatusCode(StatusCodes.Status500InternalServerError, result);
            }
        }

        /// <summary>
        /// Maps a view name to the view class its stored definitions agree on, returning -1 when
        /// none is found or the definitions disagree; only a database error throws.
        /// </summary>
        private int ResolveRegisteredViewClassId(string viewName)
        {
            // The lookup uses the registered name produced by GetRegisteredViewName, not the name
            // the client sent.
            string registeredViewName = Communication.ViewSettings.GetRegisteredViewName(viewName);
            const string sql =
                "SELECT \"QUERY\" FROM \"GO_VIEW_DEFINITION\" WHERE \"VIEW_NAME\" = @1";
            // The name is bound as a parameter sized to its own length rather than concatenated
            // into the SQL text.
            var parameters = new System.Collections.Generic.List<System.Data.IDataParameter>
            {
                ConnectionManager.CreateParameter(
                    "@1",
                    System.Data.DbType.String,
                    registeredViewName.Length,
                    System.Data.ParameterDirection.Input,
                    "VIEW_NAME",
                    registeredViewName)
            };

            var queryResult = ConnectionManager.ReadDictionary(
                configuration.GetValue<string>("SeltavanConfiguration:ConnectionString"), sql, parameters);
            // A failed query throws instead of returning -1, so a database fault is not mistaken
            // for a view without a class.
            if (queryResult.Exception != null)
            {
                throw new InvalidOperationException("The registered view lookup failed.");
            }
            if (queryResult.Data == null || queryResult.Data.Count <= 0)
            {
                return -1;
            }

            var queryValues = new System.Collections.Generic.List<object>();
            foreach (var row in queryResult.Data)
            {
                // A row lacking a QUERY column adds null, which
                // ResolveUnanimousRegisteredViewClass rejects with -1.
                row.TryGetValue("QUERY", out var value);
                queryValues.Add(value);
            }

            return ResolveUnanimousRegisteredViewClass(
                queryValues,
                queryXml =>
                {
                    // Starts at -1 so that a definition from which ParseXmlStructure sets no class
                    // yields -1 and is rejected by the check for ids above zero.
                    int viewClassId = -1;
                    Views.ParseXmlStructure(queryXml, _seltavanResources, ref viewClassId);
                    return viewClassId;
                });
        }

        /// <summary>
        /// Returns the one class id that all query values agree on, or -1. Each value must be a
        /// non-empty byte array holding XML, which is loaded through SafeXmlReader, re-serialized
        /// and given to queryClassParser. Any bad value, parse exception, id of zero or below, or
        /// disagreement returns -1 at once. Example: rows parsing to 12 and 12 give 12; 12 then 15
        /// give -1; an empty sequence gives -1. Being static, it needs neither a controller
        /// instance nor a database.
        /// </summary>
        internal static int ResolveUnanimousRegisteredViewClass(
            System.Collections.Generic.IEnumerable<object> queryValues,
            System.Func<string, int> queryClassParser)
        {
            int? resolvedViewClassId = null;
            bool sawRow = false;
            foreach (var value in queryValues)
            {
                sawRow = true;
                // Null values, values that are not byte arrays and zero-length arrays all end the
                // search with -1, even if earlier rows agreed.
                if (!(value is byte[] queryBytes) || queryBytes.Length <= 0)
                {
                    return -1;
                }

                try
                {
                    string queryXml;
                    using (var stream = new System.IO.MemoryStream(queryBytes, writable: false))
                    {
                        var xmlDocument = PririDex.Common.Helpers.SafeXmlReader
                            .LoadXmlDocument(stream);
                        // The parser receives the XML as re-serialized by the loaded document, not
                        // the raw bytes.
                        queryXml = xmlDocument.OuterXml;
                    }

                    int rowClassId = queryClassParser(queryXml);
                    if (rowClassId <= 0 ||
                        (resolvedViewClassId.HasValue && resolvedViewClassId.Value != rowClassId))
                    {
                        return -1;
                    }

                    resolvedViewClassId = rowClassId;
                }
                catch
                {
                    return -1;
                }
            }

            // Once a row has been seen, resolvedViewClassId always holds a value, since every row
            // either returns early or sets it; in practice -1 comes from here only for an empty
            // sequence.
            return sawRow ? resolvedViewClassId ?? -1 : -1;
        }

        [HttpPost("ViewSettings")]
        public IActionResult ViewSettings(string token, string viewName)
        {
            string sError = string.Empty;

            // Same call as LinkViewSettings except that the fifth argument is false.
            string jsonTree = Communication.ViewSettings.ExtractViewSettings(configuration, token, viewName,-1,false, ref sError, false);
            if (!string.IsNullOrWhiteSpace(sError))
            {
                return BadRequest(sError);
            }

            return Ok(jsonTree);
        }

    }
}
