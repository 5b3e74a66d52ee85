/*
 * Renders a framed group box whose caption sits on its top border, with the caption's font and
 * colour taken from the bound control's font description. Update parses that description into the
 * font fields and caption colour, lets theme options replace the colour, and then asks for a
 * re-render. BuildRenderTree writes those fields into a style block for this instance only. Update
 * runs each time parameters are set while a control is present, and each time the base class
 * raises UpdateUi, which is subscribed on initialisation and removed on disposal.
 */
using System.Drawing;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.ProfileCard.Model;
using PririDex.SharedComponents.Services;

namespace PririDex.SharedComponents.ProfileCard.PcControls
{
    
    /// <summary>
    /// Uses ControlModel, Style, ControlStyle, StateProvider and the UpdateUi event from the base
    /// class.
    /// </summary>
    public class SmFrame : SmBaseControl, IDisposable
    {
        [Inject] private IImageCacheService ImageCacheService { get; set; }
        [Inject] private IHelperService HelperService { get; set; }
        [Inject] private ICameraService CameraService { get; set; }
        [Inject] private SplashScreenHandler Splash { get; set; }
        [Inject] private MemoryLogger Logger { get; set; }
        [Inject] private ThemeFactory ThemesFactory { get; set; }
        [Inject] private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }
        [Inject] private OptionsWindowHandler OptionsWindowHandling { get; set; }
        [Inject] private ClipboardService ClipboardService { get; set; }
        [Inject] private BasicObjectManager Bom { get; set; }
        [Inject] private ISeltavanClientClient SeltavanClient { get; set; }
        [Inject] private IJSRuntime Js { get; set; }
        /// <summary>
        /// Written as an inline border-color on the outer div, so it takes precedence over the gray
        /// border in the generated style block; ControlStyle comes after it in the same attribute
        /// and can override it again.
        /// </summary>
        [Parameter] public string FrameColor { get; set; } = "#8BA0BC";
        /// <summary>
        /// Paints only the caption box, which hides the part of the border line that runs behind
        /// the caption text.
        /// </summary>
        [Parameter] public string BackgroundColor { get; set; } = "transparent";
        [Parameter] public string CaptionColor { get; set; } = "black";
        [Parameter] public string Caption { get; set; }
        [Parameter] public RenderFragment ChildContent { get; set; }
        [Parameter] public int ZIndex { get; set; }
        
        /// <summary>
        /// Generated once per instance so each frame's style block targets only its own div;
        /// otherwise several frames on one page would overwrite each other's caption fonts.
        /// </summary>
        string StyleId { get; } = $"sm-group-box-{Guid.NewGuid():N}";
        
