// Stand-in for Xamarin.GooglePlayServices.Maps: GoogleMap keeps its markers, shapes and tile overlays in lists; the device raises its events.
using System;
using System.Collections.Generic;
using Android.Gms.Maps.Model;

namespace Android.Gms.Maps
{
    public partial class GoogleMap
    {
        public const int MapTypeNone = 0;
        public const int MapTypeNormal = 1;
        public const int MapTypeSatellite = 2;
        public const int MapTypeHybrid = 4;

        public int MapType { get; set; } = MapTypeNormal;

        public List<Marker> Markers { get; } = new List<Marker>();
        public List<Polygon> Polygons { get; } = new List<Polygon>();
        public List<Polyline> Polylines { get; } = new List<Polyline>();
        public List<TileOverlay> TileOverlays { get; } = new List<TileOverlay>();

        public Marker AddMarker(MarkerOptions options) => Add(Markers, new Marker(this, options));
        public Polygon AddPolygon(PolygonOptions options) => Add(Polygons, new Polygon(this, options));
        public Polyline AddPolyline(PolylineOptions options) => Add(Polylines, new Polyline(this, options));
        public TileOverlay AddTileOverlay(TileOverlayOptions options) => Add(TileOverlays, new TileOverlay(this, options));

        static T Add<T>(List<T> list, T item)
        {
            list.Add(item);
            return item;
        }

        // The camera shows this region; a move ends with CameraIdle, as on the device.
        LatLngBounds region = new LatLngBounds(new LatLng(-85, -180), new LatLng(85, 180));

        public CameraPosition CameraPosition => new CameraPosition(region.Center);

        public Projection Projection => new Projection(new VisibleRegion(region));

        public void MoveCamera(CameraUpdate update)
        {
            region = update.Apply(region);
            // MoveCamera raises CameraIdle synchronously, before it returns. The real map raises
            // it later, once the camera has finished moving.
            CameraIdle?.Invoke(this, EventArgs.Empty);
        }

        // Info window: the adapter builds it when a marker shows it.
        IInfoWindowAdapter infoWindowAdapter;

        public void SetInfoWindowAdapter(IInfoWindowAdapter adapter) => infoWindowAdapter = adapter;

        public Marker InfoWindowMarker { get; private set; }

        public Android.Views.View InfoWindow { get; private set; }

        internal void ShowInfoWindow(Marker marker)
        {
            InfoWindowMarker = marker;
            InfoWindow = infoWindowAdapter?.GetInfoWindow(marker) ?? infoWindowAdapter?.GetInfoContents(marker);
            Console.WriteLine("[InfoWindow] " + marker.Title);
        }

        internal void HideInfoWindow(Marker marker)
        {
            if (InfoWindowMarker != marker)
                return;
            InfoWindowMarker = null;
            InfoWindow = null;
        }

        public interface IInfoWindowAdapter
        {
            Android.Views.View GetInfoContents(Marker marker);
            Android.Views.View GetInfoWindow(Marker marker);
        }

        public event EventHandler<MapClickEventArgs> MapClick;
        public event EventHandler<MapLongClickEventArgs> MapLongClick;
        public event EventHandler<MarkerClickEventArgs> MarkerClick;
        public event EventHandler<MarkerDragStartEventArgs> MarkerDragStart;
        public event EventHandler<MarkerDragEventArgs> MarkerDrag;
        public event EventHandler<MarkerDragEndEventArgs> MarkerDragEnd;
        public event EventHandler<PolygonClickEventArgs> PolygonClick;
        public event EventHandler<PolylineClickEventArgs> PolylineClick;
        /// <summary>
        /// This stub never raises InfoWindowClick. The real map raises it when the user taps an
        /// open info window.
        /// </summary>
        public event EventHandler<InfoWindowClickEventArgs> InfoWindowClick;
        public event EventHandler CameraIdle;

