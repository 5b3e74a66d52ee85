namespace PririDex.ClientApp.Layout;

/// <summary>
/// Unveränderliche Anweisung zum Öffnen oder Schließen des Programmmenüs.
/// </summary>
/// <param name="Revision">Monoton größer werdende Eingangsreihenfolge; die neuere gewinnt.</param>
/// <param name="IsOpen">Gewünschter explizit gehaltener Menüzustand.</param>
/// <param name="ResetFlyouts">Setzt den Renderschlüssel neu, damit die Unterflyouts vollständig geschlossen werden.</param>
public sealed record WindowsMainMenuIntent(long Revision, bool IsOpen, bool ResetFlyouts);

/// <summary>
/// Zustand des Programmmenüs.
/// Es hält keine Telerik-Objekte fest.
/// </summary>
internal sealed class WindowsMainMenuState
{
    /// <summary>
    /// WHY: Die geltende Folgenummer wird nach erfolgreichem Read-Modify-Write-Ablauf auch bei unveränderter Sichtbarkeit aufgerückt.
    /// </summary>
    private long lastAppliedRevision = -1;

    /// <summary>
    /// Die zuletzt angewandte Eingangsreihenfolge.
    /// </summary>
    internal long LastAppliedRevision => lastAppliedRevision;

    /// <summary>
    /// Logisch sichtbarer Zustand des Programmmenüs.
    /// </summary>
    internal bool IsOpen { get; private set; }

    /// <summary>
    /// Schlüssel für den Neuaufbau der Unterflyouts; wird bei ResetFlyouts auf die Revision gesetzt.
    /// </summary>
    internal long RenderKey { get; private set; }

    /// <summary>
    /// Übernimmt die Anweisung nur, wenn sie neuer als die zuletzt angewandte ist.
    /// </summary>
    internal bool TryApply(WindowsMainMenuIntent intent)
    {
        // Stale or repeated revisions are rejected. Because the start value is -1, revision 0 is
        // accepted as the first intent.
        if (intent.Revision <= lastAppliedRevision)
        {
            return false;
        }

        // The revision advances even when IsOpen does not change, so an older intent that arrives
        // later cannot override it.
        lastAppliedRevision = intent.Revision;
        IsOpen = intent.IsOpen;

        if (intent.ResetFlyouts)
        {
            // RenderKey changes only on a reset. For example, revision 7 with a reset sets the key
            // to 7, and a later revision 8 without a reset keeps it at 7.
            RenderKey = intent.Revision;
        }

        return true;
    }
}
