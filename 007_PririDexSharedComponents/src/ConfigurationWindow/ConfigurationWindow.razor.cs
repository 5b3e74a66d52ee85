using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.Dialog;
using PririDex.Common.Infrastructure;
using PririDex.Common.Icons;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Models.Identity;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Grid;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.ProfileCard.Settings;
using System;
using System.IO;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Telerik.Blazor.Components;
using PririDex.SharedComponents.Application;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Logging;
using PririDex.SharedComponents.Services;

namespace PririDex.SharedComponents.ConfigurationWindow
{
    public class ConfigurationWindow : SeltavanComponentBase
    {
        [Inject]
        private IImageCacheService ImageCacheService { get; set; }

        [Inject]
        private IHelperService HelperService { get; set; }

        [Inject]
        private ICameraService CameraService { get; set; }

        [Inject]
        private SplashScreenHandler Splash { get; set; }

        [Inject]
        private MemoryLogger Logger { get; set; }

        [Inject]
        private ThemeFactory ThemesFactory { get; set; }

        [Inject]
        private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; }

        [Inject]
        private OptionsWindowHandler OptionsWindowHandling { get; set; }

        [Inject]
        private ClipboardService ClipboardService { get; set; }

        [Inject]
        private IJSRuntime Js { get; set; }

        [Inject]
        private BasicObjectManager Bom { get; set; }

        [Inject]
        private ISeltavanClientClient SeltavanClient { get; set; }

        /// <summary>
        /// Set by the reference capture in BuildRenderTree and still null before the first render.
        /// Both fragments and all handlers check it first.
        /// </summary>
        SmModalWindow _baseWindow;

        bool IsVisible { get; set; }

        /// <summary>
        /// Reset to None on each ShowWindow, so a result from an earlier showing is not reported
        /// again.
        /// </summary>
        public DialogResult DialogResult { get; set; }

        [Parameter]
        public EventCallback<DialogResult> OnWindowClosed { get; set; }

