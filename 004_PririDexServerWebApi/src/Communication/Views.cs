/*
 * Reads and writes per-user view settings, and forwards tree-view open and close requests to a
 * connected client. SetViewInformation and GetViewInformation query GO_VIEW_SETTINGS joined with
 * USERS for one view name, choosing the requesting user's own row first. When that user has no
 * row, SetViewInformation inserts a default row and calls itself once to apply the change;
 * GetViewInformation falls back to rows owned by the fixed logins. OpenTreeView and CloseTreeView
 * wrap their payload as Base64-encoded JSON inside a small XML envelope, send it through
 * ClientCom.HandleXMLDocument, and decode a reply of the same shape. Results come back through ref
 * parameters or a return value, with messages in sError, while ConvertToExpandoList turns
 * dictionary rows into ExpandoObject instances.
 */
using log4net;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;

using PririDex.Common.Database;
using PririDex.Common.Objects;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Server.WebApi.Hubs;
using PririDex.Server.WebApi.Services;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Xml;

using Telerik.DataSource.Extensions;

namespace PririDex.Server.WebApi.Communication
{
    public partial class Views {
        /// <summary>Info zu Explorerview, Parameter und Views aktualisieren</summary>
        public static void SetViewInformation(ILog logger, StaticSeltavanResourcesService seltavanResources, IConfiguration configuration, ref SetViewInformationResponse setViewInformationResponse, ref string sError) {
            // The public entry passes binternal=false, which permits one recursive call of the
            // private overload after a default row has been inserted.
            SetViewInformation(logger, seltavanResources, configuration,false, ref setViewInformationResponse,ref sError);
        }

        /// <summary>
        /// Works in stages: query the settings rows, find the user's own row, insert a default row
        /// and recurse if it is missing, otherwise update. binternal is true only on the recursive
        /// call, and it stops further recursion.
        /// </summary>
        private static void SetViewInformation(ILog logger, StaticSeltavanResourcesService seltavanResources, IConfiguration configuration, bool binternal, ref SetViewInformationResponse setViewInformationResponse, ref string sError) {
            // A missing request or an empty token returns at once and leaves sError unchanged.
            if (setViewInformationResponse.Request == null || string.IsNullOrEmpty(setViewInformationResponse.Request.Token))
                return;

            StringBuilder builder = new StringBuilder();
            builder.Append("<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>");
            builder.Append("<GetViewInformation>");
            // XML base64 kodiert, um folgenden Fehler zu vermeiden. Teile des XML sind Signifikant für den XML Parser und führen zu Problemen.
            // System.InvalidOperationException: There is an error in XML document (2, 23).
            //---> System.InvalidOperationException: Invalid predefined entity«''
            builder.Append(PririDex.Common.Objects.HelpFunctions.XmlEscape(Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(setViewInformationResponse, new JsonSerializerOptions() { WriteIndented = false, Converters = { new PririDex.Common.Objects.Seltavan.TypeConverter() } })))));
            builder.Append("</GetViewInformation>");

