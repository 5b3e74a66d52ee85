/*
 * Returns the rows of a named view as a list of field/value objects, after the token has been
 * checked. For the view name "AlleXKKS" a fixed query runs straight against the database. Any
 * other name is sent as an XML request to ClientCom.HandleXMLDocument. Its ViewResult reply
 * carries an error text, a Base64-encoded SQL statement, result class aliases and an optional
 * document string. That SQL runs on the same connection and its rows are filtered by the linked
 * class and object ids. The connection is closed before the rows are mapped, and field names with
 * a class-id suffix are split into field name and class alias.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;
using System.Text;
using System.Xml.XPath;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using PririDex.Common.Enum;
using PririDex.Common.Models;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Language;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Infrastructure;
using PririDex.Server.WebApi.Communication;
using PririDex.Server.WebApi.Hubs;
using PririDex.Server.WebApi.Services;
using log4net;
using Microsoft.Extensions.Primitives;

namespace PririDex.Server.WebApi.Controllers;

[ApiController]
[Route("/")]
public class OpenLinkViewController : ControllerBase
{
    private readonly IConfiguration configuration;

    private readonly IHubContext<IXVONIXClientHub> _hubContext;
    private readonly StaticSeltavanResourcesService _seltavanResources;
    private readonly ILog _logger;

    public OpenLinkViewController(IConfiguration iConfig, IHubContext<IXVONIXClientHub> ixvonixClientHub, StaticSeltavanResourcesService seltavanResources)
    {
        configuration = iConfig;
        _hubContext = ixvonixClientHub;
        _seltavanResources = seltavanResources;
        _logger = LogManager.GetLogger("OpenLinkViewController");
    }

    // Abfrage von verknüpften Dokumenten für eine bestimmte View.
    [HttpPost("OpenLinkView")]
    public IActionResult OpenLinkView(string viewName, string datumAb, string linkedClsId, string linkedObjId, string token)
    {
        try
        {
            string ErrorMessage = string.Empty;
            string Document = string.Empty;
            // CheckToken reports a failure only through ErrorMessage. A non-blank message ends the
            // request with 400 before any connection is created.
            ClientCom.CheckToken(configuration, token, ref ErrorMessage);
            if (!string.IsNullOrWhiteSpace(ErrorMessage))
            {
                return BadRequest(ErrorMessage);
            }
            IDbConnection? conn = null;

            String sSQL = "";
            ArrayList arrayList = new ArrayList();
            // DateTime.MinValue means "no date filter"; both branches below test for a value
            // greater than it.
            DateTime dtCreationDate = DateTime.MinValue;
            Hashtable classAliases = new Hashtable();
            // Stays -1, meaning no main class, unless the reply contains ResultClasses.
            int iClassId = -1;

            // If creating the connection throws, the outer catch returns the message; the finally
            // block below is not entered yet.
            conn = ConnectionManager.CreateConnection(configuration.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? string.Empty);

            Provider provider = ConnectionManager.GetProvider();
            try
            {
                // Accepts a date alone or a date with a dash-separated time. A blank or
                // unparseable value leaves MinValue, so no date filter is applied.
                if (!string.IsNullOrWhiteSpace(datumAb) && !DateTime.TryParseExact(datumAb, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out dtCreationDate) && !DateTime.TryParseExact(datumAb, "yyyy-MM-dd-HH-mm-ss", null, System.Globalization.DateTimeStyles.None, out dtCreationDate))
                {
                    dtCreationDate = DateTime.MinValue;
                }

                if (viewName == "AlleXKKS")
                {
                    sSQL = "SELECT CLASS_ID, OBJECT_ID, CN_KKS_NUMMER, CN_KLARTEXT_KKS FROM TN_DOCUMENTATION WHERE CLASS_ID = 650";
                    ArrayList arrayList2 = new ArrayList();

                    if (dtCreationDate > DateTime.MinValue)
                    {
                        // The same date is bound to two parameters, so rows created or modified on
                        // or after it match.
                        sSQL += " AND (CREATION_DATE >= " + ConnectionManager.ParameterName(1) + " OR MODIFICATION_DATE >= " + ConnectionManager.ParameterName(2) + ")";
                        arrayList2.Add(ConnectionManager.CreateParameter(ConnectionManager.ParameterName(1), DbType.DateTime, 8, ParameterDirection.Input, "CREATION_DATE", dtCreationDate));
                        arrayList2.Add(ConnectionManager.CreateParameter(ConnectionManager.ParameterName(2), DbType.DateTime, 8, ParameterDirection.Input, "MODIFICATION_DATE", dtCreationDate));
                    }

                    arrayList = ConnectionManager.ReadCollection(conn, provider, sSQL, arrayList2);
                }
                else
                {
                    // The view name and date are XML-escaped. CLASS_ID and OBJECT_ID are sent as
                    // empty elements.
                    String sXML = string.Empty;
                    sXML += "<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>" + Environment.NewLine;
                    sXML += "<View>" + Environment.NewLine;
                    sXML += "<ViewName>" + PririDex.Common.Objects.HelpFunctions.XmlEscape(viewName) + "</ViewName>" + Environment.NewLine;
                    if (dtCreationDate > DateTime.MinValue)
                    {
                        sXML += "<DatumAb>" + PririDex.Common.Objects.HelpFunctions.XmlEscape(dtCreationDate.ToString("yyyy-MM-dd-HH-mm-ss")) + "</DatumAb>" + Environment.NewLine;
                    }
                    else
                    {
                        sXML += "<DatumAb/>";
                    }
                    sXML += "<CLASS_ID/>" + Environment.NewLine;
                    sXML += "<OBJECT_ID/>" + Environment.NewLine;
                    sXML += "</View>" + Environment.NewLine;

                    // Returns the reply XML, or a blank string when there is no reply. It may also
                    // add to ErrorMessage through the ref argument.
                    sXML = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), configuration, sXML, token, string.Empty, _hubContext, ref ErrorMessage);
                    if (!string.IsNullOrWhiteSpace(sXML))
                    {
                        XmlDocument xmlDocument = new XmlDocument();
                        xmlDocument.LoadXml(sXML);
                        // These paths are relative to the document node, so the reply's root
                        // element must be ViewResult.
                        XmlNode? xmlNode_ERROR = xmlDocument.SelectSingleNode("ViewResult/ErrorMessage");
                        XmlNode? xmlNode_SQL = xmlDocument.SelectSingleNode("ViewResult/SQL");
                        XmlNode? xmlNode_ResultClasses = xmlDocument.SelectSingleNode("ViewResult/ResultClasses");
                        XmlNode? xmlNode_Document = xmlDocument.SelectSingleNode("ViewResult/Document");
                        if (xmlNode_ERROR != null)
                        {
                            // An error from the reply replaces any message HandleXMLDocument set,
                            // and a whitespace-only message is then reset to empty.
                            ErrorMessage = xmlNode_ERROR.InnerText;
                        }
                        if (string.IsNullOrWhiteSpace(ErrorMessage))
                        {
                            ErrorMessage = string.Empty;
                        }
                        if (xmlNode_Document != null)
                        {
                            // Environment.NewLine sequences are removed from the document text
                            // before it is returned as FILE_STREAM.
                            Document = xmlNode_Document.InnerText.Replace(Environment.NewLine, "");
                        }
                        if (string.IsNullOrWhiteSpace(Document))
                        {
                            Document = string.Empty;
                        }
                        arrayList = new ArrayList();
                        if (xmlNode_SQL != null)
                        {
                            try
                            {
                                // The SQL arrives as Base64 of UTF-8 bytes; invalid Base64 throws
                                // into the catch below.
                                String xmlContent = Encoding.UTF8.GetString(Convert.FromBase64String(xmlNode_SQL.InnerText));
                                arrayList = ConnectionManager.ReadCollection(conn, provider, xmlContent);

                                // Rows without a LINKED_CLASS_ID column are kept. Other rows stay
                                // only if both linked ids match the request as strings. After
                                // RemoveAt, i-- revisits the same index: with rows A, B, C where B
                                // is removed at i=1, i drops to 0 and the next step checks C at
                                // index 1.
                                for (int i = 0; i < arrayList.Count; i++)
                                {
                                    Hashtable ht = (Hashtable)arrayList[i];
                                    if (ht.ContainsKey("LINKED_CLASS_ID"))
                                    {
                                        if (ht["LINKED_CLASS_ID"]?.ToString() != linkedClsId)
                                        {
                                            arrayList.RemoveAt(i);
                                            i--;
                                        }
                                        else if (ht["LINKED_OBJECT_ID"]?.ToString() != linkedObjId)
                                        {
                                            arrayList.RemoveAt(i);
                                            i--;
                                        }
                                    }
                                }

                            }
                            catch (Exception xe)
                            {
                                // Appending the message makes the request end with 400 after the
                                // connection is closed.
                                ErrorMessage += "Fehler beim SQL: " + xe.Message;
                            }
                        }
                        if (xmlNode_ResultClasses != null && xmlNode_ResultClasses.HasChildNodes)
                        {
                            // A child without a classId attribute, or with a non-numeric one,
                            // throws, and the outer catch reports it.
                            for (int i = 0; i < xmlNode_ResultClasses.ChildNodes.Count; i++)
                            {
                                XmlNode xmlNodeClass = xmlNode_ResultClasses.ChildNodes[i];
                                int iClsId = int.Parse(xmlNodeClass.Attributes["classId"].InnerText);
                                String sName = xmlNodeClass.InnerText;
                                // The first child's id becomes the main class. For duplicate ids,
                                // the first name is kept.
                                if (i == 0)
                                {
                                    iClassId = iClsId;
                                }
                                if (!classAliases.ContainsKey(iClsId))
                                {
                                    classAliases.Add(iClsId, sName);
                                }
                            }
                            // When rows exist, the main class is replaced by the first row's
                            // CLASS_ID, which that row must then contain.
                            if (iClassId > 0 && arrayList.Count > 0)
                            {
                                iClassId = int.Parse(((Hashtable)arrayList[0])["CLASS_ID"].ToString());
                            }
                        }
                    }
                    else
                    {
                        ErrorMessage += "Keine Rückmeldung von CalmeLor.";
                    }
                }
            }
            finally
            {
                // Runs on both the normal and the exception path, so the connection is closed
                // before any response is built.
                if (conn != null)
                {
                    conn.Close();
                }
                if (conn != null)
                {
                    conn.Dispose();
                }
            }
            // Any error discards all rows and the document.
            if (!string.IsNullOrWhiteSpace(ErrorMessage))
            {
                return BadRequest(ErrorMessage);
            }
            else
            {
                SeltavanObjects seltavanObjects = new SeltavanObjects();
                List<SeltavanObject> seltavanObjectValues = new List<SeltavanObject>();
                for (int i = 0; i < arrayList.Count; i++)
                {
                    Hashtable ht = (Hashtable)arrayList[i];
                    List<SeltavanObjectValue> seltavanObjectList = new List<SeltavanObjectValue>();
                    ArrayList arrayListKeys = new ArrayList(classAliases.Keys);
                    foreach (String key in ht.Keys)
                    {
                        SeltavanObjectValue seltavanObjectValue = new SeltavanObjectValue();
                        // Without a main class listed in the aliases, each field is passed with
                        // only its name and value.
                        if (iClassId > 0 && classAliases.ContainsKey(iClassId))
                        {
                            int iClsId = iClassId;
                            // Takes the first alias id whose "_" + id ends the key, with the main
                            // class as the default. The underscore keeps "X_12" from matching id
                            // 2.
                            for (int k = 0; k < arrayListKeys.Count; k++)
                            {
                                int iAliasKeys = (int)arrayListKeys[k];
                                if (key.EndsWith("_" + iAliasKeys.ToString()) && classAliases.ContainsKey(iAliasKeys))
                                {
                                    iClsId = iAliasKeys;
                                    break;
                                }
                            }
                            if (key.EndsWith("_" + iClsId.ToString()) && classAliases.ContainsKey(iClsId))
                            {
                                // Strips the id and its underscore: for "NAME_12", 7 - 2 - 1 = 4
                                // gives "NAME", with ClassId 12.
                                string sKey = key.Substring(0, key.Length - iClsId.ToString().Length - 1);
                                seltavanObjectValue.FieldName = sKey;
                                seltavanObjectValue.Value = ht[key];
                                seltavanObjectValue.ClassId = iClsId;
                                seltavanObjectValue.ClassName = classAliases[iClsId].ToString();
                            }
                            else
                            {
                                // A key without a class suffix keeps its full name but is tagged
                                // with the main class.
                                seltavanObjectValue.FieldName = key;
                                seltavanObjectValue.Value = ht[key];
                                seltavanObjectValue.ClassId = iClsId;
                                seltavanObjectValue.ClassName = classAliases[iClsId].ToString();
                            }
                            seltavanObjectList.Add(seltavanObjectValue);
                        }
                        else
                        {
                            seltavanObjectValue.FieldName = key;
                            seltavanObjectValue.Value = ht[key];
                            seltavanObjectList.Add(seltavanObjectValue);
                        }
                    }
                    // Document is cleared after use, so only the first row gets FILE_STREAM. With
                    // no rows, the document is not returned.
                    if (!string.IsNullOrWhiteSpace(Document))
                    {
                        SeltavanObjectValue seltavanObjectValue = new SeltavanObjectValue();
                        seltavanObjectValue.FieldName = "FILE_STREAM";
                        seltavanObjectValue.Value = Document;
                        seltavanObjectList.Add(seltavanObjectValue);
                        Document = string.Empty;
                    }

                    var seltavanObject = new SeltavanObject
                    {
                        Values = seltavanObjectList.AsEnumerable()
                    };

                    seltavanObjectValues.Add(seltavanObject);
                }

                seltavanObjects.Objects = seltavanObjectValues.AsEnumerable();

                return Ok(seltavanObjects);
            }
        }
        catch (Exception ex)
        {
            // Any exception, including database and XML errors, is reported with its own message.
            return BadRequest("Fehler: " + ex.Message);
        }
    }
}
