/*
 * Scheduler resource whose RoomId, Name and Department default to empty strings rather than null.
 */
namespace PririDex.SharedComponents.Scheduler
{
    public class ResourceDto
    {
        public string RoomId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Department { get; set; } = string.Empty;
    }
}
