namespace PririDex.SharedComponents.Controls;

/// <summary>
/// Auswahl-Logik fuer Tabs: der aktive Tab wird ueber seine Reihenfolge (Index) bestimmt und einer Kennung zugeordnet.
/// Diese Helfer sind die reine Auswahl-Logik, so dass sie ohne Blazor-Render-Tree testbar bleibt.
/// </summary>
internal static class TabStripTabIds
{
    /// <summary>Index des zugehoerigen Tabs in <paramref name="tabIds"/> oder -1, wenn kein Tab die Kennung traegt.</summary>
    public static int IndexOf(IEnumerable<string> tabIds, string? activeTabId)
    {
        // Null or empty never matches, even when a tab id is empty.
        if (string.IsNullOrEmpty(activeTabId))
            return -1;

        var index = 0;
        foreach (var tabId in tabIds)
        {
            // Ordinal comparison keeps matching case-sensitive and independent of culture.
            if (string.Equals(tabId, activeTabId, StringComparison.Ordinal))
                return index;
            index++;
        }
        return -1;
    }

    /// <summary>Kennung des Tabs an Position <paramref name="index"/> oder leerer String, wenn die Position nicht existiert.</summary>
    public static string IdAt(IEnumerable<string> tabIds, int index)
    {
        // A negative or out-of-range index returns an empty string instead of throwing.
        if (index < 0)
            return string.Empty;

        var current = 0;
        foreach (var tabId in tabIds)
        {
            if (current == index)
                return tabId;
            current++;
        }
        return string.Empty;
    }
}
