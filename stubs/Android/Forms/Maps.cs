// Stand-in for Xamarin.Forms.Maps.Android: FormsMaps.Init and the MapRenderer that puts a Forms Map on a GoogleMap (camera, visible region, map type).
using System.ComponentModel;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Platform.Android;

namespace Xamarin
{
    public static class FormsMaps
    {
        public static bool IsInitialized { get; private set; }

        // The device's Google Maps need no key or services here; the Geocoder is Xamarin.Forms.Maps' own.
        public static void Init(global::Android.App.Activity activity, global::Android.OS.Bundle bundle) => IsInitialized = true;
    }
}

namespace Xamarin.Forms.Maps.Android
{
    public class MapRenderer : ViewRenderer<Map, MapView>, IOnMapReadyCallback
    {
        // The map most recently made ready: what the device's screen shows.
        internal static GoogleMap Aktuell;

        public MapRenderer(global::Android.Content.Context context) : base(context)
        {
            MessagingCenter.Subscribe<Map, MapSpan>(this, "MapMoveToRegion", (map, span) =>
            {
                if (map == Element)
                    MoveToRegion(span);
            });
        }

        protected GoogleMap NativeMap { get; private set; }

        protected override void OnElementChanged(ElementChangedEventArgs<Map> e)
        {
            base.OnElementChanged(e);
            if (Control == null)
                SetNativeControl(new MapView(Context));
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == Map.MapTypeProperty.PropertyName)
                SetMapType();
        }

        void IOnMapReadyCallback.OnMapReady(GoogleMap map) => OnMapReady(map);

        protected virtual void OnMapReady(GoogleMap map)
        {
            NativeMap = map;
            Aktuell = map;
            SetMapType();
            // As on a phone, every camera move (the app's or the user's gestures) updates the visible region.
            map.CameraIdle += (s, e) =>
            {
                LatLngBounds b = map.Projection.VisibleRegion.LatLngBounds;
                Element.SetVisibleRegion(new MapSpan(new Position(b.Center.Latitude, b.Center.Longitude), b.Northeast.Latitude - b.Southwest.Latitude, b.Northeast.Longitude - b.Southwest.Longitude));
            };
            // As on a phone, the camera goes to the last asked region once the map is laid out.
            if (Element.LastMoveToRegion != null)
                Device.BeginInvokeOnMainThread(() => MoveToRegion(Element.LastMoveToRegion));
        }

        void SetMapType()
        {
            if (NativeMap == null)
                return;
            switch (Element.MapType)
            {
                case MapType.Street: NativeMap.MapType = GoogleMap.MapTypeNormal; break;
                case MapType.Satellite: NativeMap.MapType = GoogleMap.MapTypeSatellite; break;
                case MapType.Hybrid: NativeMap.MapType = GoogleMap.MapTypeHybrid; break;
            }
        }

        // The camera shows the span; the GoogleMap raises CameraIdle when it has moved.
        void MoveToRegion(MapSpan span)
        {
            if (NativeMap == null)
                return;
            Position c = span.Center;
            Element.SetVisibleRegion(span);
            NativeMap.MoveCamera(CameraUpdateFactory.NewLatLngBounds(new LatLngBounds(
                new LatLng(c.Latitude - span.LatitudeDegrees / 2, c.Longitude - span.LongitudeDegrees / 2),
                new LatLng(c.Latitude + span.LatitudeDegrees / 2, c.Longitude + span.LongitudeDegrees / 2)), 0));
        }
    }
}
