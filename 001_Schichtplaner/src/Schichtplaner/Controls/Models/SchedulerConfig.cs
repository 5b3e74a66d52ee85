/*
 * Holds init-only display settings for a scheduler control; each default applies unless an object
 * initializer sets the value, and it cannot change afterwards.
 */
namespace Schichtplaner.Controls.Models;

public sealed class SchedulerConfig
{
    public string Height { get; init; } = "700px";
    public string ViewPreset { get; init; } = "schichtplanTag";
    public int TickWidth { get; init; } = 60;
    public int RowHeight { get; init; } = 32;
    public int BarMargin { get; init; } = 4;
    public string ResourceColumnHeader { get; init; } = "Mitarbeiter";
    public int ResourceColumnWidth { get; init; } = 200;
    public bool EnableInfiniteScroll { get; init; } = true;

    /// <summary>
    /// Each menu item flag defaults to false, so it has to be set to true explicitly when the
    /// object is created.
    /// </summary>
    public bool ShowDeleteDeviationsMenuItem { get; init; } = false;
    public bool ShowNewDeviationMenuItem { get; init; } = false;
    public bool ShowChangeShiftMenuItem { get; init; } = false;
    public bool ShowEnterShiftMenuItem { get; init; } = false;
}
