/*
 * Shared helpers at the top build DS_GEO nodes, start the device with one Pflanzung record "K-1",
 * open its map, and read back Massnahme.xml and the map's markers; KarteRegelTests uses them too.
 * The tests then walk the map through DeviceScreen: drawing stored geometry, inserting each kind
 * by tap or GPS, moving, changing texts, measuring without writing, switching a category in the
 * layer menu, centering, place search and keeping the camera over a restart. Results are checked
 * both in the file, reread on each DsGeo call, and on the map.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Android.Gms.Maps.Model;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace GISApp.Tests
{
    // The map jobs through the map page and CustomMapRenderer on the device's GoogleMap; GPS at 48.5/8.5.
    [Collection("App")]
    public class KarteTests
    {
        readonly Serverfixture server;

        public KarteTests(Serverfixture server)
        {
            this.server = server;
            // Set per instance because ZentrierenWirdGespeichertUndGpsAnzeigeFolgtDemSignal clears
            // it to take the position away.
            Environment.SetEnvironmentVariable("GISAPP_GPS", "48.5;8.5");
        }

        /// <summary>
        /// Builds one DS_GEO with a fresh GUID unless guid is given, SRID 4326, and the text of
        /// mehr appended as is, such as &lt;ID&gt;7&lt;/ID&gt;, &lt;PICTURE&gt; or &lt;SYMBOL&gt;.
        /// </summary>
        internal static string Geo(string typ, string wkt, string mehr = "", string beschreibung = "", string guid = null) =>
            $"<DS_GEO><GUID>{guid ?? Guid.NewGuid().ToString()}</GUID><TYP>{typ}</TYP><BESCHREIBUNG>{beschreibung}</BESCHREIBUNG><GEO>{wkt}</GEO><SRID>4326</SRID>{mehr}</DS_GEO>";

        // Logs in with one Pflanzung record "K-1" holding the geometry; the map page is shown.
        internal static void StarteMit(Serverfixture server, string geo) =>
            Testgeraet.StarteMitDaten(server, $"<PFLANZUNG><DS><GUID>{Guid.NewGuid()}</GUID><KOPF><GUID>{Guid.NewGuid()}</GUID><Name>K-1</Name><DATUM>20240501</DATUM><REVIER>Nordwald</REVIER></KOPF>"
                + $"<PFLANZEN /><MARKER>0</MARKER><EINSATZFLAECHE_GEO>{geo}</EINSATZFLAECHE_GEO></DS></PFLANZUNG>");

        // The record's map, opened from the record list and its edit page.
        internal static void OeffneKarte(Serverfixture server, string geo = "")
        {
            StarteMit(server, geo);
            DeviceScreen.Tap("Massnahmen.png");
            DeviceScreen.Tap("K-1");
            // MapEditW.png on the record's page opens the map of that record, titled "Pflanzung:
            // K-1".
            DeviceScreen.Tap("MapEditW.png");
        }

        /// <summary>
        /// Loads Massnahme.xml anew on each call, so it shows what the app has written so far;
        /// nodes come in document order across all records.
        /// </summary>
        internal static XmlNode[] DsGeo()
        {
            var doc = new XmlDocument();
            doc.Load(Testgeraet.Datei("Massnahme.xml"));
            return doc.SelectNodes("//DS_GEO").Cast<XmlNode>().ToArray();
        }

        /// <summary>
        /// Gives null when the field is absent, so tests can tell a missing TOOLTIP or
        /// DATUM_GELOESCHT from an empty one.
        /// </summary>
        internal static string Wert(XmlNode geo, string feld) => geo.SelectSingleNode(feld)?.InnerText;

        /// <summary>
        /// Reads a label on the UI thread; the cast throws if the named control is not a Label.
        /// </summary>
        internal static string Text(string name) => DeviceScreen.Invoke(() => ((Label)DeviceScreen.Find(name)).Text);

        internal static LatLng[] Marker => DeviceScreen.Invoke(() => DeviceScreen.Map.Markers.Select(m => m.Position).ToArray());

        /// <summary>
        /// The tolerance of 1e-7 degrees matches the seven decimals written into GEO.
        /// </summary>
        internal static bool Zeigt(double lat, double lon) => Marker.Any(p => Math.Abs(p.Latitude - lat) < 1e-7 && Math.Abs(p.Longitude - lon) < 1e-7);

        // Opens the edit menu and taps one of its entries.
        internal static void Bearbeiten(string eintrag)
        {
            DeviceScreen.Tap("MapEdit.png");
            DeviceScreen.Tap(eintrag);
        }

        [Fact]
        public void KarteDerMassnahmeZeichntAlleElementeUndPasstDenAusschnittAn()
        {
            // One of each kind: four point-like kinds (POINT, TEXT, PICTURE, SYMBOL) a thousandth
            // of a degree apart, a line far to the south-west and a triangle to the north-east.
            OeffneKarte(server, Geo("POINT", "POINT (8.5000000 48.5000000)") + Geo("TEXT", "POINT (8.5010000 48.5000000)", beschreibung: "Eiche")
                + Geo("PICTURE", "POINT (8.5020000 48.5000000)", "<PICTURE>bild.jpg</PICTURE>") + Geo("SYMBOL", "POINT (8.5030000 48.5000000)", "<SYMBOL>Hochstand</SYMBOL>")
                + Geo("LINESTRING", "LINESTRING (8.4000000 48.4500000, 8.4100000 48.4600000)") + Geo("POLYGON", "POLYGON ((8.5100000 48.5100000, 8.5200000 48.5100000, 8.5200000 48.5200000))"));

            Assert.IsType<MainPage>(DeviceScreen.CurrentPage);
            Assert.Equal("Pflanzung: K-1", DeviceScreen.CurrentPage.Title);
            // Every point-like kind is drawn as a marker at its own position.
            foreach (double lon in new[] { 8.5, 8.501, 8.502, 8.503 })
                Assert.True(Zeigt(48.5, lon), "Punkt bei " + lon);
            DeviceScreen.Invoke(() =>
            {
                Assert.Equal(new[] { 48.45, 48.46 }, DeviceScreen.Map.Polylines.Single().Points.Select(p => p.Latitude));
                // The triangle keeps three corners; the ring is not closed by a fourth point.
                Assert.Equal(new[] { 8.51, 8.52, 8.52 }, DeviceScreen.Map.Polygons.Single().Points.Select(p => p.Longitude));
                // The camera shows the whole record, the line in the south-west as well as the area in the north-east.
                LatLngBounds sicht = DeviceScreen.Map.Projection.VisibleRegion.LatLngBounds;
                Assert.True(sicht.Southwest.Latitude <= 48.45 && sicht.Southwest.Longitude <= 8.40, "Linie außerhalb");
                Assert.True(sicht.Northeast.Latitude >= 48.52 && sicht.Northeast.Longitude >= 8.52, "Fläche außerhalb");
            });
        }

        [Fact]
        public void EinfuegenPerTippSchreibtDsGeoJederArt()
        {
            // A four-byte file serves as the picture; GISAPP_PICTURE gives its path, which the
            // test expects in PICTURE, and finally clears the variable for the other tests.
            string bild = Path.Combine(Testgeraet.NeuerOrdner(), "foto.jpg");
            File.WriteAllBytes(bild, new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
            Environment.SetEnvironmentVariable("GISAPP_PICTURE", bild);
            try
            {
                OeffneKarte(server);
                // The point is written on the map tap itself; point mode has no Ok button, so the
                // next menu entry can follow directly.
                Bearbeiten("Punkt");
                DeviceScreen.MapTap(48.502, 8.494);
                // btMapEditPunktText asks for description and tooltip first and writes a POINT
                // carrying both at the next tap, while btMapEditText writes a TEXT.
                Bearbeiten("btMapEditPunktText");
                DeviceScreen.Enter("Beschreibung:", "P1");
                DeviceScreen.Enter("Tooltip:", "Hinweis");
                DeviceScreen.Tap("Ok");
                DeviceScreen.MapTap(48.504, 8.494);
                Bearbeiten("btMapEditText");
                DeviceScreen.Enter("Beschreibung:", "Eiche");
                DeviceScreen.Tap("Ok");
                DeviceScreen.MapTap(48.506, 8.494);
                Bearbeiten("Bild");
                // The picture comes from the "Kamera" answer, here the file named by
                // GISAPP_PICTURE.
                DeviceScreen.Answer("Kamera");
                DeviceScreen.MapTap(48.502, 8.498);
                Bearbeiten("Symbol");
                DeviceScreen.Tap("Hochstand");
                DeviceScreen.MapTap(48.504, 8.498);
                Bearbeiten("Linie");
                DeviceScreen.MapTap(48.494, 8.494);
                DeviceScreen.MapTap(48.494, 8.498);
                DeviceScreen.MapTap(48.497, 8.498);
                // Back.png drops the third vertex, so the line keeps two points; Ok.png then
                // finishes it.
                DeviceScreen.Tap("Back.png");
                DeviceScreen.Tap("Ok.png");
                Bearbeiten("Polygon");
                DeviceScreen.MapTap(48.494, 8.502);
                DeviceScreen.MapTap(48.494, 8.506);
                DeviceScreen.MapTap(48.497, 8.506);
                DeviceScreen.Tap("Ok.png");
            }
            finally { Environment.SetEnvironmentVariable("GISAPP_PICTURE", null); }

            XmlNode[] geo = DsGeo();
            // Rows appear in the order of insertion, one DS_GEO per element.
            Assert.Equal(new[] { "POINT", "POINT", "TEXT", "PICTURE", "SYMBOL", "LINESTRING", "POLYGON" }, geo.Select(g => Wert(g, "TYP")));
            Assert.Equal(new[] { "POINT (8.4940000 48.5020000)", "POINT (8.4940000 48.5040000)", "POINT (8.4940000 48.5060000)", "POINT (8.4980000 48.5020000)",
                "POINT (8.4980000 48.5040000)", "LINESTRING (8.4940000 48.4940000, 8.4980000 48.4940000)", "POLYGON ((8.5020000 48.4940000, 8.5060000 48.4940000, 8.5060000 48.4970000))" },
                geo.Select(g => Wert(g, "GEO")));
            Assert.All(geo, g => Assert.Equal("4326", Wert(g, "SRID")));
            // All seven GUIDs differ.
            Assert.Equal(7, geo.Select(g => Wert(g, "GUID")).Distinct().Count());
            Assert.Equal(new[] { "P1", "Hinweis" }, new[] { Wert(geo[1], "BESCHREIBUNG"), Wert(geo[1], "TOOLTIP") });
            Assert.Equal("Eiche", Wert(geo[2], "BESCHREIBUNG"));
            Assert.Equal(bild, Wert(geo[3], "PICTURE"));
            Assert.Equal("Hochstand", Wert(geo[4], "SYMBOL"));
            // The plain point gets no TOOLTIP element at all, which Wert shows as null.
            Assert.Null(Wert(geo[0], "TOOLTIP"));
        }

        [Fact]
        public void EinfuegenPerGpsInJedemModus()
        {
            OeffneKarte(server);
            Bearbeiten("Punkt");
            // Track.png inserts at the GPS position 48.5/8.5 in point mode, as a tap there would.
            DeviceScreen.Tap("Track.png");
            Bearbeiten("btMapEditText");
            DeviceScreen.Enter("Beschreibung:", "GPS");
            DeviceScreen.Tap("Ok");
            // After the text dialog, the next Track.png writes a TEXT at the GPS position.
            DeviceScreen.Tap("Track.png");
            Bearbeiten("Linie");
            DeviceScreen.MapTap(48.494, 8.494);
            // In line and area mode the GPS position is added as the next vertex after the tapped
            // ones.
            DeviceScreen.Tap("Track.png");
            DeviceScreen.Tap("Ok.png");
            Bearbeiten("Polygon");
            DeviceScreen.MapTap(48.494, 8.506);
            DeviceScreen.MapTap(48.506, 8.506);
            DeviceScreen.Tap("Track.png");
            DeviceScreen.Tap("Ok.png");

            Assert.Equal(new[] { "POINT (8.5000000 48.5000000)", "POINT (8.5000000 48.5000000)", "LINESTRING (8.4940000 48.4940000, 8.5000000 48.5000000)",
                "POLYGON ((8.5060000 48.4940000, 8.5060000 48.5060000, 8.5000000 48.5000000))" }, DsGeo().Select(g => Wert(g, "GEO")));
            Assert.Equal("TEXT", Wert(DsGeo()[1], "TYP"));
        }

        [Fact]
        public void VerschiebenMitOkSchreibtMitAbbrechenNicht()
        {
            string flaeche = "POLYGON ((8.5020000 48.4940000, 8.5060000 48.4940000, 8.5060000 48.4970000))";
            OeffneKarte(server, Geo("POINT", "POINT (8.4980000 48.5020000)") + Geo("POLYGON", flaeche));

            // The first tap selects the point, the drag moves it, and Ok writes it.
            DeviceScreen.MapTap(48.502, 8.498);
            DeviceScreen.MapDrag(48.502, 8.498, 48.503, 8.499);
            DeviceScreen.Tap("Ok.png");
            // Selecting the triangle and dragging its corner 48.497/8.506 to 48.499/8.507 updates
            // the area label at once, but Cancel throws the move away.
            DeviceScreen.MapTap(48.495, 8.505);
            DeviceScreen.MapDrag(48.497, 8.506, 48.499, 8.507);
            Assert.Contains("Fläche : ", Text("lbInfo2"));
            DeviceScreen.Tap("Cancel.png");

            // The triangle is unchanged; the moved point is now stored after it.
            Assert.Equal(new[] { flaeche, "POINT (8.4990000 48.5030000)" }, DsGeo().Select(g => Wert(g, "GEO")));
            // The point's marker is at its new place, the corner marker back at its old one, and
            // nothing remains at the dragged-to place.
            Assert.True(Zeigt(48.503, 8.499) && Zeigt(48.497, 8.506) && !Zeigt(48.499, 8.507));
            Assert.Equal(48.497, DeviceScreen.Invoke(() => DeviceScreen.Map.Polygons.Single().Points[2].Latitude));
        }

        [Theory]
        [InlineData("POINT", "POINT (8.4980000 48.5020000)", 48.502, 8.498)]
        [InlineData("TEXT", "POINT (8.4980000 48.5020000)", 48.502, 8.498)]
        [InlineData("LINESTRING", "LINESTRING (8.4940000 48.4940000, 8.4980000 48.4940000)", 48.494, 8.496)]
        [InlineData("POLYGON", "POLYGON ((8.5020000 48.4940000, 8.5060000 48.4940000, 8.5060000 48.4970000))", 48.495, 8.505)]
        public void BeschreibungUndTooltipAendern(string typ, string wkt, double lat, double lon)
        {
            // Each kind that can carry a text starts with the description "alt" and is selected by
            // a tap on it or on its line or area.
            OeffneKarte(server, Geo(typ, wkt, beschreibung: "alt"));

            DeviceScreen.MapTap(lat, lon);
            DeviceScreen.Tap("Text.png");
            DeviceScreen.Enter("Beschreibung:", "neu");
            DeviceScreen.Enter("Tooltip:", "Tipp");
            // Two quick taps on Ok: the second lands while the box is closing.
            DeviceScreen.Invoke(() => { var ok = (Button)DeviceScreen.Find("Ok"); ok.SendClicked(); ok.SendClicked(); });
            // Lets the work queued by both clicks finish before the checks.
            DeviceScreen.Idle();

            // The second click must neither raise an error nor write a second DS_GEO; Single below
            // fails on a duplicate.
            Assert.Empty(DeviceScreen.Errors);
            XmlNode geo = DsGeo().Single();
            // Only BESCHREIBUNG and TOOLTIP change; type and GEO stay as they were.
            Assert.Equal(new[] { typ, wkt, "neu", "Tipp" }, new[] { Wert(geo, "TYP"), Wert(geo, "GEO"), Wert(geo, "BESCHREIBUNG"), Wert(geo, "TOOLTIP") });
            // No marker stays draggable, so the selection has ended.
            Assert.False(DeviceScreen.Invoke(() => DeviceScreen.Map.Markers.Any(m => m.Draggable)));
        }

        [Fact]
        public void MessenZeigtLaengeUmfangUndFlaecheOhneZuSchreiben()
        {
            // The triangle's record is not opened here; the overview map only shows it after the
            // Pflanzung layer is switched on.
            StarteMit(server, Geo("POLYGON", "POLYGON ((8.4000000 48.4000000, 8.4200000 48.4000000, 8.4200000 48.4200000))"));
            DeviceScreen.Tap("Layers.png");
            DeviceScreen.Tap("CheckOff.png", "Pflanzung");
            // The record's map, opened from the overview and closed again, leaves the overview measuring.
            DeviceScreen.MapTap(48.405, 8.415);
            // Opens the record's map from its edit page, and two Backs lead to the overview map
            // again.
            DeviceScreen.Tap("MapEditW.png");
            DeviceScreen.Back();
            DeviceScreen.Back();
            // File text and marker count are taken before measuring, to show that measuring writes
            // nothing and leaves no markers behind.
            string vorher = File.ReadAllText(Testgeraet.Datei("Massnahme.xml"));
            int ecken = Marker.Length;

            DeviceScreen.Tap("Messen.png");
            DeviceScreen.Tap("Strecke messen");
            DeviceScreen.MapTap(48.494, 8.494);
            DeviceScreen.MapTap(48.503, 8.494);
            DeviceScreen.MapTap(48.503, 8.503);
            // The legs are about 1001.7 m north and 667.8 m east, summing to 1669 m.
            Assert.Equal("Länge: 1669 m", Text("lbInfo1"));
            DeviceScreen.Tap("Ok.png");
            DeviceScreen.Tap("Messen.png");
            DeviceScreen.Tap("Fläche messen");
            DeviceScreen.MapTap(48.494, 8.494);
            DeviceScreen.MapTap(48.503, 8.494);
            DeviceScreen.MapTap(48.503, 8.503);
            // Closing the ring adds the hypotenuse of about 1203.9 m, giving 2873 m.
            Assert.Equal("Umfang : 2873 m", Text("lbInfo1"));
            // The regex accepts a dot or a comma, as the decimal separator follows the culture.
            Assert.Matches(@"^Fläche : 33[.,]4585 ha$", Text("lbInfo2"));
            DeviceScreen.Tap("Ok.png");

            Assert.Equal(vorher, File.ReadAllText(Testgeraet.Datei("Massnahme.xml")));
            Assert.Empty(DeviceScreen.Errors);
            Assert.Equal(ecken, Marker.Length);
            // After measuring, the area opens its record again.
            DeviceScreen.MapTap(48.405, 8.415);
            // A tap inside the triangle opens its record's EditPage, so measuring left the map
            // taps working as before.
            Assert.IsType<EditPage>(DeviceScreen.CurrentPage);
        }

        [Fact]
        public void KategorieImEbenenmenueBlendetIhreElementeEinUndAus()
        {
            // Without opening the record, the overview shows none of its elements while the
            // category is off.
            StarteMit(server, Geo("POINT", "POINT (8.4980000 48.5020000)") + Geo("LINESTRING", "LINESTRING (8.4940000 48.4940000, 8.4980000 48.4940000)"));
            Assert.Empty(Marker);

            DeviceScreen.Tap("Layers.png");
            // CheckOff.png next to "Pflanzung" switches the category on; CheckOn.png later
            // switches it off.
            DeviceScreen.Tap("CheckOff.png", "Pflanzung");
            Assert.True(Zeigt(48.502, 8.498));
            Assert.Single(DeviceScreen.Invoke(() => DeviceScreen.Map.Polylines.ToList()));

            DeviceScreen.Tap("Layers.png");
            DeviceScreen.Tap("CheckOn.png", "Pflanzung");
            Assert.Empty(Marker);
            Assert.Empty(DeviceScreen.Invoke(() => DeviceScreen.Map.Polylines.ToList()));
        }

        [Fact]
        public void ZentrierenWirdGespeichertUndGpsAnzeigeFolgtDemSignal()
        {
            Testgeraet.StarteAngemeldet(server);
            DeviceScreen.Tap("Messen.png");
            DeviceScreen.Tap("Ortssuche");
            // The place search first moves the camera away from the GPS position.
            DeviceScreen.Answer("Freiburg");

            DeviceScreen.Tap("Zentrieren.png");

            // Zentrieren is stored as true in PropertyStore.forms, the file Xamarin.Forms keeps
            // Application.Current.Properties in.
            Assert.Contains("<Key>Zentrieren</Key><Value i:type=\"a:boolean\" xmlns:a=\"http://www.w3.org/2001/XMLSchema\">true", File.ReadAllText(Testgeraet.Datei("PropertyStore.forms")));
            Assert.Equal(Color.FromRgba(0, 255, 0, 200), DeviceScreen.Invoke(() => DeviceScreen.Find("btZentrieren").GetValue(VisualElement.BackgroundColorProperty)));
            // WaitFor waits until the camera is back on the GPS latitude 48.5 or the limit passes.
            Assert.True(DeviceScreen.WaitFor(() => Math.Abs(DeviceScreen.Map.CameraPosition.Target.Latitude - 48.5) < 1e-6, 10), "nicht zentriert");
            Assert.True(DeviceScreen.WaitFor(() => App.viewStatus.labelGps.TextColor == Color.Green, 15), "GPS nicht grün");
            // Clearing GISAPP_GPS takes the position away; the label must turn red and the icon
            // become finder_red.png.
            Environment.SetEnvironmentVariable("GISAPP_GPS", null);
            Assert.True(DeviceScreen.WaitFor(() => App.viewStatus.labelGps.TextColor == Color.Red && ((FileImageSource)App.viewStatus.iconGps.Source).File == "finder_red.png", 15), "GPS nicht rot");
        }

        [Theory]
        [InlineData("Freiburg", 47.999, 7.8421, null)]
        [InlineData("Atlantis", 48.5, 8.5, "[Alert] Ortssuche: Adresse konnte nicht gefunden werden. [OK]")]
        public void OrtssucheBewegtDieKarteOderMeldetUnbekannteAdresse(string ort, double lat, double lon, string meldung)
        {
            Testgeraet.StarteAngemeldet(server);
            DeviceScreen.Tap("Messen.png");
            DeviceScreen.Tap("Ortssuche");
            DeviceScreen.Answer(ort);

            // An unknown place gives the alert and leaves the camera at the start position, the
            // GPS position 48.5/8.5; Freiburg moves it to 47.999/7.8421 with no alert.
            Assert.Equal(meldung, DeviceScreen.Dialogs.LastOrDefault(d => d.StartsWith("[Alert]")));
            LatLng mitte = DeviceScreen.Invoke(() => DeviceScreen.Map.CameraPosition.Target);
            // Compared at four decimals.
            Assert.Equal((lat, lon), (Math.Round(mitte.Latitude, 4), Math.Round(mitte.Longitude, 4)));
        }

        [Fact]
        public void KamerabewegungWirdGespeichertUndNaechsterStartOeffnetDort()
        {
            Testgeraet.StarteAngemeldet(server);
            DeviceScreen.Tap("Messen.png");
            DeviceScreen.Tap("Ortssuche");
            DeviceScreen.Answer("Freudenstadt");

            // Restarts on the same folder; the camera must open where the search left it.
            Testgeraet.Starte(Testgeraet.Daten);

            LatLng mitte = DeviceScreen.Invoke(() => DeviceScreen.Map.CameraPosition.Target);
            Assert.Equal((48.4633, 8.4111), (Math.Round(mitte.Latitude, 4), Math.Round(mitte.Longitude, 4)));
            // Region_Radius is kept as a double in Application.Current.Properties; rounded to
            // three decimals it is 1.
            Assert.Equal(1.0, Math.Round((double)DeviceScreen.Invoke(() => Application.Current.Properties["Region_Radius"]), 3));
        }
    }
}
