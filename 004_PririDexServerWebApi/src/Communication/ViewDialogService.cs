/*
 * Loads and saves the Grid form of a view dialog. Both paths validate the requested view identity,
 * resolve the grid definition and check class rights inside one serializable transaction. They
 * then capture a snapshot of the destination, every settings source the resolver could choose and
 * the show-display-name preference, and combine these into one aggregate fingerprint. Load returns
 * the resolved values with that fingerprint as a baseline. Save recomputes the fingerprint,
 * rejects the save on any mismatch, builds a prepared save document from the same capture, commits
 * the read transaction, and only then talks to the bridge for capabilities and the write itself.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Extensions.Configuration;
using PririDex.Common;
using PririDex.Common.DisplaySettings;
using PririDex.Common.DisplaySettings.Bridge;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Requests;
using PririDex.Infrastructure.ViewDialogs;
using ViewDialogPreparedSourceCandidate = PririDex.Common.DisplaySettings.Bridge.ViewDialogPreparedSourceCandidate;
using PririDex.Server.WebApi.Services;

namespace PririDex.Server.WebApi.Communication;

internal static partial class ViewDialogService
{
    private const int MaximumGridColumns = 256;
    /// <summary>
    /// Timeout passed to both bridge calls in SaveGrid, the capability query and the prepared save.
    /// </summary>
    private const int CommandTimeoutSeconds = 30;
    private const int MaximumVisitedClasses = 256;
    private const int MaximumPreparedPayloadBytes = 1048576;
    private const int MaximumPreparedEnvelopeCharacters = 2097152;
    private const int MaximumTreeMaskLength = 1000;

    /// <summary>
    /// Reads the current Grid values for a view and returns them with the baseline fingerprint that
    /// SaveGrid later compares against a fresh capture.
    /// </summary>
    private static LoadViewDialogResponse LoadGrid(
        IConfiguration configuration,
        PririDex.Server.WebApi.Services.StaticSeltavanResourcesService resources,
        LoadViewDialogRequest request,
        string token,
        int userId)
    {
        ViewDialogViewIdentity requestedIdentity = ValidateViewIdentity(request.View);
        string canonicalViewName = CanonicalGridViewName(requestedIdentity);
        string? generatedDiagnostic = null;
        // Any diagnostic from reading the runtime context is kept through the callback and handed
        // to ResolveGridViewDefinition below.
        ViewDialogPreparedGridRuntimeContext? runtimeContext = ReadGridRuntimeContext(
            configuration,
            token,
            request.RuntimeGridViewKey,
            reason => generatedDiagnostic = reason);
        string sqlConnectionString = RequireViewDialogConnectionString(configuration);
        using var connection = ConnectionManager.CreateConnection(sqlConnectionString);
        // Serializable isolation keeps the definition lookup, rights checks and snapshot capture
        // on one consistent view of the data, so the fingerprint describes a single state.
        using var transaction = connection.BeginTransaction(IsolationLevel.Serializable);
        GridCapture capture;
        ViewDialogGridValues gridValues;
        ViewDialogShowDisplayName showName;
        string? generatedFingerprint;
        try
        {
            // Each helper gets a fresh command from this factory, and every command is bound to
            // the same transaction.
            IDbCommand Command() => transaction.CreateCommand();
            GridViewDefinition definition = ResolveGridViewDefinition(
                Command, canonicalViewName, requestedIdentity, request.RuntimeGridViewKey,
                runtimeContext, resources, generatedDiagnostic);
            int rootClassId = definition.RootClassId;
            int childClassId = requestedIdentity.LinkChildClassId ?? rootClassId;
            // Rights are checked for the visited classes plus the root and child classes, with
            // duplicates removed and the result sorted. For example, visited {7, 3}, root 3 and
            // child 5 give [3, 5, 7].
            int[] accessClassIds = ResolveRequestedClassIds(resources.ClassManager, ValidateClasses(resources.ClassManager, request.VisitedClassIds), requestedIdentity)
                .Append(rootClassId).Append(childClassId).Distinct().OrderBy(id => id).ToArray();
            ValidateClassRights(Command, userId, accessClassIds);
            ValidateGridResolutionClass(resources.ClassManager, rootClassId, requestedIdentity);
            ValidateParentLinkIdentity(Command, resources.ClassManager, userId, requestedIdentity);
            capture = CaptureGrid(connection, transaction, Command, requestedIdentity, canonicalViewName, childClassId, userId, resources.ClassManager);
            gridValues = ReadGridValues(
                capture.Resolution.SelectedXml,
                capture.ResolutionRequest.ResponseViewName,
                resources.ClassManager);
            // The per-view settings row is looked up for the user, then the view-settings owner,
            // then the IXVONIX owner, and is applied over the options read from the selected XML.
            ViewSettingsRowOptions.ApplyToOptions(
                gridValues.ViewOptions,
                ViewSettingsRowOptions.ReadRow(
                    Command,
                    ViewSettingsRowOptions.ToRowViewName(capture.ResolutionRequest.ResponseViewName),
                    [userId,
                    capture.Owners.ViewSettingsOwnerId,
                    capture.Owners.IxvonixOwnerId]));
            // Changed is false because load reports only the stored state.
            showName = new ViewDialogShowDisplayName
            {
                Value = ResolveShowDisplayName(
                    capture.Preference,
                    userId,
                    capture.Owners.ViewSettingsOwnerId,
                    capture.Owners.IxvonixOwnerId),
                Changed = false
            };
            // A context fingerprint exists only when the definition carries a runtime context.
            // SaveGrid checks the echoed value against the definition it resolves at save time.
            generatedFingerprint = definition.RuntimeContext is null
                ? null
                : ComputeGridRuntimeContextFingerprint(definition.RuntimeContext);
            // The read transaction is committed before the capability query, so no locks are held
            // during the bridge call.
            transaction.Commit();
        }
        catch
        {
            // The rollback is attempted first, and then the original exception is rethrown
            // unchanged.
            TryRollbackReadTransaction(transaction);
            throw;
        }

        // SchemaReady from the capture is passed in, so capabilities reflect the schema state seen
        // inside the transaction.
        ViewDialogCapabilities capabilities = ReadViewDialogCapabilities(configuration, token, capture.Schema.SchemaReady);
        ViewDialogValues values = new() { Grid = gridValues, ShowDisplayName = showName };
        return new LoadViewDialogResponse
        {
            Kind = ViewDialogKind.Grid,
            BaselineFingerprint = capture.AggregateFingerprint,
            RuntimeGridContextFingerprint = generatedFingerprint,
            Values = values,
            Capabilities = capabilities
        };
    }

    /// <summary>
    /// Writes Grid settings only if nothing observed at load time has changed. All reads and checks
    /// run in one transaction. The bridge calls come after that transaction is committed.
    /// </summary>
    private static SaveViewDialogResponse SaveGrid(
        IConfiguration configuration,
        PririDex.Server.WebApi.Services.StaticSeltavanResourcesService resources,
        SaveViewDialogRequest request,
        string token,
        int userId)
    {
        ViewDialogViewIdentity requestedIdentity = ValidateViewIdentity(request.View);
        string canonicalViewName = CanonicalGridViewName(requestedIdentity);
        // A null callback means no runtime-context diagnostic is collected on save.
        ViewDialogPreparedGridRuntimeContext? runtimeContext = ReadGridRuntimeContext(
            configuration, token, request.RuntimeGridViewKey, null);
        // A save must carry a well-formed baseline fingerprint and Grid values, and must carry no
        // Tree values.
        if (!IsFingerprint(request.BaselineFingerprint) ||
            request.Grid is null ||
            request.Tree is not null)
        {
            throw new ViewDialogRequestException(
                "grid-save-invalid", "The Grid save is invalid.");
        }

        string sqlConnectionString = RequireViewDialogConnectionString(configuration);
        using var connection = ConnectionManager.CreateConnection(sqlConnectionString);
        using var transaction = connection.BeginTransaction(IsolationLevel.Serializable);
        ViewDialogPreparedSave preparedSave;
        ViewDialogSchemaStatus schemaBeforeWrites;
        {
            try
            {
                IDbCommand Command() => transaction.CreateCommand();
                GridViewDefinition definition = ResolveGridViewDefinition(
                    Command, canonicalViewName, requestedIdentity,
                    request.RuntimeGridViewKey, runtimeContext, resources, null);
                // A runtime context that differs from the one fingerprinted at load is reported as
                // a conflict. The transaction has only read data, so committing it here writes
                // nothing.
                if (!HasMatchingGridRuntimeContextFingerprint(
                        request.RuntimeGridContextFingerprint, definition.RuntimeContext))
                {
                    transaction.Commit();
                    return KnownSaveResult(
                        ViewDialogSaveOutcome.Conflict,
                        "runtime-context-conflict",
                        null);
                }
                int rootClassId = definition.RootClassId;
                int childClassId = requestedIdentity.LinkChildClassId ?? rootClassId;
                ValidateGridResolutionClass(resources.ClassManager, rootClassId, requestedIdentity);
                ValidateParentLinkIdentity(Command, resources.ClassManager, userId, requestedIdentity);
                ValidatedGridSave validatedGrid = ValidateGridSave(
                    resources.ClassManager, definition.QueryXml, request.Grid,
                    childClassId, requestedIdentity);
                // Unlike LoadGrid, the rights set is built from the classes the validated grid
                // references, plus the root, the child and the classes derived from the identity.
                int[] accessClassIds = validatedGrid.ClassIds
                    .Append(rootClassId)
                    .Append(childClassId)
                    .Concat(ResolveRequestedClassIds(
                        resources.ClassManager, Array.Empty<Class>(), requestedIdentity))
                    .Distinct()
                    .OrderBy(id => id)
                    .ToArray();
                ValidateClassRights(Command, userId, accessClassIds);
                GridCapture capture = CaptureGrid(
                    connection, transaction, Command, requestedIdentity,
                    canonicalViewName, childClassId, userId, resources.ClassManager);
                schemaBeforeWrites = capture.Schema;
                // A write needs both a ready schema and the marker table. Without either, a known
                // failure is returned before anything is sent.
                if (!schemaBeforeWrites.SchemaReady ||
                    !schemaBeforeWrites.MarkerTableExists)
                {
                    transaction.Commit();
                    return KnownSaveResult(
                        ViewDialogSaveOutcome.Failed,
                        "schema-unavailable",
                        null);
                }
                // Any change to the destination, a candidate source or the preference records
                // since load changes the aggregate fingerprint. The ordinal comparison then fails
                // and the result is settings-conflict.
                if (!string.Equals(
                        request.BaselineFingerprint,
                        capture.AggregateFingerprint,
                        StringComparison.Ordinal))
                {
                    transaction.Commit();
                    return KnownSaveResult(
                        ViewDialogSaveOutcome.Conflict,
                        "settings-conflict",
                        null);
                }
                // The prepared save is built from the same capture that passed the fingerprint
                // check, so it describes exactly the state that was verified.
                preparedSave = PrepareGridSave(
                    request, canonicalViewName, userId, validatedGrid, capture,
                    definition.RuntimeContext);
                transaction.Commit();
            }
            catch
            {
                TryRollbackReadTransaction(transaction);
                throw;
            }
        }

        ViewDialogCapabilities capabilities;
        // An InvalidOperationException from the capability query happens before any save document
        // is sent, so it maps to a known failure rather than an unknown outcome.
        try
        {
            string capabilitiesLine = ClientCom.HandleViewDialogDocumentOnce(
                configuration,
                token,
                "<GETVIEWDIALOGCAPABILITIESV1 />",
                CommandTimeoutSeconds);
            capabilities = ViewDialogCapabilityGate.Evaluate(
                capabilitiesLine,
                schemaBeforeWrites.SchemaReady);
        }
        catch (InvalidOperationException)
        {
            return KnownSaveResult(
                ViewDialogSaveOutcome.Failed,
                "bridge-unavailable",
                null);
        }

        // When saving is not allowed, the gate's reason is returned if it gives one, or
        // dialog-contract-unavailable if it does not.
        if (!capabilities.CanSave)
        {
            return KnownSaveResult(
                ViewDialogSaveOutcome.Failed,
                capabilities.UnavailableReason ?? "dialog-contract-unavailable",
                capabilities);
        }

        string resultLine;
        // A failure while sending the prepared document leaves the result undetermined. It is
        // raised as an unknown-outcome exception instead of a failed save.
        try
        {
            resultLine = ClientCom.HandleViewDialogDocumentOnce(
                configuration,
                token,
                SerializePreparedSave(preparedSave),
                CommandTimeoutSeconds);
        }
        catch (InvalidOperationException exception)
        {
            throw new ViewDialogUnknownOutcomeException(
                "The save outcome is unknown.", exception);
        }

        ViewDialogPreparedSaveResult preparedResult = ParsePreparedSaveResult(resultLine);
        // A post-commit baseline fingerprint is returned only for RefreshFailed. All other
        // outcomes leave it null.
        SaveViewDialogResponse response = new()
        {
            Outcome = MapSaveOutcome(preparedResult.Outcome),
            ErrorMessage = preparedResult.ErrorCode,
            BaselineFingerprint = preparedResult.Outcome == ViewDialogPreparedSaveOutcome.RefreshFailed
                ? preparedResult.PostCommitBaselineFingerprint
                : null,
            Capabilities = capabilities
        };

        return response;
    }

    /// <summary>
    /// Builds everything a fingerprint depends on, in this order: owner ids, schema probe, user
    /// name, resolver result, write context and document plan. It then snapshots the destination,
    /// each source candidate in list order, and the preference.
    /// </summary>
    private static GridCapture CaptureGrid(
        IDbConnection connection,
        IDbTransaction transaction,
        Func<IDbCommand> freshCommand,
        ViewDialogViewIdentity identity,
        string canonicalView,
        int resolutionClassId,
        int currentUserId,
        ClassManager classManager)
    {
        ViewDialogOwnerIds owners = ReadOwnerIds(freshCommand);
        var schema = new ViewDialogSchemaProbe(freshCommand).Read();

        // A schema read failure is thrown rather than treated as "schema not ready". Inside a load
        // or save, this leads to rollback.
        if (schema.ReadFailed)
        {
            throw new InvalidOperationException(
                "The view-dialog schema could not be read.");
        }

        string currentUserName = ReadRequiredUserName(freshCommand, currentUserId);
        // The resolution request carries the view name built for this identity and class. It also
        // carries whether a parent link exists, the mobile flag, the user name, and the two owner
        // names that OwnerMatches compares against.
        ViewSettingsResolutionRequest resolutionRequest = ViewSettings.CreateResolutionRequest(
            BuildGridResolutionViewName(canonicalView, identity, classManager),
            resolutionClassId,
            identity.LinkParentClassId.HasValue,
            identity.IsMobile,
            false,
            currentUserName,
            "VIEWEINSTELLUNGEN",
            "IXVONIX");

        ViewSettingsResolutionResult resolution = ViewSettings
            .ResolveViewSettingsCoherently(
                connection,
                ConnectionManager.GetProvider(),
                resolutionRequest,
                transaction);
        // A null write context means the destination cannot be written, and the request is
        // rejected.
        ViewSettingsWriteContext writeContext = ViewSettings
            .PrepareWriteContext(resolution, resolutionRequest, true)
            ?? throw new ViewDialogRequestException(
                "grid-destination-invalid", "The Grid destination could not be prepared.");

        ViewDialogPreparedViewDocument document = CreateGridDocumentPlan(
            resolutionRequest, resolution, writeContext, resolutionClassId);
        // The marker-table flag from the probe is passed to the store, so a capture can run on a
        // schema without that table.
        ViewDialogSnapshotStore store = new(
            freshCommand,
            currentUserId,
            owners.ViewSettingsOwnerId,
            owners.IxvonixOwnerId,
            owners.TreeFallbackOwnerId,
            schema.MarkerTableExists,
            false);

        ViewDialogPreparedSourceCandidate destinationCandidate = CreateGridDestinationCandidate(document);
        IReadOnlyList<ViewDialogSnapshotRecord> destinationRecords = store
            .CaptureXmlCandidate(destinationCandidate);
        var candidates = new List<GridCandidateCapture>();
        // IsAbsent is true when no captured record exists, which includes an empty record list.
        // Each candidate's fingerprint covers only its own records.
        foreach (ViewDialogPreparedSourceCandidate candidate in document.SourceCandidates)
        {
            IReadOnlyList<ViewDialogSnapshotRecord> records = store.CaptureXmlCandidate(candidate);
            candidate.IsAbsent = records.All(record => !record.Exists);
            candidate.SnapshotFingerprint = ViewDialogFingerprint.Compute(records);
            candidates.Add(new GridCandidateCapture(candidate, records));
        }

        // Pinning runs after every candidate is captured, because it relies on IsAbsent and on the
        // records gathered above.
        PinSelectedGridCandidate(document, resolution, candidates, currentUserName);
        IReadOnlyList<ViewDialogSnapshotRecord> preferenceRecords = store.CaptureShowDisplayName();
        document.DestinationSnapshotFingerprint = ViewDialogFingerprint.Compute(destinationRecords);
        // The aggregate combines the destination, each candidate keyed by its OrderedReadScope,
        // and the preference records. This is the value LoadGrid returns and SaveGrid compares.
        string gridFingerprint = ViewDialogGridFingerprint.Compute(
            destinationRecords,
            candidates.Select(candidate => new ViewDialogGridSourceSnapshot(
                candidate.Prepared.OrderedReadScope,
                candidate.Records)),
            preferenceRecords);

        return new GridCapture(
            schema,
            owners,
            resolutionRequest,
            resolution,
            document,
            destinationRecords,
            candidates,
            preferenceRecords,
            gridFingerprint);
    }

    /// <summary>
    /// Turns the resolver result and write context into a document plan that names the destination,
    /// the selected child and the ordered source candidates.
    /// </summary>
    private static ViewDialogPreparedViewDocument CreateGridDocumentPlan(
        ViewSettingsResolutionRequest request,
        ViewSettingsResolutionResult resolution,
        ViewSettingsWriteContext writeContext,
        int classId)
    {
        // Only two target classes are accepted. View_Properties maps to a TreeView destination and
        // ViewPropertiesMobile to a MobileGrid destination, and any other class rejects the
        // request.
        ViewDialogPreparedDestinationKind destinationKind = writeContext.TargetClassName switch
        {
            "View_Properties" => ViewDialogPreparedDestinationKind.TreeView,
            "ViewPropertiesMobile" => ViewDialogPreparedDestinationKind.MobileGrid,
            _ => throw new ViewDialogRequestException(
                "grid-destination-invalid", "The Grid destination class is unsupported.")
        };
        ViewDialogPreparedResolutionStage stage = MapResolutionStage(resolution.Stage);
        // Class-default and generated-metadata stages give the Ignore child policy. Every other
        // stage, including None, requires a child.
        bool schemaOnly = resolution.Stage is ViewSettingsResolutionStage.XmlClassDefaults or
            ViewSettingsResolutionStage.LegacyClassDefaults or
            ViewSettingsResolutionStage.GeneratedMetadata;

        return new ViewDialogPreparedViewDocument
        {
            DestinationKind = destinationKind,
            DestinationKey = writeContext.TargetKey,
            DestinationChildName = writeContext.TargetViewName,
            SelectedChildName = GetSelectedGridChildName(request, resolution),
            ResolutionStage = stage,
            ChildPolicy = schemaOnly
                ? ViewDialogPreparedChildPolicy.Ignore
                : ViewDialogPreparedChildPolicy.Require,
            SourceCandidates = CreateGridSourceCandidates(request, classId)
        };
    }

    /// <summary>
    /// Lists the sources in the order the resolver consults them. For a mobile lookup "Orders -
    /// Mobile" with class 12, this gives 12 entries with scopes 0 to 11. They are: the mobile pair,
    /// the desktop pair for "Orders", the XML and legacy class-default triples keyed
    /// _classdefaults_12, the IXVONIX desktop entry, and _metadata_12. A non-mobile request with
    /// class 0 gives only 3 entries.
    /// </summary>
    private static List<ViewDialogPreparedSourceCandidate> CreateGridSourceCandidates(
        ViewSettingsResolutionRequest request,
        int classId)
    {
        var candidates = new List<ViewDialogPreparedSourceCandidate>();
        if (request.Mobile)
        {
            AddGridOwnerPair(
                candidates,
                ViewDialogPreparedResolutionStage.MobileNamed,
                ViewDialogPreparedSourceKind.MobileGrid,
                request.LookupViewName, 0);
        }

        // The " - Mobile" suffix is removed only for mobile requests whose name ends with it
        // exactly. Otherwise the lookup name is used as it stands.
        string desktopViewName = request.Mobile &&
                                 request.LookupViewName.EndsWith(" - Mobile", StringComparison.Ordinal)
            ? request.LookupViewName[..^" - Mobile".Length]
            : request.LookupViewName;
        AddGridOwnerPair(
            candidates,
            ViewDialogPreparedResolutionStage.DesktopNamed,
            ViewDialogPreparedSourceKind.TreeView,
            desktopViewName, 0);

        // Class-keyed candidates are added only for a positive class id.
        if (classId > 0)
        {
            string key = "_classdefaults_" + classId.ToString(CultureInfo.InvariantCulture);
            AddGridOwnerTriple(
                candidates,
                ViewDialogPreparedResolutionStage.XmlClassDefaults,
                ViewDialogPreparedSourceKind.TreeView,
                key, classId);
            AddGridOwnerTriple(
                candidates,
                ViewDialogPreparedResolutionStage.LegacyClassDefaults,
                ViewDialogPreparedSourceKind.LegacyClassDefaults,
                key, classId);
        }

        AddGridCandidate(
            candidates,
            ViewDialogPreparedResolutionStage.IxvonixDesktopNamed,
            ViewDialogPreparedSourceKind.TreeView,
            ViewDialogPreparedSourceOwnerRole.Ixvonix,
            desktopViewName, 0);
        if (classId > 0)
        {
            AddGridCandidate(
                candidates,
                ViewDialogPreparedResolutionStage.GeneratedMetadata,
                ViewDialogPreparedSourceKind.GeneratedMetadata,
                ViewDialogPreparedSourceOwnerRole.TreeViewFallback,
                "_metadata_" + classId.ToString(CultureInfo.InvariantCulture), classId);
        }

        return candidates;
    }

    /// <summary>
    /// Adds one candidate for the current user and one for the view-settings owner, in that order.
    /// </summary>
    private static void AddGridOwnerPair(
        ICollection<ViewDialogPreparedSourceCandidate> candidates,
        ViewDialogPreparedResolutionStage stage,
        ViewDialogPreparedSourceKind kind,
        string key,
        int classId)
    {
        AddGridCandidate(candidates, stage, kind, ViewDialogPreparedSourceOwnerRole.CurrentUser, key, classId);
        AddGridCandidate(candidates, stage, kind, ViewDialogPreparedSourceOwnerRole.ViewSettings, key, classId);
    }

    /// <summary>
    /// Adds the same pair as AddGridOwnerPair, followed by an IXVONIX candidate.
    /// </summary>
    private static void AddGridOwnerTriple(
        ICollection<ViewDialogPreparedSourceCandidate> candidates,
        ViewDialogPreparedResolutionStage stage,
        ViewDialogPreparedSourceKind kind,
        string key,
        int classId)
    {
        AddGridOwnerPair(candidates, stage, kind, key, classId);
        AddGridCandidate(candidates, stage, kind, ViewDialogPreparedSourceOwnerRole.Ixvonix, key, classId);
    }

    private static void AddGridCandidate(
        ICollection<ViewDialogPreparedSourceCandidate> candidates,
        ViewDialogPreparedResolutionStage stage,
        ViewDialogPreparedSourceKind kind,
        ViewDialogPreparedSourceOwnerRole ownerRole,
        string key,
        int classId)
    {
        // OrderedReadScope is the list count at insertion, so it equals the candidate's index when
        // every entry is appended through this method.
        candidates.Add(new ViewDialogPreparedSourceCandidate
        {
            OrderedReadScope = candidates.Count,
            ResolutionStage = stage,
            SourceKind = kind,
            OwnerRole = ownerRole,
            SourceKey = key,
            ClassId = classId
        });
    }

    /// <summary>
    /// The destination is captured as a current-user entry under the destination key with class 0.
    /// It is kept apart from SourceCandidates, so its OrderedReadScope is never assigned.
    /// </summary>
    private static ViewDialogPreparedSourceCandidate CreateGridDestinationCandidate(
        ViewDialogPreparedViewDocument document) =>
        new()
        {
            ResolutionStage = ViewDialogPreparedResolutionStage.None,
            SourceKind = document.DestinationKind == ViewDialogPreparedDestinationKind.MobileGrid
                ? ViewDialogPreparedSourceKind.MobileGrid
                : ViewDialogPreparedSourceKind.TreeView,
            OwnerRole = ViewDialogPreparedSourceOwnerRole.CurrentUser,
            SourceKey = document.DestinationKey,
            ClassId = 0
        };

    /// <summary>
    /// Marks which captured candidate the resolver actually used, so the prepared save can refer to
    /// it by scope and, for XML sources, by row.
    /// </summary>
    private static void PinSelectedGridCandidate(
        ViewDialogPreparedViewDocument document,
        ViewSettingsResolutionResult resolution,
        IReadOnlyList<GridCandidateCapture> candidates,
        string currentUserName)
    {
        // When nothing was resolved, no candidate is pinned.
        if (resolution.Stage == ViewSettingsResolutionStage.None)
        {
            document.SelectedCandidateOrder = null;
            return;
        }

        ViewDialogPreparedResolutionStage stage = MapResolutionStage(resolution.Stage);
        // The winner must match the stage exactly, the key by ordinal comparison, and the owner
        // through OwnerMatches. The first match in list order is taken.
        GridCandidateCapture? selected = candidates.FirstOrDefault(candidate =>
            candidate.Prepared.ResolutionStage == stage &&
            string.Equals(
                candidate.Prepared.SourceKey, resolution.SourceKey, StringComparison.Ordinal) &&
            OwnerMatches(
                candidate.Prepared.OwnerRole, resolution.SourceOwner, currentUserName));
        // A winner that has no captured records would make the snapshot disagree with the
        // resolver, so the capture is aborted.
        if (selected is null || selected.Prepared.IsAbsent)
        {
            throw new InvalidOperationException(
                "The coherent Grid resolver winner is absent from its captured scope.");
        }

        document.SelectedCandidateOrder = selected.Prepared.OrderedReadScope;
        // Only XML-backed kinds get a row ordinal. Legacy and metadata sources keep their default
        // SelectedOrdinal.
        if (selected.Prepared.SourceKind is
            ViewDialogPreparedSourceKind.TreeView or
            ViewDialogPreparedSourceKind.MobileGrid)
        {
            selected.Prepared.SelectedOrdinal = FindSelectedXmlOrdinal(
                selected.Records, resolution.SourceXml);
        }
    }

    /// <summary>
    /// User names are compared case-insensitively. The TreeViewFallback role matches only a null or
    /// empty owner.
    /// </summary>
    private static bool OwnerMatches(
        ViewDialogPreparedSourceOwnerRole role,
        string sourceOwner,
        string currentUserName) =>
        role switch
        {
            ViewDialogPreparedSourceOwnerRole.CurrentUser => string.Equals(sourceOwner, currentUserName, StringComparison.OrdinalIgnoreCase),
            ViewDialogPreparedSourceOwnerRole.ViewSettings => string.Equals(sourceOwner, "VIEWEINSTELLUNGEN", StringComparison.OrdinalIgnoreCase),
            ViewDialogPreparedSourceOwnerRole.Ixvonix => string.Equals(sourceOwner, "IXVONIX", StringComparison.OrdinalIgnoreCase),
            ViewDialogPreparedSourceOwnerRole.TreeViewFallback => string.IsNullOrEmpty(sourceOwner),
            _ => false
        };

    private static int FindSelectedXmlOrdinal(
        IReadOnlyList<ViewDialogSnapshotRecord> records,
        string sourceXml)
    {
        // Exactly one record whose key contains "/base/" is expected. SingleOrDefault throws if
        // there is more than one, and the null case throws here.
        ViewDialogSnapshotRecord baseRecord = records.SingleOrDefault(record =>
                                                  record.Key.Contains("/base/", StringComparison.Ordinal))
                                              ?? throw new InvalidOperationException(
                                                  "The selected Grid XML base scope is missing.");
        var selected = -1;
        // The loop does not stop at the first match, so the last equal row wins. If rows 1 and 3
        // both equal the source XML, the result is 3.
        for (var index = 0; index < baseRecord.Rows.Count; index++)
        {
            object? value = ReadField(baseRecord.Rows[index], "GO_DATA");
            // Binary GO_DATA is decoded as UTF-8 before the comparison, and any other value type
            // never matches.
            string? goData = value switch
            {
                byte[] bytes => Encoding.UTF8.GetString(bytes),
                string text => text,
                _ => null
            };

            if (string.Equals(goData, sourceXml, StringComparison.Ordinal))
            {
                selected = index;
            }
        }

        if (selected < 0)
        {
            throw new InvalidOperationException(
                "The selected Grid XML row could not be pinned.");
        }
        return selected;
    }

    /// <summary>
    /// Maps each resolver stage to the prepared stage of the same name. An unknown stage throws
    /// instead of falling back to a default.
    /// </summary>
    private static ViewDialogPreparedResolutionStage MapResolutionStage(
        ViewSettingsResolutionStage stage) =>
        stage switch
        {
            ViewSettingsResolutionStage.None => ViewDialogPreparedResolutionStage.None,
            ViewSettingsResolutionStage.MobileNamed => ViewDialogPreparedResolutionStage.MobileNamed,
            ViewSettingsResolutionStage.DesktopNamed => ViewDialogPreparedResolutionStage.DesktopNamed,
            ViewSettingsResolutionStage.XmlClassDefaults => ViewDialogPreparedResolutionStage.XmlClassDefaults,
            ViewSettingsResolutionStage.LegacyClassDefaults => ViewDialogPreparedResolutionStage.LegacyClassDefaults,
            ViewSettingsResolutionStage.IxvonixDesktopNamed => ViewDialogPreparedResolutionStage.IxvonixDesktopNamed,
            ViewSettingsResolutionStage.GeneratedMetadata => ViewDialogPreparedResolutionStage.GeneratedMetadata,
            _ => throw new InvalidOperationException("The Grid resolution stage is unsupported.")
        };
}