        /// <summary>
        /// These defaults apply until Update parses a well-formed font description; a malformed one
        /// leaves the earlier values in place.
        /// </summary>
        string FontFamily { get; set; } = "'Tahoma'";
        string FontSize { get; set; } = "10pt";
        string FontWeight { get; set; } = "normal";
        string FontStyle { get; set; } = "normal";
        string TextDecorationLine { get; set; } = "normal";

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "style");
            __builder.AddContent(1, "." + StyleId);
            __builder.AddMarkupContent(2, " {\r\n        border: 1px solid gray;\r\n        border-top: 1px solid gray;\r\n        position: absolute;\r\n        padding: 20px;\r\n        margin: 10px 0;\r\n        border-radius: 5px; /* Adds rounded corners */\r\n        box-shadow: 0 0 10px rgba(0,0,0,0.1); /* Optional: Adds a subtle shadow for depth */\r\n    }\r\n\r\n    ");
            __builder.AddContent(3, "." + StyleId + " .sm-caption");
            // The small negative top offset lifts the caption onto the border line.
            __builder.AddMarkupContent(4, " {\r\n        position: absolute;\r\n        top: -0.125em; /* Half of the height to break the frame */\r\n        left: 0.125em;\r\n        padding: 0 0.3125em;\r\n        \r\n        font-family: \'");
            __builder.AddContent(5, FontFamily);
            __builder.AddMarkupContent(6, "\', \'Times New Roman\'; /* Specify your desired font */\r\n        font-size: ");
            __builder.AddContent(7, FontSize);
            __builder.AddMarkupContent(8, "; /* Specify your desired font size */\r\n        color: ");
            __builder.AddContent(9, CaptionColor);
            __builder.AddMarkupContent(10, "; /* Specify your desired text color */\r\n        font-weight: ");
            __builder.AddContent(11, FontWeight);
            __builder.AddMarkupContent(12, ";\r\n        font-style: ");
            __builder.AddContent(13, FontStyle);
            __builder.AddMarkupContent(14, ";\r\n        text-decoration-line: ");
            __builder.AddContent(15, TextDecorationLine);
            __builder.AddMarkupContent(16, ";\r\n        display: flex;\r\n        align-items: center; /* horizontal alignment: flex-start, center, flex-end */\r\n        justify-content: flex-start; /* vertical alignment: flex-start, center, flex-end */\r\n    }\r\n");
            __builder.CloseElement();
            __builder.AddMarkupContent(17, "\r\n\r\n");
            __builder.OpenElement(18, "div");
            __builder.AddAttribute(19, "class", StyleId + " sm-group-box");
            __builder.AddAttribute(20, "style", Style + " border-color: " + FrameColor + "; " + ControlStyle);
            __builder.OpenElement(21, "div");
            __builder.AddAttribute(22, "class", "sm-caption");
            __builder.AddAttribute(23, "style", "background-color: " + BackgroundColor + "; ");
            // Caption text comes from the bound control model; with no control, the caption stays
            // empty.
            __builder.AddContent(24, ControlModel.Control?.Caption);
            __builder.CloseElement();
            __builder.AddMarkupContent(25, "\r\n    ");
            __builder.AddContent(26, ChildContent);
            __builder.CloseElement();
        }

        public void Update()
        {
            // Expects exactly four comma-separated parts: family, size in points, a Win32 colour
            // integer and a flag string. Any other count skips parsing but still re-renders. For
            // example, "Tahoma, 10, 0, FTFF" gives family Tahoma, size 10pt, colour 0 (black) and
            // italic only.
            var splits = ControlModel.Control?.Font.Split(",");
            if (splits is { Length: 4 })
            {
                FontFamily = splits[0].Trim();
                FontSize = splits[1].Trim() + "pt";
                // FromWin32 reads the integer as 0x00BBGGRR, so 255 gives red and 16711680 gives
                // blue; a non-numeric part makes Convert.ToInt32 throw a FormatException.
                CaptionColor = PcHelpFunctions.HexConverter(ColorTranslator.FromWin32(Convert.ToInt32(splits[2])));
                
                if (StateProvider != null && ThemesFactory != null)
                {
                    var options = StateProvider.GetOptions();

                    if (options != null)
                    {
                        // The second argument picks the theme entry: the two listed values pass
                        // themselves, and any other colour is looked up under black's hex form,
                        // with the parsed colour passed as the third argument.
                        if (CaptionColor == "#4169E1")
                        {
                            CaptionColor = options.GetFrameTextColor(ThemesFactory, "#4169E1", CaptionColor);
                        }
                        else if (CaptionColor == "black")
                        {
                            CaptionColor = options.GetFrameTextColor(ThemesFactory, "black", CaptionColor);
                        }
                        else
                        {
                            CaptionColor = options.GetFrameTextColor(ThemesFactory, PcHelpFunctions.HexConverter( Color.Black), CaptionColor);
                        }
                    }
                }

                // Flag characters by position: 0 is bold, 1 is italic, 2 is strikeout and 3 is
                // underline; any character other than 'F' turns its flag on. A string shorter than
                // four characters leaves weight, style and decoration as they were.
                splits[3] = splits[3].Trim();
                if (splits[3].Length >= 4)
                {
                    if (splits[3][0] != 'F')
                    {
                        FontWeight = "bold";
                    }
                    else
                    {
                        FontWeight = "normal";
                    }

                    if (splits[3][1] != 'F')
                    {
                        FontStyle = "italic";
                    }
                    else
                    {
                        FontStyle = "normal";
                    }

                    // When both are set they go into one text-decoration-line value, because CSS
                    // allows only one such declaration.
                    if (splits[3][3] != 'F' && splits[3][2] != 'F')
                    {
                        TextDecorationLine = "underline line-through";
                    }
                    else if (splits[3][3] != 'F')
                    {
                        TextDecorationLine = "underline";
                    }
                    else if (splits[3][2] != 'F')
                    {
                        TextDecorationLine = "line-through";
                    }
                    else
                    {
                        TextDecorationLine = "normal";
                    }
                }
            }

            // Runs even when parsing was skipped, so a changed model still re-renders.
            StateHasChanged();
        }

        protected override Task OnInitializedSafeAsync()
        {
            UpdateUi += UpdateUiHandler;

            return Task.CompletedTask;
        }

        protected override Task OnParametersSetSafeAsync()
        {
            var model = ControlModel;
            if (model?.Control != null)
            {
                // Re-parses on every parameter set, so a new or edited control model updates the
                // caption font.
                Update();
            }

            return Task.CompletedTask;
        }

        private async Task UpdateUiHandler(object sender, PcControl e)
        {
            // InvokeAsync runs Update on the renderer's synchronization context, because UpdateUi
            // may be raised outside it and StateHasChanged must run there.
            await InvokeAsync(Update);
        }

        void IDisposable.Dispose()
        {
            // Removes the handler so the base class event no longer calls into this component
            // after disposal.
            UpdateUi -= UpdateUiHandler;
        }
    }
}
