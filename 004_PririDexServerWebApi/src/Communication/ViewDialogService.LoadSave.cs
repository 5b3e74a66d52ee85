/*
 * Reads the runtime grid options of a view, and loads and saves the settings behind a tree view
 * dialog. Each entry point authenticates the token first. Grid load and save requests go to
 * LoadGrid and SaveGrid, tree requests are handled here, and any other kind returns a non-savable
 * or rejected result. Tree load and save both resolve the grid view definition, check class rights
 * and capture settings snapshots inside one serializable transaction, and they call the bridge
 * only after that transaction has ended. Load returns fingerprints of what it read; Save
 * recomputes them under its own transaction and sends the prepared save through the bridge only
 * when they still match.
 */
using System.Data;
using System.Text;
using System.Xml;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using PririDex.Common.DisplaySettings;
using PririDex.Common.DisplaySettings.Bridge;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Infrastructure.ViewDialogs;
using PririDex.Server.WebApi.Services;

namespace PririDex.Server.WebApi.Communication;

internal static partial class ViewDialogService
{
    /// <summary>
    /// Returns null when no identity is given or the view is not accessible. Otherwise it resolves
    /// the grid definition and checks rights on a connection that is closed again before the saved
    /// settings are extracted. The extracted XML is then decoded into options. A missing settings
    /// entry or a malformed document throws rather than returning null.
    /// </summary>
    internal static ViewDialogViewOptions? ResolveRuntimeGridOptions(
        IConfiguration configuration,
        StaticSeltavanResourcesService resources,
        string candidateToken,
        ViewDialogViewIdentity? candidateIdentity,
        string? runtimeGridViewKey = null)
    {
        // This return comes before Authenticate, so a null identity gives null even for a token
        // that would not authenticate.
        if (candidateIdentity is null)
            return null;

        // The token returned here is the one passed to the context read and to the settings
        // extraction; the user id is used only for the rights check.
        var (token, currentUserId) = Authenticate(configuration, candidateToken);
        var identity = ValidateViewIdentity(candidateIdentity);
        var canonicalView = CanonicalGridViewName(identity);
        ValidateRuntimeGridKeyShape(runtimeGridViewKey);

        var connectionString = RequireViewDialogConnectionString(configuration);
        int effectiveResponseClassId;
        // The connection covers only the definition and rights steps. ExtractViewSettings below
        // gets configuration and token instead, so no database connection is held during that
        // call.
        using (var connection = ConnectionManager.CreateConnection(connectionString))
        {
            GridViewDefinition gridDefinition;
            try
            {
                // The runtime context is passed as a factory rather than read up front, so
                // ResolveWithLazyGridContext decides when, or whether, to read it.
                gridDefinition = ResolveWithLazyGridContext(
                    runtimeContext => ResolveGridViewDefinition(
                        () => ConnectionManager.CreateCommand(connection, CommandTimeoutSeconds),
                        canonicalView,
                        identity,
                        runtimeGridViewKey,
                        runtimeContext,
                        resources),
                    () => ReadGridRuntimeContext(configuration, token, runtimeGridViewKey, null),
                    runtimeGridViewKey);
            }
            catch (ViewDialogRequestException exception) when (exception.ErrorCode == "view-not-accessible")
            {
                // Only the "view-not-accessible" error becomes a null result; any other request
                // error from resolution propagates to the caller.
                return null;
            }

            // Despite its name, definition holds the root class id of the resolved grid, not the
            // definition itself.
            var definition = gridDefinition.RootClassId;
            ValidateGridResolutionClass(resources.ClassManager, definition, identity);
            // For a link child, responses are read for the child class, otherwise for the grid's
            // root class.
            effectiveResponseClassId = identity.LinkChildClassId ?? definition;
            // Rights are checked over the requested classes, the root and the response class,
            // de-duplicated and sorted.
            var visitedClassIds = ResolveRequestedClassIds(
                resources.ClassManager,
                Array.Empty<Class>(),
                identity).Append(definition).Append(effectiveResponseClassId).Distinct().OrderBy(static id => id).ToArray();
            // This check runs on the same connection before it is disposed; a rights failure
            // propagates instead of turning into null.
            ValidateClassRights(() => ConnectionManager.CreateCommand(connection, CommandTimeoutSeconds), currentUserId, visitedClassIds);
        }

        // The name used for the settings lookup is built from the canonical name with the class
        // manager, separately from the name used to resolve the definition.
        var translatedViewName = BuildGridResolutionViewName(canonicalView, identity, resources.ClassManager);
        var missingViewName = string.Empty;
        var responseXmlBase64 = ViewSettings.ExtractViewSettings(
            configuration,
            token,
            translatedViewName,
            effectiveResponseClassId,
            identity.LinkChildClassId.HasValue,
            ref missingViewName,
            identity.IsMobile,
            false);
        // A non-empty missing name means the settings lookup fell short, which is treated as
        // unavailable.
        if (!string.IsNullOrWhiteSpace(missingViewName))
            throw new ViewDialogRequestException("view-settings-unavailable", "The saved view settings could not be read.");

        // The same name, response class, link-child flag and mobile flag go into this request as
        // into the extraction above, so the response view name matches the document just read.
        var responseViewName = ViewSettings.CreateResolutionRequest(
            translatedViewName,
            effectiveResponseClassId,
            identity.LinkChildClassId.HasValue,
            identity.IsMobile,
            false,
            string.Empty,
            string.Empty,
            string.Empty).ResponseViewName;
        // An invalid base64 string makes Convert throw a FormatException. An empty string gives an
        // empty array, which ReadRuntimeGridOptions turns into default options.
        return ReadRuntimeGridOptions(Convert.FromBase64String(responseXmlBase64), responseViewName);
    }

