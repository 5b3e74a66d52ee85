/*
 * Handles a POST search in three stages: it turns the posted object into an XML search request,
 * passes it through ClientCom, and converts the reply into a list of objects. First, each posted
 * value's class is looked up in TDM_CLASS, by id and then by name. The resolved class names, the
 * values and any column settings then make up the request XML. The reply may carry an error
 * message, a Base64 SQL statement, a list of result classes and a document. The SQL is run against
 * the configured database, and each returned row becomes one object whose column names are split
 * into field name and class by a numeric suffix.
 */
using log4net;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using PririDex.Common.Objects;
using PririDex.Server.WebApi.Communication;
using PririDex.Server.WebApi.Hubs;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Xml;

namespace PririDex.Server.WebApi.Controllers
{
    /// <summary>
    /// Exposes one POST action at the controller route; configuration supplies the database
    /// connection string and is handed to ClientCom, and the hub context is passed on to
    /// HandleXMLDocument.
    /// </summary>
    [ApiController]
    [Route("[controller]")]
    public class SearchObjectController : ControllerBase
    {
        private readonly IConfiguration configuration;
        private readonly IHubContext<IXVONIXClientHub> _hubContext;

        /// <summary>
        /// Both dependencies are injected and kept for the lifetime of the controller instance;
        /// neither is checked for null here.
        /// </summary>
        public SearchObjectController(IConfiguration config, IHubContext<IXVONIXClientHub> ixvonixClientHub)
        {
            configuration = config;
            _hubContext = ixvonixClientHub;
        }

        /// <summary>
        /// Returns 200 with a SeltavanObjects list or 400 with a message, checked in this order:
        /// token check, connection string, ClientCom reply, the reply's SQL step, and finally its
        /// ErrorMessage node.
        /// </summary>
        [HttpPost]
        public IActionResult SearchObject(SearchSettings search)
        {
            SeltavanObject obj = search.searchData;
            List<string> resultClasses = new List<string>();
            // A missing token is sent on as the literal "EMPTY", so CheckToken and
            // HandleXMLDocument always receive a non-null string.
            string token = search.Token ?? "EMPTY";
            string retMessage = string.Empty;

            // CheckToken reports a failure only through retMessage; any non-whitespace text there
            // stops the request before the database is touched.
            ClientCom.CheckToken(configuration, token, ref retMessage);
            if (!string.IsNullOrWhiteSpace(retMessage))
            {
                return BadRequest(retMessage);
            }

            // Read Class-ID`s from DB
            string connstring = configuration.GetValue<string>("SeltavanConfiguration:ConnectionString");
            if (string.IsNullOrEmpty(connstring))
            {
                return BadRequest("Datenbankverbindung ist nicht konfiguriert.");
            }
            // One connection serves every class lookup in the loop below and is closed in the
            // finally block even when a query throws.
            IDbConnection conn = ConnectionManager.CreateConnection(connstring);
            var provider = ConnectionManager.GetProvider();
            List<SeltavanObjectValue> data = obj.Values.ToList();

            try
            {
                for (int i = 0; i < data.Count; i++)
                {
                    ArrayList parameters = new ArrayList();
                    // The lookup by id is tried first; the name is used only when the id finds no
                    // row and a name was sent, e.g. an unknown ClassId with ClassName "Order" is
                    // resolved by name.
                    parameters.Add(ConnectionManager.CreateParameter("@classId", DbType.Int32, 10, ParameterDirection.Input, "CLASS_ID", data[i].ClassId));
                    // The casts below treat each returned row as a Hashtable keyed by column name.
                    ArrayList result = ConnectionManager.ReadCollection(conn, provider, "SELECT * FROM TDM_CLASS WHERE CLASS_ID = @classId", parameters);

                    if (result.Count == 0 && !string.IsNullOrEmpty(data[i].ClassName))
                    {
                        ArrayList parameters2 = new ArrayList();
                        parameters2.Add(ConnectionManager.CreateParameter("@className", data[i].ClassName));
                        result = ConnectionManager.ReadCollection(conn, provider, "SELECT * FROM TDM_CLASS WHERE CLASS_NAME = @className", parameters2);
                    }

                    if (result.Count > 0)
                    {
                        // Only the first matching row counts, and its CLASS_NAME is added once, so
                        // two values of the same class yield a single Class element; a row with no
                        // CLASS_NAME value adds an empty string.
                        Hashtable rowData = (Hashtable)result[0]!;
                        if (rowData != null && rowData.ContainsKey("CLASS_ID"))
                        {
                            if (!resultClasses.Contains(rowData["CLASS_NAME"]?.ToString() ?? string.Empty))
                            {
                                resultClasses.Add(rowData["CLASS_NAME"]?.ToString() ?? string.Empty);
                            }
                        }
                    }
                }
            }
            finally
            {
                conn.Close();
                conn.Dispose();
            }

            // Create Request XML
            string xmlRequest = string.Empty;
            // The request is built as a string; class names and values go through XmlEscape, and
            // field names through EncodeLocalName, so any field name becomes a valid element name.
            xmlRequest = xmlRequest + "<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>" + Environment.NewLine;
            xmlRequest = xmlRequest + "<Search>" + Environment.NewLine;
            for (int iClass = 0; iClass < resultClasses.Count; iClass++)
            {
                xmlRequest += "<Class>";
                xmlRequest += HelpFunctions.XmlEscape(resultClasses[iClass]);
                xmlRequest += "</Class>" + Environment.NewLine;
            }

            xmlRequest = xmlRequest + "\t<Values>" + Environment.NewLine;
            for (int i = 0; i < data.Count; i++)
            {
                string fieldName = XmlConvert.EncodeLocalName(data[i].FieldName ?? string.Empty) ?? string.Empty;
                object? value = data[i].Value;
                xmlRequest = xmlRequest + "\t\t<" + fieldName + ">";
                if (value != null && value is JsonElement)
                {
                    var element = (JsonElement)value;
                    // JSON numbers are sent as their raw text with the decimal point turned into a
                    // comma, e.g. 12.5 becomes "12,5"; other values keep their ToString form.
                    if (element.ValueKind == JsonValueKind.Number)
                    {
                        value = element.GetRawText().Replace(".", ",");
                    }
                }
                // A null value still writes an empty element such as <PRICE></PRICE>.
                if (value != null)
                    xmlRequest += HelpFunctions.XmlEscape(value.ToString() ?? string.Empty);
                xmlRequest = xmlRequest + "</" + fieldName + ">" + Environment.NewLine;
            }
            xmlRequest = xmlRequest + "\t</Values>" + Environment.NewLine;
            // Each column setting becomes one ViewSettings block naming a class id and its
            // columns; the class id is written directly from its ToString.
            if (search.ColumnSettings != null)
            {
                for (int i = 0; i < search.ColumnSettings.Length; i++)
                {
                    xmlRequest = xmlRequest + "<ViewSettings>" + Environment.NewLine;
                    xmlRequest = xmlRequest + "<CLASS_ID>" + search.ColumnSettings[i].ClassId.ToString() + "</CLASS_ID>" + Environment.NewLine;
                    xmlRequest = xmlRequest + "<COLUMNS>" + Environment.NewLine;
                    for (int j = 0; j < search.ColumnSettings[i].Columns.Length; j++)
                    {
                        xmlRequest = xmlRequest + "<COLUMN>" + HelpFunctions.XmlEscape(Convert.ToString(search.ColumnSettings[i].Columns[j]) ?? string.Empty) + "</COLUMN>" + Environment.NewLine;
                    }
                    xmlRequest = xmlRequest + "</COLUMNS>" + Environment.NewLine;
                    xmlRequest = xmlRequest + "</ViewSettings>" + Environment.NewLine;
                }
            }
            xmlRequest += "</Search>";
            // HandleXMLDocument replaces the request with the reply text and may set retMessage,
            // which is checked before the reply is parsed.
            xmlRequest = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), configuration, xmlRequest, token, string.Empty, _hubContext, ref retMessage);

