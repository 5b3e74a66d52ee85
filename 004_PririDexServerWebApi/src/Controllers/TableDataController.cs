/*
 * Serves three table-data endpoints for objects of the Seltavan class model. Definition loads a
 * stored 'Tabellendefinition' blob from the database and decodes its DiffGram XML into a summary.
 * Rows reads the 'Tabellendaten' rows that a link table ties to a parent object. Sync sends an
 * ADDTABLEDATA XML command through ClientCom and turns the reply into a status. Definition and
 * Rows first check the token and then check that the shared resources are ready. Sync runs behind
 * a static array of semaphores keyed by the token's hash, so calls that map to the same gate run
 * one at a time.
 */
using System.Data;
using System.Globalization;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using log4net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using PririDex.Common.Database;
using PririDex.Common.Helpers;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Server.WebApi.Communication;
using PririDex.Server.WebApi.Hubs;
using PririDex.Server.WebApi.Services;

namespace PririDex.Server.WebApi.Controllers
{
    /// <summary>
    /// Every action answers with HTTP 200 through Ok. The real outcome is in the body's StatusCode
    /// string, which starts as "400" and is changed only where a path sets "200" or "404".
    /// </summary>
    [ApiController]
    [Route("/")]
    public class TableDataController : ControllerBase
    {
        /// <summary>
        /// Class name looked up in the ClassManager to find the class whose table holds the table
        /// rows.
        /// </summary>
        private const string TabellendatenClassName = "Tabellendaten";
        /// <summary>
        /// Class name of the definition objects whose CN_DATA column holds the encoded table
        /// layout.
        /// </summary>
        private const string TabellendefinitionClassName = "Tabellendefinition";
        /// <summary>
        /// Set as ErrorCode on every failed Sync response, both for a handled failure and for a
        /// caught exception, and sent to Sentry under the same value.
        /// </summary>
        internal const string SyncFailedErrorCode = "TABLEDATA_SYNC_FAILED";

        /// <summary>
        /// There are 64 single-slot semaphores. Because the array is static, all controller
        /// instances share it. Tokens whose hashes fall into the same slot also wait on each other.
        /// </summary>
        private static readonly SemaphoreSlim[] SyncGates =
            Enumerable.Range(0, 64).Select(_ => new SemaphoreSlim(1, 1)).ToArray();
        /// <summary>
        /// Used to find the diffgr:diffgram element under the document root in
        /// DecodeTableDefinition.
        /// </summary>
        private static readonly XNamespace DiffGramNamespace =
            "urn:schemas-microsoft-com:xml-diffgram-v1";
        /// <summary>
        /// Used to read the msdata:rowOrder attribute that ReadRows sorts by.
        /// </summary>
        private static readonly XNamespace MsDataNamespace =
            "urn:schemas-microsoft-com:xml-msdata";

        private readonly IConfiguration _iConfiguration;
        private readonly StaticSeltavanResourcesService _seltavanResources;
        private readonly IHubContext<IXVONIXClientHub> _hubContext;
        private readonly ILog _logger;

        public TableDataController(IConfiguration iConfig, StaticSeltavanResourcesService seltavanResources,
            IHubContext<IXVONIXClientHub> ixvonixClientHub)
        {
            _iConfiguration = iConfig;
            _seltavanResources = seltavanResources;
            _hubContext = ixvonixClientHub;
            // The logger is fetched by a fixed name, not by type.
            _logger = LogManager.GetLogger("TableDataController");
        }

