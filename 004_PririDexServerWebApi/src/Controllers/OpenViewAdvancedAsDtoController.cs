/*
 * Exposes a POST endpoint that answers a view request with a DataTable serialized as XML, which
 * the client pulls. After a token check, the view named "Alle YYYxxKKS" is answered by a fixed
 * query run directly against the configured database. Every other view name is packed into an XML
 * parameter document and passed to ClientCom.HandleXMLDocument. The ViewResult it returns may
 * carry an error message and a Base64-encoded SQL statement, which this controller then runs
 * itself. Both paths fill the same column and row lists, which the final step turns into the XML
 * response, while any collected error text ends the request with BadRequest.
 */
using log4net;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;

using PririDex.Common.Objects;
using PririDex.Common.Objects.Views;
using PririDex.Server.WebApi.Communication;
using PririDex.Server.WebApi.Hubs;

using Swashbuckle.AspNetCore.SwaggerGen;

using System.Xml;

namespace PririDex.Server.WebApi.Controllers {
  using ViewSettings = PririDex.Common.Objects.Views.ViewSettings;
  /// <summary>
  /// The [controller] token strips the "Controller" suffix, so the route segment is
  /// OpenViewAdvancedAsDto.
  /// </summary>
  [ApiController]
  [Route("[controller]")]
  public class OpenViewAdvancedAsDtoController : ControllerBase {
    private readonly IConfiguration configuration;
    /// <summary>
    /// May be null; it is only passed through to HandleXMLDocument.
    /// </summary>
    private readonly IHubContext<IXVONIXClientHub>? _hubContext;
    private readonly ILog _logger;

    public OpenViewAdvancedAsDtoController(IConfiguration iConfig, IHubContext<IXVONIXClientHub>? ixvonixClientHub) {
      _logger = LogManager.GetLogger("OpenViewAdvancedAsDtoController");
      this.configuration = iConfig;
      _hubContext = ixvonixClientHub;
    }

