/*
 * Tests automatic logoff in two parts: the static schedule helpers that parse times and snooze
 * minutes and find the next due time, and the coordinator that drives the prompt. The coordinator
 * must be armed with the current time before Check is called. Check then returns ShowPrompt once
 * at the due time. One snooze moves a hard exit to the snooze deadline, and re-arming clears the
 * snooze and picks the next due time.
 */
using PririDex.Common.Infrastructure;

namespace PririDex.Common.Tests;

/// <summary>Rules of the automatic logoff: when the prompt comes, and what one snooze allows.</summary>
public class AutoLogoffRuleTests
{
    /// <summary>
    /// All schedule tests measure from this fixed 08:00 moment, so their expected dates are stable.
    /// </summary>
    private static readonly DateTime Morning = new(2026, 3, 2, 8, 0, 0);

    [Theory]
    [InlineData("9:00;09:00", true, "09:00")]
    [InlineData(" 22:15 ; abc ;6:05", true, "22:15,06:05")]
    [InlineData("abc;25:00", false, "")]
    [InlineData("", false, "")]
    public void ScheduleTimesParse(string raw, bool valid, string expected)
    {
        // Duplicates collapse ("9:00;09:00" gives one 09:00), and entries keep the order they were
        // written in, not sorted order. Unparsable parts like "abc" are skipped as long as one
        // part is valid. "25:00" is rejected, and input with no valid part returns false.
        Assert.Equal(valid, AutoLogoffSchedule.TryParseTimes(raw, out var times));
        // The times list is used even when parsing fails, so on false it is empty rather than
        // null.
        Assert.Equal(expected, string.Join(",", times.Select(time => time.ToString("HH:mm"))));
    }

    [Theory]
    [InlineData("08:00", "2026-03-03 08:00")]
    [InlineData("08:01;23:00", "2026-03-02 08:01")]
    [InlineData("07:00;12:00", "2026-03-02 12:00")]
    public void NextOccurrenceIsTheEarliestStrictlyLaterTime(string raw, string expected)
    {
        AutoLogoffSchedule.TryParseTimes(raw, out var times);

        // The next time must be strictly later than the start. "08:00" at 08:00 gives the next
        // day, and "07:00;12:00" skips the past 07:00 and gives 12:00 on the same day.
        Assert.Equal(DateTime.Parse(expected), AutoLogoffSchedule.GetNextOccurrence(Morning, times));
    }

    [Theory]
    [InlineData("15", 15)]
    [InlineData("0", 10)]
    [InlineData("-5", 10)]
    [InlineData("zehn", 10)]
    [InlineData(null, 10)]
    public void SnoozeMinutesFallBackUnlessPositive(string? raw, int expected)
    {
        // Zero, negative, non-numeric and null input all fall back to the default, which these
        // cases show to be 10.
        Assert.Equal(expected, AutoLogoffSchedule.ParsePositiveIntOrDefault(raw, AutoLogoffSchedule.DefaultSnoozeMinutes));
    }

    [Fact]
    public void PromptComesOnceAtTheDueTime()
    {
        var coordinator = new AutoLogoffCoordinator([new TimeOnly(9, 0)], TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(10));
        coordinator.Arm(Morning);

        // With the 09:00 time, 08:59 gives None. Exactly 09:00 gives ShowPrompt, and one second
        // later gives None again, so the prompt is not repeated.
        Assert.Equal(AutoLogoffCheckResult.None, coordinator.Check(Morning.AddMinutes(59)));
        Assert.Equal(AutoLogoffCheckResult.ShowPrompt, coordinator.Check(Morning.AddHours(1)));
        Assert.Equal(AutoLogoffCheckResult.None, coordinator.Check(Morning.AddHours(1).AddSeconds(1)));
    }

    [Fact]
    public void OneSnoozeThenHardExitAtItsDeadline()
    {
        var coordinator = new AutoLogoffCoordinator([new TimeOnly(9, 0)], TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(10));
        coordinator.Arm(Morning);
        var due = Morning.AddHours(1);
        coordinator.Check(due);

        // Only one snooze is allowed per arming, so the second call is refused.
        Assert.True(coordinator.TryCancelToSnooze(due));
        Assert.False(coordinator.TryCancelToSnooze(due));
        Assert.Equal(AutoLogoffCheckResult.None, coordinator.Check(due.AddMinutes(9)));
        // The snooze deadline is due plus the 10-minute span from the constructor. Nine minutes in
        // is still None, ten minutes in is HardExit, and the state moves to ExitRequested.
        Assert.Equal(AutoLogoffCheckResult.HardExit, coordinator.Check(due.AddMinutes(10)));
        Assert.Equal(AutoLogoffState.ExitRequested, coordinator.State);
    }

    [Fact]
    public void RearmingGivesANewSnooze()
    {
        var coordinator = new AutoLogoffCoordinator([new TimeOnly(9, 0)], TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(10));
        coordinator.Arm(Morning);
        coordinator.Check(Morning.AddHours(1));
        coordinator.TryCancelToSnooze(Morning.AddHours(1));

        // Re-arming at 10:00 clears SnoozeUsed. Today's 09:00 has already passed, so NextDue moves
        // to 09:00 the next day.
        coordinator.Arm(Morning.AddHours(2));

        Assert.False(coordinator.SnoozeUsed);
        Assert.Equal(new DateTime(2026, 3, 3, 9, 0, 0), coordinator.NextDue);
    }
}
