/*
 * Exposes five POST endpoints that relay shift-plan requests to a connected client over the XML
 * channel in ClientCom and return the answer as a SeltavanApiResponse. Every action follows the
 * same path. It rejects a blank token and validates the token through ClientCom.CheckToken. It
 * then wraps the request as Base64-encoded JSON inside an XML element named after a
 * COMMUNICATION_TAG and sends it with HandleXMLDocument, retrying once with different arguments if
 * the reply is the literal "</NOCLIENT>". The reply's root element, expected to carry the same
 * tag, is decoded back from Base64 JSON into the typed response.
 */
using Microsoft.AspNetCore.Mvc;
using PririDex.Common.Enum;
using PririDex.Common.Objects;
using PririDex.Common.Requests;
using PririDex.Server.WebApi.Communication;
using System.Text;
using System.Text.Json;
using System.Xml;
using PririDex.Common.Serialization;

namespace PririDex.Server.WebApi.Controllers
{
    /// <summary>
    /// The route template takes the class name without its Controller suffix, so the actions answer
    /// at Schichtplaner/GetPlanData, Schichtplaner/GetAbweichungen and so on.
    /// </summary>
    [ApiController]
    [Route("[controller]")]
    public class SchichtplanerController: ControllerBase
    {
        /// <summary>
        /// Passed unchanged to CheckToken and to every HandleXMLDocument call; the controller reads
        /// nothing from it directly.
        /// </summary>
        private readonly Microsoft.Extensions.Configuration.IConfiguration _configuration;

        public SchichtplanerController(Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Every path this action handles itself returns HTTP 200, and the real outcome is in the
        /// body's StatusCode. Cancellation is the exception: ThrowIfCancellationRequested raises
        /// OperationCanceledException, and because these checks sit outside the try block it
        /// escapes to the framework instead of becoming an ErrorMessage.
        /// </summary>
        [HttpPost("GetPlanData")]
        public async Task<IActionResult> GetPlanData(
            [FromBody] SchichtplanDataRequest request,
            CancellationToken ct)
        {
            // Starts pessimistic: every early return and every caught exception leaves StatusCode
            // at "400", so only reaching the end of the try block marks success.
            var result = new SeltavanApiResponse<SchichtplanDataResponse>
            {
                StatusCode = "400"
            };

            // Null, empty and whitespace-only tokens are turned away here, before any call into
            // ClientCom is made.
            if (string.IsNullOrWhiteSpace(request.Token))
            {
                result.ErrorMessage = "Invalid Token.";
                result.Response = null;
                return Ok(result);
            }

            ct.ThrowIfCancellationRequested();

            string error = string.Empty;
            // CheckToken reports failure only through the ref string; any non-blank text left
            // there ends the request with that text as ErrorMessage and status "400".
            ClientCom.CheckToken(_configuration, request.Token, ref error);
            if (!string.IsNullOrWhiteSpace(error))
            {
                result.ErrorMessage = error;
                return Ok(result);
            }

            ct.ThrowIfCancellationRequested();

            // Options from one GetOptions call serialize the outgoing request and deserialize the
            // reply, so both directions use the same JSON settings.
            var options = StandardSerializerOptions.GetOptions();

            StringBuilder sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>");
            sb.Append("<SCHICHTPLANERDATA>");
            // The request is encoded in three steps: JSON, then UTF-8 bytes, then Base64. For
            // example, the JSON {} becomes the bytes 7B 7D and then e30=. Base64 output uses only
            // letters, digits, '+', '/' and '=', so the payload is plain ASCII and the declared
            // iso-8859-1 encoding does not change it.
            sb.Append(HelpFunctions.XmlEscape(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request, options)))));
            sb.Append("</SCHICHTPLANERDATA>");

            var response = Communication.ClientCom.HandleXMLDocument(
                log4net.LogManager.GetLogger("HandleXMLDocument"),
                _configuration,
                sb.ToString(),
                request.Token ?? "EMPTY",
                string.Empty,
                hub: null,
                ref error
            );

