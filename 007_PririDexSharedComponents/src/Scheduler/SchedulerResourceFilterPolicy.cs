/*
 * Narrows resources by checked departments, then by checked user ids. When the source is
 * non-empty, the result is never empty. If the user step removes everything, the department result
 * is returned instead, and if that is also empty, a copy of the whole source is returned.
 */
namespace PririDex.SharedComponents.Scheduler;

public static class SchedulerResourceFilterPolicy
{
    public static List<ResourceDto> ApplyDepartmentUserFilter(
        IReadOnlyList<ResourceDto> source,
        IReadOnlyCollection<string> checkedDepartments,
        IReadOnlyCollection<string> visibleCheckedUsers)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(checkedDepartments);
        ArgumentNullException.ThrowIfNull(visibleCheckedUsers);

        // An empty selection on either axis means that axis does not filter anything.
        var hasDepartments = checkedDepartments.Count > 0;
        var hasUsers = visibleCheckedUsers.Count > 0;

        List<ResourceDto> departmentFiltered;
        if (hasDepartments)
        {
            var departmentSet = new HashSet<string>(checkedDepartments, StringComparer.Ordinal);
            departmentFiltered = source
                .Where(resource => !string.IsNullOrWhiteSpace(resource.Department)
                    && departmentSet.Contains(resource.Department))
                .ToList();
        }
        else
        {
            departmentFiltered = source.ToList();
        }

        List<ResourceDto> filtered;
        if (hasUsers)
        {
            var userSet = new HashSet<string>(visibleCheckedUsers, StringComparer.Ordinal);
            filtered = departmentFiltered
                .Where(resource => userSet.Contains(resource.RoomId))
                .ToList();
        }
        else
        {
            filtered = new List<ResourceDto>(departmentFiltered);
        }

        // Example: department A matches two resources, but none of their RoomIds is checked, so
        // those two department matches are returned instead of an empty list.
        if (filtered.Count > 0)
        {
            return filtered;
        }

        return departmentFiltered.Count > 0
            ? departmentFiltered
            : new List<ResourceDto>(source);
    }
}
