/*
 * Retrieves or creates document files by sending a File/Object XML request through
 * ClientCom.HandleXMLDocument and reading Content, FileName, ContentPath and ErrorMessage from the
 * reply. Every public method first validates the token with ClientCom.CheckToken and stops as soon
 * as sError is non-blank. The object-id and create paths first map a numeric class id to a class
 * name through TDM_CLASS, while the vault path sends its identifier directly. Failures are
 * reported only through the ref sError string, and TryDecodeContent turns undecodable content into
 * a message with an error id that is also logged.
 */
using log4net;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using PririDex.Common.Helpers;
using PririDex.Common.Objects;
using PririDex.Infrastructure.Jwt;
using System;
using System.Collections;
using System.Data;
using System.Globalization;
using System.Security.Claims;
using System.Text;
using System.Xml;

namespace PririDex.Server.WebApi.Communication
{
    public static class Document
    {
        /// <summary>
        /// Fetches a document by class id and object id through MIROVIOSoft. It reports failure
        /// through sError and never by throwing for invalid input. When ContentPath is returned,
        /// file holds the UTF-8 bytes of the path instead of the content.
        /// </summary>
        public static void GetDocumentByObjectId(ILog logger, IConfiguration configuration, IHubContext<Hubs.IXVONIXClientHub> hub, string classId, string objectId, string token, bool originalFile, bool filePathOnly, ref string sError, ref byte[]? file, ref string fileName)
        {
            // CheckToken reports problems only through sError. A non-blank value after this call
            // ends the method before any database access.
            ClientCom.CheckToken(configuration, token, ref sError);
            if (!string.IsNullOrWhiteSpace(sError))
            {
                return;
            }
            int nClassId = 0;
            int nObjectId = 0;
            // A failed parse leaves the value at 0, which the checks below reject.
            int.TryParse(classId, out nClassId);
            int.TryParse(objectId, out nObjectId);

            if (nClassId <= 0)
            {
                // Both messages are appended, so for classId "x" and objectId "-3" sError becomes
                // "Ungültige Class Id.Ungültige Object Id."
                sError = sError + "Ungültige Class Id.";
            }
            if (nObjectId <= 0)
            {
                sError = sError + "Ungültige Object Id.";
            }

            if (!string.IsNullOrWhiteSpace(sError))
            {
                return;
            }

            string strCon = configuration.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? string.Empty;
            IDbConnection? con = null;
            ArrayList alData = new ArrayList();
            try
            {
                con = ConnectionManager.CreateConnection(strCon);
                var provider = ConnectionManager.GetProvider();
                ArrayList _params = new ArrayList
                {
                    ConnectionManager.CreateParameter("@classId", DbType.Int32, 10, ParameterDirection.Input, "CLASS_ID", nClassId)
                };
                // The numeric class id is mapped to the class name, because MIROVIOSoft identifies
                // objects by class name and key.
                alData = ConnectionManager.ReadCollection(con, provider, "SELECT * FROM TDM_CLASS WHERE CLASS_ID = @classId", _params);
            }
            finally
            {
                // The connection is released in finally and the variable cleared, so none is held
                // during the later external call.
                if (con != null)
                {
                    con.Close();
                }
                if (con != null)
                {
                    con.Dispose();
                }
                con = null;
            }

            string strClassName = string.Empty;
            // Only the first row is read, and it must contain both CLASS_ID and CLASS_NAME.
            // Otherwise the name stays empty.
            if (alData.Count > 0)
            {
                Hashtable ht = (Hashtable)alData[0];
                if (ht != null)
                {
                    if (ht.ContainsKey("CLASS_ID"))
                    {
                        if (ht.ContainsKey("CLASS_NAME"))
                        {
                            strClassName = ht["CLASS_NAME"]?.ToString() ?? string.Empty;
                        }
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(strClassName))
            {
                // An unknown class stops the request here, so no document request is sent for it.
                sError = sError + "Klasse nicht gefunden.";
                return;
            }

            string strXMLOut = string.Empty;
            strXMLOut = strXMLOut + @"<?xml version=""1.0"" encoding=""iso-8859-1"" ?>" + Environment.NewLine;
            strXMLOut = strXMLOut + @"<File>" + Environment.NewLine;
            strXMLOut = strXMLOut + @"<Object>" + Environment.NewLine;
            strXMLOut = strXMLOut + @"<IdentByKey/>" + Environment.NewLine;
            // FilePathOnly takes precedence, and OriginalFile is only sent when no path-only
            // request is made.
            if (filePathOnly)
            {
                strXMLOut = strXMLOut + @"<FilePathOnly/>" + Environment.NewLine;
            }
            else if (originalFile)
            {
                strXMLOut = strXMLOut + @"<OriginalFile/>" + Environment.NewLine;
            }
            strXMLOut = strXMLOut + @"<Class>" + strClassName + "</Class>" + Environment.NewLine;
            // The parsed number is sent, not the input text, so an objectId of "0042" goes out as
            // 42.
            strXMLOut = strXMLOut + @"<KeyValue>" + nObjectId.ToString() + "</KeyValue>" + Environment.NewLine;
            // The object is identified by key: the key value is matched against the OBJECT_ID
            // field of the named class.
            strXMLOut = strXMLOut + @"<KeyFields>OBJECT_ID</KeyFields>" + Environment.NewLine;
            strXMLOut = strXMLOut + @"</Object>" + Environment.NewLine;
            strXMLOut = strXMLOut + @"</File>" + Environment.NewLine;

            // This overload takes the token, the hub and sError by reference. Any message it adds
            // is kept for the empty-reply case below.
            strXMLOut = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), configuration, strXMLOut, token, string.Empty, hub, ref sError);

            if (!string.IsNullOrWhiteSpace(strXMLOut))
            {
                string strContent = string.Empty;
                string strFileName = string.Empty;
                // Parse failures are swallowed. Values read before the failure are kept, and
                // missing content then ends as "Datei nicht gefunden."
                try
                {
                    XmlDocument xmlOut = new XmlDocument();
                    xmlOut.LoadXml(strXMLOut);
                    // Elements are looked up directly under the root element, whatever that
                    // element is called.
                    XmlNode? node = xmlOut.DocumentElement?.SelectSingleNode("Content");
                    if (node != null)
                    {
                        strContent = node.InnerText;
                    }
                    node = xmlOut.DocumentElement?.SelectSingleNode("FileName");
                    if (node != null)
                    {
                        fileName = node.InnerText;
                    }
                    node = xmlOut.DocumentElement?.SelectSingleNode("ContentPath");
                    if (node != null)
                    {
                        strFileName = node.InnerText;
                    }
                }
                catch
                {
                }

                // A ContentPath wins over Content: the path is returned as UTF-8 bytes in file,
                // and no content is decoded.
                if (!string.IsNullOrEmpty(strFileName))
                {
                    file = Encoding.UTF8.GetBytes(strFileName);
                }
                else
                {
                    if (string.IsNullOrEmpty(strContent))
                    {
                        // This overwrites any earlier sError instead of appending to it.
                        sError = "Datei nicht gefunden.";
                        return;
                    }
                    // No legacy error is passed here, so a decoding failure yields the generic
                    // unreadable-document message.
                    TryDecodeContent(logger, strContent, string.Empty, ref sError, ref file);
                }
            }
            else
            {
                // The message from HandleXMLDocument, if any, is appended after the fixed prefix.
                sError = "Keine Rückmeldung von MIROVIOSoft: " + sError;
            }
        }