        // What the device does when the screen is tapped, long pressed or a marker dragged.
        // A tap goes to the marker under the finger, else to a clickable shape there, else to the map.
        public void RaiseMapClick(LatLng point)
        {
            Marker marker = Getroffen(point, m => true);
            Polygon polygon = Polygons.FindLast(p => p.Clickable && Innen(p.Points, point));
            Polyline polyline = Polylines.FindLast(l => l.Clickable && NaheLinie(l.Points, point));
            if (marker != null)
                RaiseMarkerClick(marker);
            else if (polygon != null)
                RaisePolygonClick(polygon);
            else if (polyline != null)
                RaisePolylineClick(polyline);
            else
            {
                if (InfoWindowMarker != null)
                    HideInfoWindow(InfoWindowMarker);
                MapClick?.Invoke(this, new MapClickEventArgs(point));
            }
        }

        // A long press on a draggable marker picks it up, it is dragged to the second point and let go.
        public void RaiseDrag(LatLng from, LatLng to)
        {
            Marker marker = Getroffen(from, m => m.Draggable);
            if (marker == null)
            {
                RaiseMapLongClick(from);
                return;
            }
            RaiseMarkerDragStart(marker, marker.Position);
            RaiseMarkerDrag(marker, to);
            RaiseMarkerDragEnd(marker, to);
        }

        // A finger covers about a thirtieth of the screen's width; the top marker nearest the point is hit.
        double Toleranz => Math.Max((region.Northeast.Longitude - region.Southwest.Longitude) / 30, 0.00001);

        double Abstand(LatLng a, LatLng b) => Math.Max(Math.Abs(a.Latitude - b.Latitude), Math.Abs(a.Longitude - b.Longitude));

        Marker Getroffen(LatLng point, Predicate<Marker> art)
        {
            Marker treffer = null;
            foreach (Marker m in Markers)
                if (art(m) && Abstand(m.Position, point) <= Toleranz && (treffer == null || Abstand(m.Position, point) <= Abstand(treffer.Position, point)))
                    treffer = m;
            return treffer;
        }

        static bool Innen(IList<LatLng> ring, LatLng p)
        {
            bool innen = false;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
                if ((ring[i].Latitude > p.Latitude) != (ring[j].Latitude > p.Latitude)
                    && p.Longitude < (ring[j].Longitude - ring[i].Longitude) * (p.Latitude - ring[i].Latitude) / (ring[j].Latitude - ring[i].Latitude) + ring[i].Longitude)
                    innen = !innen;
            return innen;
        }

        bool NaheLinie(IList<LatLng> linie, LatLng p)
        {
            for (int i = 1; i < linie.Count; i++)
            {
                double dx = linie[i].Longitude - linie[i - 1].Longitude, dy = linie[i].Latitude - linie[i - 1].Latitude;
                double t = dx == 0 && dy == 0 ? 0 : Math.Clamp(((p.Longitude - linie[i - 1].Longitude) * dx + (p.Latitude - linie[i - 1].Latitude) * dy) / (dx * dx + dy * dy), 0, 1);
                if (Abstand(new LatLng(linie[i - 1].Latitude + t * dy, linie[i - 1].Longitude + t * dx), p) <= Toleranz)
                    return true;
            }
            return false;
        }

        public void RaiseMapLongClick(LatLng point) => MapLongClick?.Invoke(this, new MapLongClickEventArgs(point));

        /// <summary>
        /// Handled is passed as true, and no code reads it back after the handlers run. So a marker
        /// tap here never shows the marker's info window or moves the camera. The real map does
        /// both when the click listener returns false.
        /// </summary>
        public void RaiseMarkerClick(Marker marker) => MarkerClick?.Invoke(this, new MarkerClickEventArgs(true, marker));

        public void RaiseMarkerDragStart(Marker marker, LatLng position)
        {
            if (!marker.Draggable)
                return;
            marker.Position = position;
            MarkerDragStart?.Invoke(this, new MarkerDragStartEventArgs(marker));
        }

        public void RaiseMarkerDrag(Marker marker, LatLng position)
        {
            if (!marker.Draggable)
                return;
            marker.Position = position;
            MarkerDrag?.Invoke(this, new MarkerDragEventArgs(marker));
        }

        public void RaiseMarkerDragEnd(Marker marker, LatLng position)
        {
            if (!marker.Draggable)
                return;
            marker.Position = position;
            MarkerDragEnd?.Invoke(this, new MarkerDragEndEventArgs(marker));
        }