        [HttpGet("[controller]/Definition/{classId}", Name = "TableDataDefinition")]
        public IActionResult Definition(int classId, string tableName, string token)
        {
            var response = new SeltavanApiResponse<TableDefinitionResponse>
            {
                StatusCode = "400"
            };
            string sError = string.Empty;
            // A null token is replaced by "EMPTY" before the check. CheckToken signals failure
            // only through sError, so a non-blank sError is the rejection.
            ClientCom.CheckToken(_iConfiguration, token ?? "EMPTY", ref sError);
            if (!string.IsNullOrWhiteSpace(sError))
            {
                response.ErrorMessage = sError;
                return Ok(response);
            }

            try
            {
                // This runs inside the try, so an exception thrown while checking readiness still
                // ends in the 400 response with its message.
                if (!CheckResourcesReady(ref sError))
                {
                    response.ErrorMessage = sError;
                    return Ok(response);
                }

                Class pcDefinitionClass = _seltavanResources.ClassManager.GetClassByClassName(TabellendefinitionClassName);
                if (pcDefinitionClass == null)
                {
                    response.ErrorMessage = "Klasse 'Tabellendefinition' konnte nicht gefunden werden.";
                    return Ok(response);
                }

                string tableError = null;
                // If the definition class has a superclass, the B alias below refers to that
                // superclass's table, which holds CN_TABLE_NAME and GO_CLASS_ID.
                string superTableName = ResolveSuperTableName(_seltavanResources.ClassManager, pcDefinitionClass,
                    ref tableError);
                if (superTableName == null)
                {
                    response.ErrorMessage = tableError;
                    return Ok(response);
                }

                // Joins the base table B with the definition class's own table D on OBJECT_ID.
                // Table names are quoted identifiers; every caller value goes in as a parameter.
                string sSql = "SELECT B.\"CN_TABLE_NAME\", D.\"CN_DATA\" " +
                              "FROM " + ConnectionManager.QuoteIdentifier(superTableName) + " B " +
                              "JOIN " + ConnectionManager.QuoteIdentifier(pcDefinitionClass.TableName) +
                              " D ON D.\"OBJECT_ID\" = B.\"OBJECT_ID\" " +
                              "WHERE B.\"CLASS_ID\" = @defClassId AND B.\"GO_CLASS_ID\" = @classId " +
                              "AND B.\"CN_TABLE_NAME\" = @tableName";
                List<IDataParameter> oParameters = new()
                {
                    ConnectionManager.CreateParameter("@defClassId", DbType.Int32, 10, ParameterDirection.Input,
                        "CLASS_ID", pcDefinitionClass.Id),
                    ConnectionManager.CreateParameter("@classId", DbType.Int32, 10, ParameterDirection.Input,
                        "GO_CLASS_ID", classId),
                    ConnectionManager.CreateParameter("@tableName", DbType.String, 255, ParameterDirection.Input,
                        "CN_TABLE_NAME", tableName ?? string.Empty)
                };

                // Failures arrive in oResult.Exception rather than as a thrown exception, so they
                // are checked explicitly.
                DataResult oResult = ConnectionManager.ReadDictionary(
                    _iConfiguration.GetValue<string>("SeltavanConfiguration:ConnectionString"), sSql, oParameters);
                if (oResult.Exception != null)
                {
                    response.ErrorMessage = oResult.Exception.Message;
                    return Ok(response);
                }

                // This is the only path in the file that answers "404": the query ran but no
                // definition matches class and table name.
                if (oResult.Data == null || oResult.Data.Count == 0)
                {
                    response.StatusCode = "404";
                    response.ErrorMessage = "Tabellendefinition nicht gefunden.";
                    return Ok(response);
                }

                // If several definitions match, only the first returned row is decoded.
                Dictionary<string, object> row = oResult.Data[0];
                // CN_DATA must arrive as a byte array. A DBNull or any other type ends here with a
                // 400.
                if (!row.TryGetValue("CN_DATA", out object blobObj) || blobObj is not byte[] blob)
                {
                    response.ErrorMessage = "Tabellendefinition enthält keine Daten (CN_DATA).";
                    return Ok(response);
                }

                // This inner try gives decode failures their own message, separate from database
                // or lookup errors caught below.
                try
                {
                    // The stored CN_TABLE_NAME wins over the query value. If it is null, tableName
                    // is used, and if that is null too, the empty string is used.
                    string actualTableName = row.TryGetValue("CN_TABLE_NAME", out object nameObj)
                        ? nameObj?.ToString() ?? tableName ?? string.Empty
                        : tableName ?? string.Empty;
                    response.Response = DecodeTableDefinition(actualTableName, blob);
                    response.StatusCode = "200";
                }
                catch (Exception decodeEx)
                {
                    if (_logger.IsErrorEnabled) _logger.Error("TableData/Definition CN_DATA decode error: " + decodeEx.Message, decodeEx);
                    response.ErrorMessage = "Tabellendefinition konnte nicht dekodiert werden: " + decodeEx.Message;
                }
            }
            catch (Exception ex)
            {
                if (_logger.IsErrorEnabled) _logger.Error("TableDataController: " + ex.Message, ex);
                response.ErrorMessage = ex.Message;
            }

            return Ok(response);
        }

