/*
 * Handles a POST that turns a saved view into a list of SeltavanObject rows. After the token check
 * and date parsing, "Alle KKS" reads TN_DOCUMENTATION directly. Any other view writes an XML
 * request into the AppPath folder, starts the service executable with it, and waits for a matching
 * _Result.xml, whose Base64 SQL is run here along with its class list and document link. Without
 * ids, file names are built per view, client and date, so a result file under 30 days old is
 * reused. Rows from either path are then mapped field by field, using field-name suffixes that
 * match the class ids.
 */
using System.Collections;
using System.Data;
using System.Text;
using System.Xml;

using Microsoft.AspNetCore.Mvc;

using Telerik.DataSource.Extensions;

using PririDex;
using PririDex.Common;
using PririDex.Common.Enum;
using PririDex.Common.Helpers;
using PririDex.Common.Objects;
using PririDex.Common.Requests;
using PririDex.Server.WebApi.Communication;
using PririDex.Server.WebApi.Objects;
using PririDex.Server.WebApi.Services;

namespace PririDex.Server.WebApi.Controllers
{
    /// <summary>
    /// Runs a saved view and returns its rows as SeltavanObjects. "Alle KKS" is queried directly;
    /// every other view is handed to the helper process through an XML request file, and the SQL it
    /// writes back in the result file is run here.
    /// </summary>
    [ApiController]
    [Route("[controller]")]
    public class OpenViewController : ControllerBase
    {
        /// <summary>
        /// Supplies the connection string, the AppPath folder for request and result files, and the
        /// settings passed to the token check and the process start.
        /// </summary>
        private readonly IConfiguration configuration;
        public OpenViewController(IConfiguration iConfig)
        {
            this.configuration = iConfig;
        }
        /// <summary>
        /// Returns Ok with a SeltavanObjects whose rows come from the query. Token failures, helper
        /// errors, SQL errors and exceptions all come back as BadRequest with a text message.
        /// datumAb accepts yyyy-MM-dd or yyyy-MM-dd-HH-mm-ss, and classId and objectId only narrow
        /// the helper request.
        /// </summary>
        [HttpPost]
        public IActionResult OpenView(string viewName, string datumAb, string classId, string objectId, string token)
        {
            // Declared outside the try so the finally block can close the connection even when an
            // exception is thrown after it is created.
            IDbConnection? connection = null;
            try
            {
                string sError = string.Empty;
                string documentFileUrl = string.Empty;
                // An invalid token ends the call here, before any connection is created or any
                // file is written.
                ClientCom.CheckToken(this.configuration, token, ref sError);
                if (!string.IsNullOrWhiteSpace(sError)) return BadRequest(sError);
                string serviceExeName = PririDexServiceCore.GetServiceExe(this.configuration);

                connection = ConnectionManager.CreateConnection(this.configuration.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? string.Empty);

                Provider provider = ConnectionManager.GetProvider();

                string sSQL = "";

                // If the result file carries no SQL, this stays empty and the response holds zero
                // objects.
                ArrayList resultTable = new ArrayList();
                DateTime dtDatumAb = DateTime.MinValue;
                if (!string.IsNullOrWhiteSpace(datumAb))
                {
                    // The date-only form is tried first, then the form with time. If both fail,
                    // the value falls back to MinValue, which every later check treats as "no date
                    // filter".
                    if (!DateTime.TryParseExact(datumAb, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out dtDatumAb) 
                        && !DateTime.TryParseExact(datumAb, "yyyy-MM-dd-HH-mm-ss", null, System.Globalization.DateTimeStyles.None, out dtDatumAb))
                    {
                        dtDatumAb = DateTime.MinValue;
                    }
                }

                // Maps class id to class name as listed in the result file. mainClassId stays -1
                // on the "Alle KKS" path, and in that case the row mapping keeps plain field names
                // without class data.
                Hashtable classes = new Hashtable();
                int mainClassId = -1;
                // An exact, case-sensitive match selects the direct query. Any other name goes to
                // the helper process.
                if (viewName == "Alle KKS")
                {
                    sSQL = "SELECT CLASS_ID, OBJECT_ID, CN_KKS_NUMMER, CN_KLARTEXT_KKS FROM TN_DOCUMENTATION WHERE CLASS_ID = 650";
                    ArrayList parameters = new ArrayList();
                    if (dtDatumAb > DateTime.MinValue)
                    {
                        // Both placeholders get the same date, so a row matches if it was created
                        // or modified on or after it.
                        sSQL += " AND (CREATION_DATE >= " + ConnectionManager.ParameterName(1) +
                            " OR MODIFICATION_DATE >= " + ConnectionManager.ParameterName(2) + ")";
                        parameters.Add(ConnectionManager.CreateParameter
                        (
                            ConnectionManager.ParameterName(1),
                            DbType.DateTime,
                            8,
                            ParameterDirection.Input,
                            "CREATION_DATE",
                            dtDatumAb
                        ));
                        parameters.Add(ConnectionManager.CreateParameter
                        (
                            ConnectionManager.ParameterName(2),
                            DbType.DateTime,
                            8,
                            ParameterDirection.Input,
                            "MODIFICATION_DATE",
                            dtDatumAb
                        ));
                    }
                    // Each entry is later cast to a Hashtable keyed by column name.
                    resultTable = ConnectionManager.ReadCollection(connection, provider, sSQL, parameters);
                }
                else
                {

                    string content = string.Empty;
                    content += "<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>" + Environment.NewLine;
                    content += "<View>" + Environment.NewLine;
                    // Values are escaped so that a view name containing characters such as < or &
                    // cannot break the request XML.
                    content += "<ViewName>" + PririDex.Common.Objects.HelpFunctions.XmlEscape(viewName) + "</ViewName>" + Environment.NewLine;
                    if (dtDatumAb > DateTime.MinValue)
                    {
                        content += "<DatumAb>" + PririDex.Common.Objects.HelpFunctions.XmlEscape(dtDatumAb.ToString("yyyy-MM-dd-HH-mm-ss")) + "</DatumAb>" + Environment.NewLine;
                    }
                    else
                    {
                        content += "<DatumAb/>";
                    }
                    // Ids are sent only when both are given and neither is "-1". Otherwise the
                    // helper receives empty elements.
                    if (!string.IsNullOrWhiteSpace(classId) && !string.IsNullOrWhiteSpace(objectId) && classId != "-1" && objectId != "-1")
                    {
                        content += "<CLASS_ID>" + PririDex.Common.Objects.HelpFunctions.XmlEscape(classId) + "</CLASS_ID>" + Environment.NewLine;
                        content += "<OBJECT_ID>" + PririDex.Common.Objects.HelpFunctions.XmlEscape(objectId) + "</OBJECT_ID>" + Environment.NewLine;
                    }
                    else
                    {
                        content += "<CLASS_ID/>" + Environment.NewLine;
                        content += "<OBJECT_ID/>" + Environment.NewLine;
                    }
                    content += "</View>" + Environment.NewLine;

                    // This folder holds the request, the result and the SQL copy, so the helper
                    // must write its result file into it.
                    string sRulePath = this.configuration.GetValue<string>("SeltavanConfiguration:AppPath") ?? string.Empty;
                    string sIfx = Guid.NewGuid().ToString();
                    // This check does not test for "-1". Ids of "-1" therefore still get a fresh
                    // GUID name, so each such call writes a new request and runs the helper again,
                    // with nothing reused.
                    if (!string.IsNullOrWhiteSpace(classId) && !string.IsNullOrWhiteSpace(objectId))
                    {
                        sIfx = Guid.NewGuid().ToString();
                    }
                    else
                    {
                        // Without ids the name is built from the view name (invalid file-name
                        // characters become "_"), the client name or "IXVONIX", and the optional
                        // date, so repeat calls find the same cached result file.
                        sIfx = string.Join("_", viewName.Split(Path.GetInvalidFileNameChars())) + "_";

                        string sClientName = string.Empty;
                        ClientCom.CheckToken(this.configuration, token, ref sError, ref sClientName);
                        if (string.IsNullOrWhiteSpace(sClientName))
                        {
                            sIfx += "IXVONIX_";
                        }
                        else
                        {
                            sIfx = sIfx + sClientName + "_";
                        }
                        // Example: view "Pumps/Old", client "C1" and no date give
                        // "Pumps_Old_C1_N_". Today's yyyy-MM-dd is then appended unless a newer
                        // cached name is found below.
                        if (dtDatumAb != DateTime.MinValue)
                        {
                            sIfx = sIfx + "A" + dtDatumAb.ToString("yyyy-MM-dd-HH-mm-ss") + "_";
                        }
                        else
                        {
                            sIfx += "N_";
                        }

                        DirectoryInfo dirInfo = new DirectoryInfo(sRulePath);
                        // The prefix search matches the request, the result and the .txt copy
                        // alike, and only the first file returned is examined.
                        FileInfo[] files = dirInfo.GetFiles(sIfx + "*");
                        if (files.Length > 0)
                        {
                            // The date is read from the last underscore token of the name without
                            // its extension. For a request file that token is the date. For
                            // "..._Result.xml" it is "Result", and for "..._Result.xml.txt" it is
                            // "Result.xml"; both fail to parse and lead to a new name with today's
                            // date.
                            string[] fileNameTkns =  Path.GetFileNameWithoutExtension(files[0].FullName).Split("_");
                            DateTime dt = DateTime.MaxValue;
                            if (DateTime.TryParseExact(fileNameTkns[fileNameTkns.Length - 1], "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out dt))
                            {
                                // A name 30 or more days old is replaced by today's date. A
                                // younger one is reused whole, so its existing _Result.xml lets
                                // the helper run be skipped.
                                if ((DateTime.Now - dt).TotalDays >= 30)
                                {
                                    sIfx += DateTime.Now.ToString("yyyy-MM-dd");
                                    try
                                    {
                                        // Only the matched file is deleted, and failures are
                                        // ignored because the new name no longer points at it.
                                        System.IO.File.Delete(files[0].FullName);
                                    }
                                    catch { }
                                }
                                else
                                {
                                    sIfx = Path.GetFileNameWithoutExtension(files[0].FullName);
                                }
                            }
                            else
                            {
                                sIfx += DateTime.Now.ToString("yyyy-MM-dd");
                            }
                        }
                        else
                        {
                            sIfx += DateTime.Now.ToString("yyyy-MM-dd");
                        }
                    }

                    // The result file's existence is the cache signal checked by both the write
                    // and the process start below.
                    string sFileName = Path.Combine(sRulePath, sIfx + ".xml");
                    string sFileNameResult = Path.Combine(sRulePath, sIfx + "_Result.xml");

                    // The request is only written when no result exists yet, replacing any request
                    // file of the same name.
                    if (System.IO.File.Exists(sFileNameResult) == false)
                    {
                        StreamWriter fileStream = new StreamWriter(sFileName);
                        fileStream.Write(content);
                        fileStream.Close();
                        fileStream.Dispose();
                    }




                    // The helper gets the request file via /XML and runs as the token's user, or
                    // "IXVONIX" when none is known.
                    string sStartParameter = "/XML \"" + sFileName + "\"";
                    if (System.IO.File.Exists(sFileNameResult) == false)
                    {
                        string sBenutzerName = string.Empty;
                        ClientCom.CheckToken(this.configuration, token, ref sError, ref sBenutzerName);
                        if (string.IsNullOrWhiteSpace(sBenutzerName))
                        {
                            sStartParameter += " /User=\"IXVONIX\" ";
                        }
                        else
                        {
                            // Quoting keeps user names that contain spaces as a single argument.
                            sStartParameter += " /User=" + WindowsCommandLine.Quote(sBenutzerName) + " ";
                        }
                        // Extra client arguments from the configuration come last.
                        sStartParameter += WebLinkBase.CreateClientCoreArgument(this.configuration);

                        var process = System.Diagnostics.Process.Start(ClientCom.CreateClientCoreStartInfo(this.configuration, serviceExeName, sStartParameter));
                        if (process != null)
                        {
                            // Waits at most 120000 ms. On timeout the process is left running and
                            // the code moves on.
                            process.WaitForExit(120000);
                        }

                        // Then polls once a second up to 15 times, so a missing result is given up
                        // on after about two minutes plus 15 seconds.
                        int iWaiter = 0;
                        if (System.IO.File.Exists(sFileNameResult) == false)
                        {
                            do
                            {
                                System.Threading.Thread.Sleep(1000);

                                iWaiter++;
                            } while (!System.IO.File.Exists(sFileNameResult) && iWaiter < 15);
                        }
                    }


                    var isExistFileName = System.IO.File.Exists(sFileName);
                    var isExistFileNameResult = System.IO.File.Exists(sFileNameResult);
                    if (isExistFileNameResult == true)
                    {
                        // open and read the file
                        string sResult = string.Empty;

                        StreamReader fileStream = new StreamReader(sFileNameResult);
                        sResult = fileStream.ReadToEnd();
                        fileStream.Close();
                        fileStream.Dispose();

                        isExistFileNameResult = System.IO.File.Exists(sFileNameResult);

                        // parse the file
                        XmlDocument resultDisk = new XmlDocument();
                        // Malformed XML throws here and ends up in the outer catch.
                        resultDisk.LoadXml(sResult);
                        // The XPath expressions are relative to the document node, so they expect
                        // a root element named ViewResult.
                        XmlNode? lastError = resultDisk.SelectSingleNode("ViewResult/ErrorMessage");
                        XmlNode? xmlSql = resultDisk.SelectSingleNode("ViewResult/SQL");
                        XmlNode? xmlClasses = resultDisk.SelectSingleNode("ViewResult/ResultClasses");
                        XmlNode? xmlDocument = resultDisk.SelectSingleNode("ViewResult/Document");

                        // Check if we have any errors
                        if (lastError != null)
                        {
                            // The helper's error text is not returned at once. It is returned
                            // after the connection is closed, through the sError check.
                            sError = lastError.InnerText;
                        }
                        if (string.IsNullOrWhiteSpace(sError))
                        {
                            sError = string.Empty;
                        }
                        // Line breaks are removed from the document link, which becomes a
                        // FILE_STREAM value on the first row.
                        if (xmlDocument != null) { 
                            documentFileUrl = xmlDocument.InnerText;
                            documentFileUrl = documentFileUrl.Replace(Environment.NewLine, "");
                        }
                        if (string.IsNullOrWhiteSpace(documentFileUrl))
                        {
                            documentFileUrl = string.Empty;
                        }
                        resultTable = new ArrayList();
                        if (xmlSql != null)
                        {
                            try
                            {
                                // The SQL arrives as Base64 of UTF-8 text. A decoding or query
                                // failure is appended to sError instead of being thrown.
                                string sSql = Encoding.UTF8.GetString(Convert.FromBase64String(xmlSql.InnerText));
                                resultTable = ConnectionManager.ReadCollection(connection, provider, sSql);
                                try
                                {
                                    // A copy of the SQL is written once beside the result file,
                                    // write errors are ignored, and nothing here reads the copy.
                                    if (!System.IO.File.Exists(sFileNameResult + ".txt"))
                                    {
                                        StreamWriter fileStream2 = new StreamWriter(sFileNameResult + ".txt", false);
                                        fileStream2.Write(sSql);
                                        fileStream2.Close();
                                        fileStream2.Dispose();
                                    }
                                }
                                catch { }
                            }
                            catch (Exception e1)
                            {
                                sError += "Fehler beim SQL: " + e1.Message;
                            }
                        }
                        // Each child needs an integer classId attribute, or int.Parse and the
                        // attribute access throw to the outer catch. The first child sets the main
                        // class, and for duplicate ids the first name wins.
                        if (xmlClasses != null && xmlClasses.HasChildNodes)
                        {

                            for (int i = 0; i < xmlClasses.ChildNodes.Count; i++)
                            {
                                XmlNode node = xmlClasses.ChildNodes[i];
                                int classIdXml = int.Parse(node.Attributes["classId"].InnerText);
                                string classNameXml = node.InnerText;
                                if (i == 0)
                                {
                                    mainClassId = classIdXml;
                                }
                                if (!classes.ContainsKey(classIdXml))
                                {
                                    classes.Add(classIdXml, classNameXml);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Reached when no result file appeared within the waits above.
                        sError += "Keine Rückmeldung von CalmeLor.";
                    }
                }

                // The finally block closes and disposes the connection again.
                connection.Close();
                connection.Dispose();

                // Any accumulated error returns BadRequest, even when rows were read.
                if (!string.IsNullOrWhiteSpace(sError))
                {
                    return BadRequest(sError);
                }

                SeltavanObjects rcResult = new SeltavanObjects();
                List<SeltavanObject> seltavanCollectionDataDts = new List<SeltavanObject>();
                // Each row Hashtable becomes one SeltavanObject holding one SeltavanObjectValue
                // per column.
                for (int i = 0; i < resultTable.Count; i++)
                {
                    var resultTableHash = (Hashtable)resultTable[i];
                    var seltavanOjectValueDtsOlds = new List<SeltavanObjectValue>();

                    ArrayList classesKeys = new ArrayList(classes.Keys);
                    // Keys are cast to string, so every column name key must be a string.
                    foreach (string fieldName in resultTableHash.Keys)
                    {
                        SeltavanObjectValue seltavanOjectValueDtsOld = new SeltavanObjectValue();

                        // Class attribution only happens when the main class id is positive and
                        // was listed. Otherwise values keep their plain names and no class.
                        if (mainClassId > 0 && classes.ContainsKey(mainClassId))
                        {
                            int classIdXml = mainClassId;
                            // The first listed id, in Hashtable key order, whose "_id" ends the
                            // field name wins; if none matches, the main class is kept. The
                            // leading underscore keeps class 12 from matching "TAG_112".
                            for (int iClass = 0; iClass < classesKeys.Count; iClass++)
                            {
                                int key = (int)classesKeys[iClass];
                                if (fieldName.EndsWith("_" + key) && classes.ContainsKey(key))
                                {
                                    classIdXml = key;
                                    break;
                                }
                            }
                            if (fieldName.EndsWith("_" + classIdXml) && classes.ContainsKey(classIdXml))
                            {
                                // Strips the underscore and the id digits. Example: "TAG_12" with
                                // class 12 gives FieldName "TAG" and ClassId 12.
                                string sFieldName2 = fieldName.Substring(0, fieldName.Length - classIdXml.ToString().Length - 1);
                                seltavanOjectValueDtsOld.FieldName = sFieldName2;
                                seltavanOjectValueDtsOld.Value = resultTableHash[fieldName];
                                seltavanOjectValueDtsOld.ClassId = classIdXml;
                                seltavanOjectValueDtsOld.ClassName = classes[classIdXml].ToString();
                            }
                            else
                            {
                                // Add the key-value pair
                                seltavanOjectValueDtsOld.FieldName = fieldName;
                                seltavanOjectValueDtsOld.Value = resultTableHash[fieldName];
                                seltavanOjectValueDtsOld.ClassId = classIdXml;
                                // Fields without a matching suffix keep their full name and are
                                // attributed to the main class.
                                seltavanOjectValueDtsOld.ClassName = classes[classIdXml].ToString();
                            }

                            seltavanOjectValueDtsOlds.Add(seltavanOjectValueDtsOld);
                        }
                        else
                        {
                            seltavanOjectValueDtsOld.FieldName = fieldName;
                            seltavanOjectValueDtsOld.Value = resultTableHash[fieldName];
                            seltavanOjectValueDtsOlds.Add(seltavanOjectValueDtsOld);
                        }
                    }
                    // Clearing the link after use means only the first row gets the FILE_STREAM
                    // value.
                    if (!string.IsNullOrWhiteSpace(documentFileUrl))
                    {
                        SeltavanObjectValue seltavanOjectValueDtsOld = new SeltavanObjectValue();
                        seltavanOjectValueDtsOld.FieldName = "FILE_STREAM";
                        seltavanOjectValueDtsOld.Value = documentFileUrl;
                        seltavanOjectValueDtsOlds.Add(seltavanOjectValueDtsOld);
                        documentFileUrl = string.Empty;
                    }

                    SeltavanObject seltavanCollectionDataDt = new SeltavanObject();
                    seltavanCollectionDataDt.Values = seltavanOjectValueDtsOlds.AsEnumerable();
                    seltavanCollectionDataDts.Add(seltavanCollectionDataDt);
                }
                rcResult.Objects = seltavanCollectionDataDts.AsEnumerable();

                return Ok(rcResult);
            }
            catch (Exception ex)
            {
                // Any exception, wherever it happens, is answered with its own message.
                return BadRequest("Fehler: " + ex.Message);
            }
            finally
            {
                // The finally block runs on every return and on exceptions, and it also repeats
                // the close done before the error check.
                if (connection != null)
                {
                    connection.Close();
                }
                if (connection != null)
                {
                    connection.Dispose();
                }
            }
        }
    }
}