            // A reply that is exactly "</NOCLIENT>" triggers one second attempt with the same XML,
            // passing " /DUMMY", "FALSE" and 30 where the first call had other arguments. Whatever
            // that attempt returns is parsed without further retries. Both calls write into the
            // same ref error variable.
            if (response == "</NOCLIENT>")
            {
                response = Communication.ClientCom.HandleXMLDocument(
                    log4net.LogManager.GetLogger("HandleXMLDocument"),
                    _configuration,
                    sb.ToString(),
                    request.Token ?? "EMPTY",
                    " /DUMMY",
                    string.Empty,
                    "FALSE",
                    ref error,
                    30
                );
            }

            // Sits outside the try block, so a cancellation noticed after the exchange propagates
            // rather than being reported as "Error: ...".
            ct.ThrowIfCancellationRequested();

            try
            {
                var xmldoc = new XmlDocument();
                // Malformed XML, bad Base64 or invalid JSON all throw inside this block and land
                // in the catch, leaving StatusCode at "400".
                xmldoc.LoadXml(response);
                // nameof yields "SCHICHTPLANERDATA", which ToUpper leaves unchanged, giving the
                // XPath "/SCHICHTPLANERDATA". It matches only when the document element has
                // exactly that name, because XPath names are case-sensitive.
                var schichtplanerDataNode = xmldoc.SelectSingleNode($"/{nameof(COMMUNICATION_TAG.SCHICHTPLANERDATA).ToUpper()}");

                if (schichtplanerDataNode != null)
                {
                    // The root's InnerXml is taken as the Base64 text, reversing the request
                    // encoding: decode the Base64, read the bytes as UTF-8, then parse the JSON.
                    var deserialized = JsonSerializer.Deserialize<SchichtplanDataResponse>(Encoding.UTF8.GetString(Convert.FromBase64String(schichtplanerDataNode.InnerXml)), options);
                    if (deserialized != null)
                    {
                        result.Response = deserialized;
                        result.ErrorMessage = null;
                    }
                }
                // Reached whenever nothing threw, even if the root tag differed or the JSON was
                // the literal null. In those cases StatusCode becomes "200" while Response stays
                // null and ErrorMessage is left as constructed.
                result.StatusCode = "200";
            }
            catch (Exception ex)
            {
                // Only the exception message is returned; Response is never assigned on this path
                // and StatusCode remains "400".
                result.ErrorMessage = "Error: " + ex.Message;
            }