        [HttpGet("[controller]/Rows/{classId}/{objectId}", Name = "TableDataRows")]
        public IActionResult Rows(int classId, int objectId, string tableName, string token)
        {
            var response = new SeltavanApiResponse<TableDataRowsResponse>
            {
                StatusCode = "400"
            };
            string sError = string.Empty;
            ClientCom.CheckToken(_iConfiguration, token ?? "EMPTY", ref sError);
            if (!string.IsNullOrWhiteSpace(sError))
            {
                response.ErrorMessage = sError;
                return Ok(response);
            }

            try
            {
                if (!CheckResourcesReady(ref sError))
                {
                    response.ErrorMessage = sError;
                    return Ok(response);
                }

                // The capture bundles a ClassManager and a link cache. Everything below reads from
                // the same capture so that the class and the link stay consistent.
                LinkMetadataCapture capture = _seltavanResources.GetLinkMetadataCapture();
                Class pcDataClass = capture.ClassManager.GetClassByClassName(TabellendatenClassName);
                if (pcDataClass == null)
                {
                    response.ErrorMessage = "Klasse 'Tabellendaten' konnte nicht gefunden werden.";
                    return Ok(response);
                }

                // When the cached links know no link for this pair, a fresh capture is fetched
                // from Views.GetPossibleLinks. Its sError only ends up in the log message further
                // down.
                LinkedClass? linkInfo = FindLinkedClass(capture.Cache, classId, pcDataClass.Id);
                if (linkInfo == null)
                {
                    capture = Views.GetPossibleLinks(_logger, _seltavanResources, _iConfiguration, token ?? "EMPTY",
                        classId, pcDataClass.Id, ref sError);
                }

                // The class is looked up again because the capture may have been replaced above.
                pcDataClass = capture.ClassManager.GetClassByClassName(TabellendatenClassName);
                if (pcDataClass == null)
                {
                    response.ErrorMessage = "Klasse 'Tabellendaten' konnte nicht gefunden werden.";
                    return Ok(response);
                }

                string? superTableError = null;
                string superTableName = ResolveSuperTableName(capture.ClassManager, pcDataClass, ref superTableError);
                if (superTableName == null)
                {
                    response.ErrorMessage = superTableError;
                    return Ok(response);
                }

                // The link is checked a second time against the current capture. Only if it is
                // still missing does the request fail.
                linkInfo = FindLinkedClass(capture.Cache, classId, pcDataClass.Id);
                if (linkInfo == null)
                {
                    if (_logger.IsErrorEnabled)
                        _logger.Error("TableDataController.Rows: no link between parent class and 'Tabellendaten' (Klasse " +
                                      classId + " <-> Tabellendaten " + pcDataClass.Id + "), tableName='" + tableName +
                                      "'. Bridge error: " + sError);
                    response.ErrorMessage = "Es konnte keine Verlinkung zwischen der Elternklasse und 'Tabellendaten' gefunden werden (Klasse " +
                                            classId + " <-> Tabellendaten " + pcDataClass.Id + ").";
                    return Ok(response);
                }

                // LinkId names the class whose table stores the object pairs between the parent
                // and the table rows.
                Class pcLinkClass = capture.ClassManager.GetClass(linkInfo.LinkId);
                if (pcLinkClass == null)
                {
                    response.ErrorMessage = "Verlinkungsklasse konnte nicht aufgelöst werden.";
                    return Ok(response);
                }

                // A link row may store the pair in either order, with the table-data object as
                // side 1 or side 2, so both orientations are matched. Rows come back ordered by
                // GO_ROWORDER.
                string sSql = "SELECT B.* FROM " + ConnectionManager.QuoteIdentifier(superTableName) + " B " +
                              "JOIN " + ConnectionManager.QuoteIdentifier(pcLinkClass.TableName) + " L " +
                              "ON ((L.\"CLASS_ID1\" = @tdClassId AND L.\"OBJECT_ID1\" = B.\"OBJECT_ID\" " +
                              "AND L.\"CLASS_ID2\" = @parentClassId AND L.\"OBJECT_ID2\" = @parentObjectId) " +
                              "OR (L.\"CLASS_ID2\" = @tdClassId AND L.\"OBJECT_ID2\" = B.\"OBJECT_ID\" " +
                              "AND L.\"CLASS_ID1\" = @parentClassId AND L.\"OBJECT_ID1\" = @parentObjectId)) " +
                              "WHERE B.\"CLASS_ID\" = @tdClassId AND B.\"CN_TABLE_NAME\" = @tableName " +
                              "ORDER BY B.\"GO_ROWORDER\"";
                // The source-column names "CLASS_ID2" and "OBJECT_ID2" are only parameter
                // metadata. The same values are compared against both sides of the link in the
                // SQL.
                List<IDataParameter> oParameters = new()
                {
                    ConnectionManager.CreateParameter("@tdClassId", DbType.Int32, 10, ParameterDirection.Input,
                        "CLASS_ID", pcDataClass.Id),
                    ConnectionManager.CreateParameter("@parentClassId", DbType.Int32, 10, ParameterDirection.Input,
                        "CLASS_ID2", classId),
                    ConnectionManager.CreateParameter("@parentObjectId", DbType.Int32, 10, ParameterDirection.Input,
                        "OBJECT_ID2", objectId),
                    ConnectionManager.CreateParameter("@tableName", DbType.String, 255, ParameterDirection.Input,
                        "CN_TABLE_NAME", tableName ?? string.Empty)
                };

                DataResult oResult = ConnectionManager.ReadDictionary(
                    _iConfiguration.GetValue<string>("SeltavanConfiguration:ConnectionString"), sSql, oParameters);
                if (oResult.Exception != null)
                {
                    response.ErrorMessage = oResult.Exception.Message;
                    return Ok(response);
                }

                // A query with no rows still succeeds with "200" and an empty Rows list.
                TableDataRowsResponse rowsResponse = new();
                if (oResult.Data != null)
                {
                    foreach (Dictionary<string, object> row in oResult.Data)
                    {
                        Dictionary<string, object> clean = new();
                        foreach (KeyValuePair<string, object> entry in row)
                            clean[entry.Key] = entry.Value == DBNull.Value ? null : entry.Value;
                        rowsResponse.Rows.Add(clean);
                    }
                }

                response.Response = rowsResponse;
                response.StatusCode = "200";
            }
            catch (Exception ex)
            {
                if (_logger.IsErrorEnabled) _logger.Error("TableDataController: " + ex.Message, ex);
                response.ErrorMessage = ex.Message;
            }

            return Ok(response);
        }

