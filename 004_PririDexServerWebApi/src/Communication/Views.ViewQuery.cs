/*
 * Works out, for a view-query request, the query XML, dialog class, table data, condition fields,
 * subqueries and view settings, choosing one of three sources. A request with a positive parent
 * and child class that is not marked FromParent takes a stored, base64-encoded link view from the
 * link metadata cache. If none is found it retries after GetPossibleLinks, and then through a
 * tree-class fallback. A request naming a view is sent as a GETVIEWQUERY document through
 * ClientCom.HandleXMLDocument, and the QUERYSQL children of the reply are unpacked into the
 * response. Afterwards, when a token is present, ParseXmlStructure derives the result class from
 * the query XML, ViewSettings.ExtractViewSettings fetches settings, and DropUnfillableColumns
 * trims them for RTC selection view names.
 */
using Exception = System.Exception;
using System.Data;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.SignalR;
using log4net;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using PririDex.Common.Database;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Enum;
using PririDex.Common.Helpers;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Query;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Objects;
using PririDex.Common.Requests;
using PririDex.Server.WebApi.Hubs;
using PririDex.Server.WebApi.Services;

namespace PririDex.Server.WebApi.Communication
{
    /// <summary>
    /// Views class handles view queries and table data
    /// </summary>
    public partial class Views
    {
        #region View query


