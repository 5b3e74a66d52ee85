// Stand-in for Microsoft.Maui.Controls.Maps (not served here).
using Microsoft.Maui.Devices.Sensors;

namespace Microsoft.Maui.Controls.Maps;

public class Pin : Element
{
    public string Label { get; set; } = string.Empty;

    public Location Location { get; set; } = new();

    public event EventHandler<PinClickedEventArgs>? MarkerClicked;

    /// <summary>Raises <see cref="MarkerClicked"/>; true when a handler asked to hide the info window.</summary>
    public bool SendMarkerClick()
    {
        var args = new PinClickedEventArgs();
        MarkerClicked?.Invoke(this, args);
        return args.HideInfoWindow;
    }
}

public class PinClickedEventArgs : EventArgs
{
    public bool HideInfoWindow { get; set; }
}