        /// <summary>
        /// Picks one of 64 shared gates by the token's hash, so that table data syncs for one token
        /// run one after another.
        /// </summary>
        internal static SemaphoreSlim GetSyncGate(string token)
            => SyncGates[(int)((uint)StringComparer.Ordinal.GetHashCode(token) % (uint)SyncGates.Length)];

        [HttpPost("[controller]/Sync", Name = "TableDataSync")]
        public async Task<IActionResult> Sync(TableDataSyncRequest request)
        {
            // GetSyncGate casts the hash to uint before the modulo, so a negative hash still gives
            // an index from 0 to 63. For example, -1 becomes 4294967295, and 4294967295 % 64 = 63.
            SemaphoreSlim gate = GetSyncGate(request.Token ?? "EMPTY");
            // Aborting the request cancels the wait and throws before the try. The finally
            // therefore releases only a gate that was actually acquired.
            await gate.WaitAsync(HttpContext?.RequestAborted ?? CancellationToken.None);
            try
            {
                // SyncSerialized is synchronous, so the gate and the thread stay held for the
                // whole legacy round trip, including the retry.
                return SyncSerialized(request);
            }
            finally
            {
                gate.Release();
            }
        }

        private IActionResult SyncSerialized(TableDataSyncRequest request)
        {
            var response = new SeltavanApiResponse<string>
            {
                StatusCode = "400"
            };
            try
            {
                string sError = string.Empty;
                // The token is checked only after the gate has been acquired, so even rejected
                // requests queue behind others on the same gate.
                ClientCom.CheckToken(_iConfiguration, request.Token ?? "EMPTY", ref sError);
                if (!string.IsNullOrWhiteSpace(sError))
                {
                    response.ErrorMessage = sError;
                    return Ok(response);
                }

                // Zero or negative ids are rejected before anything is sent.
                if (request.ClassId <= 0 || request.ObjectId <= 0)
                {
                    response.ErrorMessage = "ClassId und ObjectId müssen größer als 0 sein.";
                    return Ok(response);
                }

                // Builds the ADDTABLEDATA command. The ids are plain integers, and only the table
                // name needs XmlEscape. A null table name becomes an empty element.
                StringBuilder sbXml = new();
                sbXml.Append("<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>");
                sbXml.Append("<ADDTABLEDATA>");
                sbXml.Append("<CLASS_ID>").Append(request.ClassId).Append("</CLASS_ID>");
                sbXml.Append("<OBJECT_ID>").Append(request.ObjectId).Append("</OBJECT_ID>");
                sbXml.Append("<TableName>").Append(PririDex.Common.Objects.HelpFunctions.XmlEscape(request.TableName ?? "")).Append("</TableName>");
                sbXml.Append("</ADDTABLEDATA>");

                // The first call passes no hub context. A reply of exactly "</NOCLIENT>" triggers
                // a second attempt through the other overload, with " /DUMMY", "FALSE" and 30
                // passed as given.
                string xml = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"),
                    _iConfiguration, sbXml.ToString(), request.Token ?? "EMPTY", string.Empty,
                    (IHubContext<IXVONIXClientHub>)null, ref sError);
                if (xml == "</NOCLIENT>")
                {
                    if (_logger.IsErrorEnabled)
                        _logger.Error("TableData/Sync No Client: " + xml);
                    xml = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"),
                        _iConfiguration, sbXml.ToString(), request.Token ?? "EMPTY", " /DUMMY", "",
                        "FALSE", ref sError, 30);
                }

