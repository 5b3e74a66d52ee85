/*
 * Shows a modal window with one button per class id and reports which class the user picked. A
 * caller passes class ids and a callback to ShowWindow. Each class is loaded into the class
 * manager's cache first, so the synchronous GetClass lookups made while rendering find it. The
 * window opens only when more than one id is given. A click hides it, raises OnWindowClosed with
 * Ok and then calls the callback with the chosen id, while Abbrechen raises OnWindowClosed with
 * Cancel. The window reference is captured on first render, so until then a non-empty ShowWindow
 * call returns without opening anything.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.Dialog;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Enum;
using PririDex.Common.Icons;
using PririDex.Common.Identity;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Controls;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Icons;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.NavBar;
using PririDex.SharedComponents.ProfileCard.Settings;
using PririDex.SharedComponents.Services;
using Telerik.Blazor.Components;
using DialogResult = PririDex.Common.Dialog.DialogResult;

namespace PririDex.SharedComponents.LinkList
{
    public class SmLinkListTabPageSelection : SeltavanComponentBase
    {
        /// <summary>
        /// Emitted as raw markup ahead of the window on every render; .sm-buttons limits a
        /// scrolling area to 350px.
        /// </summary>
        private const string WindowStyles =
            "<style>\r\n    .Sm-NewObjectMenu .k-window-content {\r\n    padding-left: 10px;\r\n    padding-right: 10px;\r\n    padding-top: 10px;\r\n    padding-bottom: 10px;\r\n    }\r\n\r\n    .k-checkbox-label {\r\n    overflow: hidden;\r\n    text-overflow: ellipsis;\r\n    white-space: nowrap;\r\n    }\r\n\r\n    .sm-filter-buttons {\r\n    width: 100%;\r\n    justify-content: left;\r\n    }\r\n\r\n    .sm-dialog-buttons {\r\n    width: 100px;\r\n    margin-left: 5px;\r\n    }\r\n\r\n    .button-container {\r\n    text-align: right; /* Ensure buttons are aligned to the right */\r\n    }\r\n\r\n    .sm-filter-buttons:hover {\r\n    width: 100%;\r\n    justify-content: left;\r\n    }\r\n\r\n    .sm-buttons {\r\n    overflow-y: auto;\r\n    max-height: 350px;\r\n    }\r\n\r\n</style>\r\n\r\n";

        /// <summary>
        /// Uses the Kendo primary-on-surface colour and falls back to the MudBlazor primary palette
        /// variable when that is undefined.
        /// </summary>
        private const string MessageStyle =
            "color: var(--kendo-color-primary-on-surface, var(--mud-palette-primary));";

        [Inject] private IAccountManagement StateProvider { get; set; }
        [Inject] private IImageCacheService ImageCacheService { get; set; }
        [Inject] private IHelperService HelperService { get; set; }
        [Inject] private ICameraService CameraService { get; set; }
        [Inject] private SplashScreenHandler Splash { get; set; }
        [Inject] private MemoryLogger Logger { get; set; }
        [Inject] private ThemeFactory ThemesFactory { get; set; }

        [Inject] private MandantSelectionWindowsHandler
            MandantSelectionWindowsHandling { get; set; }

        [Inject] private OptionsWindowHandler OptionsWindowHandling { get; set; }
        [Inject] private ClipboardService ClipboardService { get; set; }
        [Inject] private BasicObjectManager Bom { get; set; }
        [Inject] private ISeltavanClientClient SeltavanClient { get; set; }
        [Inject] private IJSRuntime Js { get; set; }
        [Parameter] public EventCallback<DialogResult> OnWindowClosed { get; set; }
        /// <summary>
        /// Reset to None by each ShowWindow call, set to Ok by a button pick and to Cancel by
        /// Abbrechen.
        /// </summary>
        public DialogResult DialogResult { get; set; } = DialogResult.None;

        /// <summary>
        /// Set by the reference capture in BuildRenderTree, so it is null until the first render.
        /// </summary>
        private SmModalWindow? _baseWindow;

        /// <summary>
        /// Holds one entry per button, in the order the ids were given; rebuilt by each non-empty
        /// ShowWindow call and cleared by Unregister.
        /// </summary>
        private readonly List<Items> _tabItems = [];
        /// <summary>
        /// Set only by ShowWindow with an empty id array; ShowWindow with a source resets it unless
        /// the source is full-text search.
        /// </summary>
        private bool _noLinks;
        /// <summary>
        /// Receives the picked class id; replaced by each non-empty ShowWindow call and nulled by
        /// Unregister.
        /// </summary>
        private Func<int, Task>? _resultCallBack;

        /// <summary>
        /// Sequence numbers stay fixed per call site so Blazor's diff can match frames between
        /// renders; the content and button bar are handed to SmModalWindow as render fragments.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0, WindowStyles);
            builder.OpenElement(1, "span");
            builder.AddAttribute(2, "id", Id);
            builder.AddAttribute(3, "class", "Sm-SearchWindow");

            builder.OpenComponent<SmModalWindow>(4);
            builder.AddComponentParameter(5, "WindowTitle", "Linkliste");
            builder.AddComponentParameter(6, "WindowIcon", "table.ico");
            builder.AddComponentParameter(7, "AllowCloseWindow", false);
            builder.AddComponentParameter(8, "Width", 400);
            builder.AddAttribute(9, "WindowContent", (RenderFragment)BuildWindowContent);
            builder.AddAttribute(42, "ButtonBar", (RenderFragment)BuildButtonBar);
            builder.AddComponentReferenceCapture(55, value => _baseWindow = (SmModalWindow)value);
            builder.CloseComponent();

            builder.CloseElement();
        }

        /// <summary>
        /// Picks one of four states in order: nothing while the window is hidden, the no-links
        /// message when the flag is set and the list is empty, a spinner with a loading message
        /// while the list is still empty, and one button per item otherwise. An empty list without
        /// the flag therefore reads as still loading.
        /// </summary>
        private void BuildWindowContent(RenderTreeBuilder builder)
        {
            if (_baseWindow is not { IsVisible: true }) return;

            if (_noLinks && _tabItems.Count == 0)
            {
                builder.AddMarkupContent(10, $"<p><strong style=\"{MessageStyle}\">Keine Links gefunden...</strong></p>");
                return;
            }

            if (_tabItems.Count == 0)
            {
                builder.OpenComponent<MudBlazor.MudProgressCircular>(11);
                builder.AddComponentParameter(12, "Color", MudBlazor.Color.Primary);
                builder.AddComponentParameter(13, "Style", "height:70px;width:70px;");
                builder.AddComponentParameter(14, "Indeterminate", true);
                builder.CloseComponent();
                builder.AddMarkupContent(15, "\r\n                    ");
                builder.AddMarkupContent(16, $"<p><strong style=\"{MessageStyle}\">Links werden geladen...</strong></p>");
                return;
            }

            builder.OpenElement(17, "div");
            // In mobile mode the width is trimmed by 2px; the height leaves 40px for the button
            // bar.
            builder.AddAttribute(18, "style",
                (_baseWindow.MobileMode ? "width: calc(100% - 2px);" : "width: 100%;") + "   height: calc(100% - 40px);");

            // The foreach variable is a fresh one on each pass, so every button's lambda keeps its
            // own item instead of the last one.
            foreach (var item in _tabItems)
            {
                builder.OpenElement(19, "div");
                builder.AddAttribute(20, "style", "width: 300px; margin-bottom: 5px;");

                builder.OpenComponent<TelerikButton>(21);
                builder.AddComponentParameter(22, "Class", "sm-filter-buttons");
                builder.AddComponentParameter(23, "ThemeColor", "base");
                builder.AddComponentParameter(24, "Rounded", "sm");
                builder.AddComponentParameter(25, "Size", "sm");
                builder.AddComponentParameter(26, "FillMode", "solid");
                builder.AddComponentParameter(27, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, args => ButtonClicked(args, item)));
                builder.AddAttribute(28, "ChildContent", (RenderFragment)(content => BuildButtonContent(content, item)));
                builder.CloseComponent();

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        private void BuildButtonContent(RenderTreeBuilder builder, Items item)
        {
            var imageUrl = string.Empty;
            var className = string.Empty;
            var iconOpen = string.Empty;
            // All three stay empty when the class manager or the class is missing, so both icon
            // branches below are skipped and only the text is shown.
            GetImageUrl(item, ref imageUrl, ref className, ref iconOpen, 32);

            // An SVG IconOpen is rendered by SeltavanImage from its path. Any other icon needs both
            // a resolved URL and a class display name, otherwise only the text is shown.
            if (!string.IsNullOrEmpty(iconOpen) && iconOpen.Trim().ToUpper().EndsWith(".SVG"))
            {
                builder.OpenElement(29, "span");
                builder.OpenComponent<SeltavanImage>(30);
                builder.AddComponentParameter(31, "SvgFilePath", iconOpen);
                builder.AddComponentParameter(32, "Width", "32px");
                builder.AddComponentParameter(33, "Height", "32px");
                builder.CloseComponent();
                builder.CloseElement();
            }
            else if (!string.IsNullOrEmpty(imageUrl) && !string.IsNullOrEmpty(className))
            {
                builder.OpenElement(34, "span");
                builder.OpenElement(35, "img");
                builder.AddAttribute(36, "src", imageUrl);
                builder.AddAttribute(37, "alt", className);
                builder.AddAttribute(38, "width", "32");
                builder.AddAttribute(39, "height", "32");
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.OpenElement(40, "span");
            // The leading space separates the text from the icon; the text is empty when the class
            // is unknown.
            builder.AddContent(41, " " + GetButtonText(item));
            builder.CloseElement();
        }

        /// <summary>
        /// On mobile the caption is dropped and the button is 64 by 38 with a centred icon;
        /// otherwise it is 150 by 32 with the icon on the left.
        /// </summary>
        private void BuildButtonBar(RenderTreeBuilder builder)
        {
            if (_baseWindow is not { IsVisible: true }) return;

            var mobile = _baseWindow.MobileMode;

            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "style",
                "display: flex;\r\n                width: 100%;\r\n                height: 40px;\r\n                align-items: center;\r\n                justify-content: space-between;");
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "style", "margin-right: 0px; margin-bottom: 20px");

            builder.OpenComponent<CoButton>(47);
            builder.AddComponentParameter(48, "Caption", mobile ? "" : "Abbrechen");
            builder.AddComponentParameter(49, "ImageFile", "delete.ico");
            builder.AddComponentParameter(50, "Width", mobile ? 64 : 150);
            builder.AddComponentParameter(51, "Height", mobile ? 38 : 32);
            builder.AddComponentParameter(52, "ButtonIconPosition", mobile ? IconPosition.Center : IconPosition.Left);
            builder.AddComponentParameter(53, "ButtonTextPosition", TextPosition.Center);
            builder.AddComponentParameter(54, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, CancelClicked));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Opened from full-text search, the window keeps the current list and no-links flag. Any
        /// other source starts it empty, so it shows the loading state until ShowWindow with ids
        /// fills the list. It does not open before the first render or without a class manager, and
        /// in that second case the list stays cleared.
        /// </summary>
        public async Task ShowWindow(SelectionSource source)
        {
            DialogResult = DialogResult.None;
            if (_baseWindow == null) return;

            if (source != SelectionSource.FullTextSearch)
            {
                _noLinks = false;
                _tabItems.Clear();
            }

            var classManager = StateProvider.GetClassManager();
            if (classManager == null) return;


            _baseWindow.IsVisible = true;
            await InvokeAsync(StateHasChanged);
        }

        public bool IsVisible()
        {
            if (_baseWindow == null) return false;

            return _baseWindow.IsVisible;
        }

        public bool HasTabPages()
        {
            return _tabItems is { Count: > 0 };
        }

        /// <summary>
        /// An empty id array never opens or fills the window. It only sets the no-links flag, and
        /// only when the list is already empty or force is true, so otherwise the previous list
        /// keeps showing. A non-empty array replaces the callback and rebuilds the list in id
        /// order, and duplicate ids give duplicate buttons.
        /// </summary>
        public async Task ShowWindow(int[] classIds, Func<int, Task> callBack, bool force = false)
        {
            DialogResult = DialogResult.None;
            if (classIds.Length == 0)
            {
                if (_tabItems.Count <= 0 || force)
                {
                    _noLinks = true;
                    await InvokeAsync(StateHasChanged);
                }

                return;
            }

            if (_baseWindow == null) return;
            _resultCallBack = callBack;

            _tabItems.Clear();

            var cm = StateProvider.GetClassManager();
            // A missing class manager returns here with the list already cleared and the new
            // callback already stored, so the window keeps its previous visibility.
            if (cm == null) return;

            for (var i = 0; i < classIds.Length; i++)
            {
                var itm = new Items {ClassId = classIds[i]};

                // to ensure its loaded in local cache
                await cm.GetClassAsync(itm.ClassId);

                _tabItems.Add(itm);
            }

            // With ids [5, 7] the window opens. With [5] it is hidden, so no button can be
            // clicked, though HasTabPages still returns true.
            if (_tabItems.Count > 1 || _tabItems.Count == 0)
            {
                _baseWindow.IsVisible = true;
            }
            else
            {
                _baseWindow.IsVisible = false;
            }

            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Drops the callback so buttons do nothing, and empties the list. The window is hidden.
        /// </summary>
        public void Unregister()
        {
            _resultCallBack = null;
            _tabItems.Clear();
            if (_baseWindow != null) _baseWindow.IsVisible = false;
        }


        /// <summary>
        /// The ref values keep what the caller passed when the class manager or the class is null;
        /// size is passed through to MenuLoader unchanged.
        /// </summary>
        private void GetImageUrl(Items tr, ref string imageUrl, ref string className, ref string iconOpen, int size)
        {
            var classManager = StateProvider.GetClassManager();
            if (classManager != null)
            {
                var cl = classManager.GetClass(tr.ClassId);
                if (cl != null)
                {
                    imageUrl = MenuLoader.GetImageUrl(ImageCacheService, StateProvider, size, cl.IconOpen);
                    className = cl.DisplayName;
                    iconOpen = cl.IconOpen;
                }
            }
        }

        /// <summary>
        /// Returns an empty string when there is no class manager or the class is not found.
        /// </summary>
        private string GetButtonText(Items a)
        {
            var header = string.Empty;
            var element = StateProvider.GetClassManager()?.GetClass(a.ClassId);
            if (element != null)
            {
                header += element.DisplayName;
            }

            return header;
        }

#pragma warning disable CS9124
        /// <summary>
        /// Does nothing once Unregister has dropped the callback. The callback is copied before
        /// OnWindowClosed runs, so a handler that calls Unregister or reopens the window with a new
        /// callback does not change which callback receives this pick. OnWindowClosed sees Ok
        /// before the callback gets the class id.
        /// </summary>
        private async Task ButtonClicked(MouseEventArgs obj, Items a)
#pragma warning restore CS9124
        {
            if (_baseWindow == null) return;
            if (_resultCallBack == null) return;

            DialogResult = DialogResult.Ok;
            _baseWindow.IsVisible = false;

            var ok = _resultCallBack;
            if (OnWindowClosed.HasDelegate) await OnWindowClosed.InvokeAsync(DialogResult);
            await ok(a.ClassId);

            await InvokeAsync(StateHasChanged);
        }

#pragma warning disable CS9124
        /// <summary>
        /// Leaves the stored callback and the list in place; only a non-empty ShowWindow call or
        /// Unregister replaces them.
        /// </summary>
        private async Task CancelClicked(MouseEventArgs obj)
#pragma warning restore CS9124
        {
            if (_baseWindow == null) return;

            DialogResult = DialogResult.Cancel;
            _baseWindow.IsVisible = false;

            if (OnWindowClosed.HasDelegate) await OnWindowClosed.InvokeAsync(DialogResult);
            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// A reference type holding one class id per button; the button's click lambda and its
        /// content fragment both read this same instance.
        /// </summary>
        private class Items
        {
            public int ClassId { get; set; }
        }
    }
}