    /// <summary>
    /// View mit ViewSetting Advanced. Rückgabe als XML DataSet. Pulling vom Client.
    /// </summary>
    [HttpPost]
    public IActionResult OpenViewAdvancedAsDto(ViewSettings? vs) {
      // A missing or unreadable request body binds to null here.
      if (vs == null) {
        return BadRequest("No Params");
      }

      // Null name and token become empty strings, so the token check and the exact name comparison
      // always receive a string.
      string viewName = vs.ViewName ?? string.Empty;
      string token = vs.Token ?? string.Empty;

      try {
        string customError = string.Empty;
        string xmlResult = string.Empty;
        // The token check reports failure only through customError, and any non-blank text stops
        // the request before any database or hub work.
        ClientCom.CheckToken(configuration, token, ref customError);
        if (!string.IsNullOrWhiteSpace(customError)) {
          return BadRequest(customError);
        }

        string sql = string.Empty;
        // dlTable holds one Hashtable per row, keyed by column name; columnNames and columnTypes
        // are parallel lists that ReadCollection fills by ref.
        System.Collections.ArrayList dlTable = [];
        System.Collections.ArrayList columnNames = [];
        System.Collections.ArrayList columnTypes = [];
        // DateTime.MinValue is the "no date" marker, and every later date filter tests for a value
        // greater than it.
        DateTime dtViewDateFrom = DateTime.MinValue;
        // ht maps each classId from ResultClasses to its text, and only the first entry per
        // classId is stored.
        System.Collections.Hashtable ht = [];

        string viewDateFrom = string.Empty;
        if (vs.DateFrom != null && vs.DateFrom.HasValue) {
          // The date is formatted here and parsed back below: a value produced here fails the
          // date-only pattern and matches the second one, so its time part is kept.
          viewDateFrom = vs.DateFrom.Value.ToString("yyyy-MM-dd-HH-mm-ss");
        }

        string cid = string.Empty;
        if (vs.ClassId != null && vs.ClassId.HasValue) {
          cid = vs.ClassId.ToString() ?? string.Empty;
        }

        string oid = string.Empty;
        if (vs.ObjectId != null && vs.ObjectId.HasValue) {
          oid = vs.ObjectId.ToString() ?? string.Empty;
        }

        // Reached only when a date was given; if both patterns fail, the date falls back to
        // MinValue and no date filter is applied.
        if (!string.IsNullOrWhiteSpace(viewDateFrom) &&
          !DateTime.TryParseExact(viewDateFrom, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out dtViewDateFrom) &&
          !DateTime.TryParseExact(viewDateFrom, "yyyy-MM-dd-HH-mm-ss", null, System.Globalization.DateTimeStyles.None, out dtViewDateFrom)) {
          dtViewDateFrom = DateTime.MinValue;
        }

        // Exact, case-sensitive match; any other spelling takes the XML parameter path.
        if (viewName == "Alle YYYxxKKS") {
          sql = "SELECT CLASS_ID, OBJECT_ID, CN_KKS_NUMMER, CN_KLARTEXT_KKS FROM TN_DOCUMENTATION WHERE CLASS_ID = 650";
          System.Collections.ArrayList prm = [];

          // Both placeholders bind the same date, so a row qualifies when either its creation or
          // its modification date is on or after it.
          if (dtViewDateFrom > DateTime.MinValue) {
            sql += " AND (CREATION_DATE >= " + ConnectionManager.ParameterName(1) + " OR MODIFICATION_DATE >= " + ConnectionManager.ParameterName(2) + ")";
            prm.Add(ConnectionManager.CreateParameter(ConnectionManager.ParameterName(1), System.Data.DbType.DateTime, 8, System.Data.ParameterDirection.Input, "CREATION_DATE", dtViewDateFrom));
            prm.Add(ConnectionManager.CreateParameter(ConnectionManager.ParameterName(2), System.Data.DbType.DateTime, 8, System.Data.ParameterDirection.Input, "MODIFICATION_DATE", dtViewDateFrom));
          }

          System.Data.IDbConnection? idvDoc = null;
          try {
            idvDoc = ConnectionManager.CreateConnection(configuration.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? string.Empty);
            Common.Enum.Provider povDoc = ConnectionManager.GetProvider();

            Exception? myexDoc = null;
            // ReadCollection reports failure through myexDoc; rethrowing it sends it to the catch
            // below so it becomes error text like any other failure.
            dlTable = ConnectionManager.ReadCollection(idvDoc, povDoc, sql, prm, ref columnNames, ref columnTypes, ref myexDoc);
            if (myexDoc != null) {
              throw myexDoc;
            }
          }
          catch (Exception ex) {
            // The error is appended rather than thrown, so it surfaces as BadRequest at the common
            // error check.
            customError += "Fehler beim SQL: " + ex.Message;
          }
          finally {
            // idvDoc stays null when CreateConnection threw, so only a created connection is
            // closed and disposed, on success and on failure.
            if (idvDoc != null) {
              idvDoc.Close();
              idvDoc.Dispose();
            }
          }
        }
        else {
          // The parameter document is built as text; every inserted value goes through XmlEscape.
          string myParam = string.Empty;
          myParam += @"<?xml version=""1.0"" encoding=""iso-8859-1"" ?>" + Environment.NewLine;
          myParam += "<View>" + Environment.NewLine;
          myParam += "<ViewName>" + HelpFunctions.XmlEscape(viewName) + "</ViewName>" + Environment.NewLine;
          // An empty DatumAb element is written when no usable date was parsed.
          if (dtViewDateFrom > DateTime.MinValue) {
            myParam += "<DatumAb>" + HelpFunctions.XmlEscape(dtViewDateFrom.ToString("yyyy-MM-dd-HH-mm-ss")) + "</DatumAb>" + Environment.NewLine;
          }
          else {
            myParam += "<DatumAb/>";
          }

          // Class and object IDs are sent only as a pair, and if either is missing, both elements
          // are written empty.
          if (!string.IsNullOrWhiteSpace(cid) && !string.IsNullOrWhiteSpace(oid)) {
            myParam += "<CLASS_ID>" + HelpFunctions.XmlEscape(cid) + "</CLASS_ID>" + Environment.NewLine;
            myParam += "<OBJECT_ID>" + HelpFunctions.XmlEscape(oid) + "</OBJECT_ID>" + Environment.NewLine;
          }
          else {
            myParam += "<CLASS_ID/>" + Environment.NewLine;
            myParam += "<OBJECT_ID/>" + Environment.NewLine;
          }

          if (vs.ColumnSettings != null) {
            // One ViewSettings block per column setting, each listing its class id and its column
            // names; a null column name becomes an empty COLUMN element.
            for (int i = 0; i < vs.ColumnSettings.Length; i++) {
              myParam += "<ViewSettings>" + Environment.NewLine;
              myParam += "<CLASS_ID>" + HelpFunctions.XmlEscape(vs.ColumnSettings[i].ClassId.ToString() ?? string.Empty) + "</CLASS_ID>" + Environment.NewLine;
              myParam += "<COLUMNS>" + Environment.NewLine;

              for (int j = 0; j < vs.ColumnSettings[i].Columns.Length; j++) {
                myParam += "<COLUMN>" + HelpFunctions.XmlEscape(vs.ColumnSettings[i].Columns[j] ?? string.Empty) + "</COLUMN>" + Environment.NewLine;
              }

              myParam += "</COLUMNS>" + Environment.NewLine;
              myParam += "</ViewSettings>" + Environment.NewLine;
            }
          }

          myParam += "</View>" + Environment.NewLine;

          // HandleXMLDocument may also append to customError by ref, and an empty result is
          // handled in the else branch below.
          string resultView = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), configuration, myParam, token, string.Empty, this._hubContext, ref customError);

          if (!string.IsNullOrWhiteSpace(resultView)) {
            XmlDocument x = new();
            // Malformed XML throws here and reaches the outer catch, which returns BadRequest.
            x.LoadXml(resultView);
            XmlNode? nErrorMessage = x.SelectSingleNode("ViewResult/ErrorMessage");
            XmlNode? nSQL = x.SelectSingleNode("ViewResult/SQL");
            XmlNode? resultClasses = x.SelectSingleNode("ViewResult/ResultClasses");
            XmlNode? res = x.SelectSingleNode("ViewResult/Document");

            // A returned ErrorMessage replaces, rather than extends, any error text collected so
            // far.
            if (nErrorMessage != null) {
              customError = nErrorMessage.InnerText;
            }

            if (string.IsNullOrWhiteSpace(customError)) {
              customError = string.Empty;
            }

            if (res != null) {
              xmlResult = res.InnerText.Replace(Environment.NewLine, "");
            }

            if (string.IsNullOrWhiteSpace(xmlResult)) {
              xmlResult = string.Empty;
            }

            // The row list is reset, so the rows come only from the SQL that HandleXMLDocument
            // returns.
            dlTable = [];

            if (nSQL != null) {
              System.Data.IDbConnection? idv = null;

              try {
                // The SQL arrives as Base64 of UTF-8 text; invalid Base64 throws a
                // FormatException, which the catch turns into error text. A blank statement runs
                // nothing and leaves the table without columns or rows.
                string strSQL = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(nSQL.InnerText));
                if (!string.IsNullOrWhiteSpace(strSQL)) {
                  idv = ConnectionManager.CreateConnection(configuration.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? string.Empty);
                  Common.Enum.Provider pov = ConnectionManager.GetProvider();

                  Exception? myex = null;
                  dlTable = ConnectionManager.ReadCollection(idv, pov, strSQL, [], ref columnNames, ref columnTypes, ref myex);
                  if (myex != null) {
                    throw myex;
                  }
                }
              }
              catch (Exception ex) {
                customError += "Fehler beim SQL: " + ex.Message;
              }
              finally {
                if (idv != null) {
                  idv.Close();
                  idv.Dispose();
                }
              }
            }

            if (resultClasses != null && resultClasses.HasChildNodes) {
              for (int i = 0; i < resultClasses.ChildNodes.Count; i++) {
                XmlNode xResultClasses = resultClasses.ChildNodes[i];
                // Each child needs an integer classId attribute; a missing or non-numeric
                // attribute throws and ends in the outer catch.
                int cl = int.Parse(xResultClasses.Attributes["classId"].InnerText);
                string? result = xResultClasses.InnerText;

                if (!ht.ContainsKey(cl)) {
                  ht.Add(cl, result ?? string.Empty);
                }
              }
            }
          }
          else {
            customError += "Keine Rückmeldung von MIROVIOSoft.";
          }
        }