            // A null view name becomes empty. An empty or whitespace name skips all database work,
            // so nothing is read or written and sError stays as it was.
            var viewName = setViewInformationResponse.Request.ViewName ?? "";
            if (!string.IsNullOrWhiteSpace(viewName)) {
                var sQuery = "SELECT U.LOGIN AS LOGIN, V.* FROM [GO_VIEW_SETTINGS] V, [USERS] U WHERE V.VIEWNAME = @P1 AND (U.LOGIN = 'VIEWEINSTELLUNGEN' OR U.LOGIN = 'IXVONIX'";

                // A user counts as known only when User is non-null, has an Id and a non-null
                // Login. The same three-part test recurs below, which keeps "@U1" in the SQL text
                // and in the parameter list in step.
                if (setViewInformationResponse.Request.User != null && setViewInformationResponse.Request.User.Id.HasValue && setViewInformationResponse.Request.User.Login != null) {
                    sQuery += " OR U.OBJECT_ID = @U1";
                }
                sQuery += ") AND U.OBJECT_ID = V.USER_ID";

                var bShowLinklistAsGrid = false;
                // Link-list case: a positive ChildClassId whose class ClassManager finds adds
                // "(LL-<class name>)" to the view name, so "Explorer" with class "Class1" becomes
                // "Explorer(LL-Class1)", and the update writes SHOW_LINKLIST_AS_GRID instead of
                // VIEW_TYPE. An id the ClassManager does not find leaves the name and the mode
                // unchanged.
                if (setViewInformationResponse.Request.ChildClassId.HasValue && setViewInformationResponse.Request.ChildClassId.Value > 0) {
                    var l = seltavanResources.ClassManager.GetClass(setViewInformationResponse.Request.ChildClassId!.Value);
                    if (l != null) {
                        viewName += "(LL-" + l.Name + ")";
                        bShowLinklistAsGrid = true;
                    }
                }
                var parameter = new List<IDataParameter>();
                // The suffix is applied before this parameter is built, so @P1 carries the
                // suffixed name even though the SQL text above was written first. The parameter
                // size is the string's length.
                parameter.Add(ConnectionManager.CreateParameter("@P1", DbType.String, viewName.Length, ParameterDirection.Input, "VIEWNAME", viewName));
                if (setViewInformationResponse.Request.User != null && setViewInformationResponse.Request.User.Id.HasValue && setViewInformationResponse.Request.User.Login != null) {
                    parameter.Add(ConnectionManager.CreateParameter("@U1", DbType.Int32, 10, ParameterDirection.Input, "OBJECT_ID", setViewInformationResponse.Request.User.Id.Value));
                }

                // The code treats a non-null dr.Exception as failure; otherwise dr.Data is a list
                // of rows keyed by column name.
                var dr = ConnectionManager.ReadDictionary(configuration.GetValue<string>("SeltavanConfiguration:ConnectionString")!, sQuery, parameter);

                // On a read failure only the exception message reaches sError; no insert or update
                // is attempted.
                if (dr.Exception != null) {
                    sError = dr.Exception.Message;
                    return;
                }

                if (dr.Data != null) {
                    Dictionary<string, object>? viewData = null;

                    // Only a row whose USER_ID text equals the user's id is taken, compared as
                    // strings (42 matches "42"), and the first match wins. Rows of the fixed
                    // logins are never chosen here, so a known user without an own row goes on to
                    // the insert below.
                    if (setViewInformationResponse.Request.User != null && setViewInformationResponse.Request.User.Id.HasValue && setViewInformationResponse.Request.User.Login != null) {
                        for (var i = 0; i < dr.Data.Count; i++) {
                            var value = dr.Data[i];
                            if (value.ContainsKey("USER_ID")) {
                                if (value["USER_ID"].ToString() == setViewInformationResponse.Request.User.Id.ToString()) {
                                    viewData = value;
                                    break;
                                }
                            }
                        }
                    }

                    // Wenn der Eintrag noch nicht vorhanden ist, dann wird er neu angelegt.
                    if (setViewInformationResponse.Request.User != null && setViewInformationResponse.Request.User.Id.HasValue && setViewInformationResponse.Request.User.Login != null && viewData == null) {
                        // The new row gets fixed defaults in column order: the user id, the view
                        // name, TAB_PAGES from @P2 (blanks separated by semicolons), then the
                        // literal values listed, including VIEW_TYPE 1 and SHOW_LINKLIST_AS_GRID
                        // 2. The requested ViewType is not written here; the recursive call finds
                        // the new row and applies it.
                        sQuery = "INSERT INTO GO_VIEW_SETTINGS (\"USER_ID\", \"VIEWNAME\", \"TAB_PAGES\", \"USE_ABLAGE_SORT\", \"SPLITTER_POSITION\", \"LINK_SPLITTER_POSITION\", \"SHOW_LINKLIST_AS_GRID\", \"OPEN_NODES_LL\", \"NEWEST_REVISION\", \"VIEW_TYPE\", \"EFFECTIVE_DATE_ONLY\", \"SHOW_CLASS_ICON\", \"SHOW_STATUS_ICON\", \"HORIZONZALVIEW\", \"HOPTOOBJECT\", \"HOPOBJECT\", \"GO_USEDOCK\") ";
                        sQuery += "VALUES (@U1, @P1, @P2, 0, -1, -1, 2, 0, 0, 1, 0, 1, 1, 'FALSE', null, 0, 0)";
                        parameter = new List<IDataParameter>();
                        parameter.Add(ConnectionManager.CreateParameter("@P1", DbType.String, viewName.Length, ParameterDirection.Input, "VIEWNAME", viewName));
                        parameter.Add(ConnectionManager.CreateParameter("@P2", DbType.String, " ; ; ; ; ; ; ; ; ".Length, ParameterDirection.Input, "TAB_PAGES", " ; ; ; ; ; ; ; ; "));
                        parameter.Add(ConnectionManager.CreateParameter("@U1", DbType.Int32, 10, ParameterDirection.Input, "USER_ID", setViewInformationResponse.Request.User.Id.Value));

                        // Each command opens its own connection from the configured string. The
                        // provider is read from ConnectionManager after the connection is created
                        // and replaces the SQLSERVER initial value. The finally block closes and
                        // disposes the connection.
                        IDbConnection? connection = null;
                        try {
                            var provider = Common.Enum.Provider.SQLSERVER;
                            connection = ConnectionManager.CreateConnection(configuration.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? string.Empty);
                            provider = ConnectionManager.GetProvider();
                            ConnectionManager.ExecuteCommand(connection, provider, sQuery, false, false, parameter);
                        }
                        catch (Exception) {
                            if (connection != null) {
                                connection.Close();
                                connection.Dispose();
                                connection = null;
                            }
                        }
                        finally {
                            if (connection != null) {
                                connection.Close();
                                connection.Dispose();
                                connection = null;
                            }
                        }

                        // Only the outer call recurses. The inner call repeats the query and
                        // normally finds the new row and runs the update. The flag only stops
                        // recursion: an inner call that still finds no row performs its insert and
                        // returns. Either way this call returns afterwards, so any message comes
                        // from the inner call.
                        if (!binternal)
                            SetViewInformation(logger, seltavanResources, configuration, true, ref setViewInformationResponse, ref sError);

                        return;
                    }

                    // An update runs only when the user's row was found, Request.ViewType is set,
                    // and the row's USER_ID parses as an int. In every other case control falls
                    // through to the "Keine Vieweinstellungen vorhanden." error, for example when
                    // ViewType is null although the row exists.
                    if (viewData != null) {
                        if (setViewInformationResponse.Request.ViewType != null) {
                            int iUserId;
                            if (int.TryParse(viewData["USER_ID"].ToString(), out iUserId)) {
                                sQuery = "UPDATE \"GO_VIEW_SETTINGS\" SET ";
                                // Link-list mode stores a flag: request ViewType 1 writes 1 and
                                // echoes ViewType 1; any other value writes 0 and echoes 16.
                                // GetViewInformation maps 1 and 0 back to the same two values.
                                if (bShowLinklistAsGrid) {
                                    sQuery += "\"SHOW_LINKLIST_AS_GRID\" = ";
                                    if (setViewInformationResponse.Request.ViewType == 1) {
                                        setViewInformationResponse.ViewType = 1;
                                        sQuery += "1 ";
                                    }
                                    else {
                                        setViewInformationResponse.ViewType = 16;
                                        sQuery += "0 ";
                                    }
                                }
                                else {
                                    // Normal mode stores the requested ViewType through @P2 and
                                    // echoes it unchanged in the response.
                                    sQuery += "\"VIEW_TYPE\" = @P2 ";
                                    setViewInformationResponse.ViewType = setViewInformationResponse.Request.ViewType;
                                }
                                // The WHERE clause uses the USER_ID parsed from the user's own
                                // row, so the update never touches rows of the fixed logins.
                                sQuery += " WHERE \"USER_ID\" = @U1 AND \"VIEWNAME\" = @P1";

                                parameter = new List<IDataParameter>();
                                parameter.Add(ConnectionManager.CreateParameter("@P1", DbType.String, viewName.Length, ParameterDirection.Input, "VIEWNAME", viewName));
                                IDbConnection? connection = null;
                                var provider = Common.Enum.Provider.SQLSERVER;
                                parameter.Add(ConnectionManager.CreateParameter("@U1", DbType.Int32, 10, ParameterDirection.Input, "USER_ID", iUserId));
                                // @P2 is added only when the SQL text refers to it, which is
                                // normal mode.
                                if (!bShowLinklistAsGrid) {
                                    parameter.Add(ConnectionManager.CreateParameter("@P2", DbType.Int32, 10, ParameterDirection.Input, "VIEW_TYPE", setViewInformationResponse.Request.ViewType.Value));
                                }
                                try {
                                    connection = ConnectionManager.CreateConnection(configuration.GetValue<string>("SeltavanConfiguration:ConnectionString")??string.Empty);
                                    provider = ConnectionManager.GetProvider();
                                    ConnectionManager.ExecuteCommand(connection, provider, sQuery, false, false, parameter);
                                }
                                catch (Exception errorNotUsed) {
                                    if (connection != null) {
                                        connection.Close();
                                        connection.Dispose();
                                        connection = null;
                                    }

                                    // Update failures reach the caller as "No Database: " followed
                                    // by the message; the method still returns normally.
                                    sError = "No Database: " + errorNotUsed.Message;
                                }
                                finally {
                                    if (connection != null) {
                                        connection.Close();
                                        connection.Dispose();
                                        connection = null;
                                    }
                                }
                                // A successful update returns here without setting sError.
                                return;
                            }
                        }
                    }

                    // Reached when no user is known, so viewData stays null, or when the user's
                    // row exists but no update ran.
                    sError = "Keine Vieweinstellungen vorhanden.";
                    return;
                }
                else
                    sError = "Keine Vieweinstellungen vorhanden.";
            }
        }


        /// <summary>Infos zu Explorer- bzw. Linklistview lesen</summary>
        public static void GetViewInformation(ILog logger, StaticSeltavanResourcesService seltavanResources, IConfiguration configuration, ref GetViewInformationResponse getViewInformationResponse, ref string sError) {
            // A missing request or an empty token returns at once with no error message.
            if (getViewInformationResponse.Request == null || string.IsNullOrEmpty(getViewInformationResponse.Request.Token))
                return;

            StringBuilder builder = new StringBuilder();
            builder.Append("<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>");
            builder.Append("<GetViewInformation>");
            // XML base64 kodiert, um folgenden Fehler zu vermeiden. Teile des XML sind Signifikant für den XML Parser und führen zu Problemen.
            // System.InvalidOperationException: There is an error in XML document (2, 23).
            //---> System.InvalidOperationException: Invalid predefined entity«''
            builder.Append(PririDex.Common.Objects.HelpFunctions.XmlEscape(Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(getViewInformationResponse, new JsonSerializerOptions() { WriteIndented = false, Converters = { new PririDex.Common.Objects.Seltavan.TypeConverter() } })))));
            builder.Append("</GetViewInformation>");
            // Same empty-name guard as SetViewInformation. Here the link-list suffix is added
            // before the SQL is built, but the SQL text does not depend on it, so @P1 carries the
            // suffixed name in both methods.
            var viewName = getViewInformationResponse.Request.ViewName ?? "";
            if (!string.IsNullOrWhiteSpace(viewName)) {
                var bShowLinklistAsGrid = false;
                if (getViewInformationResponse.Request.ChildClassId.HasValue && getViewInformationResponse.Request.ChildClassId.Value > 0) {
                    var l=seltavanResources.ClassManager.GetClass(getViewInformationResponse.Request.ChildClassId!.Value);
                    if (l != null) {
                        viewName += "(LL-" + l.Name + ")";
                        bShowLinklistAsGrid = true;
                    }
                }
                var sQuery = "SELECT U.LOGIN AS LOGIN, V.* FROM [GO_VIEW_SETTINGS] V, [USERS] U WHERE V.VIEWNAME = @P1 AND (U.LOGIN = 'VIEWEINSTELLUNGEN' OR U.LOGIN = 'IXVONIX'";

                if (getViewInformationResponse.Request.User != null && getViewInformationResponse.Request.User.Id.HasValue && getViewInformationResponse.Request.User.Login != null) {
                    sQuery += " OR U.OBJECT_ID = @U1";
                }
                sQuery += ") AND U.OBJECT_ID = V.USER_ID";

                // Parameters match the query: @P1 always, and @U1 only for a known user under the
                // same three-part test.
                var parameter = new List<IDataParameter>();
                parameter.Add(ConnectionManager.CreateParameter("@P1", DbType.String, viewName.Length, ParameterDirection.Input, "VIEWNAME", viewName));
                if (getViewInformationResponse.Request.User != null && getViewInformationResponse.Request.User.Id.HasValue && getViewInformationResponse.Request.User.Login != null) {
                    parameter.Add(ConnectionManager.CreateParameter("@U1", DbType.Int32, 10, ParameterDirection.Input, "OBJECT_ID", getViewInformationResponse.Request.User.Id.Value));
                }

                var dr = ConnectionManager.ReadDictionary(configuration.GetValue<string>("SeltavanConfiguration:ConnectionString")!, sQuery, parameter);
                // With a successful read and at least one row, one row is chosen by falling back
                // in order: the user's own row by USER_ID, then the first row owned by login
                // VIEWEINSTELLUNGEN, then the first owned by IXVONIX.
                if (dr.Exception == null) {
                    List<Dictionary<string, object>>? list = dr.Data;
                    if (list != null && list.Count > 0) {
                        Dictionary<string, object>? viewData = null;

                        if (getViewInformationResponse.Request.User != null && getViewInformationResponse.Request.User.Id.HasValue && getViewInformationResponse.Request.User.Login != null) {
                            for (var i = 0; i < dr.Data!.Count; i++) {
                                var value = dr.Data[i];
                                if (value.ContainsKey("USER_ID")) {
                                    if (value["USER_ID"].ToString() == getViewInformationResponse.Request.User.Id.ToString()) {
                                        viewData = value;
                                        break;
                                    }
                                }
                            }
                        }

                        // The fallback runs also when no user is known, and the login check
                        // ignores case through ToUpper. For example, user 42 with no own row, when
                        // both fixed rows exist, gets the VIEWEINSTELLUNGEN row.
                        if (viewData == null) {
                            for (var i = 0; i < dr.Data!.Count; i++) {
                                var value = dr.Data[i];
                                if (value.ContainsKey("LOGIN")) {
                                    if (value["LOGIN"].ToString()?.ToUpper() == "VIEWEINSTELLUNGEN") {
                                        viewData = value;
                                        break;
                                    }
                                }
                            }
                        }
                        if (viewData == null) {
                            for (var i = 0; i < dr.Data!.Count; i++) {
                                var value = dr.Data[i];
                                if (value.ContainsKey("LOGIN")) {
                                    if (value["LOGIN"].ToString()?.ToUpper() == "IXVONIX") {
                                        viewData = value;
                                        break;
                                    }
                                }
                            }
                        }

                        if (viewData != null) {
                            // -2 stays as the result when the chosen row has no usable value. In
                            // link-list mode that is a missing or non-numeric
                            // SHOW_LINKLIST_AS_GRID, or one other than 0 or 1, such as the 2
                            // written by SetViewInformation's default insert. In normal mode it is
                            // a VIEW_TYPE that does not parse. No error is set in these cases.
                            getViewInformationResponse.ViewType = -2;
                            // wenn es sich um die Verlinkungen handelt, dann ist das geholte ViewSetting fest 
                            if (bShowLinklistAsGrid) {
                                // Stored 1 returns ViewType 1 and stored 0 returns 16, the reverse
                                // of the mapping used in SetViewInformation.
                                if (viewData.TryGetValue("SHOW_LINKLIST_AS_GRID", out var value) && int.TryParse(value.ToString(), out var iValue)) {
                                    if (iValue == 1) {
                                        getViewInformationResponse.ViewType = 1;
                                        return;
                                    }
                                    else if (iValue == 0) {
                                        getViewInformationResponse.ViewType = 16;
                                        return;
                                    }
                                }
                            }
                            else {
                                // Normal mode returns the stored VIEW_TYPE integer as it is.
                                if (viewData.TryGetValue("VIEW_TYPE", out var value) && int.TryParse(value.ToString(), out var iValue)) {
                                    getViewInformationResponse.ViewType = iValue;
                                    return;
                                }
                            }
                        } else
                            sError = "Keine Vieweinstellungen vorhanden.";
                    }
                    else {
                        // The query succeeded but returned no rows for this view name.
                        sError = "Keine Vieweinstellungen vorhanden.";
                    }
                }else {
                    // Read errors are prefixed with the quoted view name, including any link-list
                    // suffix, for example "'Explorer(LL-Class1)': " followed by the message.
                    sError = "'" + viewName+ "': " + dr.Exception.Message;
                }
            }
        }


        /// <summary>Treeview schließen</summary>
        public static CloseTreeViewResponse CloseTreeView(ILog logger, StaticSeltavanResourcesService seltavanResources, IConfiguration configuration, CloseTreeViewRequest request,ref string sError) {
            // The result always carries the original request. It is returned in this state when
            // the token is empty, when no reply comes back, or when the reply cannot be decoded.
            CloseTreeViewResponse result = new CloseTreeViewResponse() { Request = request };
            if (string.IsNullOrEmpty(request.Token)) {
                return result;
            }

            // Envelope: an XML declaration, then a root element named after the operation whose
            // text is the Base64 of the UTF-8 JSON of the request, serialized with the shared
            // TypeConverter. The reply is decoded in the same shape in reverse.
            StringBuilder builder = new StringBuilder();
            builder.Append("<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>");
            builder.Append("<CloseTreeView>");
            builder.Append(PririDex.Common.Objects.HelpFunctions.XmlEscape(Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request, new JsonSerializerOptions() { WriteIndented = false, Converters = { new PririDex.Common.Objects.Seltavan.TypeConverter() } })))));
            builder.Append("</CloseTreeView>");

            // The first send passes an empty extra argument and no hub. If the reply is exactly
            // "</NOCLIENT>", the envelope is sent again with " /DUMMY" and the other arguments
            // shown.
            var sResult = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"),configuration, builder.ToString(), request.Token, string.Empty, hub: null, ref sError);
            if (sResult == "</NOCLIENT>") {
                sResult = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), configuration, builder.ToString(), request.Token, " /DUMMY", "", "FALSE", ref sError, 30);
            }

            // A null or empty reply after the retry becomes "No response from client.".
            if (string.IsNullOrEmpty(sResult)) {
                sError = "No response from client.";
                return result;
            }

            try {
                XmlDocument xmldoc = new XmlDocument();
                // The reply must be XML whose root is CloseTreeView. The first matching node's
                // text is decoded from Base64 to UTF-8 and then from JSON. Malformed XML, Base64
                // or JSON lands in the catch, which puts the message in sError and still returns
                // the request-only result.
                xmldoc.LoadXml(sResult);

                // A reply with a different root element leaves the result unchanged and sets no
                // error; a JSON null likewise keeps the default result.
                XmlNodeList? xmlNodeList = xmldoc.SelectNodes("/CloseTreeView");
                if (xmlNodeList != null && xmlNodeList.Count > 0) {
                    XmlNode? node = xmlNodeList[0];
                    if (node != null) {
                        var sValue = Encoding.UTF8.GetString(Convert.FromBase64String(node.InnerText));
                        var options = new JsonSerializerOptions() { WriteIndented = false, Converters = { new PririDex.Common.Objects.Seltavan.TypeConverter() } };
                        var sr = JsonSerializer.Deserialize<CloseTreeViewResponse>(sValue, options);
                        if (sr != null) {
                            result = sr;
                        }
                    }
                }
            }
            catch (Exception errorNotUsed) {
                sError = errorNotUsed.Message;
            }
            return result;
        }

        /// <summary>Treeview öffnen</summary>
        public static void OpenTreeView(ILog logger, StaticSeltavanResourcesService seltavanResources, IConfiguration configuration, ref OpenTreeViewResponse treeViewResponse, ref string sError) {
            // Unlike CloseTreeView, the whole response object, with its request, is serialized and
            // sent, and the decoded reply replaces the caller's object through the ref parameter.
            if (treeViewResponse.Request == null || string.IsNullOrEmpty(treeViewResponse.Request.Token))
                return;

            StringBuilder builder = new StringBuilder();
            builder.Append("<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>");
            builder.Append("<OpenTreeView>");
            builder.Append(PririDex.Common.Objects.HelpFunctions.XmlEscape(Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(treeViewResponse, new JsonSerializerOptions() { WriteIndented = false, Converters = { new PririDex.Common.Objects.Seltavan.TypeConverter() } })))));
            builder.Append("</OpenTreeView>");

            // Same two-step send as CloseTreeView: an exact "</NOCLIENT>" reply causes a second
            // send with " /DUMMY".
            var sResult = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), configuration, builder.ToString(), treeViewResponse.Request.Token, string.Empty, hub: null, ref sError);
            if (sResult == "</NOCLIENT>") {
                sResult = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), configuration, builder.ToString(), treeViewResponse.Request.Token, " /DUMMY", "", "FALSE", ref sError, 30);
            }
            if (string.IsNullOrEmpty(sResult)) {
                sError = "No response from client.";
                return;
            }

            try {
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(sResult);

                // Only a root named OpenTreeView is read. Any other root, a null deserialization
                // or a decoding exception leaves treeViewResponse as the caller passed it, and
                // only the exception case sets sError.
                XmlNodeList? xmlNodeList = xmldoc.SelectNodes("/OpenTreeView");
                if (xmlNodeList != null && xmlNodeList.Count > 0) {
                    XmlNode? node = xmlNodeList[0];
                    if (node != null) {
                        var sValue = Encoding.UTF8.GetString(Convert.FromBase64String(node.InnerText));
                        var options = new JsonSerializerOptions() { WriteIndented = false, Converters = { new PririDex.Common.Objects.Seltavan.TypeConverter() } };
                        var sr = JsonSerializer.Deserialize<OpenTreeViewResponse>(sValue, options);
                        if (sr != null) {
                            treeViewResponse = sr;
                        }
                    }
                }
            }
            catch (Exception errorNotUsed) {
                sError = errorNotUsed.Message;
            }
            return;
        }

        /// <summary>
        /// Copies each dictionary's key/value pairs into a new ExpandoObject so a row can be read
        /// through dynamic member access. The output keeps the input order and has one entry per
        /// input dictionary; the capacity is preset to the input count, and an empty input gives an
        /// empty list.
        /// </summary>
        public static List<ExpandoObject> ConvertToExpandoList(List<Dictionary<string, object>> dictionaryList) {
            var expandoList = new List<ExpandoObject>(dictionaryList.Count);

            foreach (var dictionary in dictionaryList) {
                var expando = new ExpandoObject();
                var expandoDict = (IDictionary<string, object>)expando;

                foreach (var kvp in dictionary) {
                    expandoDict[kvp.Key] = kvp.Value;
                }

                expandoList.Add(expando);
            }

            return expandoList;
        }
    }
}
