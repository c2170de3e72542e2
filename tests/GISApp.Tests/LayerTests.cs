/*
 * Exercises the map's layer handling end to end: base map choice, overlays with login and opacity,
 * layer order and activity, legends, feature info on long press, map cache creation, rejection,
 * cancelling and deletion, plus the tile math, URL templating and tile compositing underneath.
 * Most tests start the app logged in against the shared server, act through DeviceScreen taps,
 * picker choices and dialog answers, then check three places: the persisted Layers.xml, the state
 * of App.customMap, and the tile overlays on the Google map. Where a test edits Layers.xml or a
 * cache file directly, it must call Testgeraet.Starte(Testgeraet.Daten) afterwards so the app
 * reads the change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Xml;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using GISApp.Droid;
using SkiaSharp;
using SQLite;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace GISApp.Tests
{
    /// <summary>
    /// Tests in the xUnit collection "App" never run in parallel with each other, and the
    /// Serverfixture handed to the constructor is that collection's shared fixture.
    /// </summary>
    [Collection("App")]
    public class LayerTests
    {
        /// <summary>
        /// Layer names as they appear in Layers.xml; the file lists them in the order Wald, Wege,
        /// Schutz, which gives them ids 1, 2 and 3.
        /// </summary>
        const string Wald = "Waldbestand (WMS)", Wege = "Forstwege (Kacheln)", Schutz = "Schutzgebiete (WMS, Anmeldung)";
        readonly Serverfixture server;
        /// <summary>
        /// One shared client fetches legends and feature info straight from the server, giving
        /// expected values to compare with what the app shows.
        /// </summary>
        static readonly HttpClient http = new HttpClient();

        public LayerTests(Serverfixture server) => this.server = server;

        static GoogleMap Karte => DeviceScreen.Map;

        // The tile overlay at this z-index: 0 the base map (or cache), a layer with id n has n + 1.
        static TileOverlay Ebene(int zindex) => DeviceScreen.Invoke(() => Karte.TileOverlays.FirstOrDefault(o => o.ZIndex == zindex));

        /// <summary>
        /// Re-reads Layers.xml on every call, so each lookup reflects what the app last wrote; it
        /// returns null when no layer has that name.
        /// </summary>
        static XmlElement Layer(string name)
        {
            var doc = new XmlDocument();
            // LayersPage writes the file with a utf-16 declaration, as the app reads it back from text.
            doc.LoadXml(File.ReadAllText(Testgeraet.Datei("Layers.xml")));
            // The name is placed inside single quotes in the XPath, and it is matched against the
            // name attribute of any layer-tree-layer element at any depth.
            return (XmlElement)doc.SelectSingleNode($"//layer-tree-layer[@name='{name}']");
        }

        /// <summary>
        /// Opens the layer menu through its icon and selects the base map by its display name in
        /// pickerMapType.
        /// </summary>
        static void Grundkarte(string name)
        {
            DeviceScreen.Tap("Layers.png");
            DeviceScreen.Pick("pickerMapType", name);
        }

        /// <summary>
        /// To switch a layer on, the test taps the CheckOff image beside its name, which is the
        /// image an unchecked row shows; to switch it off, it taps CheckOn.
        /// </summary>
        static void Overlay(string name, bool an)
        {
            DeviceScreen.Tap("Layers.png");
            DeviceScreen.Tap(an ? "CheckOff.png" : "CheckOn.png", name);
        }

        /// <summary>
        /// MoveToRegion runs on the UI thread, and Idle waits for it, so VisibleRegion and later
        /// taps see the new region; km is the radius around the centre.
        /// </summary>
        static void Zoome(double lat, double lon, double km)
        {
            DeviceScreen.Invoke(() => App.customMap.MoveToRegion(MapSpan.FromCenterAndRadius(new Position(lat, lon), Distance.FromKilometers(km))));
            DeviceScreen.Idle();
        }

        /// <summary>
        /// Returns the newest dialog text containing the given text, or null when there is none.
        /// </summary>
        static string Dialog(string text) => DeviceScreen.Invoke(() => DeviceScreen.Dialogs.LastOrDefault(d => d.Contains(text)));

        // Starts a map cache of the shown region under the name; true when the device said it was made.
        static bool KartenCache(string name)
        {
            DeviceScreen.Tap("MapCache.png");
            DeviceScreen.Answer(name);
            // The cache is counted as made once a dialog containing "angelegt" appears; 120 is the
            // wait limit passed to WaitFor.
            return DeviceScreen.WaitFor(() => Dialog("angelegt") != null, 120);
        }

        /// <summary>
        /// Each cache is a SQLite file Cache/&lt;name&gt;.db3 holding a tiles table; the using
        /// statement closes the connection so that later deletes of the file are not blocked.
        /// </summary>
        static List<tiles> Kacheln(string name)
        {
            using var db = new SQLiteConnection(Testgeraet.Datei("Cache", name + ".db3"));
            return db.Table<tiles>().ToList();
        }

        /// <summary>
        /// The default 128,128 is the centre pixel of a 256×256 tile.
        /// </summary>
        static SKColor Pixel(byte[] png, int x = 128, int y = 128)
        {
            using SKBitmap bild = SKBitmap.Decode(png);
            return bild.GetPixel(x, y);
        }

        [Theory]
        [InlineData("Google Satellit", GoogleMap.MapTypeSatellite, null)]
        [InlineData("TOP50-D", GoogleMap.MapTypeNone, "{boundingbox}")]
        [InlineData("Basemap Ortho", GoogleMap.MapTypeNone, "/{y}/{x}.jpeg")]
        [InlineData("keine", GoogleMap.MapTypeNone, "none")]
        public void GrundkarteSetztKartentypOderVorlageUndBleibt(string grundkarte, int kartentyp, string vorlage)
        {
            Testgeraet.StarteAngemeldet(server);
            // Starting from OpenStreetMaps means every case switches away from a known tile base
            // map, whose overlay sits at z-index 0.
            Grundkarte("OpenStreetMaps");
            Assert.Contains("openstreetmap.org/{zoomlevel}/{x}/{y}", App.customMap.BasemapTileTemplate);
            Assert.NotNull(Ebene(0));

            Grundkarte(grundkarte);
            Pruefen();
            Testgeraet.Starte(Testgeraet.Daten);
            Pruefen();

            // Runs both before and after the restart, so the chosen base map must survive it.
            void Pruefen()
            {
                Assert.Equal(kartentyp, Karte.MapType);
                if (vorlage == null)
                    Assert.Null(App.customMap.BasemapTileTemplate);
                else
                    Assert.Contains(vorlage, App.customMap.BasemapTileTemplate);
                // Only a real template produces a base overlay. Google types have no template at
                // all, and "keine" stores the template "none" but adds no overlay.
                Assert.Equal(vorlage != null && vorlage != "none", Ebene(0) != null);
            }
        }

        [Fact]
        public void OverlayAnUndAusMitAnmeldungUndTransparenz()
        {
            Testgeraet.StarteAngemeldet(server);
            XmlElement schutz = Layer(Schutz);
            schutz.SetAttribute("opacity", "50");
            // OuterXml of the owner document writes the whole file back, including the changed
            // opacity.
            File.WriteAllText(Testgeraet.Datei("Layers.xml"), schutz.OwnerDocument.OuterXml);
            Testgeraet.Starte(Testgeraet.Daten);

            Overlay(Schutz, true);

            // Toggling the overlay is persisted at once as the checked attribute.
            Assert.Equal("true", Layer(Schutz).GetAttribute("checked"));
            // Third layer: id 3, z-index 4; the server gives its tiles only with the login.
            Tile kachel = Ebene(4).GetTile(8800, 5620, 14);
            // The server's tile is translucent inside (alpha 80); at opacity 50 it keeps half of that.
            Assert.Equal(40, Pixel(kachel.Data).Alpha);

            Overlay(Schutz, false);

            // Switching Schutz off removes only its overlay; Waldbestand, which is on at start,
            // keeps its overlay at z-index 2.
            Assert.Null(Ebene(4));
            Assert.Equal("false", Layer(Schutz).GetAttribute("checked"));
            Assert.NotNull(Ebene(2));
        }

        [Fact]
        public void TransparenzNimmtNur0Bis255()
        {
            Testgeraet.StarteAngemeldet(server);
            string vorher = Layer(Wald).GetAttribute("opacity");
            DeviceScreen.OpenMenu();
            DeviceScreen.Tap("Einstellungen");
            DeviceScreen.Tap("Transparenz");

            DeviceScreen.Enter(Wald, "256");
            // An entry of 256 is refused, and the cell falls back to the previous opacity.
            Assert.Equal(vorher, ((EntryCell)DeviceScreen.Find(Wald)).Text);
            DeviceScreen.Enter(Wald, "40");
            // The new opacity reaches Layers.xml and the map only after leaving the page.
            DeviceScreen.Back();

            Assert.Equal("40", Layer(Wald).GetAttribute("opacity"));
            // Single holds because Waldbestand is the only layer in LayersTileTemplate after a
            // normal logged-in start.
            Assert.Equal(40, App.customMap.LayersTileTemplate.Single().opacity);
        }

        // A LayersPage without cells (type 2) writes the layers back unchanged.
        [Fact]
        public void LayersPageOhneZellenBehaeltDieLayer()
        {
            Testgeraet.StarteAngemeldet(server);
            // Pushes the page on the UI thread onto the Detail navigation of the FlyoutPage, just
            // as the menu would.
            DeviceScreen.Invoke(() => ((FlyoutPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new LayersPage(2)));
            DeviceScreen.Idle();

            DeviceScreen.Back();

            Assert.Empty(DeviceScreen.Errors);
            // Both the order in the file and the count in App.layers must be unchanged after Back.
            Assert.Equal(new[] { Wald, Wege, Schutz }, Layer(Wald).ParentNode.ChildNodes.Cast<XmlElement>().Select(l => l.GetAttribute("name")));
            Assert.Equal(3, DeviceScreen.Invoke(() => App.layers.Count));
        }

        [Fact]
        public void AktivUndReihenfolgeAusLayersPage()
        {
            Testgeraet.StarteAngemeldet(server);
            Overlay(Wege, true);
            DeviceScreen.OpenMenu();
            DeviceScreen.Tap("Einstellungen");
            DeviceScreen.Tap("Aktiv");

            // Tapping a row on the Aktiv page toggles that layer's active flag; here Waldbestand
            // goes from active to inactive.
            DeviceScreen.Tap(Wald);
            // The user drags the last row to the top.
            DeviceScreen.Invoke(() =>
            {
                var abschnitt = DeviceScreen.CurrentPage.FindByName<AiForms.Renderers.Section>("section");
                Cell zeile = abschnitt[2];
                abschnitt.Remove(zeile);
                // Removing the cell before inserting it at 0 mimics a drag, and the section then
                // reads Schutz, Wald, Wege.
                abschnitt.Insert(0, zeile);
            });
            DeviceScreen.Back();

            Assert.Equal(new[] { Schutz, Wald, Wege }, Layer(Wald).ParentNode.ChildNodes.Cast<XmlElement>().Select(l => l.GetAttribute("name")));
            Assert.Equal("false", Layer(Wald).GetAttribute("active"));
            // Waldbestand is inactive and Schutz unchecked, so Wege is the only layer in the
            // template list.
            CustomMap.clsLayer wege = App.customMap.LayersTileTemplate.Single();
            Assert.Contains("forstwege", wege.layer);
            // After the move Wege is third in the file, so its id (clsLayer.zindex) is 3 and its
            // overlay sits at z-index 4.
            Assert.Equal(3, wege.zindex);
            Assert.NotNull(Ebene(4));
        }

        [Fact]
        public void LegendeDesErstenOverlaysUndBlaettern()
        {
            Testgeraet.StarteAngemeldet(server);
            Overlay(Schutz, true);
            // The Stream delegate of StreamImageSource yields a Task<Stream>; Invoke returns that
            // task, and Result waits for it off the UI thread. ReadBytes(100000) reads at most
            // that many bytes.
            byte[] Legende() => DeviceScreen.Invoke(() => ((StreamImageSource)((Image)DeviceScreen.Find("imgLegend")).Source).Stream(CancellationToken.None)).Result is Stream s
                ? new BinaryReader(s).ReadBytes(100000) : null;
            byte[] Erwartet(string layer) => http.GetByteArrayAsync(server.Url + "/wms?REQUEST=GetLegendGraphic&LAYER=" + layer).Result;

            DeviceScreen.Tap("Legend.png");
            // The legend opens on the first checked overlay, Waldbestand. On the first page there
            // is no left arrow.
            Assert.Equal(Erwartet("waldbestand"), Legende());
            Assert.DoesNotContain("imgLinks", DeviceScreen.Show());

            DeviceScreen.Tap("imgRechts");
            Assert.Equal(Erwartet("schutzgebiete"), Legende());
            // Schutzgebiete is the last checked overlay, so its page has no right arrow.
            Assert.DoesNotContain("imgRechts", DeviceScreen.Show());

            DeviceScreen.Tap("Legend.png");
            Overlay(Wald, false);
            Overlay(Schutz, false);
            DeviceScreen.Tap("Legend.png");
            // With no overlay checked, the legend grid is not shown at all.
            Assert.DoesNotContain("gridLegend", DeviceScreen.Show());
        }

        [Fact]
        public void LangerDruckZeigtObjektinfoDesErstenOverlays()
        {
            Testgeraet.StarteAngemeldet(server);

            // Waldbestand is the first active overlay at start, so its WMS layer is the one
            // queried.
            DeviceScreen.MapLongPress(49.0, 11.0);

            Assert.IsType<FeatureInfoPage>(DeviceScreen.CurrentPage);
            string url = ((UrlWebViewSource)((WebView)DeviceScreen.Find("webview")).Source).Url;
            Assert.Contains("REQUEST=GetFeatureInfo", url);
            string info = http.GetStringAsync(url).Result;
            Assert.Contains("waldbestand", info);
            // The server's answer echoes the queried point, with longitude first and five
            // decimals.
            Assert.Contains("Lon 11.00000, Lat 49.00000", info);

            // A tile overlay as the first active layer has no LAYERS to query.
            DeviceScreen.Back();
            Overlay(Wald, false);
            Overlay(Wege, true);
            DeviceScreen.MapLongPress(48.7, 10.6);
            // The press neither opens FeatureInfoPage nor records an error.
            Assert.IsType<MainPage>(DeviceScreen.CurrentPage);
            Assert.Empty(DeviceScreen.Errors);
        }

        [Fact]
        public void KartenCacheWirdAngelegtUndVerwendet()
        {
            Testgeraet.StarteAngemeldet(server);
            // A cache is built from the overlays, not from a base map, so "keine" is chosen;
            // Google base maps are refused, as shown below.
            Grundkarte("keine");
            Zoome(49, 11, 0.3);

            Assert.True(KartenCache("Revier"));

            List<tiles> kacheln = Kacheln("Revier");
            Assert.Contains($"mit {kacheln.Count} Karten angelegt", Dialog("angelegt"));
            // 18 distinct levels means every zoom from 0 to 17 is stored.
            Assert.Equal(18, kacheln.Select(k => k.zoom_level).Distinct().Count());
            Assert.True((bool)Application.Current.Properties["UseMapCache"]);
            Assert.Equal("Revier", Application.Current.Properties["MapCacheName"]);

            Testgeraet.Starte(Testgeraet.Daten);

            // After the restart the cache replaces the base map as the single overlay, at z-index
            // 0.
            Assert.Equal(Ebene(0), DeviceScreen.Invoke(() => Karte.TileOverlays.Single()));
            tiles kachel = kacheln.Last();
            // Any stored tile must come back byte for byte from the cache overlay at its own
            // column, row and zoom.
            Assert.Equal(kachel.tile_data, Ebene(0).GetTile(kachel.tile_column, kachel.tile_row, kachel.zoom_level).Data);
            // Tile 0,0 at zoom 17 lies far outside the cached region, so the overlay gives a tile
            // with null data.
            Assert.Null(Ebene(0).GetTile(0, 0, 17).Data);
            DeviceScreen.Tap("Layers.png");
            Assert.Contains("pickerKartenCache  = Revier", DeviceScreen.Show());
        }

        [Theory]
        [InlineData("Google Hybrid", 1, "Karten-Cache kann nicht von Google Maps erstellt werden!")]
        [InlineData("keine", 16, "Der Kartenbereich ist zu groß, zoomen Sie zuerst heran.")]
        public void KartenCacheWirdAbgelehnt(string grundkarte, double km, string meldung)
        {
            Testgeraet.StarteAngemeldet(server);
            Grundkarte(grundkarte);
            // 1 km is small enough; the Google Hybrid case fails for its base map alone, while 16
            // km with "keine" is over the size limit.
            Zoome(49, 11, km);

            DeviceScreen.Tap("MapCache.png");

            Assert.Contains(meldung, DeviceScreen.Dialogs.Last());
            // A refused cache leaves the Cache folder empty.
            Assert.Empty(Directory.GetFiles(Testgeraet.Datei("Cache")));
        }

        [Fact]
        public void KartenCacheUeberschreibenUndFehlerLoeschtDatei()
        {
            Testgeraet.StarteAngemeldet(server);
            XmlElement schutz = Layer(Schutz);
            // A wrong password makes the server answer 401 once the cache build requests Schutz
            // tiles.
            schutz.SetAttribute("password", "falsch");
            File.WriteAllText(Testgeraet.Datei("Layers.xml"), schutz.OwnerDocument.OuterXml);
            // A dummy file under the same name forces the overwrite question.
            File.WriteAllText(Testgeraet.Datei("Cache", "Revier.db3"), "alt");
            Testgeraet.Starte(Testgeraet.Daten);
            Overlay(Schutz, true);
            Grundkarte("keine");
            Zoome(49, 11, 0.3);

            DeviceScreen.Tap("MapCache.png");
            DeviceScreen.Answer("Revier");
            Assert.Contains("Der Cache mit dem Namen \"Revier\" existiert bereits", DeviceScreen.Dialogs.Last());
            DeviceScreen.Answer("Ok");
            Assert.True(DeviceScreen.WaitFor(() => Dialog("401") != null));
            DeviceScreen.Answer("Ok");

            // The failed build deletes the file, the old one included, and switches the cache off.
            Assert.True(SpinWait.SpinUntil(() => !File.Exists(Testgeraet.Datei("Cache", "Revier.db3")), 10000));
            Assert.False((bool)Application.Current.Properties["UseMapCache"]);
        }

        [Fact]
        public void KartenCacheAbbrechenLoeschtDatei()
        {
            Testgeraet.StarteAngemeldet(server);
            Overlay(Wald, false);
            Grundkarte("keine");
            // 14 km is still accepted, since 16 km is refused, yet it is large enough that the
            // build is still running when Abbrechen is tapped.
            Zoome(49, 11, 14);

            DeviceScreen.Tap("MapCache.png");
            DeviceScreen.Answer("Gross");
            // The .db3 file appears as soon as the build starts, which shows the build is in
            // progress.
            Assert.True(DeviceScreen.WaitFor(() => File.Exists(Testgeraet.Datei("Cache", "Gross.db3"))));
            DeviceScreen.Tap("Abbrechen");
            DeviceScreen.Answer("Ok");

            Assert.True(DeviceScreen.WaitFor(() => !File.Exists(Testgeraet.Datei("Cache", "Gross.db3"))));
            Assert.Null(Dialog("angelegt"));
            Assert.IsType<MainPage>(DeviceScreen.CurrentPage);
        }

        [Fact]
        public void CachesPageListetUndLoeschtNachFrage()
        {
            Testgeraet.StarteAngemeldet(server);
            // 3·1024·1024/2 = 1 572 864 bytes, which the page lists as 1.5 MB in 1024-based
            // megabytes.
            File.WriteAllBytes(Testgeraet.Datei("Cache", "Alt.db3"), new byte[3 * 1024 * 1024 / 2]);
            DeviceScreen.OpenMenu();
            DeviceScreen.Tap("Einstellungen");
            DeviceScreen.Tap("Einstellen");

            string liste = DeviceScreen.Show();
            // The expected text is formatted in the current culture, so it reads "1,5 MB" under a
            // German culture.
            Assert.Contains($"\"{1.5:0.0} MB\"", liste);
            // The listed date is the file's date, which is today for a file just written.
            Assert.Contains(DateTime.Now.ToString("dd.MM.yyyy"), liste);
            DeviceScreen.Tap("Alt.db3");
            // Answering Abbrechen keeps the file; only Ok deletes it.
            DeviceScreen.Answer("Abbrechen");
            Assert.True(File.Exists(Testgeraet.Datei("Cache", "Alt.db3")));
            DeviceScreen.Tap("Alt.db3");
            Assert.Contains("Karten-Cache \"Alt\" löschen?", DeviceScreen.Dialogs.Last());
            DeviceScreen.Answer("Ok");

            Assert.False(File.Exists(Testgeraet.Datei("Cache", "Alt.db3")));
            Assert.DoesNotContain("Alt.db3", DeviceScreen.Show());
        }

        // Every tile of the region for each zoom 0..17: a full block whose corner tiles hold the region's corners.
        [Theory]
        [InlineData(-33.9, 151.2, 0.5)]
        [InlineData(0.0, 0.0, 0.2)]
        public void KachelzahlDerRegion(double lat, double lon, double km)
        {
            Testgeraet.StarteAngemeldet(server);
            Overlay(Wald, false);
            Grundkarte("keine");
            Zoome(lat, lon, km);
            MapSpan region = App.customMap.VisibleRegion;
            double west = region.Center.Longitude - region.LongitudeDegrees / 2, ost = region.Center.Longitude + region.LongitudeDegrees / 2;
            // The region's edges are its centre plus or minus half its span in degrees.
            double nord = region.Center.Latitude + region.LatitudeDegrees / 2, sued = region.Center.Latitude - region.LatitudeDegrees / 2;

            Assert.True(KartenCache("Region"));

            List<tiles> kacheln = Kacheln("Region");
            Assert.Contains($"mit {kacheln.Count} Karten angelegt", Dialog("angelegt"));
            for (int zoom = 0; zoom < 18; zoom++)
            {
                List<tiles> ebene = kacheln.Where(k => k.zoom_level == zoom).ToList();
                int x0 = ebene.Min(k => k.tile_column), x1 = ebene.Max(k => k.tile_column), y0 = ebene.Min(k => k.tile_row), y1 = ebene.Max(k => k.tile_row);
                // The distinct column/row pairs must fill the whole rectangle between the minimum
                // and maximum indices.
                Assert.Equal((x1 - x0 + 1) * (y1 - y0 + 1), ebene.Select(k => (k.tile_column, k.tile_row)).Distinct().Count());
                // Equal to the rectangle's size as well, so no tile is stored twice.
                Assert.Equal(ebene.Count, (x1 - x0 + 1) * (y1 - y0 + 1));
                CustomMap.TileXYZoomToBBox(x0, y0, zoom, out double n, out double s, out double e, out double w);
                // The north-west tile holds the region's west edge on its inclusive west side, and
                // its north edge on its inclusive north side.
                Assert.True(w <= west && west < e && s < nord && nord <= n, $"Zoom {zoom}: NW-Ecke");
                CustomMap.TileXYZoomToBBox(x1, y1, zoom, out n, out s, out e, out w);
                // The south-east tile holds the east edge up to its inclusive east side, and the
                // south edge from its inclusive south side.
                Assert.True(w < ost && ost <= e && s <= sued && sued < n, $"Zoom {zoom}: SO-Ecke");
            }
        }

        [Theory]
        [InlineData(0, 0, 0, 85.05113, -85.05113, 180.0, -180.0)]
        [InlineData(5, 2, 3, 66.51326, 40.97990, 90.0, 45.0)]
        [InlineData(8800, 5620, 14, 49.09545, 49.08106, 13.38135, 13.35938)]
        public void TileXYZoomToBBoxGibtNordSuedOstWest(int x, int y, int zoom, double nord, double sued, double ost, double west)
        {
            CustomMap.TileXYZoomToBBox(x, y, zoom, out double n, out double s, out double e, out double w);

            // Rounding to 5 decimals matches the precision of the expected values.
            Assert.Equal(new[] { nord, sued, ost, west }, new[] { n, s, e, w }.Select(v => Math.Round(v, 5)));
        }

        // Tile x 5, y 2, zoom 3: west 45, south 40.97990, east 90, north 66.51326.
        [Theory]
        [InlineData("VERSION=1.3.0&BBOX={boundingbox}", "false", "VERSION=1.3.0&BBOX=40.97990,45.00000,66.51326,90.00000")]
        [InlineData("VERSION=1.3.0&BBOX={boundingbox}", "true", "VERSION=1.3.0&BBOX=45.00000,40.97990,90.00000,66.51326")]
        [InlineData("VERSION=1.1.1&BBOX={boundingbox}", "False", "VERSION=1.1.1&BBOX=45.00000,40.97990,90.00000,66.51326")]
        [InlineData("VERSION=1.1.1&BBOX={boundingbox}", "TRUE", "VERSION=1.1.1&BBOX=40.97990,45.00000,66.51326,90.00000")]
        [InlineData("http://karte/{zoomlevel}/{x}/{y}.png", "false", "http://karte/3/5/2.png")]
        [InlineData("http://karte/{zoomlevel}/{y}/{x}.jpeg", "false", "http://karte/3/2/5.jpeg")]
        public void KachelanfrageNachVersionUndAchsentausch(string vorlage, string invertaxis, string erwartet)
        {
            // With version 1.3.0, BBOX is south,west,north,east unless invertaxis is true; 1.1.1
            // is the other way round. The flag is matched ignoring case. Tile templates substitute
            // {zoomlevel}, {x} and {y}.
            Assert.Equal(erwartet, new CustomTileProvider(vorlage, null, null, invertaxis, null, 100, -1).GetUrl(5, 2, 3));
        }

        // The layers are drawn in their order: a later one covers the earlier with its opacity.
        [Fact]
        public void CreateTileZeichnetLagenInReihenfolge()
        {
            // Starting the app registers IInterfaceMethods with DependencyService.
            Testgeraet.Starte();
            // Makes a plain 256×256 PNG in one colour.
            byte[] Flaeche(SKColor farbe)
            {
                using var bild = new SKBitmap(256, 256);
                bild.Erase(farbe);
                return bild.Encode(SKEncodedImageFormat.Png, 100).ToArray();
            }

            byte[] kachel = DependencyService.Get<IInterfaceMethods>().CreateTile(new List<CacheBytes> {
                new CacheBytes { bytes = Flaeche(SKColors.Red), opacity = 100 }, new CacheBytes { bytes = Flaeche(SKColors.Blue), opacity = 40 } });

            // Blue at 40 % over red gives red 255·0.6 = 153 and blue 255·0.4 = 102.
            Assert.Equal(new SKColor(153, 0, 102), Pixel(kachel, 10, 200));
        }

        // The opacity scales each pixel's own alpha, so transparent parts stay transparent.
        [Theory]
        [InlineData(255, 40, 102)]
        [InlineData(255, 0, 0)]
        [InlineData(255, 100, 255)]
        [InlineData(255, 160, 255)]
        [InlineData(0, 40, 0)]
        [InlineData(200, 50, 100)]
        public void CreateTileTransparenzInProzent(byte quellAlpha, int opacity, byte alpha)
        {
            Testgeraet.Starte();
            // An unpremultiplied bitmap keeps the colour channels at 200,30,10 whatever the alpha.
            using var quelle = new SKBitmap(256, 256, SKColorType.Rgba8888, SKAlphaType.Unpremul);
            quelle.Erase(new SKColor(200, 30, 10, quellAlpha));
            byte[] png = quelle.Encode(SKEncodedImageFormat.Png, 100).ToArray();

            byte[] kachel = DependencyService.Get<IInterfaceMethods>().CreateTile(new List<CacheBytes> { new CacheBytes { bytes = png, opacity = opacity } });

            SKColor pixel = Pixel(kachel, 10, 200);
            Assert.Equal(alpha, pixel.Alpha);
            // The colour is compared only where the result is fully opaque.
            if (alpha == 255)
                Assert.Equal(new SKColor(200, 30, 10), pixel);
        }
    }
}
