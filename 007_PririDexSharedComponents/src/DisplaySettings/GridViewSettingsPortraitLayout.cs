namespace PririDex.SharedComponents.DisplaySettings;

/// <summary>
/// Shared portrait-layout helpers for the Grid default-settings window.
/// </summary>
internal static class GridViewSettingsPortraitLayout
{
    /// <summary>
    /// Converts a logical tab to its rendered tab index.
    /// </summary>
    public static int GetRenderIndex(GridViewSettingsLogicalTab logicalTab, bool compactLayout)
    {
        // In compact layout each logical tab has its own tab, so the enum value is used as the
        // index.
        if (compactLayout)
        {
            return (int)logicalTab;
        }

        // In wide layout only two tabs are rendered: View is index 1, and Columns and Properties
        // both map to 0.
        return logicalTab switch
        {
            GridViewSettingsLogicalTab.View => 1,
            _ => 0
        };
    }

    /// <summary>
    /// Converts a rendered tab index to its logical tab.
    /// </summary>
    public static GridViewSettingsLogicalTab GetLogicalTab(int renderIndex, bool compactLayout)
    {
        // Unknown indices fall back to Properties, so an index mapped and converted back in wide
        // layout never returns Columns.
        if (compactLayout)
        {
            return renderIndex switch
            {
                0 => GridViewSettingsLogicalTab.Columns,
                1 => GridViewSettingsLogicalTab.Properties,
                2 => GridViewSettingsLogicalTab.View,
                _ => GridViewSettingsLogicalTab.Properties
            };
        }

        return renderIndex switch
        {
            1 => GridViewSettingsLogicalTab.View,
            _ => GridViewSettingsLogicalTab.Properties
        };
    }
}
