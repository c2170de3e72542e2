namespace GISApp
{
    using System;

    /// <summary>
    /// Centre and radius (km) of the map after the camera stopped moving.
    /// </summary>
    public class MapEventArgs : EventArgs
    {
        public MapEventArgs(double latitude, double longitude, double radius)
        {
            Latitude = latitude;
            Longitude = longitude;
            Radius = radius;
        }

        public double Latitude { get; }
        public double Longitude { get; }
        public double Radius { get; }
    }
}