        public static GetViewQueryResponse GetViewQuery(ILog logger, GetViewQueryRequest viewQueryRequest, StaticSeltavanResourcesService seltavanResources, IConfiguration configuration, ref string sError)
        {
            // Each branch fills this response piece by piece; any field a branch cannot produce
            // keeps its default, and that is what the caller receives.
            GetViewQueryResponse viewQueryResponse = new GetViewQueryResponse();

            /* Do a normal Perspectum view query if the Perspectum ClassManager contains an entry in the LINKVIEW
                * table for this specific parent-child combination. If not, we will load the missing link views from IXVONIX
                */
            if (viewQueryRequest != null && viewQueryRequest.LinkChild != null && viewQueryRequest.LinkChild > 0 && viewQueryRequest.LinkParent != null && viewQueryRequest.LinkParent > 0 && viewQueryRequest.Direction != LinkViewDirection.FromParent)
            {
                // An unset ShowRecycled counts as false; the same flag goes to every
                // ResolveLinkViewClass call and to GetPossibleLinks below.
                bool showRecycled = viewQueryRequest.ShowRecycled ?? false;
                // ResolveLinkViewClass reads both the ClassManager and the link-view cache from
                // this one capture object.
                var capture = seltavanResources.GetLinkMetadataCapture();
                LinkedClass? linkedClass = ResolveLinkViewClass(capture, viewQueryRequest.LinkParent.Value, viewQueryRequest.LinkChild.Value, showRecycled);

                // The second attempt is made only when a token is present: the capture returned by
                // GetPossibleLinks replaces the first one, both for the re-resolve and for the
                // tree fallback below.
                if (linkedClass == null && viewQueryRequest != null && viewQueryRequest.LinkParent != null && viewQueryRequest.LinkChild != null && viewQueryRequest.Token != null)
                {
                    capture = GetPossibleLinks(logger, seltavanResources, configuration, viewQueryRequest.Token, viewQueryRequest.LinkParent.Value, viewQueryRequest.LinkChild.Value, ref sError, showRecycled);
                    linkedClass = ResolveLinkViewClass(capture, viewQueryRequest.LinkParent.Value, viewQueryRequest.LinkChild.Value, showRecycled);

                    // Inheritance fallback: KonfUnit extends KOMPONENTEN. The server ClassManager can contain
                    // a base-only LINKVIEW selected by the client before that client had complete inheritance
                    // metadata. HandleXMLDocument updates the resources ClassManager in place, so re-resolve
                    // after GETPOSSIBLELINKS before using the derived parent in the tree-link search branch.
                    if (linkedClass == null && viewQueryRequest.LinkParent == viewQueryRequest.LinkChild)
                    {
                        // The outer test guarantees LinkParent has a positive value, so the -1
                        // default is never used; parent and child are the same class here.
                        PririDex.Common.Objects.Seltavan.Class? parentClass = capture.ClassManager.GetClass(viewQueryRequest.LinkParent ?? -1);

                        // Climbs exactly one level: a class with a superclass is replaced by that
                        // superclass, and its Prefix then names the tree table, e.g. Prefix "KOMP"
                        // gives a search for TableName "KOMP_TREE".
                        if (parentClass != null && parentClass.SuperClassId > 0)
                        {
                            parentClass = capture.ClassManager.GetClass(parentClass.SuperClassId);
                        }

                        if (parentClass != null)
                        {
                            string sTreeClassTable = parentClass.Prefix + "_TREE";
                            // Reset so that parentClass ends non-null only when a class with the
                            // tree table name exists; if none matches, linkedClass stays null and
                            // QueryXml is not set by this branch.
                            parentClass = null;

                            foreach (PririDex.Common.Objects.Seltavan.Class ccClass in capture.ClassManager.AllClasses)
                            {
                                if (ccClass.TableName == sTreeClassTable)
                                {
                                    parentClass = ccClass;
                                    // The tree class is passed as both parent and child, matching
                                    // the self-link shape of the request; the first class with
                                    // that table name wins.
                                    linkedClass = ResolveLinkViewClass(capture, ccClass.Id, ccClass.Id, showRecycled);
                                    break;
                                }
                            }
                        }
                    }
                }

                // A link view whose LinkView text is empty or whitespace counts as no link view,
                // so QueryXml stays unset.
                if (linkedClass != null && !string.IsNullOrWhiteSpace(linkedClass.LinkView))
                {
                    // LinkView is base64 of UTF-8 XML with a QUERYSQL root holding QUERY (with one
                    // or more root variants) and, for several variants, SQL; bad base64 or XML
                    // throws out of this method.
                    string sViewQuery = Encoding.UTF8.GetString(Convert.FromBase64String(linkedClass.LinkView));
                    XmlDocument xmlDocument = new XmlDocument();
                    xmlDocument.LoadXml(sViewQuery);

                    XmlNode? xmlQueryNode = xmlDocument.SelectSingleNode("QUERYSQL/QUERY");
                    XmlNodeList? xmlRootNodes = xmlDocument.SelectNodes("QUERYSQL/QUERY/root");

                    if (xmlQueryNode != null)
                    {
                        // With two or more root variants, SQL tests choose the one matching the
                        // requested object; zero or one root goes to the else branch.
                        if (xmlRootNodes != null && xmlRootNodes.Count > 1)
                        {
                            XmlNode? xmlNode = xmlDocument.SelectSingleNode("QUERYSQL/SQL");

                            if (xmlNode != null)
                            {
                                // SQL holds one base64 statement per variant separated by dots,
                                // and entry i pairs with root node i; the standard base64 alphabet
                                // has no dot, so the split never cuts inside a statement.
                                string[] asSql = xmlNode.InnerText.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                                // A missing connection string reaches CreateConnection as an empty
                                // string; any failure from there is swallowed by the catch below.
                                string? connectionString = configuration.GetValue<string>("SeltavanConfiguration:ConnectionString");
                                // Measures the whole variant search, failures included, for the
                                // debug line after the try block.
                                Stopwatch variantSpan = Stopwatch.StartNew();
                                try
                                {
                                    using IDbConnection connection = ConnectionManager.CreateConnection(connectionString ?? string.Empty);
                                    Provider provider = ConnectionManager.GetProvider();

                                    // Stops at the first variant that matches or at a
                                    // whitespace-only entry. Trace with ObjectId 42: variant 0
                                    // returns no rows, variant 1 returns one row, so root 1 is
                                    // used; if none returns rows, QueryXml stays unset.
                                    for (int i = 0; i < asSql.Length && !string.IsNullOrWhiteSpace(asSql[i]); i++)
                                    {
                                        string sSql = Encoding.UTF8.GetString(Convert.FromBase64String(asSql[i]));
                                        // Every "-9999" in the decoded statement becomes the
                                        // requested object id text before the statement runs.
                                        sSql = sSql.Replace("-9999", viewQueryRequest.ObjectId.ToString());

                                        // ReadCollection runs before the id test, so with a
                                        // negative ObjectId the first variant's SQL is still
                                        // executed and then chosen whatever its row count; a null
                                        // ObjectId counts as 0 in the test.
                                        if (ConnectionManager.ReadCollection(connection, provider, sSql).Count > 0 || (viewQueryRequest.ObjectId ?? 0) < 0)
                                        {
                                            // Only the chosen root's children are copied,
                                            // rewrapped in a bare root element, so attributes on
                                            // the stored root element are not carried over.
                                            viewQueryResponse.QueryXml = "<root>" + xmlRootNodes[i]?.InnerXml + "</root>";
                                            break;
                                        }
                                    }
                                }
                                catch {}
                                // Connection or SQL errors end the search silently with QueryXml
                                // unset, but the timing line is still written when debug logging
                                // is on.
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("GetViewQuery span variants: " + variantSpan.ElapsedMilliseconds + " ms for " + asSql.Length + " variant(s)");
                                }
                            }
                        }
                        else
                        {
                            // With zero or one root, the full content of the QUERY element is
                            // returned as stored, including its own root element, with no SQL
                            // check.
                            viewQueryResponse.QueryXml = xmlQueryNode.InnerXml;
                        }
                    }
                }
            }
            else if (UsesOrdinaryNamedViewQuery(viewQueryRequest))
            {
                // Reaching this branch with a null name throws InvalidOperationException instead
                // of sending a request with no view name.
                string viewName = viewQueryRequest.ViewName
                    ?? throw new InvalidOperationException("The ordinary named-view branch requires a view name.");
                StringBuilder xmlBuilder = new StringBuilder();
                string attribute = string.Empty;

                if (viewQueryRequest.IsMobile)
                {
                    // The mobile flag is the only attribute this branch adds to the request
                    // element.
                    attribute += " IsMobile=\"TRUE\" ";
                }

                xmlBuilder.Append("<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>");

                xmlBuilder.Append("<GETVIEWQUERY" + attribute + ">");
                // The view name is the element's text, escaped so characters such as < or & keep
                // the request well-formed.
                xmlBuilder.Append(PririDex.Common.Objects.HelpFunctions.XmlEscape(viewName));
                xmlBuilder.Append("</GETVIEWQUERY>");

                // The first attempt passes no hub context; the return value is the reply document
                // text, or the literal "</NOCLIENT>" handled next.
                string sDocument = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), configuration, xmlBuilder.ToString(), viewQueryRequest.Token ?? string.Empty, string.Empty, (IHubContext<IXVONIXClientHub>?)null, ref sError);

