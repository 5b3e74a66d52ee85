/*
 * Accepts a grid runtime context sent as an XML envelope holding base64 UTF-8 JSON, fingerprints
 * it, finds the root class of a generated grid query, and checks a view's link identity against
 * class metadata and database rights. Parent-direction links are checked against the hierarchy's
 * tree table, which lists the parent classes of one object, and each parent class must pass a
 * rights check. Other directions are checked by matching link combinations across the hierarchy
 * lines of both classes. Database work goes through a freshCommand factory that creates each
 * command on one shared connection with the common timeout.
 */
using System.Data;
using System.Globalization;
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using System.Xml;
using Microsoft.Extensions.Configuration;
using Telerik.DataSource;
using PririDex.Common.DisplaySettings;
using PririDex.Common.DisplaySettings.Bridge;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Infrastructure;
using PririDex.Server.WebApi.Services;

namespace PririDex.Server.WebApi.Communication;

internal static partial class ViewDialogService
{
    /// <summary>
    /// Every rejection returns null instead of throwing: a blank or overlong wire, a wrong
    /// envelope, bad base64, an empty or oversized payload, invalid UTF-8, failing JSON, or fields
    /// out of range. Exception types other than the five listed in the catch still propagate.
    /// </summary>
    internal static ViewDialogPreparedGridRuntimeContext? ParseGridRuntimeContext(string? wire)
    {
        try
        {
            // The length check runs before any parsing, and MaxCharactersInDocument repeats the
            // same bound inside the reader.
            if (string.IsNullOrWhiteSpace(wire) || wire.Length > MaximumPreparedEnvelopeCharacters)
            {
                return null;
            }

            // With DTDs prohibited and no resolver, no entity is expanded and nothing outside the
            // string is fetched. Ignoring comments and whitespace keeps them out of the child-node
            // check below.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreComments = true,
                IgnoreWhitespace = true,
                MaxCharactersInDocument = MaximumPreparedEnvelopeCharacters
            };
            var document = new XmlDocument { XmlResolver = null };
            using var text = new StringReader(wire);
            using var reader = XmlReader.Create(text, settings);
            document.Load(reader);
            var root = document.DocumentElement;
            // The envelope must be exactly one bare element with only text inside. Any child
            // element or CDATA section fails the NodeType test, so InnerText is exactly the base64
            // text.
            if (root == null || root.Name != "VIEWDIALOGGRIDCONTEXTV1" ||
                root.NamespaceURI.Length != 0 || root.HasAttributes ||
                root.ChildNodes.OfType<XmlNode>().Any(node =>
                    node.NodeType != XmlNodeType.Text && node.NodeType != XmlNodeType.Whitespace))
            {
                return null;
            }

            // Convert.FromBase64String throws FormatException on invalid characters or padding,
            // and the catch below turns that into null.
            byte[] payload = Convert.FromBase64String(root.InnerText);
            if (payload.Length == 0 || payload.Length > MaximumPreparedPayloadBytes)
            {
                return null;
            }
            // UTF8Encoding(false, true) throws DecoderFallbackException on invalid byte sequences
            // instead of substituting replacement characters. A JSON literal null deserializes to
            // null and fails the pattern below.
            var context = JsonSerializer.Deserialize<ViewDialogPreparedGridRuntimeContext>(
                new UTF8Encoding(false, true).GetString(payload));
            // A null string cannot match a Length pattern, so every string must be present.
            // ViewKeyName must be 1 to 512 characters, ViewName 1 to 255, and ViewQuery 1 up to
            // the payload byte limit. IsMobile is not constrained.
            return context is { ViewKeyName.Length: > 0 and <= 512,
                ViewName.Length: > 0 and <= 255, ViewQuery.Length: > 0 and <= MaximumPreparedPayloadBytes }
                ? context
                : null;
        }
        catch (Exception exception) when (exception is XmlException or FormatException or
            DecoderFallbackException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// The fingerprint covers the four fields, in this order, under the record name
    /// "grid/runtime-context". Renaming a field or reordering the fields changes every fingerprint,
    /// so previously retained values stop matching.
    /// </summary>
    internal static string ComputeGridRuntimeContextFingerprint(
        ViewDialogPreparedGridRuntimeContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        return ViewDialogFingerprint.Compute([
            new ViewDialogSnapshotRecord("grid/runtime-context", true, [
                new ViewDialogSnapshotRow([
                    new ViewDialogSnapshotField("ViewKeyName", context.ViewKeyName),
                    new ViewDialogSnapshotField("ViewName", context.ViewName),
                    new ViewDialogSnapshotField("ViewQuery", context.ViewQuery),
                    new ViewDialogSnapshotField("IsMobile", context.IsMobile)
                ])
            ])
        ]);
    }

    internal static bool HasMatchingGridRuntimeContextFingerprint(
        string? retainedFingerprint, ViewDialogPreparedGridRuntimeContext? currentContext)
    {
        // A null context gives a null fingerprint, and string.Equals treats two nulls as equal. A
        // missing retained value therefore matches only a missing context.
        var currentFingerprint = currentContext is null
            ? null : ComputeGridRuntimeContextFingerprint(currentContext);
        return string.Equals(retainedFingerprint, currentFingerprint, StringComparison.Ordinal);
    }

    /// <summary>
    /// Three sources are tried in order. The first is a single distinct primary ResultClasses id.
    /// Next comes the first ClassIndices element with an ID attribute. Last is a positional pick
    /// among ResultClasses. The id found must be positive and known to classManager.
    /// </summary>
    internal static int ReadGeneratedGridRootClassId(string queryXml, ClassManager classManager)
    {
        try
        {
            var document = new XmlDocument { XmlResolver = null };
            using var text = new StringReader(queryXml);
            using var reader = XmlReader.Create(text, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersInDocument = 1024 * 1024
            });
            document.Load(reader);
            // Generated queries identify the result class in ResultClasses. The class-index element
            // names only the tree family and should never take precedence over that result root.
            var resultClassIds = document.SelectNodes("/root/ResultClasses/CLASS[@ISPRIMARY='TRUE']")!
                .Cast<XmlNode>()
                .Select(node => node.Attributes?["CLASS_ID"]?.Value)
                .Select(value => int.TryParse(
                    value, NumberStyles.None, CultureInfo.InvariantCulture, out int id) ? id : 0)
                .Where(id => id > 0)
                .Distinct()
                .ToList();
            int classId = resultClassIds.Count == 1 ? resultClassIds[0] : 0;
            if (classId == 0)
            {
                // The ClassIndices fallback is used only when it has at least one element carrying
                // an ID. A failed parse leaves classId at 0, and that ends in the request
                // exception below.
                var indices = document.SelectNodes("/root/ClassIndices/*[@ID]");
                if (indices is { Count: > 0 })
                {
                    int.TryParse(indices[0]?.Attributes?["ID"]?.Value,
                        NumberStyles.None, CultureInfo.InvariantCulture, out classId);
                }
                else
                {
                    var resultClasses = document.SelectNodes("/root/ResultClasses/CLASS");
                    // With exactly two CLASS elements and none primary, the second is chosen. For
                    // example, ids 7 then 9 give 9. With any other count, the first element is
                    // used.
                    int selectedIndex = resultClasses is { Count: 2 } ? 1 : 0;
                    if (resultClasses is { Count: > 0 })
                    {
                        int.TryParse(resultClasses[selectedIndex]?.Attributes?["CLASS_ID"]?.Value,
                            NumberStyles.None, CultureInfo.InvariantCulture, out classId);
                    }
                }
            }
            // The local InvalidOperationException is caught just below, together with XML and
            // argument errors, so every failure reaches callers as the same "grid-view-invalid"
            // request exception.
            if (classId <= 0 || classManager.GetClass(classId) == null)
            {
                throw new InvalidOperationException();
            }
            return classId;
        }
        catch (Exception exception) when (exception is XmlException or
            InvalidOperationException or ArgumentException)
        {
            throw new ViewDialogRequestException(
                "grid-view-invalid", "The generated Grid query has no valid root class.");
        }
    }