        public void RaisePolygonClick(Polygon polygon)
        {
            if (polygon.Clickable)
                PolygonClick?.Invoke(this, new PolygonClickEventArgs(polygon));
        }

        public void RaisePolylineClick(Polyline polyline)
        {
            if (polyline.Clickable)
                PolylineClick?.Invoke(this, new PolylineClickEventArgs(polyline));
        }

        public class MapClickEventArgs : EventArgs
        {
            public MapClickEventArgs(LatLng point) { Point = point; }
            public LatLng Point { get; }
        }

        public class MapLongClickEventArgs : EventArgs
        {
            public MapLongClickEventArgs(LatLng point) { Point = point; }
            public LatLng Point { get; }
        }

        public class MarkerClickEventArgs : EventArgs
        {
            public MarkerClickEventArgs(bool handled, Marker marker) { Handled = handled; Marker = marker; }
            public bool Handled { get; set; }
            public Marker Marker { get; }
        }

        public class MarkerDragStartEventArgs : EventArgs
        {
            public MarkerDragStartEventArgs(Marker marker) { Marker = marker; }
            public Marker Marker { get; }
        }

        public class MarkerDragEventArgs : EventArgs
        {
            public MarkerDragEventArgs(Marker marker) { Marker = marker; }
            public Marker Marker { get; }
        }

        public class MarkerDragEndEventArgs : EventArgs
        {
            public MarkerDragEndEventArgs(Marker marker) { Marker = marker; }
            public Marker Marker { get; }
        }

        public class PolygonClickEventArgs : EventArgs
        {
            public PolygonClickEventArgs(Polygon polygon) { Polygon = polygon; }
            public Polygon Polygon { get; }
        }

        public class PolylineClickEventArgs : EventArgs
        {
            public PolylineClickEventArgs(Polyline polyline) { Polyline = polyline; }
            public Polyline Polyline { get; }
        }

        public class InfoWindowClickEventArgs : EventArgs
        {
            public InfoWindowClickEventArgs(Marker marker) { Marker = marker; }
            public Marker Marker { get; }
        }
    }

    public class CameraUpdate
    {
        readonly Func<LatLngBounds, LatLngBounds> apply;

        internal CameraUpdate(Func<LatLngBounds, LatLngBounds> apply) { this.apply = apply; }

        internal LatLngBounds Apply(LatLngBounds region) => apply(region);
    }

    public static class CameraUpdateFactory
    {
        // Centres the camera on the point, the zoom (the region's spans) stays.
        public static CameraUpdate NewLatLng(LatLng latLng) => new CameraUpdate(r =>
        {
            double halfLat = (r.Northeast.Latitude - r.Southwest.Latitude) / 2, halfLon = (r.Northeast.Longitude - r.Southwest.Longitude) / 2;
            return new LatLngBounds(new LatLng(latLng.Latitude - halfLat, latLng.Longitude - halfLon), new LatLng(latLng.Latitude + halfLat, latLng.Longitude + halfLon));
        });

        /// <summary>
        /// The padding argument is ignored, and the region becomes exactly the given bounds. The
        /// real factory keeps that many pixels free on each side of the bounds.
        /// </summary>
        public static CameraUpdate NewLatLngBounds(LatLngBounds bounds, int padding) => new CameraUpdate(r => bounds);
    }
}

namespace Android.Gms.Maps.Model
{
    public class LatLng
    {
        /// <summary>
        /// Both values are stored as given. The real LatLng clamps latitude to -90..90 and wraps
        /// longitude into -180..180.
        /// </summary>
        public LatLng(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }

        public double Latitude { get; }
        public double Longitude { get; }
    }

    public class LatLngBounds
    {
        /// <summary>
        /// No check is made here. The real constructor throws when the southwest latitude is
        /// greater than the northeast latitude.
        /// </summary>
        public LatLngBounds(LatLng southwest, LatLng northeast) { Southwest = southwest; Northeast = northeast; }

        public LatLng Southwest { get; }
        public LatLng Northeast { get; }

        /// <summary>
        /// This is a plain average of the corners. The real Center also handles bounds that cross
        /// the 180th meridian, where the southwest longitude is greater than the northeast one.
        /// </summary>
        public LatLng Center => new LatLng((Southwest.Latitude + Northeast.Latitude) / 2, (Southwest.Longitude + Northeast.Longitude) / 2);
    }

