// Stand-in for Microsoft.Maui.Controls.Maps (not served here): a map view that keeps its pins and
// the region it shows; no map tiles are drawn on this machine.
using System.Collections.ObjectModel;
using Microsoft.Maui.Maps;

namespace Microsoft.Maui.Controls.Maps;

public class Map : View
{
    public static readonly BindableProperty MapTypeProperty =
        BindableProperty.Create(nameof(MapType), typeof(MapType), typeof(Map), MapType.Street);

    public MapType MapType
    {
        get => (MapType)GetValue(MapTypeProperty);
        set => SetValue(MapTypeProperty, value);
    }

    public IList<Pin> Pins { get; } = new ObservableCollection<Pin>();

    /// <summary>The region the map shows; null until <see cref="MoveToRegion"/> is called.</summary>
    public MapSpan? VisibleRegion { get; private set; }

    public void MoveToRegion(MapSpan mapSpan)
    {
        ArgumentNullException.ThrowIfNull(mapSpan);
        VisibleRegion = mapSpan;
    }
}
