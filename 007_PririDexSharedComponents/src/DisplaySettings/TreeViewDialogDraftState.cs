/*
 * Keeps the editable draft of a tree view's display settings between loading them and saving them:
 * shared options, the display-name flag, class link membership and a mask of field and literal
 * entries per class. Each load starts with BeginLoad, which hands out a generation number;
 * TryApplyLoad or FailLoad only take effect while that number is still current, so stale responses
 * are dropped. The first accepted response fixes the shared values and fingerprints, and later
 * responses only add class drafts. The UI then writes its edits back through the Capture and Set
 * methods. CreateSaveRequest validates and packages the changes, and CurrentStateEqualsSave checks
 * a reload against that request.
 */
using PririDex.Common.DisplaySettings;
using PririDex.Common.Requests;
using PririDex.SharedComponents.TreeViewDialog;

namespace PririDex.SharedComponents.DisplaySettings;

internal sealed class TreeViewDialogDraftState : IDisposable
{
    /// <summary>
    /// Upper bound for the length that ValidateSaveMask computes for one class mask.
    /// </summary>
    private const int MaximumTreeMaskLength = 1000;

    /// <summary>
    /// One entry per loaded class, keyed by class id; an entry is added once and kept across later
    /// loads, so edits made before another class loads stay in place.
    /// </summary>
    private readonly Dictionary<int, StoredClassDraft> _classDrafts = new();
    private ViewDialogCapabilities _capabilities = new();
    /// <summary>
    /// Incremented by BeginLoad, TryActivateLoadedClass and Dispose; any generation handed out
    /// earlier then no longer matches and its response is ignored.
    /// </summary>
    private long _loadGeneration;
    private int? _requestedClassId;
    private int? _activeClassId;
    private bool _sharedValuesLoaded;
    private string? _runtimeGridContextFingerprint;
    private ViewDialogViewOptions? _viewOptions;
    private ViewDialogViewOptions? _viewOptionsAtLoad;
    /// <summary>
    /// The effective option values the UI first showed, set once by
    /// SetEffectiveTreeViewOptionsAtLoad and used by CaptureTreeViewOptions to tell user edits
    /// apart from defaults.
    /// </summary>
    private ViewDialogViewOptions? _effectiveTreeViewOptionsAtLoad;
    private ViewDialogShowDisplayName? _showDisplayName;
    private bool _showDisplayNameAtLoad;
    /// <summary>
    /// Sorted, distinct link class ids from the first load; this is the baseline that
    /// GetLinkChanges and CurrentStateEqualsSave compare against.
    /// </summary>
    private List<int> _effectiveLinkClassIds = [];
    /// <summary>
    /// Working link membership, edited by SetClassLinkMembership.
    /// </summary>
    private HashSet<int> _currentLinkClassIds = [];
    private bool _disposed;

    internal int? ActiveClassId => _activeClassId;

    internal string? SharedBaselineFingerprint { get; private set; }

    internal bool HasSharedValues => _sharedValuesLoaded;

    internal bool CanSave => _sharedValuesLoaded && _capabilities.CanSave;

    internal string? UnavailableReason => _capabilities.UnavailableReason;

    /// <summary>
    /// Returns a copy, so callers cannot change the draft through it.
    /// </summary>
    internal ViewDialogViewOptions? ViewOptions => Clone(_viewOptions);

    /// <summary>
    /// Compares a saved ExpandLevel with the value as loaded, not with the current draft; it is
    /// false when either side is missing.
    /// </summary>
    internal bool IsExpandLevelChanged(ViewDialogViewOptions? saved)
    {
        if (saved is null || _viewOptionsAtLoad is null) return false;
        return saved.ExpandLevel != _viewOptionsAtLoad.ExpandLevel;
    }

    internal ViewDialogShowDisplayName? ShowDisplayName => Clone(_showDisplayName);

    internal IReadOnlyList<int> EffectiveLinkClassIds => _effectiveLinkClassIds.ToList();

    /// <summary>
    /// Rejects zero or negative ids, while null means a load of the shared values only; the
    /// returned generation must be passed back to TryApplyLoad or FailLoad.
    /// </summary>
    internal long BeginLoad(int? requestedClassId)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (requestedClassId is <= 0)
            throw new ArgumentOutOfRangeException(nameof(requestedClassId));