                // A null or empty reply skips parsing and falls through to the failure handling
                // with its default message.
                if (!string.IsNullOrEmpty(xml))
                {
                    try
                    {
                        XmlDocument doc = new();
                        doc.LoadXml(xml);
                        // The reply root must be ADDTABLEDATA. An ERROR child supplies the
                        // message, and only an inner text of exactly "OK" counts as success.
                        XmlNode root = doc.SelectSingleNode("ADDTABLEDATA");
                        if (root == null)
                        {
                            response.ErrorMessage = "Unerwartete Antwort vom Legacy-System.";
                        }
                        else
                        {
                            XmlNode errNode = root.SelectSingleNode("ERROR");
                            if (errNode != null)
                            {
                                response.ErrorMessage = errNode.InnerText;
                            }
                            else if (root.InnerText == "OK")
                            {
                                response.Response = "OK";
                                response.StatusCode = "200";
                            }
                            else
                            {
                                response.ErrorMessage = "Unerwartete Antwort vom Legacy-System: " + root.InnerText;
                            }
                        }
                    }
                    catch (Exception parseEx)
                    {
                        // A malformed reply is logged with its exception, while the client gets a
                        // fixed message.
                        if (_logger.IsErrorEnabled) _logger.Error("TableData/Sync parse error: " + parseEx.Message, parseEx);
                        response.ErrorMessage = "Antwort vom Legacy-System konnte nicht verarbeitet werden.";
                    }
                }

