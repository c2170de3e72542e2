// Stand-in for Xamarin.Forms.Maps: positions, distances and map regions (spherical earth).
using System;

namespace Xamarin.Forms.Maps
{
    public struct Position
    {
        /// <summary>
        /// Keeps latitude and longitude as given; Xamarin.Forms clamps latitude to -90..90 and
        /// longitude to -180..180.
        /// </summary>
        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }

    public struct Distance
    {
        internal const double ErdradiusKm = 6371.0;

        public Distance(double meters) { Meters = meters; }

        public double Meters { get; }
        public double Kilometers => Meters / 1000.0;

        public static Distance FromKilometers(double kilometers) => new Distance(kilometers * 1000.0);

        // Great-circle distance (haversine).
        public static Distance BetweenPositions(Position a, Position b)
        {
            double dLat = Grad(b.Latitude - a.Latitude);
            double dLon = Grad(b.Longitude - a.Longitude);
            double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(Grad(a.Latitude)) * Math.Cos(Grad(b.Latitude)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return FromKilometers(2 * ErdradiusKm * Math.Asin(Math.Min(1, Math.Sqrt(h))));
        }

        internal static double Grad(double degrees) => degrees * Math.PI / 180.0;
    }

    public class MapSpan
    {
        /// <summary>
        /// Stores both spans as given; Xamarin.Forms limits the latitude span to at most 90 and the
        /// longitude span to at most 180 degrees.
        /// </summary>
        public MapSpan(Position center, double latitudeDegrees, double longitudeDegrees)
        {
            Center = center;
            LatitudeDegrees = latitudeDegrees;
            LongitudeDegrees = longitudeDegrees;
        }

        public Position Center { get; }
        public double LatitudeDegrees { get; }
        public double LongitudeDegrees { get; }

        // Half of the shorter side of the region.
        public Distance Radius
        {
            get
            {
                double nordSued = LatitudeDegrees / 2 * Math.PI / 180.0 * Distance.ErdradiusKm;
                double ostWest = LongitudeDegrees / 2 * Math.PI / 180.0 * Distance.ErdradiusKm * Math.Cos(Distance.Grad(Center.Latitude));
                return Distance.FromKilometers(Math.Min(nordSued, ostWest));
            }
        }

        public static MapSpan FromCenterAndRadius(Position center, Distance radius)
        {
            double latDeg = radius.Kilometers / Distance.ErdradiusKm * 180.0 / Math.PI;
            return new MapSpan(center, 2 * latDeg, 2 * latDeg / Math.Cos(Distance.Grad(center.Latitude)));
        }
    }
}
