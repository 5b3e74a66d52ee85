/*
 * Serves the login and session endpoints: it issues and re-registers JWTs, ends sessions, checks
 * and changes passwords, stores startup and client log records, and returns group, rights and user
 * data. Almost every endpoint first passes the caller's token to ClientCom.CheckToken, and the
 * error text that comes back through the ref parameter decides whether the request goes on.
 * Several endpoints build a small XML command and hand it, with the configuration and the SignalR
 * hub context, to ClientCom.HandleXMLDocument. The shared _seltavanResources service tells whether
 * the server has finished starting, and AuthenticateJwt, GetAuthenticationJwt and
 * CheckAuthenticate refuse work until it has. Failures come back in two forms: some endpoints
 * return BadRequest or Unauthorized with a message, and others always return HTTP 200 with a
 * SeltavanApiResponse whose StatusCode string is "400" or "200".
 */
using System.Collections;
using System.Data;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using PririDex.Common.Requests;
using PririDex.Common;
using PririDex.Common.Identity;
using PririDex.Common.Logging;
using PririDex.Common.Objects;
using PririDex.Common.Enum;
using PririDex.Common.Infrastructure;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Jwt;

using PririDex.Infrastructure.SignalRClient;
using PririDex.Server.WebApi.Communication;
using PririDex.Server.WebApi.Hubs;
using PririDex.Server.WebApi.Services;
using PririDex.Server.WebApi.Services.PasswordReset;
using log4net;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using PririDex.Common.Helpers;

namespace PririDex.Server.WebApi.Controllers
{
    using Authentication = PririDex.Common.Objects.Authentication;
    using Exception = System.Exception;
    /// <summary>
    /// The root route puts most actions at top-level paths such as /AuthenticateJwt.
    /// CheckAuthenticate is the exception: its template has no leading slash, so its [controller]
    /// token resolves to /Authenticate/CheckAuthenticate.
    /// </summary>
    [ApiController]
    [Route("/")]
    public class AuthenticateController : ControllerBase
    {
        private readonly ILogger<AuthenticateController> _logger;
        private readonly IConfiguration _iConfiguration;
        private readonly IHubContext<IXVONIXClientHub> _hubContext;
        /// <summary>
        /// Provides the IsInialized readiness check and the ViewCache that LogoutJwt clears for a
        /// token.
        /// </summary>
        private StaticSeltavanResourcesService _seltavanResources;

        /// <summary>
        /// All four dependencies come from dependency injection. The hub context is passed on to
        /// ClientCom and DatamodelService calls so they can talk to connected clients.
        /// </summary>
        public AuthenticateController(ILogger<AuthenticateController> logger, IConfiguration iConfig
            , IHubContext<IXVONIXClientHub> ixvonixClientHub, StaticSeltavanResourcesService seltavanResources)
        {
            _logger = logger;
            this._iConfiguration = iConfig;
            this._hubContext = ixvonixClientHub;
            this._seltavanResources = seltavanResources;
        }

        /// <summary>
        /// Needs no token, so it can be called before login. PasswordResetAvailability is injected
        /// for this action alone through FromServices. The reply is an anonymous JSON object with
        /// rememberLoginDefault and passwordResetEnabled.
        /// </summary>
        [HttpGet("GetLoginConfiguration")]
        public IActionResult GetLoginConfiguration(
            [FromServices] PasswordResetAvailability passwordResetAvailability)
        {
            // The raw configuration string is passed to RememberLoginDefaults.Parse, which decides
            // how a missing or unknown value is treated.
            var rememberLoginDefault = RememberLoginDefaults.Parse(_iConfiguration["SeltavanConfiguration:RememberLoginDefault"]);
            var passwordResetEnabled = passwordResetAvailability.IsAvailable;
            return Ok(new { rememberLoginDefault, passwordResetEnabled });
        }

