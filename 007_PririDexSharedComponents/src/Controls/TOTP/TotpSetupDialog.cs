/*
 * Shows a modal window for setting up time-based one-time-password (TOTP) two-factor login, with a
 * QR code and the secret as text. Each time the window becomes visible, it creates a new random
 * secret and builds an otpauth URI from it. It encodes that URI as a PNG QR code and keeps it as a
 * base64 string for an inline image. OK and Cancel both hide the window and report a
 * TotpSetupResult through OnCompleted, so the parent decides what to do with the secret.
 */
using PririDex.Common.Infrastructure;
using System.Threading.Tasks;
using System.Text;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using System;
using Telerik.Blazor.Components;
using Telerik.SvgIcons;

namespace PririDex.SharedComponents.Controls.TOTP
{
    using System;

    /// <summary>
    /// Result passed to OnCompleted: Confirmed is true only from the OK button, and Secret then
    /// holds the Base32 secret shown in the dialog. On cancel or close, Secret is empty.
    /// </summary>
    public class TotpSetupResult
    {
        public bool Confirmed { get; init; }
        public string Secret { get; init; } = string.Empty;
    }

    /// <summary>
    /// Carries only whether a code check succeeded.
    /// </summary>
    public class TotpVerifyResult
    {
        public bool Verified { get; init; }
    }

    /// <summary>
    /// Telerik-based modal window whose visibility setter drives secret generation, so a parent
    /// opens it by setting IsVisible to true and waits for OnCompleted.
    /// </summary>
    public class TotpSetupDialog : SeltavanBaseWindow
    {
        [Inject] private PririDex.Common.Icons.IImageCacheService ImageCacheService { get; set; } = default!;
        [Inject] private PririDex.Infrastructure.Service.IHelperService HelperService { get; set; } = default!;
        [Inject] private PririDex.Infrastructure.Service.ICameraService CameraService { get; set; } = default!;
        [Inject] private PririDex.SharedComponents.Loading.SplashScreenHandler Splash { get; set; } = default!;
        [Inject] private PririDex.Common.Logging.MemoryLogger Logger { get; set; } = default!;
        [Inject] private PririDex.Common.DisplaySettings.ThemeFactory ThemesFactory { get; set; } = default!;
        [Inject] private PririDex.SharedComponents.Application.MandantSelectionWindowsHandler MandantSelectionWindowsHandling { get; set; } = default!;
        [Inject] private PririDex.SharedComponents.DisplaySettings.OptionsWindowHandler OptionsWindowHandling { get; set; } = default!;
        [Inject] private PririDex.SharedComponents.Services.ClipboardService ClipboardService { get; set; } = default!;
        [Inject] private PririDex.Common.Objects.Seltavan.BasicObjectManager Bom { get; set; } = default!;
        [Inject] private PririDex.Common.Infrastructure.ISeltavanClientClient SeltavanClient { get; set; } = default!;
        [Inject] private Microsoft.JSInterop.IJSRuntime Js { get; set; } = default!;

        [Parameter] public int UserObjectId { get; set; }
        /// <summary>
        /// Used twice: as the label prefix inside the otpauth URI and as the text in the window
        /// title.
        /// </summary>
        [Parameter] public string AppTitle { get; set; } = "LUNA Web";
        [Parameter] public string UserName { get; set; } = string.Empty;
        /// <summary>
        /// Sent as the issuer query parameter of the otpauth URI, after URI escaping.
        /// </summary>
        [Parameter] public string Issuer { get; set; } = "Example Software Ltd";

        [Parameter]
        public EventCallback<TotpSetupResult> OnCompleted { get; set; }

        /// <summary>
        /// Current Base32 secret. It is replaced on every show and left as is on hide, so OnOkClick
        /// can still read it after hiding the window.
        /// </summary>
        private string _secret = string.Empty;
        /// <summary>
        /// Base64 PNG of the QR code. While empty, the render skips the image block.
        /// </summary>
        private string _qrBase64 = string.Empty;

        public override bool IsVisible
        {
            get => base.IsVisible;
            // Every assignment of true, including a repeated one, creates a new secret and QR
            // code. A secret shown earlier is then no longer the one returned on OK.
            set
            {
                base.IsVisible = value;
                if (value)
                    GenerateQrCode();
            }
        }

        private void GenerateQrCode()
        {
            // 20 random bytes are 160 bits, and Base32 stores 5 bits per character, so the secret
            // is always 32 characters with no padding.
            _secret = OtpNet.Base32Encoding.ToString(
                System.Security.Cryptography.RandomNumberGenerator.GetBytes(20));
            var qrPayload = "otpauth://totp/" + Uri.EscapeDataString(AppTitle ?? string.Empty) + ":" + Uri.EscapeDataString(UserName ?? string.Empty)
                + "?secret=" + _secret + "&issuer=" + Uri.EscapeDataString(Issuer ?? string.Empty);

            var qrGenerator = new QRCoder.QRCodeGenerator();
            // Error-correction level M lets a scanner recover the code when part of the printed or
            // displayed image is damaged or blurred.
            var qrData = qrGenerator.CreateQrCode(qrPayload, QRCoder.QRCodeGenerator.ECCLevel.M);
            var qrCode = new QRCoder.PngByteQRCode(qrData);
            // 20 is the pixel size of each QR module, so the PNG is large and the img style scales
            // it down to at most 280px.
            var qrBytes = qrCode.GetGraphic(20);
            _qrBase64 = Convert.ToBase64String(qrBytes);
        }

