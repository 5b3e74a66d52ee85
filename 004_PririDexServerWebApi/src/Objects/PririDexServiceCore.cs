/*
 * Builds an XML import, update or delete request for one object of a database class, hands it to
 * the client communication layer, and turns the XML response back into the same HandleObject with
 * the resulting keys and a past-tense mode. HandleObject first looks up the class row in
 * TDM_CLASS, writes the request element by element as a string, and then reads the response's
 * Object element into a hashtable whose entries become the returned keys. Errors are reported
 * through the ref string, not by exceptions. The two path helpers find the executable and its log
 * database config under the configured application path, trying the ClientCore file name first.
 */
using log4net;

using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;

using PririDex.Common.Objects;
using PririDex.Server.WebApi.Communication;
using PririDex.Server.WebApi.Hubs;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Xml;

namespace PririDex.Server.WebApi.Objects
{
    /// <summary>
    /// Has only static members, so it is used without creating an instance.
    /// </summary>
    public abstract class PririDexServiceCore
    {
        /// <summary>
        /// Versucht die ImportService.exe zu ermitteln.
        /// </summary>
        public static string GetServiceExe( IConfiguration configuration)
        {
            // The result is an empty string when no application path is configured; in that case
            // no file check is made.
            string sReturn = "";

            string sAppPath = configuration.GetValue<string>("SeltavanConfiguration:AppPath") ;

            if (string.IsNullOrEmpty(sAppPath))
            {
                return sReturn;
            }

            // The first name is used only if that file exists on disk. The fallback name is
            // returned without any check, so a missing install still yields a path. Example:
            // AppPath C:\App gives C:\App\Exec\PririDex.ClientCore.exe if present, otherwise
            // C:\App\Exec\ImportService.exe.
            sReturn = Path.Combine(sAppPath, "Exec", "PririDex.ClientCore.exe");

            if (!File.Exists(sReturn))
            {
                sReturn = Path.Combine(sAppPath, "Exec", "ImportService.exe");
            }
            
            return sReturn;
        }

        /// <summary>
        /// Versucht die ImportService.exe.log.db.config zu ermitteln.
        /// </summary>
        public static string GetServiceExeConfig(IConfiguration configuration)
        {
            string sReturn = "";
            string sAppPath = configuration.GetValue<string>("SeltavanConfiguration:AppPath");

            if (string.IsNullOrEmpty(sAppPath))
            {
                return sReturn;
            }

            // Same lookup order as GetServiceExe, applied to the config file names; the fallback
            // path is again returned without checking that it exists.
            sReturn = Path.Combine(sAppPath, "Exec", "PririDex.ClientCore.exe.log.db.config");

            if (!File.Exists(sReturn))
            {
                
                sReturn = Path.Combine(sAppPath, "Exec", "ImportService.exe.log.db.config");
            }

            return sReturn;
        }


