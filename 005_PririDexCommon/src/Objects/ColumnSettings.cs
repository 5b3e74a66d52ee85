namespace PririDex.Common.Objects;

/// <summary>
/// Column names kept per class id; Columns starts empty, never null by default.
/// </summary>
public class ColumnSettings {
   public int ClassId { get; set; }
   public string[] Columns { get; set; } = [];
}
