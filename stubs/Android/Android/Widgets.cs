// Stand-in for Android.Views / Android.Widget / Android.Locations (Mono.Android): the plain view tree an info window is built of, and distances.
using System.Collections.Generic;

namespace Android.Views
{
    public class ViewGroup : View
    {
        public ViewGroup(Android.Content.Context context) : base(context) { }

        public List<View> Children { get; } = new List<View>();

        /// <summary>
        /// Unlike Android, a child that already has a parent is not refused.
        /// </summary>
        public void AddView(View child) => Children.Add(child);
    }
}

namespace Android.Widget
{
    public enum Orientation { Horizontal = 0, Vertical = 1 }

    public class LinearLayout : Android.Views.ViewGroup
    {
        public LinearLayout(Android.Content.Context context) : base(context) { }

        public Orientation Orientation { get; set; }
    }

    public class TextView : Android.Views.View
    {
        public TextView(Android.Content.Context context) : base(context) { }

        public string Text { get; set; }
    }

    public class ImageView : Android.Views.View
    {
        public ImageView(Android.Content.Context context) : base(context) { }

        public Android.Graphics.Drawables.Drawable Drawable { get; private set; }

        public void SetImageDrawable(Android.Graphics.Drawables.Drawable drawable) => Drawable = drawable;
    }
}

namespace Android.Locations
{
    public class Location
    {
        // Great-circle distance in metres on the mean earth radius; results[0] gets it.
        public static void DistanceBetween(double startLatitude, double startLongitude, double endLatitude, double endLongitude, float[] results)
        {
            double rad = System.Math.PI / 180;
            double dLat = (endLatitude - startLatitude) * rad, dLon = (endLongitude - startLongitude) * rad;
            double a = System.Math.Pow(System.Math.Sin(dLat / 2), 2) + System.Math.Cos(startLatitude * rad) * System.Math.Cos(endLatitude * rad) * System.Math.Pow(System.Math.Sin(dLon / 2), 2);
            // Android measures on the WGS84 ellipsoid and fills bearings into results[1..2]. This
            // stub writes results[0] only.
            results[0] = (float)(2 * 6371008.8 * System.Math.Asin(System.Math.Sqrt(a)));
        }
    }
}
