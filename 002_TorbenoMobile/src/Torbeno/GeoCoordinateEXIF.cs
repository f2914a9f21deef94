namespace Torbeno
{
    /// <summary>
    /// A GPS position as the EXIF tags of a photo hold it (GPSLatitude, GPSLatitudeRef, ...), kept
    /// as the tag strings.
    /// </summary>
    public class GeoCoordinateEXIF
    {
        public string Latitude { get; set; }
        public string Longitude { get; set; }
        public string Altitude { get; set; }
        public string LatitudeRef { get; set; }
        public string LongitudeRef { get; set; }

        public GeoCoordinateEXIF(string latitude, string longitude, string altitude, string latitudeRef, string longitudeRef)
        {
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
            LatitudeRef = latitudeRef;
            LongitudeRef = longitudeRef;
        }
    }
}