    public class CameraPosition
    {
        public CameraPosition(LatLng target) { Target = target; }

        public LatLng Target { get; }
    }

    public class VisibleRegion
    {
        public VisibleRegion(LatLngBounds bounds)
        {
            LatLngBounds = bounds;
            NearLeft = bounds.Southwest;
            NearRight = new LatLng(bounds.Southwest.Latitude, bounds.Northeast.Longitude);
            FarLeft = new LatLng(bounds.Northeast.Latitude, bounds.Southwest.Longitude);
            FarRight = bounds.Northeast;
        }

        public LatLngBounds LatLngBounds { get; }
        public LatLng NearLeft { get; }
        public LatLng NearRight { get; }
        public LatLng FarLeft { get; }
        public LatLng FarRight { get; }
    }

    public class Projection
    {
        public Projection(VisibleRegion visibleRegion) { VisibleRegion = visibleRegion; }

        public VisibleRegion VisibleRegion { get; }
    }

    public class BitmapDescriptor
    {
        public int ResourceId { get; internal set; }
        public Android.Graphics.Bitmap Bitmap { get; internal set; }
    }

    public static class BitmapDescriptorFactory
    {
        public static BitmapDescriptor FromResource(int resourceId) => new BitmapDescriptor { ResourceId = resourceId };

        public static BitmapDescriptor FromBitmap(Android.Graphics.Bitmap image) => new BitmapDescriptor { Bitmap = image };
    }

    public class MarkerOptions
    {
        public LatLng Position { get; private set; }
        public string Title { get; private set; }
        public BitmapDescriptor Icon { get; private set; }
        public bool IsDraggable { get; private set; }
        public float ZIndex { get; private set; }
        public float AnchorU { get; private set; } = 0.5f;
        public float AnchorV { get; private set; } = 1f;

        public MarkerOptions SetPosition(LatLng position) { Position = position; return this; }
        public MarkerOptions SetTitle(string title) { Title = title; return this; }
        public MarkerOptions SetIcon(BitmapDescriptor icon) { Icon = icon; return this; }
        public MarkerOptions Draggable(bool draggable) { IsDraggable = draggable; return this; }
        public MarkerOptions InvokeZIndex(float zIndex) { ZIndex = zIndex; return this; }
        public MarkerOptions Anchor(float u, float v) { AnchorU = u; AnchorV = v; return this; }
    }

    public class Marker
    {
        readonly Android.Gms.Maps.GoogleMap map;

        internal Marker(Android.Gms.Maps.GoogleMap map, MarkerOptions o)
        {
            this.map = map;
            Position = o.Position;
            Title = o.Title;
            Icon = o.Icon;
            Draggable = o.IsDraggable;
            // The anchor set on the options is not copied, and Snippet starts as null. The real
            // marker keeps the anchor and takes the snippet from its options.
            ZIndex = o.ZIndex;
        }

        public LatLng Position { get; set; }
        public string Title { get; set; }
        public string Snippet { get; set; }
        public object Tag { get; set; }
        public bool Draggable { get; set; }
        public float ZIndex { get; set; }
        public BitmapDescriptor Icon { get; private set; }

        public void SetIcon(BitmapDescriptor icon) => Icon = icon;

        public bool IsInfoWindowShown => map.InfoWindowMarker == this;

        public void ShowInfoWindow() => map.ShowInfoWindow(this);

        public void HideInfoWindow() => map.HideInfoWindow(this);

        public void Remove()
        {
            map.HideInfoWindow(this);
            map.Markers.Remove(this);
        }
    }

    public class PolygonOptions
    {
        public IList<LatLng> Points { get; } = new List<LatLng>();
        public int FillColor { get; private set; }
        public int StrokeColor { get; private set; }
        public float StrokeWidth { get; private set; }
        public float ZIndex { get; private set; }
        public bool IsClickable { get; private set; }

