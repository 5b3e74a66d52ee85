/*
 * Shows a modal map with one unlabeled pin per supplied coordinate and centers it on the first pin
 * with a 1 km radius. Tapping a pin passes that pin's source coordinate to
 * ConfigurationHelper.InvokeGeoItemClicked and closes the page, while the button only closes it.
 */
using Microsoft.Maui.Controls.Maps;
using PririDex.Common.Geo;
using PririDex.Common.Models.Identity;
using PririDex.Common.Objects;
using Pin = Microsoft.Maui.Controls.Maps.Pin;

namespace PririDex.ClientMaui;

public partial class MauiMap : ContentPage
{
    private readonly List<SeltavanItem> _seltavanItems;
    private readonly List<LatLng>? _lonLatItems;
    /// <summary>
    /// Links each pin to the LatLng it was built from, so the tap handler can report the original
    /// coordinate.
    /// </summary>
    private Dictionary<Pin, LatLng> _Pins = new();
    public MauiMap(List<SeltavanItem> items = null, List<LatLng> lonLatItems = null)
    {
        _lonLatItems = lonLatItems;
        _seltavanItems = items;

        InitializeComponent();
        
        // With a null list the lifted comparison is false, so no pins are added.
        for (int i = 0; i < lonLatItems?.Count; i++)
        {
            // A coordinate whose pin cannot be created or added is skipped, and the loop
            // continues.
            try
            {
                Microsoft.Maui.Controls.Maps.Pin p = new Microsoft.Maui.Controls.Maps.Pin()
                {
                    Label = "",
                    Location = new Microsoft.Maui.Devices.Sensors.Location(lonLatItems[i].Lat, lonLatItems[i].Lng)
                };
                p.MarkerClicked += P_MarkerClicked;
                Map.Pins.Add(p);
                _Pins.Add(p, lonLatItems[i]);
            }
            catch
            {
                
            }
        }
        // With no pins, the map keeps its default region.
        if (Map.Pins.Count > 0)
        {
            Map.MoveToRegion(Microsoft.Maui.Maps.MapSpan.FromCenterAndRadius(Map.Pins[0].Location, Microsoft.Maui.Maps.Distance.FromKilometers(1)));
        }
    }

    private void Button_OnClicked(object? sender, EventArgs e)
    {
        Navigation.PopModalAsync();
    }
    
    private void P_MarkerClicked(object? sender, PinClickedEventArgs e)
    {
        if (sender is Pin pin && _Pins.TryGetValue(pin, out var ll))
        {
            ConfigurationHelper.InvokeGeoItemClicked(ll);
            Navigation.PopModalAsync();
        }
    }
}
