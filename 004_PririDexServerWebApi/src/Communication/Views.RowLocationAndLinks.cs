/*
 * Locates a target object's row in a grid view, lists the stored view definitions, and fetches the
 * class-link metadata that a remote XML bridge returns. Row location takes one of three routes. A
 * grouped view reads the target's group values into a path. A SQL-paged view reads a computed
 * ROW_POSITION. Any other view reads every row, sorts the rows in memory and scans them, and the
 * last two routes share CreatePositionResponse to turn a zero-based index into a one-based page.
 * Link metadata is requested through a factory handed to the resources service. The factory builds
 * a POSSIBLELINKS request, calls the bridge, and parses the reply strictly. Each nested payload
 * must be Base64 XML holding exactly one QUERY and one SQL element, and any deviation becomes a
 * FormatException that the factory logs and turns into null.
 */
using Exception = System.Exception;
using log4net;using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using PririDex.Common;
using PririDex.Common.Database;
using PririDex.Common.Enum;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Objects.Views;
using PririDex.Common.Requests;
using PririDex.Common.Services;
using PririDex.Server.WebApi.Services;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Telerik.DataSource;
using Telerik.DataSource.Extensions;
namespace PririDex.Server.WebApi.Communication
{
    public partial class Views
    {
        /// <summary>
        /// Builds the group path (member name plus value per grouping level) that leads to the
        /// target object, reading the target's group values from the first row of the group-path
        /// query.
        /// </summary>
        private static async Task<LocateGridRowResponse> LocateGroupedPathAsync(
        IConfiguration configuration,
        SqlViewBuilder builder,
        IList<GroupDescriptor> groups,
        int classId,
        int objectId,
        CancellationToken cancellationToken)
        {
            var target = builder.BuildGroupPathQuery(classId, objectId);
            var result = await ConnectionManager.ReadDictionaryAsync(
                configuration.GetValue<string>("SeltavanConfiguration:ConnectionString")!,
                target.Sql ?? String.Empty, target.Parameter,
                30, cancellationToken);
            // Checked after the read so that a cancellation surfaces as an exception instead of
            // being reported as position-unavailable.
            cancellationToken.ThrowIfCancellationRequested();
            // A failed read is reported as unavailable, which is kept apart from a successful read
            // that finds no row.
            if (result.Exception != null || result.Data == null)
            {
                return new LocateGridRowResponse { Reason = "position-unavailable" };
            }
            // No row means the object is not part of the view's result, so the answer is a
            // definite not-found.
            if (result.Data.Count == 0)
            {
                return new LocateGridRowResponse { Found = false };
            }
            var row = result.Data[0];
            List<LocateGridGroupPathEntry> path = new();
            // The columns are read by level index, so groups [Status, Owner] read GROUP_0 and
            // GROUP_1. With an empty group list the loop is skipped and Found is returned with an
            // empty path.
            for (int i = 0; i < groups.Count; i++)
            {
                // A blank member or a missing GROUP_i column makes the whole path unusable, so
                // nothing partial is returned.
                if (String.IsNullOrWhiteSpace(groups[i].Member) ||
                    !row.TryGetValue("GROUP_" + i, out object? value))
                {
                    return new LocateGridRowResponse { Reason = "position-unavailable" };
                }
                path.Add(LocateGridGroupPathValue.Create(groups[i].Member, value));
            }
            return new LocateGridRowResponse
            {
                Found = true,
                GroupPath = path
            };
        }
        /// <summary>
        /// Asks the database for the target's position and uses the ROW_POSITION value of the first
        /// row unchanged as the zero-based index that CreatePositionResponse expects.
        /// </summary>
        private static async Task<LocateGridRowResponse> LocateSqlPagedRowAsync(
        IConfiguration configuration,
        SqlViewBuilder builder,
        int classId,
        int objectId,
        int pageSize,
        CancellationToken cancellationToken)
        {
            var target = builder.BuildPositionQuery(classId, objectId);
            var result = await ConnectionManager.ReadDictionaryAsync(
                configuration.GetValue<string>("SeltavanConfiguration:ConnectionString")!,
                target.Sql ?? String.Empty, target.Parameter,
                30, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (result.Exception != null || result.Data == null)
            {
                return new LocateGridRowResponse { Reason = "position-unavailable" };
            }
            // No row, no ROW_POSITION column, or a value that does not parse as an int all give
            // -1, which CreatePositionResponse turns into Found = false.
            int sqlPosition = result.Data.Count == 0 ||
                !result.Data[0].TryGetValue("ROW_POSITION", out object? value) ||
                !int.TryParse(value?.ToString(), out int parsedPosition)
                ? -1 : parsedPosition;
            return CreatePositionResponse(sqlPosition, pageSize);
        }
        /// <summary>
        /// Runs the view's data query and returns the whole result set. Unlike the locate methods,
        /// any failure here throws instead of returning a Reason.
        /// </summary>
        private static async Task<DataResult> ReadFlatRowsAsync(
        IConfiguration configuration,
        SqlViewBuilder builder,
        CancellationToken cancellationToken)
        {
            // Only the first DataQuery entry from Build() is used. Any other build types in the
            // list are ignored here.
            var target = builder.Build().FirstOrDefault(item =>
                item.BuildType == SqlBuildType.DataQuery);
            if (target?.Sql == null)
            {
                throw new InvalidOperationException("The current Grid view did not produce a data query.");
            }
            var result = await ConnectionManager.ReadDictionaryAsync(
                configuration.GetValue<string>("SeltavanConfiguration:ConnectionString")!,
                target.Sql, target.Parameter,
                30, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (result.Exception != null || result.Data == null || result.Columns == null)
            {
                throw new InvalidOperationException(
                    "The current Grid view could not be materialized for row positioning.");
            }
            return result;
        }
        /// <summary>
        /// Fallback when the position cannot be computed in SQL: it loads every row, lets the
        /// builder sort them, and finds the target's index in the sorted order.
        /// </summary>
        private static async Task<LocateGridRowResponse> LocateMaterializedRowAsync(
        IConfiguration configuration,
        SqlViewBuilder builder,
        int classId,
        int objectId,
        int pageSize,
        CancellationToken cancellationToken)
        {
            var result = await ReadFlatRowsAsync(
                configuration, builder, cancellationToken);
            // Stays -1 if SortItems never invokes the callback, in which case the response is
            // not-found.
            int rowIndex = -1;
            builder.SortItems(result, true, orderedRows =>
                rowIndex = FindRowIndex(orderedRows, classId, objectId));
            return CreatePositionResponse(rowIndex, pageSize);
        }
        /// <summary>
        /// Linear scan that returns the first row whose CLASS_ID and OBJECT_ID match. The values
        /// are compared through their string form, so a row with a missing key or a value whose
        /// text is not a plain integer never matches.
        /// </summary>
        private static int FindRowIndex(
            IReadOnlyList<Dictionary<string, object?>> rows,
            int classId,
            int objectId)
        {
            for (int index = 0; index < rows.Count; index++)
            {
                if (rows[index].TryGetValue("CLASS_ID", out object? classValue) &&
                    rows[index].TryGetValue("OBJECT_ID", out object? objectValue) &&
                    int.TryParse(classValue?.ToString(), out int rowClassId) &&
                    int.TryParse(objectValue?.ToString(), out int rowObjectId) &&
                    rowClassId == classId && rowObjectId == objectId)
                {
                    return index;
                }
            }
            return -1;
        }
        /// <summary>
        /// Turns a zero-based index into a one-based page, for example rowIndex 45 with pageSize 20
        /// gives 45 / 20 + 1 = 3. A pageSize of 0 or less leaves Page null, and a negative index
        /// yields Found = false with no Reason.
        /// </summary>
        private static LocateGridRowResponse CreatePositionResponse(
            int rowIndex, int pageSize)
        {
            if (rowIndex < 0)
            {
                return new LocateGridRowResponse { Found = false };
            }
            return new LocateGridRowResponse
            {
                Found = true,
                RowIndex = rowIndex,
                Page = pageSize > 0 ? rowIndex / pageSize + 1 : null
            };
        }
        /// <summary>
        /// Walks the group tree depth first and replaces DBNull.Value keys with null in place, so
        /// consumers see a plain null group key. Items that are not AggregateFunctionsGroup are
        /// leaf rows and are skipped.
        /// </summary>
        internal static void NormalizeGroupKeysForTransport(
            IEnumerable<AggregateFunctionsGroup>? groups)
        {
            if (groups == null)
            {
                return;
            }
            foreach (var group in groups)
            {
                if (ReferenceEquals(group.Key, DBNull.Value))
                {
                    group.Key = null;
                }
                NormalizeGroupKeysForTransport(group.Items?.OfType<AggregateFunctionsGroup>());
            }
        }
        /// <summary>
        /// Reads all view definitions joined to their owner and matches each one to a settings row
        /// by name. It returns null instead of an empty list when no view qualifies. Database
        /// errors propagate, and the finally block still closes the connection.
        /// </summary>
        public static GetViewsResponse GetAllViews(string token, StaticSeltavanResourcesService seltavanResources, IConfiguration configuration, bool getViewData, ref string sError)
        {
            IDbConnection? connection = null;
            ArrayList allViews = new ArrayList();
            ArrayList allSettings = new ArrayList();
            try
            {
                connection = ConnectionManager.CreateConnection(configuration.GetValue<string>("SeltavanConfiguration:ConnectionString") ?? string.Empty);
                Provider provider = ConnectionManager.GetProvider();
                // The inner join with USERS drops any view whose USER_ID has no matching user, and
                // the alias puts the user's LOGIN into the USER_ID column.
                string querystring = "SELECT V.\"VIEW_ID\", V.\"VIEW_NAME\", V.\"DESCRIPTION\", V.\"VIEW_TYPE\", V.\"ICON\", U.\"LOGIN\" \"USER_ID\", V.\"PUBLIC\", V.\"DIRECTION\", V.\"QUERY_NAME\", V.\"CLASS_ID\", V.\"LOCKED\", V.\"USE_SORT_ORDER\", V.\"GO_HIGHLIGHT\", V.\"DSPLOCKED\", V.\"QUERY\", V.\"QUERY_DESIGN\" FROM \"GO_VIEW_DEFINITION\" V, \"USERS\" U WHERE U.\"OBJECT_ID\" = V.\"USER_ID\"";
                // Without view data, the QUERY and QUERY_DESIGN blob columns are left out, so the
                // later ContainsKey checks skip those properties.
                if (getViewData == false)
                {
                    querystring = "SELECT V.\"VIEW_ID\", V.\"VIEW_NAME\", V.\"DESCRIPTION\", V.\"VIEW_TYPE\", V.\"ICON\", U.\"LOGIN\" \"USER_ID\", V.\"PUBLIC\", V.\"DIRECTION\", V.\"QUERY_NAME\", V.\"CLASS_ID\", V.\"LOCKED\", V.\"USE_SORT_ORDER\", V.\"GO_HIGHLIGHT\", V.\"DSPLOCKED\" FROM \"GO_VIEW_DEFINITION\" V, \"USERS\" U WHERE U.\"OBJECT_ID\" = V.\"USER_ID\"";
                }
                allViews = ConnectionManager.ReadCollection(connection, provider, querystring);
                // Settings come from the TN_ tables, not from GO_VIEW_DEFINITION, and they are
                // tied to a view only by name (GO_BEZEICHNUNG) in the loop below.
                querystring = "select S.* FROM \"TN_USER_SETTINGS\" S, \"TN_VIEW_DEFINITION\" C WHERE S.OBJECT_ID = C.OBJECT_ID";
                allSettings = ConnectionManager.ReadCollection(connection, provider, querystring);
            }
            finally
            {
                if (connection != null)
                {
                    connection.Close();
                }

                connection?.Dispose();
            }
            //Create ViewList just with the properties required 
            var views = new List<View>();
            for (int i = 0; i < allViews!.Count; i++)
            {
                var record = (Hashtable)allViews[i]!;
                // Records without a name or id are skipped entirely. int.Parse below throws if
                // VIEW_ID is not numeric.
                if (record.ContainsKey("VIEW_NAME") && record.ContainsKey("VIEW_ID"))
                {
                    Hashtable? setting = null;
                    string? viewName = record["VIEW_NAME"]?.ToString();
                    View view = new View();
                    view.Id = int.Parse(record["VIEW_ID"]?.ToString()!);
                    view.ViewName = viewName;
                    if (record.ContainsKey("QUERY"))
                    {
                        view.QueryData = (byte[])record["QUERY"]!;
                    }

                    if (record.ContainsKey("QUERY_DESIGN"))
                    {
                        view.QueryDesign = (byte[])record["QUERY_DESIGN"]!;
                    }

                    // Nested scan over all settings for each view. The first settings row whose
                    // GO_BEZEICHNUNG equals the view name is kept.
                    for (int j = 0; j < allSettings!.Count; j++)
                    {
                        setting = (Hashtable)allSettings[j]!;
                        if (setting.ContainsKey("GO_BEZEICHNUNG"))
                        {
                            if (setting["GO_BEZEICHNUNG"]?.ToString() == viewName)
                            {
                                break;
                            }
                        }
                        // Clearing at the end of each non-matching pass makes setting null after
                        // the loop when no row matched, so the date checks below are skipped.
                        setting = null;
                    }
                    if (setting != null && setting.ContainsKey("CREATION_DATE"))
                    {
                        view.Created = (DateTime?)setting["CREATION_DATE"];
                    }

                    if (setting != null && setting.ContainsKey("MODIFICATION_DATE"))
                    {
                        view.Modified = (DateTime?)(setting["MODIFICATION_DATE"] ?? null);
                    }

                    // Only the exact text "1" counts as true, and a missing column also gives
                    // false.
                    if (record.ContainsKey("GO_HIGHLIGHT"))
                    {
                        if (record["GO_HIGHLIGHT"]?.ToString() == "1")
                        {
                            view.Highlight = true;
                        }
                        else
                        {
                            view.Highlight = false;
                        }
                    }
                    else
                    {
                        view.Highlight = false;
                    }

                    if (record.ContainsKey("PUBLIC"))
                    {
                        if (record["PUBLIC"]?.ToString() == "1")
                        {
                            view.IsPublic = true;
                        }
                        else
                        {
                            view.IsPublic = false;
                        }
                    }
                    else
                    {
                        view.IsPublic = false;//per default these view are user views
                    }

                    if (record.ContainsKey("USER_ID"))
                    {
                        // Holds the owner's login name because of the column alias in the query,
                        // not the numeric user id.
                        view.Owner = record["USER_ID"]?.ToString();
                    }
                    else
                    {
                        view.IsPublic = false;//per default these view are user views
                    }

                    // Views whose name is empty or begins with "$" are kept out of the result.
                    if (!string.IsNullOrEmpty(view.ViewName) && !view.ViewName.StartsWith("$"))
                    {
                        views.Add(view);
                    }
                }
            }
            // An empty result is reported as null, so callers must handle a null Views list.
            if (views != null && views.Count == 0)
            {
                views = null;
            }

            return new GetViewsResponse()
            {
                Views = views
            };
        }
        /// <summary>
        /// Returns link metadata for a class pair through EnsureLinkMetadataScope, supplying a
        /// factory that fetches from the XML bridge. Any bridge error text is copied into sError
        /// afterwards, because a ref parameter cannot be captured inside the lambda.
        /// </summary>
        internal static LinkMetadataCapture GetPossibleLinks(
            log4net.ILog logger,
            StaticSeltavanResourcesService seltavanResources,
            IConfiguration configuration,
            string token,
            int parentId,
            int childId,
            ref string sError,
            bool showRecycled = false)
        {
            string bridgeError = string.Empty;
            // Mode and scope are used only as log labels: parentId 0 gives "global", parentId 5
            // with childId 0 gives "parent", and 5 with 7 gives "pair".
            string cacheMode = showRecycled ? "recycled" : "normal";
            string cacheScope = parentId <= 0
                ? "global"
                : childId <= 0 ? "parent" : "pair";
            var capture = seltavanResources.EnsureLinkMetadataScope(
                parentId, childId, showRecycled, _ =>
            {
                string requestXml = CreatePossibleLinksRequestXml(
                    parentId, childId, showRecycled);
                string responseXml;
                var bridgeTimer = Stopwatch.StartNew();
                try
                {
                    // A transport exception is logged with its timing and then rethrown. Unlike a
                    // parse failure below, it is not turned into a null result.
                    responseXml = ClientCom.HandleXMLDocument(
                        LogManager.GetLogger("HandleXMLDocument"), configuration, requestXml,
                        "APIKEY", " /DUMMY",
                        string.Empty, "FALSE", ref bridgeError,
                        30);
                }
                catch (Exception exception)
                {
                    bridgeTimer.Stop();
                    seltavanResources.LinkMetadataLogger.LogWarning(
                        "LinkMetadata.Fetch.Bridge {operation} {phase} {mode} {scope} {parentClassId} {childClassId} {bridgeMs} {outcome} {errorType} {errorCategory}",
                        "coldFetch", "bridge", cacheMode, cacheScope, parentId, childId,
                        bridgeTimer.ElapsedMilliseconds, "failed", exception.GetType().Name,
                        "bridgeTransport");
                    throw;
                }
                finally
                {
                    bridgeTimer.Stop();
                }
                seltavanResources.LinkMetadataLogger.LogInformation(
                    "LinkMetadata.Fetch.Bridge {operation} {phase} {mode} {scope} {parentClassId} {childClassId} {bridgeMs} {outcome}",
                    "coldFetch", "bridge", cacheMode, cacheScope, parentId, childId,
                    bridgeTimer.ElapsedMilliseconds, "returned");
                var parseTimer = Stopwatch.StartNew();
                try
                {
                    // A non-empty bridgeError makes the parser throw, so a bridge-reported error
                    // ends in the catch below and returns null.
                    var links = ParsePossibleLinksResponse(
                        responseXml, !string.IsNullOrWhiteSpace(bridgeError));
                    parseTimer.Stop();
                    seltavanResources.LinkMetadataLogger.LogInformation(
                        "LinkMetadata.Fetch.Parse {operation} {phase} {mode} {scope} {parentClassId} {childClassId} {parseMs} {outcome} {entryCount}",
                        "coldFetch", "parse", cacheMode, cacheScope, parentId, childId,
                        parseTimer.ElapsedMilliseconds,
                        links.Count == 0 ? "empty" : "complete", links.Count);
                    if (links.Count == 0 && logger.IsInfoEnabled)
                    {
                        logger.Info(
                            "GetPossibleLinks: valid response without link pairs " +
                            $"for parentId={parentId}, childId={childId} - cached as empty.");
                    }
                    // A valid reply with no pairs returns an empty list, which is distinct from
                    // the null returned on failure.
                    return links;
                }
                catch (Exception exception)
                {
                    parseTimer.Stop();
                    seltavanResources.LinkMetadataLogger.LogWarning(
                        "LinkMetadata.Fetch.Parse {operation} {phase} {mode} {scope} {parentClassId} {childClassId} {parseMs} {outcome} {errorType} {errorCategory}",
                        "coldFetch", "parse", cacheMode, cacheScope, parentId, childId,
                        parseTimer.ElapsedMilliseconds, "failed", exception.GetType().Name,
                        "bridgeParse");
                    seltavanResources.LinkMetadataLogger.LogWarning(
                        "LinkMetadata.Exception.Suppressed {operation} {phase} {swallowed} {errorType} {errorCategory} {outcome}",
                        "coldFetch", "parse", true, exception.GetType().Name,
                        "bridgeParse", "retryable");
                    if (logger.IsErrorEnabled)
                    {
                        logger.Error(
                            "GetPossibleLinks: bridge fetch/parse failed " +
                            $"for parentId={parentId}, childId={childId} - not cached, will be retried.",
                            exception);
                    }
                    // Every parse or validation failure ends here, both the FormatException from
                    // the helpers and anything else, and the factory yields null.
                    return null;
                }
            });
            // bridgeError is set only if the factory actually ran and the bridge reported
            // something. Otherwise sError is left untouched.
            if (!String.IsNullOrWhiteSpace(bridgeError))
            {
                sError = bridgeError;
            }
            return capture;
        }
        /// <summary>
        /// Builds the request by hand from integers, so no escaping is needed. For example, (12, 0,
        /// true) gives &lt;POSSIBLELINKS parentId="12"
        /// ShowRecycled="TRUE"&gt;&lt;/POSSIBLELINKS&gt; after the declaration. parentId is always
        /// written, and childId only when it is positive.
        /// </summary>
        internal static string CreatePossibleLinksRequestXml(
            int parentId, int childId, bool showRecycled)
        {
            var request = new StringBuilder();
            request.Append(@"<?xml version=""1.0"" encoding=""iso-8859-1"" ?>");
            request.Append(@"<POSSIBLELINKS parentId=""");
            request.Append(parentId);
            request.Append('"');
            if (childId > 0)
            {
                request.Append(@" childId=""");
                request.Append(childId);
                request.Append('"');
            }
            if (showRecycled)
            {
                request.Append(@" ShowRecycled=""TRUE""");
            }
            request.Append("></POSSIBLELINKS>");
            return request.ToString();
        }
        /// <summary>
        /// True only when a non-blank view name is given, the view query is requested, and the
        /// direction is anything but Plain. A null request throws ArgumentNullException.
        /// </summary>
        internal static bool UsesOrdinaryNamedViewQuery(
            GetViewQueryRequest viewQueryRequest)
        {
            ArgumentNullException.ThrowIfNull(viewQueryRequest);
            return !String.IsNullOrWhiteSpace(viewQueryRequest.ViewName) &&
                viewQueryRequest.GetViewQuery &&
                viewQueryRequest.Direction != LinkViewDirection.Plain;
        }
        /// <summary>
        /// Parses a &lt;LINKS&gt;&lt;LINK ClassId&gt;&lt;CHILD ClassId
        /// LinkClassId&gt;payload&lt;/CHILD&gt;&lt;/LINK&gt;&lt;/LINKS&gt; reply into one
        /// LinkedClass per CHILD. Any unexpected node, a non-positive id, or a bad payload aborts
        /// the whole parse with a FormatException.
        /// </summary>
        internal static IReadOnlyList<LinkedClass> ParsePossibleLinksResponse(
            string responseXml, bool hasBridgeError)
        {
            if (hasBridgeError || string.IsNullOrWhiteSpace(responseXml))
            {
                throw InvalidPossibleLinksResponse();
            }
            var document = LoadPossibleLinksXml(responseXml);
            var root = document.DocumentElement;
            if (!IsExpectedElement(root, "LINKS"))
            {
                throw InvalidPossibleLinksResponse();
            }
            var links = new List<LinkedClass>();
            // Blank text nodes are kept by the reader settings, so they are skipped explicitly
            // here. Comments or other elements fail the check that follows.
            foreach (XmlNode linkNode in root!.ChildNodes)
            {
                if (IsWhitespaceNode(linkNode))
                {
                    continue;
                }
                if (!IsExpectedElement(linkNode, "LINK"))
                {
                    throw InvalidPossibleLinksResponse();
                }
                var linkElement = (XmlElement)linkNode;
                // The LINK's ClassId becomes ParentId for every CHILD inside it, and a LINK with
                // no children adds nothing.
                int parentId = ReadPositiveAttribute(linkElement, "ClassId");
                foreach (XmlNode childNode in linkElement.ChildNodes)
                {
                    if (IsWhitespaceNode(childNode))
                    {
                        continue;
                    }
                    if (!IsExpectedElement(childNode, "CHILD"))
                    {
                        throw InvalidPossibleLinksResponse();
                    }
                    var childElement = (XmlElement)childNode;
                    int childId = ReadPositiveAttribute(childElement, "ClassId");
                    int linkId = ReadPositiveAttribute(childElement, "LinkClassId");
                    // Only direct text and CDATA are allowed, so a nested element or comment
                    // inside CHILD fails the parse.
                    string linkView = ReadDirectText(childElement);
                    if (string.IsNullOrWhiteSpace(linkView))
                    {
                        throw InvalidPossibleLinksResponse();
                    }
                    // Validates the payload but stores the original encoded text as LinkView, not
                    // the decoded XML.
                    ValidateQuerySqlPayload(linkView);
                    links.Add(new LinkedClass
                    {
                        ParentId = parentId,
                        ChildId = childId,
                        LinkId = linkId,
                        LinkView = linkView
                    });
                }
            }
            return links;
        }
        /// <summary>
        /// Parses with DTDs prohibited and no resolver, so a DOCTYPE or external reference fails to
        /// load. Any XmlException is mapped to the same FormatException the other checks throw.
        /// </summary>
        private static XmlDocument LoadPossibleLinksXml(string xml)
        {
            var readerSettings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreWhitespace = false
            };
            var document = new XmlDocument
            {
                XmlResolver = null
            };
            using StringReader stringReader = new StringReader(xml);
            using XmlReader xmlDocumentReader = XmlReader.Create(stringReader, readerSettings);
            try
            {
                document.Load(xmlDocumentReader);
            }
            catch (XmlException)
            {
                throw InvalidPossibleLinksResponse();
            }
            return document;
        }
        /// <summary>
        /// A missing attribute reads as an empty string and fails TryParse, so absent, "abc", "0"
        /// and "-3" all throw.
        /// </summary>
        private static int ReadPositiveAttribute(XmlElement element, string attributeName)
        {
            if (!int.TryParse(element.GetAttribute(attributeName), out int value) || value <= 0)
            {
                throw InvalidPossibleLinksResponse();
            }
            return value;
        }
        /// <summary>
        /// Joins all text-like children, so "a" followed by a CDATA "b" gives "ab". Any other node
        /// type throws.
        /// </summary>
        private static string ReadDirectText(XmlElement element)
        {
            var text = new StringBuilder();
            foreach (XmlNode child in element.ChildNodes)
            {
                switch (child.NodeType)
                {
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                    case XmlNodeType.Whitespace:
                    case XmlNodeType.SignificantWhitespace:
                        text.Append(child.Value);
                        break;
                    default:
                        throw InvalidPossibleLinksResponse();
                }
            }
            return text.ToString();
        }
        /// <summary>
        /// Checks that a link payload is Base64 of strict UTF-8 XML whose QUERYSQL root holds
        /// exactly one QUERY and one SQL element and nothing else. It returns nothing and throws
        /// FormatException on any deviation.
        /// </summary>
        internal static void ValidateQuerySqlPayload(string payload)
        {
            byte[] decoded;
            try
            {
                decoded = Convert.FromBase64String(payload);
            }
            catch (FormatException)
            {
                throw InvalidPossibleLinksResponse();
            }
            string xml;
            try
            {
                // throwOnInvalidBytes makes malformed byte sequences raise instead of being
                // replaced silently, so they are rejected.
                xml = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false,
                    throwOnInvalidBytes: true)
                    .GetString(decoded);
            }
            catch (DecoderFallbackException)
            {
                throw InvalidPossibleLinksResponse();
            }
            var document = LoadPossibleLinksXml(xml);
            var root = document.DocumentElement;
            if (!IsExpectedElement(root, "QUERYSQL"))
            {
                throw InvalidPossibleLinksResponse();
            }
            int queryCount = 0, sqlCount = 0;
            foreach (XmlNode child in root!.ChildNodes)
            {
                if (IsWhitespaceNode(child))
                {
                    continue;
                }
                // Child elements must have no namespace. A comment or processing instruction is
                // not an XmlElement and is rejected.
                if (child is not XmlElement element || !String.IsNullOrEmpty(element.NamespaceURI))
                {
                    throw InvalidPossibleLinksResponse();
                }
                if (element.Name == "QUERY")
                {
                    queryCount++;
                }
                else if (element.Name == "SQL")
                {
                    sqlCount++;
                }
                else
                {
                    throw InvalidPossibleLinksResponse();
                }
            }
            // Both zero and duplicates are rejected, for example two SQL elements or a missing
            // QUERY.
            if (queryCount != 1 || sqlCount != 1)
            {
                throw InvalidPossibleLinksResponse();
            }
        }
        /// <summary>
        /// True for text, CDATA or whitespace nodes whose value is empty or blank. The &amp;&amp;
        /// applies after the whole node-type pattern, so a CDATA holding only spaces also counts as
        /// whitespace.
        /// </summary>
        private static bool IsWhitespaceNode(XmlNode node)
        {
            return node.NodeType is XmlNodeType.Text or XmlNodeType.CDATA or
                XmlNodeType.Whitespace or XmlNodeType.SignificantWhitespace &&
                String.IsNullOrWhiteSpace(node.Value);
        }
        /// <summary>
        /// A null node, such as a missing document element, returns false. The name is compared
        /// including any prefix, and the namespace must be empty.
        /// </summary>
        private static bool IsExpectedElement(XmlNode? node, string name)
        {
            return node is XmlElement element && element.Name == name &&
                String.IsNullOrEmpty(element.NamespaceURI);
        }
        /// <summary>
        /// Returns the exception instead of throwing it, so callers write throw
        /// InvalidPossibleLinksResponse() and every parse failure carries the same message.
        /// </summary>
        private static FormatException InvalidPossibleLinksResponse()
        {
            return new FormatException("Invalid POSSIBLELINKS response.");
        }
    }
}
