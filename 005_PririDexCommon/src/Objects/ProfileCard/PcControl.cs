/*
 * Settings bag for one control on a profile card, covering position, size, appearance, formatting,
 * validation, behavior and per-group rights. Integer settings default to -1 and strings to empty,
 * and those defaults stand for "not set". HopNextEnabled reads the HopNext text as a flag, and
 * GetTextMaxLength combines ColumnLength with a column size. ShallowClone copies the whole object.
 */
using PririDex.Common.Enum;

using System.Drawing;
using System.Text.RegularExpressions;

namespace PririDex.Common.Objects.ProfileCard;

public class PcControl
{
    public int Id { get; set; } = -1;
    public int Type { get; set; } = -1;
    public int Top { get; set; } = -1;
    public int Left { get; set; } = -1;
    public int ZPos { get; set; } = -1;
    public int Width { get; set; } = -1;
    public int Height { get; set; } = -1;
    public int Color { get; set; } = -1;
    public string Font { get; set; } = string.Empty;
    public string Caption { get; set; } = string.Empty;
    public string OnEnter { get; set; } = string.Empty;
    public string OnExit { get; set; } = string.Empty;
    public string ImageFile { get; set; } = string.Empty;
    public string Mask { get; set; } = string.Empty;
    public string Hint { get; set; } = string.Empty;
    public string ColumnName { get; set; } = string.Empty;
    public int TabOrder { get; set; } = -1;
    public int TextAlign { get; set; } = -1;
    public int ProjectionId { get; set; } = -1;
    public int DateTimeFormat { get; set; } = -1;
    public string NumberFormat { get; set; } = string.Empty;
    public int IconAlign { get; set; } = -1;
    public int BorderStyle { get; set; } = -1;
    public int BorderLine { get; set; } = -1;
    public string HelpFile { get; set; } = string.Empty;
    public string HelpKeyWord { get; set; } = string.Empty;
    public int FilterId { get; set; } = -1;
    public int HelpNavigation { get; set; } = -1;
    public int CharacterCasing { get; set; } = -1;
    public int Numeric { get; set; } = -1;
    public int Multiline { get; set; } = -1;
    public string Regex { get; set; } = string.Empty;
    public string RegexErr { get; set; } = string.Empty;
    public string Vault { get; set; } = string.Empty;
    public string ShowWord { get; set; } = string.Empty;
    public string DisplayFile { get; set; } = string.Empty;
    public int ReadOnly { get; set; } = -1;
    public string GenericEnter { get; set; } = string.Empty;
    public string GenericExit { get; set; } = string.Empty;
    public string UniqueField { get; set; } = string.Empty;
    public string UniqueFieldOperator { get; set; } = string.Empty;
    public string UniqueNull { get; set; } = string.Empty;
    public string HopNext { get; set; } = string.Empty;

    /// <summary>
    /// Disabled only when HopNext starts with F in either case ("false", "f") or trims to "0"; an
    /// empty HopNext, "1" or "true" counts as enabled.
    /// </summary>
    public bool HopNextEnabled
    {
        get
        {
            return !HopNext.ToUpperInvariant().StartsWith('F') && HopNext.Trim() != "0";
        }
    }

    public string SearchMode { get; set; } = string.Empty;
    public string RegexReplace { get; set; } = string.Empty;
    public string CountSequence { get; set; } = string.Empty;
    public string Region { get; set; } = string.Empty;
    public string Spellcheck { get; set; } = string.Empty;
    public string Math { get; set; } = string.Empty;
    public int RefControlId { get; set; } = -1;
    public int Formula { get; set; } = -1;
    public string ReadOnlyText { get; set; } = string.Empty;
    public int Replace { get; set; } = -1;
    public string Shape { get; set; } = string.Empty;
    public string PosOffset { get; set; } = string.Empty;
    public int ActionMenu { get; set; } = -1;
    public int ShowBrowser { get; set; } = -1;
    public string Projection { get; set; } = string.Empty;
    public int ColumnLength { get; set; } = -1;
    public string Logic { get; set; } = string.Empty;
    public string LogicMessage { get; set; } = string.Empty;
    public int ShowButton { get; set; } = -1;
    public int ToolBarDisplay { get; set; } = -1;
    /// <summary>
    /// Per-group rights; each entry names a group and lists its rights with their condition text.
    /// </summary>
    public List<PcGroupRight> GroupRights { get; set; } = new List<PcGroupRight>();
    public string ViewCountColor { get; set; } = string.Empty;

    /// <summary>
    /// Uses ColumnLength only when it is positive and shorter than a positive column size.
    /// ColumnLength -1 with size 30 gives 30, 50 with 30 gives 30, 20 with 30 gives 20, and 20 with
    /// size 0 gives 20.
    /// </summary>
    public int GetTextMaxLength(int columnSize)
    {
        return ColumnLength <= 0 || (columnSize > 0 && ColumnLength >= columnSize) ? columnSize : ColumnLength;
    }

    public bool ExecGenericOnDisplay { get; set; } = false;

    /// <summary>
    /// MemberwiseClone copies field values, so the clone and the original share one GroupRights
    /// list; adding to one list shows up in the other.
    /// </summary>
    public PcControl ShallowClone()
    {
        return (PcControl)this.MemberwiseClone();
    }
}
