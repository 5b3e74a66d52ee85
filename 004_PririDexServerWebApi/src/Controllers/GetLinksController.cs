/*
 * Returns objects linked to a given object, in response to a POST. After the session token passes
 * ClientCom.CheckToken, it opens a database connection and takes one of two paths: for "AlleXKKS"
 * it reads class 650 rows of TN_DOCUMENTATION directly, and for any other class it sends a View
 * request through ClientCom.HandleXMLDocument and runs the Base64-encoded SQL that comes back.
 * Rows arrive as Hashtables keyed by column name, and ResultClasses from the reply map class ids
 * to names. A trailing "_<classId>" on a column key is stripped and used to tag the value with its
 * class. Each non-null row becomes a SeltavanObject, and an inline Document is attached as
 * FILE_STREAM to the first one only.
 */
using log4net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using PririDex.Common.Enum;
using PririDex.Common.Objects;
using PririDex.Server.WebApi.Communication;
using PririDex.Server.WebApi.Hubs;
using System.Collections;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Xml;
using PririDex.Server.WebApi.Objects;
using System.Xml.XPath;
using Microsoft.AspNetCore.SignalR;
using PririDex.Server.WebApi.Services;

namespace PririDex.Server.WebApi.Controllers
{
  /// <summary>
  /// Returns objects linked to a given object, or all class 650 documentation rows changed since a
  /// date, as SeltavanObjects. The session token is checked before any database work.
  /// </summary>
  [ApiController]
  [Route("[controller]")]
  public class GetLinksController : ControllerBase
  {
    /// <summary>
    /// Read for the token check and the connection string, and passed on to HandleXMLDocument.
    /// </summary>
    private readonly IConfiguration configuration;
    /// <summary>
    /// Used only by being passed through to ClientCom.HandleXMLDocument.
    /// </summary>
    private readonly IHubContext<IXVONIXClientHub> _hubContext;

    public GetLinksController( IConfiguration iConfig, IHubContext<IXVONIXClientHub> ixvonixClientHub)
    {
      this.configuration = iConfig;
      this._hubContext = ixvonixClientHub;
    }

