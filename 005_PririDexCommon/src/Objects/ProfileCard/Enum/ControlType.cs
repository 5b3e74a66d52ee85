namespace PririDex.Common.Objects.ProfileCard.Enum;

/// <summary>
/// Kind of a profile card control (PcControl.Type). The numbers are the stored control type codes;
/// Image, Numeric and Currency have no code named anywhere and take free numbers.
/// </summary>
public enum ControlType
{
    Label = 1,
    TextBox = 2,
    Combobox = 3,
    Other = 4,
    Date = 5,
    Image = 6,
    Button = 7,
    Numeric = 8,
    Currency = 9,
    Memo = 10,
    DateTime = 11,
    LookupComboWithObject = 13,
    Check = 14,
    HyperLink = 17,
    Frame = 20,
    LookupImage = 23,
    LookupCombo = 24,
    RichTextMemo = 30,
    TableData = 32
}
