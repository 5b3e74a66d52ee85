/*
 * Serves HTTP endpoints that read object descriptions, lock rows and profile card data for classes
 * of a data model, plus one POST that forwards object edits to PririDexServiceCore. Each action
 * first validates the caller's token through ClientCom.CheckToken, and the reads then check select
 * rights through IsClassReadAllowed. Profile card actions ask a connected client for the SQL
 * behind a card through ClientCom.HandleXMLDocument, cache it per class id and card name in
 * StaticSeltavanResourcesService, run it, and return [{"Columns":…,"Data":…}]. GetRtcDataForPc
 * depends on that cache and fills it by calling GetObjectDataForPc first.
 */
using log4net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Sentry;
using PririDex.Common.Database;
using PririDex.Common.Enum;
using PririDex.Common.Objects;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Common.Serialization;
using PririDex.Server.WebApi.Communication;
using PririDex.Server.WebApi.Hubs;
using PririDex.Server.WebApi.Objects;
using PririDex.Server.WebApi.Services;
using System.Collections;
using System.Collections.Concurrent;
using System.Data;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml;
using Class = PririDex.Common.Objects.Seltavan.Class;
using ClassColumn = PririDex.Common.Objects.Seltavan.ClassColumn;
using DataResult = PririDex.Common.Database.DataResult;
using HttpRequest = Microsoft.AspNetCore.Http.HttpRequest;


namespace PririDex.Server.WebApi.Controllers
{
    /// <summary>
    /// The class route is the root, and each action route starts with the [controller] token, which
    /// ASP.NET Core replaces with the class name minus the Controller suffix. GetObjectLock for
    /// class 5 and object 12 is therefore reached at /HandleObject/GetObjectLock/5/12, and the
    /// HandleObject action's literal route lands on /HandleObject. [ApiController] makes the
    /// framework bind complex parameters such as the request objects from the body, and it answers
    /// model binding failures with 400 before the action runs.
    /// </summary>
    [ApiController]
    [Route("/")]
    public class HandleObjectController : ControllerBase
    {
        /// <summary>
        /// Supplies the database connection string under the key
        /// SeltavanConfiguration:ConnectionString and is handed on to every token check, rights
        /// lookup and ClientCom call.
        /// </summary>
        private readonly IConfiguration configuration;
        /// <summary>
        /// Holds ClassManager and PcManager for metadata and the three nested caches
        /// PcObjectDataSql, PcObjectDataRtcSql and PcObjectDataRtcColumns, each keyed first by
        /// class id and then by card name. This controller only adds to them with TryAdd and never
        /// replaces or removes an entry, so the first SQL stored for a class and card stays in use.
        /// </summary>
        private readonly StaticSeltavanResourcesService _seltavanResources;
        /// <summary>
        /// Passed as the hub to ClientCom.HandleXMLDocument when profile card SQL is requested, and
        /// to PririDexServiceCore.HandleObject. The description endpoints pass hub: null instead.
        /// </summary>
        private readonly IHubContext<IXVONIXClientHub> _hubContext;