                // The message is built from two parts. With no message yet, sError or a default is
                // used. With a message, a non-blank sError is appended, for example "Fehler X"
                // plus sError "timeout" gives "Fehler X (timeout)".
                if (response.StatusCode != "200")
                {
                    if (string.IsNullOrWhiteSpace(response.ErrorMessage))
                        response.ErrorMessage = string.IsNullOrWhiteSpace(sError)
                            ? "Keine Antwort vom Legacy-System erhalten."
                            : sError;
                    else if (!string.IsNullOrWhiteSpace(sError))
                        response.ErrorMessage += " (" + sError + ")";

                    response.ErrorCode = SyncFailedErrorCode;
                    // "N" formats the Guid as 32 hex digits. The first 12 of them follow "tds-",
                    // for example "tds-3f2a9c01b7de".
                    response.CorrelationId = "tds-" + Guid.NewGuid().ToString("N")[..12];
                    // This log line is written without the IsErrorEnabled check used elsewhere in
                    // the class.
                    _logger.Error("TableData/Sync failed [" + response.CorrelationId + "] class " + request.ClassId +
                                  ", object " + request.ObjectId + ", table '" + request.TableName + "': " + response.ErrorMessage);
                    try
                    {
                        // The values are copied into locals before the lambda captures them.
                        var correlationId = response.CorrelationId;
                        var legacyError = response.ErrorMessage ?? string.Empty;
                        // Sends a structured Sentry log entry with the correlation id, the error
                        // code, the ids and the legacy error as attributes.
                        Sentry.SentrySdk.Logger.LogError(log =>
                        {
                            log.SetAttribute("seltavan.correlation_id", correlationId);
                            log.SetAttribute("seltavan.error_code", SyncFailedErrorCode);
                            log.SetAttribute("pc.class_id", request.ClassId);
                            log.SetAttribute("pc.object_id", request.ObjectId);
                            log.SetAttribute("tabledata.table_name", request.TableName ?? string.Empty);
                            log.SetAttribute("tabledata.legacy_error", legacyError);
                        }, "TableData Sync failed");
                    }
                    catch
                    {
                        // Telemetrie darf nie selbst ausfallen.
                    }
                }
            }
            catch (Exception ex)
            {
                // An unexpected exception hides its details from the client behind a fixed
                // message. The details go to the log and to Sentry, tagged with the same
                // correlation id.
                response.ErrorCode = SyncFailedErrorCode;
                response.CorrelationId = "tds-" + Guid.NewGuid().ToString("N")[..12];
                response.ErrorMessage = "Die Tabellendaten konnten nicht gespeichert werden.";
                if (_logger.IsErrorEnabled) _logger.Error("TableData/Sync failed [" + response.CorrelationId + "]: " + ex.Message, ex);
                var correlationId = response.CorrelationId;
                Sentry.SentrySdk.CaptureException(ex, scope =>
                {
                    scope.SetTag("seltavan.correlation_id", correlationId);
                    scope.SetTag("seltavan.error_code", SyncFailedErrorCode);
                });
            }

