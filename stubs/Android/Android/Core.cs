// Device stand-in: the core Android types that both the Android API part and the Forms platform part of this stand-in use.
namespace Android.OS
{
    public class Bundle { }
}

namespace Android.Content
{
    public partial class Context
    {
    }
}

namespace Android.App
{
    public partial class Activity : Android.Content.Context
    {
        protected virtual void OnCreate(Android.OS.Bundle savedInstanceState) { }
    }
}

namespace Android.Gms.Maps
{
    public interface IOnMapReadyCallback
    {
        void OnMapReady(GoogleMap googleMap);
    }

    public partial class GoogleMap
    {
    }

    public partial class MapView : Android.Views.View
    {
        public MapView(Android.Content.Context context) : base(context) { }

        public GoogleMap Map { get; } = new GoogleMap();

        public void GetMapAsync(IOnMapReadyCallback callback) => callback.OnMapReady(Map);
    }
}

namespace Android.Views
{
    public partial class View
    {
        public View(Android.Content.Context context) { Context = context; }

        public Android.Content.Context Context { get; }
    }
}
