/*
 * A Blazor dialog that checks a typed time-based one-time code against a Base32 secret. It takes
 * the current time from the configured NTP server when that server answers, and from the local
 * clock otherwise. Confirming a valid code or cancelling hides the dialog and reports the outcome
 * through OnCompleted. Showing the dialog again clears the previous input and error.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
using OtpNet;
using PririDex.Common.DisplaySettings;
using PririDex.Common.Icons;
using PririDex.Common.Infrastructure;
using PririDex.Common.Logging;
using PririDex.Common.Objects.Seltavan;
using PririDex.Infrastructure.Service;
using PririDex.SharedComponents.Application;
using PririDex.SharedComponents.DisplaySettings;
using PririDex.SharedComponents.Loading;
using PririDex.SharedComponents.Services;
using System.Net;
using Telerik.Blazor.Components;

namespace PririDex.SharedComponents.Controls.TOTP;

public partial class TotpVerifyDialog : SeltavanBaseWindow
{
    /// <summary>
    /// Base32 text that is decoded into the shared TOTP key on each OK click.
    /// </summary>
    [Parameter] public string Secret { get; set; } = string.Empty;
    [Parameter] public string NtpServer { get; set; } = string.Empty;
    [Parameter] public EventCallback<TotpVerifyResult> OnCompleted { get; set; }

    private string _code = string.Empty;
    private string _errorMessage = string.Empty;

    [Inject] private IJSRuntime Js { get; set; }

    public override bool IsVisible
    {
        get => base.IsVisible;
        set
        {
            // Reset happens only on showing, so a hidden dialog keeps its last state until it is
            // opened again.
            base.IsVisible = value;
            if (value)
            {
                _code = string.Empty;
                _errorMessage = string.Empty;
            }
        }
    }

    /// <summary>
    /// Any edit to the code clears a stale error message.
    /// </summary>
    private void OnCodeChanged(object value)
    {
        _errorMessage = string.Empty;
    }

    private async Task OnOkClick()
    {
        var totp = new Totp(Base32Encoding.ToBytes(Secret));

        long timeStepMatched = 0;
        DateTime ntpDateTime = DateTime.MinValue;

        // A blank value or "(LEER)", in any letter case, means no server is configured, so the
        // local clock is used.
        if (!string.IsNullOrWhiteSpace(NtpServer) && NtpServer.Trim().ToUpper() != "(LEER)")
        {
            try
            {
                // A failed lookup, send or receive leaves ntpDateTime at MinValue, which selects
                // the local-time branch below.
                ntpDateTime = GetNetworkTime(NtpServer);
            }
            catch { /* Offline-Fallback: lokale Zeit */ }
        }

        bool isValid;
        if (ntpDateTime == DateTime.MinValue)
        {
            isValid = totp.VerifyTotp(_code, out timeStepMatched);
        }
        else
        {
            // GetNetworkTime returns local time, so it is converted back to UTC before it is
            // checked against the code.
            isValid = totp.VerifyTotp(ntpDateTime.ToUniversalTime(), _code, out timeStepMatched);
        }

        if (isValid)
        {
            // The dialog is hidden before the callback runs, so the handler sees it closed.
            IsVisible = false;
            if (OnCompleted.HasDelegate)
                await OnCompleted.InvokeAsync(new TotpVerifyResult { Verified = true });
        }
        else
        {
            _errorMessage = "Der eingegebene Code ist nicht gültig.";
        }
    }

    private async Task OnCancelClick()
    {
        IsVisible = false;
        if (OnCompleted.HasDelegate)
            await OnCompleted.InvokeAsync(new TotpVerifyResult { Verified = false });
    }

    private static DateTime GetNetworkTime(string ntpServer)
    {
        // The 48-byte buffer is the NTP packet; the first byte marks it as a client request.
        var ntpData = new byte[48];
        ntpData[0] = 0x1B;

        // Only the first resolved address is used, on the standard NTP UDP port 123.
        var addr = Dns.GetHostEntry(ntpServer).AddressList[0];
        var ep = new IPEndPoint(addr, 123);

        using (var socket = new System.Net.Sockets.Socket(
            System.Net.Sockets.AddressFamily.InterNetwork,
            System.Net.Sockets.SocketType.Dgram,
            System.Net.Sockets.ProtocolType.Udp))
        {
            socket.Connect(ep);
            // A reply slower than 3 seconds makes Receive throw, which the caller treats as
            // unavailable.
            socket.ReceiveTimeout = 3000;
            socket.Send(ntpData);
            socket.Receive(ntpData);
            socket.Close();
        }

        // Bytes 40 to 47 hold the server's transmit timestamp: big-endian seconds since 1900, then
        // a 32-bit fraction of a second.
        ulong intPart = BitConverter.ToUInt32(ntpData, 40);
        ulong fractPart = BitConverter.ToUInt32(ntpData, 44);

        intPart = SwapEndianness(intPart);
        fractPart = SwapEndianness(fractPart);

        // For example, a fraction of 0x80000000 gives 2147483648 * 1000 / 2^32 = 500 ms added to
        // the seconds.
        var milliseconds = (intPart * 1000) + (fractPart * 1000 / 0x100000000UL);
        var utcTime = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds((long)milliseconds);
        return utcTime.ToLocalTime();
    }

    /// <summary>
    /// Reverses the four low bytes, so 0x11223344 becomes 0x44332211, turning the network byte
    /// order into the value.
    /// </summary>
    private static uint SwapEndianness(ulong x) =>
        (uint)(((x & 0x000000ff) << 24) +
               ((x & 0x0000ff00) << 8) +
               ((x & 0x00ff0000) >> 8) +
               ((x & 0xff000000) >> 24));

    #region Injections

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

    #endregion
}
