/*
 * Returns the profile of the user behind a session token, with the user's group names added and
 * the password column left out. After CheckToken yields the login, the group names are read from
 * USERS, USER_GROUP and AUTH_GROUPS and joined with ";". A View request for "Benutzerverwaltung"
 * is then written to a GUID-named XML file under AppPath, and an external executable is started on
 * it. The controller waits for a matching "_Result.xml" file and runs the Base64-encoded SQL in
 * it. Only the first row whose LOGIN equals the token's login becomes a SeltavanObject, with
 * column keys mapped to result classes by their "_<classId>" suffix. Failures to delete the
 * temporary files are ignored.
 */
using log4net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using PririDex.Common.Enum;
using PririDex.Common.Helpers;
using PririDex.Common.Objects;
using PririDex.Server.WebApi.Communication;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Xml;
using PririDex.Server.WebApi.Objects;
using System.Xml.XPath;
using PririDex.Server.WebApi.Services;

namespace PririDex.Server.WebApi.Controllers
{
  [ApiController]
  [Route("[controller]")]
  public class GetUserInfoController : ControllerBase
  {
    /// <summary>
    /// Source of the connection string, AppPath, the executable path and the settings passed to the
    /// external client.
    /// </summary>
    private readonly IConfiguration configuration;

    public GetUserInfoController(IConfiguration iConfig)
    {
      this.configuration = iConfig;
    }

