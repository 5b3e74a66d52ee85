using PririDex.Common.Objects;

namespace PririDex.SharedComponents.Grid;

/// <summary>
/// Event data raised after the grid's first read; handlers set SelectionHandled to stop the default
/// selection step from running.
/// </summary>
public class OnFirstReadEventArgs : EventArgs
{
	public SmGrid Grid { get; set; }

    /// <summary>
    /// Wenn das EventHandling das Selection handelt muss das auf true gesetzt werden. Ansonsten wird weiter gemacht
    /// </summary>
    public bool SelectionHandled { get; set; }

    /// <summary>
    /// Diese Items wurden gelesen
    /// </summary>
	public List<SeltavanItem> ItemsRead { get; set; }
}
