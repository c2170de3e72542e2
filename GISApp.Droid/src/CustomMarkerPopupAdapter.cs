using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Widget;

namespace GISApp.Droid
{
    /// <summary>
    /// Info window of a map marker: the picture of a picture pin above the marker's title, which
    /// may run over several lines (the default window shows one line only).
    /// </summary>
    public class CustomMarkerPopupAdapter : GoogleMap.IInfoWindowAdapter
    {
        public Android.Views.View GetInfoContents(Marker marker)
        {
            var context = Android.App.Application.Context;
            LinearLayout layout = new LinearLayout(context) { Orientation = Orientation.Vertical };

            CustomMap.clsPin pin = App.customMap.pins.Find(delegate (CustomMap.clsPin p) { return p.guid == (string)marker.Tag; });
            if (pin != null && pin.foto != null)
            {
                ImageView image = new ImageView(context);
                image.SetImageDrawable(new BitmapDrawable(context.Resources, BitmapFactory.DecodeFile(pin.foto)));
                layout.AddView(image);
            }

            TextView title = new TextView(context) { Text = marker.Title };
            layout.AddView(title);
            return layout;
        }

        // null: the map draws its own frame around GetInfoContents.
        public Android.Views.View GetInfoWindow(Marker marker)
        {
            return null;
        }
    }
}
