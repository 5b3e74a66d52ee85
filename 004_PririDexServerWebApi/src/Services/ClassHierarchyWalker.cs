using PririDex.Common.Objects.Seltavan;

namespace PririDex.Server.WebApi.Services;

/// <summary>
/// Walks a class hierarchy from its root to the supplied leaf. Cycles in the persisted super-class
/// chain fail immediately so callers never spin forever on bad data.
/// </summary>
public static class ClassHierarchyWalker
{
    public static IReadOnlyList<Class> GetRootToLeaf(ClassManager classManager, Class leafClass)
    {
        var chain = new List<Class>();
        var seen = new HashSet<int>();
        for (var current = leafClass; current is not null; current = current.SuperClassId > 0
                 ? classManager.GetClass(current.SuperClassId)
                 : null)
        {
            if (!seen.Add(current.Id))
            {
                throw new InvalidOperationException($"Class hierarchy cycle at {current.Id}.");
            }

            chain.Add(current);
        }

        chain.Reverse();
        return chain;
    }
}
