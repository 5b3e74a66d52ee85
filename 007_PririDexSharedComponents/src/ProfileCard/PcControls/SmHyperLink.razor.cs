/*
 * A profile-card control that shows a hyperlink whose value is stored as an XML fragment: a C
 * element holds the caption and a URL element holds the address. The Text getter parses
 * ControlValueString into the caption and stores the address in _url. A click outside update mode
 * passes that address on as a "LINK" download request. In update mode, EditHyperLink opens the
 * edit window with the parsed parts, and OnHyperLinkEdited writes an escaped fragment back. Update
 * applies the font from the control's Font string; it runs on each parameter set and on every
 * UpdateUi event, subscribed at init and removed on dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.ProfileCard.Settings;
using PririDex.SharedComponents.Services;
using Telerik.Blazor.Components;
using ProfileCardControlModel = PririDex.SharedComponents.ProfileCard.Model.ProfileCardControlModel;
using PririDex.Common;
namespace PririDex.SharedComponents.ProfileCard.PcControls;

public partial class SmHyperLink : IDisposable
{
    /// <summary>
    /// Set only as a side effect of reading Text, so OnHyperlinkClicked uses the address from the
    /// most recent read of Text, or null if that value had no URL element or failed to parse.
    /// </summary>
    private string _url;

    [Parameter] public int? TabIndex { get; set; }

    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so each instance gets a distinct CSS
    /// class, which GetClass emits so per-instance styles can target this control alone.
    /// </summary>
    private string StyleId { get; } = $"SmHyperLink-{Guid.NewGuid():N}";
    private string FontFamily { get; set; } = "'Tahoma'";

    private string FontSize { get; set; } = "10pt";

    private string Color { get; set; } = PcHelpFunctions.HexConverter(System.Drawing.Color.Black);

    private string FontWeight { get; set; } = "normal";

    private string FontStyle { get; set; } = "normal";

    private string TextDecorationLine { get; set; } = "normal";

    [Parameter] public string ToolTip { get; set; } = string.Empty;

    [Parameter] public int ZIndex { get; set; } = 1;


    [Inject] private IImageCacheService ImageCacheService { get; set; }

    [Inject] private IHelperService HelperService { get; set; }

    [Inject] private ICameraService CameraService { get; set; }

    [Inject] private SplashScreenHandler Splash { get; set; }

    [Inject] private PririDex.Common.Logging.MemoryLogger Logger { get; set; }

    [Inject] private ThemeFactory ThemesFactory { get; set; }

    [Inject] private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }
    [Inject] private OptionsWindowHandler OptionsWindowHandling { get; set; }
    [Inject] private ClipboardService ClipboardService { get; set; }

    [Inject] private BasicObjectManager Bom { get; set; }

    [Inject] private ISeltavanClientClient SeltavanClient { get; set; }

    [Inject] private IJSRuntime Js { get; set; }

    private TelerikTextBox BaseControl { get; set; }


    /// <summary>
    /// Falls back to 32 while no control definition is attached.
    /// </summary>
    private int ControlHeight => ControlModel?.Control == null ? 32 : ControlModel.Control.Height;

    private string _text = string.Empty;

    private string Text
    {
        get
        {
            var returnValue = ControlValueString ?? string.Empty;
            // The address is cleared first, so a value without a URL element drops the address of
            // the previous value.
            _url = null;

            // Upper-casing runs before parsing; the element names C and URL are already upper
            // case, so they still match afterwards, but the caption and the address are both
            // upper-cased.
            if (!string.IsNullOrEmpty(returnValue) && ControlModel.Control.CharacterCasing == (int)TextCase.Upper)
            {
                returnValue = returnValue.ToUpper();
            }

            if (!string.IsNullOrEmpty(returnValue))
            {
                // The stored value is a fragment with sibling elements, and XML needs a single
                // root, so it is wrapped before loading. Example: "<C>Home</C><URL>x</URL>"
                // returns "Home" and sets _url to "x". "<URL>x</URL>" returns "x". Plain text such
                // as "abc" parses with no matching nodes and is returned as is.
                var xmlString = "<root>" + returnValue + "</root>";
                var doc = new System.Xml.XmlDocument();

                try
                {
                    doc.LoadXml(xmlString);
                    // The "//" path takes the first C element at any depth.
                    var cNode = doc.SelectSingleNode("//C");
                    if (cNode != null)
                    {
                        returnValue = cNode.InnerText;
                    }

                    var urlNode = doc.SelectSingleNode("//URL");
                    if (urlNode != null)
                    {
                        _url = urlNode.InnerText;
                    }

                    if (string.IsNullOrEmpty(returnValue) && !string.IsNullOrEmpty(_url))
                    {
                        returnValue = _url;
                    }
                }
                catch
                {
                }
            }

            return returnValue;
        }
        set
        {
            _text = value;

            if (!string.IsNullOrEmpty(_text) && ControlModel.Control.CharacterCasing == (int)TextCase.Upper)
            {
                _text = _text.ToUpper();
            }
        }
    }

    [Parameter] public EventCallback<string> TextChanged { get; set; }

    private async Task DoubleClick()
    {
        // A missing ControlValue yields a completed task, so the double click does nothing.
        await (ControlValue?.OnDoubleClick() ?? Task.CompletedTask);
    }

    private string GetControlWidth()
    {
        if (!IsInUpdateMode)
        {
            return "100%";
        }

        // In update mode, 26px is left free beside the box.
        return "calc(100% - 26px)";
    }

    private string GetClass()
    {
        // Example: with TextAlign Center the result is "SmHyperLink-<guid> centered-textbox". Any
        // other alignment except Right leaves only the id and a trailing space.
        return $"{StyleId} " + (ControlModel.Control.TextAlign == (int)TextAlign.Center
            ? "centered-textbox"
            : (ControlModel.Control.TextAlign == (int)TextAlign.Right ? "right-textbox" : ""));
    }

    private async Task ColumnDroppedAsync(ColumnDroppedEventArgs args)
    {
        if (ColumnDropped.HasDelegate)
        {
            await ColumnDropped.InvokeAsync(args);
        }
    }


    private void Update()
    {
        // Expects "family, size, colour, flags", such as "Tahoma, 10, 255, FTFF". Any other token
        // count keeps the current style values.
        string[]? tokens = ControlModel.Control?.Font.Split(",");

        if (tokens is { Length: 4 })
        {
            FontFamily = tokens[0].Trim();

            FontSize = tokens[1].Trim() + "pt";

            // FromWin32 reads the integer as a Win32 COLORREF in 0x00BBGGRR order, so 255 gives
            // red. Non-numeric text makes Convert.ToInt32 throw a FormatException.
            Color = PcHelpFunctions.HexConverter(System.Drawing.ColorTranslator.FromWin32(Convert.ToInt32(tokens[2])));

            tokens[3] = tokens[3].Trim();
            // Flag positions are bold, italic, strikeout and underline; any character other than
            // 'F' counts as set. "FTFF" gives normal weight, italic and no decoration. Shorter
            // flag strings leave all three styles as they were.
            if (tokens[3].Length >= 4)
            {
                if (tokens[3][0] != 'F')
                {
                    FontWeight = "bold";
                }
                else
                {
                    FontWeight = "normal";
                }

                if (tokens[3][1] != 'F')
                {
                    FontStyle = "italic";
                }
                else
                {
                    FontStyle = "normal";
                }

                if (tokens[3][3] != 'F' && tokens[3][2] != 'F')
                {
                    TextDecorationLine = "underline line-through";
                }
                else if (tokens[3][3] != 'F')
                {
                    TextDecorationLine = "underline";
                }
                else if (tokens[3][2] != 'F')
                {
                    TextDecorationLine = "line-through";
                }
                else
                {
                    TextDecorationLine = "normal";
                }
            }
        }

        // Re-renders even when the font string was not applied.
        StateHasChanged();
    }

    protected override Task OnInitializedSafeAsync()
    {
        // Paired with the unsubscribe in Dispose, so a disposed instance no longer receives
        // updates.
        UpdateUi += UpdateUiHandler;


        return Task.CompletedTask;
    }

    protected override Task OnParametersSetSafeAsync()
    {
        if (ControlModel?.Control != null)
        {
            Update();
        }

        return Task.CompletedTask;
    }


    private async Task UpdateUiHandler(object sender, PcControl e)
    {
        // The event may be raised off the renderer's context, so Update, which calls
        // StateHasChanged, is marshalled through InvokeAsync.
        await InvokeAsync(Update);
    }


    void IDisposable.Dispose()
    {
        UpdateUi -= UpdateUiHandler;
        // An explicit interface implementation cannot be called by its simple name, so this call
        // reaches a different Dispose member rather than recursing.
        Dispose();
    }

    /// <summary>
    /// Runs only in update mode. A specific OnExit script takes precedence over GenericExit, which
    /// is prefixed; for example, "Check" becomes "Generik:Check". The command runs against the
    /// page's basic object when the data model supplies one, otherwise without an object.
    /// </summary>
    private async Task OnExit(FocusEventArgs e)
    {
        if (!IsInUpdateMode)
        {
            return;
        }

        if (string.IsNullOrEmpty(ControlModel.Control.OnExit) && string.IsNullOrEmpty(ControlModel.Control.GenericExit))
        {
            return;
        }

        string command = string.Empty;
        if (!string.IsNullOrEmpty(ControlModel.Control.OnExit))
        {
            command = ControlModel.Control.OnExit;
        }
        else if (!string.IsNullOrEmpty(ControlModel.Control.GenericExit))
        {
            command = $"Generik:{ControlModel.Control.GenericExit}";
        }

        BasicObject obj = null;
        if (ControlModel.ProfileCardPage?.ProfileCard.ObjDataModel != null)
        {
            obj = ControlModel.ProfileCardPage.ProfileCard.ObjDataModel.GetBasicObject();
        }

        if (obj != null)
        {
            await StateProvider.ExecuteCommandAsync(obj,
                new ExecuteScriptArgs { Command = command, Origin = ControlModel.ProfileCardPage });
        }
        else
        {
            await StateProvider.ExecuteCommandAsync(new ExecuteScriptArgs
                { Command = command, Origin = ControlModel.ProfileCardPage });
        }
    }
    /// <summary>
    /// Mirrors OnExit for focus entry, using OnEnter and GenericEnter with the same precedence and
    /// prefix.
    /// </summary>
    private async Task OnEnter(FocusEventArgs e)
    {
        if (!IsInUpdateMode)
        {
            return;
        }

        if (string.IsNullOrEmpty(ControlModel.Control.OnEnter) && string.IsNullOrEmpty(ControlModel.Control.GenericEnter))
        {
            return;
        }

        string command = string.Empty;
        if (!string.IsNullOrEmpty(ControlModel.Control.OnEnter))
        {
            command = ControlModel.Control.OnEnter;
        }
        else if (!string.IsNullOrEmpty(ControlModel.Control.GenericEnter))
        {
            command = $"Generik:{ControlModel.Control.GenericEnter}";
        }

        BasicObject obj = null;
        if (ControlModel.ProfileCardPage?.ProfileCard.ObjDataModel != null)
        {
            obj = ControlModel.ProfileCardPage.ProfileCard.ObjDataModel.GetBasicObject();
        }

        if (obj != null)
        {
            await StateProvider.ExecuteCommandAsync(obj,
                new ExecuteScriptArgs { Command = command, Origin = ControlModel.ProfileCardPage });
        }
        else
        {
            await StateProvider.ExecuteCommandAsync(new ExecuteScriptArgs
                { Command = command, Origin = ControlModel.ProfileCardPage });
        }
    }

    /// <summary>
    /// Only outside update mode, and only when a download request handler is registered; otherwise
    /// the click has no effect. The address travels in FileName with the marker content type
    /// "LINK".
    /// </summary>
    private async Task OnHyperlinkClicked(MouseEventArgs obj)
    {
        if (IsInUpdateMode)
        {

            return;
        }

        if (ConfigurationHelper.HasDownloadRequest())
        {
            await ConfigurationHelper.InvokeDownloadRequest(new FileDownload()
            {
                FileName = _url,
                ContentType = "LINK"
            });
        }

    }



    private SmHyperLinkEdit _editControl;

    /// <summary>
    /// Parses ControlValueString again instead of using Text, so the edit window gets the caption
    /// and address without upper-casing, and an empty caption when only a URL exists. A parse
    /// failure opens the window with both fields empty. Nothing happens until _editControl has been
    /// set.
    /// </summary>
    private async Task EditHyperLink(MouseEventArgs e)
    {
        if (!IsInUpdateMode)
        {
            return;
        }

        if (_editControl != null)
        {
            var text = string.Empty;
            var url = string.Empty;

            var xmlString = "<root>" + ControlValueString + "</root>";
            var doc = new System.Xml.XmlDocument();

            try
            {
                doc.LoadXml(xmlString);
                var cNode = doc.SelectSingleNode("//C");
                if (cNode != null)
                {
                    text = cNode.InnerText;
                }

                var urlNode = doc.SelectSingleNode("//URL");
                if (urlNode != null)
                {
                    url = urlNode.InnerText;
                }
            }
            catch
            {
            }

            await _editControl.ShowWindow(text,url);

        }
    }

    private async Task OnHyperLinkEdited(SmHyperLinkEditedEventArgs obj)
    {
        // Escaping the description and address keeps characters such as & and < from producing a
        // fragment that the Text getter and EditHyperLink would then fail to parse.
        ControlValueString = $"<C>{System.Security.SecurityElement.Escape(obj.Description)}</C><URL>{System.Security.SecurityElement.Escape(obj.Url)}</URL>";
        await InvokeAsync(StateHasChanged);
    }
}