        // Error text from either path ends the request here, before any table is built.
        if (!string.IsNullOrWhiteSpace(customError)) {
          return BadRequest(customError);
        }

        System.Data.DataTable dt1 = new(vs.ViewName);

        // Columns come from the parallel name and type lists at the same index; a DBNull default
        // is replaced with null.
        for (int i = 0; i < columnNames.Count; i++) {
          System.Data.DataColumn dc1 = new(columnNames[i].ToString(), (Type)columnTypes[i]);
          dc1.DefaultValue = ((Type)columnTypes[i]).GetDefaultValue();
          if (dc1.DefaultValue == DBNull.Value) {
            dc1.DefaultValue = null;
          }

          dt1.Columns.Add(dc1);
        }

        // BeginLoadData suspends notifications, index maintenance and constraint checks while rows
        // are added.
        dt1.BeginLoadData();

        for (int i = 0; i < dlTable.Count; i++) {
          System.Collections.Hashtable htTable = (System.Collections.Hashtable)dlTable[i];
          System.Data.DataRow dr = dt1.NewRow();

          dr.BeginEdit();

          // Keys missing from a row's Hashtable fall back to the column's default value.
          for (int j = 0; j < columnNames.Count; j++) {
            string colKey = columnNames[j].ToString();

            if (htTable.ContainsKey(colKey)) {
              dr[colKey] = htTable[colKey];
            }
            else {
              dr[colKey] = dt1.Columns[colKey].DefaultValue;
            }
          }

          dr.EndEdit();
          dt1.Rows.Add(dr);
        }

        MemoryStream m = new();
        // WriteXml without a mode writes the rows with no inline schema, and the position reset is
        // needed or the response body would be read from the end of the stream.
        dt1.WriteXml(m, false);
        m.Position = 0;

        // File takes over the stream and disposes it after writing the response.
        return File(m, "application/xml");
      }
      catch (Exception ex) {
        // Any unexpected exception is logged with the view name and returned to the client as
        // BadRequest with its message.
        _logger.Error("OpenViewAdvancedAsDto failed for view " + viewName, ex);
        return BadRequest("Fehler: " + ex.Message);
      }
    }
  }
}
