/*
 * Stores a position as float latitude, longitude and altitude with an optional object key. It
 * converts to and from PointF, with X as latitude and Y as longitude.
 */
using System.Drawing;

namespace PririDex.Common.Geo
{
    public class LatLng
    {
        public LatLng()
            : this(lat: 0, lng: 0)
        {
            Alt = 0;
        }
        public LatLng(PointF position)
            : this(lat: position.X, lng: position.Y)
        {
        }

        public LatLng(float lat, float lng)
        {
            Lat = lat;
            Lng = lng;
        }

        /// <summary>
        /// Chains to the two-argument constructor and then sets Alt.
        /// </summary>
        public LatLng(float lat, float lng, float alt) : this(lat, lng)
        {
            Alt = alt;
        }

        public float Lat { get; set; }
        public float Lng { get; set; }
        public float Alt { get; set; }
        
        public string ObjectKey { get; set; }

        public PointF ToPointF()
        {
            return new PointF((float)Lat, (float)Lng);
        }
    }
}
