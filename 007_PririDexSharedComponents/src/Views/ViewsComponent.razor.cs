/*
 * Shows ViewData rows in a Telerik grid inside a container that fills its parent. The grid has two
 * columns: Id, marked non-editable, and Name, which is given a multi-line text area editor.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Identity;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using PririDex.Common.Objects.Views;
using System.Text.Json;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace PririDex.SharedComponents.Views
{
    public class ViewsComponent : ComponentBase
    {
        [Inject] private IImageCacheService ImageCacheService { get; set; } = null!;
        [Inject] private IHelperService HelperService { get; set; } = null!;
        [Inject] private ICameraService CameraService { get; set; } = null!;
        [Inject] private SplashScreenHandler Splash { get; set; } = null!;
        [Inject] private MemoryLogger Logger { get; set; } = null!;
        [Inject] private ThemeFactory ThemesFactory { get; set; } = null!;
        [Inject] private MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = null!;
        [Inject] private OptionsWindowHandler OptionsWindowHandling { get; set; } = null!;
        [Inject] private ClipboardService ClipboardService { get; set; } = null!;
        [Inject] private BasicObjectManager Bom { get; set; } = null!;
        [Inject] private ISeltavanClientClient SeltavanClient { get; set; } = null!;
        [Inject] private IJSRuntime Js { get; set; } = null!;

        /// <summary>
        /// Passed unchanged to the grid's Data parameter on every render. A new list becomes
        /// visible only after the component renders again.
        /// </summary>
        private List<ViewData>? ViewData { get; set; }

        /// <summary>
        /// The sequence numbers are fixed literals. The column fragment uses its own numbers, 5 to
        /// 9 for Id and 10 to 15 for Name, so each column keeps a stable identity when diffed.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "style", "height: 100%; width: 100%;");
            builder.OpenComponent<TelerikGrid<ViewData>>(2);
            builder.AddComponentParameter(3, "Data", ViewData);
            builder.AddComponentParameter(4, "GridColumns", (RenderFragment)(columns =>
            {
                columns.OpenComponent<GridColumn>(5);
                columns.AddComponentParameter(6, "Field", "Id");
                columns.AddComponentParameter(7, "Title", "Id");
                // Keeps Id out of any editor the grid opens.
                columns.AddComponentParameter(8, "Editable", false);
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(10);
                columns.AddComponentParameter(11, "Field", "Name");
                // Asks the grid to edit Name in a text area instead of a single-line textbox.
                columns.AddComponentParameter(12, "EditorType", (GridEditorType?)GridEditorType.TextArea);
                columns.AddComponentParameter(13, "Title", "Name");
                columns.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// Only delegates to the base implementation. No data is loaded here.
        /// </summary>
        protected override Task OnInitializedAsync()
        {
            return base.OnInitializedAsync();
        }
    }
}
