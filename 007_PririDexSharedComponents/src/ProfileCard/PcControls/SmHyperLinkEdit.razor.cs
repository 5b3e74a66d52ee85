/*
 * A modal dialog for editing a hyperlink's description and URL. A parent holds a reference to it
 * and calls ShowWindow with starting values. Those values go into two private fields that are
 * bound two-way to text boxes inside an SmModalWindow, so every keystroke updates them. Ok raises
 * HyperLinkEdited with the current field values and then hides the window, while Cancel only hides
 * it. All three methods return at once until a render has captured the window reference, so a
 * ShowWindow call made before that has no effect.
 */
using Microsoft.AspNetCore.Components;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using PririDex.Infrastructure.Service;
using System;
using System.Threading.Tasks;
using PririDex.Common.Objects.ProfileCard;
using Telerik.Blazor.Components;
using System.Timers;
using Microsoft.JSInterop;
using Microsoft.AspNetCore.Components.Web;
using Telerik.SvgIcons;

namespace PririDex.SharedComponents.ProfileCard.PcControls
{
    public class SmHyperLinkEdit : SeltavanComponentBase
    {
        /// <summary>
        /// Raised only by the Ok button, carrying the text-box contents as they are at that moment;
        /// Cancel never raises it.
        /// </summary>
        [Parameter]
        public EventCallback<SmHyperLinkEditedEventArgs> HyperLinkEdited { get; set; }

        /// <summary>
        /// Set by the reference capture at the end of BuildRenderTree; while it is null, ShowWindow
        /// and both button handlers return without doing anything.
        /// </summary>
        private SmModalWindow? _baseWindow = null;

        /// <summary>
        /// Seeded by ShowWindow, overwritten by each edit in the bound text box, and read by
        /// Ok_Clicked. Text left over after Cancel stays here until the next ShowWindow replaces
        /// it.
        /// </summary>
        private string _sDescription = string.Empty;
        private string _sUrl = string.Empty;

