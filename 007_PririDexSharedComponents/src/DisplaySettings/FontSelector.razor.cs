/*
 * Turns a font setting string of the form name/size/style into a font-family selection and a
 * numeric size, and writes the pair back as name/size/Regular. OnParametersSet parses the incoming
 * Value into _selectedItem and _size. The Size and SelectedItem setters and OnComboValueChanged
 * each change one part. Every path ends in UpdateValue, which rebuilds the string and raises
 * ValueChanged only when it differs from the cached _value. The incoming style part is not kept;
 * the rebuilt string always ends in Regular.
 */
using Microsoft.AspNetCore.Components;
using PririDex.Common;
using System.Globalization;

namespace PririDex.SharedComponents.DisplaySettings;

#pragma warning disable  CA1506

public partial class FontSelector
{
    private decimal _size;
    /// <summary>
    /// Shared by every instance; Text is the name used in the setting string, and Value is the CSS
    /// font-family stack that _selectedItem holds.
    /// </summary>
    public static List<Telerik.Blazor.Components.Editor.EditorDropDownListItem> FontFamilyItems
  = new List<Telerik.Blazor.Components.Editor.EditorDropDownListItem>()
{
    new Telerik.Blazor.Components.Editor.EditorDropDownListItem("Arial", "Arial,\"Helvetica Neue\",Helvetica,sans-serif"),
    new Telerik.Blazor.Components.Editor.EditorDropDownListItem("Courier New", "\"Courier New\",Courier,\"Lucida Sans Typewriter\",\"Lucida Typewriter\",monospace"),
    new Telerik.Blazor.Components.Editor.EditorDropDownListItem("Georgia", "Georgia,Times,\"Times New Roman\",serif"),
    new Telerik.Blazor.Components.Editor.EditorDropDownListItem("Impact", "Impact,Haettenschweiler,\"Franklin Gothic Bold\",Charcoal,\"Helvetica Inserat\",\"Bitstream Vera Sans Bold\",\"Arial Black\",\"sans serif\""),
    new Telerik.Blazor.Components.Editor.EditorDropDownListItem("Lucida Console", "\"Lucida Console\",\"Lucida Sans Typewriter\",monaco,\"Bitstream Vera Sans Mono\",monospace"),
    new Telerik.Blazor.Components.Editor.EditorDropDownListItem("Tahoma", "Tahoma,Verdana,Segoe,sans-serif"),
    new Telerik.Blazor.Components.Editor.EditorDropDownListItem("Times New Roman", "TimesNewRoman,\"Times New Roman\",Times,Baskerville,Georgia,serif"),
    new Telerik.Blazor.Components.Editor.EditorDropDownListItem("Trebuchet MS", "\"Trebuchet MS\",\"Lucida Grande\",\"Lucida Sans Unicode\",\"Lucida Sans\",Tahoma,sans-serif"),
    new Telerik.Blazor.Components.Editor.EditorDropDownListItem("Verdana", "Verdana,Geneva,sans-serif")
};


    private decimal Size
    {
        get => _size;
        set
        {
            // Only a changed size triggers UpdateValue, so setting the same size again raises
            // nothing.
            if (value != _size)
            {
                _size = value; UpdateValue();
            }
        }
    }

    private string _selectedItem = string.Empty;
    private string SelectedItem
    {
        get => _selectedItem;
        set
        {
            // A null selection becomes empty and always rebuilds the value, giving an empty name
            // part in the resulting string.
            if (value == null)
            {
                _selectedItem = string.Empty;
                UpdateValue();
            }
            else
            {
                if (value != _selectedItem)
                {
                    _selectedItem = value;
                    UpdateValue();
                }
            }
        }
    }

    string _value = string.Empty;
    [Parameter] public string Value { get; set; } = string.Empty;
    [Parameter] public EventCallback<string> ValueChanged { get; set; }

    protected override void OnParametersSet()
    {
        // _value holds the last string received or emitted, so a parent passing back the value
        // raised through ValueChanged is ignored here.
        if (Value == _value)
            return;
        _value = Value;
        string[] values = _value.Split("/");
        // Strings with fewer than two parts leave font and size unchanged but still go through
        // UpdateValue, which rewrites them into the full three-part form.
        if (values.Length >= 2)
        {
            for (int i = 0; i < FontFamilyItems.Count; i++)
            {
                // The trimmed name part must equal Text exactly; if no entry matches, the previous
                // font stays selected.
                if (FontFamilyItems[i].Text == values[0].Trim())
                {
                    if (_selectedItem != null && _selectedItem != FontFamilyItems[i].Value)
                        _selectedItem = FontFamilyItems[i].Value;
                    break;
                }
            }
            // Units are stripped case-insensitively and the number is parsed with the current
            // culture, e.g. " 12px" gives 12; an unparsable size keeps the old one.
            if (decimal.TryParse(values[1].Trim().ToUpper().Replace("PX", "").Replace("PT", ""), NumberStyles.Any, null, out decimal size))
            {
                if (_size != size)
                    _size = size;
            }
        }
        // Because _value was set to the raw input above, an input written differently, such as
        // "Arial/12px", is rebuilt as "Arial/12/Regular" and reported back through ValueChanged.
        UpdateValue();
    }

    [Inject] private PririDex.Common.Icons.IImageCacheService ImageCacheService { get; set; } = default!;
    [Inject] private PririDex.Infrastructure.Service.IHelperService HelperService { get; set; } = default!;
    [Inject] private PririDex.Infrastructure.Service.ICameraService CameraService { get; set; } = default!;
    [Inject] private Loading.SplashScreenHandler Splash { get; set; } = default!;
    [Inject] private PririDex.Common.Logging.MemoryLogger Logger { get; set; } = default!;
    [Inject] private PririDex.Common.DisplaySettings.ThemeFactory ThemesFactory { get; set; } = default!;
    [Inject] private Application.MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = default!;
    [Inject] private OptionsWindowHandler OptionsWindowHandling { get; set; } = default!;
    [Inject] private Services.ClipboardService ClipboardService { get; set; } = default!;
    [Inject] private PririDex.Common.Objects.Seltavan.BasicObjectManager Bom { get; set; } = default!;
    [Inject] private PririDex.Common.Infrastructure.ISeltavanClientClient SeltavanClient { get; set; } = default!;
    [Inject] private Microsoft.JSInterop.IJSRuntime Js { get; set; } = default!;

    private void UpdateValue()
    {
        // A selection not found in FontFamilyItems yields an empty name part.
        string result = "";
        for (int i = 0; i < FontFamilyItems.Count; i++)
        {
            if (FontFamilyItems[i].Value == _selectedItem)
            {
                result = FontFamilyItems[i].Text;
                break;
            }
        }
        // The "#" format prints no decimal places and nothing at all for zero, so a zero size
        // gives e.g. "Arial//Regular".
        result += "/" + _size.ToString("#") + "/" + "Regular";
        if (result != _value)
        {
            _value = result;
            if (ValueChanged.HasDelegate)
                ValueChanged.InvokeAsync(_value);
        }
    }
    private void OnComboValueChanged(string value)
    {
        // Writes the field directly rather than through SelectedItem, so UpdateValue runs even for
        // an unchanged selection; its own comparison with _value still suppresses a needless
        // ValueChanged.
        _selectedItem = value;
        UpdateValue();
    }
}
