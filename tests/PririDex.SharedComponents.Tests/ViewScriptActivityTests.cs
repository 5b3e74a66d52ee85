/*
 * Opens several script scopes on a ViewScriptActivity and closes them in steps, checking IsRunning
 * and RunningScriptNames.
 */
using PririDex.SharedComponents.Application;

namespace PririDex.SharedComponents.Tests;

// The "script running" mark of a view's card tab and its tooltip of running script names.
public class ViewScriptActivityTests
{
    [Fact]
    public void Each_run_counts_until_its_own_scope_ends_once()
    {
        var activity = new ViewScriptActivity();
        var first = activity.Begin("Export");
        var second = activity.Begin("Export");
        // The padded lower-case variant adds no second name to the list.
        var other = activity.Begin(" export ");
        var unnamed = activity.Begin();
        Assert.Equal("Export", activity.RunningScriptNames);

        first.Dispose();
        // If a second Dispose counted again, the Export runs would reach zero here and the name
        // would vanish.
        first.Dispose();
        other.Dispose();
        Assert.Equal("Export", activity.RunningScriptNames);

        second.Dispose();
        Assert.True(activity.IsRunning);
        // The unnamed run keeps IsRunning true but adds no name, so the names are null.
        Assert.Null(activity.RunningScriptNames);

        unnamed.Dispose();
        Assert.False(activity.IsRunning);
    }
}