        /// <summary>
        /// Dependencies arrive through ASP.NET Core constructor injection. The controller only
        /// stores the three references and does no other setup.
        /// </summary>
        public HandleObjectController(
            IConfiguration config,
            StaticSeltavanResourcesService seltavanResources,
            IHubContext<IXVONIXClientHub> ixvonixClientHub
        )
        {

            this.configuration = config;
            this._seltavanResources = seltavanResources;
            this._hubContext = ixvonixClientHub;
        }
        /// <summary>
        /// Builds a fixed result and returns the text produced by
        /// Converter.SerializeSingeObjectData. The result is one ObjectData with a single int
        /// column OBJECT_ID and one row whose OBJECT_ID is 888. The output therefore depends only
        /// on that converter, and the action touches neither the token check nor the database.
        /// </summary>
        [HttpGet]
        [Route("[controller]/TestJson")]
        public IActionResult TestJson()
        {
            List<ObjectData> objectDatas = new List<ObjectData>()
            {
                new ObjectData()
                {
                    // Columns describes each field by name and CLR type. typeof(int) matches the
                    // value 888 that the row below stores under the same key.
                    Columns = new List<ColumnType>()
                    {
                        new ColumnType()
                        {
                            ColumnName = "OBJECT_ID",
                            Type = typeof(int)
                        }
                    }
                }
            };
            // Rows are dictionaries keyed by column name, and they use the same key OBJECT_ID that
            // the Columns entry declares.
            Dictionary<string, object> row = new Dictionary<string, object>();
            row.Add("OBJECT_ID", 888);
            // Data is set to a new List<object> and then reached through a cast to that same list
            // so the row can be added.
            objectDatas[0].Data = new List<object>();
            ((List<object>)objectDatas[0].Data).Add(row);
            string resultText = Converter.SerializeSingeObjectData(objectDatas);
            return Ok(resultText);
        }
        /// <summary>
        /// Sends the request to a connected client as a Base64 JSON payload inside a
        /// GetObjectDescription XML element, then turns the client's answer back into
        /// GetObjectDescriptionResponse. The body matches GetObjectDescription step for step, so a
        /// change to the exchange format has to be made in both actions to keep them in step.
        /// </summary>
        [HttpPost]
        [Route("[controller]/RegisterObjectNotify")]
        public IActionResult RegisterObjectNotify(GetObjectDescriptionRequest? request)
        {
            // Failures are reported inside the envelope, not through the HTTP status, because both
            // return statements use Ok. StatusCode stays "400" unless a GetObjectDescription
            // answer node is found and deserialized, which is the single place it becomes "200".
            SeltavanApiResponse<GetObjectDescriptionResponse>? responseObject = new SeltavanApiResponse<GetObjectDescriptionResponse>() { StatusCode = "400" };
            string? error = string.Empty;
            // A missing Token is sent as the text EMPTY, so the check still runs and reports its
            // own error. Any message written into error ends the request before the client is
            // contacted.
            ClientCom.CheckToken(configuration, request.Token ?? "EMPTY", ref error);
            if (!string.IsNullOrWhiteSpace(error))
            {
                responseObject.ErrorMessage = error;
                return Ok(responseObject);
            }
            try
            {
                // The payload is the whole request serialized with StandardSerializerOptions,
                // encoded as UTF-8 and then as Base64. The element content is therefore plain
                // ASCII whatever the declared iso-8859-1 encoding; for example, the JSON {"a":1}
                // travels as eyJhIjoxfQ==. XmlEscape is applied to that Base64 text before it is
                // appended.
                StringBuilder? xml = new StringBuilder();

                xml.Append("<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>");
                xml.Append("<GetObjectDescription>");

                JsonSerializerOptions? options = StandardSerializerOptions.GetOptions();
                string? jsonResult = System.Text.Json.JsonSerializer.Serialize(request, options);
                jsonResult = Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonResult));
                xml.Append(PririDex.Common.Objects.HelpFunctions.XmlEscape(jsonResult));
                xml.Append("</GetObjectDescription>");
                // The first attempt uses the overload with an empty string argument and no hub
                // context. error is passed by ref, so any text written into it is kept for the
                // empty-result branch below.
                string? xmlResult = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), configuration,
                    xml.ToString(),
                    request.Token ?? "EMPTY",
                    string.Empty,
                    hub: null,
                    ref error);
                // A second call is made only when the first returns exactly the string
                // </NOCLIENT>. It goes through another overload with the same XML and token and
                // the arguments " /DUMMY", "", "FALSE" and 30. Its result replaces xmlResult and
                // goes through the same parsing code.
                if (xmlResult == "</NOCLIENT>")
                {
                    xmlResult = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), configuration,
                        xml.ToString(),
                        request.Token ?? "EMPTY",
                        " /DUMMY",
                        "",
                        "FALSE",
                         ref error,
                         30
                        );
                }
                // The answer must parse as XML whose root is GetObjectDescription, and its inner
                // XML is taken as Base64 of UTF-8 JSON. When that node is absent, the envelope
                // keeps "400" and carries no message.
                if (!string.IsNullOrEmpty(xmlResult))
                {
                    try
                    {
                        XmlDocument? doc = new XmlDocument();
                        doc.LoadXml(xmlResult);
                        XmlNode? answer = doc.SelectSingleNode("GetObjectDescription");
                        if (answer != null)
                        {
                            jsonResult = Encoding.UTF8.GetString(Convert.FromBase64String(answer.InnerXml));
                            // These settings are built here and not taken from
                            // StandardSerializerOptions, which the outgoing request uses. Property
                            // names in the answer are matched under the camelCase policy, so a
                            // property ErrorMessage is filled from the JSON key errorMessage.
                            options = new JsonSerializerOptions
                            {
                                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                                WriteIndented = false
                            };
                            responseObject.Response = System.Text.Json.JsonSerializer.Deserialize<GetObjectDescriptionResponse>(jsonResult, options);
                            responseObject.StatusCode = "200";
                        }
                    }
                    catch (Exception exc)
                    {
                        // Malformed XML, invalid Base64, or JSON that does not fit the response
                        // type ends here. The exception message becomes the envelope's
                        // ErrorMessage, and the status stays "400".
                        responseObject.ErrorMessage = exc.Message;
                    }
                }
                else
                {

                    // A null or empty result carries no answer. The message is filled only if
                    // HandleXMLDocument reported one; otherwise the caller gets "400" with no
                    // message.
                    if (!string.IsNullOrEmpty(error))
                    {
                        responseObject.ErrorMessage = error;
                    }
                }
            }
            catch (Exception exc)
            {
                // Catches failures while serializing the request or calling the client, and the
                // envelope keeps "400".
                responseObject.ErrorMessage = exc.Message;
            }


            return Ok(responseObject);
        }
        /// <summary>
        /// Follows the same round trip as RegisterObjectNotify. The token is checked, the request
        /// travels as Base64 JSON in a GetObjectDescription element, the call is retried through
        /// the second HandleXMLDocument overload on &lt;/NOCLIENT&gt;, and the answer is
        /// deserialized with camelCase into the envelope.
        /// </summary>
        [HttpPost]
        [Route("[controller]/GetObjectDescription")]
        public IActionResult GetObjectDescription(GetObjectDescriptionRequest? request)
        {
            // The envelope starts at "400", and only a decoded answer switches it to "200".
            SeltavanApiResponse<GetObjectDescriptionResponse>? responseObject = new SeltavanApiResponse<GetObjectDescriptionResponse>() { StatusCode = "400" };
            string? error = string.Empty;
            ClientCom.CheckToken(configuration, request.Token ?? "EMPTY", ref error);
            if (!string.IsNullOrWhiteSpace(error))
            {
                responseObject.ErrorMessage = error;
                return Ok(responseObject);
            }
            try
            {
                StringBuilder? xml = new StringBuilder();

                xml.Append("<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>");
                xml.Append("<GetObjectDescription>");

                JsonSerializerOptions? options = StandardSerializerOptions.GetOptions();
                string? jsonResult = System.Text.Json.JsonSerializer.Serialize(request, options);
                jsonResult = Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonResult));
                xml.Append(PririDex.Common.Objects.HelpFunctions.XmlEscape(jsonResult));
                xml.Append("</GetObjectDescription>");
                string? xmlResult = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), configuration,
                    xml.ToString(),
                    request.Token ?? "EMPTY",
                    string.Empty,
                    hub: null,
                    ref error);
                // The second attempt on </NOCLIENT> mirrors RegisterObjectNotify argument for
                // argument.
                if (xmlResult == "</NOCLIENT>")
                {
                    xmlResult = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), configuration,
                        xml.ToString(),
                        request.Token ?? "EMPTY",
                        " /DUMMY",
                        "",
                        "FALSE",
                         ref error,
                         30
                        );
                }
                if (!string.IsNullOrEmpty(xmlResult))
                {
                    try
                    {
                        XmlDocument? doc = new XmlDocument();
                        doc.LoadXml(xmlResult);
                        XmlNode? answer = doc.SelectSingleNode("GetObjectDescription");
                        if (answer != null)
                        {
                            // InnerXml rather than InnerText is decoded, so the element has to
                            // hold bare Base64 text with no child markup for FromBase64String to
                            // accept it.
                            jsonResult = Encoding.UTF8.GetString(Convert.FromBase64String(answer.InnerXml));
                            options = new JsonSerializerOptions
                            {
                                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                                WriteIndented = false
                            };
                            responseObject.Response = System.Text.Json.JsonSerializer.Deserialize<GetObjectDescriptionResponse>(jsonResult, options);
                            responseObject.StatusCode = "200";
                        }
                    }
                    catch (Exception exc)
                    {
                        responseObject.ErrorMessage = exc.Message;
                    }
                }
                else
                {

                    if (!string.IsNullOrEmpty(error))
                    {
                        responseObject.ErrorMessage = error;
                    }
                }
            }
            catch (Exception exc)
            {
                responseObject.ErrorMessage = exc.Message;
            }


            return Ok(responseObject);
        }
        /// <summary>
        /// Returns who holds the lock on one object, read from GO_OBJECT_LOCKS joined to USERS and
        /// wrapped in the status envelope. Every return uses Ok, and the token comes from the query
        /// string.
        /// </summary>
        [HttpGet]
        [Route("[controller]/GetObjectLock/{classId}/{objectId}")]
        public IActionResult GetObjectLock(int classId, int objectId, string? token)
        {
            string? error = string.Empty;
            string? checkToken = string.Empty;
            ClientCom.CheckToken(configuration, token, ref error, ref checkToken);
            SeltavanApiResponse<ObjectLockInformation>? response = new SeltavanApiResponse<ObjectLockInformation>();
            if (!string.IsNullOrWhiteSpace(error))
            {
                response.StatusCode = "400";
                response.ErrorMessage = error;
                return Ok(response);
            }
            // The rights list for this token is fetched from DatamodelService and checked for
            // select on classId before any SQL runs. Missing rights give StatusCode "403" with the
            // message Kein Zugriff.
            if (!IsClassReadAllowed(DatamodelService.GetClassRights(configuration, token, true), classId))
            {
                response.StatusCode = "403";
                response.ErrorMessage = "Kein Zugriff.";
                return Ok(response);
            }
            try
            {

                // The class and object ids go in as the Int32 parameters @P1 and @P2. The join on
                // USER_ID adds the owning user's LOGIN to the lock columns.
                string sql = "select L.*, U.\"LOGIN\" FROM \"GO_OBJECT_LOCKS\" L, \"USERS\" U WHERE U.\"OBJECT_ID\" = L.\"USER_ID\" AND L.\"CLASS_ID\" = @P1 AND L.\"OBJECT_ID\" = @P2";
                List<IDataParameter>? parameter = new List<IDataParameter>();
                parameter.Add(ConnectionManager.CreateParameter("@P1", DbType.Int32, 10, ParameterDirection.Input, "CLASS_ID", classId));
                parameter.Add(ConnectionManager.CreateParameter("@P2", DbType.Int32, 10, ParameterDirection.Input, "OBJECT_ID", objectId));
                // ReadDictionary reports SQL errors through result.Exception, so that field is
                // checked before any row is read. Each row is a dictionary keyed by column name.
                DataResult result = ConnectionManager.ReadDictionary(configuration.GetValue<string>("SeltavanConfiguration:ConnectionString"), sql, parameter);
                ObjectLockInformation lockInfo = new ObjectLockInformation();
                if (result.Exception != null)
                {
                    response.StatusCode = "400";
                    response.ErrorMessage = "Fehler beim SQL: " + result.Exception.Message;
                    return Ok(response);
                }

                // Only the first row is used. Each field is copied only when its column is
                // present, so a result without CLIENT or OSUSER leaves that property at its
                // default. TIMESTAMP is cast straight to DateTime, so a value of another type
                // throws and is reported by the catch below as an SQL error.
                if (result.Data != null && result.Data.Count > 0)
                {
                    if (result.Data[0].ContainsKey("TIMESTAMP"))
                    {
                        lockInfo.TimeStamp = (DateTime)result.Data[0]["TIMESTAMP"];
                    }
                    if (result.Data[0].ContainsKey("CLIENT"))
                    {
                        lockInfo.ClientMachine = result.Data[0]["CLIENT"].ToString();
                    }
                    if (result.Data[0].ContainsKey("OSUSER"))
                    {
                        lockInfo.OsUser = result.Data[0]["OSUSER"].ToString();
                    }
                    if (result.Data[0].ContainsKey("LOGIN"))
                    {
                        lockInfo.Login = result.Data[0]["LOGIN"].ToString();
                    }

                    // The ids in the answer are the ones from the route, not values read from the
                    // row.
                    lockInfo.ClassId = classId;
                    lockInfo.ObjectId = objectId;
                    response.StatusCode = "200";
                    response.ErrorMessage = null;
                    response.Response = lockInfo;
                    return Ok(response);
                }

            }
            catch (Exception exc)
            {
                response.StatusCode = "400";
                response.ErrorMessage = "Fehler beim SQL: " + exc.Message;
                return Ok(response);
            }
            // Reached when the query succeeds but returns no row for that class and object. error
            // is empty or whitespace here because the token check passed, so the caller sees "400"
            // with that blank message.
            response.StatusCode = "400";
            response.ErrorMessage = error;
            return Ok(response);

        }
        /// <summary>
        /// Returns real-time data for one column of a profile card. The cached RTC SQL for the
        /// class and card is run with only rtcColumn's placeholder bound to objectId, and every
        /// other placeholder is replaced by the literal null. The result has the same
        /// [{"Columns":…,"Data":…}] shape as the other profile card actions.
        /// </summary>
        [HttpGet]
        [Route("[controller]/GetRtcDataForPc/{classId}/{objectId}")]
        public async Task<IActionResult> GetRtcDataForPc(int classId, int objectId, string cardName, string rtcColumn, string? token)
        {
            // Tags the current Sentry span, if there is one, with class, object and column. The
            // null-conditional calls let the action run when no span is active.
            var pcSpan = Sentry.SentrySdk.GetSpan();
            pcSpan?.SetTag("pc.class_id", classId.ToString());
            pcSpan?.SetTag("pc.object_id", objectId.ToString());
            pcSpan?.SetTag("pc.rtc_column", rtcColumn ?? string.Empty);
            string? error = string.Empty;
            string? checkToken = string.Empty;
            ClientCom.CheckToken(configuration, token, ref error, ref checkToken);
            if (!string.IsNullOrWhiteSpace(error))
            {
                return BadRequest(error);
            }
            // An unknown class id ends the request with 400 before any rights are fetched.
            Class? classItem = _seltavanResources.ClassManager.GetClass(classId);
            if (classItem == null)
            {
                return BadRequest("Klasse mit der Id " + classId + " existiert nicht.");
            }
            if (!IsClassReadAllowed(DatamodelService.GetClassRights(configuration, token, true), classId))
            {
                return StatusCode(403, "Kein Zugriff.");
            }
            ProfileCard? profileCard = _seltavanResources.PcManager.GetProfileCard(classId, cardName);
            if (profileCard == null)
            {
                return BadRequest("Profilkarte mit der Id " + classId + " und Karte '" + cardName + "' existiert nicht.");
            }
            string[]? columns = Array.Empty<string>();
            string sql = string.Empty;
            // When no main SQL is cached for this class and card, GetObjectDataForPc is awaited
            // with objectId -1 only to fill the caches, and its IActionResult is discarded. If
            // that call fails, the RTC caches stay empty and the action ends with the empty
            // BadRequest at the bottom. When the main SQL is cached but no RTC entry was ever
            // stored, no refill is attempted.
            if (!_seltavanResources.PcObjectDataSql.ContainsKey(classId) || !_seltavanResources.PcObjectDataSql[classId].ContainsKey(cardName))
            {
                await GetObjectDataForPc(classId, -1, cardName, token);
            }
            // The two lookups are guarded separately. A class and card with main SQL but no RTC
            // data leave columns empty and sql as the empty string.
            if (_seltavanResources.PcObjectDataRtcColumns.ContainsKey(classId) && _seltavanResources.PcObjectDataRtcColumns[classId].ContainsKey(cardName))
            {
                columns = _seltavanResources.PcObjectDataRtcColumns[classId][cardName];
            }
            if (_seltavanResources.PcObjectDataRtcSql.ContainsKey(classId) && _seltavanResources.PcObjectDataRtcSql[classId].ContainsKey(cardName))
            {
                sql = _seltavanResources.PcObjectDataRtcSql[classId][cardName];
            }
            // Placeholders in the RTC SQL are numbered from 10 by column position and written with
            // four digits. With columns ["A","B","C"] and rtcColumn "B", @0011 becomes the Int32
            // parameter holding objectId, while @0010 and @0012 are replaced by null in the SQL
            // text. Replace returns a new string, so the cached text keeps every placeholder for
            // later calls.
            if (columns.Contains(rtcColumn))
            {
                ArrayList parameters = new ArrayList();
                for (int i = 0; i < columns.Length; i++)
                {
                    if (columns[i] == rtcColumn)
                    {
                        // The parameter's source column is rtcColumn, and its value is the
                        // objectId from the route.
                        parameters.Add(ConnectionManager.CreateParameter("@" + (10 + i).ToString("0000"), DbType.Int32, 10, ParameterDirection.Input, rtcColumn, objectId));
                    }
                    else
                    {
                        sql = sql.Replace("@" + (10 + i).ToString("0000"), "null");
                    }
                }
                if (parameters.Count > 0)
                {
                    IDbConnection? con = null;
                    StringBuilder? json = new StringBuilder();
                    error = string.Empty;
                    ArrayList columnTypesSql = new ArrayList();
                    ArrayList columnOrderSql = new ArrayList();
                    // A child span wraps the query and records the result size as result_chars. It
                    // is finished with Ok, or with the exception in the catch.
                    var querySpan = Sentry.SentrySdk.GetSpan()?.StartChild("profilecard.query_rtc", $"class {classId} col {rtcColumn}");
                    try
                    {
                        // A missing connection string returns from inside the try. The finally
                        // still runs, and con is null at that point.
                        String? connString = (configuration.GetValue<string>("SeltavanConfiguration:ConnectionString"));
                        if (String.IsNullOrEmpty(connString))
                        {
                            return BadRequest("Datenbankverbindung ist nicht konfiguriert.");
                        }
                        con = ConnectionManager.CreateConnection(connString);
                        var provider = ConnectionManager.GetProvider();

                        Exception? exc = null;
                        // ReadJson runs the SQL on con and returns the rows as JSON text. It also
                        // fills columnOrderSql and columnTypesSql by ref in matching order. Its
                        // error comes back through exc and is rethrown, so one catch handles the
                        // span, Sentry and the response.
                        json = ConnectionManager.ReadJson(con, provider, sql, parameters, ref columnOrderSql, ref columnTypesSql, ref exc);
                        if (exc != null)
                        {
                            throw exc;
                        }
                        querySpan?.SetMeasurement("result_chars", json.Length, MeasurementUnit.Custom("char"));
                        querySpan?.Finish(SpanStatus.Ok);
                    }
                    catch (Exception exc)
                    {
                        querySpan?.Finish(exc);
                        // The exception goes to Sentry with tags naming this operation, the ids
                        // and the column. The caller receives its message as a 400.
                        Sentry.SentrySdk.CaptureException(exc, scope =>
                        {
                            scope.SetTag("pc.operation", "HandleObject/GetRtcDataForPc");
                            scope.SetTag("pc.class_id", classId.ToString());
                            scope.SetTag("pc.object_id", objectId.ToString());
                            scope.SetTag("pc.rtc_column", rtcColumn ?? string.Empty);
                        });
                        return BadRequest("Fehler beim SQL: " + exc.Message);
                    }
                    finally
                    {
                        // Close and Dispose run whether the query succeeded, failed or returned
                        // early, and both are skipped when no connection was created.
                        if (con != null)
                            con.Close();
                        if (con != null)
                            con.Dispose();
                    }
                    // Names and types are read by the same index, so the two lists have to stay
                    // the same length and in the same order. Each type entry is cast to
                    // System.Type, and any other value makes the cast throw.
                    List<ColumnType>? types = new List<ColumnType>();
                    for (int i = 0; i < columnOrderSql.Count; i++)
                    {
                        ColumnType type = new ColumnType();
                        type.ColumnName = columnOrderSql[i]?.ToString() ?? string.Empty;
                        type.Type = (Type)columnTypesSql[i];
                        types.Add(type);
                    }
                    // TypeConverter is registered because System.Text.Json cannot serialize
                    // System.Type values by default, and ColumnType carries one per column.
                    JsonSerializerOptions? optionsSer = new JsonSerializerOptions { WriteIndented = false, Converters = { new TypeConverter() } };
                    string? pkResult = System.Text.Json.JsonSerializer.Serialize(types, optionsSer);
                    StringBuilder? resultBuilder = new StringBuilder();
                    // The output is a one-element array whose object holds Columns and Data. json
                    // is appended as raw text without re-encoding, so it must already be valid
                    // JSON, giving for example [{"Columns": [{…},{…}],"Data": [{…}]}].
                    resultBuilder.Append("[");
                    resultBuilder.Append("{");
                    resultBuilder.Append("\"Columns\": ");
                    resultBuilder.Append(pkResult);
                    resultBuilder.Append(",");
                    resultBuilder.Append("\"Data\": ");
                    resultBuilder.Append(json);
                    resultBuilder.Append("}");
                    resultBuilder.Append("]");
                    return Ok(resultBuilder.ToString());
                }
            }
            // Reached when rtcColumn is not one of the cached RTC columns, which includes the case
            // where none are cached. The 400 carries an empty message.
            return BadRequest("");
        }
        /// <summary>
        /// Returns profile card data for the link object that joins classId/objectId to
        /// linkedClassId/linkedObjectId. It finds the association or relation class between the two
        /// classes and uses that class's card and SQL. It then looks up the link row's OBJECT_ID in
        /// the link table and runs the card SQL for that id.
        /// </summary>
        [HttpGet]
        [Route("[controller]/GetObjectDataForPcLnk/{classId}/{objectId}/{linkedClassId}/{linkedObjectId}")]
        public async Task<IActionResult> GetObjectDataForPcLnk(int classId, int objectId, int linkedClassId, int linkedObjectId, string cardName, string? token)
        {
            var pcSpan = Sentry.SentrySdk.GetSpan();
            pcSpan?.SetTag("pc.class_id", classId.ToString());
            pcSpan?.SetTag("pc.object_id", objectId.ToString());
            pcSpan?.SetTag("pc.linked_class_id", linkedClassId.ToString());
            pcSpan?.SetTag("pc.card_name", cardName);
            string error = string.Empty;
            string? checkToken = string.Empty;
            ClientCom.CheckToken(configuration, token, ref error, ref checkToken);
            if (!string.IsNullOrWhiteSpace(error))
            {
                return BadRequest(error);
            }
            // Both classes are loaded asynchronously and must exist. The rights list is then
            // fetched once, and select right is required on both classes.
            Class classItem = await _seltavanResources.ClassManager.GetClassAsync(classId);
            if (classItem == null)
            {
                return BadRequest("Klasse mit der Id " + classId + " existiert nicht.");
            }
            Class linkedClassItem = await _seltavanResources.ClassManager.GetClassAsync(linkedClassId);
            if (linkedClassItem == null)
            {
                return BadRequest("Klasse mit der Id " + linkedClassId + " existiert nicht.");
            }
            ClassRightsResponse? classRights = DatamodelService.GetClassRights(configuration, token, true);
            if (!IsClassReadAllowed(classRights, classId) || !IsClassReadAllowed(classRights, linkedClassId))
            {
                return StatusCode(403, "Kein Zugriff.");
            }
            // The first link combination of classItem that fits wins. An ASSOCIATION fits only
            // with classId as child and linkedClassId as parent. A RELATION fits in either
            // direction and also when a side equals a class's SuperClassId. Example: for classItem
            // 10 with super class 3 and linked class 20, a RELATION with parent 3 and child 20
            // matches through the super class and supplies its LinkClassId.
            int lnkClassId = -1;
            foreach (LinkCombination lnkCombination in classItem.LinkCombinations)
            {
                if (lnkCombination.ClassType == ClassType.ASSOCIATION)
                {
                    if (lnkCombination.ChildClassId == classId && lnkCombination.ParentClassId == linkedClassId)
                    {
                        lnkClassId = lnkCombination.LinkClassId;
                        break;
                    }
                }
                else if (lnkCombination.ClassType == ClassType.RELATION)
                {
                    if (lnkCombination.ParentClassId == classItem.Id || lnkCombination.ParentClassId == classItem.SuperClassId)
                    {
                        if (lnkCombination.ChildClassId == linkedClassItem.Id || lnkCombination.ChildClassId == linkedClassItem.SuperClassId)
                        {
                            lnkClassId = lnkCombination.LinkClassId;
                            break;
                        }
                    }
                    else if (lnkCombination.ChildClassId == classItem.Id || lnkCombination.ChildClassId == classItem.SuperClassId)
                    {
                        if (lnkCombination.ParentClassId == linkedClassItem.Id || lnkCombination.ParentClassId == linkedClassItem.SuperClassId)
                        {
                            lnkClassId = lnkCombination.LinkClassId;
                            break;
                        }
                    }
                }
            }
            Class? lnkClassItem = null;
            // lnkClassId stays -1 when no combination fits. The class lookup is then skipped, so
            // the error text names class -1.
            if (lnkClassId > 0)
            {
                lnkClassItem = await _seltavanResources.ClassManager.GetClassAsync(lnkClassId);
            }
            if (lnkClassItem == null)
            {
                return BadRequest("Klasse mit der Id " + lnkClassId + " existiert nicht.");
            }
            // From here on, the profile card and every cache entry are keyed by the link class id,
            // not by classId. They therefore use the same keys as GetObjectDataForPc calls made
            // directly for that link class and card.
            ProfileCard? profileCard = _seltavanResources.PcManager.GetProfileCard(lnkClassId, cardName);
            if (profileCard == null)
            {
                return BadRequest("Profilkarte mit der Id " + lnkClassId + " und Karte '" + cardName + "' existiert nicht.");
            }
            string sql = string.Empty;
            if (_seltavanResources.PcObjectDataSql.ContainsKey(lnkClassId) && _seltavanResources.PcObjectDataSql[lnkClassId].ContainsKey(cardName))
            {
                sql = _seltavanResources.PcObjectDataSql[lnkClassId][cardName];
            }
            else
            {
                // The request to the client names the link class with OBJECT_ID 1.
                // GetObjectDataForPc instead sends the object id it was given, and otherwise the
                // XML is built the same way.
                StringBuilder xml = new StringBuilder();
                List<string> columns = new List<string>();
                List<string> projections = new List<string>();
                xml.Append("<OBJECTDATA>");
                xml.Append("<OBJECT>");
                xml.Append("<CLASS_ID>");
                xml.Append(lnkClassId.ToString());
                xml.Append("</CLASS_ID>");
                xml.Append("<OBJECT_ID>");
                xml.Append("1");
                xml.Append("</OBJECT_ID>");
                xml.Append("</OBJECT>");
                xml.Append("<COLUMNS>");
                // Every control on every tab adds a COLUMN element for its ColumnName if the class
                // has that column. For Reference columns with RefClassId above 0 whose RefType is
                // one of the nine listed types, a <P> element carries the control's ProjectionId,
                // or -1 when that is negative. A projectionId of -2 means no projection and leaves
                // <P> out. Example: a VIEW reference OWNER to class 42 with ProjectionId 7 gives
                // key OWNER_PROJ_42_7_OWNER and <COLUMN><NAME>OWNER</NAME><P>7</P></COLUMN>.
                for (int i = 0; i < profileCard.TabPages.Count; i++)
                {
                    for (int k = 0; k < profileCard.TabPages[i].Controls.Count; k++)
                    {
                        PcControl control = profileCard.TabPages[i].Controls[k];
                        string columnName = control.ColumnName;
                        string XMLAttributeName = string.Empty;
                        int projectionId = -2;
                        if (_seltavanResources.ClassManager.HasColumn(lnkClassItem, columnName))
                        {

                            ClassColumn column = _seltavanResources.ClassManager.GetColumn(lnkClassItem, columnName);
                            if (column != null && column.RefClassId > 0 && column.Type == (int)SSColumnType.Reference)
                            {
                                if (column.RefType == (int)ClassType.PROJECTION ||
                                    column.RefType == (int)ClassType.MAP ||
                                    column.RefType == (int)ClassType.VIEW ||
                                    column.RefType == (int)ClassType.REPLICATE ||
                                    column.RefType == (int)ClassType.GRAPH_DEFINITION ||
                                    column.RefType == (int)ClassType.PROCESS ||
                                    column.RefType == (int)ClassType.PATH ||
                                    column.RefType == (int)ClassType.PATH_DEFINITION ||
                                    column.RefType == (int)ClassType.BUTTON)
                                {
                                    if (control.ProjectionId > -1)
                                    {
                                        projectionId = control.ProjectionId;
                                    }
                                    else
                                    {
                                        projectionId = -1;
                                    }
                                    XMLAttributeName = "PROJ_" + column.RefClassId + "_" + projectionId + "_" + columnName;
                                }
                            }
                            // The de-duplication key joins the column name with the projection
                            // part. A plain column NAME gets the key NAME_ and is sent once
                            // however many controls show it, while the same reference column with
                            // two different projection ids is sent twice.
                            XMLAttributeName = columnName + "_" + XMLAttributeName;
                            if (!columns.Contains(XMLAttributeName))
                            {
                                columns.Add(XMLAttributeName);
                                xml.Append("<COLUMN>");
                                xml.Append("<NAME>");
                                xml.Append(columnName);
                                xml.Append("</NAME>");
                                if (projectionId > -2)
                                {
                                    xml.Append("<P>");
                                    xml.Append(projectionId.ToString());
                                    xml.Append("</P>");
                                }
                                xml.Append("</COLUMN>");
                            }
                        }
                    }
                }
                xml.Append("</COLUMNS>");
                xml.Append("</OBJECTDATA>");
                // The client is reached through the hub context. A null, empty or malformed answer
                // makes LoadXml throw, and the caller then gets the text HandleXMLDocument put
                // into error or, if that is blank, the parser's message.
                string xmlResult = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), configuration,
                    xml.ToString(),
                    token,
                    string.Empty,
                    _hubContext,
                    ref error
                    );
                XmlDocument doc = new XmlDocument();
                try
                {
                    doc.LoadXml(xmlResult);
                }
                catch (Exception exc)
                {
                    return BadRequest(string.IsNullOrWhiteSpace(error) ? "Fehler: " + exc.Message : error);
                }
                // An ErrorMessage element under an OBJECTDATA node turns into a 400 carrying the
                // first one's text, before any SQL is read.
                XmlNodeList lstMessages = doc.SelectNodes(".//OBJECTDATA/ErrorMessage");
                if (lstMessages != null && lstMessages.Count > 0)
                {
                    return BadRequest("Fehler: " + lstMessages[0]?.InnerText);
                }
                // ALLDATA holds the card's main SQL as Base64 of UTF-8 text. Without it there is
                // nothing to run, and the request ends.
                XmlNode? answerNode = doc.SelectSingleNode(".//OBJECTDATA/SQL/ALLDATA");
                if (answerNode != null)
                {
                    sql = Encoding.UTF8.GetString(Convert.FromBase64String(answerNode.InnerText));
                }
                else
                {
                    return BadRequest("Fehler: Keine SQL-Abfrage vom Client erhalten.");
                }
                // ContainsKey followed by TryAdd lets concurrent requests race without exceptions.
                // Whichever TryAdd lands first keeps its value, and later ones are ignored.
                if (!_seltavanResources.PcObjectDataSql.ContainsKey(lnkClassId))
                {
                    _seltavanResources.PcObjectDataSql.TryAdd(lnkClassId, new ConcurrentDictionary<string, string>());
                }
                if (!_seltavanResources.PcObjectDataSql[lnkClassId].ContainsKey(cardName))
                {
                    _seltavanResources.PcObjectDataSql[lnkClassId].TryAdd(cardName, sql);
                }
                // RTC data is cached only when both the SQL and the column list are present.
                // RTCDATACOLS is split on semicolons, so A;B;C becomes ["A","B","C"], and that
                // array's order fixes the placeholder numbers GetRtcDataForPc replaces. The sql
                // variable holds the RTC text for the next few steps.
                XmlNode? answerNodeRtcData = doc.SelectSingleNode(".//OBJECTDATA/SQL/RTCDATA/RTCDATASQL");
                XmlNode? answerNodeRtcCols = doc.SelectSingleNode(".//OBJECTDATA/SQL/RTCDATA/RTCDATACOLS");
                if (answerNodeRtcData != null && answerNodeRtcCols != null)
                {
                    sql = Encoding.UTF8.GetString(Convert.FromBase64String(answerNodeRtcData.InnerText));
                    string[] columns4Rtc = answerNodeRtcCols.InnerText.Split(";".ToCharArray());
                    if (!_seltavanResources.PcObjectDataRtcSql.ContainsKey(lnkClassId))
                    {
                        _seltavanResources.PcObjectDataRtcSql.TryAdd(lnkClassId, new ConcurrentDictionary<string, string>());
                    }
                    if (!_seltavanResources.PcObjectDataRtcSql[lnkClassId].ContainsKey(cardName))
                    {
                        _seltavanResources.PcObjectDataRtcSql[lnkClassId].TryAdd(cardName, sql);
                    }
                    if (!_seltavanResources.PcObjectDataRtcColumns.ContainsKey(lnkClassId))
                    {
                        _seltavanResources.PcObjectDataRtcColumns.TryAdd(lnkClassId, new ConcurrentDictionary<string, string[]>());
                    }
                    if (!_seltavanResources.PcObjectDataRtcColumns[lnkClassId].ContainsKey(cardName))
                    {
                        _seltavanResources.PcObjectDataRtcColumns[lnkClassId].TryAdd(cardName, columns4Rtc);
                    }
                }
                // This re-read sets sql back from the RTC text to the main SQL; without it, the
                // RTC query would run as the card data below. When another request stored its
                // value first, that stored value is the one used.
                if (_seltavanResources.PcObjectDataSql.ContainsKey(lnkClassId) && _seltavanResources.PcObjectDataSql[lnkClassId].ContainsKey(cardName))
                {
                    sql = _seltavanResources.PcObjectDataSql[lnkClassId][cardName];
                }
            }
            IDbConnection? con = null;
            StringBuilder? resultSql = new StringBuilder();
            error = string.Empty;
            ArrayList columnTypesSql = new ArrayList();
            ArrayList columnOrderSql = new ArrayList();
            // The span description names classId and the route's objectId, even though the card
            // SQL runs for the link object.
            var querySpan = Sentry.SentrySdk.GetSpan()?.StartChild("profilecard.query_data", $"class {classId} obj {objectId}");
            try
            {
                string sqlResult = string.Empty;
                List<IDataParameter> sqlParameter = null;
                string connString = (configuration.GetValue<string>("SeltavanConfiguration:ConnectionString"));
                con = ConnectionManager.CreateConnection(connString);
                var provider = ConnectionManager.GetProvider();
                // For an ASSOCIATION, the link row is found by PAR_OBJECT_ID = linkedObjectId and
                // SON_OBJECT_ID = objectId, and its OBJECT_ID replaces linkedObjectId.
                // linkedObjectId is reset to -1 first, so a missing row leaves -1. A link class of
                // any other type keeps the linkedObjectId from the route.
                if (lnkClassItem.Type == (int)ClassType.ASSOCIATION)
                {
                    // QuoteIdentifier wraps the table name taken from class metadata, while the
                    // ids go in as parameters.
                    sqlResult = "SELECT \"CLASS_ID\", \"OBJECT_ID\" FROM " + ConnectionManager.QuoteIdentifier(lnkClassItem.TableName) + " WHERE \"PAR_OBJECT_ID\" = @parObjectId";
                    sqlResult += " AND \"SON_OBJECT_ID\" = @sonObjectId";
                    sqlParameter = new List<IDataParameter>
                    {
                        ConnectionManager.CreateParameter("@parObjectId", DbType.Int32, 10, ParameterDirection.Input, "PAR_OBJECT_ID", linkedObjectId),
                        ConnectionManager.CreateParameter("@sonObjectId", DbType.Int32, 10, ParameterDirection.Input, "SON_OBJECT_ID", objectId),
                    };
                    linkedObjectId = -1;
                    DataResult linkIdResult = await ConnectionManager.ReadDictionaryAsync(connString, sqlResult, sqlParameter);
                    if (linkIdResult != null && linkIdResult.Data != null && linkIdResult.Data.Count > 0 && linkIdResult.Columns != null && linkIdResult.Data[0].TryGetValue("OBJECT_ID", out object res))
                    {
                        // The id is parsed from the value's text form. When no row matches,
                        // linkedObjectId stays -1 and the card SQL runs for that id.
                        linkedObjectId = Int32.Parse(res.ToString() ?? "0");
                    }
                }
                else if (lnkClassItem.Type == (int)ClassType.RELATION)
                {
                    // For a RELATION, the link row may hold the pair in either slot order. The
                    // query therefore accepts classId/objectId in the 1 columns with the linked
                    // pair in the 2 columns, or the reverse.
                    sqlResult = "SELECT \"CLASS_ID\", \"OBJECT_ID\" FROM " + ConnectionManager.QuoteIdentifier(lnkClassItem.TableName) + " WHERE ";
                    sqlResult += " (CLASS_ID1 = @classId AND OBJECT_ID1 = @objectId AND ";
                    sqlResult += "CLASS_ID2 = @linkedClassId AND OBJECT_ID2 = @linkedObjectId)";
                    sqlResult += " OR ";
                    sqlResult += " (CLASS_ID2 = @classId AND OBJECT_ID2 = @objectId AND ";
                    sqlResult += "CLASS_ID1 = @linkedClassId AND OBJECT_ID1 = @linkedObjectId)";
                    sqlParameter = new List<IDataParameter>
                    {
                        ConnectionManager.CreateParameter("@classId", DbType.Int32, 10, ParameterDirection.Input, "CLASS_ID", classId),
                        ConnectionManager.CreateParameter("@objectId", DbType.Int32, 10, ParameterDirection.Input, "OBJECT_ID", objectId),
                        ConnectionManager.CreateParameter("@linkedClassId", DbType.Int32, 10, ParameterDirection.Input, "CLASS_ID", linkedClassId),
                        ConnectionManager.CreateParameter("@linkedObjectId", DbType.Int32, 10, ParameterDirection.Input, "OBJECT_ID", linkedObjectId),

                    };
                    linkedObjectId = -1;
                    DataResult linkIdResult = await ConnectionManager.ReadDictionaryAsync(connString, sqlResult, sqlParameter);
                    if (linkIdResult != null && linkIdResult.Data != null && linkIdResult.Data.Count > 0 && linkIdResult.Columns != null && linkIdResult.Data[0].TryGetValue("OBJECT_ID", out object res))
                    {
                        linkedObjectId = Int32.Parse(res.ToString() ?? "0");
                    }
                }
                // The card SQL takes one Int32 parameter @1, bound here to the link object's id
                // found above.
                List<IDataParameter> eParameters = new List<IDataParameter>()
                    {
                        ConnectionManager.CreateParameter("@1", DbType.Int32, 10, ParameterDirection.Input, "OBJECT_ID", linkedObjectId)
                    };
                DataResult result = await ConnectionManager.ReadDictionaryAsync(connString, sql, eParameters);
                if (result.Exception != null)
                {
                    throw result.Exception;
                }
                // Column names and types are copied from the result metadata in result order, so
                // that the Columns part can be built after the connection is closed.
                for (int i = 0; result.Columns != null && i < result.Columns.Count; i++)
                {
                    columnOrderSql.Add(result.Columns[i].Name);
                    columnTypesSql.Add(result.Columns[i].ColType);
                }
                if (result.Data != null)
                {
                    // Rows are serialized as ReadDictionaryAsync returned them, one indented JSON
                    // object per row keyed by column name.
                    resultSql = new StringBuilder(JsonSerializer.Serialize(result.Data, new JsonSerializerOptions { WriteIndented = true }));
                }
                querySpan?.SetMeasurement("result_columns", result.Columns?.Count ?? 0, MeasurementUnit.Custom("item"));
                querySpan?.SetMeasurement("result_chars", resultSql.Length, MeasurementUnit.Custom("char"));
                querySpan?.Finish(SpanStatus.Ok);
            }
            catch (Exception exc)
            {
                // Failures go to Sentry tagged as HandleObject/GetObjectData with classId and the
                // route's objectId, and the caller receives a 400 with the message.
                querySpan?.Finish(exc);
                Sentry.SentrySdk.CaptureException(exc, scope =>
                {
                    scope.SetTag("pc.operation", "HandleObject/GetObjectData");
                    scope.SetTag("pc.class_id", classId.ToString());
                    scope.SetTag("pc.object_id", objectId.ToString());
                });
                return BadRequest("Fehler beim SQL: " + exc.Message);
            }
            finally
            {
                if (con != null)
                    con.Close();
                if (con != null)
                    con.Dispose();
            }
            // Assembles the same one-element Columns/Data array as GetRtcDataForPc, using the
            // metadata gathered before the connection was closed.
            List<ColumnType>? columnTypes = new List<ColumnType>();
            for (int i = 0; i < columnOrderSql.Count; i++)
            {
                ColumnType type = new ColumnType();
                type.ColumnName = columnOrderSql[i]?.ToString() ?? string.Empty;
                type.Type = (Type)columnTypesSql[i];
                columnTypes.Add(type);
            }
            JsonSerializerOptions? options = new JsonSerializerOptions { WriteIndented = false, Converters = { new TypeConverter() } };
            string pkResult = System.Text.Json.JsonSerializer.Serialize(columnTypes, options);
            StringBuilder? result2 = new StringBuilder();
            result2.Append("[");
            result2.Append("{");
            result2.Append("\"Columns\": ");
            result2.Append(pkResult);
            result2.Append(",");
            result2.Append("\"Data\": ");
            result2.Append(resultSql);
            result2.Append("}");
            result2.Append("]");
            return Ok(result2.ToString());
        }
        /// <summary>
        /// Grants read only when a rights object is present and
        /// ClassRightsAuthorization.HasSelectRight reports select right for the class, so a null
        /// rights response denies access. Being internal and static, it is used by every read
        /// action without depending on controller state.
        /// </summary>
        internal static bool IsClassReadAllowed(ClassRightsResponse? rights, int classId)
        {
            return rights != null && ClassRightsAuthorization.HasSelectRight(rights, classId);
        }

        [HttpGet]
        [Route("[controller]/GetObjectDataForPc/{classId}/{objectId}")]
        public async Task<IActionResult> GetObjectDataForPc(int classId, int objectId, string? cardName, string? token)
        {
            var pcSpan = Sentry.SentrySdk.GetSpan();
            pcSpan?.SetTag("pc.class_id", classId.ToString());
            pcSpan?.SetTag("pc.object_id", objectId.ToString());
            pcSpan?.SetTag("pc.card_name", cardName);
            string? error = string.Empty;
            string? checkToken = string.Empty;
            ClientCom.CheckToken(configuration, token, ref error, ref checkToken);
            if (!string.IsNullOrWhiteSpace(error))
            {
                return BadRequest(error);
            }
            // Ends with 400 when the resource service has no ClassManager, before any class lookup
            // is tried.
            if (_seltavanResources.ClassManager == null)
            {
                return BadRequest("Server ist nicht initialisiert");
            }
            Class? classItem = _seltavanResources.ClassManager.GetClass(classId);
            if (classItem == null)
            {
                return BadRequest("Klasse mit der Id " + classId + " existiert nicht.");
            }
            if (!IsClassReadAllowed(DatamodelService.GetClassRights(configuration, token, true), classId))
            {
                return StatusCode(403, "Kein Zugriff.");
            }
            ProfileCard? profileCard = _seltavanResources.PcManager.GetProfileCard(classId, cardName);
            if (profileCard == null)
            {
                return BadRequest("Profilkarte mit der Id " + classId + " und Karte '" + cardName + "' existiert nicht.");
            }
            string sql = string.Empty;
            // The cache key is only class id and card name. The SQL built for the first object
            // requested therefore serves every later object of that class and card, and the object
            // id enters only through @1.
            if (_seltavanResources.PcObjectDataSql.ContainsKey(classId) && _seltavanResources.PcObjectDataSql[classId].ContainsKey(cardName))
            {
                sql = _seltavanResources.PcObjectDataSql[classId][cardName];
            }
            else
            {
                StringBuilder? xml = new StringBuilder();
                List<string> columns = new List<string>();
                List<string> projections = new List<string>();
                xml.Append("<OBJECTDATA>");
                xml.Append("<OBJECT>");
                xml.Append("<CLASS_ID>");
                xml.Append(classId.ToString());
                xml.Append("</CLASS_ID>");
                xml.Append("<OBJECT_ID>");
                // The actual object id is sent, which is -1 when this is called from
                // GetRtcDataForPc.
                xml.Append(objectId.ToString());
                xml.Append("</OBJECT_ID>");
                xml.Append("</OBJECT>");
                xml.Append("<COLUMNS>");
                for (int i = 0; i < profileCard.TabPages.Count; i++)
                {
                    for (int k = 0; k < profileCard.TabPages[i].Controls.Count; k++)
                    {
                        PcControl control = profileCard.TabPages[i].Controls[k];
                        string columnName = control.ColumnName;
                        string XMLAttributeName = string.Empty;
                        int projectionId = -2;
                        // Collects columns exactly as GetObjectDataForPcLnk does, but against
                        // classItem, with the same projection handling and de-duplication key.
                        if (_seltavanResources.ClassManager.HasColumn(classItem, columnName))
                        {

                            ClassColumn column = _seltavanResources.ClassManager.GetColumn(classItem, columnName);
                            if (column != null && column.RefClassId > 0 && column.Type == (int)SSColumnType.Reference)
                            {
                                if (column.RefType == (int)ClassType.PROJECTION ||
                                    column.RefType == (int)ClassType.MAP ||
                                    column.RefType == (int)ClassType.VIEW ||
                                    column.RefType == (int)ClassType.REPLICATE ||
                                    column.RefType == (int)ClassType.GRAPH_DEFINITION ||
                                    column.RefType == (int)ClassType.PROCESS ||
                                    column.RefType == (int)ClassType.PATH ||
                                    column.RefType == (int)ClassType.PATH_DEFINITION ||
                                    column.RefType == (int)ClassType.BUTTON)
                                {
                                    if (control.ProjectionId > -1)
                                    {
                                        projectionId = control.ProjectionId;
                                    }
                                    else
                                    {
                                        projectionId = -1;
                                    }
                                    XMLAttributeName = "PROJ_" + column.RefClassId + "_" + projectionId + "_" + columnName;
                                }
                            }
                            XMLAttributeName = columnName + "_" + XMLAttributeName;
                            if (!columns.Contains(XMLAttributeName))
                            {
                                columns.Add(XMLAttributeName);
                                xml.Append("<COLUMN>");
                                xml.Append("<NAME>");
                                xml.Append(columnName);
                                xml.Append("</NAME>");
                                if (projectionId > -2)
                                {
                                    xml.Append("<P>");
                                    xml.Append(projectionId.ToString());
                                    xml.Append("</P>");
                                }
                                xml.Append("</COLUMN>");
                            }
                        }
                    }
                }
                xml.Append("</COLUMNS>");
                xml.Append("</OBJECTDATA>");
                // Any non-blank error from this call is only used if the answer then fails to
                // parse.
                string xmlResult = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), configuration,
                    xml.ToString(),
                    token,
                    string.Empty,
                    _hubContext,
                    ref error
                    );
                XmlDocument doc = new XmlDocument();
                try
                {
                    doc.LoadXml(xmlResult);
                }
                catch (Exception exc)
                {
                    return BadRequest(string.IsNullOrWhiteSpace(error) ? "Fehler: " + exc.Message : error);
                }
                // A reported client error stops the request before anything is cached.
                XmlNodeList lstMessages = doc.SelectNodes(".//OBJECTDATA/ErrorMessage");
                if (lstMessages != null && lstMessages.Count > 0)
                {
                    return BadRequest("Fehler: " + lstMessages[0]?.InnerText);
                }
                XmlNode? answerNode = doc.SelectSingleNode(".//OBJECTDATA/SQL/ALLDATA");
                if (answerNode != null)
                {
                    sql = Encoding.UTF8.GetString(Convert.FromBase64String(answerNode.InnerText));
                }
                else
                {
                    return BadRequest("Fehler: Keine SQL-Abfrage vom Client erhalten.");
                }
                // The main SQL is stored under classId and cardName; an existing entry is left as
                // it is.
                if (!_seltavanResources.PcObjectDataSql.ContainsKey(classId))
                {
                    _seltavanResources.PcObjectDataSql.TryAdd(classId, new ConcurrentDictionary<string, string>());
                }
                if (!_seltavanResources.PcObjectDataSql[classId].ContainsKey(cardName))
                {
                    _seltavanResources.PcObjectDataSql[classId].TryAdd(cardName, sql);
                }
                XmlNode? answerNodeRtcData = doc.SelectSingleNode(".//OBJECTDATA/SQL/RTCDATA/RTCDATASQL");
                XmlNode? answerNodeRtcCols = doc.SelectSingleNode(".//OBJECTDATA/SQL/RTCDATA/RTCDATACOLS");
                // When both RTC nodes are present, their SQL and column list are cached under the
                // same keys for GetRtcDataForPc.
                if (answerNodeRtcData != null && answerNodeRtcCols != null)
                {
                    sql = Encoding.UTF8.GetString(Convert.FromBase64String(answerNodeRtcData.InnerText));
                    string[] columns4Rtc = answerNodeRtcCols.InnerText.Split(";".ToCharArray());
                    if (!_seltavanResources.PcObjectDataRtcSql.ContainsKey(classId))
                    {
                        _seltavanResources.PcObjectDataRtcSql.TryAdd(classId, new ConcurrentDictionary<string, string>());
                    }
                    if (!_seltavanResources.PcObjectDataRtcSql[classId].ContainsKey(cardName))
                    {
                        _seltavanResources.PcObjectDataRtcSql[classId].TryAdd(cardName, sql);
                    }
                    if (!_seltavanResources.PcObjectDataRtcColumns.ContainsKey(classId))
                    {
                        _seltavanResources.PcObjectDataRtcColumns.TryAdd(classId, new ConcurrentDictionary<string, string[]>());
                    }
                    if (!_seltavanResources.PcObjectDataRtcColumns[classId].ContainsKey(cardName))
                    {
                        _seltavanResources.PcObjectDataRtcColumns[classId].TryAdd(cardName, columns4Rtc);
                    }
                }
                // Restores sql to the main SQL, which also picks up a value stored first by a
                // concurrent request.
                if (_seltavanResources.PcObjectDataSql.ContainsKey(classId) && _seltavanResources.PcObjectDataSql[classId].ContainsKey(cardName))
                {
                    sql = _seltavanResources.PcObjectDataSql[classId][cardName];
                }
            }
            IDbConnection? con = null;
            StringBuilder? resultSql = new StringBuilder();
            error = string.Empty;
            ArrayList columnTypesSql = new ArrayList();
            ArrayList columnOrderSql = new ArrayList();
            var querySpan = Sentry.SentrySdk.GetSpan()?.StartChild("profilecard.query_data", $"class {classId} obj {objectId}");
            try
            {
                string connString = (configuration.GetValue<string>("SeltavanConfiguration:ConnectionString"));
                con = ConnectionManager.CreateConnection(connString);
                var provider = ConnectionManager.GetProvider();
                List<IDataParameter> eParameters = new List<IDataParameter>()
                    {
                        ConnectionManager.CreateParameter("@1", DbType.Int32, 10, ParameterDirection.Input, "OBJECT_ID", objectId)
                    };
                // result.Exception is rethrown so the catch sends it to Sentry and returns 400.
                DataResult result = await ConnectionManager.ReadDictionaryAsync(connString, sql, eParameters);
                if (result.Exception != null)
                {
                    throw result.Exception;
                }
                for (int i = 0; result.Columns != null && i < result.Columns.Count; i++)
                {
                    columnOrderSql.Add(result.Columns[i].Name);
                    columnTypesSql.Add(result.Columns[i].ColType);
                }
                if (result.Data != null)
                {
                    // Data stays an empty builder when result.Data is null, and the measurement
                    // below then records zero characters.
                    resultSql = new StringBuilder(JsonSerializer.Serialize(result.Data, new JsonSerializerOptions { WriteIndented = true }));
                }
                querySpan?.SetMeasurement("result_columns", result.Columns?.Count ?? 0, MeasurementUnit.Custom("item"));
                querySpan?.SetMeasurement("result_chars", resultSql.Length, MeasurementUnit.Custom("char"));
                querySpan?.Finish(SpanStatus.Ok);
            }
            catch (Exception exc)
            {
                querySpan?.Finish(exc);
                Sentry.SentrySdk.CaptureException(exc, scope =>
                {
                    scope.SetTag("pc.operation", "HandleObject/GetObjectData");
                    scope.SetTag("pc.class_id", classId.ToString());
                    scope.SetTag("pc.object_id", objectId.ToString());
                });
                return BadRequest("Fehler beim SQL: " + exc.Message);
            }
            finally
            {
                if (con != null)
                    con.Close();
                if (con != null)
                    con.Dispose();
            }
            List<ColumnType>? columnTypes = new List<ColumnType>();
            for (int i = 0; i < columnOrderSql.Count; i++)
            {
                ColumnType type = new ColumnType();
                type.ColumnName = columnOrderSql[i]?.ToString() ?? string.Empty;
                type.Type = (Type)columnTypesSql[i];
                columnTypes.Add(type);
            }
            JsonSerializerOptions? options = new JsonSerializerOptions { WriteIndented = false, Converters = { new TypeConverter() } };
            string pkResult = System.Text.Json.JsonSerializer.Serialize(columnTypes, options);
            StringBuilder? result2 = new StringBuilder();
            result2.Append("[");
            result2.Append("{");
            result2.Append("\"Columns\": ");
            result2.Append(pkResult);
            result2.Append(",");
            result2.Append("\"Data\": ");
            result2.Append(resultSql);
            result2.Append("}");
            result2.Append("]");
            return Ok(result2.ToString());
        }
        /// <summary>
        /// Returns profile card data for several objects of one class, given as a comma-separated
        /// ids value. The card SQL is obtained and cached as in GetObjectDataForPc, using the first
        /// valid id for the client request. It then runs once per id, and the rows are joined into
        /// a single Data array.
        /// </summary>
        [HttpGet]
        [Route("[controller]/GetObjectsDataForPc/{classId}")]
        public async Task<IActionResult> GetObjectsDataForPc(int classId, string? cardName, string? token, string ids)
        {
            var pcSpan = Sentry.SentrySdk.GetSpan();
            pcSpan?.SetTag("pc.class_id", classId.ToString());
            string? error = string.Empty;
            string? checkToken = string.Empty;
            ClientCom.CheckToken(configuration, token, ref error, ref checkToken);
            if (!string.IsNullOrWhiteSpace(error))
            {
                return BadRequest(error);
            }
            Class? classItem = _seltavanResources.ClassManager.GetClass(classId);
            if (classItem == null)
            {
                return BadRequest("Klasse mit der Id " + classId + " existiert nicht.");
            }
            if (!IsClassReadAllowed(DatamodelService.GetClassRights(configuration, token, true), classId))
            {
                return StatusCode(403, "Kein Zugriff.");
            }
            ProfileCard? profileCard = _seltavanResources.PcManager.GetProfileCard(classId, cardName);
            if (profileCard == null)
            {
                return BadRequest("Profilkarte mit der Id " + classId + " und Karte '" + cardName + "' existiert nicht.");
            }
            string sql = string.Empty;
            // Entries that do not parse as Int32 are skipped without error, so "5,abc,7" yields
            // [5,7]. With no valid id, the client request uses object id 0 and no query is run.
            string[] idList = ids.Split(",");
            List<int> objectIds = new List<int>();
            foreach (string id in idList)
            {
                int intId = 0;
                if (Int32.TryParse(id, out intId))
                {
                    objectIds.Add(intId);
                }
            }
            // relevantCollectionId is the first valid id, 5 in that example. It is sent in the
            // OBJECT_ID element and used in the span description.
            int relevantCollectionId = 0;
            if (objectIds.Count > 0)
            {
                relevantCollectionId = objectIds[0];
            }
            if (_seltavanResources.PcObjectDataSql.ContainsKey(classId) && _seltavanResources.PcObjectDataSql[classId].ContainsKey(cardName))
            {
                sql = _seltavanResources.PcObjectDataSql[classId][cardName];
            }
            else
            {
                StringBuilder? xml = new StringBuilder();
                List<string> columns = new List<string>();
                List<string> projections = new List<string>();
                xml.Append("<OBJECTDATA>");
                xml.Append("<OBJECT>");
                xml.Append("<CLASS_ID>");
                xml.Append(classId.ToString());
                xml.Append("</CLASS_ID>");
                xml.Append("<OBJECT_ID>");
                xml.Append(relevantCollectionId.ToString());
                xml.Append("</OBJECT_ID>");
                xml.Append("</OBJECT>");
                xml.Append("<COLUMNS>");
                // Builds the same COLUMNS list as the single-object action, from every control on
                // every tab of the card.
                for (int i = 0; i < profileCard.TabPages.Count; i++)
                {
                    for (int k = 0; k < profileCard.TabPages[i].Controls.Count; k++)
                    {
                        PcControl control = profileCard.TabPages[i].Controls[k];
                        string columnName = control.ColumnName;
                        string XMLAttributeName = string.Empty;
                        int projectionId = -2;
                        if (_seltavanResources.ClassManager.HasColumn(classItem, columnName))
                        {

                            ClassColumn column = _seltavanResources.ClassManager.GetColumn(classItem, columnName);
                            if (column != null && column.RefClassId > 0 && column.Type == (int)SSColumnType.Reference)
                            {
                                if (column.RefType == (int)ClassType.PROJECTION ||
                                    column.RefType == (int)ClassType.MAP ||
                                    column.RefType == (int)ClassType.VIEW ||
                                    column.RefType == (int)ClassType.REPLICATE ||
                                    column.RefType == (int)ClassType.GRAPH_DEFINITION ||
                                    column.RefType == (int)ClassType.PROCESS ||
                                    column.RefType == (int)ClassType.PATH ||
                                    column.RefType == (int)ClassType.PATH_DEFINITION ||
                                    column.RefType == (int)ClassType.BUTTON)
                                {
                                    if (control.ProjectionId > -1)
                                    {
                                        projectionId = control.ProjectionId;
                                    }
                                    else
                                    {
                                        projectionId = -1;
                                    }
                                    XMLAttributeName = "PROJ_" + column.RefClassId + "_" + projectionId + "_" + columnName;
                                }
                            }
                            XMLAttributeName = columnName + "_" + XMLAttributeName;
                            if (!columns.Contains(XMLAttributeName))
                            {
                                columns.Add(XMLAttributeName);
                                xml.Append("<COLUMN>");
                                xml.Append("<NAME>");
                                xml.Append(columnName);
                                xml.Append("</NAME>");
                                if (projectionId > -2)
                                {
                                    xml.Append("<P>");
                                    xml.Append(projectionId.ToString());
                                    xml.Append("</P>");
                                }
                                xml.Append("</COLUMN>");
                            }
                        }
                    }
                }
                xml.Append("</COLUMNS>");
                xml.Append("</OBJECTDATA>");
                // As in GetObjectDataForPc, the answer is parsed, checked for ErrorMessage and
                // ALLDATA, and cached under classId and cardName.
                string xmlResult = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), configuration,
                    xml.ToString(),
                    token,
                    string.Empty,
                    _hubContext,
                    ref error
                    );
                XmlDocument doc = new XmlDocument();
                try
                {
                    doc.LoadXml(xmlResult);
                }
                catch (Exception exc)
                {
                    return BadRequest(string.IsNullOrWhiteSpace(error) ? "Fehler: " + exc.Message : error);
                }
                XmlNodeList lstMessages = doc.SelectNodes(".//OBJECTDATA/ErrorMessage");
                if (lstMessages != null && lstMessages.Count > 0)
                {
                    return BadRequest("Fehler: " + lstMessages[0]?.InnerText);
                }
                XmlNode? answerNode = doc.SelectSingleNode(".//OBJECTDATA/SQL/ALLDATA");
                if (answerNode != null)
                {
                    sql = Encoding.UTF8.GetString(Convert.FromBase64String(answerNode.InnerText));
                }
                else
                {
                    return BadRequest("Fehler: Keine SQL-Abfrage vom Client erhalten.");
                }
                if (!_seltavanResources.PcObjectDataSql.ContainsKey(classId))
                {
                    _seltavanResources.PcObjectDataSql.TryAdd(classId, new ConcurrentDictionary<string, string>());
                }
                if (!_seltavanResources.PcObjectDataSql[classId].ContainsKey(cardName))
                {
                    _seltavanResources.PcObjectDataSql[classId].TryAdd(cardName, sql);
                }
                XmlNode? answerNodeRtcData = doc.SelectSingleNode(".//OBJECTDATA/SQL/RTCDATA/RTCDATASQL");
                XmlNode? answerNodeRtcCols = doc.SelectSingleNode(".//OBJECTDATA/SQL/RTCDATA/RTCDATACOLS");
                if (answerNodeRtcData != null && answerNodeRtcCols != null)
                {
                    sql = Encoding.UTF8.GetString(Convert.FromBase64String(answerNodeRtcData.InnerText));
                    string[] columns4Rtc = answerNodeRtcCols.InnerText.Split(";".ToCharArray());
                    if (!_seltavanResources.PcObjectDataRtcSql.ContainsKey(classId))
                    {
                        _seltavanResources.PcObjectDataRtcSql.TryAdd(classId, new ConcurrentDictionary<string, string>());
                    }
                    if (!_seltavanResources.PcObjectDataRtcSql[classId].ContainsKey(cardName))
                    {
                        _seltavanResources.PcObjectDataRtcSql[classId].TryAdd(cardName, sql);
                    }
                    if (!_seltavanResources.PcObjectDataRtcColumns.ContainsKey(classId))
                    {
                        _seltavanResources.PcObjectDataRtcColumns.TryAdd(classId, new ConcurrentDictionary<string, string[]>());
                    }
                    if (!_seltavanResources.PcObjectDataRtcColumns[classId].ContainsKey(cardName))
                    {
                        _seltavanResources.PcObjectDataRtcColumns[classId].TryAdd(cardName, columns4Rtc);
                    }
                }
                // sql is restored to the main SQL after the RTC branch may have overwritten it.
                if (_seltavanResources.PcObjectDataSql.ContainsKey(classId) && _seltavanResources.PcObjectDataSql[classId].ContainsKey(cardName))
                {
                    sql = _seltavanResources.PcObjectDataSql[classId][cardName];
                }
            }
            IDbConnection? con = null;
            StringBuilder? resultSql = new StringBuilder();
            error = string.Empty;
            ArrayList columnTypesSql = new ArrayList();
            ArrayList columnOrderSql = new ArrayList();
            var querySpan = Sentry.SentrySdk.GetSpan()?.StartChild("profilecard.query_data", $"class {classId} obj {relevantCollectionId}");
            try
            {
                string connString = (configuration.GetValue<string>("SeltavanConfiguration:ConnectionString"));
                con = ConnectionManager.CreateConnection(connString);
                var provider = ConnectionManager.GetProvider();
                List<Dictionary<string, object>>? sqlResult = null;
                // Each id runs the same SQL with @1 bound to that id, in the order the ids were
                // given. A failure for any id aborts the whole request with 400, and rows already
                // read are dropped.
                foreach (int id in objectIds)
                {
                    List<IDataParameter>? eParameters = new List<IDataParameter>()
                    {
                        ConnectionManager.CreateParameter("@1", DbType.Int32, 10, ParameterDirection.Input, "OBJECT_ID", id)
                    };
                    DataResult result = await ConnectionManager.ReadDictionaryAsync(connString, sql, eParameters);
                    if (result.Exception != null)
                    {
                        throw result.Exception;
                    }
                    // Columns are merged by name across results. A name is added once, with the
                    // type from the first result that has it, and doAdd keeps columnTypesSql
                    // aligned with columnOrderSql.
                    for (int i = 0; result.Columns != null && i < result.Columns.Count; i++)
                    {
                        bool doAdd = false;
                        if (!columnOrderSql.Contains(result.Columns[i].Name))
                        {
                            columnOrderSql.Add(result.Columns[i].Name);
                            doAdd = true;
                        }
                        if (doAdd)
                        {
                            columnTypesSql.Add(result.Columns[i].ColType);
                        }
                    }
                    if (result.Data != null)
                    {
                        // The combined list is created on the first non-null Data, so the rows of
                        // all ids end up in one array in id order.
                        if (sqlResult == null)
                        {
                            sqlResult = new List<Dictionary<string, object>>();
                        }
                        sqlResult.AddRange(result.Data);
                    }
                }
                if (sqlResult != null)
                {
                    resultSql = new StringBuilder(JsonSerializer.Serialize(sqlResult, new JsonSerializerOptions { WriteIndented = true }));
                }
                // The objects measurement counts the valid ids, not the rows returned.
                querySpan?.SetMeasurement("objects", objectIds?.Count ?? 0, MeasurementUnit.Custom("item"));
                querySpan?.SetMeasurement("result_chars", resultSql.Length, MeasurementUnit.Custom("char"));
                querySpan?.Finish(SpanStatus.Ok);
            }
            catch (Exception exc)
            {
                querySpan?.Finish(exc);
            // Only the class id is tagged, since the failed query belongs to one of several
            // objects.
            Sentry.SentrySdk.CaptureException(exc, scope =>
            {
                    scope.SetTag("pc.operation", "HandleObject/GetObjectsDataForPc");
                    scope.SetTag("pc.class_id", classId.ToString());
                });
                return BadRequest("Fehler beim SQL: " + exc.Message);
            }
            finally
            {
                if (con != null)
                    con.Close();
                if (con != null)
                    con.Dispose();
            }
            List<ColumnType>? columnTypes = new List<ColumnType>();
            for (int i = 0; i < columnOrderSql.Count; i++)
            {
                ColumnType type = new ColumnType();
                type.ColumnName = columnOrderSql[i]?.ToString() ?? string.Empty;
                type.Type = (Type)columnTypesSql[i];
                columnTypes.Add(type);
            }
            JsonSerializerOptions? options = new JsonSerializerOptions { WriteIndented = false, Converters = { new TypeConverter() } };
            string pkResult = System.Text.Json.JsonSerializer.Serialize(columnTypes, options);
            StringBuilder? result2 = new StringBuilder();
            result2.Append("[");
            result2.Append("{");
            result2.Append("\"Columns\": ");
            result2.Append(pkResult);
            result2.Append(",");
            result2.Append("\"Data\": ");
            result2.Append(resultSql);
            result2.Append("}");
            result2.Append("]");
            return Ok(result2.ToString());
        }
        /// <summary>
        /// Validates obj.Token, using EMPTY when it is missing, then passes the object,
        /// configuration and hub context to PririDexServiceCore.HandleObject. It returns the object
        /// that call gives back.
        /// </summary>
        [HttpPost]
        [Route("HandleObject")]
        public IActionResult HandleObject(Common.Objects.HandleObject obj)
        {
            string error = String.Empty;
            string checkToken = string.Empty;
            ClientCom.CheckToken(configuration, obj.Token ?? "EMPTY", ref error, ref checkToken);
            if (!string.IsNullOrWhiteSpace(error))
            {
                return BadRequest(error);
            }
            // The returned object replaces obj. error is passed by ref and checked again, so a
            // processing error yields 400 even when an object came back.
            obj = PririDexServiceCore.HandleObject(configuration, _hubContext, obj, ref error);
            if (!string.IsNullOrWhiteSpace(error))
            {
                return BadRequest(error);
            }
            return Ok(obj);
        }
    }
}