    /// <summary>
    /// The only input is the token; the login it maps to decides both the group query and which
    /// result row is returned.
    /// </summary>
    [HttpPost]
    public IActionResult GetUserInfo(string token)
    {
      IDbConnection? connection = null;
      try
      {
        string err = string.Empty;
        string inlineDocument = string.Empty;
        string viewname = "Benutzerverwaltung";
        string login = "";
        // This overload also returns the login bound to the token; an error ends the request
        // before any database or file work.
        ClientCom.CheckToken(configuration, token, ref err, ref login);
        if (!string.IsNullOrWhiteSpace(err)) return BadRequest(err);

        // Resolved from configuration; this is the program started on the request file below.
        string executable = PririDexServiceCore.GetServiceExe(configuration);

        // An empty connection string is not rejected here but handed to CreateConnection as is;
        // the finally block closes the connection on every path.
        connection = ConnectionManager.CreateConnection(configuration.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? string.Empty);
        Provider provider = ConnectionManager.GetProvider();

        string sql = "";
        ArrayList hits = new ArrayList();
        DateTime dtAb = DateTime.MinValue;
        Hashtable resultClassNames = new Hashtable();
        int viewClassId = -1;
        string groups = string.Empty;
        // viewname is a fixed non-empty string, so this block always runs.
        if (!string.IsNullOrWhiteSpace(viewname))
        {

          // Die Gruppen des Benutzers aus der Datenbank auslesen
          sql = "SELECT G.GROUP_NAME FROM USERS U, USER_GROUP L, AUTH_GROUPS G WHERE U.OBJECT_ID = L.USR_OBJECT_ID AND G.OBJECT_ID = L.GRP_OBJECT_ID AND U.LOGIN = " + ConnectionManager.ParameterName(1);
          ArrayList groupParameters = new ArrayList();
          // The parameter size is taken from the login length, so an empty login binds a
          // zero-length string.
          groupParameters.Add(ConnectionManager.CreateParameter(ConnectionManager.ParameterName(1), DbType.String, login.Length, ParameterDirection.Input, "LOGIN", login));
          hits = ConnectionManager.ReadCollection(connection, provider, sql, groupParameters);
          if (hits.Count > 0)
          {
            for (int i = 0; i < hits.Count; i++)
            {
              Hashtable row = (Hashtable)hits[i];
              if (row.ContainsKey("GROUP_NAME"))
              {
                // Each name gets a trailing ";", and the last one is cut off next; groups "A" and
                // "B" give "A;B". A null GROUP_NAME adds an empty entry.
                groups += row["GROUP_NAME"]?.ToString() + ";";
              }
            }
          }

          if( groups.EndsWith(";")) groups = groups.Substring(0, groups.Length - 1);

          // Die Benutzerinformationen aus CalmeLor.Els lesen
          string client_inData = string.Empty;
          client_inData = client_inData + "<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>" + Environment.NewLine;
          client_inData = client_inData + "<View>" + Environment.NewLine;
          client_inData = client_inData + "<ViewName>" + PririDex.Common.Objects.HelpFunctions.XmlEscape(viewname) + "</ViewName>" + Environment.NewLine;
          // dtAb is never changed from MinValue in this method, so the empty DatumAb form is
          // always sent; CLASS_ID and OBJECT_ID stay empty because the view is chosen by name.
          if (dtAb > DateTime.MinValue)
          {
            client_inData = client_inData + "<DatumAb>" + PririDex.Common.Objects.HelpFunctions.XmlEscape(dtAb.ToString("yyyy-MM-dd-HH-mm-ss")) + "</DatumAb>" + Environment.NewLine;
          }
          else
          {
            client_inData += "<DatumAb/>";
          }
          client_inData = client_inData + "<CLASS_ID/>" + Environment.NewLine;
          client_inData = client_inData + "<OBJECT_ID/>" + Environment.NewLine;
          client_inData = client_inData + "</View>" + Environment.NewLine;

          string appPath = configuration.GetValue<string>("SeltavanConfiguration:AppPath") ?? string.Empty;
          string client_fileName = Guid.NewGuid().ToString();

          client_fileName = Guid.NewGuid().ToString();
          // Both files sit in AppPath: "<guid>.xml" holds the request and "<guid>_Result.xml" is
          // where the reply is expected.
          string xmlNameClient = Path.Combine(appPath, client_fileName + ".xml");
          string xmlNameClientOut = Path.Combine(appPath, client_fileName + "_Result.xml");

          // The request is written only if no result file with this name exists yet.
          if (!System.IO.File.Exists(xmlNameClientOut))
          {
            System.IO.StreamWriter outXmlFile = new System.IO.StreamWriter(xmlNameClient);
            outXmlFile.Write(client_inData);
            outXmlFile.Close();
            outXmlFile.Dispose();
          }

          // The request path is quoted after /XML, then come the user switch and the arguments
          // from CreateClientCoreArgument.
          string arguments = "/XML \"" + xmlNameClient + "\"";
          if (!System.IO.File.Exists(xmlNameClientOut))
          {
            // An empty login makes the external client run as the fixed user IXVONIX.
            if (string.IsNullOrWhiteSpace(login))
              arguments += " /User=\"IXVONIX\" ";
            else
              arguments += " /User=" + WindowsCommandLine.Quote(login) + " ";
            arguments += WebLinkBase.CreateClientCoreArgument(configuration);

            using (Process? client_proc = Process.Start(ClientCom.CreateClientCoreStartInfo(configuration, executable, arguments)))
            {
              // Waits at most 120 seconds for the process to exit; if Process.Start returns null,
              // the wait is skipped.
              client_proc?.WaitForExit(120000);
            }

            // If the result file is still absent, it is checked once a second up to 15 times, so a
            // request may wait about 15 more seconds before giving up.
            int iCount = 0;
            if (!System.IO.File.Exists(xmlNameClientOut))
            {
              do
              {
                System.Threading.Thread.Sleep(1000);
                iCount++;
              } while (System.IO.File.Exists(xmlNameClientOut) == false && iCount < 15);
            }

          }

          // The request file is removed whether or not a result arrived; a failed delete is
          // ignored.
          if (System.IO.File.Exists(xmlNameClient))
          {
            try
            {
              System.IO.File.Delete(xmlNameClient);
            }
            catch { }
          }

          // A result file still missing after the wait is reported as no response from CalmeLor.
          if (System.IO.File.Exists(xmlNameClientOut))
          {
            string client_res = string.Empty;
            // The whole reply is read and the reader closed before the file is deleted.
            System.IO.StreamReader inXmlFile = new StreamReader(xmlNameClientOut);
            client_res = inXmlFile.ReadToEnd();
            inXmlFile.Close();
            inXmlFile.Dispose();

            // Die Temporäre Datei löschen
            if (System.IO.File.Exists(xmlNameClientOut))
            {
              try
              {
                System.IO.File.Delete(xmlNameClientOut);
              }
              catch { }
            }

            XmlDocument xml = new XmlDocument();
            // LoadXml throws on malformed content, and the outer catch turns that into a "Fehler:
            // " answer.
            xml.LoadXml(client_res);
            XmlNode? xnError = xml.SelectSingleNode("ViewResult/ErrorMessage");
            XmlNode? xnSQL = xml.SelectSingleNode("ViewResult/SQL");
            XmlNode? xnResultClasses = xml.SelectSingleNode("ViewResult/ResultClasses");
            XmlNode? xnDocument = xml.SelectSingleNode("ViewResult/Document");

            // An ErrorMessage replaces err; whitespace-only text counts as no error.
            if (xnError != null) err = xnError.InnerText;
            if (string.IsNullOrWhiteSpace(err)) err = string.Empty;

            if (xnDocument != null) inlineDocument = xnDocument.InnerText.Replace(Environment.NewLine, "");
            if (string.IsNullOrWhiteSpace(inlineDocument)) inlineDocument = string.Empty;

            // hits held the group rows until now, so resetting it keeps those rows out of the
            // output loop.
            hits = new ArrayList();

            if (xnSQL != null)
            {
              try
              {
                // The decoded SQL is run without parameters; a decoding or query failure is
                // appended to err and leads to BadRequest.
                string sqlString = Encoding.UTF8.GetString(Convert.FromBase64String(xnSQL.InnerText));
                hits = ConnectionManager.ReadCollection(connection, provider, sqlString);

                try
                {
                  if (!System.IO.File.Exists(xmlNameClientOut + ".txt"))
                  {
                    // The executed SQL is written next to the result file, only if no such file
                    // exists yet, and removed again afterwards; file errors are ignored.
                    System.IO.StreamWriter outXmlFile = new System.IO.StreamWriter(xmlNameClientOut + ".txt",false);
                    outXmlFile.Write(sqlString);
                    outXmlFile.Close();
                    outXmlFile.Dispose();
                    System.IO.File.Delete(xmlNameClientOut + ".txt");
                  }
                }
                catch { }

              }
              catch (Exception ex)
              {
                err = err + "Fehler beim SQL: " + ex.Message;
              }
            }
            // The first class node sets viewClassId and a repeated id keeps its first name; unlike
            // the link view, the first row's CLASS_ID does not override the view class here.
            if (xnResultClasses != null && xnResultClasses.HasChildNodes)
            {
              for (int i = 0; i < xnResultClasses.ChildNodes.Count; i++)
              {
                XmlNode child = xnResultClasses.ChildNodes[i];
                // Unlike the link view, a class node without a classId attribute throws here and
                // ends as a "Fehler: " answer.
                int classId = int.Parse(child.Attributes["classId"].InnerText);
                string className = child.InnerText;
                if (i == 0)
                  viewClassId = classId;

                if (!resultClassNames.ContainsKey(classId))
                  resultClassNames.Add(classId, className);
              }
            }
          }
          else
          {
            err += "Keine Rückmeldung von CalmeLor.";
          }
        }

        // Any error returns BadRequest before rows are shaped, and the finally block still closes
        // the connection.
        if (!string.IsNullOrWhiteSpace(err))
          return BadRequest(err);

        SeltavanObjects seltavanObjects = new SeltavanObjects();
        List<SeltavanObject> objects = new List<SeltavanObject>();

        for (int hi = 0; hi < hits.Count; hi++)
        {
          Hashtable hit = (Hashtable)hits[hi];

          // Only a row whose LOGIN string equals the token's login is used, and the break after it
          // means at most one object is returned; with no match the list is empty.
          if (hit.ContainsKey("LOGIN"))
          {
            if (hit["LOGIN"]?.ToString() == login)
            {

              if(hit.ContainsKey("USER_PASSWORD"))
              {
                // USER_PASSWORD is removed from the row before its keys become values, so it is
                // not part of the answer.
                hit.Remove("USER_PASSWORD");
              }

              List<SeltavanObjectValue> seltavanObjectValues = new List<SeltavanObjectValue>();
              ArrayList resultClassIds = new ArrayList(resultClassNames.Keys);

              // Same suffix mapping as in the link view: the first known class id whose "_<id>"
              // ends the key wins, else the view class; with class 7 known, "NAME_7" becomes
              // FieldName "NAME" with ClassId 7.
              foreach (string key in hit.Keys)
              {
                SeltavanObjectValue seltavanObjectValue = new SeltavanObjectValue();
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
                    // "NAME_7" has length 6, minus 1 digit minus 1 for "_" leaves 4 characters,
                    // "NAME".
                    string columnName = key.Substring(0, key.Length - currentClassId.ToString().Length - 1);
                    seltavanObjectValue.FieldName = columnName;
                    seltavanObjectValue.Value = hit[key];
                    seltavanObjectValue.ClassId = currentClassId;
                    seltavanObjectValue.ClassName = resultClassNames[currentClassId]?.ToString();
                  }
                  else
                  {
                    seltavanObjectValue.FieldName = key;
                    seltavanObjectValue.Value = hit[key];
                    seltavanObjectValue.ClassId = currentClassId;
                    seltavanObjectValue.ClassName = resultClassNames[currentClassId]?.ToString();
                  }

                  seltavanObjectValues.Add(seltavanObjectValue);
                }
                else
                {
                  // Without a known view class, keys pass through unchanged with no class data.
                  seltavanObjectValue.FieldName = key;
                  seltavanObjectValue.Value = hit[key];
                  seltavanObjectValues.Add(seltavanObjectValue);
                }
              }

              // The inline document from the reply travels as an extra FILE_STREAM value on the
              // returned object.
              if (!string.IsNullOrWhiteSpace(inlineDocument))
              {
                SeltavanObjectValue seltavanObjectValue = new SeltavanObjectValue();
                seltavanObjectValue.FieldName = "FILE_STREAM";
                seltavanObjectValue.Value = inlineDocument;
                seltavanObjectValues.Add(seltavanObjectValue);
                inlineDocument = string.Empty;
              }

              // GROUPS carries the joined group names and is left out when the user belongs to no
              // group.
              if (!string.IsNullOrWhiteSpace(groups))
              {
                SeltavanObjectValue seltavanObjectValue = new SeltavanObjectValue();
                seltavanObjectValue.FieldName = "GROUPS";
                seltavanObjectValue.Value = groups;
                seltavanObjectValues.Add(seltavanObjectValue);
              }

              SeltavanObject obj = new SeltavanObject();
              obj.Values = seltavanObjectValues.AsEnumerable();
              objects.Add(obj);
              break;
            }
          }
        }

        seltavanObjects.Objects = objects.AsEnumerable();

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
