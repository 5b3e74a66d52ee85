/*
 * Plain settable data holder for one grid column: an integer class id plus five strings that
 * default to empty rather than null.
 */
namespace PririDex.SharedComponents.DisplaySettings;

public class GridColumnModel
{
    public int ClassId { get; set; }

    public string SettingsDisplayValue { get; set; } = string.Empty;

    public string DisplayValue { get; set; } = string.Empty;
    
    public string ColumnName { get; set; } = string.Empty;
    
    public string ColumnId { get; set; } = string.Empty;
    
    public string Image { get; set; } = string.Empty;
}