        /// <summary>
        /// ClientCom.GetAuthentication returns an object with a Token. A non-blank token is
        /// registered for the user name and the whole object is returned. A blank token gives 401.
        /// </summary>
        [HttpPost("AuthenticateJwt")]
        public IActionResult AuthenticateJwt(Authentication authenticate)
        {
            try
            {
                // Until the shared resources are initialized, every login is answered with 401 and
                // a startup message, so the client can try again later.
                if (!_seltavanResources.IsInialized())
                {
                    return Unauthorized("Server startet noch.");
                }


                var token = ClientCom.GetAuthentication(this._iConfiguration, authenticate, _hubContext);
                if (!string.IsNullOrWhiteSpace(token.Token))
                {
                    // A token was issued, but with no user name it cannot be tied to an identity,
                    // so it is not registered and the caller gets 401.
                    if (authenticate.Username == null)
                        return Unauthorized("Ungültiges Token.");
                    ClientCom.AddTokenToIdentity(token.Token, authenticate.Username);
                }
                else
                {
                    return Unauthorized("Ungültiges Token.");
                }

                return Ok(token);
            }
            catch (LicenseRefusedException licEx)
            {
                return BadRequest("MSG:" + licEx.Message);
            }
            catch (Exception ex)
            {
                //Return error message
                return BadRequest("Authentifizierung nicht erfolgreich: " + ex.Message);
            }
        }


