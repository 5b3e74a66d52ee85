using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace PririDex.SharedComponents.Application;

/// <summary>
/// Pure decision rules for the fixed grid print action. Without Blazor runtime and
/// without persistence dependencies.
/// </summary>
internal static class GridPrintRules
{
    internal const string PrintObjectsCommand = "execscript:MsExcel.ixvonix [PrintObjects]";

    /// <summary>
    /// Matches a script file name followed by the PrintObjects selector in brackets.
    /// The script name must not contain whitespace, brackets or a vertical bar.
    /// </summary>
    private static readonly Regex PrintObjectsPattern = new(
        @"^\s*execscript:\s*(?<script>[^\s\[\]|]+\.ixvonix\s+\[\s*PrintObjects\s*\])\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Accepts a command such as "execscript:MsExcel.ixvonix [PrintObjects]". The decision
    /// is driven solely by the script file and the PrintObjects selector.
    /// </summary>
    internal static bool TryParsePrintObjects(string? command, out string script)
    {
        // A null command yields an unsuccessful match instead of passing null to the regex. The
        // out value is then an empty string.
        var match = command is null ? Match.Empty : PrintObjectsPattern.Match(command);
        script = match.Success ? match.Groups["script"].Value : string.Empty;
        return match.Success;
    }

    /// <summary>
    /// Guards are checked in a fixed order and the first match wins. A trash view is therefore
    /// reported before any missing profile card or connection state.
    /// </summary>
    internal static GridPrintGuard Evaluate(GridPrintContext context)
    {
        if (context.IsTrashView) return GridPrintGuard.TrashView;
        if (!context.HasProfileCard) return GridPrintGuard.NoProfileCard;
        if (context.ProfileCardInUpdateMode) return GridPrintGuard.ProfileCardUpdating;
        if (context.IsMobileDevice) return GridPrintGuard.MobilePlatform;
        // Being offline and lacking a client core share one guard and one message.
        if (!context.IsOnline || !context.HasClientCore)
            return GridPrintGuard.NoClientCore;

        return context.ExportRunning
            ? GridPrintGuard.ExportRunning
            : GridPrintGuard.None;
    }

    /// <summary>
    /// Repeats only the connection check from Evaluate, for use just before the command is
    /// dispatched.
    /// </summary>
    internal static GridPrintGuard EvaluateBeforeDispatch(
        bool isOnline,
        bool hasClientCore)
    {
        return isOnline && hasClientCore
            ? GridPrintGuard.None
            : GridPrintGuard.NoClientCore;
    }

    /// <summary>
    /// Compares the tab id, the model by reference and the grid context version.
    /// </summary>
    internal static bool IsSameContext(
        GridPrintContextStamp started,
        GridPrintContextStamp now)
    {
        // The model is compared by reference, so an equal but newly created model still counts as
        // a changed context.
        return string.Equals(started.TabId, now.TabId, StringComparison.Ordinal)
            && ReferenceEquals(started.Model, now.Model)
            && started.GridContextVersion == now.GridContextVersion;
    }

    /// <summary>
    /// Deliberately formats with the German (de-DE) <see cref="CultureInfo"/>, independent
    /// of the current culture.
    /// </summary>
    internal static string GetReportProgressText(
        Grid.GridExportProgress progress)
    {
        var culture = CultureInfo.GetCultureInfo("de-DE");
        if (progress.SelectionRequested) return "Bericht wird erstellt ...";
        // Once every row has been served, only saving remains, so no row count is shown. This also
        // covers a TotalRows of zero.
        if (progress.RowsServed >= progress.TotalRows)
            return "Excel-Datei wird gespeichert ...";

        return string.Format(
            culture,
            "Excel-Datei wird erstellt: {0:N0} von {1:N0} Zeilen ...",
            progress.RowsServed,
            progress.TotalRows);
    }

    /// <summary>
    /// Returns null when no percentage applies: during selection or once all rows are served. The
    /// RowsServed &gt;= TotalRows check also keeps a zero TotalRows from reaching the division.
    /// Example: 250 of 1000 rows gives 25.0.
    /// </summary>
    internal static double? GetReportProgressPercent(
        Grid.GridExportProgress progress)
    {
        return progress.SelectionRequested
            || progress.RowsServed >= progress.TotalRows
            ? null
            : Math.Round(
                100d * progress.RowsServed / progress.TotalRows,
                1);
    }

    /// <summary>
    /// ProfileCardUpdating has no arm here, so it yields null like None.
    /// </summary>
    internal static string? GetMessage(GridPrintGuard guard) => guard switch
    {
        GridPrintGuard.TrashView => "Objekte im Papierkorb sind schreibgeschützt.",
        GridPrintGuard.NoProfileCard => "Funktion nicht verfügbar: keine Objektkarte vorhanden.",
        GridPrintGuard.MobilePlatform => "Die Funktion ist auf mobilen Plattformen nicht verfügbar.",
        GridPrintGuard.NoClientCore => "Funktion nicht verfügbar: kein ClientCore verbunden.",
        GridPrintGuard.ExportRunning => "Ein Export läuft bereits.",
        GridPrintGuard.CardOutsideSelection =>
            "Die Objektkarte zeigt kein Objekt der Auswahl. Bitte eine Zeile der Auswahl anklicken und erneut drucken.",
        _ => null
    };
}