        /// <summary>
        /// Assigned by the reference captures in BuildRenderTree on each render of the dialog
        /// content.
        /// </summary>
        private TelerikTextBox _description;
        private TelerikTextBox _url;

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
        /// Emits a span carrying the component Id, which wraps the modal window with a fixed title,
        /// icon and width of 400. The numeric arguments are render-tree sequence numbers; they must
        /// stay fixed per call site so Blazor's diff can match frames between renders.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "span");
            __builder.AddAttribute(1, "id", Id);
            __builder.AddAttribute(2, "class", "Sm-HyperLinkEdit");
            __builder.OpenComponent<PririDex.SharedComponents.Controls.SmModalWindow>(3);
            __builder.AddComponentParameter(4, "WindowTitle", "Hyperlink - Dialog");
            __builder.AddComponentParameter(5, "WindowIcon", "earth.ico");
            __builder.AddComponentParameter(6, "AllowCloseWindow", true);
            __builder.AddComponentParameter(7, "Width", 400);
            __builder.AddAttribute(8, "WindowContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                // The body is built only once the window reference exists, because its style reads
                // MobileMode; before that the content fragment renders nothing.
                if (_baseWindow is not null) {
                    __builder2.OpenElement(9, "div");
                    // Mobile mode trims 2px from the width. The height leaves 40px free for the
                    // button bar, whose div is 40px high.
                    __builder2.AddAttribute(10, "style", $"{(_baseWindow.MobileMode ? "width: calc(100% - 2px);" : "width: 100%;")}" +
                    $"   height: calc(100% - 40px);");
                    __builder2.AddMarkupContent(11, "<label>Beschreibung:</label>\r\n                        ");
                    __builder2.OpenComponent<Telerik.Blazor.Components.TelerikTextBox>(12);
                    __builder2.AddComponentParameter(13, "Value", (string)(_sDescription));
                    // ValueChanged writes each edit straight into _sDescription, so the field
                    // always holds the latest text without a separate save step.
                    __builder2.AddComponentParameter(14, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _sDescription = __value, _sDescription)));
                    __builder2.AddComponentParameter(15, "ValueExpression", (System.Linq.Expressions.Expression<System.Func<string>>)(() => _sDescription));
                    __builder2.AddComponentReferenceCapture(16, (__value) => {
                        _description = (Telerik.Blazor.Components.TelerikTextBox)__value;
                    }
                    );
                    __builder2.CloseComponent();
                    __builder2.AddMarkupContent(17, "\r\n                        <br>\r\n                        ");
                    __builder2.AddMarkupContent(18, "<label>URL:</label>\r\n                        ");
                    __builder2.OpenComponent<Telerik.Blazor.Components.TelerikTextBox>(19);
                    __builder2.AddComponentParameter(20, "Value", (string)(_sUrl));
                    // Same two-way binding as the description box, targeting _sUrl.
                    __builder2.AddComponentParameter(21, "ValueChanged", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback(this, __value => _sUrl = __value, _sUrl)));
                    __builder2.AddComponentParameter(22, "ValueExpression", (System.Linq.Expressions.Expression<System.Func<string>>)(() => _sUrl));
                    __builder2.AddComponentReferenceCapture(23, (__value) => {
                        _url = (Telerik.Blazor.Components.TelerikTextBox)__value;
                    }
                    );
                    __builder2.CloseComponent();
                    __builder2.CloseElement();
                }

            }
            ));
            // The button bar is a flex row: space-between puts Ok at the left edge and Cancel at
            // the right edge.
            __builder.AddAttribute(24, "ButtonBar", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.OpenElement(25, "div");
                __builder2.AddAttribute(26, "style", "display: flex;\r\n                width: 100%;\r\n                height: 40px;\r\n                align-items: center;\r\n                justify-content: space-between;");
                __builder2.OpenElement(27, "div");
                __builder2.AddAttribute(28, "style", "margin-left: 0px;");
                __builder2.OpenComponent<PririDex.SharedComponents.Controls.CoButton>(29);
                // In mobile mode the caption is empty and the button is a 64x38 icon-only button
                // with the icon on the right; otherwise it is 150x32 with the caption "Ok" and the
                // icon on the left. The comparison with true treats a window that is not yet
                // captured as desktop.
                __builder2.AddComponentParameter(30, "Caption", (string)(_baseWindow?.MobileMode == true ? "" : "Ok"));
                __builder2.AddComponentParameter(31, "ImageFile", "check.ico");
                __builder2.AddComponentParameter(32, "Width", (int)(_baseWindow?.MobileMode == true ? 64 : 150));
                __builder2.AddComponentParameter(33, "Height", (int)(_baseWindow?.MobileMode == true ? 38 : 32));
                __builder2.AddComponentParameter(34, "ButtonIconPosition", (PririDex.SharedComponents.ProfileCard.Settings.IconPosition)(_baseWindow?.MobileMode == true ? PririDex.SharedComponents.ProfileCard.Settings.IconPosition.Right : PririDex.SharedComponents.ProfileCard.Settings.IconPosition.Left));
                __builder2.AddComponentParameter(35, "ButtonTextPosition", (PririDex.SharedComponents.ProfileCard.Settings.TextPosition)(PririDex.SharedComponents.ProfileCard.Settings.TextPosition.Center));
                __builder2.AddComponentParameter(36, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, this.Ok_Clicked));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.AddMarkupContent(37, "\r\n\r\n                \r\n                ");
                __builder2.OpenElement(38, "div");
                __builder2.AddAttribute(39, "style", "margin-right: 0px;");
                __builder2.OpenComponent<PririDex.SharedComponents.Controls.CoButton>(40);
                // Same mobile and desktop sizing as the Ok button, with the caption "Abbrechen".
                __builder2.AddComponentParameter(41, "Caption", (string)(_baseWindow?.MobileMode == true ? "" : "Abbrechen"));
                __builder2.AddComponentParameter(42, "ImageFile", "forbidden.ico");
                __builder2.AddComponentParameter(43, "Width", (int)(_baseWindow?.MobileMode == true ? 64 : 150));
                __builder2.AddComponentParameter(44, "Height", (int)(_baseWindow?.MobileMode == true ? 38 : 32));
                __builder2.AddComponentParameter(45, "ButtonIconPosition", (PririDex.SharedComponents.ProfileCard.Settings.IconPosition)(_baseWindow?.MobileMode == true ? PririDex.SharedComponents.ProfileCard.Settings.IconPosition.Right : PririDex.SharedComponents.ProfileCard.Settings.IconPosition.Left));
                __builder2.AddComponentParameter(46, "ButtonTextPosition", (PririDex.SharedComponents.ProfileCard.Settings.TextPosition)(PririDex.SharedComponents.ProfileCard.Settings.TextPosition.Center));
                __builder2.AddComponentParameter(47, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, this.Cancel_Clicked));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.CloseElement();

            }
            ));
            // Stores the modal window so that ShowWindow and the button handlers can switch its
            // IsVisible flag.
            __builder.AddComponentReferenceCapture(48, (__value) => {
                _baseWindow = (PririDex.SharedComponents.Controls.SmModalWindow)__value;
            }
            );
            __builder.CloseComponent();
            __builder.CloseElement();
        }

        /// <summary>
        /// Entry point for callers. For example, ShowWindow("Docs", "x") fills both boxes with
        /// those values and opens the window. If no render has happened yet, the arguments are
        /// discarded because the method returns before storing them.
        /// </summary>
        public async Task ShowWindow(string description, string url)
        {
            if (_baseWindow == null)
                return;

            _sDescription = description;
            _sUrl = url;

            _baseWindow.IsVisible = true;

            // InvokeAsync runs StateHasChanged on the renderer's dispatcher, so this method also
            // works when called from outside the UI context.
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Closes the dialog without raising HyperLinkEdited.
        /// </summary>
        private async Task Cancel_Clicked(MouseEventArgs obj)
        {
            if (_baseWindow == null)
                return;

            _baseWindow.IsVisible = false;

            await InvokeAsync(StateHasChanged);
        }

        private async Task Ok_Clicked(MouseEventArgs obj)
        {
            if (_baseWindow == null)
                return;
            
            // With no handler bound, the dialog just closes.
            if (HyperLinkEdited.HasDelegate)
            {
                // The handler is awaited before the window is hidden, so it runs while the dialog
                // is still open. If the handler throws, the hiding below is never reached and the
                // window stays open.
                await HyperLinkEdited.InvokeAsync(new SmHyperLinkEditedEventArgs()
                {
                    Description = _sDescription,
                    Url = _sUrl
                });
            }

            _baseWindow.IsVisible = false;

            await InvokeAsync(StateHasChanged);
        }
    }
}
