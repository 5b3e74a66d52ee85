/*
 * Replaces resource names with cached descriptive names, looked up by a key built from the users
 * class id and each RoomId. The resources are changed in place, while the dictionary is only read.
 */
using PririDex.Common.Objects.Seltavan;

namespace PririDex.SharedComponents.Scheduler
{
    public static class SchedulerResourceDisplayPolicy
    {
        /// <summary>
        /// Applies cached operator descriptive names without mutating the shared cache.
        /// </summary>
        public static void ApplyDisplayNames(
            IEnumerable<ResourceDto> resources,
            int usersClassId,
            IReadOnlyDictionary<string, string>? descriptions)
        {
            if (descriptions == null)
            {
                return;
            }

            foreach (var resource in resources)
            {
                // RoomId must parse as an integer, or int.Parse throws. A blank cached name leaves
                // the existing name in place.
                var key = BasicObjectManager.GetKey(usersClassId, int.Parse(resource.RoomId));
                if (descriptions.TryGetValue(key, out var displayName)
                    && !string.IsNullOrWhiteSpace(displayName))
                {
                    resource.Name = displayName;
                }
            }
        }
    }
}
