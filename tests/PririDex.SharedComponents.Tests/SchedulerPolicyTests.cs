using PririDex.Common.Objects;
using PririDex.SharedComponents.Scheduler;

namespace PririDex.SharedComponents.Tests;

// The planning scheduler's resource filter (department, then user, with fallbacks) and the
// appointment an item dropped on a slot becomes.
public class SchedulerPolicyTests
{
    private static readonly ResourceDto[] Users =
    [
        new() { RoomId = "1", Department = "Lager" },
        new() { RoomId = "2", Department = "Lager" },
        new() { RoomId = "3", Department = "Büro" },
    ];

    [Theory]
    [InlineData("Lager", "", "1,2")]     // department only
    [InlineData("Lager", "2", "2")]      // the user filter narrows the department
    [InlineData("Lager", "3", "1,2")]    // a user outside the department: the department result
    [InlineData("Technik", "", "1,2,3")] // nothing matches: everybody
    [InlineData("", "3", "3")]           // users only
    public void Resources_are_filtered_by_department_then_user_and_never_emptied(string departments, string users, string expected)
    {
        var result = SchedulerResourceFilterPolicy.ApplyDepartmentUserFilter(Users,
            departments.Split(',', StringSplitOptions.RemoveEmptyEntries),
            users.Split(',', StringSplitOptions.RemoveEmptyEntries));
        Assert.Equal(expected, string.Join(",", result.Select(r => r.RoomId)));
    }

    [Theory]
    [InlineData("2", 16)]   // two shifts of eight hours
    [InlineData(null, 1)]   // no duration: the slot's end
    [InlineData("abc", 1)]  // unreadable duration: the slot's end
    public void Dropped_item_becomes_an_appointment_of_its_duration_in_shifts(string? duration, int expectedHours)
    {
        var item = new SeltavanItem(null!) { ["CLASS_ID"] = 7, ["OBJECT_ID"] = 42 };
        if (duration != null) item[SchedulerPlanningDropPolicy.DurationField] = duration;
        var start = new DateTime(2026, 3, 2, 6, 0, 0);

        var appointment = SchedulerPlanningDropPolicy.CreateAppointment(item, start, start.AddHours(1), "5");

        Assert.Equal((7, 42, "5"), (appointment.ClassId, appointment.Id, appointment.RoomId));
        Assert.Equal(start.AddHours(expectedHours), appointment.End);
    }
}
