using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Maps;

namespace GISApp
{
    /// <summary>
    /// The shared map: the records' geometry, the edit state and the tile sources. The Android
    /// CustomMapRenderer draws it and answers the Do* triggers through the EventHandler fields.
    /// </summary>
    public class CustomMap : Map
    {
        // Two name sets for the same states: the pages use STATE_*, the renderer the short names.
        public enum State
        {
            Clear, STATE_NORMAL = Clear, STATE_INIT = Clear, STATE_NEUTRAL = Clear,
            Pin, STATE_INSERTPIN = Pin,
            PinMove, STATE_MOVEPIN = PinMove,
            PolygonPoint, STATE_INSERTPOLYGON = PolygonPoint,
            PolygonMove, STATE_DELETEPOLYGON = PolygonMove,
            PolylinePoint, STATE_INSERTPOLYLINE = PolylinePoint,
            PolylineMove, STATE_DELETEPOLYLINE = PolylineMove,
            Text, STATE_INSERTTEXT = Text,
            TextMove, STATE_MOVETEXT = TextMove
        }
        public static State state = State.Clear;

        // Map elements; each gets a fresh GUID when created, since callers never set one first.
        public class clsPin
        {
            public string guid { get; set; } = Guid.NewGuid().ToString();
            public string massn_guid { get; set; }
            public int type { get; set; }
            public bool vorlage { get; set; }
            public bool istext { get; set; }
            public string beschreibung { get; set; }
            public string tooltip { get; set; }
            public string foto { get; set; }
            public string symbol { get; set; }
            public Position position { get; set; }
        }

        public class clsPolygon
        {
            public string guid { get; set; } = Guid.NewGuid().ToString();
            public string massn_guid { get; set; }
            public int type { get; set; }
            public bool vorlage { get; set; }
            public string beschreibung { get; set; }
            public string tooltip { get; set; }
            public List<Position> ShapeCoordinates { get; set; } = new List<Position>();
        }

        // A line keeps the same data as an area.
        public class clsPolyline : clsPolygon
        {
        }

        // One overlay layer: URL template, credentials, axis swap ("true"/"false"), opacity and order.
        public class clsLayer
        {
            public string layer { get; set; }
            public string username { get; set; }
            public string password { get; set; }
            public string invertaxis { get; set; }
            public int opacity { get; set; }
            public int zindex { get; set; }
        }

        public List<clsPin> pins = new List<clsPin>();
        public List<clsPin> texts = new List<clsPin>();
        public List<clsPolygon> polygons = new List<clsPolygon>();
        public List<clsPolyline> polylines = new List<clsPolyline>();
        public List<clsPin> polygonpoints = new List<clsPin>();
        public List<clsPin> polylinepoints = new List<clsPin>();

        public clsPin pin_actual;
        public clsPolygon polygon_actual;
        public clsPolyline polyline_actual;

        // Per category index: are its elements shown on the overview map.
        public bool[] showtype = new bool[0];
        // GUID of the record whose map is open; null on the overview map.
        public string guid_actual;
        // Texts, picture, symbol and tooltip for the next pin placed.
        public string textPin;
        public string fotoPin;
        public string symbolPin;
        public string tooltipPin;
        public bool Messen;
        // Position fed in by the GPS button instead of a tap.
        public Position actual_position;

        // Sorted by zindex, so [0] is the first (lowest) overlay.
        public List<clsLayer> LayersTileTemplate = new List<clsLayer>();

        public static readonly BindableProperty BasemapTileTemplateProperty = BindableProperty.Create(nameof(BasemapTileTemplate), typeof(string), typeof(CustomMap), null);
        public static readonly BindableProperty UseMapCacheProperty = BindableProperty.Create(nameof(UseMapCache), typeof(bool), typeof(CustomMap), false);
        public static readonly BindableProperty MapCacheNameProperty = BindableProperty.Create(nameof(MapCacheName), typeof(string), typeof(CustomMap), null);

        // null = Google map types, "none" = no base map, else a tile URL template.
        public string BasemapTileTemplate
        {
            get { return (string)GetValue(BasemapTileTemplateProperty); }
            set { SetValue(BasemapTileTemplateProperty, value); }
        }