        public PolygonOptions Add(LatLng point) { Points.Add(point); return this; }
        public PolygonOptions InvokeFillColor(int color) { FillColor = color; return this; }
        public PolygonOptions InvokeStrokeColor(int color) { StrokeColor = color; return this; }
        public PolygonOptions InvokeStrokeWidth(float width) { StrokeWidth = width; return this; }
        public PolygonOptions InvokeZIndex(float zIndex) { ZIndex = zIndex; return this; }
        public PolygonOptions Clickable(bool clickable) { IsClickable = clickable; return this; }
    }

    public class Polygon
    {
        readonly Android.Gms.Maps.GoogleMap map;

        internal Polygon(Android.Gms.Maps.GoogleMap map, PolygonOptions o)
        {
            this.map = map;
            Points = new List<LatLng>(o.Points);
            FillColor = o.FillColor;
            StrokeColor = o.StrokeColor;
            StrokeWidth = o.StrokeWidth;
            ZIndex = o.ZIndex;
            Clickable = o.IsClickable;
        }

        public IList<LatLng> Points { get; set; }
        public int FillColor { get; set; }
        public int StrokeColor { get; set; }
        public float StrokeWidth { get; set; }
        public float ZIndex { get; set; }
        public bool Clickable { get; set; }
        public object Tag { get; set; }

        public void Remove() => map.Polygons.Remove(this);
    }

    public class PolylineOptions
    {
        public IList<LatLng> Points { get; } = new List<LatLng>();
        public int Color { get; private set; }
        public float Width { get; private set; }
        public float ZIndex { get; private set; }
        public bool IsClickable { get; private set; }

        public PolylineOptions Add(LatLng point) { Points.Add(point); return this; }
        public PolylineOptions InvokeColor(int color) { Color = color; return this; }
        public PolylineOptions InvokeWidth(float width) { Width = width; return this; }
        public PolylineOptions InvokeZIndex(float zIndex) { ZIndex = zIndex; return this; }
        public PolylineOptions Clickable(bool clickable) { IsClickable = clickable; return this; }
    }

    public class Polyline
    {
        readonly Android.Gms.Maps.GoogleMap map;

        internal Polyline(Android.Gms.Maps.GoogleMap map, PolylineOptions o)
        {
            this.map = map;
            Points = new List<LatLng>(o.Points);
            Color = o.Color;
            Width = o.Width;
            ZIndex = o.ZIndex;
            Clickable = o.IsClickable;
        }

        public IList<LatLng> Points { get; set; }
        public int Color { get; set; }
        public float Width { get; set; }
        public float ZIndex { get; set; }
        public bool Clickable { get; set; }
        public object Tag { get; set; }

        public void Remove() => map.Polylines.Remove(this);
    }

    public interface ITileProvider
    {
        Tile GetTile(int x, int y, int zoom);
    }

    public static class TileProvider
    {
        public static readonly Tile NoTile = new Tile(-1, -1, null);
    }

    public class Tile
    {
        public Tile(int width, int height, byte[] data) { Width = width; Height = height; Data = data; }

        public int Width { get; }
        public int Height { get; }
        public byte[] Data { get; }
    }

    public class TileOverlayOptions
    {
        public ITileProvider TileProvider { get; private set; }
        public float ZIndex { get; private set; }
        public bool FadeIn { get; private set; } = true;

        public TileOverlayOptions InvokeTileProvider(ITileProvider tileProvider) { TileProvider = tileProvider; return this; }
        public TileOverlayOptions InvokeZIndex(float zIndex) { ZIndex = zIndex; return this; }
        public TileOverlayOptions InvokeFadeIn(bool fadeIn) { FadeIn = fadeIn; return this; }
    }

    public class TileOverlay
    {
        readonly Android.Gms.Maps.GoogleMap map;
        readonly ITileProvider provider;

        internal TileOverlay(Android.Gms.Maps.GoogleMap map, TileOverlayOptions o)
        {
            this.map = map;
            provider = o.TileProvider;
            ZIndex = o.ZIndex;
            FadeIn = o.FadeIn;
        }

        public float ZIndex { get; set; }
        public bool FadeIn { get; set; }

        // The map asks the provider for each tile it draws; the device (and a test) asks the same way.
        public Tile GetTile(int x, int y, int zoom) => provider.GetTile(x, y, zoom);

        public void Remove() => map.TileOverlays.Remove(this);
    }
}
