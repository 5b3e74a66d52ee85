/*
 * Serves a client application over HTTP with version and update info, token-checked data model,
 * lookup, language, option and parameter payloads, menus, audit-trail checks, tree-order updates,
 * map coordinates and icon or image files. Most endpoints first call ClientCom.CheckToken and
 * treat any non-empty message it writes back as a failed check. Most wrap their answer in
 * SeltavanApiResponse with a string StatusCode and send it through Ok, so the HTTP status is 200
 * even when the body says "400". Several endpoints send an XML request through
 * ClientCom.HandleXMLDocument and read a Base64-encoded JSON payload back out of the XML reply.
 * StaticSeltavanResourcesService holds state shared by every request: the class manager, language
 * and lookup managers, and per-user menu and parameter caches. Menu endpoints compare the client's
 * version with ClientCom.CreateMenuHash, and icon endpoints keep converted or copied files in a
 * resize directory on disk.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using PririDex.Common.Dialog;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using System.Text;
using System.Xml;
using System.Text.Json;

using PririDex.Server.WebApi.Services;
using PririDex.Common.Geo;
using PririDex.Common.Requests;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Grid;
using PririDex.Common.Objects.Language;
using PririDex.Common.Objects.LinkList;
using PririDex.Common.Objects.Menu;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Constants;
using PririDex.Common.Serialization;
using PririDex.Common.Models.DisplaySettings;
using PririDex.Server.WebApi.Communication;
using PririDex.Server.WebApi.Controllers;
using PririDex.Server.WebApi.Hubs;
using PririDex.Server.Helpers;

namespace PririDex.Server.WebApi.Controllers
{
    /// <summary>
    /// [ApiController] lets the framework infer binding sources and reject invalid request models
    /// with 400 before an action runs. Because the class route is "/", each action route is used as
    /// written: "[controller]" becomes "Datamodel", giving paths such as "Datamodel/Ping", while
    /// routes like "GetUpdate" and "GetLonLat" sit at the site root.
    /// </summary>
    [ApiController]
    [Route("/")]
    public class DatamodelController : ControllerBase
    {
        #region Constructor + Member

        /// <summary>
        /// Configuration source for "SeltavanConfiguration:ConnectionString", the installer setting
        /// and the icon paths. It is also passed on to ClientCom, DatamodelService, Messages and
        /// Views.
        /// </summary>
        private readonly IConfiguration _iConfiguration;
        /// <summary>
        /// Shared resource service holding the class manager, language, lookup, profile-card and
        /// menu managers, and dictionaries keyed by login or "login-profile". Writes to its
        /// dictionaries here affect every later request. It is only assigned in the constructor.
        /// </summary>
        private StaticSeltavanResourcesService _seltavanResources;
        /// <summary>
        /// SignalR hub context, passed to HandleXMLDocument by the menu and parameter endpoints.
        /// Ping, PrepareAuditTrail and SetOptions pass hub: null instead.
        /// </summary>
        private readonly IHubContext<IXVONIXClientHub> _hubContext;
        /// <summary>
        /// Logger named "DatamodelController". Calls to HandleXMLDocument get their own logger
        /// named "HandleXMLDocument", fetched again on each call.
        /// </summary>
        private readonly log4net.ILog _logger;                // Logger
        /// <summary>
        /// The only column that UpdateTreeIndex may write. BuildTreeIndexUpdateSql compares against
        /// it case-insensitively, and it is also the column name put into the generated SQL.
        /// </summary>
        private const string TreeIndexColumn = "GO_ROWORDER";

        /// <summary>
        /// Static, so one cache is shared by all controller instances and therefore by all
        /// requests. It gets a UTC clock, and GetVersions hands it ReadVersionSettings as the way
        /// to read fresh values.
        /// </summary>
        private static readonly VersionSettingsCache VersionsCache = new VersionSettingsCache(() => DateTime.UtcNow);

        /// <summary>
        /// Constructor
        /// </summary>
        public DatamodelController(IConfiguration iConfig, StaticSeltavanResourcesService seltavanResources, IHubContext<IXVONIXClientHub> ixvonixClientHub)
        {
            _iConfiguration = iConfig;
            _seltavanResources = seltavanResources;
            _hubContext = ixvonixClientHub;
            // The logger is fetched by name rather than by type, so log configuration must target
            // the name "DatamodelController".
            _logger = log4net.LogManager.GetLogger("DatamodelController");
        }

        #endregion

        #region Update

        /// <summary>
        /// Reports the server version and, when an installer is configured, a download URL. The
        /// configured installer value only switches the URL on; the file name in the URL is fixed.
        /// The version is escaped for the query string, so "1.2 beta" becomes
        /// "?version=1.2%20beta". An empty or missing setting gives an empty VersionPath.
        /// </summary>
        [HttpGet("GetUpdate")]
        public IActionResult GetUpdate()
        {
            var exePath = _iConfiguration["SeltavanConfiguration:MauiInstaller"] ?? string.Empty;
            var result = new UpdateResponse
            {
                CurrentVersion = PririDex.Common.Constants.Version.Value,
                VersionPath = string.IsNullOrWhiteSpace(exePath)
                    ? string.Empty
                    : PublicRequestInfo.GetPublicUrl(Request, "/download/PririDex.ClientMaui.exe")
                      + "?version=" + Uri.EscapeDataString(PririDex.Common.Constants.Version.Value)
            };

            return Ok(result);
        }

        /// <summary>
        /// Liefert die aktuelle Versionierung zurueck 
        /// </summary>
        [HttpGet("GetVersionNumber")]
        public IActionResult GetVersionNumber(string? token)
        {
            // The token is optional here. A blank token skips the check and returns the version. A
            // token that fails the check still gets HTTP 200, with the literal body
            // "INVALIDTOKEN", so clients must compare the body text.
            if (!string.IsNullOrWhiteSpace(token))
            {
                string sMessage = String.Empty;
                ClientCom.CheckToken(_iConfiguration, token, ref sMessage);
                if (!string.IsNullOrWhiteSpace(sMessage))
                {
                    return Ok("INVALIDTOKEN");
                }
            }

            return Ok(PririDex.Common.Constants.Version.Value);
        }

        /// <summary>
        /// Liefert die aktuelle Versionierung zurueck 
        /// </summary>
        [HttpGet("GetVersions")]
        public IActionResult GetVersions()
        {
            // The reply is the server version, "|", then the cached settings string, in which each
            // row found adds its value plus "|". For example, server "5.1" with CurrentVersion
            // "5.0" and no TestVersion row gives "5.1|5.0|". A missing row shifts the positions of
            // the values after it.
            return Ok(PririDex.Common.Constants.Version.Value + "|" + VersionsCache.Get(ReadVersionSettings));
        }

        // Prüfversionierung, App-/Test-Version-Zeilen aus der DB. Über den Cache genutzt, da jeder Client sie abfragt.
        private (string Value, bool Valid) ReadVersionSettings()
        {
            // Reads the CurrentVersion and TestVersion values, in that order, and returns them
            // concatenated with a Valid flag. The key is inserted into the SQL text, but it only
            // ever comes from the fixed two-element array.
            string result = String.Empty;
            bool valid = true;
            var keys = new[] { "CurrentVersion", "TestVersion" };
            foreach (var key in keys)
            {
                try
                {
                    // Looks up the setting for application "IXVONIXClient", section "WEB" and the
                    // given key. The row's class must be the class named "S_Parameter".
                    string command = "SELECT \"GO_VALUE\" FROM \"TN_SYSTEM_SETTINGS\" WHERE \"GO_APPLICATION\" = 'IXVONIXClient' AND \"GO_SECTION\" = 'WEB' AND \"GO_KEY\" = '" + key + "' AND \"CLASS_ID\" IN (SELECT \"CLASS_ID\" FROM \"TDM_CLASS\" WHERE \"CLASS_NAME\" = 'S_Parameter')";
                    var dr = ConnectionManager.ReadDictionary(_iConfiguration.GetValue<string>("SeltavanConfiguration:ConnectionString"), command);
                    // A database error marks the whole result as not valid but still moves on to
                    // the next key, so a partial value string can come back with Valid false.
                    if (dr.Exception != null)
                    {
                        valid = false;
                        continue;
                    }

                    // Only the first row is used. A key with no rows contributes nothing, not even
                    // its separator.
                    if (dr.Data != null && dr.Data.Count > 0)
                    {
                        result += dr.Data[0]["GO_VALUE"].ToString() + "|";
                    }
                }
                catch
                {
                    // Any exception, such as a missing connection string or no GO_VALUE column in
                    // the row, also clears Valid without stopping the loop.
                    valid = false;
                }
            }
            // Valid is true only if neither key hit an error. An empty value string with Valid
            // true means both reads worked but found no rows.
            return (result, valid);
        }

        // Neues Datenmodell von der Datenbank holen 
        [HttpPost("UpdateDatamodel")]
        public IActionResult UpdateDatamodel(string token)
        {
            // Rebuilds the shared data model for every user of this process, not only the caller.
            // A failed token check returns 400 with the checker's message.
            try
            {
                string sMessage = String.Empty;
                ClientCom.CheckToken(_iConfiguration, token, ref sMessage);
                if (!string.IsNullOrWhiteSpace(sMessage))
                {
                    return BadRequest(sMessage);
                }
                // UpdateData(true) swaps or refreshes the data held by the shared resource
                // service. Requests running at the same time read from the same service object.
                _seltavanResources.UpdateData(true);
                // Forces a full garbage collection and then waits for pending finalizers. The
                // request does not finish until both are done.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                return Ok("OK");
            }
            catch (Exception ex)
            {
                // Any exception, whether from the token check or the reload, becomes 400 with the
                // same "Authentifizierung nicht erfolgreich" prefix followed by the exception
                // message.
                return BadRequest("Authentifizierung nicht erfolgreich: " + ex.Message);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Checks the round trip through HandleXMLDocument. The body status stays "400" unless the
        /// reply's root element is ACK, and a failed token check is returned in the body with HTTP
        /// 200.
        /// </summary>
        [HttpPost("[controller]/Ping")]
        public IActionResult Ping(PingRequest request)
        {
            SeltavanApiResponse<PingResponse> result = new() { StatusCode = "400" };

            try
            {
                string sMessage = String.Empty;
                ClientCom.CheckToken(_iConfiguration, request.Token ?? "EMPTY", ref sMessage);

                if (!String.IsNullOrEmpty(sMessage))
                {
                    result.ErrorMessage = sMessage;
                    return Ok(result);
                }

                // Hole die Daten von CALMELOR 
                StringBuilder requestDoc = new StringBuilder();
                // The request is an empty PING element behind an iso-8859-1 XML declaration.
                requestDoc.Append("<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>");
                requestDoc.Append("<PING>");
                requestDoc.Append("</PING>");

                // The first attempt uses the overload with an empty extra argument and no hub.
                string xmlResp = ClientCom.HandleXMLDocument(log4net.LogManager.GetLogger("HandleXMLDocument"), _iConfiguration, requestDoc.ToString(),
                    request.Token ?? "EMPTY", String.Empty, hub: null, ref sMessage);

                // The reply "</NOCLIENT>" is the only case that triggers a second attempt, through
                // the overload that takes " /DUMMY", "", "FALSE" and 30. Any other reply,
                // including an empty one, is used as it is.
                if (xmlResp == "</NOCLIENT>")
                {
                    if (this._logger.IsErrorEnabled) this._logger.Error("SetOptions No Client: " + xmlResp);
                    xmlResp = ClientCom.HandleXMLDocument(log4net.LogManager.GetLogger("HandleXMLDocument"), _iConfiguration, requestDoc.ToString(),
                        request.Token ?? "EMPTY", " /DUMMY", "", "FALSE", ref sMessage, 30);
                }

                // LoadXml throws on text that is not well-formed XML, and the outer catch turns
                // that into ErrorMessage. The XPath "/ACK" matches only when ACK is the root
                // element.
                if (!String.IsNullOrEmpty(xmlResp))
                {
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.LoadXml(xmlResp);
                    XmlNode? node = xmlDocument.SelectSingleNode("/ACK");
                    if (node != null)
                    {
                        result.Response = new PingResponse() { Request=request };
                        result.StatusCode = "200";

                    }
                    else result.ErrorMessage = "Keine Rückmeldung.";
                }
                else result.ErrorMessage = "Keine Rückmeldung.";

            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
            }

            return Ok(result);

        }

        /// <summary>
        /// Liefert alle Datenbanken import 
        /// </summary>
        [HttpPost("[controller]/GetDatabases")]
        public IActionResult GetDatabases(DatabaseRequest request)
        {

            // Lists the shared databases that have no connection string of their own, ordered by
            // GO_DBNAME. This endpoint performs no token check.
            SeltavanApiResponse<DatabaseResponse> result = new SeltavanApiResponse<DatabaseResponse>() { StatusCode = "400" };

            try
            {
                var connType = ConnectionManager.GetProvider();
                string sCommand = "select C.GO_DBNAME, S.CN_VIEW_NAME FROM TN_DB_SETTINGS S, TN_DATABASESHARE C WHERE S.OBJECT_ID = C.OBJECT_ID AND C.GO_CONNECTIONSTRING is null ORDER BY C.GO_DBNAME";
                var dr = ConnectionManager.ReadDictionary(_iConfiguration.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? "", sCommand);
                // Only Data decides success, and dr.Exception is not read. Any non-null Data, even
                // with zero rows, yields status "200" and a list that may be empty.
                if (dr != null && dr.Data != null)
                {
                    result.Response = new DatabaseResponse() { Databases = new List<string>() };
                    result.StatusCode = "200";
                    for (int iIndex = 0; iIndex < dr.Data.Count; iIndex++)
                    {
                        // Each row becomes "DBNAME|VIEWNAME", so a row with "MAIN" and "Main view"
                        // gives "MAIN|Main view". Rows lacking either column are skipped.
                        if (dr.Data[iIndex].ContainsKey("GO_DBNAME") && dr.Data[iIndex].ContainsKey("CN_VIEW_NAME"))
                        {
                            string sEntry = dr.Data[iIndex]["GO_DBNAME"].ToString() ?? string.Empty;
                            sEntry += "|";
                            sEntry += dr.Data[iIndex]["CN_VIEW_NAME"].ToString() ?? string.Empty;
                            result.Response.Databases.Add(sEntry);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
            }
            return Ok(result);
        }

        /// <summary>
        /// Liefert Informationen zu der Verbindung und Datenbank 
        /// </summary>
        [HttpPost("[controller]/GetDbInfo")]
        public IActionResult GetDbInfo(DbInfoRequest request)
        {
            // The token check runs before the try block, so only exceptions from the database info
            // step are caught and turned into ErrorMessage.
            SeltavanApiResponse<DbInfoResponse> result = new SeltavanApiResponse<DbInfoResponse>() { StatusCode = "400" };

            string sMessage = String.Empty;
            ClientCom.CheckToken(_iConfiguration, request.Token ?? "EMPTY", ref sMessage);

            if (!String.IsNullOrWhiteSpace(sMessage))
            {
                result.ErrorMessage = sMessage;
                return Ok(result);
            }

            try
            {
                result.Response = new DbInfoResponse() { Request = request };
                // The database info is written into the echoed request object, not onto the
                // response itself. Server version and build date then overwrite whatever GetDbInfo
                // returned in those two fields.
                result.Response.Request.DbInfo = ConnectionManager.GetDbInfo(_iConfiguration.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? "");
                if (result.Response.Request.DbInfo != null)
                {
                    result.Response.Request.DbInfo.ServerVersion = PririDex.Common.Constants.Version.Value;
                    result.Response.Request.DbInfo.BuildDate = PririDex.Common.Constants.Version.BuildDate;
                }
                // The status is "200" even when GetDbInfo returned null; in that case the client
                // sees a null DbInfo.
                result.StatusCode = "200";
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
            }

            return Ok(result);
        }

        /// <summary>
        /// After the token check, DatamodelService.GetOptions receives the result already set to
        /// "400". Whatever result it returns is sent back.
        /// </summary>
        [HttpPost("[controller]/GetOptions")]
        public async Task<IActionResult> GetOptions(OptionsRequest request)
        {
            SeltavanApiResponse<OptionsResponse> result = new SeltavanApiResponse<OptionsResponse>() { StatusCode = "400" };

            string sMessage = String.Empty;
            ClientCom.CheckToken(_iConfiguration, request.Token ?? "EMPTY", ref sMessage);

            if (!String.IsNullOrWhiteSpace(sMessage))
            {
                result.ErrorMessage = sMessage;
                return Ok(result);
            }

            result = await PririDex.Server.WebApi.Services.DatamodelService.GetOptions(result, request, _iConfiguration, _logger);

            return Ok(result);
        }

        /// <summary>
        /// Reports whether the object named by ClassId and ObjectId has entries in the table of
        /// class "Logeintrag". The response starts out as "200" with HasAuditTrail false, and each
        /// later failure path sets it back to "400".
        /// </summary>
        [HttpPost("[controller]/HasAuditTrail")]
        public IActionResult HasAuditTrail(HasAuditTrailRequest request)
        {
            SeltavanApiResponse<HasAuditTrailResponse> result = new SeltavanApiResponse<HasAuditTrailResponse>() { StatusCode = "400" };

            string sMessage = String.Empty;
            ClientCom.CheckToken(_iConfiguration, request.Token ?? "EMPTY", ref sMessage);

            if (!String.IsNullOrWhiteSpace(sMessage))
            {
                result.ErrorMessage = sMessage;
                return Ok(result);
            }

            try
            {
                result.Response = new HasAuditTrailResponse() { HasAuditTrail = false, Request = request };
                result.StatusCode = "200";

                try
                {
                    var connType = ConnectionManager.GetProvider();

                    // Both classes are looked up by name in the shared class manager. Each missing
                    // one adds its own line to sMessage, so a client can see that both are missing
                    // at once.
                    PririDex.Common.Objects.Seltavan.Class? sClass = _seltavanResources.ClassManager.GetClassByClassName("Logeintrag");
                    PririDex.Common.Objects.Seltavan.Class? aClass = _seltavanResources.ClassManager.GetClassByClassName("AuditTrail");

                    if (sClass == null)
                    {
                        sMessage += "Klasse 'Logeintrag' konnte nicht gefunden werden." + Environment.NewLine;
                    }

                    if (aClass == null)
                    {
                        sMessage += "Klasse 'AuditTrail' konnte nicht gefunden werden." + Environment.NewLine;
                    }

                    // sMessage is empty at this point because the token check passed, so only a
                    // missing class leads here. The class "AuditTrail" must exist even though only
                    // the Logeintrag table is queried.
                    if (!String.IsNullOrWhiteSpace(sMessage) || sClass == null || aClass == null)
                    {
                        result.ErrorMessage = sMessage;
                        result.StatusCode = "400";
                        return Ok(result);
                    }

                    // A request without both ids leaves the answer at "200" with HasAuditTrail
                    // false.
                    if (request != null && request.ClassId != null && request.ObjectId != null)
                    {
                        // The table name comes from class metadata and is quoted. Both ids are
                        // bound as Int32 parameters matched against CN_CLASS_ID1 and CN_OBJECT_ID.
                        string sCommand = "SELECT \"CLASS_ID\", \"OBJECT_ID\" FROM " + ConnectionManager.QuoteIdentifier(sClass.TableName) + " WHERE \"CN_CLASS_ID1\" = @P1 AND \"CN_OBJECT_ID\" = @P2";
                        List<IDataParameter> paramsList = new()
                        {
                            ConnectionManager.CreateParameter("@P1", DbType.Int32, 10, ParameterDirection.Input, "CN_CLASS_ID1", request.ClassId),
                            ConnectionManager.CreateParameter("@P2", DbType.Int32, 10, ParameterDirection.Input, "CN_OBJECT_ID", request.ObjectId)
                        };
                        var dr = ConnectionManager.ReadDictionary(_iConfiguration.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? "", sCommand, paramsList);
                        // Any returned row sets HasAuditTrail to true. An empty result leaves it
                        // false.
                        if (dr != null && dr.Exception == null)
                        {
                            if (dr.Data != null && dr.Data.Count > 0)
                            {
                                result.Response.HasAuditTrail = true;
                            }
                        }
                        // A query error keeps HasAuditTrail false and turns the answer into "400"
                        // carrying the database message.
                        if (dr != null && dr.Exception != null)
                        {
                            result.ErrorMessage = dr.Exception.Message;
                            result.StatusCode = "400";
                        }
                    }


                }
                catch (Exception ex)
                {
                    result.ErrorMessage = ex.Message;
                    result.StatusCode = "400";
                }
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
                result.StatusCode = "400";
            }

            return Ok(result);
        }

        /// <summary>
        /// Asks the remote side to prepare an audit trail for the object and returns the request it
        /// sends back. It has the same token, class and id preconditions as HasAuditTrail.
        /// </summary>
        [HttpPost("[controller]/PrepareAuditTrail")]
        public IActionResult PrepareAuditTrail(HasAuditTrailRequest request)
        {
            SeltavanApiResponse<HasAuditTrailResponse> result = new SeltavanApiResponse<HasAuditTrailResponse>() { StatusCode = "400" };

            string sMessage = String.Empty;
            ClientCom.CheckToken(_iConfiguration, request.Token ?? "EMPTY", ref sMessage);

            if (!String.IsNullOrWhiteSpace(sMessage))
            {
                result.ErrorMessage = sMessage;
                return Ok(result);
            }

            try
            {
                result.Response = new HasAuditTrailResponse() { HasAuditTrail = false, Request = request };
                result.StatusCode = "200";

                try
                {
                    var connType = ConnectionManager.GetProvider();

                    PririDex.Common.Objects.Seltavan.Class? sClass = _seltavanResources.ClassManager.GetClassByClassName("Logeintrag");
                    PririDex.Common.Objects.Seltavan.Class? aClass = _seltavanResources.ClassManager.GetClassByClassName("AuditTrail");

                    if (sClass == null)
                    {
                        sMessage += "Klasse 'Logeintrag' konnte nicht gefunden werden." + Environment.NewLine;
                    }

                    if (aClass == null)
                    {
                        sMessage += "Klasse 'AuditTrail' konnte nicht gefunden werden." + Environment.NewLine;
                    }

                    if (!String.IsNullOrWhiteSpace(sMessage) || sClass == null || aClass == null)
                    {
                        result.ErrorMessage = sMessage;
                        result.StatusCode = "400";
                        return Ok(result);
                    }
                    if (request != null && request.ClassId != null && request.ObjectId != null)
                    {
                        StringBuilder requestDoc = new StringBuilder();
                        requestDoc.Append("<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>");
                        requestDoc.Append("<PrepareAuditTrail>");
                        // The whole request is serialized with the shared standard options, then
                        // UTF-8 encoded and Base64 encoded. Base64 text uses only letters, digits,
                        // '+', '/' and '=', and is wrapped in a PrepareAuditTrail element.
                        var serializerOptions = StandardSerializerOptions.GetOptions();
                        string jsonResult = JsonSerializer.Serialize(request, serializerOptions);
                        jsonResult = Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonResult));
                        requestDoc.Append(PririDex.Common.Objects.HelpFunctions.XmlEscape(jsonResult));
                        requestDoc.Append("</PrepareAuditTrail>");

                        string xmlResp = ClientCom.HandleXMLDocument(log4net.LogManager.GetLogger("HandleXMLDocument"), _iConfiguration, requestDoc.ToString(),
                            request.Token ?? "EMPTY", String.Empty, hub: null, ref sMessage);

                        // The same "</NOCLIENT>" retry as in Ping, with the same extra arguments.
                        if (xmlResp == "</NOCLIENT>")
                        {
                            if (this._logger.IsErrorEnabled) this._logger.Error("SetOptions No Client: " + xmlResp);
                            xmlResp = ClientCom.HandleXMLDocument(log4net.LogManager.GetLogger("HandleXMLDocument"), _iConfiguration, requestDoc.ToString(),
                                request.Token ?? "EMPTY", " /DUMMY", "", "FALSE", ref sMessage, 30);
                        }

                        // Failure is assumed up front. Only a reply whose root is
                        // PrepareAuditTrail and whose content decodes into a request clears it.
                        result.ErrorMessage = "Keine Rückmeldung";
                        result.StatusCode = "400";
                        if (!String.IsNullOrEmpty(xmlResp))
                        {
                            XmlDocument doc = new XmlDocument();
                            doc.LoadXml(xmlResp);
                            // Without a leading slash the XPath is relative to the document node,
                            // so it matches only a root element named PrepareAuditTrail.
                            XmlNode? node = doc.SelectSingleNode("PrepareAuditTrail");
                            if (node != null)
                            {
                                // The element's inner XML must be plain Base64. Bad Base64 throws
                                // FormatException and bad JSON throws JsonException; both land in
                                // the inner catch as "400" with the message.
                                jsonResult = Encoding.UTF8.GetString(Convert.FromBase64String(node.InnerXml));
                                serializerOptions = StandardSerializerOptions.GetOptions();
                                HasAuditTrailRequest? hasAuditTrailRequest = JsonSerializer.Deserialize<HasAuditTrailRequest>(jsonResult, serializerOptions);
                                if (hasAuditTrailRequest != null)
                                {
                                    // The echoed request is replaced by the one the remote side
                                    // returned, so the client sees that side's version of its
                                    // fields.
                                    result.Response.Request = hasAuditTrailRequest;
                                    result.ErrorMessage = null;
                                    result.StatusCode = "200";

                                }
                            }
                        }
                    }


                }
                catch (Exception ex)
                {
                    result.ErrorMessage = ex.Message;
                    result.StatusCode = "400";
                }
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
                result.StatusCode = "400";
            }

            return Ok(result);
        }

        /// <summary>
        /// Writes new GO_ROWORDER values for up to two objects. Each object is only used when its
        /// column, value and id are all non-empty; a partly filled object is ignored without an
        /// error.
        /// </summary>
        [HttpPost("[controller]/UpdateTreeIndex")]
        public IActionResult UpdateTreeIndex(TreeIndexRequest request)
        {
            SeltavanApiResponse<TreeIndexResponse> result = new SeltavanApiResponse<TreeIndexResponse>() { StatusCode = "400" };

            string message = String.Empty;
            ClientCom.CheckToken(_iConfiguration, request.Token ?? "EMPTY", ref message);

            if (!String.IsNullOrWhiteSpace(message))
            {
                result.ErrorMessage = message;
                return Ok(result);
            }

            bool hasObject1 = !string.IsNullOrEmpty(request.Object1Column)
                && !string.IsNullOrEmpty(request.Object1Value)
                && !string.IsNullOrEmpty(request.Object1Id);
            bool hasObject2 = !string.IsNullOrEmpty(request.Object2Column)
                && !string.IsNullOrEmpty(request.Object2Value)
                && !string.IsNullOrEmpty(request.Object2Id);

            // The SQL is built and checked against the class metadata before any connection is
            // opened. A side that is not requested stays null.
            string? object1Sql = hasObject1
                ? BuildTreeIndexUpdateSql(_seltavanResources.ClassManager.AllClasses, request.Object1Table, request.Object1Column)
                : null;
            string? object2Sql = hasObject2
                ? BuildTreeIndexUpdateSql(_seltavanResources.ClassManager.AllClasses, request.Object2Table, request.Object2Column)
                : null;

            // Any requested side whose table or column fails the check rejects the whole request.
            // When neither side is requested, the code goes on to return "200" without running any
            // command.
            if ((hasObject1 && object1Sql == null) || (hasObject2 && object2Sql == null))
            {
                result.ErrorMessage = "Invalid table or column.";
                return Ok(result);
            }

            try
            {
                result.Response = new TreeIndexResponse() { Request = request };
                result.StatusCode = "200";
                IDbConnection? connection = null;
                try
                {
                    // The provider value is replaced by GetProvider once the connection has been
                    // created.
                    PririDex.Common.Enum.Provider connType = PririDex.Common.Enum.Provider.SQLSERVER;
                    connection = ConnectionManager.CreateConnection(_iConfiguration.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? "");
                    connType = ConnectionManager.GetProvider();

                    if (!string.IsNullOrEmpty(request.Object1Column) && !string.IsNullOrEmpty(request.Object1Value) && !string.IsNullOrEmpty(request.Object1Id))
                    {
                        // The null-forgiving operator holds because this branch repeats the
                        // hasObject1 test, and a null SQL for a requested side has already
                        // returned.
                        string query = object1Sql!;
                        List<IDataParameter> paramsList = new()
                        {
                            ConnectionManager.CreateParameter("@P1", DbType.Int32, 10, ParameterDirection.Input, request.Object1Column, int.Parse(request.Object1Value.ToString())),
                            ConnectionManager.CreateParameter("@P2", DbType.Int32, 10, ParameterDirection.Input, "OBJECT_ID", int.Parse(request.Object1Id.ToString()))
                        };
                        ConnectionManager.ExecuteCommand(connection, connType, query, false, false, paramsList);
                    }

                    // The two updates run one after another on the same connection. Whether a
                    // failure in the second undoes the first depends on
                    // ConnectionManager.ExecuteCommand.
                    if (!string.IsNullOrEmpty(request.Object2Column) && !string.IsNullOrEmpty(request.Object2Value) && !string.IsNullOrEmpty(request.Object2Id))
                    {
                        string query = object2Sql!;
                        List<IDataParameter> paramsList = new()
                        {
                            ConnectionManager.CreateParameter("@P1", DbType.Int32, 10, ParameterDirection.Input, request.Object2Column, int.Parse(request.Object2Value.ToString())),
                            ConnectionManager.CreateParameter("@P2", DbType.Int32, 10, ParameterDirection.Input, "OBJECT_ID", int.Parse(request.Object2Id.ToString())),
                        };

                        ConnectionManager.ExecuteCommand(connection, connType, query, false, false, paramsList);
                    }

                }
                catch (Exception ex)
                {
                    // The catch closes the connection and sets the variable to null, so the
                    // finally block does not close and dispose it a second time.
                    result.StatusCode = "400";
                    result.ErrorMessage = ex.Message;
                    if (connection != null)
                    {
                        connection.Close();
                        connection.Dispose();
                        connection = null;
                    }
                }
                finally
                {
                    if (connection != null)
                    {
                        connection.Close();
                        connection.Dispose();
                        connection = null;
                    }
                }


            }
            catch (Exception ex)
            {
                // This outer catch only sets the message. The status stays at whatever value it
                // had when the exception was thrown.
                result.ErrorMessage = ex.Message;
            }
            return Ok(result);
        }

        /// <summary>
        /// Returns the parameterized UPDATE for GO_ROWORDER, or null when the target is not
        /// allowed. The table must be non-empty, the column must equal GO_ROWORDER ignoring case
        /// (null fails), and some class must have that table name and a GO_ROWORDER column.
        /// </summary>
        internal static string? BuildTreeIndexUpdateSql(System.Collections.Generic.IEnumerable<PririDex.Common.Objects.Seltavan.Class> classes, string? table, string? column)
        {
            if (string.IsNullOrEmpty(table) || !string.Equals(column, TreeIndexColumn, System.StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Matching ignores case, so table "tn_tree" is accepted when a class has table
            // "TN_TREE" with column "go_RowOrder".
            bool tableKnown = classes.Any(c =>
                string.Equals(c.TableName, table, System.StringComparison.OrdinalIgnoreCase)
                && c.Columns.Any(col => string.Equals(col.Name, TreeIndexColumn, System.StringComparison.OrdinalIgnoreCase)));

            if (!tableKnown)
            {
                return null;
            }

            // The quoted table name is the caller's text, not the class's spelling. For "tn_tree"
            // the result is "UPDATE " + quoted "tn_tree" + " SET " + quoted "GO_ROWORDER" + " =
            // @P1 WHERE \"OBJECT_ID\" = @P2".
            return "UPDATE " + ConnectionManager.QuoteIdentifier(table)
                + " SET " + ConnectionManager.QuoteIdentifier(TreeIndexColumn) + " = @P1"
                + " WHERE \"OBJECT_ID\" = @P2";
        }

        /// <summary>
        /// Sends the client's options through HandleXMLDocument and returns the options that come
        /// back. A null Options returns the "400" result without any message.
        /// </summary>
        [HttpPost("[controller]/SetOptions")]
        public IActionResult SetOptions(OptionsRequest request)
        {
            SeltavanApiResponse<OptionsResponse> result = new SeltavanApiResponse<OptionsResponse>() { StatusCode = "400" };

            string sMessage = String.Empty;
            ClientCom.CheckToken(_iConfiguration, request.Token ?? "EMPTY", ref sMessage);

            if (!String.IsNullOrWhiteSpace(sMessage))
            {
                result.ErrorMessage = sMessage;
                return Ok(result);
            }

            try
            {
                // Hole die Daten von CALMELOR 
                if (request.Options == null)
                {
                    return Ok(result);
                }

                StringBuilder requestDoc = new StringBuilder();
                requestDoc.Append("<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>");
                requestDoc.Append("<SETOPTIONS>");
                // The three enum converters let TabSettingsEnum, TabTextStyleEnum and IconSizeEnum
                // be written and read either as numbers or as names. They are added again for
                // deserializing, on the options object fetched for that step.
                var serializerOptions = StandardSerializerOptions.GetOptions();
                serializerOptions.Converters.Add(new IntOrStringEnumConverter<TabSettingsEnum>());
                serializerOptions.Converters.Add(new IntOrStringEnumConverter<TabTextStyleEnum>());
                serializerOptions.Converters.Add(new IntOrStringEnumConverter<IconSizeEnum>());
                string jsonResult = JsonSerializer.Serialize(request.Options, serializerOptions);
                // The JSON is UTF-8 encoded, then Base64 encoded, and placed inside a SETOPTIONS
                // root element.
                jsonResult = Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonResult));

                requestDoc.Append(PririDex.Common.Objects.HelpFunctions.XmlEscape(jsonResult));
                requestDoc.Append("</SETOPTIONS>");

                string xmlResp = ClientCom.HandleXMLDocument(log4net.LogManager.GetLogger("HandleXMLDocument"), _iConfiguration, requestDoc.ToString(),
                    request.Token ?? "EMPTY", String.Empty, hub: null, ref sMessage);

                // The same "</NOCLIENT>" retry as in Ping and PrepareAuditTrail.
                if (xmlResp == "</NOCLIENT>")
                {
                    if (this._logger.IsErrorEnabled) this._logger.Error("SetOptions No Client: " + xmlResp);
                    xmlResp = ClientCom.HandleXMLDocument(log4net.LogManager.GetLogger("HandleXMLDocument"), _iConfiguration, requestDoc.ToString(),
                        request.Token ?? "EMPTY", " /DUMMY", "", "FALSE", ref sMessage, 30);
                }

                if (!String.IsNullOrEmpty(xmlResp))
                {
                    try
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(xmlResp);
                        // Only a reply whose root element is SETOPTIONS is accepted. Any other
                        // root leaves the answer at "400" with no message.
                        XmlNode? node = doc.SelectSingleNode("SETOPTIONS");
                        if (node != null)
                        {
                            jsonResult = Encoding.UTF8.GetString(Convert.FromBase64String(node.InnerXml));
                            serializerOptions = StandardSerializerOptions.GetOptions();
                            serializerOptions.Converters.Add(new IntOrStringEnumConverter<TabSettingsEnum>());
                            serializerOptions.Converters.Add(new IntOrStringEnumConverter<TabTextStyleEnum>());
                            serializerOptions.Converters.Add(new IntOrStringEnumConverter<IconSizeEnum>());
                            // The echoed request is returned with its Options replaced by the
                            // deserialized reply.
                            result.Response = new OptionsResponse() { Request = request };
                            result.Response.Request.Options = JsonSerializer.Deserialize<OptionModel>(jsonResult, serializerOptions);
                            result.StatusCode = "200";
                        }
                    }
                    catch (Exception ex)
                    {
                        // Decode or parse failures are only logged. The client gets "400" without
                        // an ErrorMessage.
                        if (this._logger.IsErrorEnabled) this._logger.Debug("SetOptions error: " + ex.Message, ex);
                    }

                }

            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
            }
            return Ok(result);
        }

        /// <summary>
        /// Ermittelt GPS Koordinaten
        /// <para>Request.ObjectKeys = ({CL_ID},{O_ID})</para>
        /// </summary>
        [HttpPost("GetLonLat")]
        public IActionResult GetLonLat(LonLatRequest request)
        {
            // Each ObjectKeys entry is "classId,objectId". For example, "12,345" reads class 12
            // and object 345, while "12" or "a,5" are skipped and "12,345,9" uses only the first
            // two parts.
            SeltavanApiResponse<LonLatResponse> result = new SeltavanApiResponse<LonLatResponse>() { StatusCode = "400" };

            string sMessage = String.Empty;
            ClientCom.CheckToken(_iConfiguration, request.Token ?? "EMPTY", ref sMessage);

            if (!String.IsNullOrWhiteSpace(sMessage))
            {
                result.ErrorMessage = sMessage;
                return Ok(result);
            }

            // A null or empty key list is rejected before any connection is opened.
            if (request.ObjectKeys == null || request.ObjectKeys.Count == 0)
            {
                result.ErrorMessage = "Keine Objekte übertragen";
                return Ok(result);
            }

            IDbConnection? con = null;
            try
            {
                PririDex.Common.Enum.Provider cType = PririDex.Common.Enum.Provider.SQLSERVER;

                LonLatResponse response = new LonLatResponse();
                response.LatLngList = new List<LatLng>();
                con = ConnectionManager.CreateConnection(_iConfiguration.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? string.Empty);
                cType = ConnectionManager.GetProvider();

                for (int iIndex = 0; iIndex < request.ObjectKeys.Count; iIndex++)
                {
                    string[] values = request.ObjectKeys[iIndex].Split((",").ToCharArray());
                    int classId;
                    int objectId;
                    if (values.Length >= 2
                        && int.TryParse(values[0], out classId)
                        && int.TryParse(values[1], out objectId))
                    {

                        PririDex.Common.Objects.Seltavan.Class? cl = _seltavanResources.ClassManager.GetClass(classId);

                        PririDex.Common.Objects.Seltavan.Class? sClass = null;
                        // Classes without both GO_GEO_LON and GO_GEO_LAT, and unknown class ids,
                        // are skipped without a message.
                        if (cl != null && _seltavanResources.ClassManager.HasColumn(cl, "GO_GEO_LON") && _seltavanResources.ClassManager.HasColumn(cl, "GO_GEO_LAT"))
                        {

                            string sCommand = "";
                            // A positive SuperClassId must resolve to a class, or the key is
                            // skipped. Zero or negative means the class's own table is read.
                            if (cl.SuperClassId > 0)
                            {
                                sClass = _seltavanResources.ClassManager.GetClass(cl.SuperClassId);
                                if (sClass == null)
                                {
                                    continue;
                                }
                            }

                            // GP Part oder ähnlich
                            if (sClass == null)
                                sCommand = "SELECT \"CLASS_ID\", \"OBJECT_ID\", \"GO_GEO_LON\", \"GO_GEO_LAT\" FROM " + ConnectionManager.QuoteIdentifier(cl.TableName) + " WHERE \"CLASS_ID\" = @1 AND \"OBJECT_ID\" = @2";
                            else
                            {
                                // The class table C is joined with the superclass table S on
                                // OBJECT_ID. Each coordinate is read from C when the class itself
                                // has the column and from S otherwise, and the CLASS_ID and
                                // OBJECT_ID filter applies to S.
                                string vals = "S.\"CLASS_ID\", S.\"OBJECT_ID\", ";
                                if (cl.HasColumn("GO_GEO_LON"))
                                    vals += "C.\"GO_GEO_LON\", ";
                                else
                                    vals += "S.\"GO_GEO_LON\", ";
                                if (cl.HasColumn("GO_GEO_LAT"))
                                    vals += "C.\"GO_GEO_LAT\", ";
                                else
                                    vals += "S.\"GO_GEO_LAT\", ";
                                // Removes the ", " left after the last appended column, giving for
                                // example "S.\"CLASS_ID\", S.\"OBJECT_ID\", C.\"GO_GEO_LON\",
                                // S.\"GO_GEO_LAT\"".
                                if (vals.EndsWith(", "))
                                    vals = vals.Substring(0, vals.Length - 2);
                                sCommand = "SELECT " + vals + " FROM " + ConnectionManager.QuoteIdentifier(cl.TableName) + " AS C, " + ConnectionManager.QuoteIdentifier(sClass.TableName) + " AS S WHERE S.\"CLASS_ID\" = @1 AND S.\"OBJECT_ID\" = @2 AND C.\"OBJECT_ID\" = S.\"OBJECT_ID\"";
                            }

                            // Both statement forms use the placeholders @1 and @2, bound here to
                            // the parsed class and object id.
                            List<IDataParameter> paramsList = new()
                            {
                                ConnectionManager.CreateParameter("@1", DbType.Int32, 10, ParameterDirection.Input, "CLASS_ID", classId),
                                ConnectionManager.CreateParameter("@2", DbType.Int32, 10, ParameterDirection.Input, "OBJECT_ID", objectId)
                            };
                            var dt = ConnectionManager.ReadDictionary(_iConfiguration.GetValue<string>("SeltavanConfiguration:ConnectionString"), sCommand, paramsList);
                            if (dt.Data != null && dt.Data.Count > 0 && dt.Data[0].ContainsKey("GO_GEO_LON") && dt.Data[0].ContainsKey("GO_GEO_LAT")
                                && dt.Data[0]["GO_GEO_LON"] != null && dt.Data[0]["GO_GEO_LAT"] != null)
                            {
                                // Parsing uses de-DE with NumberStyles.Float, which allows a
                                // decimal comma but no thousands separator. So "8,6821" parses to
                                // 8.6821, while "8.6821" fails and the key is dropped.
                                CultureInfo ci = new CultureInfo("de-DE");
                                string sLon = dt.Data[0]["GO_GEO_LON"].ToString();
                                string sLat = dt.Data[0]["GO_GEO_LAT"].ToString();
                                float pntLon, pntLat;
                                if (float.TryParse(sLon, System.Globalization.NumberStyles.Float, ci, out pntLon)
                                    && float.TryParse(sLat, System.Globalization.NumberStyles.Float, ci, out pntLat))
                                {
                                    // LatLng takes latitude first. The point carries the original
                                    // key text so the client can match it to its request.
                                    LatLng pnt = new LatLng(pntLat, pntLon);
                                    pnt.ObjectKey = request.ObjectKeys[iIndex];
                                    response.LatLngList.Add(pnt);
                                }
                            }
                        }
                    }
                }
                // Success needs at least one point. Keys that produced nothing are left out
                // without a message.
                if (response.LatLngList.Count > 0)
                {
                    result.StatusCode = "200";
                    result.Response = response;
                }
                else
                {
                    result.ErrorMessage = "Es konnten keine GPS Koordinaten gefunden werden.";
                }

                return Ok(result);
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
                return Ok(result);
            }
            finally
            {
                if (con != null)
                {
                    con.Close();
                }
                if (con != null)
                {
                    con.Dispose();
                }
            }

        }


        /// <summary>
        /// Sprach Informationen laden 
        /// </summary>
        [HttpGet("GetLanguageItems")]
        public IActionResult GetLanguageItems(string version, string token)
        {
            // An empty version, or one different from LanguageManager.Version, returns the whole
            // language manager. A matching version returns "200" with no Response and the message
            // "Sprache muss nicht aktualisiert werden", so clients must test Response for null.
            SeltavanApiResponse<LanguageData> result = new SeltavanApiResponse<LanguageData>();

            string sMessage = String.Empty;
            ClientCom.CheckToken(_iConfiguration, token, ref sMessage);
            if (!string.IsNullOrWhiteSpace(sMessage))
            {
                result.ErrorMessage = sMessage;
                result.StatusCode = "400";
                return Ok(result);
            }


            if (string.IsNullOrWhiteSpace(version) || _seltavanResources.LanguageManager.Version != version)
            {
                result.ErrorMessage = null;
                result.StatusCode = "200";
                result.Response = _seltavanResources.LanguageManager;
                result.ResponseVersion = _seltavanResources.LanguageManager.Version;
                return Ok(result);
            }

            result.ErrorMessage = "Sprache muss nicht aktualisiert werden.";
            result.ResponseVersion = version;
            result.StatusCode = "200";

            return Ok(result);
        }

        /// <summary>
        /// After the token check, DatamodelService.GetLookupItemsAsync decides what to return for
        /// the given version.
        /// </summary>
        [HttpGet("GetLookupItems")]
        public async Task<IActionResult> GetLookupItems(string version, string token)
        {
            SeltavanApiResponse<LookupClassManager> result = new SeltavanApiResponse<LookupClassManager>();

            string sMessage = string.Empty;
            ClientCom.CheckToken(_iConfiguration, token, ref sMessage);
            if (!string.IsNullOrWhiteSpace(sMessage))
            {
                result.ErrorMessage = sMessage;
                result.StatusCode = "400";
                return Ok(result);
            }

            result = await PririDex.Server.WebApi.Services.DatamodelService.GetLookupItemsAsync(result, _seltavanResources, version);

            return Ok(result);
        }




        /// <summary>
        /// Sprachverwaltung Informationen laden 
        /// </summary>
        [HttpGet("GetLanguageData")]
        public IActionResult GetLanguageData(string version, string token)
        {
            // Returns the service result itself rather than a SeltavanApiResponse. A failed token
            // check gives 400 with the message, and a null result gives 400 "Keine Daten".
            IDbConnection? con = null;
            try
            {
                string sMessage = string.Empty;
                ClientCom.CheckToken(_iConfiguration, token, ref sMessage);
                if (!string.IsNullOrWhiteSpace(sMessage))
                {
                    return BadRequest(sMessage);
                }

                var result = PririDex.Server.WebApi.Services.DatamodelService.GetLanguageData(_seltavanResources, _iConfiguration, version);
                if (result != null)
                {
                    return Ok(result);
                }

            }
            catch (Exception ex)
            {
                return BadRequest("Authentifizierung nicht erfolgreich: " + ex.Message);
            }
            finally
            {
                if (con != null)
                {
                    con.Close();
                }
                if (con != null)
                {
                    con.Dispose();
                }
            }
            return BadRequest("Keine Daten");
        }


        [HttpPost("[controller]/UpdateDatabaseParameter")]
        public IActionResult UpdateDatabaseParameter(UpdateDatabaseParameterRequest req)
        {
            // Saves system and user parameters through HandleXMLDocument, then clears the cached
            // parameters. This CheckToken overload also returns the user name and id; the name is
            // used for the eviction.
            SeltavanApiResponse<string?> result = new SeltavanApiResponse<string?>();
            try
            {
                string sMessage = string.Empty;
                string userName = string.Empty;
                int userId = -1;
                ClientCom.CheckToken(_iConfiguration, req.Token ?? string.Empty, ref sMessage, ref userName, ref userId);
                if (!string.IsNullOrWhiteSpace(sMessage))
                {
                    result.ErrorMessage = sMessage;
                    result.StatusCode = "400";
                    return Ok(result);
                }

                if (req.Parameter == null)
                {
                    result.ErrorMessage = "Keine Parameter angegeben.";
                    result.StatusCode = "400";
                    return Ok(result);
                }

                // Both dictionaries are read without null checks. The request is rejected only
                // when both are empty.
                if (req.Parameter.SystemParameter.Count == 0 && req.Parameter.UserParameter.Count == 0)
                {
                    result.ErrorMessage = "Keine Parameter angegeben.";
                    result.StatusCode = "400";
                    return Ok(result);
                }

                var paramKeys = new List<string>(req.Parameter.UserParameter.Keys);

                // Erst mal Parameter auf der Datenbank updaten ueber CalmeLor
                string sendMessage = "<UPDATEPARAMETER>";
                if (req.Parameter != null)
                {
                    // These options (camelCase, indented) differ from StandardSerializerOptions
                    // used by the other senders. The remote side must read camelCase names.
                    var options = new JsonSerializerOptions
                    {
                        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                        WriteIndented = true
                    };

                    string jsonResult = JsonSerializer.Serialize(req.Parameter, options);
                    jsonResult = Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonResult));
                    sendMessage += PririDex.Common.Objects.HelpFunctions.XmlEscape(jsonResult);
                }
                sendMessage += "</UPDATEPARAMETER>";

                string xmlResp = ClientCom.HandleXMLDocument(log4net.LogManager.GetLogger("HandleXMLDocument"), _iConfiguration, sendMessage.ToString(),
                     req.Token ?? string.Empty, string.Empty, _hubContext, ref sMessage);

                // Success requires no message, a non-blank reply, and the substring "<UPDATED"
                // somewhere in it. The reply is not parsed as XML here.
                if (!String.IsNullOrWhiteSpace(sMessage) || String.IsNullOrWhiteSpace(xmlResp) || !xmlResp.Contains("<UPDATED"))
                {
                    result.ErrorMessage = string.IsNullOrWhiteSpace(sMessage) ? "Die Parameter konnten nicht gespeichert werden." : sMessage;
                    result.StatusCode = "400";
                    return Ok(result);
                }

                // The cache is evicted only after the remote side confirmed the update, so a
                // failed save leaves the cached values in place.
                EvictDatabaseParameterCache(userName);

            }
            catch (Exception e)
            {
                result.StatusCode = "400";
                result.ErrorMessage = e.Message;
            }

            // On success no status or response is set here, so the client gets
            // SeltavanApiResponse's default values.
            return Ok(result);
        }

        // Entfernt die zwischengespeicherten Parameter dieses Nutzers bzw. den ganzen Cache.
        private void EvictDatabaseParameterCache(string userName)
        {
            // DatamodelService.EvictsWholeParameterCache decides from the user name whether the
            // whole parameter dictionary is cleared. Otherwise only that user's entry is removed.
            if (DatamodelService.EvictsWholeParameterCache(userName))
            {
                _seltavanResources.DatabaseParameter.Clear();
                return;
            }

            if (_seltavanResources.DatabaseParameter.ContainsKey(userName))
            {
                DatabaseParameterResponse? removed;
                _seltavanResources.DatabaseParameter.TryRemove(userName, out removed);
            }
        }


        /// <summary>
        /// Datenbankeinstellungen und Parameter laden
        /// </summary>
        [HttpGet("[controller]/DatabaseParameter")]
        public async Task<IActionResult> DatabaseParameter(string version, string token, bool force = false)
        {
            // Errors, including a failed token check, are returned inside the response's Exception
            // with HTTP 200.
            DatabaseParameterResponse result = new DatabaseParameterResponse();
            try
            {
                string sMessage = string.Empty;
                string userName = string.Empty;
                ClientCom.CheckToken(_iConfiguration, token, ref sMessage, ref userName);
                if (!string.IsNullOrWhiteSpace(sMessage))
                {
                    result.Exception = new PririDex.Common.Logging.Exception(sMessage);
                    return Ok(result);
                }
                // With force set, the user's cached parameters are evicted first, so the service
                // cannot answer from the entry just removed.
                if (force)
                {
                    EvictDatabaseParameterCache(userName);
                }
                result = await PririDex.Server.WebApi.Services.DatamodelService.DatabaseParameter(result, _seltavanResources, _iConfiguration, userName, version);
            }
            catch (Exception ex)
            {
                result.Exception = new PririDex.Common.Logging.Exception(ex);
                return Ok(result);
            }
            return Ok(result);
        }


        /// <summary>
        /// BaCopMapping von Datenbanken laden 
        /// </summary>
        [HttpGet("[controller]/BacopMapping")]
        public async Task<IActionResult> BacopMapping(string version, string token)
        {
            // The BaCop mapping is loaded by DatamodelService.BaCopMapping for the given version.
            // Like DatabaseParameter, failures are reported in the response's Exception.
            BacopMappingResponse result = new BacopMappingResponse();
            try
            {
                string sMessage = string.Empty;
                string userName = string.Empty;
                ClientCom.CheckToken(_iConfiguration, token, ref sMessage, ref userName);
                if (!string.IsNullOrWhiteSpace(sMessage))
                {
                    result.Exception = new PririDex.Common.Logging.Exception(sMessage);
                    return Ok(result);
                }
                result = await PririDex.Server.WebApi.Services.DatamodelService.BaCopMapping(result, _seltavanResources, _iConfiguration, version);
            }
            catch (Exception ex)
            {
                result.Exception = new PririDex.Common.Logging.Exception(ex);
                return Ok(result);
            }
            return Ok(result);
        }

        /// <summary>
        /// Datenmodell laden 
        /// </summary>
        [HttpGet("GetDatamodel")]
        public async Task<IActionResult> GetDatamodel(string version, string token)
        {
            // After the token check, DatamodelService.GetDatamodelAsync fills the result for the
            // client's version. Exceptions become status "400" with the authentication prefix.
            SeltavanApiResponse<ClassManager> result = new SeltavanApiResponse<ClassManager>();

            try
            {
                string sMessage = string.Empty;
                ClientCom.CheckToken(_iConfiguration, token, ref sMessage);
                if (!string.IsNullOrWhiteSpace(sMessage))
                {
                    result.ErrorMessage = sMessage;
                    result.StatusCode = "400";
                    return Ok(result);
                }

                result = await PririDex.Server.WebApi.Services.DatamodelService.GetDatamodelAsync(result, _seltavanResources, version);

                return Ok(result);
            }
            catch (Exception ex)
            {
                result.ErrorMessage = "Authentifizierung nicht erfolgreich: " + ex.Message;
                result.StatusCode = "400";
                return Ok(result);
            }
        }


        /// <returns> The messages text. </returns>
        [HttpGet("[controller]/GetMessageText")]
        public IActionResult GetMessageText(int msgId, MessageType msgType, int langId, string token)
        {
            try
            {
                string sMessage = string.Empty;
                ClientCom.CheckToken(_iConfiguration, token, ref sMessage);
                if (!string.IsNullOrWhiteSpace(sMessage))
                {
                    return BadRequest(sMessage);
                }

                // GetMessageText reports its own failure by writing into the same sMessage that
                // held the empty token-check result.
                string dialogText = Messages.GetMessageText(_iConfiguration, msgId, msgType, ref sMessage, langId);

                if (!string.IsNullOrWhiteSpace(sMessage))
                {
                    return BadRequest(sMessage);
                }

                GetMessageTextResponse result = new GetMessageTextResponse { MessageText = dialogText };

                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest("Authentifizierung nicht erfolgreich: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns a profile card from the cached PcManager, optionally filtered by the caller's
        /// groups. A card whose version matches the client's is not sent again.
        /// </summary>
        [HttpGet("[controller]/ProfileCard/{classId}", Name = "ProfileCard")]
        public IActionResult ProfileCard(int classId, string cardName, string version, string token, string? removeGroups)
        {
            SeltavanApiResponse<ProfileCard> result = new SeltavanApiResponse<ProfileCard>();

            try
            {
                // Tag profile-card requests so they show up as dedicated transactions
                // in Sentry Performance — lets us measure latency per class_id.
                Sentry.SentrySdk.GetSpan()?.SetTag("pc.class_id", classId.ToString());

                string sMessage = string.Empty;
                ClientCom.CheckToken(_iConfiguration, token, ref sMessage);
                if (!string.IsNullOrWhiteSpace(sMessage))
                {
                    result.StatusCode = "400";
                    result.ErrorMessage = "Authentifizierung nicht erfolgreich: " + sMessage;
                    return BadRequest(result);
                }
                var response = _seltavanResources.PcManager.GetProfileCard(classId, cardName);
                result.Response = response;

                // Opt-in (?removeGroups=1): filter the card by the group ids carried in the token and
                // append a suffix built from those ids to the version.
                string groupsSuffix = string.Empty;
                // Only the exact value "1" turns filtering on. A missing card skips the block and
                // reaches the 404 branch below.
                if (!string.IsNullOrEmpty(removeGroups) && removeGroups == "1" && response != null)
                {
                    // Time the per-user group work separately from the cached read.
                    Sentry.ISpan? parentSpan = Sentry.SentrySdk.GetSpan();
                    // The child span is created only when a parent span exists. Both filterSpan
                    // checks below guard against that null.
                    Sentry.ISpan? filterSpan = parentSpan == null ? null : Sentry.SpanExtensions.StartChild(parentSpan, "profilecard.filter_groups", "class " + classId);
                    try
                    {
                        var groupIds = PririDex.Infrastructure.Jwt.TokenHelper.ReadGroupIdsFromToken(token);
                        if (filterSpan != null)
                        {
                            Sentry.SpanDataExtensions.SetMeasurement(filterSpan, "user_groups", groupIds.Count, Sentry.MeasurementUnit.Custom("item"));
                        }
                        // The group ids come from the token itself, not from the token check. The
                        // response variable now refers to the filtered card, and GroupsRemoved
                        // marks it.
                        response = response!.CloneWithoutGroupNames(groupIds.ToHashSet());
                        response.GroupsRemoved = true;
                        result.Response = response;
                        // The suffix makes the version depend on the caller's group set. A client
                        // that switches between filtered and unfiltered requests therefore sees
                        // different versions.
                        groupsSuffix = PririDex.Common.Objects.ProfileCard.ProfileCard.BuildGroupVersionSuffix(groupIds);
                        if (filterSpan != null)
                        {
                            filterSpan.Finish(Sentry.SpanStatus.Ok);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (filterSpan != null)
                        {
                            filterSpan.Finish(ex);
                        }
                        // After the span records the failure, the exception is rethrown to the
                        // outer catch, which reports it to Sentry and returns BadRequest.
                        throw;
                    }
                }

                // A missing card gives body status "404" inside HTTP 200.
                if (response == null)
                {
                    result.Response = null;
                    result.StatusCode = "404";
                    result.ErrorMessage = "Profilkarte nicht gefunden.";
                    return Ok(result);
                }

                // With card version V and suffix S, any client version other than V+S, or a blank
                // one, gets the card and V+S as ResponseVersion.
                if (string.IsNullOrWhiteSpace(version) || (response.GetVersion() + groupsSuffix) != version)
                {
                    result.ResponseVersion = response.GetVersion() + groupsSuffix;
                    result.StatusCode = "200";
                    return Ok(result);
                }

                // A matching version returns body status "400" with no card, which tells the
                // client its copy is current.
                result.StatusCode = "400";
                result.Response = null;
                result.ErrorMessage = "Profilkarte muss nicht aktualisiert werden.";
                return Ok(result);
            }
            catch (Exception ex)
            {
                // The exception is reported with operation, class id and card name tags. cardName
                // may be null, so it is replaced by an empty string.
                Sentry.SentrySdk.CaptureException(ex, scope =>
                {
                    scope.SetTag("pc.operation", "Datamodel/ProfileCard");
                    scope.SetTag("pc.class_id", classId.ToString());
                    scope.SetTag("pc.card_name", cardName ?? string.Empty);
                });
                result.Response = null;
                result.StatusCode = "400";
                result.ErrorMessage = "Authentifizierung nicht erfolgreich: " + ex.Message;
                return BadRequest(result);
            }
        }


        [HttpPost("[controller]/RtcView/{id}", Name = "RtcView")]
        public IActionResult RtcView(string id, GetViewQueryRequest viewQueryRequest)
        {
            try
            {
                string sMessage = string.Empty;
                string sUser = string.Empty;
                int iUserId = Int32.MaxValue;

                // A blank token is rejected before CheckToken is called.
                if (string.IsNullOrWhiteSpace(viewQueryRequest.Token))
                {
                    return BadRequest("Invalid Token.");
                }

                ClientCom.CheckToken(_iConfiguration, viewQueryRequest.Token, ref sMessage, ref sUser, ref iUserId);
                if (!string.IsNullOrWhiteSpace(sMessage))
                {
                    return BadRequest(sMessage);
                }

                // The view name is built from the route id and the user id set by CheckToken, so
                // id "17" and user 42 give "RTC17.42". Any ViewName sent by the client is
                // overwritten.
                string viewName = "RTC" + id + "." + iUserId.ToString();
                viewQueryRequest.ViewName = viewName;

                // Views.GetViewQuery reports failure through sMessage, which is checked before the
                // result is returned.
                var result = Views.GetViewQuery(_logger, viewQueryRequest, _seltavanResources, _iConfiguration, ref sMessage);

                if (!string.IsNullOrWhiteSpace(sMessage))
                {
                    return BadRequest(sMessage);
                }

                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest("Authentifizierung nicht erfolgreich: " + ex.Message);
            }
        }


        [HttpGet("[controller]/GetAllMenus")]
        public IActionResult GetAllMenus(string version, string token)
        {

            // Returns every menu part for the user in one response, served from the saved user
            // menu when possible. A failed token check returns body status "400" with HTTP 200.
            SeltavanApiResponse<GetAllMenusResponse> result = new SeltavanApiResponse<GetAllMenusResponse>() { StatusCode = "400" };

            try
            {
                string sMessage = string.Empty;
                string user = string.Empty;
                ClientCom.CheckToken(_iConfiguration, token ?? "", ref sMessage, ref user);
                if (!string.IsNullOrWhiteSpace(sMessage))
                {
                    result.StatusCode = "400";
                    result.ErrorMessage = "Authentifizierung nicht erfolgreich: " + sMessage;
                    return Ok(result);
                }

                // The menu hash is computed for the plain login. A client holding the same hash
                // gets body status "401" and "Menü ist aktuell.", not a menu.
                string sVersion = ClientCom.CreateMenuHash(_seltavanResources, _iConfiguration, user);
                if (sVersion == version)
                {
                    result.StatusCode = "401";
                    result.ErrorMessage = "Menü ist aktuell.";
                    return Ok(result);
                }

                var cachedUserData = _seltavanResources.LoadUserMenu(user);
                if (cachedUserData != null)
                {
                    // The saved data is used only when its version equals the current hash and all
                    // four parts are present. An entry saved without MobileProfile or
                    // CustomerProfile is therefore never served and leads to a new fetch.
                    if (sVersion == cachedUserData.Version)
                    {
                        if (   cachedUserData != null 
                            && cachedUserData.MobileMainMenu != null 
                            && cachedUserData.MobileProfile != null
                            && cachedUserData.CustomerProfile != null
                            && !String.IsNullOrEmpty(cachedUserData.User))
                        {   // All set
                            result.Response = cachedUserData;
                            result.ResponseVersion= sVersion;
                            result.StatusCode = "200";
                            return Ok(result);
                        }
                    }
                }

                // Hole die Menüdaten von CALMELOR 
                string xmlResp = ClientCom.HandleXMLDocument(log4net.LogManager.GetLogger("HandleXMLDocument"), _iConfiguration, "<ALLMENUDATA />",
                     token ?? "", string.Empty, _hubContext, ref sMessage);

                // The response is set to "200" before parsing, so a reply that cannot be parsed
                // still returns "200" with null profiles.
                result.Response = new GetAllMenusResponse() { User = user, Version = sVersion};
                result.ResponseVersion = sVersion;
                result.StatusCode = "200";

                try
                {
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.LoadXml(xmlResp);
                    // KUNDEN and MOBIL under MENUDATA each hold a Base64 JSON menu list. The empty
                    // catch below leaves a profile null when its node is missing or invalid.
                    XmlNode? node = xmlDocument.SelectSingleNode(".//MENUDATA/KUNDEN");
                    if (node != null)
                    {
                        string jsonResult = Encoding.UTF8.GetString(Convert.FromBase64String(node.InnerText));
                        result.Response.CustomerProfile = JsonSerializer.Deserialize<List<MenuObject>?>(jsonResult);
                    }
                    node = xmlDocument.SelectSingleNode(".//MENUDATA/MOBIL");

                    if (node != null)
                    {
                        string jsonResult = Encoding.UTF8.GetString(Convert.FromBase64String(node.InnerText));
                        result.Response.MobileProfile = JsonSerializer.Deserialize<List<MenuObject>?>(jsonResult);
                    }
                }
                catch
                {

                }

                // Zustätzlich prüfen ob Benutzer in TN_MENUDEFINITION eingetragen ist.
                // Wenn nicht -> Einstellungen von VIEWEINSTELLUNGEN bzw. IXVONIX verwenden, dann sortieren
                var centerMenu = result.Response.CustomerProfile;
                // Filtering and ordering of the center toolbar happen only when the customer
                // profile has at least one entry.
                if (centerMenu != null && centerMenu.Count > 0)
                {
                    // The ORDER BY defines the position of each menu name, and that position later
                    // becomes the child's Order value.
                    var command = "select U.\"LOGIN\", M.\"CN_TDM_NAME\" , S.* FROM \"GO_CENTER_TOOLBAR_SETTINGS\" S, \"USERS\" U,  \"TN_MENUDEFINITION\" M WHERE S.\"USER_ID\" = U.\"OBJECT_ID\" AND M.\"OBJECT_ID\" = S.\"MENU_OBJECT\" AND U.\"LOGIN\" = @1 ORDER BY S.\"USER_ID\", S.\"GROUP\", S.\"INDEX\", S.\"MENU_OBJECT\"";

                    List<IDataParameter> paramsList = new()
                    {
                        ConnectionManager.CreateParameter("@1", DbType.String, user.Length, ParameterDirection.Input, "LOGIN", user)
                    };
                    var dr = ConnectionManager.ReadDictionary(_iConfiguration.GetValue<string>("SeltavanConfiguration:ConnectionString"), command, paramsList);
                    if (dr.Exception == null)
                    {
                        // Fallback order for the center toolbar layout: the user's own rows, then
                        // the rows of login "VIEWEINSTELLUNGEN", then "IXVONIX". Each step runs only
                        // when the previous query succeeded and returned no rows.
                        if (dr.Data != null && dr.Data.Count == 0)
                        {
                            paramsList.Clear();
                            paramsList.Add(ConnectionManager.CreateParameter("@1", DbType.String, "VIEWEINSTELLUNGEN".Length, ParameterDirection.Input, "LOGIN", "VIEWEINSTELLUNGEN"));
                            dr = ConnectionManager.ReadDictionary(_iConfiguration.GetValue<string>("SeltavanConfiguration:ConnectionString"), command, paramsList);
                            if (dr.Exception == null)
                            {
                                if (dr.Data != null && dr.Data.Count == 0)
                                {
                                     paramsList.Clear();
                                    paramsList.Add(ConnectionManager.CreateParameter("@1", DbType.String, "IXVONIX".Length, ParameterDirection.Input, "LOGIN", "IXVONIX"));
                                    dr = ConnectionManager.ReadDictionary(_iConfiguration.GetValue<string>("SeltavanConfiguration:ConnectionString"), command, paramsList);
                                }
                            }
                        }
                    }

                    // Only a final query that succeeded and returned rows changes the menu.
                    // Otherwise the center toolbar entries stay as they arrived.
                    if (dr.Exception == null)
                    {
                        if (dr.Data != null && dr.Data.Count > 0)
                        {
                            List<string> namesFromCharacterisationDatabase = new List<string>();
                            for (int idx = 0; idx < dr.Data.Count; idx++)
                            {
                                if (dr.Data[idx].ContainsKey("CN_TDM_NAME"))
                                {
                                    try
                                    {
                                        namesFromCharacterisationDatabase.Add(dr.Data[idx]["CN_TDM_NAME"].ToString());
                                    }
                                    catch { }
                                }
                            }

                            // Collects every top-level "Centralmenubar" entry. Each one gets the
                            // same filtering and ordering.
                            List<MenuObject> centralList = new List<MenuObject>();
                            for (int idx = 0; idx < result.Response.CustomerProfile.Count; idx++)
                            {
                                if (result.Response.CustomerProfile[idx].Name == "Centralmenubar")
                                {
                                    centralList.Add(result.Response.CustomerProfile[idx]);
                                }
                            }

                            foreach (var centralItem in centralList)
                            {
                                // Removes children whose name is not in the database list.
                                // Decrementing idx after RemoveAt keeps the next child from being
                                // skipped after the shift.
                                for (int idx = 0; idx < centralItem.Children.Count; idx++)
                                { // Entferne nicht benutzte 
                                    if (!namesFromCharacterisationDatabase.Contains(centralItem.Children[idx].Name))
                                    {
                                        centralItem.Children.RemoveAt(idx);
                                        idx--;
                                    }
                                }

                                // Order becomes the index of the first equal name in the database
                                // list. With names [Save, Print, Open] and children [Open, Delete,
                                // Save], Delete is removed, Open gets 2 and Save gets 0. The list
                                // itself is not re-sorted.
                                for (int idx = 0; idx < centralItem.Children.Count; idx++)
                                {
                                    for (int idx2 = 0; idx2 < namesFromCharacterisationDatabase.Count; idx2++)
                                    {
                                        if (centralItem.Children[idx].Name == namesFromCharacterisationDatabase[idx2])
                                        {
                                            centralItem.Children[idx].Order = idx2;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // The main menu is searched in the mobile profile when that exists, otherwise in
                // the customer profile. The first entry named exactly "Mainmenu" is used, and
                // CreateMobileMainMenu may receive null.
                MenuObject? mainMenu = null;
                List<MenuObject>? mainMenuList = result.Response.CustomerProfile;
                if (result.Response.MobileProfile != null)
                {
                    mainMenuList = result.Response.MobileProfile;
                }

                if (mainMenuList != null)
                {
                    for (int idx = 0; idx < mainMenuList.Count; idx++)
                    {
                        if (mainMenuList[idx].Name == "Mainmenu")
                        {
                            mainMenu = mainMenuList[idx];
                            break;
                        }
                    }
                }
                result.Response.MobileMainMenu = MenuBuilder.CreateMobileMainMenu(mainMenu);

                if (result.Response != null)
                {
                    // Saves the assembled response so a later request with the same hash can be
                    // served by the cache branch above.
                    _seltavanResources.SaveUserMenu(result.Response);
                }
            }
            catch (Exception ex)
            {
                result.Response = null;
                result.StatusCode = "400";
                result.ErrorMessage = "Authentifizierung nicht erfolgreich: " + ex.Message;
                return Ok(result);
            }

            return Ok(result);
        }


        [HttpGet("[controller]/GetContextMenus")]
        public IActionResult GetContextMenus(string version, string token)
        {
            // Returns the "Gridcontext" and "Treecontext" entries of the user's menu list. A
            // matching version gives body status "400" with "Menü ist aktuell.".
            SeltavanApiResponse<List<MenuObject>> result = new SeltavanApiResponse<List<MenuObject>>();
            result.Response = null;

            try
            {
                string sMessage = string.Empty;
                string user = string.Empty;
                ClientCom.CheckToken(_iConfiguration, token, ref sMessage, ref user);
                if (!string.IsNullOrWhiteSpace(sMessage))
                {
                    result.ErrorMessage = sMessage;
                    result.StatusCode = "400";
                    return Ok(result);
                }

                string sVersion = ClientCom.CreateMenuHash(_seltavanResources, _iConfiguration, user);
                if (version == sVersion)
                {
                    result.ErrorMessage = "Menü ist aktuell.";
                    result.StatusCode = "400";
                    return Ok(result);
                }

                List<MenuObject> retList = new List<MenuObject>();
                List<MenuObject>? tmpList = null;
                if (version == sVersion && _seltavanResources.UserMenu.ContainsKey(user))
                {
                    tmpList = _seltavanResources.UserMenu[user];
                    if (tmpList != null)
                    {
                        for (int idx = 0; idx < tmpList.Count; idx++)
                        {
                            if (tmpList[idx].Name == "Gridcontext")
                            {
                                retList.Add(tmpList[idx]);
                            }
                            else if (tmpList[idx].Name == "Treecontext")
                            {
                                retList.Add(tmpList[idx]);
                            }
                        }
                    }
                }

                if (retList.Count == 0)
                {
                    // Hole die Daten von CALMELOR 
                    string xmlResp = ClientCom.HandleXMLDocument(log4net.LogManager.GetLogger("HandleXMLDocument"), _iConfiguration, "<MENUDATA />",  token,
                         String.Empty, _hubContext, ref sMessage);

                    // JSON laden
                    string jsonMenuData = string.Empty;
                    try
                    {
                        XmlDocument xmlDocument = new XmlDocument();
                        xmlDocument.LoadXml(xmlResp);
                        XmlNode? node = xmlDocument.SelectSingleNode(".//MENUDATA");
                        if (node == null)
                        {
                            throw new XmlException("MENUDATA node not found.");
                        }

                        jsonMenuData = Encoding.UTF8.GetString(Convert.FromBase64String(node.InnerText));
                    }
                    catch
                    {
                        result.ErrorMessage = "Es konnte kein Menü geladen werden.";
                        result.StatusCode = "400";
                        return Ok(result);
                    }
                    if (String.IsNullOrWhiteSpace(jsonMenuData))
                    {
                        result.ErrorMessage = "Es konnte kein Menü geladen werden.";
                        result.StatusCode = "400";
                        return Ok(result);
                    }

                    // JSON DEserialize damit versuchen
                    try
                    {
                        tmpList = JsonSerializer.Deserialize<List<MenuObject>?>(jsonMenuData);
                        if (tmpList == null)
                        {
                            result.ErrorMessage = "Es konnte kein Menü geladen werden.";
                            result.StatusCode = "400";
                            return Ok(result);
                        }

                        // The whole deserialized list replaces the user's cached entry, not just
                        // the context menus returned here.
                        if (_seltavanResources.UserMenu.ContainsKey(user))
                        {
                            _seltavanResources.UserMenu[user] = tmpList;
                        }
                        else
                        {
                            _seltavanResources.UserMenu.Add(user, tmpList);
                        }

                        // Entries are collected in list order. A deserialization error falls into
                        // the empty catch, leaves retList empty and produces the final error
                        // reply.
                        for (int idx = 0; idx < tmpList.Count; idx++)
                        {
                            if (tmpList[idx].Name == "Gridcontext")
                            {
                                retList.Add(tmpList[idx]);
                            }
                            else if (tmpList[idx].Name == "Treecontext")
                            {
                                retList.Add(tmpList[idx]);
                            }
                        }
                    }
                    catch
                    {

                    }
                }

                // Every entry is stamped with the current hash. GetMenu compares these stamps with
                // a client's version to decide whether the cached list is stale.
                if (tmpList != null)
                {
                    for (int idx = 0; idx < tmpList.Count; idx++)
                    {
                        tmpList[idx].HashString = sVersion;
                    }
                }

                if (retList.Count > 0)
                {
                    result.Response = retList;
                    result.ResponseVersion = sVersion;
                    result.StatusCode = "200";
                    return Ok(result);
                }

                result.ErrorMessage = "Es konnte kein Menü geladen werden.";
                result.StatusCode = "400";
                return Ok(result);
            }
            catch (Exception ex)
            {
                result.ErrorMessage = "Authentifizierung nicht erfolgreich: " + ex.Message;
                result.StatusCode = "400";
                return Ok(result);
            }
        }

        /// <summary>
        /// Returns the "Centralmenubar" entries of a named menu profile. When the profile is the
        /// default, it also filters and orders their children by the user's toolbar settings.
        /// </summary>
        [HttpGet("[controller]/GetCenterMenu")]
        public IActionResult GetCenterMenu(string version, string token, string? profileName)
        {
            SeltavanApiResponse<List<MenuObject>> result = new SeltavanApiResponse<List<MenuObject>>();
            result.Response = null;

            try
            {
                string sMessage = string.Empty;
                string user = string.Empty;
                string userWithoutProfile = string.Empty;
                ClientCom.CheckToken(_iConfiguration, token, ref sMessage, ref user);
                if (!string.IsNullOrWhiteSpace(sMessage))
                {
                    result.ErrorMessage = sMessage;
                    result.StatusCode = "400";
                    return Ok(result);
                }

                string sVersion = ClientCom.CreateMenuHash(_seltavanResources, _iConfiguration, user);
                if (version == sVersion)
                {
                    result.ErrorMessage = "Menü ist aktuell.";
                    result.StatusCode = "400";
                    return Ok(result);
                }

                userWithoutProfile = user;
                // A missing profile becomes "Kundenprofil", so the cache key is always
                // "login-profile", for example "u1-Kundenprofil". The hash, computed above, still
                // uses the plain login.
                if (String.IsNullOrEmpty(profileName))
                {
                    profileName = "Kundenprofil";
                }

                if (!String.IsNullOrEmpty(profileName))
                {
                    user = user + "-" + profileName;
                }

                List<MenuObject> retList = new List<MenuObject>();

                List<MenuObject>? tmpList = null;

                if (retList.Count == 0)
                {
                    // Hole das Centralmenu von CALMELOR mit einem evtl. Profilnamen
                    string requestXML = "<MENUDATA />";
                    if (!String.IsNullOrWhiteSpace(profileName))
                    {
                        // The profile name is XML-escaped into the profile attribute of the
                        // request element.
                        requestXML = "<MENUDATA profile=\"" + PririDex.Common.Objects.HelpFunctions.XmlEscape(profileName) + "\" />";
                    }
                    string xmlResp = ClientCom.HandleXMLDocument(log4net.LogManager.GetLogger("HandleXMLDocument"), _iConfiguration, requestXML, token,
                         String.Empty, _hubContext, ref sMessage);

                    // JSON laden
                    string jsonMenuData = string.Empty;
                    try
                    {
                        XmlDocument xmlDocument = new XmlDocument();
                        xmlDocument.LoadXml(xmlResp);
                        XmlNode? node = xmlDocument.SelectSingleNode(".//MENUDATA");
                        if (node == null)
                        {
                            throw new XmlException("MENUDATA node not found.");
                        }

                        jsonMenuData = Encoding.UTF8.GetString(Convert.FromBase64String(node.InnerText));
                    }
                    catch
                    {
                        result.ErrorMessage = "Es konnte kein Menü geladen werden.";
                        result.StatusCode = "400";
                        return Ok(result);
                    }
                    if (String.IsNullOrWhiteSpace(jsonMenuData))
                    {
                        result.ErrorMessage = "Es konnte kein Menü geladen werden.";
                        result.StatusCode = "400";
                        return Ok(result);
                    }

                    // Nur das Centralmenu holen
                    try
                    {
                        tmpList = JsonSerializer.Deserialize<List<MenuObject>>(jsonMenuData);
                        if (tmpList == null)
                        {
                            result.ErrorMessage = "Es konnte kein Menü geladen werden.";
                            result.StatusCode = "400";
                            return Ok(result);
                        }

                        // The full list is cached under the profile-specific key, separate from
                        // the plain-login entry that GetContextMenus and GetMainMenu write.
                        if (_seltavanResources.UserMenu.ContainsKey(user))
                        {
                            _seltavanResources.UserMenu[user] = tmpList;
                        }
                        else
                        {
                            _seltavanResources.UserMenu.Add(user, tmpList);
                        }

                        for (int idx = 0; idx < tmpList.Count; idx++)
                        {
                            if (tmpList[idx].Name == "Centralmenubar")
                            {
                                retList.Add(tmpList[idx]);
                            }
                        }
                    }
                    catch
                    {

                    }
                }

                if (tmpList != null)
                {
                    for (int idx = 0; idx < tmpList.Count; idx++)
                    {
                        tmpList[idx].HashString = sVersion;
                    }
                }

                // Zustätzlich prüfen ob Benutzer in TN_MENUDEFINITION eingetragen ist.
                // Wenn ja -> Sortieren
                if (String.IsNullOrEmpty(profileName) || profileName == "Kundenprofil")
                {
                    var command = "select U.\"LOGIN\", M.\"CN_TDM_NAME\" , S.* FROM \"GO_CENTER_TOOLBAR_SETTINGS\" S, \"USERS\" U,  \"TN_MENUDEFINITION\" M WHERE S.\"USER_ID\" = U.\"OBJECT_ID\" AND M.\"OBJECT_ID\" = S.\"MENU_OBJECT\" AND U.\"LOGIN\" = @1 ORDER BY S.\"USER_ID\", S.\"GROUP\", S.\"INDEX\", S.\"MENU_OBJECT\"";

                    List<IDataParameter> paramsList = new()
                    {
                        ConnectionManager.CreateParameter("@1", DbType.String, userWithoutProfile.Length, ParameterDirection.Input, "LOGIN", userWithoutProfile)
                    };
                    var dr = ConnectionManager.ReadDictionary(_iConfiguration.GetValue<string>("SeltavanConfiguration:ConnectionString"), command, paramsList);
                    if (dr.Exception == null)
                    {
                        if (dr.Data != null && dr.Data.Count > 0)
                        {
                            List<string> namesFromCharacterisationDatabase = new List<string>();
                            for (int idx = 0; idx < dr.Data.Count; idx++)
                            {
                                if (dr.Data[idx].ContainsKey("CN_TDM_NAME"))
                                {
                                    try
                                    {
                                        namesFromCharacterisationDatabase.Add(dr.Data[idx]["CN_TDM_NAME"].ToString());
                                    }
                                    catch { }
                                }
                            }

                            // Removal and ordering work as in GetAllMenus. Children not listed for
                            // the user are removed, and the rest get their position in the query
                            // result as Order.
                            foreach (var centralItem in retList)
                            {
                                for (int idx = 0; idx < centralItem.Children.Count; idx++)
                                { // Entferne nicht benutzte 
                                    if (!namesFromCharacterisationDatabase.Contains(centralItem.Children[idx].Name))
                                    {
                                        centralItem.Children.RemoveAt(idx);
                                        idx--;
                                    }
                                }

                                for (int idx = 0; idx < centralItem.Children.Count; idx++)
                                {
                                    for (int idx2 = 0; idx2 < namesFromCharacterisationDatabase.Count; idx2++)
                                    {
                                        if (centralItem.Children[idx].Name == namesFromCharacterisationDatabase[idx2])
                                        {
                                            centralItem.Children[idx].Order = idx2;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (retList.Count > 0)
                {
                    result.Response = retList;
                    result.ResponseVersion = sVersion;
                    result.StatusCode = "200";
                    return Ok(result);
                }

                result.ErrorMessage = "Es konnte kein Menü geladen werden.";
                result.StatusCode = "400";
                return Ok(result);
            }
            catch (Exception ex)
            {
                result.ErrorMessage = "Authentifizierung nicht erfolgreich: " + ex.Message;
                result.StatusCode = "400";
                return Ok(result);
            }
        }

        /// <summary>
        /// Returns the first entry whose name, ignoring case, is "MAINMENU". A matching version
        /// gives body status "400" with "Menü ist aktuell.".
        /// </summary>
        [HttpGet("[controller]/GetMainMenu")]
        public IActionResult GetMainMenu(string version, string token)
        {
            SeltavanApiResponse<List<MenuObject>> result = new SeltavanApiResponse<List<MenuObject>>();
            result.Response = null;

            try
            {
                string sMessage = string.Empty;
                string user = string.Empty;
                ClientCom.CheckToken(_iConfiguration, token, ref sMessage, ref user);
                if (!string.IsNullOrWhiteSpace(sMessage))
                {
                    result.ErrorMessage = sMessage;
                    result.StatusCode = "400";
                    return Ok(result);
                }

                string sVersion = ClientCom.CreateMenuHash(_seltavanResources, _iConfiguration, user);
                if (version == sVersion)
                {
                    result.ErrorMessage = "Menü ist aktuell.";
                    result.StatusCode = "400";
                    return Ok(result);
                }

                List<MenuObject>? tmpList = null;
                List<MenuObject> retList = new List<MenuObject>();
                if (_seltavanResources.UserMenu.ContainsKey(user) && version == sVersion)
                {
                    tmpList = _seltavanResources.UserMenu[user];
                    if (tmpList != null)
                    {
                        for (int idx = 0; idx < tmpList.Count; idx++)
                        {
                            if (tmpList[idx].Name.ToUpper() == "MAINMENU")
                            {
                                retList.Add(tmpList[idx]);
                                break;
                            }
                        }
                    }
                }

                if (retList.Count == 0)
                {
                    // Hole die Daten von CALMELOR 
                    string xmlResp = ClientCom.HandleXMLDocument(log4net.LogManager.GetLogger("HandleXMLDocument"), _iConfiguration, "<MENUDATA />", token,
                         String.Empty, _hubContext, ref sMessage);

                    // JSON laden
                    string jsonMenuData = string.Empty;
                    try
                    {
                        XmlDocument xmlDocument = new XmlDocument();
                        xmlDocument.LoadXml(xmlResp);
                        XmlNode? node = xmlDocument.SelectSingleNode(".//MENUDATA");
                        if (node == null)
                        {
                            throw new XmlException("MENUDATA node not found.");
                        }

                        jsonMenuData = Encoding.UTF8.GetString(Convert.FromBase64String(node.InnerText));
                    }
                    catch
                    {
                        result.ErrorMessage = "Es konnte kein Menü geladen werden.";
                        result.StatusCode = "400";
                        return Ok(result);
                    }
                    if (String.IsNullOrWhiteSpace(jsonMenuData))
                    {
                        result.ErrorMessage = "Es konnte kein Menü geladen werden.";
                        result.StatusCode = "400";
                        return Ok(result);
                    }

                    // JSON DEserialize damit versuchen
                    try
                    {
                        tmpList = JsonSerializer.Deserialize<List<MenuObject>?>(jsonMenuData);
                        if (tmpList == null)
                        {
                            // A JSON body of null returns HTTP 400 through BadRequest. The other
                            // failures in this method return HTTP 200 with body status "400".
                            return BadRequest("Es konnte kein Menü geladen werden.");
                        }

                        if (_seltavanResources.UserMenu.ContainsKey(user))
                        {
                            _seltavanResources.UserMenu[user] = tmpList;
                        }
                        else
                        {
                            _seltavanResources.UserMenu.Add(user, tmpList);
                        }

                        for (int idx = 0; idx < tmpList.Count; idx++)
                        {
                            if (tmpList[idx].Name.ToUpper() == "MAINMENU")
                            {
                                retList.Add(tmpList[idx]);
                                break;
                            }
                        }
                    }
                    catch
                    {

                    }

                    // Stamps every entry of the fetched list with the current hash, as the other
                    // menu endpoints do.
                    if (tmpList != null)
                    {
                        for (int idx = 0; idx < tmpList.Count; idx++)
                        {
                            tmpList[idx].HashString = sVersion;
                        }
                    }
                }

                if (retList.Count > 0)
                {
                    result.ResponseVersion = sVersion;
                    result.Response = retList;
                    result.StatusCode = "200";
                    return Ok(result);
                }

                result.StatusCode = "400";
                result.ErrorMessage = "Es konnte kein Menü geladen werden.";
                return Ok(result);
            }
            catch (Exception ex)
            {
                result.StatusCode = "400";
                result.ErrorMessage = "Authentifizierung nicht erfolgreich: " + ex.Message;
                return Ok(result);
            }
        }

        /// <summary>
        /// Builds the mobile main menu items for the user and optional profile, caching both the
        /// raw list and the built items. The profile suffix is added to the user key only after the
        /// hash was computed from the plain login.
        /// </summary>
        [HttpGet("[controller]/GetMenu")]
        public IActionResult GetMenu(string version, string token, string? profileName)
        {
            SeltavanApiResponse<List<MainMenuItem>> result = new SeltavanApiResponse<List<MainMenuItem>>();

            try
            {
                string sMessage = string.Empty;
                string user = string.Empty;
                ClientCom.CheckToken(_iConfiguration, token, ref sMessage, ref user);
                if (!string.IsNullOrWhiteSpace(sMessage))
                {
                    result.Response = null;
                    result.StatusCode = "400";
                    result.ErrorMessage = sMessage;
                    return Ok(result);
                }

                string sVersion = ClientCom.CreateMenuHash(_seltavanResources, _iConfiguration, user);
                if (version == sVersion)
                {
                    result.Response = null;
                    result.StatusCode = "400";
                    result.ErrorMessage = "Menü ist aktuell.";
                    return Ok(result);
                }
                if (!String.IsNullOrEmpty(profileName))
                {
                    user = user + "-" + profileName;
                }

                List<MenuObject>? tmpList = null;

                if (_seltavanResources.MainMenu.ContainsKey(user))
                {
                    if (version == sVersion)
                    {
                        result.Response = _seltavanResources.MainMenu[user];
                        result.StatusCode = "200";
                        return Ok(result);
                    }

                    // UserMenu may lack an entry even when MainMenu has one, for example after the
                    // list was discarded. A missing entry leaves tmpList null and forces a fetch.
                    _seltavanResources.UserMenu.TryGetValue(user, out tmpList);
                    // If any cached entry's HashString differs from the client's version, the list
                    // is dropped and fetched again. If all match, which includes an empty cached
                    // list, the cached main menu is returned with the current hash.
                    if (tmpList != null && version != sVersion)
                    {
                        bool clear = false;
                        foreach (var item in tmpList)
                        {
                            if (item.HashString != version)
                            {
                                clear = true;
                                break;
                            }
                        }

                        if (clear)
                        {
                            tmpList = null;
                            _seltavanResources.UserMenu.Remove(user);
                        }
                        else
                        {
                            List<MainMenuItem>? mobileMainMenu;
                            if (_seltavanResources.MainMenu.TryGetValue(user, out mobileMainMenu))
                            {
                                result.Response = mobileMainMenu;
                                result.ResponseVersion = sVersion;
                                result.StatusCode = "200";
                                return Ok(result);
                            }
                        }
                    }
                }

                if (tmpList == null)
                {
                    // Hole die Daten von CALMELOR 
                    string requestXML = "<MENUDATA />";
                    // A non-blank profile is XML-escaped into the profile attribute. Without one,
                    // the plain MENUDATA request is sent.
                    if (!String.IsNullOrWhiteSpace(profileName))
                    {
                        requestXML = "<MENUDATA profile=\"" + PririDex.Common.Objects.HelpFunctions.XmlEscape(profileName) + "\" />";
                    }
                    string xmlResp = ClientCom.HandleXMLDocument(log4net.LogManager.GetLogger("HandleXMLDocument"), _iConfiguration, requestXML, token,
                         String.Empty, _hubContext, ref sMessage);

                    // JSON laden
                    string jsonMenuData = string.Empty;
                    try
                    {
                        XmlDocument xmlDocument = new XmlDocument();
                        xmlDocument.LoadXml(xmlResp);
                        XmlNode? node = xmlDocument.SelectSingleNode(".//MENUDATA");
                        if (node == null)
                        {
                            throw new XmlException("MENUDATA node not found.");
                        }

                        jsonMenuData = Encoding.UTF8.GetString(Convert.FromBase64String(node.InnerText));

                        tmpList = JsonSerializer.Deserialize<List<MenuObject>?>(jsonMenuData);

                        // Only entries with a blank HashString get the current hash. Entries that
                        // arrive already stamped keep their value, unlike in the other menu
                        // endpoints, which overwrite every entry.
                        if (tmpList != null)
                        {
                            foreach (var item in tmpList)
                            {
                                if (String.IsNullOrWhiteSpace(item.HashString))
                                {
                                    item.HashString = sVersion;
                                }
                            }

                            if (_seltavanResources.UserMenu.ContainsKey(user))
                            {
                                _seltavanResources.UserMenu[user] = tmpList;
                            }
                            else
                            {
                                _seltavanResources.UserMenu.Add(user, tmpList);
                            }
                        }
                    }
                    catch
                    {
                        result.Response = null;
                        result.StatusCode = "400";
                        result.ErrorMessage = "Es konnte kein Menü geladen werden.";
                        return Ok(result);
                    }
                    if (String.IsNullOrWhiteSpace(jsonMenuData))
                    {
                        result.Response = null;
                        result.StatusCode = "400";
                        result.ErrorMessage = "Es konnte kein Menü geladen werden.";
                        return Ok(result);
                    }
                }

                List<MainMenuItem> retList = new List<MainMenuItem>();
                try
                {
                    if (tmpList == null)
                    {
                        result.Response = null;
                        result.StatusCode = "400";
                        result.ErrorMessage = "Es konnte kein Menü geladen werden.";
                        return Ok(result);
                    }

                    // Here the match is case-sensitive on "Mainmenu", and the first such entry
                    // wins. Without one, retList stays empty and the method answers with an error.
                    MenuObject? ixvonixMenu = null;
                    for (int idx = 0; idx < tmpList.Count; idx++)
                    {
                        if (tmpList[idx].Name == "Mainmenu")
                        {
                            ixvonixMenu = tmpList[idx];
                            break;
                        }
                    }

                    if(ixvonixMenu!=null)
                    {
                        List<MainMenuItem>? tmpMainMenu = MenuBuilder.CreateMobileMainMenu(ixvonixMenu);
                        if (tmpMainMenu != null)
                        {
                            retList = tmpMainMenu;
                        }
                    }
                }
                catch { }

                // Only a non-empty result is cached, under the same user or user-profile key used
                // for UserMenu.
                if (retList.Count > 0)
                {
                    if (_seltavanResources.MainMenu.ContainsKey(user))
                    {
                        _seltavanResources.MainMenu[user] = retList;
                    }
                    else
                    {
                        _seltavanResources.MainMenu.Add(user, retList);
                    }
                    result.Response = retList;
                    result.ResponseVersion = sVersion;
                    result.StatusCode = "200";
                    return Ok(result);
                }

                result.Response = null;
                result.StatusCode = "400";
                result.ErrorMessage = "Es konnte kein Menü geladen werden.";
                return Ok(result);
            }
            catch (Exception ex)
            {
                result.Response = null;
                result.StatusCode = "400";
                result.ErrorMessage = "Authentifizierung nicht erfolgreich: " + ex.Message;
                return Ok(result);
            }
        }

        [HttpGet("[controller]/MenuManager")]
        public IActionResult MenuManager(string version, string token)
        {

            try
            {
                string sMessage = string.Empty;
                ClientCom.CheckToken(_iConfiguration, token, ref sMessage);
                if (!string.IsNullOrWhiteSpace(sMessage))
                {
                    return BadRequest(sMessage);
                }

                // The manager's Key serves as its version. A blank Key means no menu is loaded,
                // and a Key equal to the client's version returns 400 "Menü muss nicht
                // aktualisiert werden.".
                MenuManager menuManager = _seltavanResources.MenuManager;
                if (string.IsNullOrWhiteSpace(menuManager.Key))
                {
                    return BadRequest("Kein Menü gefunden.");
                }

                if (string.IsNullOrWhiteSpace(version) || menuManager.Key != version)
                {
                    return Ok(menuManager);
                }

                return BadRequest("Menü muss nicht aktualisiert werden.");
            }
            catch (Exception ex)
            {
                return BadRequest("Authentifizierung nicht erfolgreich: " + ex.Message);
            }
        }
        #endregion

        #region Methods Icon Images

        /// <summary>
        /// Returns a lookup item's .ico image converted to PNG at the requested size. This endpoint
        /// performs no token check, and responses may be cached for 2,505,600 seconds.
        /// </summary>
        [HttpGet]
        [ResponseCache(Location = ResponseCacheLocation.Any, Duration = 60 * 1440 * 29)] // 60 Sekunden * 1440 Minuten am Tag * 29 Tage
        [Route("[controller]/GetLookupIcon/{size}/{lookupClassId}")]
        public IActionResult GetLookupIcon(int size, int lookupClassId, string? lookupKey, string? lookupValue)
        {
            string sMessage = string.Empty;


            if (!_seltavanResources.LookupClasses.ContainsKey(lookupClassId))
            {
                return BadRequest("Lookup nicht gefunden.");
            }

            var lookupClass = _seltavanResources.LookupClasses[lookupClassId];

            var icons = lookupClass.Items;

            string inputImagePath = string.Empty;

            if (icons != null)
            {
                // Each item is tested first by Key, then by Description, and the first item
                // matching either wins. If item 0's Description equals lookupValue and item 1's
                // Key equals lookupKey, item 0's image is used.
                for (int iIndex = 0; iIndex < icons.Count; iIndex++)
                {
                    if (!String.IsNullOrEmpty(lookupKey) && icons[iIndex].Key == lookupKey)
                    {
                        inputImagePath = icons[iIndex].Image;
                        break;
                    }
                    else if (!String.IsNullOrEmpty(lookupValue) && icons[iIndex].Description == lookupValue)
                    {
                        inputImagePath = icons[iIndex].Image;
                        break;
                    }
                }
            }

            if (String.IsNullOrEmpty(inputImagePath))
            {
                return BadRequest("Lookup nicht gefunden.");
            }

            string iconBasePath = string.Empty;
            string resizeBasePath = string.Empty;
            PririDex.Server.WebApi.Services.HelpFunctions.GetIconPath(_iConfiguration, ref iconBasePath, ref resizeBasePath);

            // ResolveWithinBase joins the item's image path to the icon base. A null result is
            // treated as an invalid file name.
            string inputPath = PririDex.Server.WebApi.Services.HelpFunctions.ResolveWithinBase(iconBasePath, inputImagePath);
            if (inputPath == null)
            {
                return BadRequest("Ungültiger Dateiname.");
            }
            iconBasePath = inputPath;
            if (!System.IO.File.Exists(iconBasePath))
            {
                return BadRequest("Datei nicht gefunden.");
            }

            // Only files ending in ".ico", in any letter case, are converted. Other image types
            // are rejected.
            if (!iconBasePath.ToUpper().EndsWith(".ICO"))
            {
                return BadRequest("Keine Icon Datei.");
            }

            // Gewünschtes Ausgabe-Icon im Resize-Dir ermitteln/erzeugen (Ordner kurz vorher anlegen).
            if (!System.IO.Directory.Exists(resizeBasePath))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(resizeBasePath);
                }
                catch
                {

                }
            }
            // The cached file name is the source name without extension plus "_" + size + ".png".
            // For example, "sub/ok.ico" at size 32 becomes "ok_32.png" directly in the resize
            // directory.
            string outputPath = PririDex.Server.WebApi.Services.HelpFunctions.ResolveWithinBase(resizeBasePath, (System.IO.Path.GetFileNameWithoutExtension(inputImagePath) + "_" + size.ToString() + ".png"));
            if (outputPath == null)
            {
                return BadRequest("Ungültiger Dateiname.");
            }
            resizeBasePath = outputPath;

            // The conversion runs only when the PNG does not exist yet. Later requests reuse that
            // file even if the source icon changes.
            if (!System.IO.File.Exists(resizeBasePath))
            {
                // Icon muss konvertiert werden
                try
                {
                    IconConverter.IcoToPng(iconBasePath, size, resizeBasePath);
                }
                catch (Exception ex)
                {
                    return BadRequest("Konnte nicht konvertiert werden: " + ex.Message);
                }
            }

            if (!String.IsNullOrWhiteSpace(resizeBasePath))
            {
                // The whole PNG is read into memory and returned as image/png.
                MemoryStream ms = new MemoryStream(System.IO.File.ReadAllBytes(resizeBasePath));
                return this.File(ms, "image/png");
            }

            sMessage = "Keine Rückmeldung von CalmeLor: " + sMessage;
            if (!string.IsNullOrWhiteSpace(sMessage))
            {
                return BadRequest(sMessage);
            }
            return Ok();
        }


        /// <summary>
        /// Returns the SVG icons named in the menu definitions and the icon table, or "&lt;EMPTY
        /// /&gt;" when the client's hash matches. This endpoint performs no token check.
        /// </summary>
        [HttpPost]
        [ResponseCache(Location = ResponseCacheLocation.Any, Duration = 60 * 1440)] // 60 Sekunden * 1440 Minuten = 1 Tag
        [Route("[controller]/FindSvgIcons")]
        public IActionResult FindSvgIcons(SvgIconNamesRequest req)
        {
            string result = string.Empty;
            string iconPath = string.Empty;
            string iconResizePath = string.Empty;

            // Icon Namen aus der Datenbank laden
            // Hash prüfen
            // Wenn Hash nicht gleich die SVGs laden

            var dataModel = new List<string>();

            try
            {
                string command;
                command = "";
                command = "SELECT distinct \"CN_ICON_1\" FROM \"TN_MENUDEFINITION\" WHERE \"CN_ICON_1\" is not null ORDER BY \"CN_ICON_1\"";
                // Names are collected first from TN_MENUDEFINITION and then from GO_ICON_TABLE,
                // each sorted. A name found in both tables appears twice.
                var dr = ConnectionManager.ReadDictionary(_iConfiguration.GetValue<string>("SeltavanConfiguration:ConnectionString"), command);
                if (dr.Data != null && dr.Data.Count > 0)
                {
                    for (int iLoop = 0; iLoop < dr.Data.Count; iLoop++)
                    {
                        var dict = dr.Data[iLoop];
                        if (dict.ContainsKey("CN_ICON_1"))
                        {
                            if (dict["CN_ICON_1"] != null && dict["CN_ICON_1"] != DBNull.Value)
                            {
                                dataModel.Add(dict["CN_ICON_1"].ToString() ?? string.Empty);
                            }
                        }
                    }
                }

                command = "SELECT distinct \"GO_ICON\" FROM \"GO_ICON_TABLE\" WHERE \"GO_ICON\" is not null ORDER BY \"GO_ICON\"";
                dr = ConnectionManager.ReadDictionary(_iConfiguration.GetValue<string>("SeltavanConfiguration:ConnectionString"), command);
                if (dr.Data != null && dr.Data.Count > 0)
                {
                    for (int iLoop = 0; iLoop < dr.Data.Count; iLoop++)
                    {
                        var dict = dr.Data[iLoop];
                        if (dict.ContainsKey("GO_ICON"))
                        {
                            if (dict["GO_ICON"] != null && dict["GO_ICON"] != DBNull.Value)
                            {
                                dataModel.Add(dict["GO_ICON"].ToString() ?? string.Empty);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A database error is only logged. The hash and reply are then built from whatever
                // names were already collected.
                PririDex.Common.Logging.Log4NetLogger.Debug(typeof(DatamodelController), "FindSvgIcons failed", ex);
            }

            StringBuilder dataModelHash = new StringBuilder();
            for (int iIndex = 0; iIndex < dataModel.Count; iIndex++)
            {
                // Each name is trimmed, upper-cased and followed by a comma, so ["Save ", "print"]
                // hashes the text "SAVE,PRINT,". The hash therefore reflects names only; an SVG
                // file changed under an unchanged name yields the same hash.
                dataModelHash.Append(dataModel[iIndex].Trim().ToUpper() + ",");
            }

            string sha256FromDatamodel = Common.Helpers.HelpFunctions.CalculateSha256Hash(dataModelHash.ToString());
            if (req.Hash == sha256FromDatamodel)
            { // SVG equal
                MemoryStream msS = new MemoryStream(System.Text.Encoding.UTF8.GetBytes("<EMPTY />"));
                return this.File(msS, "image/svg+xml");
            }

            PririDex.Server.WebApi.Services.HelpFunctions.GetIconPath(_iConfiguration, ref iconPath, ref iconResizePath);

            string masterHash = string.Empty;
            string message = string.Empty;
            XmlDocument svgIconXmlDocument = new XmlDocument();
            // Every collected name gets one SVGFILE element with a name attribute. The first svg
            // element of the file, matched by local name whatever its namespace, is imported into
            // it.
            if (dataModel.Count > 0)
            {
                XmlElement svgFilesElement = svgIconXmlDocument.CreateElement("SVGFILES");
                svgIconXmlDocument.AppendChild(svgFilesElement);

                for (int iIndex = 0; iIndex < dataModel.Count; iIndex++)
                {
                    string iconName = dataModel[iIndex];
                    string ico = PririDex.Server.WebApi.Services.HelpFunctions.FindIcon(iconPath, iconName);
                    bool added = false;
                    if (!string.IsNullOrEmpty(ico))
                    {
                        if (System.IO.File.Exists(ico))
                        {
                            if (ico.ToUpper().EndsWith(".SVG"))
                            {
                                // Inhalt der Datei in die XML reinschreiben
                                try
                                {
                                    XmlDocument doc = new XmlDocument();
                                    doc.Load(ico);
                                    var svgNodes = doc.SelectNodes("//*[local-name()='svg']");
                                    if (svgNodes != null && svgNodes.Count > 0)
                                    {
                                        var node = svgNodes[0];
                                        if (node != null)
                                        {
                                            XmlElement svgElement = svgIconXmlDocument.CreateElement("SVGFILE");
                                            svgElement.SetAttribute("name", iconName);
                                            svgFilesElement.AppendChild(svgElement);
                                            XmlNode importedNode = svgIconXmlDocument.ImportNode(node, true);
                                            svgElement.AppendChild(importedNode);
                                            added = true;
                                        }
                                    }
                                }
                                catch { }

                            }
                        }
                    }

                    // Names without a readable .svg file still get an empty SVGFILE element, so
                    // the client receives an entry for every name.
                    if (added == false)
                    {
                        XmlElement svgElement = svgIconXmlDocument.CreateElement("SVGFILE");
                        svgElement.SetAttribute("name", iconName);
                        svgFilesElement.AppendChild(svgElement);
                    }
                }

                if (req.Hash == sha256FromDatamodel)
                { // SVG equal
                    MemoryStream msS = new MemoryStream(System.Text.Encoding.UTF8.GetBytes("<EMPTY />"));
                    return this.File(msS, "image/svg+xml");
                }
            }
            // With no names, the document has no root, so OuterXml is empty and the body is empty.
            MemoryStream ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(svgIconXmlDocument.OuterXml));
            return this.File(ms, "image/svg+xml");
        }

        /// <summary>
        /// Builds the same SVGFILES document for names sent by the client. Here the hash is taken
        /// over the finished XML, so changes to the file contents do change it.
        /// </summary>
        [HttpPost]
        [ResponseCache(Location = ResponseCacheLocation.Any, Duration = 60 * 1440)] // 60 Sekunden * 1440 Minuten = 1 Tag
        [Route("[controller]/GetSvgIcons")]
        public IActionResult GetSvgIcons(SvgIconNamesRequest req)
        {
            string result = string.Empty;
            string iconPath = string.Empty;
            string iconResizePath = string.Empty;

            PririDex.Server.WebApi.Services.HelpFunctions.GetIconPath(_iConfiguration, ref iconPath, ref iconResizePath);
            string masterHash = string.Empty;
            string message = string.Empty;
            XmlDocument svgIconXmlDocument = new XmlDocument();
            if (req.SvgIconNames != null)
            {
                XmlElement svgFilesElement = svgIconXmlDocument.CreateElement("SVGFILES");
                svgIconXmlDocument.AppendChild(svgFilesElement);

                for (int iIndex = 0; iIndex < req.SvgIconNames.Count; iIndex++)
                {
                    string icon = req.SvgIconNames[iIndex];
                    string inputFilename = icon;
                    string ico = PririDex.Server.WebApi.Services.HelpFunctions.FindIcon(iconPath, inputFilename);
                    // Names without a file are left out entirely, with no empty SVGFILE element.
                    if (!string.IsNullOrEmpty(ico))
                    {
                        if (System.IO.File.Exists(ico))
                        {
                            // Inhalt der Datei in die XML reinschreiben
                            XmlDocument doc = new XmlDocument();
                            // Load is not inside a try block, so a file that is not well-formed
                            // XML makes the whole request fail.
                            doc.Load(ico);
                            var svgNodes = doc.SelectNodes("//*[local-name()='svg']");
                            if (svgNodes != null && svgNodes.Count > 0)
                            {
                                var node = svgNodes[0];
                                if (node != null)
                                {
                                    XmlElement svgElement = svgIconXmlDocument.CreateElement("SVGFILE");
                                    svgElement.SetAttribute("name", icon);
                                    svgFilesElement.AppendChild(svgElement);
                                    XmlNode importedNode = svgIconXmlDocument.ImportNode(node, true);
                                    svgElement.AppendChild(importedNode);
                                }
                            }
                        }
                    }
                }
            }

            // A null name list yields an empty document, and the hash is computed over the empty
            // string.
            string sha256FromDatamodel = Common.Helpers.HelpFunctions.CalculateSha256Hash(svgIconXmlDocument.OuterXml);
            if (req.Hash == sha256FromDatamodel)
            { // SVG equal
                MemoryStream msS = new MemoryStream(System.Text.Encoding.UTF8.GetBytes("<EMPTY />"));
                return this.File(msS, "image/svg+xml");
            }

            MemoryStream ms = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(svgIconXmlDocument.OuterXml));
            return this.File(ms, "image/svg+xml");
        }

        [HttpGet]
        [ResponseCache(Location = ResponseCacheLocation.Any, Duration = 60 * 1440)] // 60 Sekunden * 1440 Minuten = 1 Tag
        [Route("[controller]/GetSvgIcon")]
        public IActionResult GetSvgIcon(string name)
        {
            string message = string.Empty;
            string iconPath = string.Empty;
            string iconResizePath = string.Empty;


            PririDex.Server.WebApi.Services.HelpFunctions.GetIconPath(_iConfiguration, ref iconPath, ref iconResizePath);

            // FindIcon resolves the name against the icon directory. The file must exist and end
            // in ".svg", ignoring case and surrounding spaces.
            string? ico = PririDex.Server.WebApi.Services.HelpFunctions.FindIcon(iconPath, name);
            if (string.IsNullOrEmpty(ico) || !System.IO.File.Exists(ico))
            {
                return BadRequest("Icon '" + name + "' auf '" + iconPath + "' nicht gefunden.");
            }

            if (!ico.Trim().ToUpper().EndsWith(".SVG"))
            {
                return BadRequest("Icon '" + ico + "' endet nicht mit .SVG.");
            }
            MemoryStream ms = new MemoryStream(System.IO.File.ReadAllBytes(ico));
            return File(ms, "image/svg+xml");
        }


        /// <summary>
        /// Returns the startup payload (user/group info, password check, datamodel, lookups, options, database parameters,
        /// BaCop mapping, language data) in ONE zipped response. The JSON part (camelCase) goes into "startup.json";
        /// the icon bin is added as its own "AllIcons.bin" entry without compression, only when the client asked for
        /// all images and its hash differs from the current file.
        /// </summary>
        [HttpPost]
        [ResponseCache(Location = ResponseCacheLocation.Any, Duration = 60 * 1440)] // 60 Sekunden * 1440 Minuten = 1 Tag
        [Route("[controller]/GetStartUpData")]
        public async Task<IActionResult> GetStartUpData(StartUpRequest req)
        {
            // The token check runs first. Its user name and id feed the user, group and parameter
            // sections below.
            string sMessage = string.Empty;
            string sUserName = string.Empty;
            int userId = -1;

            string iconPath = string.Empty;
            string iconResizePath = string.Empty;

            PririDex.Server.WebApi.Services.HelpFunctions.GetIconPath(_iConfiguration, ref iconPath, ref iconResizePath);

            ClientCom.CheckToken(_iConfiguration, req.Token ?? string.Empty, ref sMessage, ref sUserName, ref userId);
            if (!string.IsNullOrEmpty(sMessage))
            {
                return BadRequest(sMessage);
            }

            string? userInfoResult = null;
            SeltavanApiResponse<AuthenticationToken>? checkPasswordExpiredResult = null;
            SeltavanApiResponse<ClassManager>? clsManagerResult = null;
            SeltavanApiResponse<LookupClassManager>? lookupItemsResult = null;
            SeltavanApiResponse<OptionsResponse>? getOptionsResult = null;
            DatabaseParameterResponse? databaseParameterResult = null;
            BacopMappingResponse? baCopMappingResult = null;
            string? groupInfo = null;
            GetLanguageDataResponse? lngResp = null;
            bool includeAllIcons = false;

            //////////////////////////////////////
            // Benutzer infos abfragen
            if (req.GetUserInfo == true)
            {
                // Only the first element of the group info result is used, and only when it is
                // non-empty.
                userInfoResult = PririDex.Server.WebApi.Services.DatamodelService.GetUsrInfo(_iConfiguration, userId);
                var groupInfoResult = PririDex.Server.WebApi.Services.DatamodelService.GetGrpInfo(_iConfiguration, userId);
                if (!string.IsNullOrEmpty(groupInfoResult[0]))
                {
                    groupInfo = groupInfoResult[0];
                }
            }

            //////////////////////////////////////
            // CheckPasswordExpired abfragen
            if (req != null && req.CheckPasswordExpired == true && req.PasswordExpiredRequest != null)
            {
                // The password check runs only when the flag is set and a nested
                // PasswordExpiredRequest was sent.
                checkPasswordExpiredResult = new SeltavanApiResponse<AuthenticationToken>() { StatusCode = "400" };
                checkPasswordExpiredResult = await DatamodelService.IsPasswordExpired(checkPasswordExpiredResult, req.PasswordExpiredRequest, _iConfiguration, _hubContext);
            }

            //////////////////////////////////////
            // DataModel abfragen
            if (req.GetDataModel == true)
            {
                clsManagerResult = new SeltavanApiResponse<ClassManager>();
                // Each versioned section passes the client's version, or the literal "X" when none
                // was sent, to the same DatamodelService method that the single endpoints use.
                clsManagerResult = await DatamodelService.GetDatamodelAsync(clsManagerResult, _seltavanResources, version: req.GetDataModelVersion ?? "X");
            }

            //////////////////////////////////////
            // Lookup Items abfragen
            if (req.GetLookupItems == true)
            {
                lookupItemsResult = new SeltavanApiResponse<LookupClassManager>();
                lookupItemsResult = await DatamodelService.GetLookupItemsAsync(lookupItemsResult, _seltavanResources, version: req.GetLookupItemsVersion ?? "X");
            }

            //////////////////////////////////////
            // Optionen Laden
            if (req.GetOptions == true && req.GetOptionsRequest != null)
            {
                getOptionsResult = new SeltavanApiResponse<OptionsResponse>() { StatusCode = "400" };
                getOptionsResult = await DatamodelService.GetOptions(getOptionsResult, req.GetOptionsRequest, _iConfiguration, _logger);
            }

            //////////////////////////////////////
            // Datenbank Einstellungen Laden
            if (req.GetDatabaseParameter == true)
            {
                databaseParameterResult = new DatabaseParameterResponse();
                databaseParameterResult = await DatamodelService.DatabaseParameter(databaseParameterResult, _seltavanResources, _iConfiguration, version: req.GetDatabaseParameterVersion ?? "X", userName: sUserName);
            }

            //////////////////////////////////////
            // BaCop Mapping Laden
            if (req.GetBaCopMapping == true)
            {
                baCopMappingResult = new BacopMappingResponse();
                baCopMappingResult = await DatamodelService.BaCopMapping(baCopMappingResult, _seltavanResources, _iConfiguration, version: req.GetBaCopMappingVersion ?? "X");
            }

            //////////////////////////////////////
            // Sprachdaten Laden
            if (req.GetLanguageData == true)
            {
                lngResp = DatamodelService.GetLanguageData(_seltavanResources, _iConfiguration, version: req.GetLanguageDataVersion ?? "X");
            }

            //////////////////////////////////////
            // All Icons
            string? allIconsPath = null;
            // The icon bin is included only when AllIcons.bin and Hash.MasterHash both exist and
            // the SHA-256 of the bin differs from the client's hash, ignoring case. The hash file
            // is only tested for existence, and a null client hash always counts as different.
            if (req.GetAllImages == true)
            {
                allIconsPath = Path.Combine(iconResizePath, "AllIcons.bin");
                var iconHash = Path.Combine(iconResizePath, "Hash.MasterHash");
                if (System.IO.File.Exists(allIconsPath) && System.IO.File.Exists(iconHash))
                {
                    string calculatedHash = Common.Helpers.HelpFunctions.CalculateFileSha256(allIconsPath);
                    includeAllIcons = !string.Equals(calculatedHash, req.GetAllImagesHash, StringComparison.OrdinalIgnoreCase);
                }
            }

            // Sections that were not requested stay null in the JSON. User and group info strings
            // are sent UTF-8 and Base64 encoded.
            var envelope = new
            {
                userInfo = userInfoResult is null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(userInfoResult)),
                checkPasswordExpired = checkPasswordExpiredResult,
                dataModel = clsManagerResult,
                lookup = lookupItemsResult,
                options = getOptionsResult,
                databaseParameter = databaseParameterResult,
                baCopMapping = baCopMappingResult,
                hasAllImages = includeAllIcons,
                userGroupInformation = groupInfo is null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(groupInfo)),
                languageData = lngResp
            };

            // Zip mit dem JSON als "startup.json" und optional der AllIcons.bin als eigenem Eintrag ohne Kompression.
            var jsonOptions = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = false };
            var zipMs = new MemoryStream();
            // leaveOpen keeps the memory stream usable after the archive is disposed. Disposing
            // the archive writes the zip directory, so the stream is only complete after this
            // block ends.
            using (var zip = new ZipArchive(zipMs, ZipArchiveMode.Create, leaveOpen: true))
            {
                // The JSON is written straight into the entry stream with camelCase names, so the
                // whole envelope is never held as one string.
                var envelopeEntry = zip.CreateEntry("startup.json", CompressionLevel.Fastest);
                using (var entryStream = await envelopeEntry.OpenAsync())
                {
                    await JsonSerializer.SerializeAsync(entryStream, envelope, jsonOptions);
                }

                // Icons ausserhalb vom JSON in einem eigenen Eintrag.
                if (includeAllIcons && !string.IsNullOrWhiteSpace(allIconsPath))
                {
                    var iconEntry = zip.CreateEntry("AllIcons.bin", CompressionLevel.NoCompression);
                    using (var entryStream = await iconEntry.OpenAsync())
                    using (var fileStream = System.IO.File.OpenRead(allIconsPath))
                    {
                        await fileStream.CopyToAsync(entryStream);
                    }
                }
            }

            // The position is reset after the archive is closed so the file result streams from
            // the start. The download is named "startup.bin".
            zipMs.Position = 0;
            return File(zipMs, "application/octet-stream", "startup.bin");
        }

        // All Icons werden in einem File bereit gehalten. Diese werden bei Verbindungsaufbau gerne abgerufen.
        [HttpGet]
        [Route("[controller]/GetAllImages")]
        public IActionResult GetAllImages(string token, string hash)
        {
            // Returns AllIcons.bin after a token check, unless the client's hash matches. Unlike
            // GetStartUpData, the hash comparison here is case-sensitive.
            string sMessage = string.Empty;
            string iconPath = string.Empty;
            string iconResizePath = string.Empty;

            PririDex.Server.WebApi.Services.HelpFunctions.GetIconPath(_iConfiguration, ref iconPath, ref iconResizePath);

            ClientCom.CheckToken(_iConfiguration, token, ref sMessage);
            if (!string.IsNullOrEmpty(sMessage))
            {
                return BadRequest(sMessage);
            }
            string outputImagesFilePath = Path.Combine(iconResizePath, "AllIcons.bin");
            string outputHashFilePath = Path.Combine(iconResizePath, "Hash.MasterHash");

            // Both files must exist, just as GetStartUpData requires, even though only the bin is
            // hashed and sent.
            if (!System.IO.File.Exists(outputImagesFilePath) || !System.IO.File.Exists(outputHashFilePath))
            {
                return BadRequest("Keine Icons gefunden.");
            }

            string calculatedHash = Common.Helpers.HelpFunctions.CalculateFileSha256(outputImagesFilePath);

            // A matching hash returns HTTP 400 "Icons sind aktuell.", which clients must treat as
            // up to date rather than as an error.
            if (calculatedHash == hash)
            {
                return BadRequest("Icons sind aktuell.");
            }

            if (!string.IsNullOrWhiteSpace(iconResizePath))
            {
                // The whole bin is read into memory before it is returned.
                MemoryStream ms = new MemoryStream(System.IO.File.ReadAllBytes(outputImagesFilePath));
                return File(ms, "application/octet-stream");
            }

            sMessage = "Keine Rückmeldung von CalmeLor: " + sMessage;
            if (!string.IsNullOrWhiteSpace(sMessage))
            {
                return BadRequest(sMessage);
            }
            return Ok();
        }

        /// <summary>
        /// Converts an .ico file named in the query to a PNG of the given size, cached on disk as
        /// "&lt;name&gt;_&lt;size&gt;.png". This endpoint performs no token check, and responses
        /// may be cached for 86,400 seconds.
        /// </summary>
        [HttpGet]
        [ResponseCache(Location = ResponseCacheLocation.Any, Duration = 60 * 1440)] // 60 Sekunden * 1440 Minuten = 1 Tag
        [Route("[controller]/GetIcon/{size}")]
        public IActionResult GetIcon(int size, string name)
        {
            string sMessage = string.Empty;
            string iconPath = string.Empty;
            string iconResizePath = string.Empty;

            PririDex.Server.WebApi.Services.HelpFunctions.GetIconPath(_iConfiguration, ref iconPath, ref iconResizePath);

            // The name must resolve inside the icon directory. A null result from
            // ResolveWithinBase is reported as an invalid file name.
            string inputPath = PririDex.Server.WebApi.Services.HelpFunctions.ResolveWithinBase(iconPath, name);
            if (inputPath == null)
            {
                return BadRequest("Ungültiger Dateiname.");
            }
            iconPath = inputPath;

            if (!System.IO.File.Exists(iconPath))
            {
                return BadRequest("Datei nicht gefunden.");
            }

            if (!iconPath.ToUpper().EndsWith(".ICO"))
            {
                return BadRequest("Keine Icon Datei.");
            }

            // Gewünschtes Ausgabe-Icon im Resize-Dir ermitteln/erzeugen (Ordner kurz vorher anlegen).
            if (!System.IO.Directory.Exists(iconResizePath))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(iconResizePath);
                }
                catch
                {

                }
            }
            // Only the file name without extension is kept, so "a/ok.ico" and "b/ok.ico" at size
            // 16 both map to "ok_16.png".
            string outputPath = PririDex.Server.WebApi.Services.HelpFunctions.ResolveWithinBase(iconResizePath, (System.IO.Path.GetFileNameWithoutExtension(name) + "_" + size.ToString() + ".png"));
            if (outputPath == null)
            {
                return BadRequest("Ungültiger Dateiname.");
            }
            iconResizePath = outputPath;

            if (!System.IO.File.Exists(iconResizePath))
            {
                // Icon muss konvertiert werden
                try
                {
                    IconConverter.IcoToPng(iconPath, size, iconResizePath);
                }
                catch (Exception ex)
                {
                    return BadRequest("Konnte nicht konvertiert werden: " + ex.Message);
                }
            }

            if (!String.IsNullOrWhiteSpace(iconResizePath))
            {
                MemoryStream ms = new MemoryStream(System.IO.File.ReadAllBytes(iconResizePath));
                return File(ms, "image/png");
            }

            sMessage = "Keine Rückmeldung von CalmeLor: " + sMessage;
            if (!string.IsNullOrWhiteSpace(sMessage))
            {
                return BadRequest(sMessage);
            }
            return Ok();
        }

        /// <summary>
        /// Returns a non-.ico image unchanged, after copying it once into the resize directory.
        /// This endpoint performs no token check, and responses may be cached for 2,505,600
        /// seconds.
        /// </summary>
        [HttpGet]
        [ResponseCache(Location = ResponseCacheLocation.Any, Duration = 60 * 1440 * 29)] // 60 Sekunden * 1440 Minuten am Tag * 29 Tage
        [Route("[controller]/GetImage")]
        public IActionResult GetImage(string name)
        {
            string sMessage = string.Empty;
            string iconPath = string.Empty;
            string iconResizePath = string.Empty;

            PririDex.Server.WebApi.Services.HelpFunctions.GetIconPath(_iConfiguration, ref iconPath, ref iconResizePath);

            string inputPath = PririDex.Server.WebApi.Services.HelpFunctions.ResolveWithinBase(iconPath, name);
            if (inputPath == null)
            {
                return BadRequest("Ungültiger Dateiname.");
            }
            iconPath = inputPath;

            if (!System.IO.File.Exists(iconPath))
            {
                return BadRequest("Datei nicht gefunden.");
            }

            // .ico files are refused here and must be requested through GetIcon, which converts
            // them.
            if (iconPath.ToUpper().EndsWith(".ICO"))
            {
                return BadRequest("Bitte GetIcon() benutzen.");
            }

            // Gewünschtes Ausgabe-Icon im Resize-Dir ermitteln/erzeugen (Ordner kurz vorher anlegen).
            if (!System.IO.Directory.Exists(iconResizePath))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(iconResizePath);
                }
                catch
                {

                }
            }
            // _0 fuer 'keine Groessenanpassung noetig'
            string outputPath = PririDex.Server.WebApi.Services.HelpFunctions.ResolveWithinBase(iconResizePath, (System.IO.Path.GetFileNameWithoutExtension(name) + "_0" + System.IO.Path.GetExtension(name)));
            // The copy is named "<name>_0<extension>", so "logo.png" becomes "logo_0.png". Once
            // the copy exists it is served even if the source file changes.
            if (outputPath == null)
            {
                return BadRequest("Ungültiger Dateiname.");
            }
            iconResizePath = outputPath;

            if (!System.IO.File.Exists(iconResizePath))
            {
                // Kann 1:1 kopiert werden
                try
                {
                    System.IO.File.Copy(iconPath, iconResizePath);
                }
                catch (Exception ex)
                {
                    return BadRequest("Konnte nicht konvertiert werden: " + ex.Message);
                }
            }

            if (!String.IsNullOrWhiteSpace(iconResizePath))
            {
                MemoryStream ms = new MemoryStream(System.IO.File.ReadAllBytes(iconResizePath));
                // The content type is "image/" plus the extension without its dot, letter case
                // kept. So ".jpg" gives "image/jpg" and ".PNG" gives "image/PNG".
                return File(ms, "image/" + System.IO.Path.GetExtension(name).Replace(".", ""));
            }

            sMessage = "Keine Rückmeldung von CalmeLor: " + sMessage;
            if (!string.IsNullOrWhiteSpace(sMessage))
            {
                return BadRequest(sMessage);
            }
            return Ok();
        }

        #endregion

    }

}
