// Stand-in for Xamarin.Forms.Maps: the map view; the device's MapRenderer moves the camera and reports the visible region back.
using System.ComponentModel;

namespace Xamarin.Forms.Maps
{
    public enum MapType { Street, Satellite, Hybrid }

    public class Map : View
    {
        public static readonly BindableProperty MapTypeProperty = BindableProperty.Create(nameof(MapType), typeof(MapType), typeof(Map), MapType.Street);
        public static readonly BindableProperty IsShowingUserProperty = BindableProperty.Create(nameof(IsShowingUser), typeof(bool), typeof(Map), false);

        public MapType MapType
        {
            get { return (MapType)GetValue(MapTypeProperty); }
            set { SetValue(MapTypeProperty, value); }
        }

        public bool IsShowingUser
        {
            get { return (bool)GetValue(IsShowingUserProperty); }
            set { SetValue(IsShowingUserProperty, value); }
        }

        public bool MoveToLastRegionOnLayoutChange { get; set; } = true;

        // Region the camera shows; null until a renderer has reported one.
        public MapSpan VisibleRegion { get; private set; }

        // Last region asked for; a renderer created later moves there first.
        public MapSpan LastMoveToRegion { get; private set; }

        public void MoveToRegion(MapSpan mapSpan)
        {
            LastMoveToRegion = mapSpan;
            MessagingCenter.Send(this, "MapMoveToRegion", mapSpan);
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public void SetVisibleRegion(MapSpan region)
        {
            OnPropertyChanging(nameof(VisibleRegion));
            VisibleRegion = region;
            OnPropertyChanged(nameof(VisibleRegion));
        }
    }
}