        public string Url { get; set; } = string.Empty;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "span");
            // Id comes from SeltavanComponentBase and identifies the wrapping span.
            builder.AddAttribute(1, "id", Id);
            builder.AddAttribute(2, "class", "Sm-ConfigurationWindow");
            builder.OpenComponent<SmModalWindow>(3);
            builder.AddComponentParameter(4, "WindowTitle", "Konfiguration");
            builder.AddComponentParameter(5, "WindowIcon", "window_preferences.ico");
            builder.AddComponentParameter(6, "AllowCloseWindow", true);
            builder.AddComponentParameter(7, "Width", 500);
            builder.AddComponentParameter(8, "WindowContent", (RenderFragment)(content =>
            {
                // The content appears only on a render after the window reference has been
                // captured. Before that, the fragment renders nothing.
                if (_baseWindow != null)
                {
                    content.OpenElement(9, "div");
                    content.AddAttribute(10, "style", "width: 100%; height: calc(100% - 40px);");
                    content.AddMarkupContent(11, "<label>Bitte geben Sie die Basis-Adresse des Webclients an.</label><br><br>");
                    content.OpenElement(12, "div");
                    content.AddAttribute(13, "style", "display: flex; width: 100%; align-items: center;");
                    content.AddMarkupContent(14, "<label><b>https://</b></label>");
                    content.OpenComponent<TelerikTextBox>(15);
                    // Value, ValueChanged and ValueExpression are the same three parameters that
                    // @bind-Value would generate. The expression names Url as the bound field.
                    content.AddComponentParameter(16, "Value", Url);
                    content.AddComponentParameter(17, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Url = value));
                    content.AddComponentParameter(18, "ValueExpression", (Expression<Func<string>>)(() => Url));
                    content.CloseComponent();
                    content.CloseElement();
                    content.AddMarkupContent(19, "<br><br>");
                    content.CloseElement();
                }
            }));
            // The button bar is guarded the same way as the content, so no buttons exist before
            // _baseWindow is known.
            builder.AddComponentParameter(20, "ButtonBar", (RenderFragment)(buttons =>
            {
                if (_baseWindow != null)
                {
                    buttons.OpenElement(21, "div");
                    buttons.AddAttribute(22, "style", "display: flex; width: 100%; height: 40px; align-items: center;");

                    buttons.OpenElement(23, "div");
                    buttons.AddAttribute(24, "style", "margin-right: 10px; margin-left: 10px;");
                    buttons.OpenComponent<CoButton>(25);
                    buttons.AddComponentParameter(26, "Caption", "Ok");
                    buttons.AddComponentParameter(27, "ImageFile", "check.ico");
                    buttons.AddComponentParameter(28, "Width", 150);
                    buttons.AddComponentParameter(29, "Height", 32);
                    buttons.AddComponentParameter(30, "ButtonIconPosition", IconPosition.Left);
                    buttons.AddComponentParameter(31, "ButtonTextPosition", TextPosition.Center);
                    // The first button accepts and sets DialogResult.OK.
                    buttons.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAcceptClickHandler));
                    buttons.CloseComponent();
                    buttons.CloseElement();

                    buttons.OpenElement(33, "div");
                    buttons.AddAttribute(34, "style", "margin-left: 10px;");
                    buttons.OpenComponent<CoButton>(35);
                    buttons.AddComponentParameter(36, "Caption", "QR Code");
                    buttons.AddComponentParameter(37, "ImageFile", "forbidden.ico");
                    buttons.AddComponentParameter(38, "Width", 150);
                    buttons.AddComponentParameter(39, "Height", 32);
                    buttons.AddComponentParameter(40, "ButtonIconPosition", IconPosition.Left);
                    buttons.AddComponentParameter(41, "ButtonTextPosition", TextPosition.Center);
                    // The second button runs the cancel handler and reports DialogResult.Cancel.
                    buttons.AddComponentParameter(42, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelClickHandler));
                    buttons.CloseComponent();
                    buttons.CloseElement();

                    buttons.CloseElement();
                }
            }));
            // The reference capture comes after all parameters and before CloseComponent, which is
            // the order Blazor requires for component frames.
            builder.AddComponentReferenceCapture(43, reference => _baseWindow = (SmModalWindow)reference);
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// If CommandBasePath is empty, the prompt is shown. If it has a value, Url takes that
        /// value and the accept handler runs with a blank MouseEventArgs. The caller then gets
        /// OnWindowClosed(OK) without the window ever appearing.
        /// </summary>
        public async Task ShowWindow()
        {
            if (_baseWindow != null)
            {
                DialogResult = DialogResult.None;

                if (string.IsNullOrEmpty(ConfigurationHelper.CommandBasePath))
                {
                    // Visibility is set directly on the SmModalWindow instance rather than through
                    // a parameter, and then this component re-renders.
                    _baseWindow.IsVisible = true;
                    await InvokeAsync(StateHasChanged);
                }
                else
                {
                    Url = ConfigurationHelper.CommandBasePath;
                    await OnAcceptClickHandler(new MouseEventArgs());
                }
            }
        }

        async Task OnCancelClickHandler(MouseEventArgs e)
        {
            if (_baseWindow != null)
            {
                DialogResult = DialogResult.Cancel;
                _baseWindow.IsVisible = false;
                // The window is re-rendered as hidden before the parent is notified. A parent that
                // opens another dialog in its callback therefore sees this one already closed.
                await InvokeAsync(StateHasChanged);

                // With no handler bound, the result stays readable through the DialogResult
                // property only.
                if (OnWindowClosed.HasDelegate)
                {
                    await OnWindowClosed.InvokeAsync(DialogResult);
                }
            }
        }

        async Task OnAcceptClickHandler(MouseEventArgs e)
        {
            if (_baseWindow != null)
            {
                DialogResult = DialogResult.OK;
                _baseWindow.IsVisible = false;
                // Same order as cancel: hide, render, then notify with OK.
                await InvokeAsync(StateHasChanged);

                if (OnWindowClosed.HasDelegate)
                {
                    await OnWindowClosed.InvokeAsync(DialogResult);
                }
            }
        }
    }
}