    /// <summary>
    /// classname "AlleXKKS" selects the direct table query and leaves linkedClsId and linkedObjId
    /// unused; any other value is sent as ClassName in the View request.
    /// </summary>
    [HttpPost]
    public IActionResult OpenLinkView(string classname, string datumAb, string linkedClsId, string linkedObjId, string token)
    {
      IDbConnection? connection = null;
      try
      {
        string err = string.Empty;
        string inlineDocument = string.Empty;
        // CheckToken reports failure only through err; a non-empty err ends the request before any
        // connection is opened.
        ClientCom.CheckToken(this.configuration, token, ref err);
        if (!string.IsNullOrWhiteSpace(err)) return BadRequest(err);

        // Prüfen ob der Datenbankpfad konfiguriert ist
        string connectionString = configuration.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? string.Empty;
        if (string.IsNullOrEmpty(connectionString))
        {
          return BadRequest("Datenbankverbindung ist nicht konfiguriert.");
        }
        // The finally block closes and disposes this connection on every path, including the early
        // returns below.
        connection = ConnectionManager.CreateConnection(connectionString);
        Provider provider = ConnectionManager.GetProvider();

        string sql = "";
        ArrayList? hits = null;
        // DateTime.MinValue stands for "no date filter"; every later date check compares against
        // it.
        DateTime dtAb = DateTime.MinValue;
        Hashtable resultClassNames = new Hashtable();
        int viewClassId = -1;
        if (!string.IsNullOrWhiteSpace(datumAb))
        {
          // "yyyy-MM-dd" is tried first, then "yyyy-MM-dd-HH-mm-ss"; text matching neither falls
          // back to MinValue, so the request runs without a date filter instead of failing.
          if (!DateTime.TryParseExact(datumAb, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out dtAb))
          {
            if (!DateTime.TryParseExact(datumAb, "yyyy-MM-dd-HH-mm-ss", null, System.Globalization.DateTimeStyles.None, out dtAb))
            {
              dtAb = DateTime.MinValue;
            }
          }
        }

        if (classname == "AlleXKKS")
        {
          // Alle XKKE Daten aus der SQL Datenbank lesen
          sql = "SELECT CLASS_ID, OBJECT_ID, CN_KKS_NUMMER, CN_KLARTEXT_KKS FROM TN_DOCUMENTATION WHERE CLASS_ID = 650";
          ArrayList kksParameters = new ArrayList();
          if (dtAb > DateTime.MinValue)
          {
            // The same date is bound to two placeholders, so a row passes if either its creation
            // or its modification date is at or after dtAb.
            sql += " AND (CREATION_DATE >= " + ConnectionManager.ParameterName(1) + " OR MODIFICATION_DATE >= " + ConnectionManager.ParameterName(2) + ")";
            kksParameters.Add(ConnectionManager.CreateParameter(ConnectionManager.ParameterName(1), DbType.DateTime, 8, ParameterDirection.Input, "CREATION_DATE", dtAb));
            kksParameters.Add(ConnectionManager.CreateParameter(ConnectionManager.ParameterName(2), DbType.DateTime, 8, ParameterDirection.Input, "MODIFICATION_DATE", dtAb));
          }
          // With no date the parameter list stays empty and all class 650 rows are returned.
          hits = ConnectionManager.ReadCollection(connection, provider, sql, kksParameters);
        }
        else
        {
          // Das Object aus CalmeLor.ELS lesen
          string client_inData = string.Empty;
          // The request is built by string concatenation with an iso-8859-1 declaration; each
          // caller-supplied value goes through XmlEscape before it is inserted.
          client_inData = client_inData + "<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>" + Environment.NewLine;
          client_inData = client_inData + "<View>" + Environment.NewLine;
          client_inData = client_inData + "<ClassName>" + PririDex.Common.Objects.HelpFunctions.XmlEscape(classname) + "</ClassName>" + Environment.NewLine;
          if (dtAb > DateTime.MinValue)
          {
            // The date is always re-serialized in the long format, whichever format the caller
            // used.
            client_inData = client_inData + "<DatumAb>" + PririDex.Common.Objects.HelpFunctions.XmlEscape(dtAb.ToString("yyyy-MM-dd-HH-mm-ss")) + "</DatumAb>" + Environment.NewLine;
          }
          else
          {
            // An empty DatumAb element tells the receiver that no date filter applies.
            client_inData += "<DatumAb/>";
          }
          client_inData = client_inData + "<CLASS_ID>" + PririDex.Common.Objects.HelpFunctions.XmlEscape(linkedClsId) + "</CLASS_ID>" + Environment.NewLine;
          client_inData = client_inData + "<OBJECT_ID>" + PririDex.Common.Objects.HelpFunctions.XmlEscape(linkedObjId) + "</OBJECT_ID>" + Environment.NewLine;
          client_inData = client_inData + "</View>" + Environment.NewLine;

#pragma warning disable CS8600 // Die NULL-Verweisliteral- oder mögliche NULL-Werteigigenschaft wird in NULL-Werte konvertiert.
          // err is passed by ref and may already hold text when the call returns; an empty reply
          // is reported further down as no response from CalmeLor.
          string client_out = ClientCom.HandleXMLDocument(log4net.LogManager.GetLogger("HandleXMLDocument"), this.configuration, client_inData, token, string.Empty, this._hubContext, ref err);
#pragma warning restore CS8600 // Die NULL-Verweisliteral- oder mögliche NULL-Werteigigenschaft wird in NULL-Werte konvertiert.

          if (!string.IsNullOrWhiteSpace(client_out))
          {
            
            XmlDocument xml = new XmlDocument();
            // LoadXml throws on malformed text, which the outer catch turns into a "Fehler: "
            // answer.
            xml.LoadXml(client_out);
            XmlNode? xnError = xml.SelectSingleNode("ViewResult/ErrorMessage");
            XmlNode? xnSQL = xml.SelectSingleNode("ViewResult/SQL");
            XmlNode? xnResultClasses = xml.SelectSingleNode("ViewResult/ResultClasses");
            XmlNode? xnDocument = xml.SelectSingleNode("ViewResult/Document");

            // An ErrorMessage in the reply replaces whatever err held before; whitespace-only text
            // is normalised to empty so it does not count as an error.
            if (xnError != null) err = (xnError.InnerText ?? string.Empty);
            if (string.IsNullOrWhiteSpace(err)) err = string.Empty;

            // Line breaks are removed so the document text is passed on as one continuous string.
            if (xnDocument != null) inlineDocument = xnDocument.InnerText.Replace(Environment.NewLine, "");
            if (string.IsNullOrWhiteSpace(inlineDocument)) inlineDocument = string.Empty;

            // hits starts empty, so a reply without SQL yields an empty object list rather than
            // null.
            hits = new ArrayList();

            if (xnSQL != null)
            {
              try
              {
                // The SQL arrives as Base64 of UTF-8 text and is run without parameters; a
                // decoding or query failure is appended to err and leads to BadRequest.
                string sqlString = Encoding.UTF8.GetString(Convert.FromBase64String(xnSQL.InnerText));
                hits = ConnectionManager.ReadCollection(connection, provider, sqlString);
                // Rows that carry LINKED_CLASS_ID are kept only if both linked ids, as strings,
                // equal the requested ones; rows without that column pass through. After RemoveAt
                // the index steps back so the row shifted into slot i is checked next. Example:
                // linked class ids 12, 7, 12 with linkedClsId "12" leave the first and third rows.
                for (int i = 0; i < hits.Count; i++)
                {
                  Hashtable row = (Hashtable)hits[i];

                  if (row != null && row.ContainsKey("LINKED_CLASS_ID"))
                  {
                    if (row["LINKED_CLASS_ID"]?.ToString() != linkedClsId)
                    {
                      hits.RemoveAt(i);
                      i--;
                      continue;
                    }
                    if (row["LINKED_OBJECT_ID"]?.ToString() != linkedObjId)
                    {
                      hits.RemoveAt(i);
                      i--;
                      continue;
                    }

                  }
                }
              }
              catch (Exception ex)
              {
                err = err + "Fehler beim SQL: " + ex.Message;
              }
            }
            // Each child of ResultClasses is one class, with its classId attribute as key and its
            // text as name; the first child sets viewClassId, and a repeated id keeps its first
            // name.
            if (xnResultClasses != null && xnResultClasses.HasChildNodes)
            {
              for (int i = 0; i < xnResultClasses.ChildNodes.Count; i++)
              {
                XmlNode? child = xnResultClasses.ChildNodes[i];
                if (child != null)
                {
                  // A missing attribute counts as class 0; a non-numeric one makes int.Parse throw
                  // into the outer catch.
                  int classId = int.Parse(child.Attributes?["classId"]?.InnerText ?? "0");
                  string className = child.InnerText;
                  if (i == 0)
                    viewClassId = classId;

                  if (!resultClassNames.ContainsKey(classId))
                    resultClassNames.Add(classId, className);
                }
              }
              // When a view class is known and rows exist, it is replaced by the first row's
              // CLASS_ID, or 0 if that column is absent, and 0 turns the suffix mapping below off.
              if (viewClassId > 0 && hits.Count > 0)
                viewClassId = int.Parse(((Hashtable)hits[0])?["CLASS_ID"]?.ToString() ?? "0");
            }
          }
          else
          {
            err += "Keine Rückmeldung von CalmeLor.";
          }
        }

        // The connection is closed before results are shaped; the finally block closes and
        // disposes it again.
        connection.Close();
        connection.Dispose();

        // Any collected error wins over rows already read.
        if (!string.IsNullOrWhiteSpace(err))
          return BadRequest(err);

        if (hits == null)
          hits = new ArrayList();

        SeltavanObjects seltavanObjects = new SeltavanObjects();
        List<SeltavanObject> objects = new List<SeltavanObject>();

        for (int hi = 0; hi < hits.Count; hi++)
        {
          Hashtable? hit = (Hashtable)hits[hi];
          if (hit != null)
          {
            List<SeltavanObjectValue> seltavanObjectValues = new List<SeltavanObjectValue>();
            // The keys are copied into an ArrayList so they can be walked by index for each column
            // key.
            ArrayList resultClassIds = new ArrayList(resultClassNames.Keys);

            foreach (string key in hit.Keys)
            {
              if (key != null)
              {
                SeltavanObjectValue seltavanObjectValue = new SeltavanObjectValue();
                // Suffix mapping runs only when viewClassId names a known result class. The first
                // class id whose "_<id>" ends the key is used, else the view class. Example: with
                // classes 650 and 12, "NAME_12" gives FieldName "NAME" and ClassId 12, while
                // "NAME" keeps its name and gets class 650.
                if (viewClassId > 0 && resultClassNames.ContainsKey(viewClassId))
                {
                  int currentClassId = viewClassId;
                  for (int classIdIndex = 0; classIdIndex < resultClassIds.Count; classIdIndex++)
                  {
                    int candidateClassId = (int)resultClassIds[classIdIndex];
                    if (key.EndsWith("_" + candidateClassId) && resultClassNames.ContainsKey(candidateClassId))
                    {
                      currentClassId = candidateClassId;
                      break;
                    }
                  }

                  if (key.EndsWith("_" + currentClassId) && resultClassNames.ContainsKey(currentClassId))
                  {
                    // Removes "_" plus the id digits: "NAME_12" has length 7, minus 2 digits minus
                    // 1 leaves 4 characters, "NAME".
                    string columnName = key.Substring(0, key.Length - currentClassId.ToString().Length - 1);
                    seltavanObjectValue.FieldName = columnName;
                    seltavanObjectValue.Value = hit[key];
                    seltavanObjectValue.ClassId = currentClassId;
                    seltavanObjectValue.ClassName = resultClassNames[currentClassId]?.ToString() ?? string.Empty;
                  }
                  else
                  {
                    seltavanObjectValue.FieldName = key;
                    seltavanObjectValue.Value = hit[key];
                    seltavanObjectValue.ClassId = currentClassId;
                    seltavanObjectValue.ClassName = resultClassNames[currentClassId]?.ToString() ?? string.Empty;
                  }

                  seltavanObjectValues.Add(seltavanObjectValue);
                }
                else
                {
                  // Without a usable view class, keys pass through unchanged and ClassId and
                  // ClassName keep their defaults.
                  seltavanObjectValue.FieldName = key;
                  seltavanObjectValue.Value = hit[key];
                  seltavanObjectValues.Add(seltavanObjectValue);
                }
              }
            }

            // Clearing inlineDocument after the first use keeps later objects from repeating the
            // document.
            if (!string.IsNullOrWhiteSpace(inlineDocument))
            {
              SeltavanObjectValue seltavanObjectValue = new SeltavanObjectValue();
              seltavanObjectValue.FieldName = "FILE_STREAM";
              seltavanObjectValue.Value = inlineDocument;
              seltavanObjectValues.Add(seltavanObjectValue);
              inlineDocument = string.Empty;
            }

            SeltavanObject obj = new SeltavanObject();
            obj.Values = seltavanObjectValues.AsEnumerable();
            objects.Add(obj);
          }
        }

        seltavanObjects.Objects = objects.AsEnumerable();

        // When no rows were found, the answer is Ok with an empty Objects sequence.
        return Ok(seltavanObjects);
      }
      catch (Exception ex)
      {
        return BadRequest("Fehler: " + ex.Message);
      }
      finally
      {
        if (connection != null) { connection.Close(); }
        if (connection != null) { connection.Dispose(); }
      }
    }
  }
}
