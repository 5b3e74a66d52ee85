// Stand-in for Telerik UI for Blazor: an entry of an editor drop-down (text shown, value applied).
namespace Telerik.Blazor.Components.Editor;

public class EditorDropDownListItem
{
    public EditorDropDownListItem() { }
    public EditorDropDownListItem(string text, string value) { Text = text; Value = value; }

    public string Text { get; set; }
    public string Value { get; set; }
}
