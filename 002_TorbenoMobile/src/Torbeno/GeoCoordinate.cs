using System;
using System.Globalization;

namespace Torbeno
{
    /// <summary>
    /// A position in degrees with an optional altitude, after System.Device.Location.GeoCoordinate.
    /// Its text form is what the server sends and gets: "lat, lon" or "lat, lon, alt" in invariant
    /// culture, or "Unknown"; Parse reads that form back.
    /// </summary>
    public class GeoCoordinate
    {
        // A new instance each time, as the properties can be set.
        public static GeoCoordinate Unknown
        {
            get { return new GeoCoordinate(double.NaN, double.NaN, null); }
        }

        // Settable so that the record store (JSV) keeps them.
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double? Altitude { get; set; }

        public bool IsUnknown
        {
            get { return double.IsNaN(Latitude) || double.IsNaN(Longitude); }
        }

        public GeoCoordinate(double latitude, double longitude, double? altitude)
        {
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
        }

        /// <summary>
        /// Blank text is no coordinate (null). Text that is neither "Unknown" nor two or three
        /// numbers throws FormatException.
        /// </summary>
        public static GeoCoordinate Parse(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return null;
            if (s.Trim().Equals("Unknown", StringComparison.OrdinalIgnoreCase))
                return Unknown;

            var parts = s.Split(',');
            if (parts.Length < 2 || parts.Length > 3)
                throw new FormatException("Not a coordinate: '" + s + "'");

            var latitude = double.Parse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture);
            var longitude = double.Parse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture);
            double? altitude = null;
            if (parts.Length == 3)
                altitude = double.Parse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture);

            return new GeoCoordinate(latitude, longitude, altitude);
        }

        public override string ToString()
        {
            if (IsUnknown)
                return "Unknown";

            var text = Latitude.ToString(CultureInfo.InvariantCulture) + ", " + Longitude.ToString(CultureInfo.InvariantCulture);
            if (Altitude.HasValue)
                text += ", " + Altitude.Value.ToString(CultureInfo.InvariantCulture);
            return text;
        }
    }
}
