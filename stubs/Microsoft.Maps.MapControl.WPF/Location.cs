// Stand-in for the Bing Maps WPF control (not served here): a point given by latitude and
// longitude in degrees, a list of them, and the anchor that MapLayer uses.
using System.Collections.Generic;

namespace Microsoft.Maps.MapControl.WPF
{
    public class Location
    {
        public Location() { }

        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public class LocationCollection : List<Location>
    {
    }

    public enum PositionOrigin
    {
        Center
    }
}
