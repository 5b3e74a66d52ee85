/*
 * Renders a positioned image control on a profile card and keeps its placement in step with the
 * control model. Update turns the control's Left, Top, Width and Height into the inner div's
 * absolute style and hides it when the control right is Invisible. It runs whenever parameters are
 * set and whenever the UpdateUi event fires. The handler for that event is attached in
 * OnInitializedSafeAsync and detached in Dispose. GetIcon fetches an image over HTTP and keeps a
 * base64 copy in local storage under a key built from the name and size.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.ProfileCard;
using PririDex.Common.Objects.Seltavan;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.Core;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.NavBar;
using PririDex.SharedComponents.ProfileCard.Model;
using PririDex.SharedComponents.Services;
using PririDex.Infrastructure.Service;
using System.IO;
using System.Text.Json;
using PririDex.Common.DisplaySettings;
using Exception = System.Exception;

namespace PririDex.SharedComponents.ProfileCard.PcControls
{
    /// <summary>
    /// Shows a profile-card image: SVG files go through SeltavanImage, and other files through an
    /// img element whose URL is chosen by size. Content is rendered only with a control model and
    /// an authenticated user, and the container is hidden when the control right is Invisible.
    /// </summary>
    public class SmImage : SmBaseControl, IDisposable
    {
        [Parameter] public int ZIndex { get; set; } = 1;

        [Inject] private HttpClient HttpClient { get; set; }
        [Inject] private ISyncLocalStorageService LocalStorage { get; set; }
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
        /// Gives each instance its own id, because the "N" format writes the Guid as 32 hex digits
        /// without hyphens.
        /// </summary>
        private string StyleId { get; } = $"SmLookup-{Guid.NewGuid():N}";

        private string ImageType { get; set; } = string.Empty;
        private string ImageBase64 { get; set; } = string.Empty;

        /// <summary>
        /// The sequence numbers are fixed per source position, which lets the diff match elements
        /// between renders. The SVG branch and the img branch use separate ranges. Both divs are
        /// always emitted, so the positioned container exists even before the user is
        /// authenticated.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.OpenElement(1, "div");
            __builder.AddAttribute(2, "style", ControlStyle);
            // If the model has no control or the user is not authenticated, only the two empty
            // divs render.
            if (ControlModel?.Control is not null && StateProvider.IsAuthenticated())
            {
                // ToUpper makes the extension test case-insensitive, so "a.svg" and "A.Svg" both
                // take the SVG branch.
                if (ControlModel.Control.ImageFile.ToUpper().EndsWith(".SVG"))
                {
                    __builder.OpenComponent<PririDex.SharedComponents.Icons.SeltavanImage>(3);
                    __builder.AddComponentParameter(4, "SvgFilePath", (string)(ControlModel.Control.ImageFile));
                    __builder.AddComponentParameter(5, "Width", (string)(this.Width));
                    __builder.AddComponentParameter(6, "Height", (string)(this.Height));
                    __builder.CloseComponent();
                }
                else
                {
                    __builder.OpenElement(7, "img");
                    __builder.AddAttribute(8, "width", this.Width);
                    __builder.AddAttribute(9, "height", this.Height);
                    __builder.AddAttribute(10, "src", GetImageUrl(ControlModel.Control.ImageFile));
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
            __builder.CloseElement();

        }
        /// <summary>
        /// Turns the control's pixel height into a CSS length, for example 40 becomes "40px". It
        /// falls back to "24px" when the control is null.
        /// </summary>
        private string Height
        {
            get
            {
                if (ControlModel.Control != null)
                    return ControlModel.Control.Height.ToString() + "px";
                return "24px";
            }
        }

        private string Width
        {
            get
            {
                if (ControlModel.Control != null)
                    return ControlModel.Control.Width.ToString() + "px";
                return "24px";
            }
        }

        /// <summary>
        /// Picks an icon size bucket from the control height: below 24 gives 16, 24 to 31 gives 24,
        /// 32 to 47 gives 32, and 48 or more gives 48. For example, a height of 30 gives 24.
        /// Without a control the size stays 16.
        /// </summary>
        private string GetImageUrl(string name)
        {
            string result = string.Empty;

            int iconSize = 16;


            if (ControlModel.Control != null)
            {
                if (ControlModel.Control.Height < 24)
                    iconSize = 16;
                else if (ControlModel.Control.Height < 32)
                    iconSize = 24;
                else if (ControlModel.Control.Height < 48)
                    iconSize = 32;
                else
                    iconSize = 48;
            }

            // .ICO names go through MenuLoader.GetImageUrl, and every other extension goes through
            // GetSpecialImageUrl. Both receive the same size.
            if (name.ToUpper().EndsWith(".ICO"))
            {
                result = MenuLoader.GetImageUrl(ImageCacheService, StateProvider, iconSize, name);
            }
            else
            {
                result = MenuLoader.GetSpecialImageUrl(ImageCacheService, StateProvider, iconSize, name);
            }

            return result;
        }

        /// <summary>
        /// Returns a two-element list: the MIME type first, then the base64 content. A non-empty
        /// HTTP body replaces any value cached in local storage. When the request fails or returns
        /// no body, the cached value is kept, and an empty string is returned if neither exists.
        /// </summary>
        private async Task<List<string>> GetIcon(string token, string name)
        {
            int iconSize = 16;


            if (ControlModel.Control != null)
            {
                if (ControlModel.Control.Height < 24)
                    iconSize = 16;
                else if (ControlModel.Control.Height < 32)
                    iconSize = 24;
                else if (ControlModel.Control.Height < 48)
                    iconSize = 32;
                else
                    iconSize = 48;
            }

            // From here on, the request and the storage key use size 16, whatever the control
            // height.
            iconSize = 16;

            Stream? stream = null;

            // For example, the name "logo.png" gives the key "logo.png,16XIMG".
            string storageKey = name + "," + iconSize.ToString() + "XIMG";

            string? base64Icon = await LocalStorage.GetItemAsync<string?>(storageKey);

            // Cutting at the last '$' removes the stored "type$" prefix, so "image/png$AAAA"
            // becomes "AAAA". Base64 text never contains '$'.
            if (base64Icon != null && base64Icon.Contains('$'))
                base64Icon = base64Icon.Substring(base64Icon.LastIndexOf('$') + 1);

            List<string> result = new List<string>();

            string url = string.Empty;

            string dataType = string.Empty;

            if (name.ToUpper().EndsWith(".ICO"))
            {
                //https://localhost:7022/Datamodel/GetIcon/24?name=Devices_CompactCamera6.ico

                url = $"{StateProvider.GetIconHttpClient().BaseAddress?.ToString()}Datamodel/GetIcon/{iconSize.ToString()}?name=" + System.Web.HttpUtility.UrlEncode(name);
                dataType = "image/png";
            }
            else
            {
                //https://localhost:7022/Datamodel/GetImage?name=test.jpg
                //https://localhost:7022/Datamodel/GetImage?name=Buttons/arrow_down.svg

                url = $"{StateProvider.GetIconHttpClient().BaseAddress?.ToString()}Datamodel/GetImage?name=" + System.Web.HttpUtility.UrlEncode(name);
                // Builds the type from the extension, so "photo.jpg" gives "image/jpg". A name
                // with no extension gives "image/".
                dataType = "image/" + Path.GetExtension(name).Replace(".", "");
            }

            result.Add(dataType);

            // The span times the request. It is finished on success and on exception, with the
            // status code tagged when a response arrives.
            var imageSpan = ProfileCardTelemetry.StartChild(
                operation: "profilecard.image_load",
                description: $"image {name}");

            try
            {
                var response = await StateProvider.GetIconHttpClient().GetAsync(url);

                ProfileCardTelemetry.Tag(imageSpan, "http.status_code", ((int)response.StatusCode).ToString());

                // On a non-success status, base64Icon keeps whatever was read from local storage.
                if (response.IsSuccessStatusCode)
                {
                    stream = await response.Content.ReadAsStreamAsync();

                    byte[] bytes;
                    using (var memoryStream = new MemoryStream())
                    {
                        await stream.CopyToAsync(memoryStream);
                        bytes = memoryStream.ToArray();
                    }

                    // An empty body does not overwrite the cached value.
                    if (bytes.Length > 0)
                    {
                        base64Icon = Convert.ToBase64String(bytes);
                    }
                }

                ProfileCardTelemetry.Finish(imageSpan);
            }
            catch (Exception e) 
            {
                ProfileCardTelemetry.Finish(imageSpan, e);
                ProfileCardTelemetry.Capture(e, "SmImage.GetImage");
            }

            // The stream is set only on the success path, so these checks skip the failure cases.
            if (stream != null)
                stream.Close();

            if (stream != null)
                await stream.DisposeAsync();

            // The stored value is prefixed with "type$", while the value returned is the bare
            // base64. A cached hit read back from storage has that prefix removed when it is read.
            if (!string.IsNullOrEmpty(base64Icon) && !string.IsNullOrEmpty(storageKey))
                await LocalStorage.SetItemAsync(storageKey, dataType + "$" + base64Icon);

            result.Add(base64Icon ?? string.Empty);

            return result;
        }

        /// <summary>
        /// Rebuilds the absolute style from the control geometry. For example, Left 10, Top 20,
        /// Width 100 and Height 40 give "position:absolute; left:10px; top:20px; width:100px;
        /// height:40px; margin: 0px;". It then asks for a re-render.
        /// </summary>
        private void Update()
        {
            string style = ControlStyle;

            ControlStyle = $"position:absolute; left:{ControlModel.Control?.Left}px; top:{ControlModel.Control?.Top}px; width:{ControlModel.Control?.Width}px; height:{ControlModel.Control?.Height}px; margin: 0px;";

            // Appending display:none keeps the element and its position but hides it from view.
            if (GetControlRight() == PcRightType.Invisible)
                ControlStyle += $"; display: none;";

            StateHasChanged();
        }

        protected override Task OnInitializedSafeAsync()
        {
            // The subscription is made once per instance during initialization and is removed
            // again in Dispose.
            UpdateUi += UpdateUiHandler;

            return Task.CompletedTask;
        }

        protected override Task OnParametersSetSafeAsync()
        {
            // Without a control, the style is left as it was and no re-render is requested.
            if (ControlModel?.Control is not null)
            {
                Update();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// InvokeAsync runs Update on the renderer's synchronization context, which StateHasChanged
        /// needs when the event is raised from elsewhere.
        /// </summary>
        private async Task UpdateUiHandler(object? sender, PcControl e)
        {
            await InvokeAsync(Update);
        }

        void IDisposable.Dispose()
        {
            // Detaching the handler stops later UpdateUi events from calling Update on a disposed
            // component.
            UpdateUi -= UpdateUiHandler;
        }

    }
}
