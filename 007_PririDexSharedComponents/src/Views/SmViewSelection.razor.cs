/*
 * Renders a view picker: a Telerik grid of View records next to a fixed-width column of toolbar
 * buttons, plus a media query that toggles a mobile flag. The grid stays empty until a caller
 * awaits OpenView, which refills the shared _views collection from the server and reports the
 * count through OnFirstRead. The grid's selection is mirrored into SelectedItems. Only the
 * Ausführen button is wired up, and it passes the first selected View to OpenViewRequest. Changes
 * to the mobile flag force a re-render, so button captions can be hidden on narrow screens.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Enum;
using PririDex.Common.Identity;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Common.Objects.Views;
using PririDex.Common.Requests;
using PririDex.Infrastructure.Data;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.NavBar;
using PririDex.SharedComponents.Services;
using System.Collections.ObjectModel;
using System.Text.Json;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.DataSource.Extensions;

namespace PririDex.SharedComponents.Views
{
    /// <summary>
    /// The markup is built by hand in BuildRenderTree. The sequence numbers are fixed literals that
    /// the renderer uses to match nodes between renders, so they must stay stable and unique within
    /// each frame.
    /// </summary>
    public class SmViewSelection : SeltavanComponentBase
    {
        /// <summary>
        /// Emitted as the first node of every render. The flex layout gives .leftside (the grid)
        /// all remaining width, while .rightside (the buttons) keeps a fixed 250px and does not
        /// shrink.
        /// </summary>
        private const string StyleMarkup = "<style>\r\n    .sm-buttons {\r\n    overflow-y: auto;\r\n    max-height: 500px;\r\n    }\r\n\r\n    .Sm-ViewSelection {\r\n    display: flex;\r\n    width: 100%;\r\n    }\r\n\r\n    .leftside {\r\n    flex: 1;\r\n    height: 100%;\r\n    /* Optional: add padding, margins, or overflow as needed */\r\n    }\r\n\r\n    .rightside {\r\n    width: 250px;\r\n    flex-shrink: 0;\r\n    /* Optional: add padding, margins, or overflow as needed */\r\n    }\r\n\r\n    .rightside-mobile {\r\n    width: 50px;\r\n    flex-shrink: 0;\r\n    /* Optional: add padding, margins, or overflow as needed */\r\n    }\r\n\r\n</style>\r\n\r\n";

        /// <summary>
        /// Appended raw into the grid container's style, followed by ";". It should therefore be a
        /// complete CSS declaration such as "max-height: 400px".
        /// </summary>
        [Parameter] public string MaxHeight { get; set; } = string.Empty;
        /// <summary>
        /// Receives the number of views loaded. It is raised after each OpenView call whose
        /// response has a non-null Views list, not only the first one.
        /// </summary>
        [Parameter] public EventCallback<int> OnFirstRead { get; set; }
        /// <summary>
        /// Receives the first selected View when Ausführen is clicked. Nothing happens if no
        /// handler is attached.
        /// </summary>
        [Parameter] public EventCallback<View> OpenViewRequest { get; set; }

        [Inject] private IAccountManagement StateProvider { get; set; } = null!;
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
        /// Pixel size used both for the icon cache lookup and for the img width and height
        /// attributes.
        /// </summary>
        private int _iconSize = 32;
        /// <summary>
        /// Starts as an empty array, so the Any() check in OnAusfueherung_Clicked works before the
        /// user selects anything. The grid's SelectedItemsChanged callback replaces it.
        /// </summary>
        private IEnumerable<View> SelectedItems { get; set; } = Array.Empty<View>();
        private TelerikGrid<View>? _grid;

        private bool _mobileMode;
        /// <summary>
        /// The setter calls StateHasChanged because the value changes from the media query
        /// callback. Without the call, button captions would not be hidden or restored until some
        /// other render happened.
        /// </summary>
        private bool MobileMode
        {
            get => _mobileMode;
            set
            {
                _mobileMode = value;
                StateHasChanged();
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, StyleMarkup);
            builder.OpenElement(1, "span");
            builder.AddAttribute(2, "id", Id);
            builder.AddAttribute(3, "class", "Sm-ViewSelection");
            builder.AddAttribute(4, "style", "height: 100%;");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "leftside");
            builder.OpenElement(7, "div");
            // MaxHeight is concatenated after the fixed overflow rule, so a caller's max-height
            // caps the scrollable area around the grid.
            builder.AddAttribute(8, "style", "height: 100%; overflow-y: auto; " + MaxHeight + ";");
            builder.OpenComponent<TelerikGrid<View>>(9);
            // The same _views instance is passed on every render. OpenView fills it in place
            // instead of replacing it.
            builder.AddComponentParameter(10, "Data", _views);
            builder.AddComponentParameter(11, "Pageable", true);
            builder.AddComponentParameter(12, "Sortable", true);
            builder.AddComponentParameter(13, "Resizable", true);
            builder.AddComponentParameter(14, "FilterMode", GridFilterMode.FilterRow);
            builder.AddComponentParameter(15, "PageSize", 50);
            builder.AddComponentParameter(16, "SelectionMode", GridSelectionMode.Single);
            builder.AddComponentParameter(17, "Height", "100%");
            builder.AddComponentParameter(18, "Width", "100%");
            builder.AddComponentParameter(19, "SelectedItems", SelectedItems);
            // Two-way selection binding. The grid reports the new selection, and the lambda stores
            // it so the next render passes it back through SelectedItems.
            builder.AddComponentParameter(20, "SelectedItemsChanged", EventCallback.Factory.Create<IEnumerable<View>>(this, value => SelectedItems = value));
            builder.AddComponentParameter(21, "GridColumns", (RenderFragment)BuildGridColumns);
            builder.AddComponentReferenceCapture(51, reference => _grid = (TelerikGrid<View>)reference);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(52, "\r\n    ");
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "rightside");
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "class", "sm-window-content");
            // Each call opens its own region with the given sequence number, so the numbers inside
            // BuildToolButton restart at 0 without clashing across buttons. A null handler renders
            // the button disabled.
            BuildToolButton(builder, 57, "document_plain_new.ico", " Neu", false, null);
            builder.AddMarkupContent(73, "\r\n            ");
            // Unlike Neu, this button and the ones after it pass true for hideTextInMobileMode. In
            // mobile mode they shrink to the icon alone.
            BuildToolButton(builder, 74, "pencil.ico", " Bearbeiten", true, null);
            builder.AddMarkupContent(90, "\r\n            ");
            BuildToolButton(builder, 91, "delete.ico", " Löschen", true, null);
            builder.AddMarkupContent(107, "\r\n            ");
            BuildToolButton(builder, 108, "table_preferences.ico", " Eigenschaften", true, null);
            builder.AddMarkupContent(124, "\r\n            ");
            BuildToolButton(builder, 125, "data_next.ico", " Ausführen", true, OnAusfueherung_Clicked);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(141, "\r\n");
            builder.OpenComponent<TelerikMediaQuery>(142);
            // Matches viewports up to 640.98px wide. OnChange delivers true when the viewport
            // enters that range and false when it leaves, and sets MobileMode accordingly.
            builder.AddComponentParameter(143, "Media", "(max-width: 640.98px)");
            builder.AddComponentParameter(144, "OnChange", EventCallback.Factory.Create<bool>(this, changed => MobileMode = changed));
            builder.CloseComponent();
        }

        /// <summary>
        /// The ViewName column is always shown. The remaining columns appear only when
        /// StateProvider.DeviceMode is Desktop or Tablet, so any other device class sees just the
        /// name. This depends on the device class, not on MobileMode.
        /// </summary>
        private void BuildGridColumns(RenderTreeBuilder columns)
        {
            columns.OpenComponent<GridColumn>(22);
            columns.AddComponentParameter(23, "Field", "ViewName");
            columns.AddComponentParameter(24, "Title", "Viewname");
            columns.CloseComponent();

            DeviceClass deviceMode = StateProvider.DeviceMode;
            if (deviceMode is DeviceClass.Desktop or DeviceClass.Tablet)
            {
                columns.OpenComponent<GridColumn>(25);
                columns.AddComponentParameter(26, "Field", "Owner");
                columns.AddComponentParameter(27, "Title", "Ersteller");
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(29);
                columns.AddComponentParameter(30, "Field", "IsPublic");
                columns.AddComponentParameter(31, "Title", "Freigabe");
                // A null IsPublic counts as false through GetValueOrDefault. The two branches use
                // different sequence numbers (33 and 35), so the renderer treats a flip between
                // true and false as a different checkbox component.
                columns.AddAttribute(32, "Template", (RenderFragment<object>)(context => cell =>
                {
                    if (((View)context).IsPublic.GetValueOrDefault())
                    {
                        cell.OpenComponent<SmTelerikCheckBox<bool>>(33);
                        cell.AddComponentParameter(34, "Value", true);
                        cell.CloseComponent();
                    }
                    else
                    {
                        cell.OpenComponent<SmTelerikCheckBox<bool>>(35);
                        cell.AddComponentParameter(36, "Value", false);
                        cell.CloseComponent();
                    }
                }));
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(38);
                columns.AddComponentParameter(39, "Field", "Created");
                // Shows only the date part as day.month.four-digit year; the time of day is
                // dropped.
                columns.AddComponentParameter(40, "DisplayFormat", "{0:dd.MM.yyyy}");
                columns.AddComponentParameter(41, "Title", "Erstellt am");
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(43);
                columns.AddComponentParameter(44, "Field", "Modified");
                columns.AddComponentParameter(45, "DisplayFormat", "{0:dd.MM.yyyy}");
                columns.AddComponentParameter(46, "Title", "Geändert am");
                columns.CloseComponent();

                columns.OpenComponent<GridColumn>(48);
                columns.AddComponentParameter(49, "Field", "Locked");
                columns.AddComponentParameter(50, "Title", "Gesperrt");
                columns.CloseComponent();
            }
        }

        /// <summary>
        /// Builds one toolbar button inside a region keyed by sequence. The icon is looked up on
        /// each render of the button content, and the caption is blanked when hideTextInMobileMode
        /// is set and MobileMode is true.
        /// </summary>
        private void BuildToolButton(RenderTreeBuilder builder, int sequence, string iconName, string text, bool hideTextInMobileMode, Func<MouseEventArgs, Task>? onClick)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<TelerikButton>(0);
            builder.AddComponentParameter(1, "Class", "sm-filter-buttons");
            builder.AddComponentParameter(2, "ThemeColor", "base");
            builder.AddComponentParameter(3, "Rounded", "sm");
            builder.AddComponentParameter(4, "Size", "sm");
            builder.AddComponentParameter(5, "FillMode", "solid");
            // With a handler, OnClick is set and Enabled keeps its default. Without one, Enabled
            // is forced to false. The distinct sequence numbers (6 and 7) keep the two cases apart
            // when diffing.
            if (onClick != null)
            {
                builder.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
            }
            else
            {
                builder.AddComponentParameter(7, "Enabled", false);
            }
            builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(content =>
            {
                string imageUrl = string.Empty;
                GetImageUrl(_iconSize, iconName, ref imageUrl);
                // If the cache returns no URL, the img wrapper is left out and only the caption
                // span is rendered.
                if (!string.IsNullOrEmpty(imageUrl))
                {
                    content.OpenElement(0, "span");
                    content.OpenElement(1, "img");
                    content.AddAttribute(2, "src", imageUrl);
                    content.AddAttribute(3, "alt", " ");
                    content.AddAttribute(4, "width", _iconSize);
                    content.AddAttribute(5, "height", _iconSize);
                    content.CloseElement();
                    content.CloseElement();
                }
                content.OpenElement(6, "span");
                content.AddContent(7, hideTextInMobileMode && MobileMode ? "" : text);
                content.CloseElement();
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// A thin wrapper that overwrites imageUrl with whatever MenuLoader.GetImageUrl returns for
        /// this size and icon.
        /// </summary>
        private void GetImageUrl(int size, string iconName, ref string imageUrl)
        {
            imageUrl = MenuLoader.GetImageUrl(ImageCacheService, StateProvider, size, iconName);
        }

        ObservableCollection<View> _views = new ObservableCollection<View>();
        /// <summary>
        /// Clears the list before the request, so the grid shows nothing while it runs. If the
        /// result or its Views list is null, the list stays empty and OnFirstRead is not raised.
        /// For example, 12 returned views leave 12 rows and raise OnFirstRead(12).
        /// </summary>
        public async Task OpenView()
        {
            _views.Clear();
            PostData<GetViewsResponse> dataLoader = new PostData<GetViewsResponse>(StateProvider);
            // Sends the current token and sets GetQueryDefinition to false, asking the server for
            // the view list without query definitions.
            GetAllViewsRequest request = new GetAllViewsRequest { Token = StateProvider.GetTokenId(), GetQueryDefinition = false };
            var result = await dataLoader.PostDataObject("OpenViewAdvanced/GetAllViews", StateProvider.GetHttpClient(), request, typeof(GetAllViewsRequest));

            if (result != null)
            {
                if (result.Views != null)
                {
                    foreach (View view in result.Views) _views.Add(view);
                    // InvokeAsync runs the re-render on the renderer's dispatcher, since OpenView
                    // can be called from outside the component's own event flow.
                    await InvokeAsync(StateHasChanged);
                    if (OnFirstRead.HasDelegate)
                    {
                        await OnFirstRead.InvokeAsync(_views.Count);
                    }
                }
            }
        }

        /// <summary>
        /// The grid uses single selection, so First() is the only selected view. With no selection
        /// or no handler, the click does nothing.
        /// </summary>
        public async Task OnAusfueherung_Clicked(MouseEventArgs args)
        {
            if (SelectedItems.Any())
            {
                if (OpenViewRequest.HasDelegate)
                {
                    await OpenViewRequest.InvokeAsync(SelectedItems.First());
                }
            }
        }
    }
}