            return Ok(result);
        }

        /// <summary>
        /// Same flow as GetPlanData, with a different request type, response type and XML tag. Here
        /// the tag comes from nameof without ToUpper, so its exact casing in COMMUNICATION_TAG is
        /// what is sent and what the reply root must match.
        /// </summary>
        [HttpPost("GetAbweichungen")]
        public async Task<IActionResult> GetAbweichungen(
            [FromBody] SchichtplanAbwRequest request,
            CancellationToken ct)
        {
            var result = new SeltavanApiResponse<SchichtplanAbwResponse>
            {
                StatusCode = "400"
            };

            if (string.IsNullOrWhiteSpace(request.Token))
            {
                result.ErrorMessage = "Invalid Token.";
                result.Response = null;
                return Ok(result);
            }

            ct.ThrowIfCancellationRequested();

            string error = string.Empty;
            ClientCom.CheckToken(_configuration, request.Token, ref error);
            if (!string.IsNullOrWhiteSpace(error))
            {
                result.ErrorMessage = error;
                return Ok(result);
            }

            ct.ThrowIfCancellationRequested();

            var options = StandardSerializerOptions.GetOptions();

            StringBuilder sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>");
            // Opening and closing tags use the same name, and the reply is later looked up under
            // that same name.
            sb.Append($"<{nameof(COMMUNICATION_TAG.SchichtplanAbweichung)}>");
            sb.Append(HelpFunctions.XmlEscape(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request, options)))));
            sb.Append($"</{nameof(COMMUNICATION_TAG.SchichtplanAbweichung)}>");

            var response = Communication.ClientCom.HandleXMLDocument(
                log4net.LogManager.GetLogger("HandleXMLDocument"),
                _configuration,
                sb.ToString(),
                request.Token ?? "EMPTY",
                string.Empty,
                hub: null,
                ref error
            );

            // Only one retry is made. If the second reply is again "</NOCLIENT>", LoadXml rejects
            // it as an end tag without a start tag, and the catch reports the error with status
            // "400".
            if (response == "</NOCLIENT>")
            {
                response = Communication.ClientCom.HandleXMLDocument(
                    log4net.LogManager.GetLogger("HandleXMLDocument"),
                    _configuration,
                    sb.ToString(),
                    request.Token ?? "EMPTY",
                    " /DUMMY",
                    string.Empty,
                    "FALSE",
                    ref error,
                    30
                );
            }

            ct.ThrowIfCancellationRequested();

            try
            {
                var xmldoc = new XmlDocument();
                xmldoc.LoadXml(response);
                var abwNode = xmldoc.SelectSingleNode($"/{nameof(COMMUNICATION_TAG.SchichtplanAbweichung)}");

                if (abwNode != null)
                {
                    // Produces SchichtplanAbwResponse, the same type GetAbweichungenRange returns,
                    // although the two actions read different root tags.
                    var deserialized = JsonSerializer.Deserialize<SchichtplanAbwResponse>(Encoding.UTF8.GetString(Convert.FromBase64String(abwNode.InnerXml)), options);
                    if (deserialized != null)
                    {
                        result.Response = deserialized;
                        result.ErrorMessage = null;
                    }
                }
                result.StatusCode = "200";
            }
            catch (Exception ex)
            {
                result.ErrorMessage = "Error: " + ex.Message;
            }

            return Ok(result);
        }

        /// <summary>
        /// Relays under the SchichtplanGetSchichtarten tag. A reply whose root element has any
        /// other name still yields StatusCode "200", but with a null Response.
        /// </summary>
        [HttpPost("GetSchichtarten")]
        public async Task<IActionResult> GetSchichtarten(
            [FromBody] SchichtplanSchichtartRequest request,
            CancellationToken ct)
        {
            var result = new SeltavanApiResponse<SchichtplanSchichtartResponse>
            {
                StatusCode = "400"
            };

            if (string.IsNullOrWhiteSpace(request.Token))
            {
                result.ErrorMessage = "Invalid Token.";
                result.Response = null;
                return Ok(result);
            }

            ct.ThrowIfCancellationRequested();

            string error = string.Empty;
            ClientCom.CheckToken(_configuration, request.Token, ref error);
            if (!string.IsNullOrWhiteSpace(error))
            {
                result.ErrorMessage = error;
                return Ok(result);
            }

            ct.ThrowIfCancellationRequested();

            var options = StandardSerializerOptions.GetOptions();

            StringBuilder sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>");
            sb.Append($"<{nameof(COMMUNICATION_TAG.SchichtplanGetSchichtarten)}>");
            // The request object is serialized as a whole with the shared options, so whatever
            // properties those options write reach the client inside the Base64 text.
            sb.Append(HelpFunctions.XmlEscape(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request, options)))));
            sb.Append($"</{nameof(COMMUNICATION_TAG.SchichtplanGetSchichtarten)}>");

            var response = Communication.ClientCom.HandleXMLDocument(
                log4net.LogManager.GetLogger("HandleXMLDocument"),
                _configuration,
                sb.ToString(),
                request.Token ?? "EMPTY",
                string.Empty,
                hub: null,
                ref error
            );

            if (response == "</NOCLIENT>")
            {
                response = Communication.ClientCom.HandleXMLDocument(
                    log4net.LogManager.GetLogger("HandleXMLDocument"),
                    _configuration,
                    sb.ToString(),
                    request.Token ?? "EMPTY",
                    " /DUMMY",
                    string.Empty,
                    "FALSE",
                    ref error,
                    30
                );
            }

            ct.ThrowIfCancellationRequested();

            try
            {
                var xmldoc = new XmlDocument();
                xmldoc.LoadXml(response);
                // The leading slash anchors the XPath at the document root, so a matching element
                // nested deeper in the reply is not found.
                var schichtartenNode = xmldoc.SelectSingleNode($"/{nameof(COMMUNICATION_TAG.SchichtplanGetSchichtarten)}");

                if (schichtartenNode != null)
                {
                    var deserialized = JsonSerializer.Deserialize<SchichtplanSchichtartResponse>(Encoding.UTF8.GetString(Convert.FromBase64String(schichtartenNode.InnerXml)), options);
                    if (deserialized != null)
                    {
                        result.Response = deserialized;
                        result.ErrorMessage = null;
                    }
                }
                result.StatusCode = "200";
            }
            catch (Exception ex)
            {
                result.ErrorMessage = "Error: " + ex.Message;
            }

            return Ok(result);
        }

        /// <summary>
        /// Asks the client to change a shift, using the same exchange as the read actions. On the
        /// "&lt;/NOCLIENT&gt;" fallback, the identical change payload is sent a second time.
        /// </summary>
        [HttpPost("ChangeSchicht")]
        public async Task<IActionResult> ChangeSchicht(
            [FromBody] SchichtplanChangeRequest request,
            CancellationToken ct)
        {
            var result = new SeltavanApiResponse<SchichtplanChangeResponse>
            {
                StatusCode = "400"
            };

            if (string.IsNullOrWhiteSpace(request.Token))
            {
                result.ErrorMessage = "Invalid Token.";
                result.Response = null;
                return Ok(result);
            }

            ct.ThrowIfCancellationRequested();

            string error = string.Empty;
            ClientCom.CheckToken(_configuration, request.Token, ref error);
            if (!string.IsNullOrWhiteSpace(error))
            {
                result.ErrorMessage = error;
                return Ok(result);
            }

            ct.ThrowIfCancellationRequested();

            var options = StandardSerializerOptions.GetOptions();

            StringBuilder sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>");
            // The SchichtplanChangeSchicht tag is used both to send the request and to find the
            // reply root, so both sides must agree on it.
            sb.Append($"<{nameof(COMMUNICATION_TAG.SchichtplanChangeSchicht)}>");
            sb.Append(HelpFunctions.XmlEscape(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request, options)))));
            sb.Append($"</{nameof(COMMUNICATION_TAG.SchichtplanChangeSchicht)}>");

            var response = Communication.ClientCom.HandleXMLDocument(
                log4net.LogManager.GetLogger("HandleXMLDocument"),
                _configuration,
                sb.ToString(),
                request.Token ?? "EMPTY",
                string.Empty,
                hub: null,
                ref error
            );

            if (response == "</NOCLIENT>")
            {
                response = Communication.ClientCom.HandleXMLDocument(
                    log4net.LogManager.GetLogger("HandleXMLDocument"),
                    _configuration,
                    sb.ToString(),
                    request.Token ?? "EMPTY",
                    " /DUMMY",
                    string.Empty,
                    "FALSE",
                    ref error,
                    30
                );
            }

            ct.ThrowIfCancellationRequested();

            try
            {
                var xmldoc = new XmlDocument();
                xmldoc.LoadXml(response);
                var changeSchichtNode = xmldoc.SelectSingleNode($"/{nameof(COMMUNICATION_TAG.SchichtplanChangeSchicht)}");

                if (changeSchichtNode != null)
                {
                    // Decodes into SchichtplanChangeResponse. A reply whose JSON is null leaves
                    // Response null even though StatusCode is set to "200" afterwards.
                    var deserialized = JsonSerializer.Deserialize<SchichtplanChangeResponse>(Encoding.UTF8.GetString(Convert.FromBase64String(changeSchichtNode.InnerXml)), options);
                    if (deserialized != null)
                    {
                        result.Response = deserialized;
                        result.ErrorMessage = null;
                    }
                }
                result.StatusCode = "200";
            }
            catch (Exception ex)
            {
                result.ErrorMessage = "Error: " + ex.Message;
            }

            return Ok(result);
        }

        /// <summary>
        /// Same relay as GetAbweichungen, but it sends a SchichtplanAbwRangeRequest under the
        /// SchichtplanAbweichungRange tag. It still returns the same SchichtplanAbwResponse type.
        /// </summary>
        [HttpPost("GetAbweichungenRange")]
        public async Task<IActionResult> GetAbweichungenRange(
            [FromBody] SchichtplanAbwRangeRequest request,
            CancellationToken ct)
        {
            var result = new SeltavanApiResponse<SchichtplanAbwResponse>
            {
                StatusCode = "400"
            };

            if (string.IsNullOrWhiteSpace(request.Token))
            {
                result.ErrorMessage = "Invalid Token.";
                result.Response = null;
                return Ok(result);
            }

            ct.ThrowIfCancellationRequested();

            string error = string.Empty;
            ClientCom.CheckToken(_configuration, request.Token, ref error);
            if (!string.IsNullOrWhiteSpace(error))
            {
                result.ErrorMessage = error;
                return Ok(result);
            }

            ct.ThrowIfCancellationRequested();

            var options = StandardSerializerOptions.GetOptions();

            StringBuilder sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>");
            sb.Append($"<{nameof(COMMUNICATION_TAG.SchichtplanAbweichungRange)}>");
            sb.Append(HelpFunctions.XmlEscape(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request, options)))));
            sb.Append($"</{nameof(COMMUNICATION_TAG.SchichtplanAbweichungRange)}>");

            var response = Communication.ClientCom.HandleXMLDocument(
                log4net.LogManager.GetLogger("HandleXMLDocument"),
                _configuration,
                sb.ToString(),
                request.Token ?? "EMPTY",
                string.Empty,
                hub: null,
                ref error
            );

            if (response == "</NOCLIENT>")
            {
                // The fallback reuses the XML built above unchanged; only the call arguments
                // differ from the first attempt.
                response = Communication.ClientCom.HandleXMLDocument(
                    log4net.LogManager.GetLogger("HandleXMLDocument"),
                    _configuration,
                    sb.ToString(),
                    request.Token ?? "EMPTY",
                    " /DUMMY",
                    string.Empty,
                    "FALSE",
                    ref error,
                    30
                );
            }

            ct.ThrowIfCancellationRequested();

            try
            {
                var xmldoc = new XmlDocument();
                xmldoc.LoadXml(response);
                // The reply must use SchichtplanAbweichungRange as its root. A reply rooted in
                // SchichtplanAbweichung is not found here and gives status "200" with a null
                // Response.
                var abwRangeNode = xmldoc.SelectSingleNode($"/{nameof(COMMUNICATION_TAG.SchichtplanAbweichungRange)}");

                if (abwRangeNode != null)
                {
                    var deserialized = JsonSerializer.Deserialize<SchichtplanAbwResponse>(Encoding.UTF8.GetString(Convert.FromBase64String(abwRangeNode.InnerXml)), options);
                    if (deserialized != null)
                    {
                        result.Response = deserialized;
                        result.ErrorMessage = null;
                    }
                }
                result.StatusCode = "200";
            }
            catch (Exception ex)
            {
                result.ErrorMessage = "Error: " + ex.Message;
            }

            // Success and failure both return HTTP 200, so callers must check StatusCode and
            // ErrorMessage in the body.
            return Ok(result);
        }
    }
}