            return Ok(response);
        }

        // Reports an error while the shared resource store is not (yet) initialized.
        private bool CheckResourcesReady(ref string sError)
        {
            // Both conditions are checked: the service must report itself initialized and must
            // have a ClassManager.
            if (!_seltavanResources.IsInialized() || _seltavanResources.ClassManager == null)
            {
                sError = "Serverressourcen sind noch nicht initialisiert -- bitte erneut versuchen.";
                return false;
            }
            return true;
        }

        // The CN_TABLE_NAME lookup goes through the table of the superclass when the class has one.
        private string ResolveSuperTableName(ClassManager classManager, Class c, ref string errorMessage)
        {
            // A SuperClassId of 0 or below means there is no superclass, so the class's own table
            // is used. With SuperClassId 12, the table of class 12 is returned instead.
            if (c.SuperClassId <= 0)
            {
                return c.TableName; // This class owns the physical table
            }
            Class superClass = classManager.GetClass(c.SuperClassId);
            if (superClass == null)
            {
                errorMessage = "Superklasse von '" + c.Name + "' konnte nicht gefunden werden.";
                // Returning null signals failure to the callers, which then report errorMessage.
                return null;
            }
            return superClass.TableName;
        }

        private LinkedClass? FindLinkedClass(LinkedClassCache linkedClassCache, int parentClassId, int tabellendatenClassId)
        {
            // The third argument, false, is passed through as given. Parent class first,
            // table-data class second.
            return linkedClassCache.Find(parentClassId, tabellendatenClassId, false);
        }

        /// <summary>
        /// Decodes the legacy DataTable CN_DATA blob (ADO.NET DiffGram XML) into the row count, the row
        /// captions and the summary columns. The row captions are the last GO_ROWS captions of the
        /// TDM_MATRIX_SETTINGS rows; settings with GO_TABTYPE 1 whose caption ends in ";1" add their
        /// GO_INDEX to SumRows.
        /// </summary>
        internal static TableDefinitionResponse DecodeTableDefinition(string tableName, byte[] blob)
        {
            TableDefinitionResponse response = new() { TableName = tableName };
            // StreamReader picks the text encoding from a byte order mark if there is one, and
            // otherwise reads UTF-8.
            using (MemoryStream stream = new(blob))
            using (StreamReader reader = new(stream))
            using (XmlReader xmlReader = SafeXmlReader.Create(reader))
            {
                // The path is root, then the diffgr:diffgram element, then its first child
                // element, the dataset. If any step is missing, the response carries only the
                // table name.
                XElement? tableInfo = XDocument.Load(xmlReader).Root?.Element(DiffGramNamespace + "diffgram")
                    ?.Elements().FirstOrDefault();
                if (tableInfo == null)
                {
                    return response;
                }

                // Only the first TDM_MATRIX row in rowOrder is read. If it has no GO_ROWS,
                // RowCount stays at its initial value.
                XElement? matrix = ReadRows(tableInfo, "TDM_MATRIX").FirstOrDefault();
                if (matrix != null)
                {
                    int? rows = ReadInt(matrix, "GO_ROWS");
                    if (rows.HasValue) response.RowCount = rows.Value;
                }

                List<XElement> settings = ReadRows(tableInfo, "TDM_MATRIX_SETTINGS").ToList();
                List<string> captions = settings.Select(settingsRow => ReadText(settingsRow, "GO_CAPTION") ?? string.Empty).ToList();
                // Only the last RowCount captions are kept. With 5 captions and RowCount 3, 2 are
                // skipped and 3 remain. If RowCount exceeds the count, Max keeps all of them. If
                // RowCount is 0, none remain.
                int headerDataRowSettings = Math.Max(0, captions.Count - response.RowCount);
                response.RowCaptions = captions.Skip(headerDataRowSettings).ToList();

                foreach (XElement setting in settings)
                {
                    // ReadInt throws on a GO_TABTYPE that is not an integer, which aborts the
                    // whole decode and reaches the decode catch in Definition.
                    if (ReadInt(setting, "GO_TABTYPE") != 1) continue;
                    string caption = ReadText(setting, "GO_CAPTION") ?? string.Empty;
                    // The ordinal comparison matches exactly the two characters ";1" at the end of
                    // the caption.
                    if (caption.EndsWith(";1", StringComparison.Ordinal))
                    {
                        int? columnIndex = ReadInt(setting, "GO_INDEX");
                        if (columnIndex.HasValue)
                        {
                            response.SumRows.Add(columnIndex.Value);
                        }
                    }
                }

                // GENERIC elements are looked up without a namespace, directly under the dataset
                // element.
                response.HasGenericMappings = tableInfo.Elements("GENERIC").Any();
            }

            return response;
        }

        private static IEnumerable<XElement> ReadRows(XElement tableInfo, string table)
        {
            // Rows are sorted by msdata:rowOrder. Rows where it is missing or not an integer sort
            // last, and because OrderBy is stable, ties keep document order.
            return tableInfo.Elements(table).OrderBy(row =>
            {
                const string sRowOrderAttribute = "rowOrder";
                string sOrder = (string)row.Attribute(MsDataNamespace + sRowOrderAttribute);
                return int.TryParse(sOrder, NumberStyles.Integer, CultureInfo.InvariantCulture, out int nOrder)
                    ? nOrder
                    : int.MaxValue;
            });
        }

        private static string? ReadText(XElement row, string column)
        {
            // Value joins all descendant text. A missing element gives null, and an empty element
            // gives "".
            return row.Element(column)?.Value;
        }

        private static int? ReadInt(XElement row, string column)
        {
            string? value = ReadText(row, column);
            // A missing element gives null, but an empty or non-numeric value makes
            // XmlConvert.ToInt32 throw a FormatException.
            return value == null ? null : XmlConvert.ToInt32(value);
        }
    }
}
