// Stand-in for Microsoft.Maui.Maps (not served here): map regions and distances.
using Microsoft.Maui.Devices.Sensors;

namespace Microsoft.Maui.Maps;

public enum MapType
{
    Street,
    Satellite,
    Hybrid
}

public readonly struct Distance
{
    private const double MetersPerKilometer = 1000;

    public Distance(double meters) => Meters = meters;

    public double Meters { get; }

    public double Kilometers => Meters / MetersPerKilometer;

    public static Distance FromKilometers(double kilometers) => new(kilometers * MetersPerKilometer);

    public static Distance FromMeters(double meters) => new(meters);
}

/// <summary>A region of the map: its center and the latitude/longitude degrees it spans.</summary>
public sealed class MapSpan
{
    private const double EarthCircumferenceKm = 40075.017;

    public MapSpan(Location center, double latitudeDegrees, double longitudeDegrees)
    {
        Center = center;
        LatitudeDegrees = Math.Min(Math.Max(latitudeDegrees, 8.993216059693873E-07), 90.0);
        LongitudeDegrees = Math.Min(Math.Max(longitudeDegrees, 8.993216059693873E-07), 180.0);
    }

    public Location Center { get; }

    public double LatitudeDegrees { get; }

    public double LongitudeDegrees { get; }

    /// <summary>A square region around <paramref name="center"/> whose half width is <paramref name="radius"/>.</summary>
    public static MapSpan FromCenterAndRadius(Location center, Distance radius)
    {
        double latitudeDegrees = 2 * radius.Kilometers / EarthCircumferenceKm * 360;
        double longitudeDegrees = latitudeDegrees / Math.Cos(center.Latitude * Math.PI / 180);
        return new MapSpan(center, latitudeDegrees, longitudeDegrees);
    }
}
