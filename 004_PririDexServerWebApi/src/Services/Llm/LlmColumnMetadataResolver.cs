/*
 * Lists the columns of a class and of its superclass chain, leaf class first, and finds a column
 * by exact, case-sensitive name. Because the leaf is searched first, a column repeated in a
 * subclass shadows the inherited one. Resolve returns null when no class in the chain has the
 * name.
 */
using PririDex.Common.Objects.Seltavan;

namespace PririDex.Server.WebApi.Services.Llm;

internal static class LlmColumnMetadataResolver
{
    internal static (Class OwningClass, ClassColumn Column)? Resolve(ClassManager classManager, Class leafClass, string columnName)
    {
        foreach (var candidate in Enumerate(classManager, leafClass))
        {
            if (string.Equals(candidate.Column.Name, columnName, StringComparison.Ordinal))
            {
                return candidate;
            }
        }

        return null;
    }

    internal static IEnumerable<(Class OwningClass, ClassColumn Column)> Enumerate(ClassManager classManager, Class leafClass)
    {
        // The seen set stops the walk if the superclass chain loops back to an already visited
        // class. A SuperClassId of zero or less ends the walk.
        HashSet<int> seen = [];
        for (var current = leafClass; current is not null && seen.Add(current.Id); current = current.SuperClassId > 0 ? classManager.GetClass(current.SuperClassId) : null)
        {
            foreach (var column in current.Columns)
            {
                yield return new(current, column);
            }
        }
    }
}