        /// <summary>
        /// In an ApiController, a simple string parameter binds from the query string even on POST.
        /// An invalid token still returns 200, with the body "INVALIDTOKEN" instead of an error.
        /// </summary>
        [HttpPost("LogoutJwt")]
        public IActionResult LogoutJwt(string token)
        {
            try
            {
                var error = string.Empty;
                // Only the error text filled through the ref parameter decides validity here. The
                // bool result of CheckToken is not used.
                ClientCom.CheckToken(_iConfiguration, token ?? string.Empty, ref error);
                if (!string.IsNullOrWhiteSpace(error))
                {
                    return Ok("INVALIDTOKEN");
                }

                // An empty ENDAPP element is the command sent through HandleXMLDocument for this
                // logout.
                var m_xml = "<ENDAPP>";
                m_xml += "</ENDAPP>";

                // Cached view data is keyed by token, so it is cleared only when a non-empty token
                // was supplied.
                if (!string.IsNullOrEmpty(token))
                {
                    _seltavanResources.ViewCache.RemoveAllViewData(token);
                }

                // The reply from HandleXMLDocument and any error it writes are not used. The
                // endpoint answers with the token it was given.
                ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), _iConfiguration, m_xml, token ?? string.Empty, string.Empty, _hubContext, ref error);
                return Ok(token);
            }
            catch (Exception ex)
            {
                //Return error message
                return BadRequest("Authentifizierung nicht erfolgreich: " + ex.Message);
            }
        }


        /// <summary>
        /// StatusCode starts at "400", so an invalid token or an exception leaves the response
        /// marked as failed. DatamodelService.IsPasswordExpired fills in the result otherwise.
        /// Every path returns HTTP 200.
        /// </summary>
        [HttpPost("IsPasswordExpired")]
        public async Task<IActionResult> IsPasswordExpired(PasswordChangeRequest request)
        {
            var result = new SeltavanApiResponse<AuthenticationToken> { StatusCode = "400" };
            try
            {
                var error = string.Empty;
                ClientCom.CheckToken(_iConfiguration, request.Token ?? string.Empty, ref error);
                if (!string.IsNullOrWhiteSpace(error))
                {
                    result.ErrorMessage = "Invalid Token.";
                    return Ok(result);
                }

                result = await DatamodelService.IsPasswordExpired(result,request, _iConfiguration, _hubContext);
            }
            catch (Exception ex)
            {
                result.ErrorMessage = "Error: " + ex.Message;
            }

            return Ok(result);
        }


        /// <summary>
        /// Sends a ChangePassword command through HandleXMLDocument and turns the XML reply into a
        /// SeltavanApiResponse whose Response always echoes the request token. The HTTP status is
        /// 200 on every path, and the outcome is carried in StatusCode and ErrorMessage.
        /// </summary>
        [HttpPost("ChangePassword")]
        public IActionResult ChangePassword(PasswordChangeRequest request)
        {
            var result = new SeltavanApiResponse<AuthenticationToken> { StatusCode = "400" };
            try
            {
                var error = string.Empty;
                ClientCom.CheckToken(_iConfiguration, request.Token ?? string.Empty, ref error);
                if (!string.IsNullOrWhiteSpace(error))
                {
                    result.ErrorMessage = "Invalid Token.";
                    return Ok(result);
                }

                var m_xml = "<ChangePassword>";
                // Both passwords are UTF-8 encoded and then Base64 encoded, so their characters
                // cannot break the XML markup. For example, "ab" becomes "YWI=". A null password
                // is sent as the encoding of "X".
                m_xml = m_xml + "<OPassword>" + Convert.ToBase64String(Encoding.UTF8.GetBytes(request.OPassword ?? "X")) + "</OPassword>";
                m_xml = m_xml + "<NPassword>" + Convert.ToBase64String(Encoding.UTF8.GetBytes(request.NPassword ?? "X")) + "</NPassword>";

                // Only an explicit false sends FALSE. Every other value sends TRUE, asking the
                // command to verify the old password.
                if (request.CheckOPassword == false)
                {
                    m_xml += "<CheckOPassword>FALSE</CheckOPassword>";
                }
                else
                {
                    m_xml += "<CheckOPassword>TRUE</CheckOPassword>";
                }

                m_xml += "</ChangePassword>";

                // The error text from HandleXMLDocument is not checked. Success is read from the
                // reply XML alone.
                var resultXml = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), _iConfiguration, m_xml, request.Token ?? string.Empty, string.Empty, _hubContext, ref error);
                result.Response = new AuthenticationToken { Token = request.Token ?? string.Empty };
                try
                {
                    var xmlDocument = new System.Xml.XmlDocument();
                    xmlDocument.LoadXml(resultXml);
                    // The reply is expected to have either an ERROR child holding a Base64 UTF-8
                    // message or a Success child. Only a Success child sets StatusCode to "200".
                    // If neither is present, a generic error message is set.
                    var errorNode = xmlDocument.DocumentElement?.SelectSingleNode("ERROR");
                    if (errorNode != null)
                    {
                        // If the ERROR text is not valid Base64, the exception is swallowed.
                        // ErrorMessage then stays unset while StatusCode remains "400".
                        try
                        {
                            result.ErrorMessage = Encoding.UTF8.GetString(System.Convert.FromBase64String(errorNode.InnerText));
                        }
                        catch
                        {
                            /* ignore */
                        }
                    }
                    else
                    {
                        var successNode = xmlDocument.DocumentElement?.SelectSingleNode("Success");
                        if (successNode == null)
                        {
                            result.ErrorMessage = "Unbekannter Fehler.";
                        }
                        else
                        {
                            result.StatusCode = "200";
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reached when the reply cannot be parsed as XML, for example when it is
                    // empty.
                    result.ErrorMessage = "Error: " + ex.Message;
                }

                return Ok(result);
            }
            catch (Exception ex)
            {
                result.ErrorMessage = "Error: " + ex.Message;
            }

            return Ok(result);
        }


        /// <summary>
        /// Re-registers an existing token, read from the query string, without a password login. If
        /// a client of the matching type is connected, the token is registered with the user from
        /// the token and an empty password. Otherwise the user name and password are loaded from
        /// the database. When that lookup fails, an empty string is returned with HTTP 200, and
        /// callers must treat an empty string as failure.
        /// </summary>
        [HttpPost("GetAuthenticationJwt")]
        public async Task<IActionResult> GetAuthenticationJwt(string token)
        {
            try
            {
                if (!_seltavanResources.IsInialized())
                {
                    return Unauthorized("Server startet noch.");
                }


                // sInitPassword stays empty in the branch where a connected client is found.
                var sInitUser = string.Empty;
                var sInitPassword = string.Empty;

                var sUser = TokenHelper.ReadUserFromToken(token);

                // A token without a user is rejected with 400 before any client or database
                // lookup.
                if (string.IsNullOrEmpty(sUser))
                {
                    var error = "User fehlt im Token";
                    return BadRequest(error);
                }

                sInitUser = sUser;

                var seltavanClientClient = new SeltavanClientClient(_iConfiguration, token, "Server");
                // Asks the server-side SignalR client, created as "Server", for every currently
                // connected client.
                var allConnectetClients = await seltavanClientClient.GetClients(token);
                //Check ob schon ein client mit dem User verbunden ist.
                SeltavanClientInfo conClient = null;
                if (allConnectetClients.Count > 0)
                {
                    // Takes the first client whose ClientType, upper-cased, equals BOWASCLIENT.
                    // For example, "BowasClient" matches, while a null or empty type is skipped.
                    for (var i = 0; i < allConnectetClients.Count; i++)
                    {
                        if (!string.IsNullOrEmpty(allConnectetClients[i].ClientType) && allConnectetClients[i].ClientType.ToUpper() == "BOWASCLIENT")
                        {
                            conClient = allConnectetClients[i];
                            break;
                        }
                    }
                }

                if (conClient == null)
                {
                    // The ref parameters let the database lookup overwrite both the user name and
                    // the password before they are registered with the token.
                    if (DatabaseCom.GetUserNameAndPassword(_iConfiguration, token, ref sInitUser, ref sInitPassword))
                    {
                        var nId = TokenHelper.ReadUserIdFromToken(token);
                        //Register token
                        var authentication = new Authentication
                        {
                            Username = sInitUser,
                            Password = sInitPassword
                        };
                        ClientCom.AddToken(nId, token, authentication);
                        ClientCom.AddTokenToIdentity(token, sInitUser);
                    }
                    else
                    {
                        // Clearing the token makes the endpoint return 200 with an empty body
                        // instead of an error status.
                        token = string.Empty;
                    }
                }
                else
                {
                    var nId = TokenHelper.ReadUserIdFromToken(token);
                    //Register token
                    var authentication = new Authentication
                    {
                        Username = sInitUser,
                        Password = sInitPassword
                    };
                    ClientCom.AddToken(nId, token, authentication);
                    ClientCom.AddTokenToIdentity(token, sInitUser);
                }

                return Ok(token);
            }
            catch (LicenseRefusedException licEx)
            {
                return BadRequest("MSG:" + licEx.Message);
            }
            catch (Exception ex)
            {
                var error = "Authentifizierung nicht erfolgreich: " + ex.Message;
                return BadRequest(error);
            }
        }

        /// <summary>
        /// Records the time a client started. The request needs a valid token, whose checked user
        /// name and id come back through ref parameters. Without a StartUpTime, the reply keeps
        /// Logged false and the StatusCode it was created with.
        /// </summary>
        [HttpPost("LogStartUp")]
        public IActionResult LogStartUp(LogStartUpRequest request)
        {
            var result = new SeltavanApiResponse<LogStartUpResponse> { Response = new LogStartUpResponse { Logged = false } };
            try
            {
                var token = request.Token;
                if (token == null)
                {
                    result.ErrorMessage = "Invalid Token.";
                    result.StatusCode = "400";
                    return Ok(result);
                }

                var error = string.Empty;
                string userName = string.Empty;
                int checkTokenUserId = 0;
                ClientCom.CheckToken(_iConfiguration, token, ref error, ref userName, ref checkTokenUserId);
                if (!string.IsNullOrWhiteSpace(error))
                {
                    result.ErrorMessage = error;
                    result.StatusCode = "400";
                    return Ok(result);
                }

                if (request.StartUpTime != null)
                {
                    // StatusCode and Logged are set before HandleXMLDocument is called, and its
                    // discarded result does not change them.
                    result.StatusCode = "200";
                    result.Response.Logged = true;
                    var xmlXolp = new StringBuilder();
                    // The user name from the token replaces any name the client sent, before the
                    // request is serialized.
                    request.UserName = userName;
                    // The request is serialized to compact JSON, XML-escaped, and wrapped in a
                    // LOGSTARTUP element under an ISO-8859-1 declaration. The same user name is
                    // passed, quoted by WindowsCommandLine.Quote, in the argument string with
                    // /LOGSTARTUP and /AUTO_LOGIN.
                    xmlXolp.Append("<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>");
                    xmlXolp.Append("<LOGSTARTUP>");
                    xmlXolp.Append(PririDex.Common.Objects.HelpFunctions.XmlEscape(JsonSerializer.Serialize(request, new JsonSerializerOptions { WriteIndented = false, Converters = { new TypeConverter() } })));
                    xmlXolp.Append("</LOGSTARTUP>");
                    error = string.Empty;
                    _ = ClientCom.HandleXMLDocument(
                        LogManager.GetLogger("HandleXMLDocument"),
                        this._iConfiguration,
                        xmlXolp.ToString(),
                        string.Empty,
                        " /LOGSTARTUP /User=" + WindowsCommandLine.Quote(userName) + " /AUTO_LOGIN ",
                        string.Empty,
                        "FALSE",
                        ref error,
                        30);
                }

                return Ok(result);
            }
            catch (Exception ex)
            {
                //Return error message
                result.ErrorMessage = ex.Message;
                result.StatusCode = "400";
                return Ok(result);
            }
        }

        /// <summary>
        /// Writes each uploaded log item as one row of the LOG table in the database named by
        /// SeltavanConfiguration:LogConnectionString. StatusCode "200" and Logged true are set
        /// before any insert runs, so a failed row does not change the reply. A missing or empty
        /// LogItems list writes nothing and returns the initial response.
        /// </summary>
        [HttpPost("UploadLogEvents")]
        public IActionResult UploadLogEvents(UploadLogsRequest request)
        {
            var result = new SeltavanApiResponse<UploadLogsResponse> { Response = new UploadLogsResponse { Logged = false } };
            try
            {
                var token = request.Token;
                if (token == null)
                {
                    result.ErrorMessage = "Invalid Token.";
                    result.StatusCode = "400";
                    return Ok(result);
                }

                var error = string.Empty;
                string userName = string.Empty;
                int checkTokenUserId = 0;
                ClientCom.CheckToken(_iConfiguration, token, ref error, ref userName, ref checkTokenUserId);
                if (!string.IsNullOrWhiteSpace(error))
                {
                    result.ErrorMessage = error;
                    result.StatusCode = "400";
                    return Ok(result);
                }

                if (request.LogItems != null && request.LogItems.Count > 0)
                {
                    result.StatusCode = "200";
                    result.Response.Logged = true;

                    IDbConnection dbConnection = null;
                    // The column order and the parameter names must match the parameters added
                    // below. Thread, PID, logger, app and timing get fixed values, and DBNAME is
                    // always NULL.
                    var query = @"INSERT INTO LOG ([DATE],[THREAD],[LEVEL],[LOGGER],[MESSAGE],[EXCEPTION],[DBNAME],[USER],[SESSION],[PID],[APP],[TIME_MS]) VALUES (@log_date, @thread, @log_level, @logger, @message, @exception, @dbname, @dbuser, @session, @pid, @app, @timing)";
                    var connStr = _iConfiguration.GetValue<string>("SeltavanConfiguration:LogConnectionString") ?? string.Empty;
                    dbConnection = ConnectionManager.CreateConnection(connStr);
                    var provider = ConnectionManager.GetProvider();

                    // Each item has its own try block. One bad item is logged at debug level and
                    // skipped, and the rest are still inserted over the same connection.
                    for (var i = 0; i < request.LogItems.Count; i++)
                    {
                        try
                        {
                            var logItem = request.LogItems[i];
                            var parameters = new List<IDataParameter>();

                            // A missing LogTime makes .Value throw InvalidOperationException,
                            // which skips the item through the per-item catch.
                            parameters.Add(ConnectionManager.CreateParameter("@log_date", DbType.DateTime2, 64, ParameterDirection.Input, "DATE", logItem.LogTime!.Value));
                            parameters.Add(ConnectionManager.CreateParameter("@thread", DbType.String, 1, ParameterDirection.Input, "THREAD", "1"));

                            if (!logItem.LogLevel.HasValue)
                            {
                                throw new InvalidOperationException("LogLevel fehlt.");
                            }
                            // The level is stored as its ToString text, with the parameter size
                            // set to that text's length.
                            var logLeve = logItem.LogLevel.Value.ToString();
                            parameters.Add(ConnectionManager.CreateParameter("@log_level", DbType.String, logLeve.Length, ParameterDirection.Input, "LEVEL", logLeve));

                            parameters.Add(ConnectionManager.CreateParameter("@logger", DbType.String, "WebClient".Length, ParameterDirection.Input, "LOGGER", "WebClient"));

                            var message = logItem.LogText ?? string.Empty;
                            parameters.Add(ConnectionManager.CreateParameter("@message", DbType.String, message.Length, ParameterDirection.Input, "MESSAGE", message));

                            // A null exception, or one whose text is empty, is stored as DB NULL
                            // instead of an empty string.
                            if (logItem.Exception == null)
                            {
                                parameters.Add(ConnectionManager.CreateParameter("@exception", DbType.String, 1, ParameterDirection.Input, "EXCEPTION", DBNull.Value));
                            }
                            else
                            {
                                var exception = logItem.Exception?.ToString() ?? "";
                                if (string.IsNullOrEmpty(exception))
                                {
                                    parameters.Add(ConnectionManager.CreateParameter("@exception", DbType.String, 1, ParameterDirection.Input, "EXCEPTION", DBNull.Value));
                                }
                                else
                                {
                                    parameters.Add(ConnectionManager.CreateParameter("@exception", DbType.String, exception.Length, ParameterDirection.Input, "EXCEPTION", exception));
                                }
                            }

                            parameters.Add(ConnectionManager.CreateParameter("@dbname", DbType.String, 1, ParameterDirection.Input, "DBNAME", DBNull.Value));
                            parameters.Add(ConnectionManager.CreateParameter("@dbuser", DbType.String, userName.Length, ParameterDirection.Input, "USER", userName));
                            // The session column holds the token cut to 255 characters. A
                            // 300-character token stores its first 255, and a shorter token is
                            // stored whole.
                            parameters.Add(ConnectionManager.CreateParameter("@session", DbType.String, 255, ParameterDirection.Input, "SESSION", token.Length > 255 ? token[..255] : token));
                            parameters.Add(ConnectionManager.CreateParameter("@pid", DbType.String, 1, ParameterDirection.Input, "PID", "1"));
                            parameters.Add(ConnectionManager.CreateParameter("@app", DbType.String, "WebClient".Length, ParameterDirection.Input, "APP", "WebClient"));
                            parameters.Add(ConnectionManager.CreateParameter("@timing", DbType.Int32, 10, ParameterDirection.Input, "TIME_MS", -1));

                            ConnectionManager.ExecuteCommand(dbConnection, provider, query, false, false, parameters);
                        }
                        catch (Exception ex)
                        {
                            PririDex.Common.Logging.Log4NetLogger.Debug(typeof(AuthenticateController), "UploadLogEvents failed", ex);
                        }
                    }

                    // The connection is closed once, after all items. An exception while creating
                    // it skips this and reaches the outer catch.
                    dbConnection.Close();
                    dbConnection.Dispose();
                }

                return Ok(result);
            }
            catch (Exception ex)
            {
                //Return error message
                result.ErrorMessage = ex.Message;
                result.StatusCode = "400";
                return Ok(result);
            }
        }


        /// <summary>
        /// CheckToken returns the user's object id through nObjectId, which selects the group data.
        /// DatamodelService.GetGrpInfo returns an array whose element 0 is the payload and whose
        /// element 1 is the error text. An empty payload turns element 1 into a 400.
        /// </summary>
        [HttpGet("GetGrpInfo")]
        public IActionResult GetGrpInfo(string token)
        {
            try
            {
                var error = string.Empty;
                string checkTokenUser = string.Empty;
                int nObjectId = 0;
                ClientCom.CheckToken(_iConfiguration, token, ref error, ref checkTokenUser, ref nObjectId);
                if (!string.IsNullOrWhiteSpace(error))
                {
                    return BadRequest(error);
                }
                var returnVal = DatamodelService.GetGrpInfo(_iConfiguration, nObjectId);
                if (!string.IsNullOrEmpty(returnVal[0]))
                {
                    return Ok(returnVal[0]);
                }

                return BadRequest(returnVal[1]);
            }
            catch (Exception ex)
            {
                //Return error message
                var error = "Authentifizierung nicht erfolgreich: " + ex.Message;
                return BadRequest(error);
            }
        }

        /// <summary>
        /// liveGroups defaults to false and is passed on unchanged. The rights are looked up by the
        /// token string, not by the object id from CheckToken. A null result gives 400.
        /// </summary>
        [HttpGet("GetClassRights")]
        public IActionResult GetClassRights(string token, bool liveGroups = false)
        {
            try
            {
                var error = string.Empty;
                string checkTokenUser = string.Empty;
                int nObjectId = 0;
                ClientCom.CheckToken(_iConfiguration, token, ref error, ref checkTokenUser, ref nObjectId);
                if (!string.IsNullOrWhiteSpace(error))
                {
                    return BadRequest(error);
                }
                var returnVal = DatamodelService.GetClassRights(this._iConfiguration, token, liveGroups);
                if (returnVal == null)
                {
                    return BadRequest("Rechte konnten nicht gelesen werden.");
                }

                return Ok(returnVal);
            }
            catch (Exception ex)
            {
                //Return error message
                var error = "Authentifizierung nicht erfolgreich: " + ex.Message;
                return BadRequest(error);
            }
        }


        /// <summary>
        /// Reads the USERS row whose OBJECT_ID is the id carried by the token. The reply is a
        /// one-element JSON array, [{"Columns": [...], "Data": ...}], that pairs each column's name
        /// and type with the rows that ReadJson produced.
        /// </summary>
        [HttpGet("GetUsrInfo")]
        public IActionResult GetUsrInfo(string token)
        {
            IDbConnection m_odbcConnection = null;
            try
            {
                var error = string.Empty;
                string checkTokenUser = string.Empty;
                int nObjectId = 0;
                ClientCom.CheckToken(_iConfiguration, token, ref error, ref checkTokenUser, ref nObjectId);
                if (!string.IsNullOrWhiteSpace(error))
                {
                    return BadRequest(error);
                }

                var strSql = "SELECT * FROM \"USERS\" WHERE \"OBJECT_ID\" = @1";

                // This uses the main connection string, not the log database used by
                // UploadLogEvents.
                m_odbcConnection = ConnectionManager.CreateConnection(this._iConfiguration.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? string.Empty);
                var provider = ConnectionManager.GetProvider();

                var m_lstParams = new ArrayList();
                m_lstParams.Add(ConnectionManager.CreateParameter("@1", DbType.Int32, 10, ParameterDirection.Input, "OBJECT_ID", nObjectId));
                ArrayList columns = new ArrayList(), types = new ArrayList();
                StringBuilder strReturn;
                try
                {
                    Exception? readError = null;
                    // Besides the data JSON, ReadJson fills columns and types as parallel lists,
                    // one entry per result column.
                    strReturn = ConnectionManager.ReadJson(m_odbcConnection, provider, strSql, m_lstParams, ref columns, ref types, ref readError);
                }
                catch (Exception exSql)
                {
                    return BadRequest("Fehler beim SQL: " + exSql.Message);
                }
                finally
                {
                    m_odbcConnection.Close();
                    m_odbcConnection.Dispose();
                    m_odbcConnection = null;
                }


                List<ColumnType> returnColumns = new List<ColumnType>();

                for (var i = 0; i < columns.Count; i++)
                {
                    ColumnType ct = new ColumnType();
                    ct.ColumnName = columns[i]?.ToString();
                    // types[i] belongs to columns[i] at the same index, and the cast assumes each
                    // entry is a System.Type.
                    ct.Type = (System.Type)types[i];
                    returnColumns.Add(ct);
                }

                var colString = JsonSerializer.Serialize(returnColumns, new JsonSerializerOptions { WriteIndented = false, Converters = { new TypeConverter() } });
                var sb = new StringBuilder();
                sb.Append("[");
                sb.Append("{");
                sb.Append("\"Columns\": "); sb.Append(colString);
                sb.Append(",");
                sb.Append("\"Data\": ");
                sb.Append(strReturn.ToString());
                sb.Append("}");
                sb.Append("]");
                return Ok(sb.ToString());

            }
            catch (Exception ex)
            {
                //Return error message
                var error = "Authentifizierung nicht erfolgreich: " + ex.Message;
                return BadRequest(error);
            }
            finally
            {
                if (m_odbcConnection != null)
                    m_odbcConnection.Close();
                if (m_odbcConnection != null)
                    m_odbcConnection.Dispose();
            }
        }

        /// <summary>
        /// Unlike the other endpoints, it uses CheckToken's bool result to decide validity. A valid
        /// token object is returned unchanged.
        /// </summary>
        [HttpPost("[controller]/CheckAuthenticate", Name = "CheckAuthenticate")]
        public IActionResult CheckAuthenticate(AuthenticationToken token)
        {
            // The readiness check sits outside the try, so it runs before any token validation.
            if (!_seltavanResources.IsInialized())
            {
                return Unauthorized("Server startet noch.");
            }

            try
            {
                var error = string.Empty;
                if (!ClientCom.CheckToken(_iConfiguration, token.Token ?? string.Empty, ref error))
                {
                    return BadRequest(error);
                }

                return Ok(token);
            }
            catch (Exception ex)
            {
                //Return error message
                var error = "Authentifizierung nicht erfolgreich: " + ex.Message;
                return BadRequest(error);
            }
        }
    }
}
