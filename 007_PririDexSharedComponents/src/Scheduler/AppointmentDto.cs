namespace PririDex.SharedComponents.Scheduler;

/// <summary>
/// One entry shown by the planning scheduler and the shift planner's day view: the object it
/// stands for (Id/ClassId), its time span and text, the resource row (RoomId) or the user it
/// belongs to, its colours, and the source record it was built from (Data).
/// </summary>
public class AppointmentDto
{
    public int Id { get; set; }
    public int ClassId { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public bool IsAllDay { get; set; }
    public string RoomId { get; set; } = string.Empty;
    public int? UserId { get; set; }
    public string? ForeColor { get; set; }
    public string? BackColor { get; set; }
    public object? Data { get; set; }
}