    /// <summary>
    /// The root class must exist. With no link parent, nothing more is checked. Otherwise both
    /// classes must exist. The parent direction then requires one shared hierarchy family, and any
    /// other direction requires a matching grid link combination.
    /// </summary>
    internal static void ValidateGridResolutionClass(
        ClassManager classManager, int rootClassId, ViewDialogViewIdentity identity)
    {
        if (classManager.GetClass(rootClassId) == null)
        {
            throw new ViewDialogRequestException("view-identity-invalid", "The Grid root class is unavailable.");
        }
        if (identity.LinkParentClassId == null)
        {
            return;
        }

        var parent = classManager.GetClass(identity.LinkParentClassId.Value);
        var child = classManager.GetClass(identity.LinkChildClassId!.Value);
        if (parent == null || child == null || !(identity.LinkDirection == LinkViewDirection.Parent
            ? IsHierarchicalParentCombination(parent, child)
            : IsGridLinkCombination(classManager, parent, child)))
        {
            throw new ViewDialogRequestException(
                "view-identity-invalid", "The Grid resolution class is outside the active view.");
        }
    }

    internal static bool IsHierarchicalParentCombination(Class source, Class result)
    {
        // The family is the SuperClassId when it is positive, otherwise the class's own id. Class
        // 40 with super 10 and class 10 with no super are both family 10, so they match.
        int sourceHierarchyFamily = source.SuperClassId > 0 ? source.SuperClassId : source.Id;
        int resultHierarchyFamily = result.SuperClassId > 0 ? result.SuperClassId : result.Id;
        return sourceHierarchyFamily == resultHierarchyFamily;
    }

