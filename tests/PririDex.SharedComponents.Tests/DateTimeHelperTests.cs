/*
 * Checks DateTimeHelper.ConvertDateFormat both ways. One way takes a stored choice, a user pattern
 * and a default and gives a display pattern plus date and time flags. The other takes a pattern
 * and gives back a choice.
 */
using PririDex.SharedComponents.ProfileCard.Settings;

namespace PririDex.SharedComponents.Tests;

// The profile card's date/time controls turn the stored format choice into a display pattern and
// decide from it whether the picker shows a date, a time or both.
public class DateTimeHelperTests
{
    /// <summary>
    /// With CustomFormat the user pattern is used and sets the flags: yyyy-MM gives date only,
    /// mm:ss time only. A null pattern falls back to the default "dd.MM.yyyy HH:mm", which sets
    /// both.
    /// </summary>
    [Theory]
    [InlineData(DateFormat.Date, "", "dd.MM.yyyy", true, false)]
    [InlineData(DateFormat.HH_mm_ss, "", "HH:mm:ss", false, true)]
    [InlineData(DateFormat.CustomFormat, "yyyy-MM", "yyyy-MM", true, false)]
    [InlineData(DateFormat.CustomFormat, "mm:ss", "mm:ss", false, true)]
    [InlineData(DateFormat.CustomFormat, null, "dd.MM.yyyy HH:mm", true, true)]
    public void Format_choice_gives_pattern_and_date_time_flags(DateFormat format, string? user, string pattern, bool date, bool time)
    {
        bool hasDate = false, hasTime = false;
        Assert.Equal(pattern, DateTimeHelper.ConvertDateFormat(format, user!, "dd.MM.yyyy HH:mm", ref hasDate, ref hasTime));
        Assert.Equal((date, time), (hasDate, hasTime));
    }

    [Fact]
    public void Missing_or_unknown_stored_format_keeps_default_and_caller_flags()
    {
        bool hasDate = true, hasTime = false;
        Assert.Equal("dd.MM.yyyy", DateTimeHelper.ConvertDateFormat(null, "x", "dd.MM.yyyy", ref hasDate, ref hasTime));
        Assert.Equal("dd.MM.yyyy", DateTimeHelper.ConvertDateFormat(999, "x", "dd.MM.yyyy", ref hasDate, ref hasTime));
        Assert.True(hasDate);
        Assert.False(hasTime);
    }

    /// <summary>
    /// "d/M" matches no fixed choice, so it maps to CustomFormat.
    /// </summary>
    [Theory]
    [InlineData("dd.MM.yyyy", DateFormat.Date)]
    [InlineData("HH:mm", DateFormat.Time)]
    [InlineData("kw", DateFormat.Kalenderwoche)]
    [InlineData("d/M", DateFormat.CustomFormat)]
    public void Pattern_maps_back_to_first_matching_choice(string pattern, DateFormat expected)
    {
        Assert.Equal(expected, DateTimeHelper.ConvertDateFormat(pattern));
    }
}
