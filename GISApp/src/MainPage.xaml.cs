/*
 * Hosts the single shared map control (App.customMap), fills it with shapes read from two XML
 * documents and keeps the overlay buttons in step with the map's static editing state
 * (CustomMap.state). The constructor builds the toolbar items and the layer slide menu, and starts
 * a five-second timer that recenters the map while the "Zentrieren" app property is true.
 * OnAppearing picks the title, bar color and toolbar items from iType, rebuilds the map objects,
 * zooms to the saved region or the current position, and then attaches App.customMap to
 * customMapView. OnDisappearing detaches it again, so the one map instance has only one parent at
 * a time. The click handlers dispatch on CustomMap.state to the matching customMap cancel method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using SlideOverKit;
using Xamarin.Forms;

namespace GISApp
{
    public partial class MainPage : ContentPage, IMenuContainerPage
    {

        /// <summary>
        /// Copied into App.customMap.guid_actual each time the page appears in normal state;
        /// strTitle is shown after the configured type name when iType is not -1.
        /// </summary>
        public string strGuid;
        public string strTitle;

        /// <summary>
        /// Created in the constructor but put on the toolbar only by OnAppearing, and only while
        /// iType is -1; otherwise it is removed.
        /// </summary>
        ToolbarItem itemListenauswahl;
        /// <summary>
        /// Handled the same way as itemListenauswahl, and also disabled in OnAppearing whenever the
        /// "UseMapCache" property is true.
        /// </summary>
        public ToolbarItem itemMapCache;

        //----------------------------------------
        protected override void OnDisappearing()
        {
            // Releases the shared map view so another page, or this one on its next OnAppearing,
            // can assign it as its content; OnAppearing sets it back.
            customMapView.Content = null;
            base.OnDisappearing();
        }


        //----------------------------------------
        // Legende
        bool bShowLegend;
        int iLegendIndex;


        //----------------------------------------
        // Kartendownload
        string cachename;
        /// <summary>
        /// Static, so these values are shared by every MainPage instance rather than kept per page.
        /// </summary>
        private static bool cancel;
        private static long proc;
        private static long count;


        //----------------------------------------
        // Konstruktor
        public int iType = -1;
        /// <summary>
        /// The public iType field above is -1 for the main menu; any other value is used as an
        /// index into the children of WFP/CONFIG in App.configdoc by OnAppearing.
        /// </summary>
        public MainPage()
        {
            // Must run first, because the XAML-generated fields used below (btOk, btDelete, lbHelp
            // and so on) are assigned here.
            InitializeComponent();

            // MainPage als Globale Variable
            App.mainPage = this;

            // ToolButtons Layout, Update buttons etc.			

            // Layers Auswahlmenue
            ToolbarItem ToolbarItemLayers = new ToolbarItem()
            {
                Order = ToolbarItemOrder.Secondary,
                IconImageSource = "Layers.png",
                Priority = 0,
                Command = cmdLayers
            };
            // The layers item is added once and stays; the map cache and list items are added or
            // removed later in OnAppearing.
            ToolbarItems.Add(ToolbarItemLayers);

            // Not added to ToolbarItems here; OnAppearing decides whether it appears.
            itemMapCache = new ToolbarItem
            {
                Order = ToolbarItemOrder.Secondary,
                IconImageSource = "MapCache.png",
                Priority = 0,
                Command = cmdMapCache,
            };

            itemListenauswahl = new ToolbarItem
            {
                Order = ToolbarItemOrder.Secondary,
                IconImageSource = "Massnahmen.png",
                Priority = 0,
                Command = cmdAuswahl,
            };

            //--------------------------------------
            // Kartenelemente setzen
            CustomMap.state = CustomMap.State.STATE_NORMAL;
            // With the state just set to STATE_NORMAL, this hides the help labels and all editing
            // buttons.
            RefreshButtons();
            // Shows the user's location on the map.
            App.customMap.IsShowingUser = true;
            // Stops the map from jumping back to its last region after a layout change, leaving
            // positioning to OnAppearing and the recenter timer.
            App.customMap.MoveToLastRegionOnLayoutChange = false;

            // Buttons initialisieren
            InitButtons();

            // Buttons faerben
            btOk.BackgroundColor = Color.FromRgba(192, 192, 192, 200);
            // Alpha 200 of 255 keeps the overlay buttons slightly see-through; only the delete
            // button is red, the rest are grey.
            btDelete.BackgroundColor = Color.FromRgba(255, 0, 0, 200);
            btBack.BackgroundColor = Color.FromRgba(192, 192, 192, 200);
            btTrack.BackgroundColor = Color.FromRgba(192, 192, 192, 200);
            btCancel.BackgroundColor = Color.FromRgba(192, 192, 192, 200);
            btText.BackgroundColor = Color.FromRgba(192, 192, 192, 200);

            // GPS starten
            Xamarin.Essentials.Geolocation.GetLocationAsync(new Xamarin.Essentials.GeolocationRequest(Xamarin.Essentials.GeolocationAccuracy.Medium, TimeSpan.FromSeconds(1)));

            // Baut das Layerauswahlmenue auf
            SlideMenu = new LayersView();

            // Startet Timer zur Ortung
            Device.StartTimer(TimeSpan.FromSeconds(5), () =>
            {
                // Read on every tick, so switching "Zentrieren" off pauses recentering without
                // stopping the timer.
                if ((bool)Application.Current.Properties["Zentrieren"])
                {
                    // The position lookup is awaited inside a main-thread dispatch so that
                    // MoveToRegion runs on the UI thread.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        Xamarin.Essentials.Location location = await App.GetPosition();
                        if (location != null)
                        {
                            // Reuses VisibleRegion.Radius so recentering keeps the user's current
                            // zoom level and changes only the center.
                            App.customMap.MoveToRegion(Xamarin.Forms.Maps.MapSpan.FromCenterAndRadius(new Xamarin.Forms.Maps.Position(location.Latitude, location.Longitude), App.customMap.VisibleRegion.Radius));
                        }
                    });
                }
                // Returning true makes Device.StartTimer schedule the callback again; returning
                // false would end the recentering.
                return true;
            });
        }




        //----------------------------------------
        public void InitMapObjects()
        {
            // Linien und Polygone aus XML lesen
            App.customMap.pins.Clear();
            // All six shape collections are emptied first, so calling this on every appearance
            // rebuilds the map rather than adding duplicates.
            App.customMap.polygons.Clear();
            App.customMap.polylines.Clear();
            App.customMap.polygonpoints.Clear();
            App.customMap.polylinepoints.Clear();
            App.customMap.texts.Clear();

            // Massnahme und Vorlage
            for (int i = 0; i < 2; i++)
            {
                // Pass 0 reads the measure document and pass 1 the template document; shapes from
                // pass 1 are flagged vorlage. App.actualdoc is left pointing at vorlagedoc when
                // the loop ends.
                if (i == 0)
                    App.actualdoc = App.massnahmedoc;
                else
                    App.actualdoc = App.vorlagedoc;

                // Ueberprueft, ob alle Massnahmen vorhanden sind und legt sie ansonsten an
                for (int n = 0; n < App.massnahmencount; n++)
                {
                    // Creates an empty element under WFP/MASSNAHME for each measure index that
                    // lacks one. This changes the loaded document, and the lookup in the next loop
                    // depends on every such node now existing.
                    if (App.actualdoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(App.GetMassnahmeName(n)) == null)
                    {
                        XmlElement child = App.actualdoc.CreateElement(App.GetMassnahmeName(n));
                        // The new element has no DS children, so the loop below finds nothing for
                        // it.
                        App.actualdoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").AppendChild(child);
                    }
                }

                // Durchloeuft alle Vorgaenge der Massnahmen
                for (int n = 0; n < App.massnahmencount; n++)
                {
                    // Each DS node is one record of measure n; only records that have
                    // EINSATZFLAECHE_GEO and pass App.Filter for index n are turned into shapes.
                    XmlNodeList massnahmenliste = App.actualdoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(App.GetMassnahmeName(n)).SelectNodes("DS");
                    if (massnahmenliste != null)
                    {
                        for (int j = 0; j < massnahmenliste.Count; j++)
                        {
                            // EINSATZFLAECHE_GEO mit DS_GEO vorhanden
                            if (massnahmenliste[j].SelectSingleNode("EINSATZFLAECHE_GEO") != null && App.Filter(massnahmenliste[j], n, null))
                            {
                                // Each DS_GEO child becomes at most one map object, chosen by its
                                // TYP text.
                                XmlNodeList geoliste = massnahmenliste[j].SelectSingleNode("EINSATZFLAECHE_GEO").SelectNodes("DS_GEO");
                                if (geoliste != null)
                                {
                                    for (int k = 0; k < geoliste.Count; k++)
                                    {
                                        // A geometry counts as deleted only when DATUM_GELOESCHT
                                        // exists and is not empty; a missing or empty date means
                                        // it is drawn.
                                        if (geoliste[k].SelectSingleNode("DATUM_GELOESCHT") == null || geoliste[k].SelectSingleNode("DATUM_GELOESCHT").InnerText == "")
                                        {
                                            // The three TYP checks are separate ifs; a TYP other
                                            // than POLYGON, LINESTRING, POINT, TEXT, SYMBOL or
                                            // PICTURE is skipped without a shape.
                                            if (geoliste[k].SelectSingleNode("TYP").InnerText == "POLYGON")
                                            {
                                                // Polygon
                                                CustomMap.clsPolygon polygon = new CustomMap.clsPolygon();
                                                // massn_guid links the shape to its parent DS record
                                                // and guid to the geometry itself; type holds the
                                                // measure index n.
                                                polygon.massn_guid = massnahmenliste[j].SelectSingleNode("GUID").InnerText;
                                                polygon.guid = geoliste[k].SelectSingleNode("GUID").InnerText;
                                                polygon.type = n;
                                                if (i == 1)
                                                    polygon.vorlage = true;
                                                polygon.beschreibung = geoliste[k].SelectSingleNode("BESCHREIBUNG").InnerText;

                                                // Koordinaten
                                                List<string[]> list = ParseCoord(geoliste[k].SelectSingleNode("GEO").InnerText.Remove(0, "Polygon ((".Length));
                                                // The prefix "Polygon ((" is cut by length, not
                                                // matched. Pairs arrive longitude first: "Polygon
                                                // ((11.5 49.2, 11.6 49.3))" becomes the pairs
                                                // ["11.5","49.2"] and ["11.6","49.3"], then
                                                // Position(49.2, 11.5) and Position(49.6 style) with
                                                // coord[1] as latitude.
                                                foreach (string[] coord in list)
                                                    polygon.ShapeCoordinates.Add(new Xamarin.Forms.Maps.Position(App.ConvertToDouble(coord[1]), App.ConvertToDouble(coord[0])));

                                                // Tooltip
                                                if (geoliste[k].SelectSingleNode("TOOLTIP") != null && geoliste[k].SelectSingleNode("TOOLTIP").InnerText != "")
                                                    polygon.tooltip = geoliste[k].SelectSingleNode("TOOLTIP").InnerText;

                                                // zur Anzeige hinzufuegen
                                                App.customMap.polygons.Add(polygon);
                                            }
                                            // Same steps as the polygon branch, but the cut prefix
                                            // is "LineString (" and the result goes to polylines.
                                            if (geoliste[k].SelectSingleNode("TYP").InnerText == "LINESTRING")
                                            {
                                                // Linestring
                                                CustomMap.clsPolyline polyline = new CustomMap.clsPolyline();
                                                // As for polygons, the parent record's GUID and the
                                                // geometry's GUID are stored separately.
                                                polyline.massn_guid = massnahmenliste[j].SelectSingleNode("GUID").InnerText;
                                                polyline.guid = geoliste[k].SelectSingleNode("GUID").InnerText;
                                                polyline.type = n;
                                                if (i == 1)
                                                    polyline.vorlage = true;
                                                polyline.beschreibung = geoliste[k].SelectSingleNode("BESCHREIBUNG").InnerText;

                                                // Koordinaten
                                                List<string[]> list = ParseCoord(geoliste[k].SelectSingleNode("GEO").InnerText.Remove(0, "LineString (".Length));
                                                // coord[1] is latitude and coord[0] longitude, the
                                                // same order as for polygons.
                                                foreach (string[] coord in list)
                                                    polyline.ShapeCoordinates.Add(new Xamarin.Forms.Maps.Position(App.ConvertToDouble(coord[1]), App.ConvertToDouble(coord[0])));

                                                // Tooltip
                                                if (geoliste[k].SelectSingleNode("TOOLTIP") != null && geoliste[k].SelectSingleNode("TOOLTIP").InnerText != "")
                                                    polyline.tooltip = geoliste[k].SelectSingleNode("TOOLTIP").InnerText;

                                                // zur Anzeige hinzufuegen
                                                App.customMap.polylines.Add(polyline);
                                            }
                                            // All four point-like types become a clsPin; only TEXT
                                            // is routed to the texts list, the other three to
                                            // pins.
                                            if (geoliste[k].SelectSingleNode("TYP").InnerText == "POINT" || geoliste[k].SelectSingleNode("TYP").InnerText == "TEXT" || geoliste[k].SelectSingleNode("TYP").InnerText == "SYMBOL" || geoliste[k].SelectSingleNode("TYP").InnerText == "PICTURE")
                                            {
                                                // Pin
                                                CustomMap.clsPin pin = new CustomMap.clsPin();
                                                pin.massn_guid = massnahmenliste[j].SelectSingleNode("GUID").InnerText;
                                                pin.guid = geoliste[k].SelectSingleNode("GUID").InnerText;
                                                pin.type = n;
                                                if (i == 1)
                                                    pin.vorlage = true;
                                                // istext decides which collection receives the pin
                                                // at the end of this branch.
                                                if (geoliste[k].SelectSingleNode("TYP").InnerText == "TEXT")
                                                    pin.istext = true;
                                                else
                                                    pin.istext = false;
                                                pin.beschreibung = geoliste[k].SelectSingleNode("BESCHREIBUNG").InnerText;

                                                // Koordinaten
                                                List<string[]> list = ParseCoord(geoliste[k].SelectSingleNode("GEO").InnerText.Remove(0, "Point (".Length));
                                                // Assigns on every pair, so if the GEO text held
                                                // several pairs only the last would become the
                                                // position; "Point (11.5 49.2)" gives Position(49.2,
                                                // 11.5).
                                                foreach (string[] coord in list)
                                                    pin.position = new Xamarin.Forms.Maps.Position(App.ConvertToDouble(coord[1]), App.ConvertToDouble(coord[0]));

                                                // Foto
                                                if (geoliste[k].SelectSingleNode("TYP").InnerText == "PICTURE")
                                                    pin.foto = geoliste[k].SelectSingleNode("PICTURE").InnerText;

                                                // Symbol
                                                if (geoliste[k].SelectSingleNode("TYP").InnerText == "SYMBOL")
                                                    pin.symbol = geoliste[k].SelectSingleNode("SYMBOL").InnerText;

                                                // Tooltip
                                                if (geoliste[k].SelectSingleNode("TOOLTIP") != null && geoliste[k].SelectSingleNode("TOOLTIP").InnerText != "")
                                                    pin.tooltip = geoliste[k].SelectSingleNode("TOOLTIP").InnerText;

                                                // zur Anzeige hinzufuegen
                                                if (pin.istext)
                                                    App.customMap.texts.Add(pin);
                                                else
                                                    App.customMap.pins.Add(pin);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        //----------------------------------------
        protected override bool OnBackButtonPressed()
        {
            // When the layer slide menu is open, the back press only closes it and returns true,
            // so the page itself is not left.
            if (SlideMenu.IsShown)
            {
                HideMenuAction?.Invoke();
                return true;
            }
            return base.OnBackButtonPressed();
        }


        //----------------------------------------
        public void InitLayers()
        {
            // Sets the layer menu switch from the stored "UseMapCache" property, then copies the
            // switch's value to the map, so both end up matching the property.
            if ((bool)Application.Current.Properties["UseMapCache"])
                ((LayersView)SlideMenu).switchCacheVerwenden.IsToggled = true;
            else
                ((LayersView)SlideMenu).switchCacheVerwenden.IsToggled = false;
            App.customMap.UseMapCache = ((LayersView)SlideMenu).switchCacheVerwenden.IsToggled;
            ((LayersView)SlideMenu).ShowElements();
        }


        //----------------------------------------
        protected override async void OnAppearing()
        {
            // App.mainPage is set again because every MainPage constructor overwrites it, and the
            // page appearing must be the one other code reaches.
            base.OnAppearing();
            App.mainPage = this;

            // Titel und Color
            FlyoutPage flyout = (FlyoutPage)App.Current.MainPage;
            // The main menu (iType -1) gets an orange bar; otherwise the bar uses the hex Color
            // attribute on the NAME node of CONFIG child number iType.
            if (iType == -1)
            {
                ((NavigationPage)flyout.Detail).BarBackgroundColor = Color.FromRgb(255, 128, 0);
            }
            else
            {
                // Color von ABBaustein
                ((NavigationPage)flyout.Detail).BarBackgroundColor = Color.FromHex(App.configdoc.SelectSingleNode("WFP").SelectSingleNode("CONFIG").ChildNodes[iType].SelectSingleNode("NAME").Attributes["Color"].Value);
            }

            // Zentrierungsbutton
            if ((bool)Application.Current.Properties["Zentrieren"])
                btZentrieren.BackgroundColor = Color.FromRgba(0, 255, 0, 200);
            else
                btZentrieren.BackgroundColor = Color.FromRgba(255, 255, 255, 200);

            // Legendenbutton
            btLegend.BackgroundColor = Color.FromRgba(255, 255, 255, 200);

            // Neu laden, wenn im Hauptmenue
            if (CustomMap.state == CustomMap.State.STATE_NORMAL)
            {
                // Statusleiste abmelden
                viewStatus.Content = null;             
                // Setting Content to null first detaches the shared App.viewStatus from this
                // holder before it is assigned again.
                viewStatus.Content = App.viewStatus;

                // Hauptmenue?
                if (iType == -1)
                {
                    // Richtige ToolbarItems wählen
                    if (!ToolbarItems.Contains(itemMapCache))
                        ToolbarItems.Add(itemMapCache);
                    // The Contains checks keep repeated appearances from adding the same item
                    // twice.
                    if (!ToolbarItems.Contains(itemListenauswahl))
                        ToolbarItems.Add(itemListenauswahl);

                    // Kartencache!
                    if ((bool)Application.Current.Properties["UseMapCache"])
                        itemMapCache.IsEnabled = false;
                    else
                        itemMapCache.IsEnabled = true;

                    // The main-menu title is fixed; other types build their title from config plus
                    // strTitle below.
                    Title = "ForstGis NG";

                    // Karte mit der Massnahme befuellen
                    InitMapObjects();
                }
                else
                {
                    // The NAME text of the configured type becomes the first part of the title,
                    // for example "Type: strTitle".
                    string type = App.configdoc.SelectSingleNode("WFP").SelectSingleNode("CONFIG").ChildNodes[iType].SelectSingleNode("NAME").InnerText;
                    Title = type + ": " + strTitle;

                    // Toolbaritems entfernen
                    if (ToolbarItems.Contains(itemMapCache))
                        ToolbarItems.Remove(itemMapCache);
                    // Outside the main menu, the map cache and list items are removed so they are
                    // shown only on the main menu.
                    if (ToolbarItems.Contains(itemListenauswahl))
                        ToolbarItems.Remove(itemListenauswahl);
                }

                // Zur letzten Position zoomen
                if (Application.Current.Properties.ContainsKey("Region_Radius"))
                    App.customMap.MoveToRegion(Xamarin.Forms.Maps.MapSpan.FromCenterAndRadius(new Xamarin.Forms.Maps.Position((double)Application.Current.Properties["Region_Lat"], (double)Application.Current.Properties["Region_Long"]), Xamarin.Forms.Maps.Distance.FromKilometers((double)Application.Current.Properties["Region_Radius"])));
                else
                {
                    // Ansonsten zur aktuellen Position
                    Xamarin.Essentials.Location location = await App.GetPosition();
                    // Used only when no "Region_Radius" was saved. With no position it falls back
                    // to a fixed coordinate; either way the radius is 1 km. The code after the
                    // await runs only once the lookup completes.
                    if (location != null)
                        App.customMap.MoveToRegion(Xamarin.Forms.Maps.MapSpan.FromCenterAndRadius(new Xamarin.Forms.Maps.Position(location.Latitude, location.Longitude), Xamarin.Forms.Maps.Distance.FromKilometers(1.0)));
                    else
                        App.customMap.MoveToRegion(Xamarin.Forms.Maps.MapSpan.FromCenterAndRadius(new Xamarin.Forms.Maps.Position(49, 11), Xamarin.Forms.Maps.Distance.FromKilometers(1.0)));
                }

                // Aktualisiert guid der Karte
                App.customMap.guid_actual = strGuid;

                // Refresh Buttons
                InitButtons();

                // Fuege Elemente zur Karte!
                App.customMap.DoRefreshElements();
            }


            // Map anzeigen - Sie duerfen nur jeweils einmal angezeigt werden
            customMapView.Content = App.customMap;
            // The legend is always hidden when the page appears, whatever state it was left in.
            bShowLegend = false;
            gridLegend.IsVisible = false;
        }

        //----------------------------------------
        private List<string[]> ParseCoord(string geo)
        {
            // Takes geometry text with its type prefix already removed; "11.5 49.2, 11.6 49.3))"
            // yields two arrays, ["11.5","49.2"] and ["11.6","49.3"].
            List<string[]> list = new List<string[]>();
            // Only trailing ')' characters are removed, which covers both the "))" of polygons and
            // the ")" of lines and points.
            geo = geo.TrimEnd(')');
            // An empty input, or one made only of ')', returns an empty list.
            while (geo != "")
            {
                // Trims the space left after each comma, so " 11.6 49.3" becomes "11.6 49.3"
                // before it is split.
                geo = geo.Trim();
                string[] coord;
                // Each comma ends one coordinate pair; with no comma left the rest of the string
                // is the last pair and the loop ends.
                int n = geo.IndexOf(',');
                string tmp;
                if (n > -1)
                {
                    tmp = geo.Substring(0, n);
                    geo = geo.Remove(0, n + 1);
                }
                else
                {
                    tmp = geo;
                    geo = "";
                }
                // Splits on a single space, so index 0 is the first number (longitude) and index 1
                // the second (latitude) as read by InitMapObjects.
                coord = tmp.Split(' ');
                list.Add(coord);
            }
            return list;
        }

        //----------------------------------------
        public void RefreshButtons()
        {
            // Each state block sets the controls it needs; a state with no block here changes
            // nothing. Only the normal state hides lbInfo1 and lbInfo2; the pin and text states
            // leave them as they were.
            if (CustomMap.state == CustomMap.State.STATE_NORMAL)
            {
                lbHelp.IsVisible = false;
                lbInfo1.IsVisible = false;
                lbInfo2.IsVisible = false;
                btOk.IsVisible = false;
                btDelete.IsVisible = false;
                btText.IsVisible = false;
                btCancel.IsVisible = false;
                btTrack.IsVisible = false;
                btBack.IsVisible = false;
            }
            if (CustomMap.state == CustomMap.State.STATE_INSERTPIN)
            {
                // Insert states show Track and Cancel; Ok only appears once there is something to
                // confirm.
                lbHelp.Text = "Neuer Punkt";
                lbHelp.IsVisible = true;
                btOk.IsVisible = false;
                btDelete.IsVisible = false;
                btText.IsVisible = false;
                btCancel.IsVisible = true;
                btTrack.IsVisible = true;
                btBack.IsVisible = false;
            }
            if (CustomMap.state == CustomMap.State.STATE_MOVEPIN)
            {
                // The move and delete states show Ok, Delete, Text and Cancel, but not Track or
                // Back.
                lbHelp.Text = "Punkt löschen";
                lbHelp.IsVisible = true;
                btOk.IsVisible = true;
                btDelete.IsVisible = true;
                btText.IsVisible = true;
                btCancel.IsVisible = true;
                btTrack.IsVisible = false;
                btBack.IsVisible = false;
            }
            if (CustomMap.state == CustomMap.State.STATE_INSERTPOLYGON)
            {
                // Both info labels are shown for polygons; RefreshInfo fills them for the current
                // shape.
                lbHelp.Text = "Neue Fläche";
                lbHelp.IsVisible = true;
                lbInfo1.IsVisible = true;
                lbInfo2.IsVisible = true;
                RefreshInfo();
                btOk.IsVisible = true;
                btDelete.IsVisible = false;
                btText.IsVisible = false;
                btCancel.IsVisible = true;
                btTrack.IsVisible = true;
                btBack.IsVisible = true;
            }
            if (CustomMap.state == CustomMap.State.STATE_DELETEPOLYGON)
            {
                lbHelp.Text = "Fläche löschen";
                lbHelp.IsVisible = true;
                lbInfo1.IsVisible = true;
                lbInfo2.IsVisible = true;
                RefreshInfo();
                btOk.IsVisible = true;
                btDelete.IsVisible = true;
                btText.IsVisible = true;
                btCancel.IsVisible = true;
                btTrack.IsVisible = false;
                btBack.IsVisible = false;
            }
            if (CustomMap.state == CustomMap.State.STATE_INSERTPOLYLINE)
            {
                // Lines show only lbInfo1, unlike polygons, which also show lbInfo2.
                lbHelp.Text = "Neue Linie";
                lbHelp.IsVisible = true;
                lbInfo1.IsVisible = true;
                lbInfo2.IsVisible = false;
                RefreshInfo();
                btOk.IsVisible = true;
                btDelete.IsVisible = false;
                btText.IsVisible = false;
                btCancel.IsVisible = true;
                btTrack.IsVisible = true;
                btBack.IsVisible = true;
            }
            if (CustomMap.state == CustomMap.State.STATE_DELETEPOLYLINE)
            {
                lbHelp.Text = "Linie löschen";
                lbHelp.IsVisible = true;
                lbInfo1.IsVisible = true;
                lbInfo2.IsVisible = false;
                RefreshInfo();
                btOk.IsVisible = true;
                btDelete.IsVisible = true;
                btText.IsVisible = true;
                btCancel.IsVisible = true;
                btTrack.IsVisible = false;
                btBack.IsVisible = false;
            }
            // The text states mirror the pin states and show the same buttons.
            if (CustomMap.state == CustomMap.State.STATE_INSERTTEXT)
            {
                lbHelp.Text = "Neuer Text";
                lbHelp.IsVisible = true;
                btOk.IsVisible = false;
                btDelete.IsVisible = false;
                btText.IsVisible = false;
                btCancel.IsVisible = true;
                btTrack.IsVisible = true;
                btBack.IsVisible = false;
            }
            if (CustomMap.state == CustomMap.State.STATE_MOVETEXT)
            {
                lbHelp.Text = "Text löschen";
                lbHelp.IsVisible = true;
                btOk.IsVisible = true;
                btDelete.IsVisible = true;
                btText.IsVisible = true;
                btCancel.IsVisible = true;
                btTrack.IsVisible = false;
                btBack.IsVisible = false;
            }
        }

        //----------------------------------------
        public bool IsPicture(string id)
        {
            // Searches only the pins list; text pins live in texts and are never matched here. The
            // result is true if any pin with this guid has a foto set.
            foreach (CustomMap.clsPin pin in App.customMap.pins)
            {
                if (pin.guid == id && pin.foto != null)
                    return true;
            }
            return false;
        }


        //----------------------------------------
        private void btBack_Clicked(object sender, EventArgs e)
        {
            // Bearbeitung Doppeltap Polygone
            if (CustomMap.state == CustomMap.State.STATE_INSERTPOLYGON)
            {
                // Back is handled only while inserting a polygon or line: DoInsertPinCancel is
                // called and the info labels are refreshed; in other states the click does
                // nothing.
                App.customMap.DoInsertPinCancel();
                RefreshInfo();
                return;
            }
            if (CustomMap.state == CustomMap.State.STATE_INSERTPOLYLINE)
            {
                App.customMap.DoInsertPinCancel();
                RefreshInfo();
                return;
            }
        }

        //----------------------------------------
        public void btCancel_Clicked(object sender, EventArgs e)
        {
            // Messen is reset before dispatching, so measuring ends whichever state is active,
            // even STATE_NORMAL.
            App.customMap.Messen = false;
            // Bearbeitung Pin
            if (CustomMap.state == CustomMap.State.STATE_INSERTPIN)
            {
                // Pin and text states all use DoMovePinCancel, both when inserting and when
                // moving.
                App.customMap.DoMovePinCancel();
                return;
            }
            if (CustomMap.state == CustomMap.State.STATE_MOVEPIN)
            {
                App.customMap.DoMovePinCancel();
                return;
            }
            // Bearbeitung Polygone
            if (CustomMap.state == CustomMap.State.STATE_INSERTPOLYGON)
            {
                App.customMap.DoInsertPolygonCancel();
                return;
            }
            if (CustomMap.state == CustomMap.State.STATE_DELETEPOLYGON)
            {
                App.customMap.DoDeletePolygonCancel();
                return;
            }
            // Bearbeitung Polylines
            if (CustomMap.state == CustomMap.State.STATE_INSERTPOLYLINE)
            {
                // Polylines reuse the polygon cancel methods, for inserting and deleting alike.
                App.customMap.DoInsertPolygonCancel();
                return;
            }
            if (CustomMap.state == CustomMap.State.STATE_DELETEPOLYLINE)
            {
                App.customMap.DoDeletePolygonCancel();
                return;
            }

            // Bearbeitung Text
            if (CustomMap.state == CustomMap.State.STATE_INSERTTEXT)
            {
                App.customMap.DoMovePinCancel();
                return;
            }
            if (CustomMap.state == CustomMap.State.STATE_MOVETEXT)
            {
                // Each branch returns right away, so at most one cancel method runs per click; in
                // STATE_NORMAL none runs.
                App.customMap.DoMovePinCancel();
                return;
            }
        }
    }
}