        internal static bool TryParseClassId(string value, out int classId)
        {
            // Parsing uses the invariant culture and integer style, so " 12 " gives 12 and "1,000"
            // fails. The sign is not checked, so "-5" parses to -5.
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out classId);
        }

        /// <summary>
        /// Asks MIROVIOSoft to create a file for an object and to return only its path. fileName
        /// finally holds that path when one is returned.
        /// </summary>
        public static void CreateDocument(ILog logger, IConfiguration configuration, IHubContext<Hubs.IXVONIXClientHub> hub, string token, string className, int objectId, string option, ref string sError, ref string fileName)
        {
            ClientCom.CheckToken(configuration, token, ref sError);
            if (!string.IsNullOrWhiteSpace(sError))
            {
                return;
            }
            // Despite its name, className must contain a numeric class id. Text that is not a
            // number stops the method with an error.
            if (!TryParseClassId(className, out int nClassId))
            {
                sError = sError + "Ungültige Class Id.";
                return;
            }
            string strClassName = string.Empty;
            string strCon = configuration.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? string.Empty;
            IDbConnection? con = null;
            ArrayList alData = new ArrayList();
            try
            {
                con = ConnectionManager.CreateConnection(strCon);
                var provider = ConnectionManager.GetProvider();
                ArrayList _params = new ArrayList
                {
                    ConnectionManager.CreateParameter("@classId", DbType.Int32, 10, ParameterDirection.Input, "CLASS_ID", nClassId)
                };
                alData = ConnectionManager.ReadCollection(con, provider, "SELECT * FROM TDM_CLASS WHERE CLASS_ID = @classId", _params);
            }
            finally
            {
                if (con != null)
                {
                    con.Close();
                }
                if (con != null)
                {
                    con.Dispose();
                }
                // The variable is cleared after disposal, so it no longer refers to the closed
                // connection.
                con = null;
            }
            // Unlike GetDocumentByObjectId, an unknown class is not rejected here. An empty Class
            // element is sent to MIROVIOSoft.
            if (alData.Count > 0)
            {
                // The as-cast yields null for a row that is not a Hashtable, which leaves the
                // class name empty.
                Hashtable? ht = alData[0] as Hashtable;
                if (ht != null)
                {
                    if (ht.ContainsKey("CLASS_ID"))
                    {
                        if (ht.ContainsKey("CLASS_NAME"))
                        {
                            strClassName = ht["CLASS_NAME"]?.ToString() ?? "";
                        }
                    }
                }
            }

            string strXMLOut = string.Empty;
            strXMLOut = strXMLOut + @"<?xml version=""1.0"" encoding=""iso-8859-1"" ?>" + Environment.NewLine;
            strXMLOut = strXMLOut + @"<File>" + Environment.NewLine;
            strXMLOut = strXMLOut + @"<Object>" + Environment.NewLine;
            strXMLOut = strXMLOut + @"<IdentByKey/>" + Environment.NewLine;
            // A non-blank option is XML-escaped and sent as the CreateFile content. Otherwise an
            // empty CreateFile element asks for creation without options.
            if (!string.IsNullOrWhiteSpace(option))
            {
                strXMLOut = strXMLOut + @"<CreateFile>" + PririDex.Common.Objects.HelpFunctions.XmlEscape(option) + "</CreateFile>" + Environment.NewLine;
            }
            else
            {
                strXMLOut = strXMLOut + @"<CreateFile/>" + Environment.NewLine;
            }
            strXMLOut = strXMLOut + @"<Class>" + strClassName + "</Class>" + Environment.NewLine;
            // objectId is sent as given, without a positivity check.
            strXMLOut = strXMLOut + @"<KeyValue>" + objectId.ToString() + "</KeyValue>" + Environment.NewLine;
            // FilePathOnly is always requested, so the reply is expected to carry a path rather
            // than file content.
            strXMLOut = strXMLOut + @"<FilePathOnly/>" + Environment.NewLine;
            strXMLOut = strXMLOut + @"</Object>" + Environment.NewLine;
            strXMLOut = strXMLOut + @"</File>" + Environment.NewLine;

            strXMLOut = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), configuration, strXMLOut, token, string.Empty, hub, ref sError);

            if (!string.IsNullOrWhiteSpace(strXMLOut))
            {
                string strContent = string.Empty;
                string strPath = string.Empty;
                try
                {
                    XmlDocument xmlOut = new XmlDocument();
                    xmlOut.LoadXml(strXMLOut);
                    XmlNode? node = xmlOut.DocumentElement?.SelectSingleNode("Content");
                    if (node != null)
                    {
                        strContent = node.InnerText;
                    }
                    node = xmlOut.DocumentElement?.SelectSingleNode("FileName");
                    if (node != null)
                    {
                        fileName = node.InnerText;
                    }
                    node = xmlOut.DocumentElement?.SelectSingleNode("ContentPath");
                    if (node != null)
                    {
                        strPath = node.InnerText;
                    }
                }
                catch
                {
                }

                // A returned path replaces any FileName value, so fileName ends up holding the
                // path.
                if (!string.IsNullOrEmpty(strPath))
                {
                    fileName = strPath;
                }
                else
                {
                    // Content without a path leaves fileName as MIROVIOSoft sent it and sets no
                    // error. Nothing is returned for the content.
                    if (string.IsNullOrEmpty(strContent))
                    {
                        // Only a reply with neither a path nor content counts as a failure. sError
                        // is overwritten.
                        sError = "Datei nicht gefunden.";
                        return;
                    }
                }
            }
            else
            {
                // As in the other methods, an empty reply keeps the collaborator's message after
                // the prefix.
                sError = "Keine Rückmeldung von MIROVIOSoft: " + sError;
            }
        }

        /// <summary>
        /// Fetches a document by vault identifier without any database lookup. Unlike the object-id
        /// path, FilePathOnly and OriginalFile may both be sent together. Reading the reply is left
        /// to ApplyVaultResponse.
        /// </summary>
        public static void GetDocumentByVault(ILog logger, IConfiguration configuration, IHubContext<Hubs.IXVONIXClientHub> hub, string vault, string token, bool originalFile, bool filePathOnly, ref string sError, ref byte[]? file, ref string fileName)
        {
            ClientCom.CheckToken(configuration, token, ref sError);
            if (!string.IsNullOrWhiteSpace(sError))
            {
                return;
            }

            string strXMLOut = string.Empty;
            strXMLOut = strXMLOut + @"<?xml version=""1.0"" encoding=""iso-8859-1"" ?>" + Environment.NewLine;
            strXMLOut = strXMLOut + @"<File>" + Environment.NewLine;
            strXMLOut = strXMLOut + @"<Object>" + Environment.NewLine;
            strXMLOut = strXMLOut + @"<IdentByKey/>" + Environment.NewLine;
            if (filePathOnly)
            {
                strXMLOut = strXMLOut + @"<FilePathOnly/>" + Environment.NewLine;
            }
            if (originalFile)
            {
                strXMLOut = strXMLOut + @"<OriginalFile/>" + Environment.NewLine;
            }
            // The vault value is XML-escaped so that special characters cannot break the request.
            strXMLOut = strXMLOut + @"<Vault>" + PririDex.Common.Objects.HelpFunctions.XmlEscape(vault) + "</Vault>" + Environment.NewLine;
            strXMLOut = strXMLOut + @"</Object>" + Environment.NewLine;
            strXMLOut = strXMLOut + @"</File>" + Environment.NewLine;

            strXMLOut = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), configuration, strXMLOut, token, string.Empty, hub, ref sError);

            ApplyVaultResponse(logger, strXMLOut, filePathOnly, ref sError, ref file, ref fileName);
        }

        /// <summary>
        /// Applies the MIROVIOSoft response of a vault document request to the current request state.
        /// An empty ContentPath (legacy error) and a non Base64 Content (error on file access) must
        /// never surface as a conversion exception or arrive as an empty file.
        /// </summary>
        internal static void ApplyVaultResponse(ILog logger, string? sXml, bool filePathOnly, ref string sError, ref byte[]? file, ref string fileName)
        {
            if (!string.IsNullOrWhiteSpace(sXml))
            {
                string strContent = string.Empty;
                string strPath = string.Empty;
                string strLegacyError = string.Empty;
                // Malformed XML is ignored, and the values read so far decide the outcome below.
                try
                {
                    XmlDocument xmlOut = new XmlDocument();
                    xmlOut.LoadXml(sXml);
                    XmlNode? node = xmlOut.DocumentElement?.SelectSingleNode("Content");
                    if (node != null)
                    {
                        strContent = node.InnerText;
                    }
                    node = xmlOut.DocumentElement?.SelectSingleNode("FileName");
                    if (node != null)
                    {
                        fileName = node.InnerText;
                    }
                    node = xmlOut.DocumentElement?.SelectSingleNode("ContentPath");
                    if (node != null)
                    {
                        strPath = node.InnerText;
                    }
                    // ErrorMessage is captured so that TryDecodeContent can show it when Content
                    // turns out not to be Base64.
                    node = xmlOut.DocumentElement?.SelectSingleNode("ErrorMessage");
                    if (node != null)
                    {
                        strLegacyError = node.InnerText;
                    }
                }
                catch
                {
                }

                // This is the first of several ordered cases. With a path and filePathOnly,
                // fileName gets the path and file stays untouched.
                if ((!string.IsNullOrEmpty(strPath)) & filePathOnly)
                {
                    fileName = strPath;
                    return;
                }
                if (!string.IsNullOrEmpty(strPath))
                {
                    // With a path but no path-only request, the path is returned as UTF-8 bytes in
                    // file, and Content is not examined.
                    file = Encoding.UTF8.GetBytes(strPath);
                    return;
                }

                // An empty Content with no path means the file was not found. This never produces
                // an empty byte array.
                if (string.IsNullOrEmpty(strContent))
                {
                    sError = "Datei nicht gefunden.";
                    return;
                }

                // Only non-empty content reaches decoding. A failure there sets sError and leaves
                // file unchanged.
                TryDecodeContent(logger, strContent, strLegacyError, ref sError, ref file);
            }
            else
            {
                sError = "Keine Rückmeldung von MIROVIOSoft: " + sError;
            }
        }

        /// <summary>
        /// Decodes the Base64 document content. The legacy error of an empty ContentPath is kept as
        /// a readable message because a non Base64 Content itself is the problem description. The raw
        /// content is never put into the response, it still carries the XDM root path of the failed file.
        /// </summary>
        internal static bool TryDecodeContent(ILog logger, string content, string legacyError, ref string sError, ref byte[]? file)
        {
            try
            {
                // file is assigned only when the whole string decodes. A FormatException leaves
                // the caller's previous value in place.
                file = Convert.FromBase64String(content);
                return true;
            }
            catch (FormatException)
            {
                // The Guid in "N" format is 32 hex digits, of which the first 12 are kept, giving
                // an id such as "doc-3f2a9c0b17de".
                string errorId = "doc-" + Guid.NewGuid().ToString("N").Substring(0, 12);
                // A content containing a colon or a backslash, such as "C:\x", is flagged as
                // path-like for the log only.
                bool looksLikePath = content.Contains(':') || content.Contains('\\');
                // The log records only the length and two flags, never the content itself, and the
                // error id links it to the user-facing message.
                logger.Error("Document content is not Base64 [" + errorId + "]: length " + content.Length + ", looks like a path " + looksLikePath + ", legacy error present " + (!string.IsNullOrWhiteSpace(legacyError)) + ".");
                // sError is overwritten, not appended to. It ends with " (Fehler-ID: doc-…)" so
                // that a reported message can be matched to its log line.
                sError = (string.IsNullOrWhiteSpace(legacyError) ? "Das Dokument konnte nicht gelesen werden." : legacyError) + " (Fehler-ID: " + errorId + ")";
                return false;
            }
        }

    }
}