    internal static IReadOnlyList<PossibleLinkIds> ReadAuthorizedHierarchicalParentLinks(
        IConfiguration configuration, StaticSeltavanResourcesService resources,
        int userId, int sourceClassId, int objectId)
    {
        string connectionString = RequireViewDialogConnectionString(configuration);
        // The connection is disposed when this method returns. That is safe because the private
        // overload returns a fully built list.
        using var connection = ConnectionManager.CreateConnection(connectionString);
        return ReadAuthorizedHierarchicalParentLinks(
            () =>
            {
                var command = connection.CreateCommand();
                command.CommandTimeout = CommandTimeoutSeconds;
                return command;
            }, resources.ClassManager, userId, sourceClassId, objectId);
    }

    /// <summary>
    /// Steps run in a fixed order: shape check, canonical name, accessible view (which yields the
    /// root class), class resolution, and finally the database check that the object has an
    /// accessible parent of the child class.
    /// </summary>
    internal static void ValidateParentLinkQuery(
        IConfiguration configuration, StaticSeltavanResourcesService resources,
        int userId, GetViewQueryRequest request)
    {
        // The pattern `is not > 0` rejects both null and non-positive values, so the later
        // `.Value` reads of these ids are on positive values.
        if (string.IsNullOrWhiteSpace(request.ViewName) || request.LinkParent is not > 0 ||
            request.LinkChild is not > 0 || request.ObjectId is not > 0)
        {
            throw new ViewDialogRequestException(
                "view-identity-invalid", "The parent view identity is invalid.");
        }
        // The name is mapped to its registered link view name first, so both the view check and
        // the identity use the canonical name.
        string canonicalView = ViewSettings.GetRegisteredLinkViewName(request.ViewName);
        string connectionString = RequireViewDialogConnectionString(configuration);
        using var connection = ConnectionManager.CreateConnection(connectionString);
        int rootClassId = ValidateAccessibleView(
            () =>
            {
                var command = connection.CreateCommand();
                command.CommandTimeout = CommandTimeoutSeconds;
                return command;
            }, canonicalView, resources);
        var identity = new ViewDialogViewIdentity
        {
            ViewName = canonicalView,
            LinkParentClassId = request.LinkParent,
            LinkChildClassId = request.LinkChild,
            LinkObjectId = request.ObjectId,
            LinkDirection = LinkViewDirection.Parent
        };
        ValidateGridResolutionClass(resources.ClassManager, rootClassId, identity);
        ValidateParentLinkIdentity(
            () =>
            {
                var command = connection.CreateCommand();
                command.CommandTimeout = CommandTimeoutSeconds;
                return command;
            }, resources.ClassManager, userId, identity);
    }

    private static void ValidateParentLinkIdentity(
        Func<IDbCommand> freshCommand, ClassManager classManager, int userId,
        ViewDialogViewIdentity identity)
    {
        // Only the parent direction needs the tree-table query. Other directions are already
        // covered by the link-combination check in ValidateGridResolutionClass.
        if (identity.LinkDirection != LinkViewDirection.Parent)
        {
            return;
        }

        RequireHierarchicalParentResult(
            ReadAuthorizedHierarchicalParentLinks(
                freshCommand, classManager, userId,
                identity.LinkParentClassId!.Value, identity.LinkObjectId!.Value),
            identity.LinkChildClassId!.Value);
    }