            if (!string.IsNullOrWhiteSpace(retMessage))
            {
                return BadRequest(retMessage);
            }

            //Evaluate the XML document
            var doc = new XmlDocument();
            // The reply is read as XML rooted at ViewResult; a node that is absent simply leaves
            // its step out.
            doc.LoadXml(xmlRequest);
            var errorMessageNode = doc.SelectSingleNode("ViewResult/ErrorMessage");
            var sqlNode = doc.SelectSingleNode("ViewResult/SQL");
            var resultClassesNode = doc.SelectSingleNode("ViewResult/ResultClasses");
            var fileNode = doc.SelectSingleNode("ViewResult/Document");
            string fileString = string.Empty;
            if (errorMessageNode != null) retMessage = errorMessageNode.InnerText;
            // A whitespace-only ErrorMessage counts as no error.
            if (string.IsNullOrWhiteSpace(retMessage)) retMessage = string.Empty;
            if (string.IsNullOrWhiteSpace(retMessage))
            {
                // Line breaks are stripped from the document text before it is attached to a
                // result row.
                if (fileNode != null) fileString = fileNode.InnerText.Replace(Environment.NewLine, "");
                if (string.IsNullOrWhiteSpace(fileString)) fileString = string.Empty;

                ArrayList result = new ArrayList();

                if (sqlNode != null)
                {
                    // Resetting conn lets the finally block tell whether a second connection was
                    // opened; the first one is already disposed.
                    conn = null!;
                    try
                    {
                        // The SQL arrives as Base64-encoded UTF-8 text and is executed as given;
                        // decoding and query errors are caught and appended to retMessage instead
                        // of propagating.
                        string sql = Encoding.UTF8.GetString(Convert.FromBase64String(sqlNode.InnerText));
                        if (!string.IsNullOrWhiteSpace(sql))
                        {
                            string connstring2 = configuration.GetValue<string>("SeltavanConfiguration:ConnectionString");
                            if (string.IsNullOrEmpty(connstring2))
                            {
                                retMessage = string.Concat(retMessage, "Fehler: Datenbankverbindung ist nicht konfiguriert.");
                            }
                            else
                            {
                                conn = ConnectionManager.CreateConnection(connstring2);
                                provider = ConnectionManager.GetProvider();
                                result = ConnectionManager.ReadCollection(conn, provider, sql);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        retMessage = retMessage + "Fehler beim SQL: " + ex.Message;
                    }
                    finally
                    {
                        if (conn != null)
                        {
                            conn.Close();
                            conn.Dispose();
                        }
                    }
                }

                // A missing connection string or any SQL failure ends here with BadRequest, so no
                // partial list is returned.
                if (!string.IsNullOrWhiteSpace(retMessage))
                {
                    return BadRequest(retMessage);
                }

                Hashtable ClassList = new Hashtable();
                int mainclass = -1;
                // ResultClasses maps class id to name; the first child's id becomes the default
                // class, a missing classId attribute reads as 0, and a repeated id keeps its first
                // name.
                if (resultClassesNode != null && resultClassesNode.HasChildNodes)
                {
                    for (int i = 0; i < resultClassesNode.ChildNodes.Count; i++)
                    {
                        XmlNode? curNode = resultClassesNode.ChildNodes[i];
                        if (curNode != null)
                        {
                            int classId = int.Parse(curNode.Attributes?["classId"]?.InnerText ?? "0");
                            string className = curNode.InnerText;
                            if (i == 0) mainclass = classId;
                            if (!ClassList.ContainsKey(classId)) ClassList.Add(classId, className);
                        }
                    }
                }
                var list = new SeltavanObjects();
                List<SeltavanObject> objs = new List<SeltavanObject>();
                for (int i = 0; i < result.Count; i++)
                {
                    Hashtable row = (Hashtable)result[i]!;
                    if (row != null)
                    {
                        List<SeltavanObjectValue> values = new List<SeltavanObjectValue>();
                        ArrayList keyList = new ArrayList(ClassList.Keys);

                        foreach (var k in row.Keys)
                        {
                            // A row with a CLASS_ID column overrides the default class; since
                            // mainclass is not reset, that value carries over to later rows that
                            // lack the column.
                            if ((string)k == "CLASS_ID")
                            {
                                mainclass = int.Parse(row["CLASS_ID"]?.ToString() ?? "0");
                                break;
                            }
                        }
                        foreach (string column in row.Keys)
                        {
                            if (column != null)
                            {
                                SeltavanObjectValue val = new SeltavanObjectValue();
                                // Columns are tied to a class only when the current default class
                                // is among the result classes; otherwise each column is copied
                                // with its raw name and no class.
                                if (mainclass > 0 && ClassList.ContainsKey(mainclass))
                                {
                                    int foundClassId = mainclass;
                                    // A column ending in "_" plus a known class id belongs to that
                                    // class, the first such id in the Hashtable's key order
                                    // winning; with classes 12 and 7 and default 12, NAME_7
                                    // becomes field NAME of class 7, while CLASS_ID matches no
                                    // suffix and keeps its name under class 12.
                                    for (int k = 0; k < keyList.Count; k++)
                                    {
                                        int curClassId = (int)keyList[k]!;
                                        if (column.EndsWith("_" + curClassId.ToString()) && ClassList.ContainsKey(curClassId))
                                        {
                                            foundClassId = curClassId;
                                            break;
                                        }
                                    }
                                    if (column.EndsWith("_" + foundClassId.ToString()) && ClassList.ContainsKey(foundClassId))
                                    {
                                        // Strips the underscore and the id digits: "NAME_7" has
                                        // length 6, and removing 1 digit and 1 underscore leaves
                                        // the first 4 characters, "NAME".
                                        string fieldName = column.Substring(0, column.Length - foundClassId.ToString().Length - 1);
                                        val.FieldName = fieldName;
                                        val.Value = row[column];
                                        val.ClassId = foundClassId;
                                        val.ClassName = ClassList[foundClassId]?.ToString() ?? string.Empty;
                                    }
                                    else
                                    {
                                        val.FieldName = column;
                                        val.Value = row[column];
                                        val.ClassId = foundClassId;
                                        val.ClassName = ClassList[foundClassId]?.ToString() ?? string.Empty;
                                    }
                                    values.Add(val);
                                }
                                else
                                {
                                    val.FieldName = column;
                                    val.Value = row[column];
                                    values.Add(val);
                                }
                            }
                        }
                        // The document is attached as FILE_STREAM to the first row only, because
                        // fileString is cleared right after; when the SQL returns no rows the
                        // document is not returned at all.
                        if (!string.IsNullOrWhiteSpace(fileString))
                        {
                            SeltavanObjectValue val = new SeltavanObjectValue();
                            val.FieldName = "FILE_STREAM";
                            val.Value = fileString;
                            values.Add(val);
                            fileString = string.Empty;
                        }
                        var obj2 = new SeltavanObject();
                        obj2.Values = values.AsEnumerable();
                        objs.Add(obj2);
                    }
                }
                list.Objects = objs.AsEnumerable();

                return Ok(list);
            }
            else
            {
                // Reached only when retMessage was already set before the SQL step. SQL errors
                // raised inside that step are returned as BadRequest right after it.
                return BadRequest(retMessage);
            }
        }

    }
}