        private async Task OnOkClick()
        {
            // Hiding first does not touch _secret, because only setting true regenerates it. The
            // callback therefore gets the same secret the user just scanned.
            IsVisible = false;
            if (OnCompleted.HasDelegate)
                await OnCompleted.InvokeAsync(new TotpSetupResult { Confirmed = true, Secret = _secret });
        }

        private async Task OnCancelClick()
        {
            // Shared by the Cancel button and the window's close action. It always reports
            // Confirmed false with an empty secret.
            IsVisible = false;
            if (OnCompleted.HasDelegate)
                await OnCompleted.InvokeAsync(new TotpSetupResult { Confirmed = false, Secret = string.Empty });
        }

        /// <summary>
        /// Builds one modal TelerikWindow. The integer passed with each call is the render-tree
        /// sequence number Blazor uses to match frames between renders, so these numbers must stay
        /// stable.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenComponent<Telerik.Blazor.Components.TelerikWindow>(0);
            __builder.AddComponentParameter(1, "Modal", true);
            // With PersistContent false, the content is not kept while the window is hidden and is
            // rebuilt on the next show.
            __builder.AddComponentParameter(2, "PersistContent", false);
            __builder.AddComponentParameter(3, "Width", "420px");
            __builder.AddComponentParameter(4, "Visible", IsVisible);
            // Routes visibility changes from the Telerik window back through the IsVisible setter.
            // Setting it to true this way also regenerates the secret.
            __builder.AddComponentParameter(5, "VisibleChanged", EventCallback.Factory.Create<bool>(this, __value => IsVisible = __value));
            __builder.AddAttribute(6, "WindowTitle", (RenderFragment)(__builder2 => {
                __builder2.AddContent(7, AppTitle);
                __builder2.AddMarkupContent(8, " – 2FA Setup\r\n    ");
            }
            ));
            __builder.AddAttribute(9, "WindowActions", (RenderFragment)(__builder2 => {
                __builder2.OpenComponent<Telerik.Blazor.Components.WindowAction>(10);
                __builder2.AddComponentParameter(11, "Title", "Schließen");
                __builder2.AddComponentParameter(12, "Icon", Telerik.SvgIcons.SvgIcon.X);
                // The close icon calls OnCancelClick, so closing the window this way still raises
                // OnCompleted with Confirmed false.
                __builder2.AddComponentParameter(13, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelClick));
                __builder2.CloseComponent();
            }
            ));
            __builder.AddAttribute(14, "WindowContent", (RenderFragment)(__builder2 => {
                __builder2.OpenElement(15, "div");
                __builder2.AddAttribute(16, "style", "text-align:center; padding:16px;");
                // Draws the QR image only after GenerateQrCode has produced data, so a render
                // before the first show shows no broken image.
                if (!string.IsNullOrEmpty(_qrBase64))
                {
                    __builder2.OpenElement(17, "div");
                    __builder2.AddAttribute(18, "style", "margin-bottom:12px;");
                    __builder2.OpenElement(19, "img");
                    __builder2.AddAttribute(20, "src", "data:image/png;base64," + _qrBase64);
                    __builder2.AddAttribute(21, "alt", "QR Code");
                    __builder2.AddAttribute(22, "style", "max-width:280px; height:auto;");
                    __builder2.CloseElement();
                    __builder2.CloseElement();
                }
                __builder2.OpenElement(23, "div");
                __builder2.AddAttribute(24, "style", "margin-bottom:16px; word-break:break-all; font-family:monospace; font-size:0.95em; background:var(--kendo-color-base); color:var(--kendo-color-on-base); padding:8px; border-radius:4px;");
                __builder2.AddMarkupContent(25, "\r\n                otpauth://totp?secret=");
                __builder2.AddContent(26, _secret);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(27, "\r\n\r\n            ");
                __builder2.OpenElement(28, "div");
                __builder2.AddAttribute(29, "style", "display:flex; justify-content:center; gap:8px;");
                __builder2.OpenComponent<Telerik.Blazor.Components.TelerikButton>(30);
                __builder2.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnOkClick));
                __builder2.AddComponentParameter(32, "ThemeColor", "primary");
                __builder2.AddAttribute(33, "ChildContent", (RenderFragment)(__builder3 => {
                    __builder3.AddContent(34, "OK");
                }
                ));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(35, "\r\n                ");
                __builder2.OpenComponent<Telerik.Blazor.Components.TelerikButton>(36);
                __builder2.AddComponentParameter(37, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancelClick));
                __builder2.AddAttribute(38, "ChildContent", (RenderFragment)(__builder3 => {
                    __builder3.AddContent(39, "Abbrechen");
                }
                ));
                __builder2.CloseComponent();
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            ));
            __builder.CloseComponent();
        }
    }
}