    internal static void RequireHierarchicalParentResult(
        IReadOnlyList<PossibleLinkIds> parents, int resultClassId)
    {
        // An empty list always fails here. That includes the empty results returned for an unknown
        // source class or a missing tree table.
        if (!parents.Any(parent => parent.LinkedClassId == resultClassId &&
            parent.Direction == LinkViewDirection.Parent))
        {
            throw new ViewDialogRequestException(
                "view-identity-invalid",
                "The selected object has no accessible parent in the requested class.");
        }
    }

    /// <summary>
    /// An empty list is returned, not an error, when the source class, the hierarchy class, its
    /// Prefix or TableName, or the tree class is missing. The tree table is named Prefix + "_TREE"
    /// and found by case-insensitive table name. SingleOrDefault throws if two classes share that
    /// table.
    /// </summary>
    private static IReadOnlyList<PossibleLinkIds> ReadAuthorizedHierarchicalParentLinks(
        Func<IDbCommand> freshCommand, ClassManager classManager,
        int userId, int sourceClassId, int objectId)
    {
        var sourceClass = classManager.GetClass(sourceClassId);
        if (sourceClass == null)
        {
            return Array.Empty<PossibleLinkIds>();
        }
        int hierarchyFamilyId = sourceClass.SuperClassId > 0
            ? sourceClass.SuperClassId : sourceClass.Id;
        var hierarchyClass = classManager.GetClass(hierarchyFamilyId);
        if (hierarchyClass == null || string.IsNullOrWhiteSpace(hierarchyClass.Prefix) ||
            string.IsNullOrWhiteSpace(hierarchyClass.TableName))
        {
            return Array.Empty<PossibleLinkIds>();
        }

        string treeTable = hierarchyClass.Prefix + "_TREE";
        var treeClass = classManager.AllClasses.SingleOrDefault(candidate =>
            string.Equals(candidate.TableName, treeTable, StringComparison.OrdinalIgnoreCase));
        if (treeClass == null)
        {
            return Array.Empty<PossibleLinkIds>();
        }
        // Any exception from this rights check on the source and tree classes propagates. The
        // per-parent check further down skips only the "class-not-accessible" case.
        ValidateClassRights(freshCommand, userId, [sourceClass.Id, treeClass.Id]);

        using var command = freshCommand();
        // Recycled filters are added only when the table has a GO_RECYCLED column. A NULL value
        // counts as not recycled.
        string hiddenFilter = hierarchyClass.HasColumn("GO_RECYCLED")
            ? " AND (P.\"GO_RECYCLED\" = 0 OR P.\"GO_RECYCLED\" IS NULL) AND " +
              "(S.\"GO_RECYCLED\" = 0 OR S.\"GO_RECYCLED\" IS NULL)" : string.Empty;
        string linkHiddenFilter = treeClass.HasColumn("GO_RECYCLED")
            ? " AND (T.\"GO_RECYCLED\" = 0 OR T.\"GO_RECYCLED\" IS NULL)" : string.Empty;
        // The query selects tree rows whose son is the requested object of the source class, whose
        // parent row's class equals CLASS_ID1, and whose link class is the tree class. Table names
        // are inserted only after QuoteMetadataIdentifier checks them, and all values are bound as
        // parameters, with @sourceClassId used twice.
        command.CommandText =
            "SELECT DISTINCT T.\"CLASS_ID1\" FROM " + QuoteMetadataIdentifier(treeTable) + " T " +
            "INNER JOIN " + QuoteMetadataIdentifier(hierarchyClass.TableName) +
            " P ON T.\"PAR_OBJECT_ID\" = P.\"OBJECT_ID\" INNER JOIN " +
            QuoteMetadataIdentifier(hierarchyClass.TableName) +
            " S ON T.\"SON_OBJECT_ID\" = S.\"OBJECT_ID\" " +
            "WHERE T.\"SON_OBJECT_ID\" = @objectId AND T.\"CLASS_ID2\" = @sourceClassId " +
            "AND S.\"CLASS_ID\" = @sourceClassId AND P.\"CLASS_ID\" = T.\"CLASS_ID1\" " +
            "AND T.\"CLASS_ID\" = @linkClassId" + hiddenFilter + linkHiddenFilter +
            " ORDER BY T.\"CLASS_ID1\"";
        AddParameter(command, "@objectId", DbType.Int32, objectId);
        AddParameter(command, "@sourceClassId", DbType.Int32, sourceClass.Id);
        AddParameter(command, "@linkClassId", DbType.Int32, treeClass.Id);
        var parentClassIds = new List<int>();
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
            {
                // Convert.ToInt32 accepts whatever numeric type the provider returns for the
                // column, such as decimal or long.
                parentClassIds.Add(Convert.ToInt32(
                    reader.GetValue(0), CultureInfo.InvariantCulture));
            }
        }