        _requestedClassId = requestedClassId;
        return ++_loadGeneration;
    }

    /// <summary>
    /// Returns false without changing any state when the load is stale, disposed, not a tree
    /// response or incomplete.
    /// </summary>
    internal bool TryApplyLoad(long generation, LoadViewDialogResponse? response)
    {
        if (_disposed)
            return false;
        if (generation != _loadGeneration)
            return false;
        if (response is null || response.Kind != ViewDialogKind.Tree)
            return false;
        if (response.Values is not { } values)
            return false;

        ViewDialogTreeLoadValues? tree = values.Tree;
        if (string.IsNullOrWhiteSpace(response.BaselineFingerprint)
            || (response.RuntimeGridContextFingerprint is not null && !IsFingerprint(response.RuntimeGridContextFingerprint))
            || tree?.ViewOptions is null
            || values.ShowDisplayName is null
            || tree.Classes is null
            || tree.EffectiveLinkClassIds is null
            || response.Capabilities is null)
        {
            return false;
        }

        ViewDialogTreeClassDraft? loadedClass = null;
        // A class load must return exactly the requested class and nothing else; a load without a
        // requested class must return no classes at all.
        if (_requestedClassId is int requestedClassId)
        {
            if (tree.Classes.Count != 1 || tree.Classes[0] is not { } requestedDraft ||
                requestedDraft.ClassId != requestedClassId)
                return false;
            loadedClass = requestedDraft;
            if (!IsValidClassDraft(loadedClass)) return false;
        }
        else if (tree.Classes.Count != 0)
        {
            return false;
        }

        // Shared values are taken only from the first accepted response. Later responses must
        // carry the same runtime grid context fingerprint (null matches null) or are rejected
        // before their class is stored.
        if (!_sharedValuesLoaded)
        {
            SharedBaselineFingerprint = response.BaselineFingerprint;
            _runtimeGridContextFingerprint = response.RuntimeGridContextFingerprint;
            _viewOptions = Clone(tree.ViewOptions);
            _viewOptionsAtLoad = Clone(tree.ViewOptions);
            _showDisplayName = Clone(values.ShowDisplayName);
            _showDisplayNameAtLoad = values.ShowDisplayName.Value;
            _capabilities = Clone(response.Capabilities);
            // Duplicates are dropped and ids sorted, so the effective list and the working set
            // start equal and GetLinkChanges starts out empty.
            _effectiveLinkClassIds = tree.EffectiveLinkClassIds.Distinct().Order().ToList();
            _currentLinkClassIds = _effectiveLinkClassIds.ToHashSet();
            _sharedValuesLoaded = true;
        }
        else if (!string.Equals(
            _runtimeGridContextFingerprint,
            response.RuntimeGridContextFingerprint,
            StringComparison.Ordinal))
        {
            return false;
        }

        if (loadedClass is not null)
        {
            // An existing draft is not replaced, so reloading a class that has been edited keeps
            // the user's mask; the class still becomes the active one.
            if (!_classDrafts.ContainsKey(loadedClass.ClassId))
                _classDrafts.Add(loadedClass.ClassId, new StoredClassDraft(loadedClass));
            _activeClassId = loadedClass.ClassId;
        }
        return true;
    }

    /// <summary>
    /// Switches to a class that is already stored without loading it; bumping the generation
    /// invalidates any load still running, so its response cannot switch the class back.
    /// </summary>
    internal bool TryActivateLoadedClass(int classId)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_classDrafts.ContainsKey(classId))
            return false;

        ++_loadGeneration;
        _requestedClassId = null;
        _activeClassId = classId;
        return true;
    }

    /// <summary>
    /// Clears the pending class request only when the generation is still current; false means the
    /// failure belongs to a superseded load.
    /// </summary>
    internal bool FailLoad(long generation)
    {
        if (_disposed)
            return false;
        if (generation != _loadGeneration)
            return false;
        _requestedClassId = null;
        return true;
    }

    /// <summary>
    /// Hands out a copy of the current draft; on a miss the out value is null despite its
    /// non-nullable type.
    /// </summary>
    internal bool TryGetClassDraft(int classId, out ViewDialogTreeClassDraft draft)
    {
        if (_classDrafts.TryGetValue(classId, out StoredClassDraft stored))
        {
            draft = Clone(stored.Current);
            return true;
        }
        draft = null!;
        return false;
    }

    /// <summary>
    /// Silently ignored when no class is active. The entries are copied before they are checked, so
    /// a caller's later changes do not reach the draft.
    /// </summary>
    internal void CaptureActiveMask(IEnumerable<ViewDialogTreeMaskEntry> entries)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_activeClassId is not int activeClassId ||
            !_classDrafts.TryGetValue(activeClassId, out StoredClassDraft stored))
            return;

        List<ViewDialogTreeMaskEntry> copied = entries.Select(Clone).ToList();
        // Every entry needs a non-blank row id, with row ids compared ordinally; on failure the
        // stored mask is left as it was.
        if (!HasUniqueRowIds(copied))
            throw new ArgumentException("Tree mask row IDs must be present and unique.", nameof(entries));
        stored.Current.MaskEntries = copied;
    }


    /// <summary>
    /// Takes effect only once, after shared values exist; later calls are ignored so the first
    /// values the UI showed stay the reference.
    /// </summary>
    internal void SetEffectiveTreeViewOptionsAtLoad(ViewDialogViewOptions options)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_sharedValuesLoaded && _effectiveTreeViewOptionsAtLoad is null)
            _effectiveTreeViewOptionsAtLoad = Clone(options);
    }

    /// <summary>
    /// Does nothing until both the loaded and the initial effective options are known. Only the
    /// seven tree-relevant options are updated; the others keep their loaded values.
    /// </summary>
    internal void CaptureTreeViewOptions(ViewDialogViewOptions current)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_viewOptions is null || _viewOptionsAtLoad is null ||
            _effectiveTreeViewOptionsAtLoad is null) return;
        ViewDialogViewOptions loaded = _viewOptionsAtLoad;
        ViewDialogViewOptions initial = _effectiveTreeViewOptionsAtLoad;
        // Example: if ExpandLevel was loaded as null, the UI first showed 2 and still shows 2, the
        // draft keeps null; if the user changes it to 3, the draft becomes 3.
        _viewOptions.ShowClassIcons = RetainLoadedValue(
            loaded.ShowClassIcons, initial.ShowClassIcons, current.ShowClassIcons);
        _viewOptions.ShowOnlyValid = RetainLoadedValue(
            loaded.ShowOnlyValid, initial.ShowOnlyValid, current.ShowOnlyValid);
        _viewOptions.ShowOnlyNewestVersion = RetainLoadedValue(
            loaded.ShowOnlyNewestVersion, initial.ShowOnlyNewestVersion,
            current.ShowOnlyNewestVersion);
        _viewOptions.SaveLastSelection = RetainLoadedValue(
            loaded.SaveLastSelection, initial.SaveLastSelection,
            current.SaveLastSelection);
        _viewOptions.AblageReihenfolge = RetainLoadedValue(
            loaded.AblageReihenfolge, initial.AblageReihenfolge,
            current.AblageReihenfolge);
        _viewOptions.ExpandLevel = RetainLoadedValue(
            loaded.ExpandLevel, initial.ExpandLevel, current.ExpandLevel);
        _viewOptions.ExpandLevelLinkList = RetainLoadedValue(
            loaded.ExpandLevelLinkList, initial.ExpandLevelLinkList,
            current.ExpandLevelLinkList);
    }

    /// <summary>
    /// Changed compares with the loaded value, so toggling the flag twice reports no change.
    /// </summary>
    internal void CaptureShowDisplayName(bool value)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_showDisplayName is not null)
        {
            _showDisplayName.Value = value;
            _showDisplayName.Changed = value != _showDisplayNameAtLoad;
        }
    }

    /// <summary>
    /// Non-positive ids are never linked.
    /// </summary>
    internal bool IsClassLinked(int classId)
        => classId > 0 && _currentLinkClassIds.Contains(classId);

    /// <summary>
    /// Only classes with a stored draft can change membership; adding or removing twice has no
    /// further effect because the working set is a hash set.
    /// </summary>
    internal void SetClassLinkMembership(int classId, bool isLinked)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_sharedValuesLoaded || !_classDrafts.ContainsKey(classId))
            throw new ArgumentOutOfRangeException(
                nameof(classId),
                "The class must be loaded before its link membership can change.");
        if (isLinked) _currentLinkClassIds.Add(classId);
        else _currentLinkClassIds.Remove(classId);
    }

    /// <summary>
    /// Example: a baseline of {2,5} with a working set of {5,7} gives Added [7] and Removed [2];
    /// null means nothing changed.
    /// </summary>
    internal ViewDialogTreeLinkDelta? GetLinkChanges()
    {
        List<int> added = _currentLinkClassIds.Except(_effectiveLinkClassIds).Order().ToList();
        List<int> removed = _effectiveLinkClassIds.Except(_currentLinkClassIds).Order().ToList();
        return added.Count == 0 && removed.Count == 0
            ? null
            : new ViewDialogTreeLinkDelta { AddedClassIds = added, RemovedClassIds = removed };
    }

    /// <summary>
    /// A class counts as edited when its current mask differs from its mask at load by order or
    /// content; the result is sorted by class id and returns copies.
    /// </summary>
    internal IReadOnlyList<ViewDialogTreeClassDraft> GetEditedClassDrafts() =>
        _classDrafts.Values
            .Where(stored => !MaskEquals(stored.Original.MaskEntries, stored.Current.MaskEntries))
            .OrderBy(stored => stored.Current.ClassId)
            .Select(stored => Clone(stored.Current))
            .ToList();

    /// <summary>
    /// Convenience overloads without a grid view key; the first one also discards the validation
    /// failure.
    /// </summary>
    internal SaveViewDialogRequest? CreateSaveRequest(ViewDialogViewIdentity identity) =>
        CreateSaveRequest(
            identity,
            runtimeGridViewKey: null,
            out _);

    internal SaveViewDialogRequest? CreateSaveRequest(
        ViewDialogViewIdentity identity,
        out TreeViewDialogSaveValidationFailure? failure) =>
        CreateSaveRequest(
            identity,
            runtimeGridViewKey: null,
            out failure);

    /// <summary>
    /// Returns null with no failure when saving is not possible yet (no shared values, no save
    /// capability or no view name). Returns null with a failure when the options or a mask are
    /// invalid.
    /// </summary>
    internal SaveViewDialogRequest? CreateSaveRequest(
        ViewDialogViewIdentity identity,
        string? runtimeGridViewKey,
        out TreeViewDialogSaveValidationFailure? failure)
    {
        ArgumentNullException.ThrowIfNull(identity);
        failure = null;
        if (!CanSave || string.IsNullOrWhiteSpace(SharedBaselineFingerprint) ||
            _viewOptions is null || _showDisplayName is null ||
            string.IsNullOrWhiteSpace(identity.ViewName))
            return null;
        if (!IsValidTreeOptions(_viewOptions))
        {
            failure = new()
            {
                Target = TreeViewDialogSaveValidationTarget.ViewOptions,
                Message = "Die Einstellungen für die gesamte Ansicht enthalten einen ungültigen Wert."
            };
            return null;
        }
        // Validates only edited classes, in class id order, and stops at the first failure, so the
        // failure always refers to the lowest invalid class id.
        foreach (StoredClassDraft stored in _classDrafts.Values
            .Where(item => !MaskEquals(item.Original.MaskEntries, item.Current.MaskEntries))
            .OrderBy(item => item.Current.ClassId))
        {
            failure = ValidateSaveMask(stored.Current);
            if (failure is not null) return null;
        }

        return new SaveViewDialogRequest
        {
            Kind = ViewDialogKind.Tree,
            View = Clone(identity),
            RuntimeGridViewKey = runtimeGridViewKey,
            BaselineFingerprint = SharedBaselineFingerprint,
            RuntimeGridContextFingerprint = _runtimeGridContextFingerprint,
            Tree = new ViewDialogTreeSaveValues
            {
                EditedClasses = GetEditedClassDrafts().Select(Clone).ToList(),
                LinkChanges = Clone(GetLinkChanges()),
                ViewOptions = Clone(_viewOptions)
            },
            ShowDisplayName = Clone(_showDisplayName)
        };
    }

    /// <summary>
    /// Checks whether a fresh load shows exactly what the request saved. The response must be
    /// complete and hold exactly the edited classes, and each mask, the fingerprint, the tree
    /// options, the link set and the display-name value must match.
    /// </summary>
    internal bool CurrentStateEqualsSave(
        SaveViewDialogRequest? request,
        LoadViewDialogResponse response)
    {
        if (request?.Kind != ViewDialogKind.Tree ||
            request.Tree?.EditedClasses is null || request.Tree.ViewOptions is null ||
            request.ShowDisplayName is null ||
            !IsCompleteTreeLoad(
                response,
                request.Tree.EditedClasses.Select(item => item.ClassId)))
            return false;

        ViewDialogTreeLoadValues tree = response.Values!.Tree!;
        Dictionary<int, ViewDialogTreeClassDraft> currentClasses =
            tree.Classes.ToDictionary(item => item.ClassId);
        bool classesApplied = request.Tree.EditedClasses.All(expected =>
            currentClasses.TryGetValue(expected.ClassId, out ViewDialogTreeClassDraft? current) &&
            MaskEquals(current.MaskEntries, expected.MaskEntries));
        // The expected link set is the baseline from the first load plus the added ids minus the
        // removed ids.
        HashSet<int> appliedLinks = _effectiveLinkClassIds.ToHashSet();
        if (request.Tree.LinkChanges is not null)
        {
            appliedLinks.UnionWith(request.Tree.LinkChanges.AddedClassIds);
            appliedLinks.ExceptWith(request.Tree.LinkChanges.RemovedClassIds);
        }

        return classesApplied
            && string.Equals(response.RuntimeGridContextFingerprint, request.RuntimeGridContextFingerprint, StringComparison.Ordinal)
            && ViewOptionsEqual(tree.ViewOptions, request.Tree.ViewOptions)
            && tree.EffectiveLinkClassIds.ToHashSet().SetEquals(appliedLinks)
            && response.Values.ShowDisplayName!.Value == request.ShowDisplayName.Value;
    }

    /// <summary>
    /// Bumping the generation makes every load token handed out so far stale; unchecked keeps the
    /// increment from throwing at the long limit.
    /// </summary>
    public void Dispose()
    {
        _disposed = true;
        unchecked { ++_loadGeneration; }
        _requestedClassId = null;
    }

    /// <summary>
    /// Original and Current are separate deep copies. Original is never modified and serves as the
    /// reference for edit detection, while CaptureActiveMask replaces Current's mask.
    /// </summary>
    private sealed class StoredClassDraft(ViewDialogTreeClassDraft source)
    {
        internal ViewDialogTreeClassDraft Original { get; } = Clone(source);
        internal ViewDialogTreeClassDraft Current { get; } = Clone(source);
    }

    private static bool IsValidClassDraft(ViewDialogTreeClassDraft draft) =>
        draft.ClassId > 0
        && !string.IsNullOrWhiteSpace(draft.BaselineFingerprint)
        && draft.MaskEntries is not null
        && HasUniqueRowIds(draft.MaskEntries)
        && draft.MaskEntries.All(IsValidMaskEntry);

    /// <summary>
    /// A field entry needs a field with a positive class id and a non-blank name and no literal; a
    /// literal entry needs a literal and no field; any other kind is invalid.
    /// </summary>
    private static bool IsValidMaskEntry(ViewDialogTreeMaskEntry entry)
    {
        if (entry is null)
            return false;
        return entry.Kind switch
        {
            ViewDialogTreeMaskEntryKind.Field =>
                entry.Field is { ClassId: > 0 } &&
                !string.IsNullOrWhiteSpace(entry.Field.FieldName) &&
                entry.Literal is null,
            ViewDialogTreeMaskEntryKind.Literal => entry.Field is null && entry.Literal is not null,
            _ => false
        };
    }

    /// <summary>
    /// Short-circuits at the first null entry, blank row id or repeated row id, since HashSet.Add
    /// returns false for a repeat.
    /// </summary>
    private static bool HasUniqueRowIds(IEnumerable<ViewDialogTreeMaskEntry> entries)
    {
        HashSet<string> rowIds = new(StringComparer.Ordinal);
        return entries.All(entry => entry is not null &&
            !string.IsNullOrWhiteSpace(entry.RowId) && rowIds.Add(entry.RowId));
    }

    /// <summary>
    /// Compares position by position; row ids are ignored, so entries that were only given new ids
    /// still count as equal.
    /// </summary>
    private static bool MaskEquals(
        IReadOnlyList<ViewDialogTreeMaskEntry> left,
        IReadOnlyList<ViewDialogTreeMaskEntry> right)
    {
        return left.Count == right.Count &&
            left.Zip(right).All(pair => EntryEquals(pair.First, pair.Second));
    }

    private static bool EntryEquals(
        ViewDialogTreeMaskEntry left,
        ViewDialogTreeMaskEntry right)
    {
        return left.Kind == right.Kind &&
            string.Equals(left.Literal, right.Literal, StringComparison.Ordinal) &&
            left.Field?.ClassId == right.Field?.ClassId &&
            string.Equals(left.Field?.FieldName, right.Field?.FieldName, StringComparison.Ordinal) &&
            string.Equals(left.Field?.ClassKey, right.Field?.ClassKey, StringComparison.Ordinal);
    }

    /// <summary>
    /// Besides structural checks, every class draft must be valid. The sorted loaded ids must be
    /// distinct and equal the sorted requested ids; for example requested [5,3] matches loaded
    /// [3,5], while a repeated requested id can never match.
    /// </summary>
    internal static bool IsCompleteTreeLoad(
        LoadViewDialogResponse? response,
        IEnumerable<int> classIds)
    {
        if (response is null || response.Kind != ViewDialogKind.Tree ||
            string.IsNullOrWhiteSpace(response.BaselineFingerprint) ||
            (response.RuntimeGridContextFingerprint is not null &&
             !IsFingerprint(response.RuntimeGridContextFingerprint)) ||
            response.Values?.Tree?.ViewOptions is null ||
            response.Values.ShowDisplayName is null ||
            response.Values.Tree.Classes is null ||
            response.Values.Tree.EffectiveLinkClassIds is null ||
            response.Capabilities is null ||
            response.Values.Tree.Classes.Any(item =>
                item is null || !IsValidClassDraft(item)))
        {
            return false;
        }

        int[] requested = classIds.Order().ToArray();
        int[] loaded = response.Values.Tree.Classes.Select(item => item.ClassId).Order().ToArray();
        return loaded.Distinct().Count() == loaded.Length &&
               loaded.AsSpan().SequenceEqual(requested);
    }

    /// <summary>
    /// Accepts the prefix "v1/" followed by 64 characters, each an uppercase hexadecimal digit, for
    /// 67 characters in all.
    /// </summary>
    private static bool IsFingerprint(string candidate) =>
        candidate.Length == 67 && candidate.StartsWith("v1/", StringComparison.Ordinal) &&
        candidate.Skip(3).All(value =>
            value is >= '0' and <= '9' or >= 'A' and <= 'F');

    /// <summary>
    /// Covers the same seven options that CaptureTreeViewOptions updates.
    /// </summary>
    private static bool ViewOptionsEqual(
        ViewDialogViewOptions current,
        ViewDialogViewOptions expected)
    {
        return current.ShowClassIcons == expected.ShowClassIcons
            && current.ShowOnlyValid == expected.ShowOnlyValid
            && current.ShowOnlyNewestVersion == expected.ShowOnlyNewestVersion
            && current.SaveLastSelection == expected.SaveLastSelection
            && current.AblageReihenfolge == expected.AblageReihenfolge
            && current.ExpandLevel == expected.ExpandLevel
            && current.ExpandLevelLinkList == expected.ExpandLevelLinkList;
    }

    /// <summary>
    /// Keeps the loaded value, which may be null, while the value shown in the UI is unchanged, and
    /// otherwise takes the value the UI shows.
    /// </summary>
    private static T? RetainLoadedValue<T>(T? loaded, T? initialEffective, T? currentEffective)
        where T : struct =>
        EqualityComparer<T?>.Default.Equals(initialEffective, currentEffective)
            ? loaded
            : currentEffective;

    /// <summary>
    /// The Clone overloads make deep copies so that no object held here is shared with callers or
    /// responses.
    /// </summary>
    private static ViewDialogTreeClassDraft Clone(ViewDialogTreeClassDraft source) => new()
    {
        ClassId = source.ClassId,
        BaselineFingerprint = source.BaselineFingerprint,
        MaskEntries = source.MaskEntries.Select(Clone).ToList()
    };

    private static ViewDialogTreeMaskEntry Clone(ViewDialogTreeMaskEntry source) => new()
    {
        RowId = source.RowId,
        Kind = source.Kind,
        Literal = source.Literal,
        Field = source.Field is null ? null : new()
        {
            ClassId = source.Field.ClassId,
            FieldName = source.Field.FieldName,
            ClassKey = source.Field.ClassKey
        }
    };

    private static ViewDialogViewOptions? Clone(ViewDialogViewOptions? source) => source is null ? null : new()
    {
        ShowParentInLinkList = source.ShowParentInLinkList,
        ShowClassIcons = source.ShowClassIcons,
        ShowDocStatus = source.ShowDocStatus,
        ShowOnlyValid = source.ShowOnlyValid,
        ShowOnlyNewestVersion = source.ShowOnlyNewestVersion,
        SaveLastSelection = source.SaveLastSelection,
        NaturalSort = source.NaturalSort,
        AutoSizeGrid = source.AutoSizeGrid,
        ShowFilter = source.ShowFilter,
        ShowGrouping = source.ShowGrouping,
        ShowGridFilter = source.ShowGridFilter,
        AblageReihenfolge = source.AblageReihenfolge,
        ExpandLevel = source.ExpandLevel,
        ExpandLevelLinkList = source.ExpandLevelLinkList
    };

    private static ViewDialogShowDisplayName? Clone(ViewDialogShowDisplayName? source) =>
        source is null ? null : new() { Value = source.Value, Changed = source.Changed };

    private static ViewDialogTreeLinkDelta? Clone(ViewDialogTreeLinkDelta? source) =>
        source is null ? null : new()
        {
            AddedClassIds = source.AddedClassIds.ToList(),
            RemovedClassIds = source.RemovedClassIds.ToList()
        };

    private static ViewDialogViewIdentity Clone(ViewDialogViewIdentity source) => new()
    {
        ViewName = source.ViewName,
        IsMobile = source.IsMobile,
        LinkParentClassId = source.LinkParentClassId,
        LinkChildClassId = source.LinkChildClassId,
        LinkObjectId = source.LinkObjectId,
        LinkDirection = source.LinkDirection
    };

    /// <summary>
    /// Computes the mask length as it is built up: a field adds its name length, plus 2 when the
    /// entry before it was also a field, and a literal adds its length plus 2. Example: fields "A1"
    /// and "B" then literal "-" give 2, then 2+2+1=5, then 5+1+2=8.
    /// </summary>
    private static TreeViewDialogSaveValidationFailure? ValidateSaveMask(
        ViewDialogTreeClassDraft draft)
    {
        int maskLength = 0;
        ViewDialogTreeMaskEntryKind? previousKind = null;
        HashSet<string> fieldNames = new(StringComparer.Ordinal);

        foreach (ViewDialogTreeMaskEntry entry in draft.MaskEntries)
        {
            if (entry is null)
                return CreateMaskFailure(
                    draft.ClassId,
                    entry: null,
                    TreeViewDialogSaveValidationTarget.ClassMask,
                    "Die Klassenmaske enthält einen unvollständigen Eintrag.");

            if (entry.Kind is ViewDialogTreeMaskEntryKind.Field)
            {
                // A field must belong to the class being saved, carry a non-blank class key and
                // have a name made only of ASCII letters, digits and underscores.
                if (entry.Field is not { } field ||
                    entry.Literal is not null ||
                    field.ClassId != draft.ClassId ||
                    string.IsNullOrWhiteSpace(field.ClassKey) ||
                    !IsLegacyFieldName(field.FieldName))
                    return CreateMaskFailure(
                        draft.ClassId,
                        entry,
                        TreeViewDialogSaveValidationTarget.Field,
                        "Das Feld kann für diese Klasse nicht gespeichert werden.");

                // Field names are compared ordinally, so names that differ only in case both pass.
                if (!fieldNames.Add(field.FieldName))
                    return CreateMaskFailure(
                        draft.ClassId,
                        entry,
                        TreeViewDialogSaveValidationTarget.Field,
                        "Das Feld ist in dieser Klassenmaske doppelt enthalten.");
                if (previousKind == ViewDialogTreeMaskEntryKind.Field)
                    maskLength += 2;
                maskLength += field.FieldName.Length;
            }
            else if (entry.Kind is ViewDialogTreeMaskEntryKind.Literal)
            {
                // Braces and NUL characters are rejected in literals.
                if (entry.Field is not null ||
                    entry.Literal is null ||
                    entry.Literal.IndexOf('{') >= 0 ||
                    entry.Literal.IndexOf('}') >= 0 ||
                    entry.Literal.IndexOf('\0') >= 0)
                    return CreateMaskFailure(
                        draft.ClassId,
                        entry,
                        TreeViewDialogSaveValidationTarget.Literal,
                        "Der Trenner enthält ein nicht unterstütztes Zeichen.");
                maskLength += entry.Literal.Length + 2;
            }
            else
            {
                return CreateMaskFailure(
                    draft.ClassId,
                    entry,
                    TreeViewDialogSaveValidationTarget.ClassMask,
                    "Die Klassenmaske enthält einen unbekannten Eintrag.");
            }

            // Checked after each entry, so the failure points at the entry that pushed the length
            // past the limit.
            if (maskLength > MaximumTreeMaskLength)
            {
                TreeViewDialogSaveValidationTarget target = entry.Kind == ViewDialogTreeMaskEntryKind.Literal
                    ? TreeViewDialogSaveValidationTarget.Literal
                    : TreeViewDialogSaveValidationTarget.Field;
                return CreateMaskFailure(
                    draft.ClassId,
                    entry,
                    target,
                    "Die Klassenmaske ist länger als 1000 Zeichen.");
            }
            previousKind = entry.Kind;
        }

        return null;
    }

    /// <summary>
    /// With a null entry the row id and field name of the failure stay null.
    /// </summary>
    private static TreeViewDialogSaveValidationFailure CreateMaskFailure(
        int classId,
        ViewDialogTreeMaskEntry? entry,
        TreeViewDialogSaveValidationTarget target,
        string message) =>
        new()
        {
            Target = target,
            ClassId = classId,
            RowId = entry?.RowId,
            FieldName = entry?.Field?.FieldName,
            Message = message
        };
    /// <summary>
    /// Allows 1 to 255 characters, each an ASCII letter, digit or underscore.
    /// </summary>
    private static bool IsLegacyFieldName(string? fieldName)
    {
        if (string.IsNullOrEmpty(fieldName) || fieldName.Length > 255)
            return false;
        return fieldName.All(value =>
            value is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '_');
    }

    /// <summary>
    /// Grid-only options must be absent from a tree save; expand levels may be absent or zero or
    /// more.
    /// </summary>
    private static bool IsValidTreeOptions(ViewDialogViewOptions options) =>
        options.ShowParentInLinkList is null
        && options.ShowDocStatus is null
        && options.NaturalSort is null
        && options.AutoSizeGrid is null
        && options.ShowFilter is null
        && options.ShowGrouping is null
        && options.ShowGridFilter is null
        && (options.ExpandLevel is null || options.ExpandLevel >= 0)
        && (options.ExpandLevelLinkList is null || options.ExpandLevelLinkList >= 0);

    private static ViewDialogCapabilities Clone(ViewDialogCapabilities source) => new()
    {
        DialogSaveVersion = source.DialogSaveVersion,
        BridgeProtocolVersion = source.BridgeProtocolVersion,
        SchemaReady = source.SchemaReady,
        AtomicDisplayName = source.AtomicDisplayName,
        ExplicitEmptyTreeLinks = source.ExplicitEmptyTreeLinks,
        CanSave = source.CanSave,
        UnavailableReason = source.UnavailableReason
    };
}
