/*
 * Builds a modal Telerik window titled "Dokumente..." directly with RenderTreeBuilder. It has an
 * empty content area above a 40px bar with Ok and Abbrechen buttons. Visibility lives only in
 * IsVisible. IsVisible is passed to the window as Visible and written back through VisibleChanged,
 * so the window's own close control and this component agree. Both button handlers only hide the
 * window and re-render, and nothing else is reported to a caller.
 */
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
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Grid;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.ProfileCard.Settings;
using System;
using System.Threading.Tasks;
using Telerik.Blazor.Components;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Logging;
using PririDex.SharedComponents.Services;

namespace PririDex.SharedComponents.Bookmark
{
    public class CheckInOutWindow : ComponentBase, IAsyncDisposable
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
        /// Private state with a two-way binding: it is read into Visible and updated by
        /// VisibleChanged.
        /// </summary>
        bool IsVisible { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers are fixed literals so the Blazor diff can match frames between
            // renders. Renumbering or reusing them inside this method would make the renderer
            // rebuild or mismatch parts of the tree.
            builder.OpenComponent<TelerikWindow>(0);
            builder.AddComponentParameter(1, "Class", "smgridviewsettings-window");
            builder.AddComponentParameter(2, "Modal", true);
            // With PersistContent false, the window content is not kept in the DOM while the
            // window is hidden.
            builder.AddComponentParameter(3, "PersistContent", false);
            builder.AddComponentParameter(4, "Visible", IsVisible);
            // The callback is created with this component as receiver, so the component re-renders
            // after the value is written back.
            builder.AddComponentParameter(5, "VisibleChanged", EventCallback.Factory.Create<bool>(this, value => IsVisible = value));
            builder.AddComponentParameter(6, "WindowTitle", (RenderFragment)(title => title.AddContent(7, "Dokumente...")));
            builder.AddComponentParameter(8, "WindowContent", (RenderFragment)(content =>
            {
                // While hidden, the fragment emits nothing, so the button components exist only
                // while the window is shown.
                if (IsVisible)
                {
                    // This spacer takes all the height except the 40px reserved for the button bar
                    // below.
                    content.AddMarkupContent(9, "<div style=\"width: 100%; height: calc(100% - 40px);\"></div>");
                    content.OpenElement(10, "div");
                    content.AddAttribute(11, "style", "display: flex; width: 100%; height: 40px; align-items: center;");

                    content.OpenElement(12, "div");
                    content.AddAttribute(13, "style", "margin-right: 10px; margin-left: 10px;");
                    content.OpenComponent<CoButton>(14);
                    content.AddComponentParameter(15, "Caption", "Ok");
                    content.AddComponentParameter(16, "ImageFile", "check.ico");
                    content.AddComponentParameter(17, "Width", 150);
                    content.AddComponentParameter(18, "Height", 32);
                    content.AddComponentParameter(19, "ButtonIconPosition", IconPosition.Left);
                    content.AddComponentParameter(20, "ButtonTextPosition", TextPosition.Center);
                    // The method group is bound through the factory so the click runs in this
                    // component's context and triggers a re-render.
                    content.AddComponentParameter(21, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnAcceptClickHandler));
                    content.CloseComponent();
                    content.CloseElement();

                    content.OpenElement(22, "div");
                    content.AddAttribute(23, "style", "margin-left: 10px;");
                    content.OpenComponent<CoButton>(24);
                    content.AddComponentParameter(25, "Caption", "Abbrechen");
                    content.AddComponentParameter(26, "ImageFile", "forbidden.ico");
                    content.AddComponentParameter(27, "Width", 150);
                    content.AddComponentParameter(28, "Height", 32);
                    content.AddComponentParameter(29, "ButtonIconPosition", IconPosition.Left);
                    content.AddComponentParameter(30, "ButtonTextPosition", TextPosition.Center);
                    content.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelClickHandler));
                    content.CloseComponent();
                    content.CloseElement();

                    content.CloseElement();
                }
            }));
            builder.CloseComponent();
        }
      
        /// <summary>
        /// Returns an already-completed task, because this class holds no subscriptions or handles
        /// of its own.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Task.CompletedTask;
        }

        async Task OnCancelClickHandler(MouseEventArgs e)
        {
            // Setting IsVisible to false removes the buttons on the next render, because of the
            // check in the content fragment.
            IsVisible = false;
            // InvokeAsync moves the re-render onto the renderer's synchronization context.
            await InvokeAsync(StateHasChanged);
        }

        async Task OnAcceptClickHandler(MouseEventArgs e)
        {
            // Accepting has the same visible effect as cancelling: the window closes and no result
            // is stored.
            IsVisible = false;
            await InvokeAsync(StateHasChanged);
        }
    }
}