        var links = new List<PossibleLinkIds>();
        // Distinct ids are visited in ascending order, so the result is sorted by parent class id.
        // A candidate outside the source's hierarchy family is skipped.
        foreach (int parentClassId in parentClassIds.Distinct().OrderBy(id => id))
        {
            var parentClass = classManager.GetClass(parentClassId);
            if (parentClass == null || !IsHierarchicalParentCombination(sourceClass, parentClass))
            {
                continue;
            }
            try
            {
                // A parent class the user cannot access is silently left out. Any other error code
                // still propagates.
                ValidateClassRights(freshCommand, userId, [parentClass.Id]);
            }
            catch (ViewDialogRequestException exception) when (
                exception.ErrorCode == "class-not-accessible")
            {
                continue;
            }
            links.Add(new PossibleLinkIds
            {
                LinkedClassId = parentClass.Id,
                LinkClassId = treeClass.Id,
                Direction = LinkViewDirection.Parent
            });
        }
        return links;
    }

    private static string QuoteMetadataIdentifier(string identifier)
    {
        // Only ASCII letters, digits and underscores, 1 to 128 characters, are allowed, so no
        // quote can end up inside the identifier. "ABC_TREE" becomes "\"ABC_TREE\"" and "A-B"
        // throws.
        if (identifier.Length is 0 or > 128 || identifier.Any(character => !(
            character is >= 'A' and <= 'Z' or >= 'a' and <= 'z'
            or >= '0' and <= '9' or '_')))
        {
            throw new InvalidOperationException("The hierarchy table identifier is invalid.");
        }
        return "\"" + identifier + "\"";
    }

    private static bool IsGridLinkCombination(
        ClassManager classManager, Class parent, Class child)
    {
        return FindGridLinkCombinations(classManager, parent, child).Any();
    }

    /// <summary>
    /// Each class's identities cover every class on its hierarchy line plus their superclasses. A
    /// link combination from either class matches in either orientation. For example, parent 20
    /// with super 5 and child 30 under hierarchy parent 31 match a link (5, 31).
    /// </summary>
    private static IEnumerable<LinkCombination> FindGridLinkCombinations(
        ClassManager classManager, Class parent, Class child)
    {
        var parentLine = GetGridHierarchyLine(classManager, parent);
        var childLine = GetGridHierarchyLine(classManager, child);
        var parentIds = GetGridClassIdentities(parentLine);
        var childIds = GetGridClassIdentities(childLine);
        return parent.LinkCombinations.Concat(child.LinkCombinations)
            .Where(link =>
                (parentIds.Contains(link.ParentClassId) && childIds.Contains(link.ChildClassId)) ||
                (parentIds.Contains(link.ChildClassId) && childIds.Contains(link.ParentClassId)));
    }

    /// <summary>
    /// Only non-parent links with both ids set produce link class ids; parent-direction identities
    /// always give an empty sequence. The result is lazy, so it is recomputed each time it is
    /// enumerated.
    /// </summary>
    private static IEnumerable<int> GetGridLinkClassIds(
        ClassManager classManager, ViewDialogViewIdentity identity)
    {
        if (identity.LinkParentClassId == null || identity.LinkChildClassId == null ||
            identity.LinkDirection == LinkViewDirection.Parent)
        {
            return [];
        }
        var parent = classManager.GetClass(identity.LinkParentClassId.Value);
        var child = classManager.GetClass(identity.LinkChildClassId.Value);
        if (parent == null || child == null)
        {
            return [];
        }

        return FindGridLinkCombinations(classManager, parent, child)
            .Select(link => link.LinkClassId)
            .Where(linkClassId => linkClassId > 0)
            .Distinct();
    }

    /// <summary>
    /// Walks HierarchyParentClassId upward, stopping at a zero parent or a class that cannot be
    /// found. HashSet.Add returns false for an id already seen, which ends any cycle. Starting at
    /// 30 with parent 31, whose parent is 30, the result is [30, 31].
    /// </summary>
    private static List<Class> GetGridHierarchyLine(ClassManager classManager, Class start)
    {
        var line = new List<Class>(capacity: 1) { start };
        var ancestors = new HashSet<int>(capacity: 1) { start.Id };
        for (Class? current = start;
            current is { HierarchyParentClassId: > 0 } &&
                ancestors.Add(current.HierarchyParentClassId);)
        {
            var parent = classManager.GetClass(current.HierarchyParentClassId);
            if (parent == null)
            {
                break;
            }
            line.Add(parent);
            current = parent;
        }
        return line;
    }

    /// <summary>
    /// Including SuperClassId lets a link defined on a superclass match its subclasses.
    /// </summary>
    private static HashSet<int> GetGridClassIdentities(IEnumerable<Class> line) =>
        line.SelectMany(current => current.SuperClassId > 0
            ? new[] { current.Id, current.SuperClassId }
            : new[] { current.Id }).ToHashSet();

    private static string BuildGridResolutionViewName(
        string canonicalView, ViewDialogViewIdentity identity, ClassManager classManager)
    {
        if (identity.LinkChildClassId == null)
        {
            return canonicalView;
        }
        var childClass = classManager.GetClass(identity.LinkChildClassId.Value)
            ?? throw new ViewDialogRequestException(
                "view-identity-invalid", "The Grid linked class is unavailable.");
        // For example, view "Orders" with child class "Item" resolves to "Orders(LL-Item)". An
        // unknown child class throws instead.
        return canonicalView + "(LL-" + childClass.Name + ")";
    }

    private static string ReadRequiredUserName(Func<IDbCommand> freshCommand, int userId)
    {
        using var command = freshCommand();
        command.CommandText = "SELECT \"LOGIN\" FROM \"USERS\" WHERE \"OBJECT_ID\" = @currentUserId";
        AddParameter(command, "@currentUserId", DbType.Int32, userId);
        object? result = command.ExecuteScalar();
        // NULL, DBNull or a blank login all end in the InvalidOperationException below.
        string? userName = result == null || result == DBNull.Value
            ? null : Convert.ToString(result, CultureInfo.InvariantCulture);
        if (string.IsNullOrWhiteSpace(userName))
        {
            throw new InvalidOperationException("The authenticated Grid user is unavailable.");
        }
        return userName;
    }

    private static string RequireViewDialogConnectionString(IConfiguration configuration)
    {
        // A missing and a blank setting are treated the same and both throw.
        string connectionString = configuration.GetValue<string?>(
            "SeltavanConfiguration:ConnectionString") ?? string.Empty;
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new InvalidOperationException("The view-dialog database connection is not configured.");
        }
        return connectionString;
    }

    private static ViewDialogCapabilities ReadViewDialogCapabilities(
        IConfiguration configuration, string token, bool schemaReady)
    {
        try
        {
            // When this call throws InvalidOperationException, the gate is evaluated with a null
            // response, so schemaReady alone decides. Other exceptions propagate.
            var response = ClientCom.HandleViewDialogDocumentOnce(
                configuration, token, "<GETVIEWDIALOGCAPABILITIESV1 />", CommandTimeoutSeconds);
            return ViewDialogCapabilityGate.Evaluate(response, schemaReady);
        }
        catch (InvalidOperationException)
        {
            return ViewDialogCapabilityGate.Evaluate(null, schemaReady);
        }
    }

    private static void TryRollbackReadTransaction(IDbTransaction transaction)
    {
        try
        {
            // The catch has no filter, so every exception from Rollback is swallowed.
            transaction.Rollback();
        }
        catch
        {
            // A failed rollback of a read transaction must not mask its cause.
        }
    }

    internal static bool ResolveRuntimeNaturalSort(
        IConfiguration configuration, StaticSeltavanResourcesService resources,
        OpenViewAdvancedDtsRequest request)
    {
        var options = ResolveRuntimeGridOptions(
            configuration, resources, request.Token, request.SettingsIdentity, request.ViewKeyName);
        // Natural sort stays on unless the options resolve and set it explicitly to false. Null
        // options give `null != false`, which is true.
        return options?.NaturalSort != false;
    }
}