        /// <summary>
        /// Versucht ein Objekt anzulegen, zu aktualisieren, zu löschen oder zu kopieren
        /// </summary>
        /// <param name="obj">zu bearbeitendes Objekt.</param>
        /// <param name="sError">Fehlermeldung</param>
        /// <returns>Objekt, was bearbeitet wurde</returns>
        public static HandleObject HandleObject(IConfiguration configuration,IHubContext<IXVONIXClientHub> hubContext,  HandleObject obj, ref string sError)
        {
            // A missing connection string setting becomes an empty string. The connection is
            // closed and disposed only at the end of the method.
            IDbConnection conn = ConnectionManager.CreateConnection(configuration.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? string.Empty) ;
            Common.Enum.Provider provider = ConnectionManager.GetProvider();

            ArrayList plist = new ArrayList();
            plist.Add(ConnectionManager.CreateParameter("@classId", DbType.Int32, 10, ParameterDirection.Input, "CLASS_ID", obj.ClassId));

            // If no row matches the ID and a class name is given, the lookup is repeated by
            // CLASS_NAME. Either way, only the first returned row is used.
            var liste = ConnectionManager.ReadCollection(conn, provider, @"SELECT * FROM TDM_CLASS WHERE CLASS_ID = @classId", plist);

            
            //Versuchen über Class Name aufzulösen falls vorhanden
            if (liste.Count == 0 && !string.IsNullOrEmpty(obj.ClassName))
            {
                ArrayList plist2 = new ArrayList();
                plist2.Add(ConnectionManager.CreateParameter("@className", obj.ClassName));

                liste = ConnectionManager.ReadCollection(conn, provider, @"SELECT * FROM TDM_CLASS WHERE CLASS_NAME = @className", plist2);
            }

            // sError is reset only after the class lookup, so any text the caller passed in is
            // discarded.
            sError = string.Empty;

            if (liste.Count > 0)
            {
                string sXmlDocument = string.Empty;

                // A missing mode defaults to INSERT. Every mode check compares the upper-cased
                // value, so update and UPDATE behave the same. Any unknown mode is written as an
                // Import and is later reported as CREATED.
                if (obj.Mode == null)
                {
                    obj.Mode = "INSERT";
                }

                sXmlDocument = string.Empty;
                sXmlDocument += @"<?xml version=""1.0"" encoding=""iso-8859-1"" ?>" + Environment.NewLine;
                if (obj.Mode.ToUpper() == "INSERT")
                {
                    sXmlDocument += "<Import>" + Environment.NewLine;
                }
                else if (obj.Mode.ToUpper() == "UPDATE")
                {
                    sXmlDocument += "<Update>" + Environment.NewLine;
                }
                else if (obj.Mode.ToUpper() == "DELETE")
                {
                    sXmlDocument += "<Delete>" + Environment.NewLine;
                }
                else
                {
                    sXmlDocument += "<Import>" + Environment.NewLine;
                }

                sXmlDocument += "<Object>" + Environment.NewLine;

                // Update and delete identify the existing object by its key values. Inserts
                // instead declare the object as not existing.
                if (obj.Mode.ToUpper() == "UPDATE" || obj.Mode.ToUpper() == "DELETE")
                {
                    sXmlDocument += "<IdentByKey/>" + Environment.NewLine;
                }
                else
                {
                    sXmlDocument += "<Existing>N</Existing>" + Environment.NewLine;
                }
                sXmlDocument += "<NOROOT/>" + Environment.NewLine;
                if (string.IsNullOrEmpty(obj.DokAction))
                {
                    sXmlDocument += "<DokAction/>" + Environment.NewLine;
                }
                else
                {
                    sXmlDocument += "<DokAction>" + HelpFunctions.XmlEscape(obj.DokAction) + "</DokAction>" + Environment.NewLine;
                }
                if (!string.IsNullOrWhiteSpace(obj.Script))
                {
                    sXmlDocument += $"<Script>{HelpFunctions.XmlEscape(obj.Script)}</Script>{Environment.NewLine}";
                }

                //Klassendetails ermitteln
                Hashtable tableKlasse = (Hashtable)liste[0];

                if (tableKlasse != null && tableKlasse.ContainsKey("CLASS_NAME"))
                {
                    // The class name comes from the database row, not from obj.ClassName, so a
                    // lookup by ID still sends the stored name. It is written without escaping.
                    sXmlDocument += "<Class>" + (tableKlasse["CLASS_NAME"]?.ToString() ?? string.Empty) + "</Class>" + Environment.NewLine;
                }
                string sKeyNameValue = string.Empty;
                string sKeyNameFields = string.Empty;
                // For update and delete, each key with a non-null value adds its field name and
                // value. For insert, each named key other than OBJECT_ID adds a fresh GUID instead
                // of its supplied value. Example: an UPDATE with ARTNO='A1' and VARIANT=2 gives
                // fields ARTNO|VARIANT and values A1|2, while an INSERT with the same keys sends
                // two new GUIDs.
                foreach (SeltavanObjectValue sKey in obj.Keys.ToList())
                {
                    if (obj.Mode.ToUpper() == "UPDATE" || obj.Mode.ToUpper() == "DELETE")
                    {
                        if (sKey.Value != null)
                        {
                            sKeyNameFields += sKey.FieldName + "|";

                            sKeyNameValue += sKey.Value + "|";
                        }
                    }
                    else
                    {
                        if (!string.IsNullOrEmpty(sKey.FieldName) && sKey.FieldName.ToUpper() != "OBJECT_ID")
                        {
                            sKeyNameFields += sKey.FieldName + "|";

                            sKeyNameValue += Guid.NewGuid().ToString() + "|";
                        }
                    }
                }

                // Only the single trailing separator is removed. If no key qualified, both strings
                // stay empty and empty KeyValue and KeyFields elements are written.
                if (sKeyNameFields.EndsWith("|"))
                {
                    sKeyNameFields = sKeyNameFields.Substring(0, sKeyNameFields.Length - 1);
                }
                if (sKeyNameValue.EndsWith("|"))
                {
                    sKeyNameValue = sKeyNameValue.Substring(0, sKeyNameValue.Length - 1);
                }

                sXmlDocument += "<KeyValue>" + HelpFunctions.XmlEscape(sKeyNameValue) + "</KeyValue>" + Environment.NewLine;
                sXmlDocument += "<KeyFields>" + HelpFunctions.XmlEscape(sKeyNameFields) + "</KeyFields>" + Environment.NewLine;
                sXmlDocument += "<Values>" + Environment.NewLine;

                //Attribute hinzufügen
                foreach (SeltavanObjectValue sAttribute in obj.Values.ToList())
                {
                    // Field names become element names through XmlConvert.EncodeLocalName, which
                    // escapes characters not allowed in XML names; for example, a space becomes
                    // _x0020_.
                    string sFieldName = XmlConvert.EncodeLocalName(sAttribute.FieldName) ?? string.Empty;
                    object? oValue = sAttribute.Value;

                    sXmlDocument += "<" + sFieldName + ">";

                    if (oValue != null)
                    {
                        // A number that arrives as a JsonElement is written from its raw JSON
                        // text, with the decimal point turned into a comma, so 12.5 becomes 12,5.
                        // Other values use ToString, and a null value leaves the element empty.
                        if (oValue is JsonElement && ((JsonElement)oValue).ValueKind == JsonValueKind.Number)
                        {
                            JsonElement jDecimal = ((JsonElement)oValue);

                            oValue = jDecimal.GetRawText().Replace(".", ","); // Replaces the dot with comma
                        }
                    }

                    if (oValue != null)
                    { 
                        sXmlDocument += HelpFunctions.XmlEscape(oValue.ToString() ?? string.Empty);
                    }

                    sXmlDocument += "</" + sFieldName + ">" + Environment.NewLine;
                }

                sXmlDocument += "</Values>" + Environment.NewLine;
                // OverrideSequences is always written empty.
                sXmlDocument += "<OverrideSequences>" + Environment.NewLine;

                sXmlDocument += "</OverrideSequences>" + Environment.NewLine;

                sXmlDocument += "</Object>" + Environment.NewLine;
                if (obj.Mode.ToUpper() == "INSERT")
                {
                    sXmlDocument += "</Import>" + Environment.NewLine;
                }
                else if (obj.Mode.ToUpper() == "UPDATE")
                {
                    sXmlDocument += "</Update>" + Environment.NewLine;
                }
                else if (obj.Mode.ToUpper() == "DELETE")
                {
                    sXmlDocument += "</Delete>" + Environment.NewLine;
                }
                else
                {
                    sXmlDocument += "</Import>" + Environment.NewLine;
                }

                // The class rows are no longer needed, and the list is reused to hold the parsed
                // response row.
                liste.Clear();

                //XML - importieren 
                sXmlDocument = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"),
                    configuration, sXmlDocument, obj.Token ?? string.Empty, string.Empty, hubContext, ref sError);


                // By this point the request string has been replaced by the response from
                // ClientCom.HandleXMLDocument, called with the object's token or an empty string.
                // The response is parsed only when that call leaves sError blank; otherwise the
                // error is returned as it is.
                if (string.IsNullOrWhiteSpace(sError))
                {
                    //Antwort im XML extrahieren
                    if (!string.IsNullOrWhiteSpace(sXmlDocument))
                    {
                        // SelectSingleNode with the relative path Object, run on the document,
                        // matches only a root element named Object. A response with another root
                        // gives no result row and ends in the not-created error below.
                        XmlDocument doc = new XmlDocument();
                        doc.LoadXml(sXmlDocument);
                        XmlNode? nodeError = doc.SelectSingleNode(@"Object/ErrorMessage");


                        XmlNode? nodeObject = doc.SelectSingleNode(@"Object");

                        if (nodeError != null)
                        {
                            // The message text is read from the element's inner text. The message
                            // is also returned through the ErrorMessage key below.
                            sError = nodeError.InnerText ?? string.Empty;
                        }

                        liste.Clear();

                        if (nodeObject != null)
                        {
                            Hashtable tableResult = new Hashtable();
                            // Each child element of Object becomes a hashtable entry mapping its
                            // name to its inner text. If a name repeats, the first occurrence is
                            // kept.
                            for (int i = 0; i <= nodeObject.ChildNodes.Count - 1; i++)
                            {
                                XmlNode? xNode = nodeObject.ChildNodes[i];
                                if (xNode != null && !tableResult.ContainsKey(xNode.Name))
                                {
                                    tableResult.Add(xNode.Name, xNode.InnerText);
                                }
                            }
                            
                            liste.Add(tableResult);
                            
                        }
                    }

                    if (liste.Count > 0)
                    {
                        Hashtable tabletableResult = (Hashtable)liste[0];

                        // OBJECT_ID stays -1 when the response has none. It is always the first
                        // key returned.
                        int iObjectId = -1;

                        if (tabletableResult.ContainsKey("OBJECT_ID"))
                        {
                            iObjectId = Int32.Parse(tabletableResult["OBJECT_ID"]?.ToString() ?? string.Empty);
                        }

                        List<SeltavanObjectValue> lKeys = new List<SeltavanObjectValue>();
                        SeltavanObjectValue token = new SeltavanObjectValue
                        {
                            FieldName = "OBJECT_ID",
                            Value = iObjectId
                        };
                        lKeys.Add(token);

                        //KEYS belegen
                        string[] strArray = sKeyNameFields.Split("|".ToCharArray());
                        // Only the key fields sent in the request are copied back, and only when
                        // the response contains them with a value. The values are taken from the
                        // response, not from the request.
                        for (int i = 0; i <= strArray.Length - 1; i++)
                        {
                            if (!string.IsNullOrWhiteSpace(strArray[i]) && tabletableResult.ContainsKey(strArray[i]) && tabletableResult[strArray[i]] != null)
                            {
                                token = new SeltavanObjectValue()
                                {
                                    FieldName = strArray[i],
                                    Value = tabletableResult[strArray[i]]
                                };
                                lKeys.Add(token);
                            }
                        }

                        //Bei vorhandenen Fehlern ebenfalls zurückgeben
                        if (tabletableResult.ContainsKey("ErrorMessage") && tabletableResult.ContainsKey("ErrorMessage") && tabletableResult["ErrorMessage"] != null)
                        {
                            token = new SeltavanObjectValue()
                            {
                                FieldName = "ErrorMessage",
                                Value = tabletableResult["ErrorMessage"]
                            };
                            lKeys.Add(token);
                        }


                        //ClassID anpassen
                        if (tabletableResult.ContainsKey("CLASS_ID"))
                        {
                            // If the response's CLASS_ID differs from the requested one, it
                            // replaces it; this can happen when the class was resolved by name.
                            if (int.TryParse(tabletableResult["CLASS_ID"]?.ToString(), out int iClassId))
                            {
                                if (obj.ClassId != iClassId)
                                {
                                    obj.ClassName = null;//damit Änderung auch gesendet wird
                                    obj.ClassId = iClassId;
                                }
                            }
                        }

                        // Values are cleared, so the returned object carries only keys. The mode
                        // is changed to the past tense of the operation that ran.
                        obj.Keys = lKeys.AsEnumerable();
                        obj.Values = Array.Empty<SeltavanObjectValue>();

                        if (obj.Mode.ToUpper() == "INSERT")
                        {
                            obj.Mode = "CREATED";
                        }
                        else if (obj.Mode.ToUpper() == "UPDATE")
                        {
                            obj.Mode = "UPDATED";
                        }
                        else if (obj.Mode.ToUpper() == "DELETE")
                        {
                            obj.Mode = "DELETED";
                        }
                        else
                        {
                            obj.Mode = "CREATED";
                        }
                    }
                    else
                    {
                        // Reached when the response was empty or had no Object root. Any error
                        // text from the response is prefixed to the message.
                        if (!string.IsNullOrWhiteSpace(sError))
                        {
                            sError = "Objekt konnte nicht angelegt werden: " + sError;
                        }
                        else
                        {
                            sError = "Objekt konnte nicht angelegt werden";
                        }
                    }
                }
            }
            else
            {
                // With no class row, nothing is sent to the client layer. The message names the
                // requested ID even if a class name was also tried.
                sError = "Klasse " + obj.ClassId.ToString() + " nicht gefunden.";
            }


            // Runs on every path that returns normally, whether the class was found or not.
            conn.Close();
            conn.Dispose();

            return obj;
        }

    }
}