    /// <summary>
    /// Parses the settings document and reads the two options from the ViewSettings child of the
    /// single View element that matches responseViewName.
    /// </summary>
    internal static ViewDialogViewOptions ReadRuntimeGridOptions(byte[] selectedXml, string responseViewName)
    {
        XmlElement? settings = null;
        // Empty XML gives default options, because settings stays null.
        if (selectedXml.Length != 0)
        {
            // A throwing UTF-8 decoder rejects invalid bytes instead of replacing them.
            var document = LoadStrictGridXml(new UTF8Encoding(false, true).GetString(selectedXml));
            // The root must be an unqualified "Views" element.
            if (document.DocumentElement?.Name != "Views" || document.DocumentElement.NamespaceURI.Length != 0)
                throw new InvalidOperationException("The resolved Grid document has no Views root.");
            // The selection is made by responseViewName among the View children of the Views root.
            var response = ViewSettings.SelectViewNodes(document, "/Views/View", responseViewName);
            // Exactly one matching View element is required; none or several is ambiguous.
            if (response is null || response.Count != 1 || response[0] is not XmlElement element)
                throw new InvalidOperationException("The resolved Grid response child is missing or ambiguous.");
            // A View with no ViewSettings child is not an error; settings stays null, exactly as
            // for empty input.
            settings = element.SelectSingleNode("ViewSettings") as XmlElement;
        }

        // SaveLastSelection is read from the element named "HopObject".
        return new()
        {
            NaturalSort = ReadNaturalSort(settings),
            SaveLastSelection = ReadXmlBoolean(settings, "HopObject"),
        };
    }

    /// <summary>
    /// Loads a tree view dialog. It validates the request, reads the shared, per-class and
    /// display-name snapshots inside one serializable transaction, and builds the class drafts and
    /// view options from them. It then fingerprints the shared and display-name reads and asks the
    /// bridge for capabilities after the commit.
    /// </summary>
    internal static LoadViewDialogResponse Load(
        IConfiguration configuration,
        StaticSeltavanResourcesService resources,
        LoadViewDialogRequest request)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(request);

        var (token, currentUserId) = Authenticate(configuration, request.Token);
        // Grid requests branch off before any tree-specific validation runs.
        if (request.Kind == ViewDialogKind.Grid)
            return LoadGrid(configuration, resources, request, token, currentUserId);

        if (request.Kind != ViewDialogKind.Tree)
        {
            // Any kind other than Grid or Tree loads as not savable rather than failing.
            return new()
            {
                Kind = request.Kind,
                Capabilities = new() { CanSave = false, UnavailableReason = "grid-load-not-implemented" },
            };
        }

