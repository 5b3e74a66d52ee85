// Stand-in for BlazorBarcodeScanner.ZXing.JS: the camera barcode reader. No camera is reached from
// here, so the reader lists no video devices, decodes nothing and raises no event by itself.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BlazorBarcodeScanner.ZXing.JS;

public class BarcodeReceivedEventArgs : EventArgs
{
    public string BarcodeText { get; set; } = string.Empty;
    public DateTime TimeReceived { get; set; } = DateTime.Now;
}

public class ErrorReceivedEventArgs : EventArgs
{
    public string Message { get; set; } = string.Empty;
}

public class VideoInputDevice
{
    public string DeviceId { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
}

public class BarcodeReader : ComponentBase
{
    [Parameter] public string? Title { get; set; }
    [Parameter] public bool StartCameraAutomatically { get; set; }
    [Parameter] public int VideoWidth { get; set; } = 300;
    [Parameter] public int VideoHeight { get; set; } = 200;
    [Parameter] public int? StreamWidth { get; set; }
    [Parameter] public int? StreamHeight { get; set; }
    [Parameter] public EventCallback<BarcodeReceivedEventArgs> OnBarcodeReceived { get; set; }
    [Parameter] public EventCallback<ErrorReceivedEventArgs> OnErrorReceived { get; set; }
    [Parameter] public string ButtonResetText { get; set; } = "Reset";
    [Parameter] public string ButtonStartText { get; set; } = "Start";
    [Parameter] public string ButtonStopText { get; set; } = "Stop";
    [Parameter] public string ButtonToggleTorchText { get; set; } = "Torch";
    [Parameter] public bool ShowReset { get; set; } = true;
    [Parameter] public bool ShowStart { get; set; } = true;
    [Parameter] public bool ShowStop { get; set; } = true;
    [Parameter] public bool ShowToggleTorch { get; set; } = true;
    [Parameter] public bool ShowResult { get; set; } = true;
    [Parameter] public string TextWithoutDevices { get; set; } = "No devices found";
    [Parameter] public string LabelVideoDeviceListText { get; set; } = "Camera: ";

    bool _decoding;

    /// <summary>The cameras found; none here.</summary>
    public IEnumerable<VideoInputDevice> VideoInputDevices { get; } = Array.Empty<VideoInputDevice>();

    public string? SelectedVideoInputId { get; private set; }

    public Task StartDecoding()
    {
        _decoding = true;
        return InvokeAsync(StateHasChanged);
    }

    public Task StopDecoding()
    {
        _decoding = false;
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Only stores the id and re-renders; the library also switches the video stream to that
    /// camera.
    /// </summary>
    public Task SelectVideoInput(VideoInputDevice device)
    {
        SelectedVideoInputId = device.DeviceId;
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>The image source of a still frame; without a camera there is none.</summary>
    public Task<string> Capture() => Task.FromResult(string.Empty);

    protected override void OnInitialized() => _decoding = StartCameraAutomatically;

    /// <summary>
    /// Draws only a plain box, so the Show* and Button*Text parameters and StreamWidth/StreamHeight
    /// are ignored here; the library's component shows the camera video and its Start, Stop, Reset
    /// and Torch buttons.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "class", "barcode-reader");
        b.AddAttribute(2, "style", $"width:{VideoWidth}px;min-height:{VideoHeight / 4}px;");
        b.AddAttribute(3, "data-decoding", _decoding);
        if (!string.IsNullOrEmpty(Title))
        {
            b.OpenElement(4, "h4");
            b.AddContent(5, Title);
            b.CloseElement();
        }
        b.OpenElement(6, "div");
        b.AddContent(7, VideoInputDevices.Any() ? LabelVideoDeviceListText + SelectedVideoInputId : TextWithoutDevices);
        b.CloseElement();
        if (ShowResult)
        {
            b.OpenElement(8, "div");
            b.AddAttribute(9, "class", "barcode-result");
            b.CloseElement();
        }
        b.CloseElement();
    }
}