        public bool UseMapCache
        {
            get { return (bool)GetValue(UseMapCacheProperty); }
            set { SetValue(UseMapCacheProperty, value); }
        }

        public string MapCacheName
        {
            get { return (string)GetValue(MapCacheNameProperty); }
            set { SetValue(MapCacheNameProperty, value); }
        }

        // Public fields, not events: the renderer sets them to null when it takes the map over.
        public EventHandler MapClick;
        public EventHandler RefreshElements;
        public EventHandler RefreshLayers;
        public EventHandler DeletePolygonCancel;
        public EventHandler InsertPolygonCancel;
        public EventHandler MovePinOk;
        public EventHandler MovePinCancel;
        public EventHandler InsertPinCancel;
        public EventHandler SelectPolyline;
        public EventHandler SelectPolygon;
        public EventHandler PolygonReady;
        public EventHandler DeleteElement;

        public event EventHandler<MapEventArgs> MapMoved;

        public void DoMapClick() { MapClick?.Invoke(this, EventArgs.Empty); }
        public void DoRefreshElements() { RefreshElements?.Invoke(this, EventArgs.Empty); }
        public void DoRefreshMap() { RefreshElements?.Invoke(this, EventArgs.Empty); }
        public void DoRefreshLayers() { RefreshLayers?.Invoke(this, EventArgs.Empty); }
        public void DoDeletePolygonCancel() { DeletePolygonCancel?.Invoke(this, EventArgs.Empty); }
        public void DoInsertPolygonCancel() { InsertPolygonCancel?.Invoke(this, EventArgs.Empty); }
        public void DoMovePinOk() { MovePinOk?.Invoke(this, EventArgs.Empty); }
        public void DoMovePinCancel() { MovePinCancel?.Invoke(this, EventArgs.Empty); }
        public void DoInsertPinCancel() { InsertPinCancel?.Invoke(this, EventArgs.Empty); }
        public void DoPolygonReady() { PolygonReady?.Invoke(this, EventArgs.Empty); }
        public void DoDeleteElement() { DeleteElement?.Invoke(this, EventArgs.Empty); }

        public void OnMapMoved(MapEventArgs e)
        {
            MapMoved?.Invoke(this, e);
        }

        public void AddLayer(int zindex, string layer, int opacity, string username, string password, string invertaxis)
        {
            int i = 0;
            while (i < LayersTileTemplate.Count && LayersTileTemplate[i].zindex < zindex)
            {
                i++;
            }
            LayersTileTemplate.Insert(i, new clsLayer { layer = layer, opacity = opacity, username = username, password = password, invertaxis = invertaxis, zindex = zindex });
            DoRefreshLayers();
        }

        public void RemoveLayer(int zindex)
        {
            LayersTileTemplate.RemoveAll(l => l.zindex == zindex);
            DoRefreshLayers();
        }

        // Colour of a category: the Color attribute of its NAME in Config.xml; a measurement on the
        // overview map has no category (-1) and is grey.
        public Color GetColor(int type)
        {
            if (type < 0)
                return Color.Gray;
            return Color.FromHex(App.configdoc.SelectSingleNode("WFP").SelectSingleNode("CONFIG").ChildNodes[type].SelectSingleNode("NAME").Attributes["Color"].Value);
        }

        /// <summary>
        /// Bounds in degrees of the Web Mercator tile x/y at zoom, given as north, south, east,
        /// west: the callers write a lat-first box as (south, west, north, east) = 2,4,1,3 and a
        /// lon-first box as (west, south, east, north) = 4,2,3,1.
        /// </summary>
        public static void TileXYZoomToBBox(int x, int y, int zoom, out double nord, out double sued, out double ost, out double west)
        {
            double n = Math.Pow(2, zoom);
            west = x / n * 360.0 - 180.0;
            ost = (x + 1) / n * 360.0 - 180.0;
            nord = Math.Atan(Math.Sinh(Math.PI * (1 - 2 * y / n))) * 180.0 / Math.PI;
            sued = Math.Atan(Math.Sinh(Math.PI * (1 - 2 * (y + 1) / n))) * 180.0 / Math.PI;
        }
    }
}
