/*
 * Resolves the AI agent's class metadata from the ClassManager and caches it against the manager's
 * Version string. Current rebuilds that state whenever the version changes. ResolveLinkClassId
 * walks the source class's superclass chain through GetHierarchy. It then scans each class's
 * LinkingClass link combinations for one that joins the chain to the vector-data class or its base
 * class. A cycle in the superclass chain raises an InvalidOperationException.
 */
using PririDex.Common.Enum;
using PririDex.Common.Objects.Seltavan;

namespace PririDex.Server.WebApi.Services.Ai;

/// <summary>Resolved AI agent metadata. Null properties identify missing configuration without falling back to values with another name.</summary>
public sealed record AiDataModelState(
    Class VectorDataClass,
    Class AiCommandClass,
    Class VectorDataBaseClass,
    Class AiCommandBaseClass)
{
    /// <summary>
    /// Needs all four classes to be present. A VectorData or AiCommand class with SuperClassId 0
    /// has no base class, so it counts as not installed.
    /// </summary>
    public bool IsInstalled =>
        VectorDataClass is not null
        && AiCommandClass is not null
        && VectorDataBaseClass is not null
        && AiCommandBaseClass is not null;
}

public sealed class AiDataModel : IAiDataModel
{
    private readonly ClassManager _classManager;
    /// <summary>
    /// The lock serialises rebuilds of the cached pair below. The version and the state are written
    /// together inside it.
    /// </summary>
    private readonly object _cacheLock = new();
    private string _cachedVersion;
    private AiDataModelState _cachedState;

    public AiDataModel(ClassManager classManager)
    {
        _classManager = classManager;
    }

    public AiDataModelState Current
    {
        get
        {
            // The version is read before resolving. If the version moves on during a rebuild, the
            // stored older version makes the next call rebuild again.
            string version = _classManager.Version;
            AiDataModelState cached = _cachedState;
            // Lock-free fast path for the common case where the class model has not changed since
            // the last resolve.
            if (cached is not null && string.Equals(_cachedVersion, version, StringComparison.Ordinal))
                return cached;

            lock (_cacheLock)
            {
                // Checks again under the lock, so callers that missed the fast path at the same
                // time trigger only one ResolveState.
                if (_cachedState is null || !string.Equals(_cachedVersion, version, StringComparison.Ordinal))
                {
                    _cachedState = ResolveState();
                    _cachedVersion = version;
                }

                return _cachedState;
            }
        }
    }

    public int? ResolveLinkClassId(int sourceClassId)
    {
        AiDataModelState state = Current;
        if (!state.IsInstalled || state.VectorDataClass is null)
            return null;

        Class sourceClass = _classManager.GetClass(sourceClassId);
        if (sourceClass is null)
            return null;

        IReadOnlyList<Class> hierarchy = GetHierarchy(sourceClass);
        HashSet<int> hierarchyIds = hierarchy.Select(item => item.Id).ToHashSet();
        // Example: VectorData id 40 with SuperClassId 12 gives the set {40, 12}. A link declared
        // against the base class then matches as well.
        var aiClassIds = new HashSet<int> { state.VectorDataClass.Id };
        if (state.VectorDataClass.SuperClassId > 0)
            aiClassIds.Add(state.VectorDataClass.SuperClassId);

        foreach (Class item in hierarchy)
        {
            foreach (LinkCombination combination in item.LinkCombinations
                         .Where(combination => combination.ClassType == ClassType.LinkingClass))
            {
                bool parentInHierarchy = hierarchyIds.Contains(combination.ParentClassId);
                bool childInHierarchy = hierarchyIds.Contains(combination.ChildClassId);
                bool parentInAi = aiClassIds.Contains(combination.ParentClassId);
                bool childInAi = aiClassIds.Contains(combination.ChildClassId);
                // The link matches in either direction. The scan runs from the source class up
                // towards the root, so the nearest class's link wins. The first match is returned.
                if (parentInHierarchy && childInAi || childInHierarchy && parentInAi)
                    return combination.LinkClassId;
            }
        }

        return null;
    }

    private AiDataModelState ResolveState()
    {
        Class vectorData = _classManager.GetClassByClassName("VectorData");
        Class command = _classManager.GetClassByClassName("AiCommand");
        return new AiDataModelState(vectorData, command, ResolveBaseClass(vectorData), ResolveBaseClass(command));
    }

    private Class ResolveBaseClass(Class item)
    {
        // A null item makes the condition false through the null-conditional, so a missing class
        // yields a null base class.
        if (item?.SuperClassId > 0)
            return _classManager.GetClass(item.SuperClassId);

        return null;
    }

    private IReadOnlyList<Class> GetHierarchy(Class sourceClass)
    {
        var hierarchy = new List<Class>();
        var seen = new HashSet<int>();
        Class current = sourceClass;
        while (current is not null)
        {
            // A repeated id means the chain loops. Without this throw the while loop would never
            // end.
            if (!seen.Add(current.Id))
                throw new InvalidOperationException($"Class hierarchy cycle at {current.Id}.");

            hierarchy.Add(current);
            // A SuperClassId of 0 or less, or a superclass that GetClass cannot find, ends the
            // chain.
            current = current.SuperClassId > 0 ? _classManager.GetClass(current.SuperClassId) : null;
        }

        return hierarchy;
    }
}
