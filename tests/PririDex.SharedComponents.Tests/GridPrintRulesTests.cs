/*
 * Checks GridPrintRules: turning a menu command into a print script, choosing which precondition
 * blocks a print, and building the report progress text and percentage.
 */
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Grid;

namespace PririDex.SharedComponents.Tests;

// The grid print (report) command: which menu command is a print, which precondition stops it
// first, and the progress the export window shows.
public class GridPrintRulesTests
{
    /// <summary>
    /// The command needs the execscript: prefix and the [PrintObjects] selector. The script is
    /// everything after the prefix, and a rejected or null command gives an empty string.
    /// </summary>
    [Theory]
    [InlineData("execscript:MsExcel.ixvonix [PrintObjects]", true, "MsExcel.ixvonix [PrintObjects]")]
    [InlineData("execscript:MsExcel.ixvonix", false, "")]
    [InlineData(null, false, "")]
    public void Print_command_is_recognised_by_script_and_selector(string? command, bool expected, string script)
    {
        Assert.Equal(expected, GridPrintRules.TryParsePrintObjects(command, out var parsed));
        Assert.Equal(script, parsed);
    }

    /// <summary>
    /// Each row clears the blocker of the row before, giving the order TrashView, NoProfileCard,
    /// ProfileCardUpdating, MobilePlatform, NoClientCore, ExportRunning. NoClientCore appears with
    /// online false even though clientCore is true.
    /// </summary>
    [Theory]
    [InlineData(true, false, true, true, false, false, true, "TrashView")]
    [InlineData(false, false, true, true, false, false, true, "NoProfileCard")]
    [InlineData(false, true, true, true, false, false, true, "ProfileCardUpdating")]
    [InlineData(false, true, false, true, false, false, true, "MobilePlatform")]
    [InlineData(false, true, false, false, false, true, true, "NoClientCore")]
    [InlineData(false, true, false, false, true, true, true, "ExportRunning")]
    [InlineData(false, true, false, false, true, true, false, "None")]
    public void First_failing_precondition_stops_the_print(bool trash, bool card, bool updating, bool mobile,
        bool online, bool clientCore, bool exportRunning, string expected)
    {
        var context = new GridPrintContext(trash, card, updating, mobile, online, clientCore, exportRunning);
        Assert.Equal(expected, GridPrintRules.Evaluate(context).ToString());
    }

    /// <summary>
    /// 250 of 1000 gives 25.0 percent, with the total written with German grouping. Once served
    /// reaches total, the text turns to saving and there is no percent. A selection report shows
    /// neither count nor percent.
    /// </summary>
    [Theory]
    [InlineData(250, 1000, false, "Excel-Datei wird erstellt: 250 von 1.000 Zeilen ...", 25.0)]
    [InlineData(1000, 1000, false, "Excel-Datei wird gespeichert ...", null)]
    [InlineData(10, 1000, true, "Bericht wird erstellt ...", null)]
    public void Report_progress_text_and_percent(int served, int total, bool selection, string text, double? percent)
    {
        var progress = new GridExportProgress(served, total, selection);
        Assert.Equal(text, GridPrintRules.GetReportProgressText(progress));
        Assert.Equal(percent, GridPrintRules.GetReportProgressPercent(progress));
    }
}
