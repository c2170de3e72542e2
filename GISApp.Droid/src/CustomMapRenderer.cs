/*
 * Displays a CustomMap with Google Maps on Android and lets the user view and edit the pins,
 * texts, polygons and polylines held in CustomMap's lists. OnElementChanged attaches to the
 * element and asks for the native map. OnMapReady then draws the basemap overlay, the layer
 * overlays and the elements, and subscribes to native map events and CustomMap's delegates. Every
 * native marker is kept in `pins`: shape vertices carry the shape's guid as Tag, and label markers
 * carry their owner's guid in Snippet. The static CustomMap.state decides what map taps, marker
 * taps and the confirm or cancel delegates do, and those handlers set it back to Clear and call
 * RefreshButtons.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Content;

using Xamarin.Forms;
using Xamarin.Forms.Maps.Android;
using Xamarin.Forms.Maps;
using Android.Gms.Maps.Model;
using Android.Gms.Maps;
using Android.Locations;
using Xamarin.Forms.Platform.Android;
using System.ComponentModel;
using Plugin.Media.Abstractions;
using Android.Content.Res;
using Android.Graphics;
using Android.Graphics.Drawables;
using Color = Xamarin.Forms.Color;
using Polygon = Android.Gms.Maps.Model.Polygon;
using Polyline = Android.Gms.Maps.Model.Polyline;

namespace GISApp.Droid
{
    /// <summary>
    /// Keeps references to every native overlay, marker and shape it adds so they can be removed or
    /// restyled later; the element data itself stays in CustomMap.
    /// </summary>
    public class CustomMapRenderer : MapRenderer
    {
        /// <summary>
        /// The element cast to CustomMap, assigned in OnElementChanged. Every event handler reads
        /// it, and they are only subscribed once it is set.
        /// </summary>
        CustomMap customMap;

        /// <summary>
        /// Marker chosen by the last tap. It is set throughout PinMove and TextMove, and in view
        /// mode it remembers whose info window a shape tap opened. GetPinType dereferences it, so
        /// it must be set before that call.
        /// </summary>
        Marker selectedPin;
        /// <summary>
        /// Native shape being moved in PolygonMove; while it is set, further polygon taps in edit
        /// mode are ignored.
        /// </summary>
        Polygon selectedPolygon;
        /// <summary>
        /// Native line being moved in PolylineMove; the polyline handlers use it the same way as
        /// selectedPolygon.
        /// </summary>
        Polyline selectedPolyline;

        /// <summary>
        /// Mean position of the selected shape's vertices; polygons and polylines both write it,
        /// and the Select handlers centre the camera on it.
        /// </summary>
        double selectedPolygonLatitude;
        /// <summary>
        /// Longitude half of that mean, kept in step with selectedPolygonLatitude.
        /// </summary>
        double selectedPolygonLongitude;

        /// <summary>
        /// Preview polygon drawn at z 200 while vertices are placed or dragged; TempPolygon
        /// replaces it each time it runs.
        /// </summary>
        Polygon editPolygon;
        /// <summary>
        /// Preview polyline used in the same way as editPolygon.
        /// </summary>
        Polyline editPolyline;
        /// <summary>
        /// Copy of the selected shape's ShapeCoordinates taken when it enters a Move state;
        /// DeletePolygonCancel writes it back to undo drags.
        /// </summary>
        List<Position> tempPositions;
        /// <summary>
        /// Stops OnMapReady from subscribing handlers a second time; it is cleared when the old
        /// element is detached.
        /// </summary>
        bool _mapReady;

        /// <summary>
        /// Every marker this renderer added: pins, texts, shape vertices and label markers from
        /// AddBeschreibung. Full refreshes clear it and removals take entries out by Tag or
        /// Snippet.
        /// </summary>
        List<Marker> pins = new List<Marker>();
        List<Polygon> polygons = new List<Polygon>();
        List<Polyline> polylines = new List<Polyline>();

        /// <summary>
        /// One overlay per LayersTileTemplate entry, rebuilt as a whole by UpdateTiles.
        /// </summary>
        List<TileOverlay> tileOverlays = new List<TileOverlay>();
        /// <summary>
        /// The single basemap overlay at z 0, or null when the native map type supplies the
        /// basemap.
        /// </summary>
        TileOverlay groundOverlay;

        /// <summary>
        /// Kind of a tapped marker, worked out by GetPinType from the CustomMap list that holds its
        /// guid.
        /// </summary>
        enum PinType { PIN, POLYGONPOINT, POLYLINEPOINT, TEXT, BESCHREIBUNG }

        public CustomMapRenderer(Context context) : base(context)
        {
        }

        /// <summary>
        /// Moves the renderer from the old element to the new one; the native map handlers come
        /// back in OnMapReady.
        /// </summary>
        protected override void OnElementChanged(ElementChangedEventArgs<Xamarin.Forms.Maps.Map> e)
        {
            base.OnElementChanged(e);

            // customMap still points at the old element here, because the field is reassigned only
            // in the next block.
            if (e.OldElement != null)
            {
                customMap.MapClick -= CustomMap_MapClick;
                customMap.RefreshElements -= CustomMap_RefreshElements;
                customMap.RefreshLayers -= CustomMap_RefreshLayers;
                customMap.DeletePolygonCancel -= CustomMap_DeletePolygonCancel;
                customMap.InsertPolygonCancel -= CustomMap_InsertPolygonCancel;
                customMap.MovePinOk -= CustomMap_MovePinOk;
                customMap.MovePinCancel -= CustomMap_MovePinCancel;
                customMap.InsertPinCancel -= CustomMap_InsertPinCancel;
                customMap.SelectPolyline -= CustomMap_SelectPolyline;
                customMap.SelectPolygon -= CustomMap_SelectPolygon;
                customMap.PolygonReady -= CustomMap_PolygonReady;
                customMap.DeleteElement -= CustomMap_DeleteElement;

                NativeMap.CameraIdle -= NativeMap_CameraIdle;
                NativeMap.PolylineClick -= NativeMap_PolylineClick;
                NativeMap.PolygonClick -= NativeMap_PolygonClick;
                NativeMap.MarkerDragEnd -= NativeMap_MarkerDragEnd;
                NativeMap.MarkerDragStart -= NativeMap_MarkerDragStart;
                NativeMap.MarkerDrag -= NativeMap_MarkerDrag;
                NativeMap.MarkerClick -= NativeMap_MarkerClick;
                NativeMap.MapClick -= NativeMap_MapClick;
                NativeMap.InfoWindowClick -= NativeMap_InfoWindowClick;
                NativeMap.MapLongClick -= NativeMap_MapLongClick;
                // The new element's map attaches the handlers again in OnMapReady.
                _mapReady = false;
            }

            if (e.NewElement != null)
            {

                // These members are assigned from outside CustomMap, so they are delegate fields
                // or properties rather than C# events. Setting each one to null drops handlers
                // left by any earlier renderer, so only the ones OnMapReady adds will run.
                customMap = (CustomMap)e.NewElement;
                customMap.MapClick = null;
                customMap.RefreshElements = null;
                customMap.RefreshLayers = null;
                customMap.DeletePolygonCancel = null;
                customMap.InsertPolygonCancel = null;
                customMap.MovePinOk = null;
                customMap.MovePinCancel = null;
                customMap.InsertPinCancel = null;
                customMap.SelectPolyline = null;
                customMap.SelectPolygon = null;
                customMap.PolygonReady = null;
                customMap.DeleteElement = null;

                // OnMapReady is called back later; until then NativeMap can be null, which
                // UpdateTiles checks.
                Control.GetMapAsync(this);
            }
        }

        /// <summary>
        /// A change to the basemap template or cache name redraws only the basemap. Toggling the
        /// cache also redraws layers, because the basemap step removes layer overlays when the
        /// cache is on and the layer step only adds them when it is off.
        /// </summary>
        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            if (e.PropertyName == CustomMap.BasemapTileTemplateProperty.PropertyName)
            {
                UpdateTiles(1);
            }
            if (e.PropertyName == CustomMap.UseMapCacheProperty.PropertyName)
            {
                UpdateTiles(1);
                UpdateTiles(2);
            }
            if (e.PropertyName == CustomMap.MapCacheNameProperty.PropertyName)
            {
                UpdateTiles(1);
            }

        }

        /// <summary>
        /// Draws basemap, layers and elements, in that order, before subscribing to any events. The
        /// _mapReady flag makes a repeated callback for the same element do nothing.
        /// </summary>
        protected override void OnMapReady(GoogleMap map)
        {
            if (_mapReady)
                return;

            base.OnMapReady(map);
            _mapReady = true;

            UpdateTiles(1);
            UpdateTiles(2);
            UpdateTiles(3);

            NativeMap.InfoWindowClick += NativeMap_InfoWindowClick;
            NativeMap.MapClick += NativeMap_MapClick;
            NativeMap.MarkerClick += NativeMap_MarkerClick;
            NativeMap.MarkerDrag += NativeMap_MarkerDrag;
            NativeMap.MarkerDragStart += NativeMap_MarkerDragStart;
            NativeMap.MarkerDragEnd += NativeMap_MarkerDragEnd;
            NativeMap.PolygonClick += NativeMap_PolygonClick;
            NativeMap.PolylineClick += NativeMap_PolylineClick;
            NativeMap.CameraIdle += NativeMap_CameraIdle;
            NativeMap.MapLongClick += NativeMap_MapLongClick;

            customMap.DeleteElement += CustomMap_DeleteElement;
            customMap.PolygonReady += CustomMap_PolygonReady;
            customMap.MovePinCancel += CustomMap_MovePinCancel;
            customMap.MovePinOk += CustomMap_MovePinOk;
            customMap.InsertPinCancel += CustomMap_InsertPinCancel;
            customMap.SelectPolygon += CustomMap_SelectPolygon;
            customMap.SelectPolyline += CustomMap_SelectPolyline;
            customMap.InsertPolygonCancel += CustomMap_InsertPolygonCancel;
            customMap.DeletePolygonCancel += CustomMap_DeletePolygonCancel;
            customMap.RefreshLayers += CustomMap_RefreshLayers;
            customMap.RefreshElements += CustomMap_RefreshElements;
            customMap.MapClick += CustomMap_MapClick;

            // Info windows for markers that have a Title are built by CustomMarkerPopupAdapter.
            NativeMap.SetInfoWindowAdapter(new CustomMarkerPopupAdapter());

        }

        /// <summary>
        /// A long press asks App for feature information at that point; longitude is passed before
        /// latitude.
        /// </summary>
        private async void NativeMap_MapLongClick(object sender, GoogleMap.MapLongClickEventArgs e)
        {
            await App.ShowFeatureInfo(e.Point.Longitude, e.Point.Latitude);
        }

        /// <summary>
        /// After each pan or zoom ends, reports the camera target and GetRadius, in kilometres, to
        /// CustomMap.
        /// </summary>
        private void NativeMap_CameraIdle(object sender, EventArgs e)
        {
            customMap.OnMapMoved(new MapEventArgs(NativeMap.CameraPosition.Target.Latitude, NativeMap.CameraPosition.Target.Longitude, GetRadius()));
        }
        /// <summary>
        /// Returns half of the larger visible span in kilometres. The width is measured between the
        /// midpoints of the right edge (far and near right averaged) and the left edge. The height
        /// is measured between the midpoints of the far and near edges. Location.DistanceBetween
        /// puts metres in element 0. Example: width 4000 m and height 7000 m give 7000 / 1000 / 2 =
        /// 3.5.
        /// </summary>
        double GetRadius()
        {
            Android.Gms.Maps.Model.VisibleRegion visibleRegion = NativeMap.Projection.VisibleRegion;
            Android.Gms.Maps.Model.LatLng farRight = visibleRegion.FarRight;
            Android.Gms.Maps.Model.LatLng farLeft = visibleRegion.FarLeft;
            Android.Gms.Maps.Model.LatLng nearRight = visibleRegion.NearRight;
            Android.Gms.Maps.Model.LatLng nearLeft = visibleRegion.NearLeft;

            float[] distanceWidth = new float[2];
            Location.DistanceBetween(((farRight.Latitude + nearRight.Latitude) / 2), (farRight.Longitude + nearRight.Longitude) / 2, (farLeft.Latitude + nearLeft.Latitude) / 2, (farLeft.Longitude + nearLeft.Longitude) / 2, distanceWidth);
            float[] distanceHeight = new float[2];
            Location.DistanceBetween((farRight.Latitude + farLeft.Latitude) / 2, (farRight.Longitude + farLeft.Longitude) / 2, (nearRight.Latitude + nearLeft.Latitude) / 2, (nearRight.Longitude + nearLeft.Longitude) / 2, distanceHeight);

            if (distanceWidth[0] > distanceHeight[0])
            {
                return (distanceWidth[0] / 1000) / 2;
            }
            else
            {
                return (distanceHeight[0] / 1000) / 2;
            }

        }

        /// <summary>
        /// Called by CustomMap to rebuild only the layer overlays.
        /// </summary>
        public void CustomMap_RefreshLayers(object sender, EventArgs e)
        {
            UpdateTiles(2);
        }
        /// <summary>
        /// Called by CustomMap to rebuild all element markers and shapes from its lists.
        /// </summary>
        public void CustomMap_RefreshElements(object sender, EventArgs e)
        {
            UpdateTiles(3);
        }
        /// <summary>
        /// Does nothing until the native map exists. Type 1 replaces the basemap, type 2 replaces
        /// layer overlays but only while the map cache is off, and type 3 redraws every element.
        /// </summary>
        void UpdateTiles(int updatetype)
        {   //updatetype 1=Basemap, 2=layers, 3=elements
            if (NativeMap != null)
            {
                if (updatetype == 1)
                {
                    // The previous basemap overlay is removed before a new one is created, so only
                    // one ever exists.
                    if (groundOverlay != null)
                    {
                        groundOverlay.Remove();
                    }
                    groundOverlay = null;
                    // With the map cache on, all layer overlays are removed and the basemap is
                    // read from a local db3 file named by MapCacheName in the Cache folder. If
                    // that file does not exist, the map shows no basemap at all.
                    if ((bool)Xamarin.Forms.Application.Current.Properties["UseMapCache"] == true)
                    {
                        foreach (TileOverlay tileoverlay in tileOverlays)
                        {
                            tileoverlay.Remove();
                        }
                        tileOverlays.Clear();


                        TileOverlayOptions tileoverlayoptions = new TileOverlayOptions();
                        // MapTypeNone hides Google's own tiles so only the overlay shows.
                        NativeMap.MapType = GoogleMap.MapTypeNone;

                        if (DependencyService.Get<IInterfaceMethods>().FileExists("Cache", (string)Xamarin.Forms.Application.Current.Properties["MapCacheName"] + ".db3") == true)
                        {
                            // The sixth argument, 100, sits where the layer call passes the
                            // layer's opacity. The zoom limit comes from App.MaxCacheZoom instead
                            // of -1.
                            tileoverlayoptions.InvokeTileProvider(new CustomTileProvider(customMap.BasemapTileTemplate, null, null, "false", (string)Xamarin.Forms.Application.Current.Properties["MapCacheName"] + ".db3", 100, App.MaxCacheZoom));
                            tileoverlayoptions.InvokeZIndex(0);
                            tileoverlayoptions.InvokeFadeIn(false);
                            groundOverlay = NativeMap.AddTileOverlay(tileoverlayoptions);
                        }
                    }
                    else
                    {
                        // Without a template, the native Google map type follows customMap.MapType
                        // and no overlay is added; other MapType values leave the native type as
                        // it was.
                        if (customMap.BasemapTileTemplate == null)
                        {

                            switch (customMap.MapType)
                            {
                                case MapType.Street:
                                    NativeMap.MapType = GoogleMap.MapTypeNormal;
                                    break;
                                case MapType.Satellite:
                                    NativeMap.MapType = GoogleMap.MapTypeSatellite;
                                    break;
                                case MapType.Hybrid:
                                    NativeMap.MapType = GoogleMap.MapTypeHybrid;
                                    break;

                            }
                            // Only type 1 reaches this return, and type 1 has no layer or element
                            // step, so leaving early skips nothing.
                            return;
                        }

                        TileOverlayOptions overlayopt3 = new TileOverlayOptions();
                        NativeMap.MapType = GoogleMap.MapTypeNone;
                        // The template "none" leaves the map blank: Google tiles are hidden and no
                        // overlay is added.
                        if (customMap.BasemapTileTemplate != "none")
                        {
                            overlayopt3.InvokeTileProvider(new CustomTileProvider(customMap.BasemapTileTemplate, null, null, "false", null, 100, -1));
                            overlayopt3.InvokeZIndex(0);
                            overlayopt3.InvokeFadeIn(false);
                            groundOverlay = NativeMap.AddTileOverlay(overlayopt3);
                        }
                    }
                }

                // Layer overlays come only from the online templates. Each z index is the layer's
                // zindex + 1, so zindex 0 becomes 1, which keeps layers above the basemap at 0.
                if ((bool)Xamarin.Forms.Application.Current.Properties["UseMapCache"] == false)
                {
                    if (updatetype == 2)
                    {
                        foreach (TileOverlay tileoverlay in tileOverlays)
                        {
                            tileoverlay.Remove();
                        }
                        tileOverlays.Clear();
                        for (int i = 0; i < customMap.LayersTileTemplate.Count; i++)
                        {
                            TileOverlayOptions tileoverlayoptions = new TileOverlayOptions();
                            tileoverlayoptions.InvokeTileProvider(
                                new CustomTileProvider(customMap.LayersTileTemplate[i].layer, customMap.LayersTileTemplate[i].username, customMap.LayersTileTemplate[i].password, customMap.LayersTileTemplate[i].invertaxis, null, customMap.LayersTileTemplate[i].opacity, -1));
                            tileoverlayoptions.InvokeZIndex(customMap.LayersTileTemplate[i].zindex + 1);
                            tileoverlayoptions.InvokeFadeIn(false);
                            tileOverlays.Add(NativeMap.AddTileOverlay(tileoverlayoptions));
                        }
                    }
                }


                // Full rebuild: removes every native marker, including labels and vertices, and
                // every shape this renderer owns, then draws again from CustomMap's lists.
                if (updatetype == 3)
                {
                    foreach (Marker marker in pins)
                    {
                        marker.Remove();
                    }
                    pins.Clear();
                    foreach (Polygon polygon in polygons)
                    {
                        polygon.Remove();
                    }
                    polygons.Clear();
                    foreach (Polyline polyline in polylines)
                    {
                        polyline.Remove();
                    }
                    polylines.Clear();

                    // InsertPin decides marker style from the static state and from polygon_actual
                    // and polyline_actual, and the loops overwrite these. So they are saved here:
                    // state is restored after each element, and the two shapes at the end.
                    // pin_actual is left at the last pin or text visited.
                    CustomMap.State state = CustomMap.state;
                    CustomMap.clsPolygon polygon_actual = customMap.polygon_actual;
                    CustomMap.clsPolyline polyline_actual = customMap.polyline_actual;


                    foreach (CustomMap.clsPolygon poly in customMap.polygons)
                    {
                        customMap.polygon_actual = poly;
                        // A polygon is drawn either when its type is enabled in showtype,
                        // guid_actual is null and vorlage is false, or when its massn_guid equals
                        // guid_actual; && binds before ||.
                        if (customMap.showtype[poly.type] && customMap.guid_actual == null && poly.vorlage == false || customMap.guid_actual == poly.massn_guid)
                        {
                            PolygonOptions polygonOptions = new PolygonOptions();
                            foreach (Position position in poly.ShapeCoordinates)
                            {
                                // In PolygonPoint state with fromupdate true, InsertPin builds a
                                // clsPin with this polygon's guid, massn_guid and type, appends it
                                // to polygonpoints and draws a fixed black vertex marker.
                                CustomMap.state = CustomMap.State.PolygonPoint;
                                InsertPin("", position.Latitude, position.Longitude, false, true);
                                CustomMap.state = state;
                                polygonOptions.Add(new LatLng(position.Latitude, position.Longitude));
                            }
                            // Fill uses the type colour at alpha 128. Color channels run from 0 to
                            // 1 and are scaled to 0–255, so R 0.5 becomes 127. Drawn at z 100,
                            // below the z 200 previews.
                            polygonOptions.InvokeStrokeColor(Android.Graphics.Color.Argb(128, 0, 0, 0));
                            polygonOptions.InvokeStrokeWidth(5);
                            polygonOptions.Clickable(true);
                            polygonOptions.InvokeZIndex(100);
                            Color color = customMap.GetColor(poly.type);

                            polygonOptions.InvokeFillColor(Android.Graphics.Color.Argb(128, (int)(color.R * 255), (int)(color.G * 255), (int)(color.B * 255)));
                            Polygon genPolygon = NativeMap.AddPolygon(polygonOptions);
                            // The Tag ties the native shape to its clsPolygon; click handlers,
                            // Sync methods and deletions all find shapes by this guid.
                            genPolygon.Tag = customMap.polygon_actual.guid;
                            polygons.Add(genPolygon);


                            // Puts the polygon's label, if it has text, at the mean of its
                            // vertices.
                            AddBeschreibungPolygon(customMap.polygon_actual);
                        }
                    }

                    foreach (CustomMap.clsPolyline pol in customMap.polylines)
                    {
                        customMap.polyline_actual = pol;
                        // Same visibility rule as for polygons. A polyline's vertex markers are
                        // created through InsertPin in PolylinePoint state.
                        if (customMap.showtype[pol.type] && customMap.guid_actual == null && pol.vorlage == false || customMap.guid_actual == pol.massn_guid)
                        {
                            PolylineOptions polylineOptions = new PolylineOptions();
                            foreach (Position position in pol.ShapeCoordinates)
                            {
                                CustomMap.state = CustomMap.State.PolylinePoint;
                                InsertPin("", position.Latitude, position.Longitude, false, true);
                                CustomMap.state = state;
                                polylineOptions.Add(new LatLng(position.Latitude, position.Longitude));
                            }
                            // Polylines are drawn in semi-transparent black whatever their type.
                            polylineOptions.InvokeColor(Android.Graphics.Color.Argb(128, 0, 0, 0));
                            polylineOptions.InvokeWidth(5);
                            polylineOptions.Clickable(true);
                            polylineOptions.InvokeZIndex(100);
                            Color color = customMap.GetColor(pol.type);
                            Polyline genPolyline = NativeMap.AddPolyline(polylineOptions);
                            genPolyline.Tag = customMap.polyline_actual.guid;
                            polylines.Add(genPolyline);

                            AddBeschreibungPolyline(customMap.polyline_actual);
                        }
                    }

                    // InsertPin takes a pin's icon, tooltip and text from customMap's fotoPin,
                    // symbolPin, textPin and tooltipPin. So those are swapped for this pin's own
                    // values and put back afterwards. An empty tooltip is given to photo pins so
                    // their marker gets a Title.
                    foreach (CustomMap.clsPin pin in customMap.pins)
                    {
                        customMap.pin_actual = pin;
                        if (customMap.showtype[pin.type] && (customMap.guid_actual == null && pin.vorlage == false) || customMap.guid_actual == pin.massn_guid)
                        {
                            CustomMap.state = CustomMap.State.Pin;
                            var save_foto_pin = customMap.fotoPin;
                            var save_symbol_pin = customMap.symbolPin;
                            var save_text_pin = customMap.textPin;
                            var save_tooltip = customMap.tooltipPin;

                            customMap.fotoPin = customMap.pin_actual.foto;
                            customMap.symbolPin = customMap.pin_actual.symbol;
                            customMap.textPin = customMap.pin_actual.beschreibung;
                            customMap.tooltipPin = customMap.pin_actual.tooltip;
                            if (customMap.tooltipPin == null && customMap.fotoPin != null)
                                customMap.tooltipPin = "";



                            // With fromupdate true, InsertPin reuses pin_actual and does not add
                            // it to customMap.pins a second time.
                            InsertPin("", pin.position.Latitude, pin.position.Longitude, false, true);
                            CustomMap.state = state;
                            // The label for a pin is drawn at the pin's own position rather than
                            // at a vertex mean.
                            AddBeschreibungPin(customMap.pin_actual);
                            customMap.fotoPin = save_foto_pin;
                            customMap.symbolPin = save_symbol_pin;
                            customMap.textPin = save_text_pin;
                            customMap.tooltipPin = save_tooltip;
                        }
                    }

                    // Texts are drawn as bitmaps of their own beschreibung, passed as the text
                    // argument; only textPin and tooltipPin need saving here.
                    foreach (CustomMap.clsPin pin in customMap.texts)
                    {
                        customMap.pin_actual = pin;
                        if (customMap.showtype[pin.type] && customMap.guid_actual == null && pin.vorlage == false || customMap.guid_actual == pin.massn_guid)
                        {
                            CustomMap.state = CustomMap.State.Text;

                            var save_text_pin = customMap.textPin;
                            var save_tooltip = customMap.tooltipPin;

                            customMap.textPin = customMap.pin_actual.beschreibung;
                            customMap.tooltipPin = customMap.pin_actual.tooltip;

                            InsertPin(pin.beschreibung, pin.position.Latitude, pin.position.Longitude, false, true);
                            CustomMap.state = state;
                            customMap.textPin = save_text_pin;
                            customMap.tooltipPin = save_tooltip;
                        }
                    }
                    // Puts back the shapes that were current before the rebuild so an edit in
                    // progress keeps its target.
                    customMap.polygon_actual = polygon_actual;
                    customMap.polyline_actual = polyline_actual;
                }
            }
        }

        /// <summary>
        /// Runs on drag start, every drag step and drag end. If the marker belongs to a drawn
        /// polygon or polyline, the model and native shape are rebuilt from the marker positions.
        /// In a point-placing state the preview is redrawn. Each break leaves only its own loop.
        /// </summary>
        void DrawDraggableElement(Marker marker)
        {
            foreach (CustomMap.clsPin pin in customMap.polygonpoints)
            {
                if (pin.guid == (string)marker.Tag)
                {
                    SyncPolygonPins((string)marker.Tag);
                    App.mainPage.RefreshInfo();
                    break;
                }
            }
            foreach (CustomMap.clsPin pin in customMap.polylinepoints)
            {
                if (pin.guid == (string)marker.Tag)
                {
                    SyncPolylinePins((string)marker.Tag);
                    App.mainPage.RefreshInfo();
                    break;
                }
            }
            if (CustomMap.state == CustomMap.State.PolygonPoint)
            {
                TempPolygon();
            }
            if (CustomMap.state == CustomMap.State.PolylinePoint)
            {
                TempPolyline();
            }
        }

        /// <summary>
        /// Drag start, drag and drag end all run the same update, so the shape follows the finger
        /// and holds the final spot when released.
        /// </summary>
        private void NativeMap_MarkerDragStart(object sender, GoogleMap.MarkerDragStartEventArgs e)
        {
            DrawDraggableElement(e.Marker);

        }

        private void NativeMap_MarkerDragEnd(object sender, GoogleMap.MarkerDragEndEventArgs e)
        {
            DrawDraggableElement(e.Marker);
        }

        private void NativeMap_MarkerDrag(object sender, GoogleMap.MarkerDragEventArgs e)
        {
            DrawDraggableElement(e.Marker);
        }

        /// <summary>
        /// In view mode (guid_actual null, Messen false), the first tap on a polygon with a tooltip
        /// opens the info window of its first vertex marker and remembers it. A tap on the same
        /// polygon again, or on one without a tooltip, opens EditPage. In edit mode, a tap in Clear
        /// state with nothing selected selects the polygon for moving.
        /// </summary>
        private async void NativeMap_PolygonClick(object sender, GoogleMap.PolygonClickEventArgs e)
        {
            if (customMap.guid_actual == null)
            {
                foreach (CustomMap.clsPolygon polygon in customMap.polygons)
                {
                    if (polygon.guid == (string)e.Polygon.Tag && customMap.Messen == false)
                    {
                        if (polygon.tooltip != null)
                        {
                            if (selectedPin == null || (string)e.Polygon.Tag != (string)selectedPin.Tag)
                            {
                                foreach (Marker pin in pins)
                                {
                                    if ((string)pin.Tag == (string)e.Polygon.Tag)
                                    {
                                        selectedPin = pin;
                                        pin.ShowInfoWindow();
                                        return;
                                    }
                                }
                            }
                        }
                        await OpenMassnahme(polygon.type, polygon.massn_guid);
                        return;
                    }
                }
                // No match, or Messen set, ends the tap with no effect.
                return;
            }
            if (CustomMap.state == CustomMap.State.Clear)
            {
                if (selectedPolygon == null)
                {
                    selectedPolygon = e.Polygon;
                    foreach (CustomMap.clsPolygon polygon in customMap.polygons)
                    {
                        if ((string)selectedPolygon.Tag == polygon.guid)
                        {
                            customMap.polygon_actual = polygon;
                        }
                    }
                    // Makes every vertex marker draggable and averages their positions; (0,0),
                    // (0,2) and (2,0) give (0.667, 0.667).
                    Double latmarker = 0;
                    Double lonmarker = 0;
                    int j = 0;
                    foreach (Marker marker in pins)
                    {
                        if ((string)marker.Tag == (string)selectedPolygon.Tag)
                        {
                            marker.Draggable = true;
                            latmarker = latmarker + marker.Position.Latitude;
                            lonmarker = lonmarker + marker.Position.Longitude;
                            j++;
                        }
                    }
                    selectedPolygonLatitude = latmarker / j;
                    selectedPolygonLongitude = lonmarker / j;

                    // An opaque red fill marks the selection until PolygonReady or
                    // DeletePolygonCancel sets the type colour again.
                    selectedPolygon.FillColor = Android.Graphics.Color.Argb(255, 255, 0, 0);
                    CustomMap.state = CustomMap.State.PolygonMove;
                    App.mainPage.RefreshButtons();
                    // Each Position is copied so later drags cannot change the snapshot used for
                    // undo.
                    tempPositions = new List<Position>();
                    foreach (Position position in customMap.polygon_actual.ShapeCoordinates)
                    {
                        tempPositions.Add(new Position(position.Latitude, position.Longitude));
                    }
                }
            }

        }

        /// <summary>
        /// Works like NativeMap_PolygonClick for lines. The mean is stored in the same
        /// selectedPolygon* fields, and selection is shown by a translucent red line colour.
        /// </summary>
        private async void NativeMap_PolylineClick(object sender, GoogleMap.PolylineClickEventArgs e)
        {
            if (customMap.guid_actual == null)
            {
                foreach (CustomMap.clsPolyline polyline in customMap.polylines)
                {

                    if (polyline.guid == (string)e.Polyline.Tag && customMap.Messen == false)
                    {
                        if (polyline.tooltip != null)
                        {
                            if (selectedPin == null || (string)e.Polyline.Tag != (string)selectedPin.Tag)
                            {
                                foreach (Marker pin in pins)
                                {

                                    if ((string)pin.Tag == (string)e.Polyline.Tag)
                                    {

                                        selectedPin = pin;
                                        pin.ShowInfoWindow();
                                        return;
                                    }
                                }
                            }
                        }
                        await OpenMassnahme(polyline.type, polyline.massn_guid);
                        return;
                    }
                }
                return;
            }
            if (CustomMap.state == CustomMap.State.Clear)
            {
                if (selectedPolyline == null)
                {


                    selectedPolyline = e.Polyline;
                    foreach (CustomMap.clsPolyline polyline in customMap.polylines)
                    {
                        if (polyline.guid == (string)selectedPolyline.Tag)
                        {
                            customMap.polyline_actual = polyline;
                        }
                    }
                    Double latmarker = 0;
                    Double lonmarker = 0;
                    int j = 0;
                    foreach (Marker marker in pins)
                    {
                        if ((string)marker.Tag == (string)selectedPolyline.Tag)
                        {
                            marker.Draggable = true;
                            latmarker = latmarker + marker.Position.Latitude;
                            lonmarker = lonmarker + marker.Position.Longitude;
                            j++;
                        }
                    }
                    selectedPolygonLatitude = latmarker / j;
                    selectedPolygonLongitude = lonmarker / j;

                    selectedPolyline.Color = Android.Graphics.Color.Argb(102, 255, 0, 0);
                    CustomMap.state = CustomMap.State.PolylineMove;
                    App.mainPage.RefreshButtons();
                    tempPositions = new List<Position>();
                    foreach (Position position in customMap.polyline_actual.ShapeCoordinates)
                    {
                        tempPositions.Add(new Position(position.Latitude, position.Longitude));
                    }
                }
            }
        }

        /// <summary>
        /// Centres the camera on the mean of the native polygon's points for polygon_actual; the
        /// camera does not move if no drawn polygon has that guid.
        /// </summary>
        public void CustomMap_SelectPolygon(object sender, EventArgs e)
        {
            foreach (Polygon poly in polygons)
            {
                if ((string)poly.Tag == customMap.polygon_actual.guid)
                {
                    Double lat = 0;
                    Double lon = 0;
                    int count = 0;
                    foreach (LatLng position in poly.Points)
                    {
                        lat = lat + position.Latitude;
                        lon = lon + position.Longitude;
                        count++;
                    }
                    this.selectedPolygonLatitude = lat / count;
                    this.selectedPolygonLongitude = lon / count;
                    NativeMap.MoveCamera(CameraUpdateFactory.NewLatLng(new LatLng(this.selectedPolygonLatitude, this.selectedPolygonLongitude)));
                }
            }
        }
        /// <summary>
        /// Same as CustomMap_SelectPolygon for polyline_actual.
        /// </summary>
        public void CustomMap_SelectPolyline(object sender, EventArgs e)
        {
            foreach (Polyline poly in polylines)
            {
                if ((string)poly.Tag == customMap.polyline_actual.guid)
                {
                    Double lat = 0;
                    Double lon = 0;
                    int count = 0;
                    foreach (LatLng position in poly.Points)
                    {
                        lat = lat + position.Latitude;
                        lon = lon + position.Longitude;
                        count++;
                    }
                    this.selectedPolygonLatitude = lat / count;
                    this.selectedPolygonLongitude = lon / count;
                    NativeMap.MoveCamera(CameraUpdateFactory.NewLatLng(new LatLng(this.selectedPolygonLatitude, this.selectedPolygonLongitude)));
                }
            }
        }

        /// <summary>
        /// Resets bVorlagen and strMarker on App.auswahlPage, then pushes an EditPage for the
        /// element's type and massn_guid onto the detail stack. The main page must be a FlyoutPage.
        /// </summary>
        private async Task OpenMassnahme(int type, string guid)
        {
            App.auswahlPage.bVorlagen = false;
            App.auswahlPage.strMarker = "0";

            FlyoutPage flyoutPageLoc = Xamarin.Forms.Application.Current.MainPage as FlyoutPage;
            await flyoutPageLoc.Detail.Navigation.PushAsync(new EditPage(type, guid, false));
        }

        /// <summary>
        /// A tap on the info window is handled as a marker tap. The window is already open at that
        /// point, so the view-mode path goes straight to opening the element.
        /// </summary>
        private void NativeMap_InfoWindowClick(object sender, GoogleMap.InfoWindowClickEventArgs e)
        {
            NativeMap_MarkerClick(sender, new GoogleMap.MarkerClickEventArgs(false, e.Marker));
        }

        /// <summary>
        /// In view mode, the first tap on a titled marker shows its info window. A later tap, or
        /// any tap on an untitled marker, hides it and opens the owning element; pins, texts,
        /// polygon vertices, polyline vertices and labels are tried in that order. In edit mode, a
        /// tap in Clear state selects the marker for moving instead.
        /// </summary>
        private async void NativeMap_MarkerClick(object sender, GoogleMap.MarkerClickEventArgs e)
        {
            if (customMap.guid_actual == null)
            {
                if (e.Marker.Title != null && !e.Marker.IsInfoWindowShown)
                {
                    e.Marker.ShowInfoWindow();

                }
                else
                {
                    e.Marker.HideInfoWindow();
                    await Task.Delay(100);
                    selectedPin = e.Marker;
                    if (GetPinType() == PinType.PIN)
                    {
                        foreach (CustomMap.clsPin pin in customMap.pins)
                        {
                            if (pin.guid == (string)selectedPin.Tag)
                            {
                                await OpenMassnahme(pin.type, pin.massn_guid);
                                return;
                            }
                        }

                    }
                    if (GetPinType() == PinType.TEXT)
                    {
                        foreach (CustomMap.clsPin pin in customMap.texts)
                        {
                            if (pin.guid == (string)selectedPin.Tag)
                            {
                                await OpenMassnahme(pin.type, pin.massn_guid);
                                return;
                            }
                        }

                    }
                    if (GetPinType() == PinType.POLYGONPOINT)
                    {
                        if (customMap.Messen == false)
                        {
                            foreach (CustomMap.clsPin pin in customMap.polygonpoints)
                            {
                                if (pin.guid == (string)selectedPin.Tag)
                                {
                                    await OpenMassnahme(pin.type, pin.massn_guid);
                                    return;
                                }
                            }
                        }
                    }
                    if (GetPinType() == PinType.POLYLINEPOINT)
                    {
                        if (customMap.Messen == false)
                        {
                            foreach (CustomMap.clsPin pin in customMap.polylinepoints)
                            {
                                if (pin.guid == (string)selectedPin.Tag)
                                {
                                    await OpenMassnahme(pin.type, pin.massn_guid);
                                    return;
                                }
                            }
                        }
                    }
                    // A label's Snippet holds its owner's guid. If the owner is a pin whose marker
                    // has a Title, that info window opens instead of EditPage. Labels of polygons
                    // are matched through polygonpoints.
                    if (GetPinType() == PinType.BESCHREIBUNG)
                    {

                        foreach (CustomMap.clsPin pin in customMap.pins)
                        {
                            if (pin.guid == selectedPin.Snippet)
                            {
                                foreach (Marker mark in pins)
                                {

                                    if (pin.guid == (string)mark.Tag && mark.Title != null)
                                    {
                                        selectedPin = null;
                                        mark.ShowInfoWindow();
                                        return;
                                    }
                                }
                                await OpenMassnahme(pin.type, pin.massn_guid);
                                return;
                            }

                        }

                        if (customMap.Messen == false)
                        {
                            foreach (CustomMap.clsPin pin in customMap.polygonpoints)
                            {
                                if (pin.guid == selectedPin.Snippet)
                                {
                                    await OpenMassnahme(pin.type, pin.massn_guid);
                                    return;
                                }
                            }
                        }
                    }
                }
                return;
            }
            // Edit mode works only in Clear state: as in view mode, the first tap shows a title.
            // After that, a tap with nothing selected picks the marker and sets pin_actual.
            if (CustomMap.state == CustomMap.State.Clear)
            {
                if (e.Marker.Title != null && !e.Marker.IsInfoWindowShown)
                {
                    e.Marker.ShowInfoWindow();

                }
                else
                {
                    if (selectedPin == null)
                    {
                        e.Marker.HideInfoWindow();
                        await Task.Delay(100);
                        selectedPin = e.Marker;
                        foreach (CustomMap.clsPin pin in customMap.pins)
                        {
                            if (pin.guid == (string)selectedPin.Tag)
                            {
                                // Find here returns the same object the loop already holds, so
                                // pin_actual becomes the matching clsPin.
                                CustomMap.clsPin mypin = customMap.pins.Find(
                                delegate (CustomMap.clsPin p)
                                {
                                    return p == pin;
                                }
                                );
                                customMap.pin_actual = mypin;
                            }
                        }

                        foreach (CustomMap.clsPin pin in customMap.texts)
                        {
                            if (pin.guid == (string)selectedPin.Tag)
                            {
                                CustomMap.clsPin mypin = customMap.texts.Find(
                                delegate (CustomMap.clsPin p)
                                {
                                    return p == pin;
                                }
                                );
                                customMap.pin_actual = mypin;
                            }
                        }

                        // A tap on a label is passed to its owner marker. A titled owner just
                        // shows its info window. An untitled owner becomes selectedPin and
                        // pin_actual, so the checks below act on it. With no owner, the label
                        // stays selected and the last else clears it.
                        if (GetPinType() == PinType.BESCHREIBUNG)
                        {
                            foreach (Marker mark in pins)
                            {
                                if ((string)mark.Tag == selectedPin.Snippet)
                                {
                                    if (mark.Title != null)
                                    {
                                        selectedPin = null;
                                        mark.ShowInfoWindow();
                                        return;
                                    }
                                    else
                                    {
                                        selectedPin = mark;
                                        foreach (CustomMap.clsPin pin in customMap.pins)
                                        {
                                            if (pin.guid == (string)selectedPin.Tag)
                                            {
                                                CustomMap.clsPin mypin = customMap.pins.Find(
                                                    delegate (CustomMap.clsPin p)
                                                    {
                                                        return p == pin;
                                                    }
                                                    );
                                                customMap.pin_actual = mypin;
                                            }
                                        }
                                        break;
                                    }
                                }
                            }

                        }

                        // Starts a move of the pin: the marker becomes draggable until MovePinOk
                        // or MovePinCancel.
                        if (GetPinType() == PinType.PIN)
                        {
                            if (customMap.pin_actual.symbol == null && customMap.pin_actual.foto == null)
                            {
                                selectedPin.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.pushpin));
                            }
                            CustomMap.state = CustomMap.State.PinMove;
                            selectedPin.Draggable = true;
                            App.mainPage.RefreshButtons();
                        }
                        else if (GetPinType() == PinType.TEXT)
                        {
                            // Redraws the text with a red background to mark it, then allows
                            // dragging in TextMove.
                            selectedPin.SetIcon(CreatePureTextIcon((customMap.texts.Find(delegate (CustomMap.clsPin pin) { return pin.guid == (string)selectedPin.Tag; })).beschreibung, true));
                            CustomMap.state = CustomMap.State.TextMove;
                            selectedPin.Draggable = true;
                            App.mainPage.RefreshButtons();
                        }
                        else if (GetPinType() == PinType.POLYGONPOINT)
                        {
                            // A vertex tap selects its whole shape by forwarding to the polygon
                            // handler. selectedPin is cleared because shape selection is held in
                            // selectedPolygon.
                            foreach (Polygon polygon in polygons)
                            {
                                if ((string)polygon.Tag == (string)selectedPin.Tag)
                                {
                                    NativeMap_PolygonClick(sender, new GoogleMap.PolygonClickEventArgs(polygon));
                                    selectedPin = null;
                                    return;
                                }
                            }

                        }
                        else if (GetPinType() == PinType.POLYLINEPOINT)
                        {
                            foreach (Polyline polyline in polylines)
                            {
                                if ((string)polyline.Tag == (string)selectedPin.Tag)
                                {
                                    NativeMap_PolylineClick(sender, new GoogleMap.PolylineClickEventArgs(polyline));
                                    selectedPin = null;
                                    return;
                                }
                            }

                        }
                        else
                        {
                            selectedPin = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Classifies selectedPin by looking for its Tag among polygonpoints, polylinepoints and
        /// texts, in that order. Vertices share their shape's guid, so any vertex matches. A null
        /// Tag, which only label markers have, means BESCHREIBUNG; anything else is a PIN.
        /// </summary>
        private PinType GetPinType()
        {


            foreach (CustomMap.clsPin pin in customMap.polygonpoints)
            {
                if (pin.guid == (string)selectedPin.Tag)
                {
                    return PinType.POLYGONPOINT;
                }
            }

            foreach (CustomMap.clsPin pin in customMap.polylinepoints)
            {
                if (pin.guid == (string)selectedPin.Tag)
                {
                    return PinType.POLYLINEPOINT;
                }
            }

            foreach (CustomMap.clsPin pin in customMap.texts)
            {
                if (pin.guid == (string)selectedPin.Tag)
                {
                    return PinType.TEXT;
                }
            }

            if (selectedPin.Tag == null)
            {
                return PinType.BESCHREIBUNG;
            }
            return PinType.PIN;
        }

        /// <summary>
        /// Unless fromkml is true, first updates the model for the current state; then it always
        /// adds a native marker styled by that state, tagged with pin_actual.guid. fromupdate means
        /// an existing object is being redrawn. In that case Pin and Text reuse pin_actual and are
        /// not added to their lists again. Vertex states always create and append a new clsPin.
        /// </summary>
        void InsertPin(string text, double lat, double lon, bool fromkml, bool fromupdate)
        {
            if (fromkml == false)
            {
                if (CustomMap.state == CustomMap.State.Pin)
                {
                    if (fromupdate == false)
                    {
                        // A new pin belongs to the element being edited, guid_actual.
                        customMap.pin_actual = new CustomMap.clsPin();
                        customMap.pin_actual.massn_guid = customMap.guid_actual;
                    }
                    // Only non-null values from customMap overwrite the pin, so a redraw keeps the
                    // pin's own fields where customMap has none.
                    if (customMap.fotoPin != null)
                    {
                        customMap.pin_actual.foto = customMap.fotoPin;
                    }
                    if (customMap.symbolPin != null)
                    {
                        customMap.pin_actual.symbol = customMap.symbolPin;
                    }
                    if (customMap.tooltipPin != null)
                    {
                        customMap.pin_actual.tooltip = customMap.tooltipPin;
                    }
                    if (customMap.textPin != null)
                    {
                        customMap.pin_actual.beschreibung = customMap.textPin;
                    }
                    customMap.pin_actual.istext = false;
                }
                // A vertex takes its shape's guid, so one guid links the shape, its vertices and
                // its markers.
                if (CustomMap.state == CustomMap.State.PolygonPoint)
                {
                    customMap.pin_actual = new CustomMap.clsPin();
                    customMap.pin_actual.massn_guid = customMap.polygon_actual.massn_guid;
                    customMap.pin_actual.guid = customMap.polygon_actual.guid;
                    customMap.pin_actual.type = customMap.polygon_actual.type;
                }
                if (CustomMap.state == CustomMap.State.PolylinePoint)
                {
                    customMap.pin_actual = new CustomMap.clsPin();
                    customMap.pin_actual.massn_guid = customMap.polyline_actual.massn_guid;
                    customMap.pin_actual.guid = customMap.polyline_actual.guid;
                    customMap.pin_actual.type = customMap.polyline_actual.type;
                }
                if (CustomMap.state == CustomMap.State.Text)
                {
                    if (fromupdate == false)
                    {
                        customMap.pin_actual = new CustomMap.clsPin();
                        customMap.pin_actual.massn_guid = customMap.guid_actual;
                    }
                    customMap.pin_actual.beschreibung = text;
                    if (customMap.tooltipPin != null)
                    {
                        customMap.pin_actual.tooltip = customMap.tooltipPin;
                    }
                    customMap.pin_actual.istext = true;
                }
                // Every state sets the position; Pin and Text outside a redraw then join their
                // lists, and vertices join theirs always.
                customMap.pin_actual.position = new Position(lat, lon);

                if ((CustomMap.state == CustomMap.State.Pin && fromupdate == false))
                {
                    customMap.pins.Add(customMap.pin_actual);
                }
                if (CustomMap.state == CustomMap.State.PolygonPoint)
                {
                    customMap.polygonpoints.Add(customMap.pin_actual);
                }
                if (CustomMap.state == CustomMap.State.PolylinePoint)
                {
                    customMap.polylinepoints.Add(customMap.pin_actual);
                }
                if (CustomMap.state == CustomMap.State.Text && fromupdate == false)
                {
                    customMap.texts.Add(customMap.pin_actual);
                }
            }
            MarkerOptions markerOptions = new MarkerOptions();
            markerOptions.SetPosition(new LatLng(lat, lon));
            markerOptions.Draggable(true);
            markerOptions.InvokeZIndex(100);

            // symbolPin must name a field of Resource.Drawable, which is read by reflection to get
            // the icon id. Photo pins without a symbol get pushpin_pic2, and all others get
            // pushpin.
            if (CustomMap.state == CustomMap.State.Pin)
            {
                if (customMap.symbolPin != null)
                {
                    int resourceId = (int)typeof(Resource.Drawable).GetField(customMap.symbolPin).GetValue(null);
                    markerOptions.SetIcon(BitmapDescriptorFactory.FromResource(resourceId));
                }
                else
                {
                    if (customMap.fotoPin != null)
                    {
                        markerOptions.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.pushpin_pic2));
                    }
                    else
                    {
                        markerOptions.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.pushpin));
                    }
                }

                // This writes to customMap.tooltipPin; the redraw loop restores the saved value
                // afterwards.
                if (customMap.tooltipPin == null && customMap.fotoPin != null)
                {
                    customMap.tooltipPin = "";
                }

                if (customMap.tooltipPin != null)
                {
                    markerOptions.SetTitle(customMap.tooltipPin);
                }

                // Pins are fixed until selected and anchored bottom-centre, so the icon's tip sits
                // on the point.
                markerOptions.Draggable(false);
                markerOptions.Anchor(0.5f, 1);
            }
            if (CustomMap.state == CustomMap.State.PolygonPoint)
            {
                // Redrawn vertices are black and fixed. New ones are red and draggable, and the
                // preview is redrawn to include them. Vertex markers are centred on the point.
                if (fromupdate)
                {
                    markerOptions.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.marker_black));
                    markerOptions.Draggable(false);
                }
                else
                {
                    markerOptions.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.marker_red));
                    markerOptions.Draggable(true);
                    TempPolygon();
                }
                // Every vertex carries the shape's tooltip, so any vertex can show the shape's
                // info window.
                if (customMap.polygon_actual.tooltip != null)
                {
                    markerOptions.SetTitle(customMap.polygon_actual.tooltip);
                }
                markerOptions.Anchor(0.5f, 0.5f);
            }
            if (CustomMap.state == CustomMap.State.PolylinePoint)
            {
                if (fromupdate)
                {
                    markerOptions.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.marker_black));
                    markerOptions.Draggable(false);
                }
                else
                {
                    markerOptions.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.marker_red));
                    markerOptions.Draggable(true);
                    TempPolyline();
                }

                if (customMap.polyline_actual.tooltip != null)
                {
                    markerOptions.SetTitle(customMap.polyline_actual.tooltip);
                }
                markerOptions.Anchor(0.5f, 0.5f);
            }
            if (CustomMap.state == CustomMap.State.Text)
            {

                // The text itself is the icon; it is centred and has a Title only when tooltipPin
                // is set.
                markerOptions.SetIcon(CreatePureTextIcon(text, false));
                if (customMap.tooltipPin != null)
                {
                    markerOptions.SetTitle(customMap.tooltipPin);
                }
                markerOptions.Draggable(false);
                markerOptions.Anchor(0.5f, 0.5f);
            }

            Marker genmarker = NativeMap.AddMarker(markerOptions);
            // For vertex states this is the shape's guid, which the shape handlers match against.
            genmarker.Tag = customMap.pin_actual.guid;
            pins.Add(genmarker);

        }

        /// <summary>
        /// Replaces the preview with one built from polygon_actual once it has at least 3 points;
        /// with fewer, the old preview is removed and nothing new is drawn. It is not clickable, so
        /// taps reach the shapes and markers below.
        /// </summary>
        void TempPolygon()
        {
            if (editPolygon != null)
            {
                editPolygon.Remove();
            }
            if (customMap.polygon_actual.ShapeCoordinates.Count > 2)
            {
                PolygonOptions editPolygonOptions = new PolygonOptions();
                Color color = customMap.GetColor(customMap.polygon_actual.type);
                editPolygonOptions.InvokeFillColor(Android.Graphics.Color.Argb(128, (int)(color.R * 255), (int)(color.G * 255), (int)(color.B * 255)));
                editPolygonOptions.InvokeStrokeColor(Android.Graphics.Color.Argb(102, 0, 0, 0));
                editPolygonOptions.InvokeStrokeWidth(5);
                editPolygonOptions.Clickable(false);
                editPolygonOptions.InvokeZIndex(200);

                foreach (Position position in customMap.polygon_actual.ShapeCoordinates)
                {
                    editPolygonOptions.Points.Add(new LatLng(position.Latitude, position.Longitude));
                }
                editPolygon = NativeMap.AddPolygon(editPolygonOptions);
            }
        }

        /// <summary>
        /// Same as TempPolygon for polyline_actual, which needs at least 2 points.
        /// </summary>
        void TempPolyline()
        {
            if (editPolyline != null)
            {
                editPolyline.Remove();
            }
            if (customMap.polyline_actual.ShapeCoordinates.Count > 1)
            {
                PolylineOptions editPolylineOptions = new PolylineOptions();
                Color color = customMap.GetColor(customMap.polyline_actual.type);
                editPolylineOptions.InvokeColor(Android.Graphics.Color.Argb(102, 0, 0, 0));
                editPolylineOptions.InvokeWidth(5);
                editPolylineOptions.Clickable(false);
                editPolylineOptions.InvokeZIndex(200);

                foreach (Position position in customMap.polyline_actual.ShapeCoordinates)
                {
                    editPolylineOptions.Points.Add(new LatLng(position.Latitude, position.Longitude));
                }
                editPolyline = NativeMap.AddPolyline(editPolylineOptions);
            }
        }
        /// <summary>
        /// Draws text into a bitmap sized to fit it: 15 sp times display density, bold sans-serif,
        /// height 1.5 times the size. At density 2 the size is 30 px, the height 45 px and the
        /// baseline 10 px above the bottom. Android rejects a bitmap of zero width, so the text
        /// must not be empty. marked fills the background red.
        /// </summary>
        public BitmapDescriptor CreatePureTextIcon(string text, bool marked)
        {
            Paint textPaint = new Paint();
            float textSizeinSp = 15;
            float textSize = textSizeinSp * Android.App.Application.Context.Resources.DisplayMetrics.Density;
            textPaint.TextSize = textSize;
            textPaint.SetTypeface(Typeface.Create(Typeface.SansSerif, TypefaceStyle.Bold));
            float textWidth = textPaint.MeasureText(text);
            float textHeight = textPaint.TextSize * 1.5f;
            int width = (int)textWidth;
            int height = (int)textHeight;
            Android.Graphics.Bitmap bitmap = Android.Graphics.Bitmap.CreateBitmap(width, height, Android.Graphics.Bitmap.Config.Argb8888);
            Canvas canvas = new Canvas(bitmap);
            canvas.Translate(0, height);
            if (marked)
                canvas.DrawColor(Android.Graphics.Color.Red);
            canvas.DrawText(text, 0, -1f * textSize / 3f, textPaint);
            return BitmapDescriptorFactory.FromBitmap(bitmap);
        }
        /// <summary>
        /// Sends customMap.actual_position through the normal tap path, so placing at a given
        /// coordinate works like a tap there.
        /// </summary>
        public void CustomMap_MapClick(object sender, EventArgs e)
        {
            NativeMap_MapClick(sender, new GoogleMap.MapClickEventArgs(new LatLng(customMap.actual_position.Latitude, customMap.actual_position.Longitude)));
        }
        /// <summary>
        /// What a tap does depends on the state. Pin and Text insert one element, record it through
        /// InsertXmlElement and return to Clear. Polygon and polyline states add a vertex and stay
        /// in that state until PolygonReady or a cancel. Any other state ignores the tap.
        /// </summary>
        private void NativeMap_MapClick(object sender, GoogleMap.MapClickEventArgs e)
        {
            if (CustomMap.state == CustomMap.State.Pin)
            {
                InsertPin("", e.Point.Latitude, e.Point.Longitude, false, false);
                // A pin gets its label right away; texts need none.
                AddBeschreibungPin(customMap.pin_actual);
                App.mainPage.InsertXmlElement();
                CustomMap.state = CustomMap.State.Clear;
                App.mainPage.RefreshButtons();
                return;
            }
            if (CustomMap.state == CustomMap.State.Text)
            {
                InsertPin(customMap.textPin, e.Point.Latitude, e.Point.Longitude, false, false);
                App.mainPage.InsertXmlElement();
                CustomMap.state = CustomMap.State.Clear;
                App.mainPage.RefreshButtons();
                return;
            }
            if (CustomMap.state == CustomMap.State.PolygonPoint)
            {
                // The coordinate is added before InsertPin because InsertPin redraws the preview
                // from ShapeCoordinates.
                customMap.polygon_actual.ShapeCoordinates.Add(new Position(e.Point.Latitude, e.Point.Longitude));
                InsertPin("", e.Point.Latitude, e.Point.Longitude, false, false);

                App.mainPage.RefreshInfo();
                return;
            }
            if (CustomMap.state == CustomMap.State.PolylinePoint)
            {
                customMap.polyline_actual.ShapeCoordinates.Add(new Position(e.Point.Latitude, e.Point.Longitude));
                InsertPin("", e.Point.Latitude, e.Point.Longitude, false, false);
                App.mainPage.RefreshInfo();
                return;
            }
        }

        /// <summary>
        /// Rebuilds a polygon's model from its markers. Its polygonpoints are dropped, then one is
        /// added per marker tagged with the guid, in `pins` order. ShapeCoordinates and the native
        /// polygon's points are rewritten to match. A polygon still being drawn is not in
        /// customMap.polygons, so polygon_actual is used instead.
        /// </summary>
        public void SyncPolygonPins(string guid)
        {
            customMap.polygonpoints.RemoveAll(
                       delegate (CustomMap.clsPin pin)
                       {
                           return pin.guid == guid;
                       }
                   );
            CustomMap.clsPolygon poly = null;
            foreach (CustomMap.clsPolygon polygon_ in customMap.polygons)
            {
                if (polygon_.guid == guid)
                {
                    poly = polygon_;
                }
            }
            if (poly == null)
            {
                poly = customMap.polygon_actual;
            }
            Polygon mypolygon = null;
            foreach (Polygon poly2 in polygons)
            {
                if ((string)poly2.Tag == guid)
                {
                    mypolygon = poly2;
                }
            }


            // Vertex order comes from the order of the markers in `pins`, which is the order they
            // were inserted.
            poly.ShapeCoordinates = new List<Position>();
            List<LatLng> points = new List<LatLng>();
            foreach (Marker mymarker in pins)
            {
                if ((string)mymarker.Tag == guid)
                {
                    customMap.polygonpoints.Add(new CustomMap.clsPin() { massn_guid = poly.massn_guid, guid = (string)mymarker.Tag, position = new Position(mymarker.Position.Latitude, mymarker.Position.Longitude) });
                    poly.ShapeCoordinates.Add(new Position(mymarker.Position.Latitude, mymarker.Position.Longitude));
                    points.Add(new LatLng(mymarker.Position.Latitude, mymarker.Position.Longitude));
                }
            }
            if (mypolygon != null)
            {
                mypolygon.Points = points;
            }

        }

        /// <summary>
        /// Same as SyncPolygonPins for polylines, falling back to polyline_actual.
        /// </summary>
        public void SyncPolylinePins(string guid)
        {
            customMap.polylinepoints.RemoveAll(
                       delegate (CustomMap.clsPin pin)
                       {
                           return pin.guid == guid;
                       }
                   );
            CustomMap.clsPolyline poly = null;
            foreach (CustomMap.clsPolyline polyline_ in customMap.polylines)
            {
                if (polyline_.guid == guid)
                {
                    poly = polyline_;
                }
            }
            if (poly == null)
            {
                poly = customMap.polyline_actual;
            }
            Polyline mypolyline = null;
            foreach (Polyline poly2 in polylines)
            {
                if ((string)poly2.Tag == guid)
                {
                    mypolyline = poly2;
                }
            }


            poly.ShapeCoordinates = new List<Position>();
            List<LatLng> points = new List<LatLng>();
            foreach (Marker mymarker in pins)
            {
                if ((string)mymarker.Tag == guid)
                {
                    customMap.polylinepoints.Add(new CustomMap.clsPin() { massn_guid = poly.massn_guid, guid = (string)mymarker.Tag, position = new Position(mymarker.Position.Latitude, mymarker.Position.Longitude) });
                    poly.ShapeCoordinates.Add(new Position(mymarker.Position.Latitude, mymarker.Position.Longitude));
                    points.Add(new LatLng(mymarker.Position.Latitude, mymarker.Position.Longitude));
                }
            }
            if (mypolyline != null)
            {
                mypolyline.Points = points;
            }
        }

        /// <summary>
        /// Deletes whatever is selected in the current Move state, then returns to Clear. Pins lose
        /// their label too; texts have none.
        /// </summary>
        public void CustomMap_DeleteElement(object sender, EventArgs e)
        {
            if (CustomMap.state == CustomMap.State.PinMove && selectedPin != null)
            {
                // The break leaves the loop right after the list changes, so enumeration never
                // continues over a modified list.
                foreach (Marker mark in pins)
                {
                    if (mark.Snippet == (string)selectedPin.Tag)
                    {
                        pins.Remove(mark);
                        mark.Remove();
                        break;
                    }
                }
                customMap.pins.RemoveAll(
                    delegate (CustomMap.clsPin pin)
                    {
                        return pin.guid == (string)selectedPin.Tag;
                    });
                pins.Remove(selectedPin);
                
                selectedPin.Remove();
                selectedPin = null;
                CustomMap.state = CustomMap.State.Clear;
                App.mainPage.RefreshButtons();
            }

            if (CustomMap.state == CustomMap.State.TextMove && selectedPin != null)
            {
                customMap.texts.RemoveAll(
                    delegate (CustomMap.clsPin pin)
                    {
                        return pin.guid == (string)selectedPin.Tag;
                    });
                pins.Remove(selectedPin);
                selectedPin.Remove();

                selectedPin = null;
                CustomMap.state = CustomMap.State.Clear;
                App.mainPage.RefreshButtons();
            }

            // Removes the polygon's model points and object, then its vertex markers (matched by
            // Tag) and its label (matched by Snippet).
            if (CustomMap.state == CustomMap.State.PolygonMove && selectedPolygon != null)
            {
                customMap.polygonpoints.RemoveAll(
                    delegate (CustomMap.clsPin pin)
                    {
                        return pin.guid == (string)selectedPolygon.Tag;
                    });
                customMap.polygons.RemoveAll(
                    delegate (CustomMap.clsPolygon polygon)
                    {
                        return polygon.guid == (string)selectedPolygon.Tag;
                    });

                // Walking from the end means removing an entry does not shift the entries still to
                // be visited.
                for (int i = pins.Count - 1; i >= 0; i--)
                {
                    if ((string)pins[i].Tag == (string)selectedPolygon.Tag)
                    {
                        pins[i].Remove();
                        pins.Remove(pins[i]);
                    }
                    else
                    {
                        if (pins[i].Snippet == (string)selectedPolygon.Tag)
                        {
                            pins[i].Remove();
                            pins.Remove(pins[i]);
                        }
                    }
                }
                polygons.Remove(selectedPolygon);
                selectedPolygon.Remove();
                selectedPolygon = null;
                CustomMap.state = CustomMap.State.Clear;
                App.mainPage.RefreshButtons();
            }

            // Same removal for a selected polyline.
            if (CustomMap.state == CustomMap.State.PolylineMove && selectedPolyline != null)
            {
                customMap.polylinepoints.RemoveAll(
                    delegate (CustomMap.clsPin pin)
                    {
                        return pin.guid == (string)selectedPolyline.Tag;
                    });
                customMap.polylines.RemoveAll(
                    delegate (CustomMap.clsPolyline polyline)
                    {
                        return polyline.guid == (string)selectedPolyline.Tag;
                    });

                for (int i = pins.Count - 1; i >= 0; i--)
                {
                    if ((string)pins[i].Tag == (string)selectedPolyline.Tag)
                    {
                        pins[i].Remove();
                        pins.Remove(pins[i]);
                    }
                    else
                    {
                        if (pins[i].Snippet == (string)selectedPolyline.Tag)
                        {
                            pins[i].Remove();
                            pins.Remove(pins[i]);
                        }
                    }
                }
                polylines.Remove(selectedPolyline);
                selectedPolyline.Remove();
                selectedPolyline = null;
                CustomMap.state = CustomMap.State.Clear;
                App.mainPage.RefreshButtons();
            }
        }
        /// <summary>
        /// Replaces the polygon's label: the first marker whose Snippet is the guid is removed, and
        /// a new one is placed at the vertex mean if beschreibung is non-empty. Vertices (10,20)
        /// and (12,22) give (11,21).
        /// </summary>
        private void AddBeschreibungPolygon(CustomMap.clsPolygon polygon)
        {
            foreach (Marker mark in pins)
            {
                if (mark.Snippet == polygon.guid)
                {
                    pins.Remove(mark);
                    mark.Remove();
                    break;
                }
            }
            if (polygon.beschreibung != null && polygon.beschreibung != "")
            {
                Double lat = 0;
                Double lon = 0;
                foreach (Position position in polygon.ShapeCoordinates)
                {
                    lat = lat + position.Latitude;
                    lon = lon + position.Longitude;
                }
                lat = lat / polygon.ShapeCoordinates.Count;
                lon = lon / polygon.ShapeCoordinates.Count;
                AddBeschreibung(lat, lon, polygon.beschreibung, polygon.guid);
            }
        }

        /// <summary>
        /// Same as AddBeschreibungPolygon for polylines.
        /// </summary>
        private void AddBeschreibungPolyline(CustomMap.clsPolyline polyline)
        {
            foreach (Marker mark in pins)
            {
                if (mark.Snippet == polyline.guid)
                {
                    pins.Remove(mark);
                    mark.Remove();
                    break;
                }
            }
            if (polyline.beschreibung != null && polyline.beschreibung != "")
            {
                Double lat = 0;
                Double lon = 0;
                foreach (Position position in polyline.ShapeCoordinates)
                {
                    lat = lat + position.Latitude;
                    lon = lon + position.Longitude;
                }
                lat = lat / polyline.ShapeCoordinates.Count;
                lon = lon / polyline.ShapeCoordinates.Count;
                AddBeschreibung(lat, lon, polyline.beschreibung, polyline.guid);
            }
        }


        /// <summary>
        /// Replaces a pin's label, placing it at the pin's own position.
        /// </summary>
        private void AddBeschreibungPin(CustomMap.clsPin custompin)
        {
            foreach (Marker mark in pins)
            {
                if (mark.Snippet == custompin.guid)
                {
                    pins.Remove(mark);
                    mark.Remove();
                    break;
                }
            }
            if (custompin.beschreibung != null && custompin.beschreibung != "")
            {
                AddBeschreibung(custompin.position.Latitude, custompin.position.Longitude, custompin.beschreibung, custompin.guid);
            }

        }
        /// <summary>
        /// Label markers get no Tag, only the owner guid as Snippet; GetPinType and the delete
        /// paths depend on that. They are fixed and anchored just above centre.
        /// </summary>
        private void AddBeschreibung(double lat, double lon, string beschreibung, string guid)
        {
            if (NativeMap != null)
            {
                MarkerOptions markerOptions = new MarkerOptions();
                markerOptions.SetPosition(new LatLng(lat, lon));
                markerOptions.Draggable(false);
                markerOptions.InvokeZIndex(100);
                markerOptions.SetIcon(CreatePureTextIcon(beschreibung, false));
                markerOptions.Anchor(0.5f, 0.4f);
                Marker genmarker = NativeMap.AddMarker(markerOptions);
                genmarker.Snippet = guid;

                pins.Add(genmarker);
            }
        }

        /// <summary>
        /// Finishes drawing or moving a shape. The preview is removed and the vertices become black
        /// and fixed. A new shape gets its final clickable native object tagged with its guid. A
        /// moved one gets its normal colour back and is deselected. Its label is then placed at the
        /// new vertex mean.
        /// </summary>
        public void CustomMap_PolygonReady(object sender, EventArgs e)
        {
            if (CustomMap.state == CustomMap.State.PolygonPoint || CustomMap.state == CustomMap.State.PolygonMove)
            {
                if (editPolygon != null)
                {
                    editPolygon.Remove();
                }
                foreach (Marker marker in pins)
                {
                    if ((string)marker.Tag == customMap.polygon_actual.guid)
                    {
                        marker.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.marker_black));
                        marker.Draggable = false;
                    }
                }
                if (CustomMap.state == CustomMap.State.PolygonPoint)
                {
                    PolygonOptions polygonOptions = new PolygonOptions();
                    Color color = customMap.GetColor(customMap.polygon_actual.type);
                    polygonOptions.InvokeFillColor(Android.Graphics.Color.Argb(128, (int)(color.R * 255), (int)(color.G * 255), (int)(color.B * 255)));
                    polygonOptions.InvokeStrokeColor(Android.Graphics.Color.Argb(102, 0, 0, 0));
                    polygonOptions.InvokeStrokeWidth(5);
                    polygonOptions.Clickable(true);
                    polygonOptions.InvokeZIndex(100);

                    foreach (Position position in customMap.polygon_actual.ShapeCoordinates)
                    {
                        polygonOptions.Points.Add(new LatLng(position.Latitude, position.Longitude));
                    }
                    Polygon genPolygon = NativeMap.AddPolygon(polygonOptions);
                    genPolygon.Tag = customMap.polygon_actual.guid;
                    polygons.Add(genPolygon);

                }
                else
                {
                    Color color = customMap.GetColor(customMap.polygon_actual.type);
                    selectedPolygon.FillColor = Android.Graphics.Color.Argb(128, (int)(color.R * 255), (int)(color.G * 255), (int)(color.B * 255));
                    selectedPolygon = null;
                }
                AddBeschreibungPolygon(customMap.polygon_actual);
            }

            // Same finishing steps for polylines; a new line is drawn in translucent black.
            if (CustomMap.state == CustomMap.State.PolylinePoint || CustomMap.state == CustomMap.State.PolylineMove)
            {
                if (editPolyline != null)
                {
                    editPolyline.Remove();
                }
                foreach (Marker marker in pins)
                {
                    if ((string)marker.Tag == customMap.polyline_actual.guid)
                    {
                        marker.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.marker_black));
                        marker.Draggable = false;
                    }
                }
                if (CustomMap.state == CustomMap.State.PolylinePoint)
                {
                    PolylineOptions polylineOptions = new PolylineOptions();

                    polylineOptions.InvokeColor(Android.Graphics.Color.Argb(102, 0, 0, 0));
                    polylineOptions.Clickable(true);
                    polylineOptions.InvokeZIndex(100);

                    foreach (Position position in customMap.polyline_actual.ShapeCoordinates)
                    {
                        polylineOptions.Points.Add(new LatLng(position.Latitude, position.Longitude));
                    }
                    Polyline genPolyline = NativeMap.AddPolyline(polylineOptions);
                    genPolyline.Tag = customMap.polyline_actual.guid;

                    polylines.Add(genPolyline);

                }
                else
                {
                    selectedPolyline.Color = Android.Graphics.Color.Argb(102, 0, 0, 0);
                    selectedPolyline = null;
                }
                AddBeschreibungPolyline(customMap.polyline_actual);
            }
            CustomMap.state = CustomMap.State.Clear;
            App.mainPage.RefreshButtons();
        }

        /// <summary>
        /// Ends a move without keeping it. The icon loses its selection mark, and the marker goes
        /// back to pin_actual.position, which dragging does not change. With no selection it only
        /// resets the state.
        /// </summary>
        public void CustomMap_MovePinCancel(object sender, EventArgs e)
        {
            if (selectedPin != null)
            {
                // Plain pushpin icon only for pins with neither a picture nor a symbol.
                if (CustomMap.state == CustomMap.State.PinMove && !App.mainPage.IsPicture((string)selectedPin.Tag) && customMap.pin_actual.symbol == null)
                {
                    selectedPin.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.pushpin));
                }
                if (CustomMap.state == CustomMap.State.TextMove)
                {
                    selectedPin.SetIcon(CreatePureTextIcon((customMap.texts.Find(delegate (CustomMap.clsPin pin) { return pin.guid == (string)selectedPin.Tag; })).beschreibung, false));
                }
                selectedPin.Position = new LatLng(customMap.pin_actual.position.Latitude, customMap.pin_actual.position.Longitude);
                selectedPin.Draggable = false;
                selectedPin = null;
            }
            CustomMap.state = CustomMap.State.Clear;
            App.mainPage.RefreshButtons();
        }
        /// <summary>
        /// Keeps the move. The marker's position is written to pin_actual and the pin's label
        /// follows it. It expects a marker selected by a PinMove or TextMove tap.
        /// </summary>
        public void CustomMap_MovePinOk(object sender, EventArgs e)
        {
            if (CustomMap.state == CustomMap.State.PinMove && !App.mainPage.IsPicture((string)selectedPin.Tag) && customMap.pin_actual.symbol == null)
            {
                selectedPin.SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.pushpin));
            }
            if (CustomMap.state == CustomMap.State.TextMove)
            {
                selectedPin.SetIcon(CreatePureTextIcon((customMap.texts.Find(delegate (CustomMap.clsPin pin) { return pin.guid == (string)selectedPin.Tag; })).beschreibung, false));
            }
            customMap.pin_actual.position = new Position(selectedPin.Position.Latitude, selectedPin.Position.Longitude);
            selectedPin.Draggable = false;
            selectedPin = null;
            if (CustomMap.state != CustomMap.State.TextMove)
                AddBeschreibungPin(customMap.pin_actual);
            CustomMap.state = CustomMap.State.Clear;
            App.mainPage.RefreshButtons();

        }
        /// <summary>
        /// Takes back the last vertex placed: its model point, its coordinate and the newest marker
        /// with the shape's guid, then redraws the preview. The state stays, so drawing goes on.
        /// Example: 3 points become 2 and the preview disappears.
        /// </summary>
        public void CustomMap_InsertPinCancel(object sender, EventArgs e)
        {
            if (CustomMap.state == CustomMap.State.PolygonPoint && customMap.polygon_actual.ShapeCoordinates.Count > 0)
            {
                CustomMap.clsPin pin = customMap.polygonpoints[customMap.polygonpoints.Count - 1];
                for (int i = pins.Count - 1; i >= 0; i--)
                {
                    if ((string)pins[i].Tag == pin.guid)
                    {
                        pins[i].Remove();
                        pins.Remove(pins[i]);
                        break;
                    }
                }
                customMap.polygonpoints.RemoveAt(customMap.polygonpoints.Count - 1);
                customMap.polygon_actual.ShapeCoordinates.RemoveAt(customMap.polygon_actual.ShapeCoordinates.Count - 1);
                TempPolygon();
            }
            if (CustomMap.state == CustomMap.State.PolylinePoint && customMap.polyline_actual.ShapeCoordinates.Count > 0)
            {
                CustomMap.clsPin pin = customMap.polylinepoints[customMap.polylinepoints.Count - 1];
                for (int i = pins.Count - 1; i >= 0; i--)
                {
                    if ((string)pins[i].Tag == pin.guid)
                    {
                        pins[i].Remove();
                        pins.Remove(pins[i]);
                        break;
                    }
                }
                customMap.polylinepoints.RemoveAt(customMap.polylinepoints.Count - 1);
                customMap.polyline_actual.ShapeCoordinates.RemoveAt(customMap.polyline_actual.ShapeCoordinates.Count - 1);
                TempPolyline();
            }
        }
        /// <summary>
        /// Undoes a move. Each snapshot position i is written to coordinate i, to the i-th vertex
        /// marker and to the i-th polygonpoint with the shape's guid. This relies on those lists
        /// being in coordinate order, as the Sync methods keep them.
        /// </summary>
        public void CustomMap_DeletePolygonCancel(object sender, EventArgs e)
        {
            if (CustomMap.state == CustomMap.State.PolygonMove)
            {
                if (selectedPolygon != null)
                {
                    Color color = customMap.GetColor(customMap.polygon_actual.type);
                    selectedPolygon.FillColor = Android.Graphics.Color.Argb(128, (int)(color.R * 255), (int)(color.G * 255), (int)(color.B * 255));

                    List<LatLng> positions = new List<LatLng>();


                    for (int i = 0; i < tempPositions.Count; i++)
                    {

                        customMap.polygon_actual.ShapeCoordinates[i] = new Position(tempPositions[i].Latitude, tempPositions[i].Longitude);
                        positions.Add(new LatLng(tempPositions[i].Latitude, tempPositions[i].Longitude));
                        int j = 0;
                        foreach (Marker marker in pins)
                        {
                            if ((string)marker.Tag == (string)selectedPolygon.Tag)
                            {
                                if (j == i)
                                {
                                    marker.Draggable = false;
                                    marker.Position = new LatLng(tempPositions[i].Latitude, tempPositions[i].Longitude);

                                }
                                j++;
                            }
                        }

                        j = 0;
                        foreach (CustomMap.clsPin pin in customMap.polygonpoints)
                        {
                            if (pin.guid == (string)selectedPolygon.Tag)
                            {
                                if (j == i)
                                {
                                    pin.position = new Position(tempPositions[i].Latitude, tempPositions[i].Longitude);

                                }
                                j++;
                            }
                        }
                    }
                    selectedPolygon.Points = positions;
                }

                selectedPolygon = null;
            }

            // Same undo for a moved polyline, which gets its normal translucent black colour back.
            if (CustomMap.state == CustomMap.State.PolylineMove)
            {
                if (selectedPolyline != null)
                {

                    selectedPolyline.Color = Android.Graphics.Color.Argb(102, 0, 0, 0);

                    List<LatLng> positions = new List<LatLng>();

                    for (int i = 0; i < tempPositions.Count; i++)
                    {

                        customMap.polyline_actual.ShapeCoordinates[i] = new Position(tempPositions[i].Latitude, tempPositions[i].Longitude);
                        positions.Add(new LatLng(tempPositions[i].Latitude, tempPositions[i].Longitude));
                        int j = 0;
                        foreach (Marker marker in pins)
                        {
                            if ((string)marker.Tag == (string)selectedPolyline.Tag)
                            {
                                if (j == i)
                                {
                                    marker.Draggable = false;
                                    marker.Position = new LatLng(tempPositions[i].Latitude, tempPositions[i].Longitude);

                                }
                                j++;
                            }
                        }
                        j = 0;
                        foreach (CustomMap.clsPin pin in customMap.polylinepoints)
                        {
                            if (pin.guid == (string)selectedPolyline.Tag)
                            {
                                if (j == i)
                                {
                                    pin.position = new Position(tempPositions[i].Latitude, tempPositions[i].Longitude);

                                }
                                j++;
                            }
                        }
                    }
                    selectedPolyline.Points = positions;
                }

                selectedPolyline = null;
            }
            CustomMap.state = CustomMap.State.Clear;
            App.mainPage.RefreshButtons();
        }
        /// <summary>
        /// Stops drawing a new shape: removes the preview and every vertex point and marker
        /// carrying the current shape's guid, then returns to Clear.
        /// </summary>
        public void CustomMap_InsertPolygonCancel(object sender, EventArgs e)
        {
            if (CustomMap.state == CustomMap.State.PolygonPoint)
            {
                if (editPolygon != null)
                {
                    editPolygon.Remove();
                }
                customMap.polygonpoints.RemoveAll(
                    delegate (CustomMap.clsPin pin)
                    {
                        return pin.guid == customMap.polygon_actual.guid;
                    });


                for (int i = pins.Count - 1; i >= 0; i--)
                {
                    if ((string)pins[i].Tag == customMap.polygon_actual.guid)
                    {
                        pins[i].Remove();
                        pins.Remove(pins[i]);
                    }

                }
            }

            if (CustomMap.state == CustomMap.State.PolylinePoint)
            {
                if (editPolyline != null)
                {
                    editPolyline.Remove();
                }
                customMap.polylinepoints.RemoveAll(
                    delegate (CustomMap.clsPin pin)
                    {
                        return pin.guid == customMap.polyline_actual.guid;
                    });


                for (int i = pins.Count - 1; i >= 0; i--)
                {
                    if ((string)pins[i].Tag == customMap.polyline_actual.guid)
                    {
                        pins[i].Remove();
                        pins.Remove(pins[i]);
                    }

                }
            }

            CustomMap.state = CustomMap.State.Clear;
            App.mainPage.RefreshButtons();

        }
    }
}