                // On "</NOCLIENT>" the same request is sent again through the other
                // HandleXMLDocument overload with " /DUMMY", an empty string, "FALSE" and 30; both
                // calls write to the same sError reference.
                if (sDocument == "</NOCLIENT>")
                {
                    sDocument = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), configuration, xmlBuilder.ToString(), viewQueryRequest.Token ?? string.Empty, " /DUMMY", "", "FALSE", ref sError, 30);
                }

                // Any error text returns the response as it stands; this skips reply parsing and
                // also the view-settings step at the end of the method.
                if (!string.IsNullOrWhiteSpace(sError))
                {
                    return viewQueryResponse;
                }

                XmlDocument xmlViewQueryDocument = new XmlDocument();
                // A reply that is not well-formed XML makes LoadXml throw out of this method,
                // since this call has no try block.
                xmlViewQueryDocument.LoadXml(sDocument);
                // Every QUERYSQL child read below is optional and handled on its own; a missing
                // one leaves its response field unset.
                XmlNode? xmlViewQueryResponseNode = xmlViewQueryDocument.SelectSingleNode("QUERYSQL/QUERY");

                if (xmlViewQueryResponseNode != null)
                {
                    viewQueryResponse.QueryXml = xmlViewQueryResponseNode.InnerXml;
                }

                xmlViewQueryResponseNode = xmlViewQueryDocument.SelectSingleNode("QUERYSQL/DIALOG");

                if (xmlViewQueryResponseNode != null)
                {
                    try
                    {
                        // DIALOG holds base64 of UTF-8 text; a decoding failure is swallowed and
                        // DialogClass stays unset.
                        viewQueryResponse.DialogClass = Encoding.UTF8.GetString(Convert.FromBase64String(xmlViewQueryResponseNode.InnerText));
                    }
                    catch { }
                }

                xmlViewQueryResponseNode = xmlViewQueryDocument.SelectSingleNode("QUERYSQL/TABLEDATA");

                if (xmlViewQueryResponseNode != null)
                {
                    try
                    {
                        string sJson = Encoding.UTF8.GetString(Convert.FromBase64String(xmlViewQueryResponseNode.InnerText));
                        // TABLEDATA holds base64 UTF-8 JSON; the TypeConverter registered here is
                        // the same one the third branch uses to serialize the request.
                        viewQueryResponse.TableList = JsonSerializer.Deserialize<TableList>(sJson, new JsonSerializerOptions { WriteIndented = false, Converters = { new PririDex.Common.Objects.Seltavan.TypeConverter() } });
                    }
                    catch { }
                }

                xmlViewQueryResponseNode = xmlViewQueryDocument.SelectSingleNode("QUERYSQL/CONDITIONFIELDS");

                if (xmlViewQueryResponseNode != null && xmlViewQueryResponseNode.ChildNodes != null && xmlViewQueryResponseNode.ChildNodes.Count > 0)
                {
                    try
                    {
                        // The list is created before the loop; each child adds its InnerText in
                        // document order, with an empty string for a null child.
                        viewQueryResponse.ConditionFields = new List<string>();

                        for (int i = 0; i < xmlViewQueryResponseNode.ChildNodes.Count; i++)
                        {
                            viewQueryResponse.ConditionFields.Add(xmlViewQueryResponseNode.ChildNodes[i]?.InnerText ?? string.Empty);
                        }
                    }
                    catch { }
                }

                xmlViewQueryResponseNode = xmlViewQueryDocument.SelectSingleNode("QUERYSQL/SUBQUERIES");

                if (xmlViewQueryResponseNode != null && xmlViewQueryResponseNode.HasChildNodes)
                {
                    // Each SUBQUERIES child adds the inner XML of its first SUBQ element; children
                    // without one are skipped, and the list is created only when at least one SUBQ
                    // exists.
                    for (int i = 0; i < xmlViewQueryResponseNode.ChildNodes.Count; i++)
                    {
                        XmlNode? xmlQueryNode = xmlViewQueryResponseNode.ChildNodes[i];

                        if (xmlQueryNode != null)
                        {
                            XmlNode? xmlSubQueryNode = xmlQueryNode.SelectSingleNode("SUBQ");

                            if (xmlSubQueryNode != null)
                            {
                                viewQueryResponse.SubQueryXml ??= new List<string>();
                                viewQueryResponse.SubQueryXml.Add(xmlSubQueryNode.InnerXml);
                            }
                        }
                    }
                }
            }
            else if(!string.IsNullOrWhiteSpace(viewQueryRequest.ViewName) && ( viewQueryRequest.Direction == LinkViewDirection.FromParent || (!string.IsNullOrEmpty(viewQueryRequest.ViewQuery) && !viewQueryRequest.GetViewQuery)))
            {
                StringBuilder xmlBuilder    = new StringBuilder();
                string attribute            = string.Empty;

                // Unlike the ordinary branch, this branch sends ExtractVq="TRUE" every time,
                // alongside the serialized request.
                attribute           += " ExtractVq=\"TRUE\" ";
               
                
                if(viewQueryRequest.IsMobile)
                {
                    attribute += " IsMobile=\"TRUE\" ";
                }

                

                // If serialization throws, the request is still sent without the ViewQuery
                // attribute.
                try
                {
                    // The whole request object is serialized to JSON, base64-encoded and placed in
                    // the ViewQuery attribute; XmlEscape keeps the attribute value well-formed.
                    string sQueryStringBase64 = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(viewQueryRequest, new JsonSerializerOptions { WriteIndented = false, Converters = { new PririDex.Common.Objects.Seltavan.TypeConverter() } })));
                    sQueryStringBase64 = PririDex.Common.Objects.HelpFunctions.XmlEscape(sQueryStringBase64);
                    attribute += " ViewQuery=\"";
                    attribute += sQueryStringBase64;
                    attribute += "\" ";
                }
                catch{ }
                
                xmlBuilder.Append("<?xml version=\"1.0\" encoding=\"iso-8859-1\" ?>");

                xmlBuilder.Append("<GETVIEWQUERY" + attribute + ">");
                xmlBuilder.Append(PririDex.Common.Objects.HelpFunctions.XmlEscape(viewQueryRequest.ViewName));
                xmlBuilder.Append("</GETVIEWQUERY>");

                // The round trip, the "</NOCLIENT>" retry and the early return on sError work
                // exactly as in the ordinary named-view branch.
                string sDocument = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), configuration, xmlBuilder.ToString(), viewQueryRequest.Token ?? string.Empty, string.Empty, (IHubContext<IXVONIXClientHub>?)null, ref sError);

                if (sDocument == "</NOCLIENT>")
                {
                    sDocument = ClientCom.HandleXMLDocument(LogManager.GetLogger("HandleXMLDocument"), configuration, xmlBuilder.ToString(), viewQueryRequest.Token ?? string.Empty, " /DUMMY", "", "FALSE", ref sError, 30);
                }

                if (!string.IsNullOrWhiteSpace(sError))
                {
                    return viewQueryResponse;
                }

                XmlDocument xmlViewQueryDocument = new XmlDocument();
                xmlViewQueryDocument.LoadXml(sDocument);
                // From here the reply is parsed field for field as in the ordinary named-view
                // branch.
                XmlNode? xmlViewQueryResponseNode = xmlViewQueryDocument.SelectSingleNode("QUERYSQL/QUERY");

                if (xmlViewQueryResponseNode != null)
                {
                    viewQueryResponse.QueryXml = xmlViewQueryResponseNode.InnerXml;
                }

                xmlViewQueryResponseNode = xmlViewQueryDocument.SelectSingleNode("QUERYSQL/DIALOG");

                if (xmlViewQueryResponseNode != null)
                {
                    try
                    {
                        viewQueryResponse.DialogClass = Encoding.UTF8.GetString(Convert.FromBase64String(xmlViewQueryResponseNode.InnerText));
                    }
                    catch { }
                }


                xmlViewQueryResponseNode = xmlViewQueryDocument.SelectSingleNode("QUERYSQL/TABLEDATA");

                if (xmlViewQueryResponseNode != null)
                {
                    try
                    {
                        string sJson = Encoding.UTF8.GetString(Convert.FromBase64String(xmlViewQueryResponseNode.InnerText));
                        viewQueryResponse.TableList = JsonSerializer.Deserialize<TableList>(sJson, new JsonSerializerOptions { WriteIndented = false, Converters = { new PririDex.Common.Objects.Seltavan.TypeConverter() } });
                    }
                    catch { }
                }

                xmlViewQueryResponseNode = xmlViewQueryDocument.SelectSingleNode("QUERYSQL/CONDITIONFIELDS");

                if (xmlViewQueryResponseNode != null && xmlViewQueryResponseNode.ChildNodes != null && xmlViewQueryResponseNode.ChildNodes.Count > 0)
                {
                    try
                    {
                        viewQueryResponse.ConditionFields = new List<string>();

                        for (int i = 0; i < xmlViewQueryResponseNode.ChildNodes.Count; i++)
                        {
                            viewQueryResponse.ConditionFields.Add(xmlViewQueryResponseNode.ChildNodes[i]?.InnerText ?? string.Empty);
                        }
                    }
                    catch { }
                }

                 xmlViewQueryResponseNode = xmlViewQueryDocument.SelectSingleNode("QUERYSQL/SUBQUERIES");

                if (xmlViewQueryResponseNode != null)
                {
                    if (xmlViewQueryResponseNode.HasChildNodes)
                    {
                        for (int i = 0; i < xmlViewQueryResponseNode.ChildNodes.Count; i++)
                        {
                            XmlNode? xmlQueryNode = xmlViewQueryResponseNode.ChildNodes[i];

                            if (xmlQueryNode != null)
                            {
                                XmlNode? xmlSubQueryNode = xmlQueryNode.SelectSingleNode("SUBQ");

                                if (xmlSubQueryNode != null)
                                {
                                    viewQueryResponse.SubQueryXml ??= new List<string>();
                                    viewQueryResponse.SubQueryXml.Add(xmlSubQueryNode.InnerXml);
                                }
                            }
                        }
                    }
                }                
            }
            
            // Without a token, neither the result class nor the view settings are computed,
            // whichever branch ran above.
            if (!string.IsNullOrWhiteSpace(viewQueryRequest.Token))
            {
                string? viewName = viewQueryRequest.ViewName;

                //remove unique context of the view name if it exists...
                if (!string.IsNullOrWhiteSpace(viewName) && (viewName.IndexOf(" - $", StringComparison.Ordinal) > -1))
                {
                    // Everything from the first " - $" onward is cut, e.g. "Orders - $17" becomes
                    // "Orders", so settings are looked up under the base view name.
                    viewName = viewName.Substring(0, viewName.IndexOf(" - $", StringComparison.Ordinal));
                }

                // Stays -1 when there is no query XML or parsing throws; the non-link call below
                // then receives -1.
                int resultClassId = -1;
                
                if (!string.IsNullOrEmpty(viewQueryResponse.QueryXml))
                {
                    try
                    {
                        ParseXmlStructure(viewQueryResponse.QueryXml, seltavanResources, ref resultClassId);
                    }
                    catch 
                    { 
                        resultClassId = -1;
                    }
                }


                /* Tree (hierarchy) links use a parent/child view when one exists; standard object/relation
                   views still resolve to the primary class of the normal view query.
                */
                if (viewQueryRequest != null && viewQueryRequest.LinkChild != null && viewQueryRequest.LinkChild > 0 && viewQueryRequest.LinkParent != null && viewQueryRequest.LinkParent > 0 && viewQueryRequest.GetViewSettings == true && !string.IsNullOrWhiteSpace(viewName))
                {
                    // For link requests, settings are fetched for LinkChild with the link flag
                    // set, not for the parsed result class; GetViewSettings must be true and the
                    // trimmed view name non-empty.
                    viewQueryResponse.ViewSettings = ViewSettings.ExtractViewSettings(configuration, viewQueryRequest.Token, viewName, viewQueryRequest.LinkChild ?? -1, true, ref sError, viewQueryRequest.IsMobile, true);
                }
                else if (viewQueryRequest != null && viewQueryRequest.GetViewSettings == true && !string.IsNullOrWhiteSpace(viewName))
                {
                    // Other requests pass the class derived from the query XML, which may be -1.
                    viewQueryResponse.ViewSettings = ViewSettings.ExtractViewSettings(configuration, viewQueryRequest.Token, viewName, resultClassId, false, ref sError, viewQueryRequest.IsMobile, true);

                    if (IsRtcSelectionViewName(viewName))
                    {
                        // For RTC selection views, grid columns bound to classes this query cannot
                        // fill are removed; this uses seltavanResources.ClassManager, not the link
                        // capture's.
                        viewQueryResponse.ViewSettings = DropUnfillableColumns(viewQueryResponse.ViewSettings, viewQueryResponse.QueryXml, seltavanResources.ClassManager);
                    }
                }
            }

            return viewQueryResponse;
        }

        /// <summary>
        /// Returns true for "RTC" followed by two dot-separated, non-empty runs of ASCII digits,
        /// with or without a dot after "RTC"; null or empty names return false.
        /// </summary>
        internal static bool IsRtcSelectionViewName(string? viewName)
        {
            if (string.IsNullOrEmpty(viewName) || !viewName.StartsWith("RTC", StringComparison.Ordinal))
            {
                return false;
            }

            // "RTC.12.34" and "RTC12.34" both give ["12","34"] and return true; "RTC.12" (one
            // part), "RTC.1.2.3" (three parts) and "RTC.1a.2" (a non-digit) return false.
            string[] parts = viewName.Substring(viewName.StartsWith("RTC.", StringComparison.Ordinal) ? 4 : 3).Split('.');
            return parts.Length == 2 && parts.All(part => part.Length > 0 && part.All(char.IsAsciiDigit));
        }


        /// <summary>
        /// Takes base64 grid settings and removes columns whose ClassId is not among the query's
        /// classes, their direct superclasses or the classes GetChildClasses returns; on any
        /// failure the input is returned unchanged.
        /// </summary>
        internal static string DropUnfillableColumns(string? base64Settings, string? queryXml, ClassManager classManager)
        {
            if (string.IsNullOrEmpty(base64Settings) || string.IsNullOrEmpty(queryXml))
            {
                // A null settings string comes back as an empty string; a missing query leaves the
                // settings untouched.
                return base64Settings ?? string.Empty;
            }
            try
            {
                // For a QUERYS document the first root child is examined, otherwise the document
                // root itself.
                var root = GetPrimaryQueryRoot(SafeXmlReader.ParseXDocument(queryXml).Root);
                if (root == null)
                {
                    return base64Settings;
                }

                // Collects positive ids from any descendant's CLASS_ID attribute and from the ID
                // of ClassIndex elements; unparseable or non-positive values count as 0 and are
                // dropped.
                var resultIds = root.Descendants()
                    .SelectMany(element => new[] { element.Attribute("CLASS_ID")?.Value, element.Name.LocalName == "ClassIndex" ? element.Attribute("ID")?.Value : null })
                    .Select(value => int.TryParse(value, out int id) ? id : 0)
                    .Where(id => id > 0)
                    .ToHashSet();
                // With no class ids in the query there is nothing to compare against, so no column
                // is removed.
                if (resultIds.Count == 0)
                {
                    return base64Settings;
                }

                // Example: query class 10 with superclass 3 and child classes 11 and 12 gives
                // allowed {10, 3, 11, 12}.
                var allowed = new HashSet<int>(resultIds);
                foreach (int id in resultIds)
                {
                    // Adds only the direct superclass; ids unknown to the ClassManager add nothing
                    // here.
                    int parentId = classManager.GetClass(id)?.SuperClassId ?? 0;
                    if (parentId > 0)
                    {
                        allowed.Add(parentId);
                    }
                    allowed.UnionWith(classManager.GetChildClasses(id).Select(child => child.Id));
                }

                var document = SafeXmlReader.LoadXmlDocument(Encoding.UTF8.GetString(Convert.FromBase64String(base64Settings)));
                // A column is removed only if its ClassId parses to a positive id outside the
                // allowed set and its class is not named "Tabellendaten"; columns with no, zero or
                // non-numeric ClassId are kept.
                var removed = document.SelectNodes("/Views/View/GridViewSettings/Columns/GridViewColumn")
                    .OfType<XmlElement>()
                    .Where(column => int.TryParse(column.GetAttribute("ClassId"), out int id)
                        && id > 0 && !allowed.Contains(id)
                        && !string.Equals(classManager.GetClass(id)?.Name, "Tabellendaten", StringComparison.Ordinal))
                    .ToList();
                // Returning the original string when nothing is removed avoids re-serializing
                // settings that have not changed.
                if (removed.Count == 0)
                {
                    return base64Settings;
                }
                foreach (var column in removed)
                {
                    column.ParentNode?.RemoveChild(column);
                }

                // The edited document is converted back to a string with ConvertXmlDocToString and
                // re-encoded as UTF-8 base64, the same form the input used.
                return Convert.ToBase64String(Encoding.UTF8.GetBytes(PririDex.Common.DisplaySettings.HelpFunctions.ConvertXmlDocToString(document, true)));
            }
            catch (Exception e)
            {
                // Bad base64, unparseable XML or lookup errors are logged at debug level and the
                // original settings are returned.
                PririDex.Common.Logging.Log4NetLogger.Debug(typeof(Views), "Dropping unfillable RTC columns failed", e);
                return base64Settings;
            }
        }


        /// <summary>
        /// Looks up both classes in the capture's ClassManager and hands their ids plus their
        /// superclass ids to FindLinkView; an unknown class or one without a superclass contributes
        /// 0.
        /// </summary>
        private static LinkedClass? ResolveLinkViewClass(LinkMetadataCapture capture, int parentId, int childId, bool showRecycled)
        {
            PririDex.Common.Objects.Seltavan.Class? parentClass = capture.ClassManager.GetClass(parentId);
            PririDex.Common.Objects.Seltavan.Class? childClass = capture.ClassManager.GetClass(childId);

            return capture.Cache.FindLinkView(parentId, childId, parentClass?.SuperClassId ?? 0, childClass?.SuperClassId ?? 0, showRecycled);
        }


        /// <summary>
        /// parses the xml of the query to find the class name primary result classes and the class indices to find the result class
        /// </summary>
        /// <param name="xmlContent">the query xml</param>
        /// <param name="seltavanResources">seltavan resources</param>
        /// <param name="resultClassId">located id of the result class, -1 until its found</param>
        public static void ParseXmlStructure(string xmlContent, StaticSeltavanResourcesService seltavanResources, ref int resultClassId)
        {
            // Reset first so a value left in the caller's variable never survives a failed or
            // empty parse.
            resultClassId = -1;

            // Handles both shapes of query XML: a QUERYS wrapper with a root child, or the root
            // element passed directly; without a root there is no result class.
            var classIndices = GetPrimaryQueryRoot(SafeXmlReader.ParseXDocument(xmlContent).Root);
            if (classIndices == null)
            {
                return;
            }

            // get the joined classes in the result - this is the starting point of the query - must parse this first
            var sJoinedClassId = classIndices.Element("JoinedClassesInResult")?.Elements("CLASS")
                                           .FirstOrDefault()?.Attribute("CLASS_ID")?.Value;

            // Each step takes an id only if the ClassManager knows the class, so an unknown id
            // leaves resultClassId unchanged.
            if (!string.IsNullOrEmpty(sJoinedClassId) && int.TryParse(sJoinedClassId, out int joinedClassId))
            {
                var resultClass = seltavanResources.ClassManager.GetClass(joinedClassId);

                if (resultClass != null)
                {
                    resultClassId = resultClass.Id;
                }
            }

            //get the result classes - if 2 are found find the class that differs from that of the joined class - should be a super class
            var resultClasses = classIndices.Element("ResultClasses")?.Elements("CLASS").ToList() ?? new List<XElement>();

            // if there are 2 result classes then one of these values is the SuperClass of the result we want - get the class id thats different than the join class
            if (resultClasses.Count == 2)
            {
                // Example: joined class 5 with result classes [5, 8], where class 8 has a
                // superclass, gives 8. Each later entry is compared with the value already
                // replaced, so with order [8, 5] and class 5 also having a superclass the result
                // ends as 5.
                foreach (var classElement in resultClasses)
                {
                    string? sClassId = classElement.Attribute("CLASS_ID")?.Value;

                    if (!string.IsNullOrEmpty(sClassId) && int.TryParse(sClassId, out int foundClassId) && foundClassId != resultClassId)
                    {
                        // the id is different - determine if we have a super class or not, if so use this instead as the result
                        var resultClass = seltavanResources.ClassManager.GetClass(foundClassId);

                        if (resultClass != null && resultClass.SuperClassId > 0)
                        {
                            resultClassId = resultClass.Id;
                        }
                    }
                }
            }

            //if the result is still -1 then lets get the class index and make the result that class clas id
            string? sClassIndexId = classIndices.Element("ClassIndices")?.Elements("ClassIndex")
                                          .FirstOrDefault()?.Attribute("ID")?.Value;

            // The first ClassIndex is used only when the joined class and the two-class step both
            // found nothing.
            if (resultClassId < 0 && !string.IsNullOrEmpty(sClassIndexId) && int.TryParse(sClassIndexId, out int classIndexId))
            {
                var resultClass = seltavanResources.ClassManager.GetClass(classIndexId);

                if (resultClass != null)
                {
                    resultClassId = resultClass.Id;
                }
            }

            // The last fallback is the ISPRIMARY result class, or the first one.
            var primaryResultClassId = GetPrimaryResultClassId(classIndices);
            if (resultClassId < 0 && primaryResultClassId.HasValue)
            {
                var resultClass = seltavanResources.ClassManager.GetClass(primaryResultClassId.Value);
                if (resultClass != null)
                {
                    resultClassId = resultClass.Id;
                }
            }
        }


        /// <summary>
        /// Picks the first CLASS in ResultClasses whose ISPRIMARY equals "TRUE" in any case, else
        /// the first CLASS; returns null when there is none or its CLASS_ID is not an integer, and
        /// does not check the ClassManager.
        /// </summary>
        internal static int? GetPrimaryResultClassId(XElement root)
        {
            var resultClasses = root.Element("ResultClasses")?.Elements("CLASS").ToList()
                ?? new List<XElement>();
            var primary = resultClasses.FirstOrDefault(c =>
                    string.Equals(c.Attribute("ISPRIMARY")?.Value, "TRUE", StringComparison.OrdinalIgnoreCase))
                ?? resultClasses.FirstOrDefault();
            return int.TryParse(primary?.Attribute("CLASS_ID")?.Value, out int classId) ? classId : null;
        }

        /// <summary>
        /// Returns the first root child when the element is named QUERYS (null if that child is
        /// missing), otherwise the element itself; a null input gives null.
        /// </summary>
        internal static XElement? GetPrimaryQueryRoot(XElement? documentRoot)
        {
            return documentRoot?.Name.LocalName == "QUERYS"
                ? documentRoot.Element("root")
                : documentRoot;
        }
        #endregion  

         
    }

}