        // Identity, classes and requested class ids are all validated before any connection is
        // opened, so a malformed request never reaches the database.
        var identity = ValidateViewIdentity(request.View);
        var requestedClasses = ValidateClasses(resources.ClassManager, request.VisitedClassIds);
        var requestedClassIds = ResolveRequestedClassIds(resources.ClassManager, requestedClasses, identity);
        // Class id -1 and the link-parent flag are the same arguments Save passes, so Load and
        // Save compute the same lookup name for one identity.
        var translatedViewName = ViewSettings.CreateResolutionRequest(
            identity.ViewName,
            -1,
            identity.LinkParentClassId.HasValue,
            false,
            false,
            string.Empty,
            string.Empty,
            string.Empty).LookupViewName;

        // Read before the connection opens and handed to ResolveGridViewDefinition below.
        var runtimeContext = ReadGridRuntimeContext(configuration, token, request.RuntimeGridViewKey, null);

        // The connection string is read directly from SeltavanConfiguration:ConnectionString here,
        // not through RequireViewDialogConnectionString as in ResolveRuntimeGridOptions.
        var connectionString = Microsoft.Extensions.Configuration.ConfigurationBinder.GetValue<string>(configuration, "SeltavanConfiguration:ConnectionString") ?? string.Empty;
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new InvalidOperationException("The view-dialog database connection is not configured.");
        }

        // Sized for one draft per requested class, since the loop below adds exactly one per
        // class.
        var draftClasses = new List<ViewDialogTreeClassDraft>(requestedClasses.Count);
        using var connection = ConnectionManager.CreateConnection(connectionString);
        using var transaction = connection.BeginTransaction(IsolationLevel.Serializable);
        // Declared outside the try so they can be used after the commit. The catch always
        // rethrows, so these values are only read on the success path.
        ViewDialogSchemaStatus schema;
        IReadOnlyList<ViewDialogSnapshotRecord> sharedSnapshot;
        IReadOnlyList<ViewDialogSnapshotRecord> showDisplayNameSnapshot;

        ViewDialogTreeLoadValues treeValues;
        ViewDialogOwnerIds owners;
        string? gridFingerprint;
        ViewDialogCapabilities capabilities;

        try
        {
            var gridDefinition = ResolveGridViewDefinition(
                () => ConnectionManager.CreateCommand(connection, CommandTimeoutSeconds),
                translatedViewName,
                identity,
                request.RuntimeGridViewKey,
                runtimeContext,
                resources);
            // The root class id is added to the visited ids below, so rights are checked on it
            // even when the client did not list it.
            var rootClassId = gridDefinition.RootClassId;
            // Class and parent-link checks apply only when a runtime grid context was resolved.
            if (gridDefinition.RuntimeContext is not null)
            {
                ValidateGridResolutionClass(resources.ClassManager, rootClassId, identity);
                ValidateParentLinkIdentity(
                    () => ConnectionManager.CreateCommand(connection, CommandTimeoutSeconds),
                    resources.ClassManager,
                    currentUserId,
                    identity);
            }
            var visitedClassIds = requestedClassIds.Append(rootClassId).Distinct().OrderBy(static id => id).ToArray();
            ValidateClassRights(() => ConnectionManager.CreateCommand(connection, CommandTimeoutSeconds), currentUserId, visitedClassIds);

            // The owner ids decide which owners the snapshot store reads. They also decide how the
            // link classes, view options and display name are resolved from those snapshots.
            owners = ReadOwnerIds(() => ConnectionManager.CreateCommand(connection, CommandTimeoutSeconds));
            var schemaProbe = new ViewDialogSchemaProbe(() => ConnectionManager.CreateCommand(connection, CommandTimeoutSeconds));
            schema = schemaProbe.Read();
            // Only a failed read aborts the load. A schema that was read but is not ready still
            // loads and affects only the capability evaluation.
            if (schema.ReadFailed)
            {
                throw new InvalidOperationException("The view-dialog schema could not be read.");
            }
            // The sixth argument is the probed marker-table flag. Save passes true there because
            // it has already required that table.
            var snapshots = new ViewDialogSnapshotStore(
                () => ConnectionManager.CreateCommand(connection, CommandTimeoutSeconds),
                currentUserId,
                owners.ViewSettingsOwnerId,
                owners.IxvonixOwnerId,
                owners.TreeFallbackOwnerId,
                schema.MarkerTableExists,
                false);
            // This shared capture, together with the display-name capture, forms
            // BaselineFingerprint. Save recomputes the same pair in the same order.
            sharedSnapshot = snapshots.CaptureSharedTreeView(translatedViewName);

            foreach (var metadataClass in requestedClasses)
            {
                // Save later compares each edited class's BaselineFingerprint with the fingerprint
                // of this same per-class capture, taken under its own transaction.
                var classSnapshot = snapshots.CaptureTreeClass(translatedViewName, metadataClass.Id);
                draftClasses.Add(ResolveTreeClassDraft(metadataClass, classSnapshot));
            }
            showDisplayNameSnapshot = snapshots.CaptureShowDisplayName();

            treeValues = new ViewDialogTreeLoadValues()
            {
                Classes = draftClasses,
                EffectiveLinkClassIds = ResolveEffectiveLinkClassIds(sharedSnapshot, currentUserId, owners.TreeFallbackOwnerId),
                ViewOptions = ResolveTreeViewOptions(sharedSnapshot, currentUserId, owners)
            };

            // Null when no runtime context was resolved. Save compares the fingerprint it receives
            // against its own resolved context with HasMatchingGridRuntimeContextFingerprint.
            gridFingerprint = gridDefinition.RuntimeContext is null
                ? null
                : ComputeGridRuntimeContextFingerprint(gridDefinition.RuntimeContext);

            // Commits only after all snapshots are read, so they come from one serializable view.
            transaction.Commit();
        }
        catch
        {
            // The rollback failure is swallowed so the original exception is the one rethrown.
            try
            {
                transaction.Rollback();
            }
            catch
            {
                // Preserve the original failure.
            }
            throw;
        }

        // Capabilities are queried outside the transaction so that no locks are held during the
        // bridge call.
        try
        {
            // The capabilities request is a fixed document. Evaluate combines the bridge reply
            // with SchemaReady.
            capabilities = ViewDialogCapabilityGate.Evaluate(
                ClientCom.HandleViewDialogDocumentOnce(
                    configuration,
                    token,
                    "<GETVIEWDIALOGCAPABILITIESV1 />",
                    CommandTimeoutSeconds),
                schema.SchemaReady);
        }
        catch (InvalidOperationException)
        {
            // An unreachable bridge still produces a load result, evaluated with no capability
            // document.
            capabilities = ViewDialogCapabilityGate.Evaluate(null, schema.SchemaReady);
        }

        // Changed starts false; the loaded display name is the baseline value, not an edit.
        return new()
        {
            Kind = ViewDialogKind.Tree,
            BaselineFingerprint = ViewDialogFingerprint.Compute(sharedSnapshot.Concat(showDisplayNameSnapshot)),
            RuntimeGridContextFingerprint = gridFingerprint,
            Values = new()
            {
                Tree = treeValues,
                ShowDisplayName = new()
                {
                    Value = ResolveShowDisplayName(showDisplayNameSnapshot, currentUserId, owners.ViewSettingsOwnerId, owners.IxvonixOwnerId),
                    Changed = false,
                }
            },
            Capabilities = capabilities,
        };
    }

    /// <summary>
    /// Saves a tree view dialog with optimistic concurrency. It validates the request, resolves the
    /// view and rechecks rights, then re-reads the snapshots under a serializable transaction. It
    /// returns a conflict when any fingerprint differs and otherwise prepares the save. Only after
    /// the transaction is disposed does it check capabilities and send the prepared save through
    /// the bridge once.
    /// </summary>
    internal static SaveViewDialogResponse Save(
        IConfiguration configuration,
        StaticSeltavanResourcesService resources,
        SaveViewDialogRequest request)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(resources);
        ArgumentNullException.ThrowIfNull(request);

        var (token, currentUserId) = Authenticate(configuration, request.Token);
        if (request.Kind == ViewDialogKind.Grid)
            return SaveGrid(configuration, resources, request, token, currentUserId);

        if (request.Kind != ViewDialogKind.Tree)
        {
            // Other kinds are returned as a rejected outcome rather than thrown, mirroring Load's
            // non-savable result.
            return KnownSaveResult(
                ViewDialogSaveOutcome.RequestRejected,
                "grid-save-not-implemented",
                null);
        }

        var identity = ValidateViewIdentity(request.View);
        var currentViewName = identity.ViewName;
        // Fixed at -1, the same displayed class id Load uses, so both compute one lookup name.
        var currentDisplayedClassId = -1;
        var translatedViewName = ViewSettings.CreateResolutionRequest(
            currentViewName,
            currentDisplayedClassId,
            identity.LinkParentClassId.HasValue,
            false,
            false,
            string.Empty,
            string.Empty,
            string.Empty).LookupViewName;

        var runtimeContext = ReadGridRuntimeContext(configuration, token, request.RuntimeGridViewKey, null);

        // The lookup name must fit in 255 characters and have no leading or trailing whitespace.
        if (translatedViewName.Length > 255 || translatedViewName != translatedViewName.Trim())
            throw new ViewDialogRequestException("view-identity-invalid", "The canonical view identity is invalid.");

        // ValidateTreeSave throws on the first invalid part, before the connection is opened.
        var validated = ValidateTreeSave(resources.ClassManager, request);
        var connectionString = Microsoft.Extensions.Configuration.ConfigurationBinder.GetValue<string>(configuration, "SeltavanConfiguration:ConnectionString") ?? string.Empty;
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new InvalidOperationException("The view-dialog database connection is not configured.");
        }
        ViewDialogSchemaStatus schema;
        ViewDialogPreparedSave prepared;
        string serializedRequest;
        ViewDialogCapabilities capabilities;
        {
        // The inner block ends after the catch, so the transaction and then the connection are
        // disposed before serialization and the bridge calls.
        using var connection = ConnectionManager.CreateConnection(connectionString);
        using var transaction = connection.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            var gridDefinition = ResolveGridViewDefinition(
                () => ConnectionManager.CreateCommand(connection, CommandTimeoutSeconds),
                translatedViewName,
                identity,
                request.RuntimeGridViewKey,
                runtimeContext,
                resources);
            // Runs before any rights or snapshot reads, so a save made against a runtime grid
            // context that has since changed ends early as a conflict.
            if (!HasMatchingGridRuntimeContextFingerprint(request.RuntimeGridContextFingerprint, gridDefinition.RuntimeContext))
            {
                // Commit instead of rollback on the early returns: nothing has been written yet,
                // and commit just ends the read transaction.
                transaction.Commit();
                return KnownSaveResult(ViewDialogSaveOutcome.OptimisticConflict, "runtime-context-conflict", null);
            }
            var rootClassId = gridDefinition.RootClassId;
            if (gridDefinition.RuntimeContext is not null)
            {
                ValidateGridResolutionClass(resources.ClassManager, rootClassId, identity);
                ValidateParentLinkIdentity(
                    () => ConnectionManager.CreateCommand(connection, CommandTimeoutSeconds),
                    resources.ClassManager,
                    currentUserId,
                    identity);
            }
            // Rights cover every class the save touches, not just the edited ones. Example: edited
            // classes 7 and 3, link classes 3 and 9, and root 5, with no extra identity classes,
            // give the checked ids [3, 5, 7, 9].
            var visitedClassIds = validated.ClassIds
                .Concat(validated.LinkClassIds)
                .Concat(ResolveRequestedClassIds(resources.ClassManager, Array.Empty<Class>(), identity))
                .Append(rootClassId)
                .Distinct()
                .OrderBy(static id => id)
                .ToArray();
            ValidateClassRights(() => ConnectionManager.CreateCommand(connection, CommandTimeoutSeconds), currentUserId, visitedClassIds);

            var owners = ReadOwnerIds(() => ConnectionManager.CreateCommand(connection, CommandTimeoutSeconds));
            var schemaProbe = new ViewDialogSchemaProbe(() => ConnectionManager.CreateCommand(connection, CommandTimeoutSeconds));
            schema = schemaProbe.Read();
            if (schema.ReadFailed)
            {
                throw new InvalidOperationException("The view-dialog schema could not be read.");
            }
            // A save needs both the ready schema and the marker table; Load needs neither and only
            // passes MarkerTableExists on to the snapshot store.
            if (!schema.SchemaReady || !schema.MarkerTableExists)
            {
                transaction.Commit();
                return KnownSaveResult(ViewDialogSaveOutcome.RequestRejected, "schema-unavailable", null);
            }

            // The marker flag is passed as true because the check above has already returned when
            // the marker table is missing.
            var snapshots = new ViewDialogSnapshotStore(
                () => ConnectionManager.CreateCommand(connection, CommandTimeoutSeconds),
                currentUserId,
                owners.ViewSettingsOwnerId,
                owners.IxvonixOwnerId,
                owners.TreeFallbackOwnerId,
                true,
                false);
            // These are the same captures Load makes, so the fingerprints computed from them are
            // comparable with the baselines Load returned.
            var shared = snapshots.CaptureSharedTreeView(translatedViewName);
            var classes = new Dictionary<int, IReadOnlyList<ViewDialogSnapshotRecord>>();
            // Classes are captured in ascending id order, so reads under the serializable
            // transaction happen in the same order on every request.
            foreach (var classId in validated.ClassIds.OrderBy(static id => id))
                classes.Add(classId, snapshots.CaptureTreeClass(translatedViewName, classId));
            var displayName = snapshots.CaptureShowDisplayName();

            // Combines the shared and display-name captures in the same order as Load's
            // BaselineFingerprint.
            var current = ViewDialogFingerprint.Compute(shared.Concat(displayName));
            // Both the shared fingerprint and every edited class fingerprint must match exactly
            // (ordinal comparison); one mismatch turns the whole save into a conflict.
            if (!string.Equals(request.BaselineFingerprint, current, StringComparison.Ordinal)
                || validated.Classes.Any(item => !string.Equals(
                    item.BaselineFingerprint,
                    ViewDialogFingerprint.Compute(classes[item.ClassId]),
                    StringComparison.Ordinal)))
            {
                transaction.Commit();
                return KnownSaveResult(ViewDialogSaveOutcome.OptimisticConflict, "settings-conflict", null);
            }

            // Prepared from the snapshots just verified against the baselines, together with the
            // runtime context resolved under the same transaction.
            prepared = PrepareTreeSave(
                resources.ClassManager,
                request,
                translatedViewName,
                currentUserId,
                owners.ViewSettingsOwnerId,
                owners.IxvonixOwnerId,
                shared,
                displayName,
                classes,
                gridDefinition.RuntimeContext);
            transaction.Commit();
        }
        catch
        {
            try
            {
                transaction.Rollback();
            }
            catch
            {
                // Preserve the original failure.
            }
            throw;
        }
        }

        // Serialized after the transaction is disposed, so the bridge call below never runs while
        // database locks are held.
        serializedRequest = SerializePreparedSave(prepared);
        try
        {
            // A bridge failure here occurs before the save document is sent, so it is reported as
            // a plain rejection. In Load the same failure still yields a result.
            capabilities = ViewDialogCapabilityGate.Evaluate(
                ClientCom.HandleViewDialogDocumentOnce(
                    configuration,
                    token,
                    "<GETVIEWDIALOGCAPABILITIESV1 />",
                    CommandTimeoutSeconds),
                schema.SchemaReady);
        }
        catch (InvalidOperationException)
        {
            return KnownSaveResult(
                ViewDialogSaveOutcome.RequestRejected,
                "bridge-unavailable",
                null);
        }

        // The capabilities are returned with the rejection, and "dialog-contract-unavailable" is
        // used when they give no reason.
        if (!capabilities.CanSave)
        {
            return KnownSaveResult(
                ViewDialogSaveOutcome.RequestRejected,
                capabilities.UnavailableReason ?? "dialog-contract-unavailable",
                capabilities);
        }
        string responseText;
        try
        {
            // Once the save document has been sent, a bridge failure cannot tell whether the save
            // was applied. It is therefore raised as ViewDialogUnknownOutcomeException rather than
            // returned as a rejection.
            responseText = ClientCom.HandleViewDialogDocumentOnce(
                configuration,
                token,
                serializedRequest,
                CommandTimeoutSeconds);
        }
        catch (InvalidOperationException exception)
        {
            throw new ViewDialogUnknownOutcomeException("The save outcome is unknown.", exception);
        }

        // The post-commit fingerprint is returned in the same field Load fills and Save reads from
        // its request. It is withheld when the bridge reports its outcome as unknown.
        var result = ParsePreparedSaveResult(responseText);
        return new()
        {
            Outcome = MapSaveOutcome(result.Outcome),
            ErrorMessage = result.ErrorCode,
            BaselineFingerprint = result.Outcome != ViewDialogPreparedSaveOutcome.BridgeOutcomeUnknown
                ? result.PostCommitBaselineFingerprint
                : null,
            Capabilities = capabilities,
        };
    }

    /// <summary>
    /// Checks the shape of a tree save and throws on the first invalid part. It returns the edited
    /// drafts, their sorted distinct ids and the link class ids that Save adds to the rights check.
    /// </summary>
    private static ValidatedTreeSave ValidateTreeSave(
        PririDex.Common.Objects.Seltavan.ClassManager classManager,
        SaveViewDialogRequest request)
    {
        ArgumentNullException.ThrowIfNull(classManager);
        // At most 256 edited classes are accepted in one save.
        if (!IsFingerprint(request.BaselineFingerprint)
            || request.Tree is null
            || request.Tree.EditedClasses is null
            || request.Tree.EditedClasses.Count > 256)
        {
            throw new ViewDialogRequestException("tree-save-invalid", "The tree save is invalid.");
        }

        var drafts = new List<ViewDialogTreeClassDraft>();
        var seen = new HashSet<int>();
        foreach (var draft in request.Tree.EditedClasses)
        {
            // seen.Add runs inside the condition, so a repeated id fails it. Example: two drafts
            // with ClassId 4 make the second fail with "tree-class-invalid".
            if (draft is null
                || draft.ClassId <= 0
                || !seen.Add(draft.ClassId)
                || !IsFingerprint(draft.BaselineFingerprint)
                || draft.MaskEntries is null)
            {
                throw new ViewDialogRequestException("tree-class-invalid", "An edited tree class is invalid.");
            }

            // The class is looked up only after the draft's shape has passed, so "class-not-found"
            // applies only to a well-formed draft.
            var metadata = classManager.GetClass(draft.ClassId);
            if (metadata is null)
                throw new ViewDialogRequestException("class-not-found", "An edited class is not available.");
            ValidateTreeMask(classManager, metadata, draft.MaskEntries);
            drafts.Add(draft);
        }

        // Options and link changes are checked once, after every edited class has passed.
        ValidateTreeOptions(request.Tree.ViewOptions);
        var linkClassIds = ValidateLinkChanges(classManager, request.Tree.LinkChanges);
        // Drafts and ids are returned sorted by class id, whatever order the client sent.
        drafts.Sort(static (left, right) => left.ClassId.CompareTo(right.ClassId));
        return new(drafts, seen.OrderBy(static id => id).ToArray(), linkClassIds);
    }

    /// <summary>
    /// Every entry must be either a field of this class or a literal. A canonical length is
    /// accumulated as the entries are read, and the first invalid entry throws. An empty list
    /// passes with length zero.
    /// </summary>
    private static void ValidateTreeMask(
        PririDex.Common.Objects.Seltavan.ClassManager classManager,
        Class metadataClass,
        IReadOnlyList<ViewDialogTreeMaskEntry> entries)
    {
        // Mixed example: field "Name", literal "ab", field "Id" gives 4, then 4 + 4 = 8, then 8 +
        // 2 = 10. No separator is added before "Id" because a literal precedes it.
        var canonicalLength = 0;
        ViewDialogTreeMaskEntryKind? previousKind = null;
        // Ordinal comparison makes each field name usable once per mask, with case significant.
        var fields = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            if (entry is null)
                throw new ViewDialogRequestException("tree-mask-invalid", "A tree mask entry is invalid.");
            if (entry.Kind == ViewDialogTreeMaskEntryKind.Field)
            {
                var field = entry.Field;
                // The field must name this class by both id and name, carry no literal, and exist
                // as an eligible column in the class or one of its superclasses.
                if (field is null
                    || entry.Literal is not null
                    || field.ClassId != metadataClass.Id
                    || !string.Equals(field.ClassKey, metadataClass.Name, StringComparison.Ordinal)
                    || !IsLegacyFieldName(field.FieldName)
                    || !fields.Add(field.FieldName)
                    || !IsSettingsEligibleField(classManager, metadataClass, field.FieldName))
                {
                    throw new ViewDialogRequestException("tree-field-invalid", "A tree mask field is invalid.");
                }
                // A separator of two characters is counted only between two adjacent fields; a
                // field after a literal adds none. Example: fields "Name", "Id" give 4 + 2 + 2 =
                // 8.
                if (previousKind == ViewDialogTreeMaskEntryKind.Field)
                    canonicalLength += 2;
                canonicalLength += field.FieldName.Length;
            }
            else if (entry.Kind == ViewDialogTreeMaskEntryKind.Literal)
            {
                // Braces and NUL are refused in literals so that a literal can never be read back
                // as a field placeholder or cut the stored text short.
                if (entry.Field is not null
                    || entry.Literal is null
                    || entry.Literal.IndexOf('{') >= 0
                    || entry.Literal.IndexOf('}') >= 0
                    || entry.Literal.IndexOf('\0') >= 0)
                {
                    throw new ViewDialogRequestException("tree-literal-invalid", "A tree mask literal is invalid.");
                }
                // Each literal counts its own length plus two, so "ab" adds 4 whatever its
                // neighbours are.
                canonicalLength += entry.Literal.Length + 2;
            }
            else
            {
                throw new ViewDialogRequestException("tree-mask-invalid", "A tree mask entry kind is invalid.");
            }
            // The limit is checked after every entry, so an over-long mask is rejected at the
            // first entry that crosses it rather than after the whole list.
            if (canonicalLength > MaximumTreeMaskLength)
                throw new ViewDialogRequestException("tree-mask-too-long", "A tree mask is too long.");
            // Updated only after the length check, so the separator rule above always looks at the
            // entry just before.
            previousKind = entry.Kind;
        }
    }

    /// <summary>
    /// Returns true when the class or a superclass has a column with this exact name that
    /// qualifies. A matching but non-qualifying column does not stop the walk, which goes on to the
    /// superclass. Returns false when the chain ends, including when GetClass returns null.
    /// </summary>
    private static bool IsSettingsEligibleField(
        PririDex.Common.Objects.Seltavan.ClassManager classManager,
        Class metadataClass,
        string fieldName)
    {
        var visited = new HashSet<int>();
        // Walks from the class up through its superclasses; the visited set stops the walk on a
        // cycle, and an Id of zero or less ends it.
        for (var current = metadataClass; current is not null && current.Id > 0 && visited.Add(current.Id); current = current.SuperClassId > 0
            ? classManager.GetClass(current.SuperClassId)
            : null)
        {
            var column = current.Columns.FirstOrDefault(item =>
                string.Equals(item.Name, fieldName, StringComparison.Ordinal));
            // A column qualifies if it is a system field or is marked available for settings; the
            // first class in the chain that has a qualifying column wins.
            if (column is not null && (column.IsSystemField == 1 || column.IsAvailableForSettings == 1))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Checked before the column lookup in ValidateTreeMask. Because the test compares character
    /// ranges, non-ASCII letters such as 'é' are rejected.
    /// </summary>
    private static bool IsLegacyFieldName(string fieldName)
    {
        // Only ASCII letters, digits and underscore are accepted, with a length of 1 to 255.
        return !string.IsNullOrEmpty(fieldName)
            && fieldName.Length <= 255
            && fieldName.All(static value =>
                ((value >= 'a' && value <= 'z') || (value >= 'A' && value <= 'Z')
                    || (value >= '0' && value <= '9') || value == '_'));
    }

}
