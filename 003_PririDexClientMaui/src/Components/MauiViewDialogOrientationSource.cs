/*
 * Reads the main display's orientation once when constructed, then subscribes to its info changes.
 * Each change is mapped, stored and announced through OrientationChanged only when the mapped
 * value differs from the stored one. A failure while reading or subscribing leaves Orientation as
 * Unknown.
 */
using Microsoft.Maui.Devices;
using PririDex.SharedComponents.DisplaySettings;

namespace PririDex.ClientMaui.Components;

/// <summary>
/// Device orientation for the view dialogs, taken from the main display and followed through its
/// change event. Where the platform reports no display the orientation stays Unknown.
/// </summary>
public sealed class MauiViewDialogOrientationSource : IViewDialogOrientationSource
{
    public MauiViewDialogOrientationSource()
    {
        try
        {
            IDeviceDisplay display = DeviceDisplay.Current;
            Orientation = Map(display.MainDisplayInfo.Orientation);
            display.MainDisplayInfoChanged += OnMainDisplayInfoChanged;
        }
        catch (Exception)
        {
            Orientation = ViewDialogPhysicalOrientation.Unknown;
        }
    }

    public ViewDialogPhysicalOrientation Orientation { get; private set; }

    public event EventHandler? OrientationChanged;

    private void OnMainDisplayInfoChanged(object? sender, DisplayInfoChangedEventArgs e)
    {
        ViewDialogPhysicalOrientation orientation = Map(e.DisplayInfo.Orientation);
        // Mapped reports can repeat, for example Landscape after Landscape, or two orientations
        // that both map to Unknown; these return here without raising the event.
        if (orientation == Orientation)
        {
            return;
        }

        Orientation = orientation;
        OrientationChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Only Portrait and Landscape carry over; every other DisplayOrientation value maps to
    /// Unknown.
    /// </summary>
    private static ViewDialogPhysicalOrientation Map(DisplayOrientation orientation) => orientation switch
    {
        DisplayOrientation.Portrait => ViewDialogPhysicalOrientation.Portrait,
        DisplayOrientation.Landscape => ViewDialogPhysicalOrientation.Landscape,
        _ => ViewDialogPhysicalOrientation.Unknown,
    };
}
