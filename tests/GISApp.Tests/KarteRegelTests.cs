/*
 * Each test starts the device with the shared server, sets the GPS position through the GISAPP_GPS
 * variable and drives the map with taps given as latitude and longitude. Geometry is built and
 * read with the helpers of KarteTests (Geo, OeffneKarte, DsGeo, Wert, Text, Bearbeiten, Zeigt), so
 * both classes work on the same record K-1 and file Massnahme.xml. Results are taken from the info
 * labels, the controls found on screen, the map's shapes and the GEO strings in the file.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using Xamarin.Forms.Platform.Android;
using Xunit;
using static GISApp.Tests.KarteTests;

namespace GISApp.Tests
{
    // The rules under the map jobs: measuring (RefreshInfo), WKT written and read back (ParseCoord),
    // the buttons of each edit state (RefreshButtons) and deleting geometry.
    [Collection("App")]
    public class KarteRegelTests
    {
        readonly Serverfixture server;

        public KarteRegelTests(Serverfixture server)
        {
            this.server = server;
            // The value "48.5;8.5" puts the GPS position at latitude 48.5, longitude 8.5; it is
            // set per test instance because a test in KarteTests clears the variable.
            Environment.SetEnvironmentVariable("GISAPP_GPS", "48.5;8.5");
        }

        /// <summary>
        /// A triangle written the way the app writes it: longitude first, seven decimals, and the
        /// ring not closed by repeating the first corner.
        /// </summary>
        const string Flaeche = "POLYGON ((8.5020000 48.4940000, 8.5060000 48.4940000, 8.5060000 48.4970000))";

        /// <summary>
        /// Points are "lat lon" separated by ";" and parsed with the invariant culture, so a test
        /// under de-DE still reads dots; the word "zurück" taps Back.png instead of the map.
        /// </summary>
        static void Tippen(string punkte)
        {
            foreach (string punkt in punkte.Split(';'))
                if (punkt == "zurück")
                    DeviceScreen.Tap("Back.png");
                else
                    DeviceScreen.MapTap(double.Parse(punkt.Split(' ')[0], CultureInfo.InvariantCulture), double.Parse(punkt.Split(' ')[1], CultureInfo.InvariantCulture));
        }

        // 0.001° north is 111.3 m, 0.001° east 74.2 m (a third less); areas close their ring.
        [Theory]
        [InlineData("Strecke messen", "48.494 8.494", "Länge: 0 m", null)]
        [InlineData("Strecke messen", "48.5 8.49;48.5 8.5", "Länge: 742 m", null)]
        [InlineData("Strecke messen", "48.494 8.494;48.503 8.494;48.503 8.503;zurück", "Länge: 1001 m", null)]
        [InlineData("Fläche messen", "48.494 8.494;48.503 8.494", "Umfang : 2003 m", "Fläche : 0.0000 ha")]
        [InlineData("Fläche messen", "48.496 8.494;48.5 8.494;48.5 8.5;48.496 8.5", "Umfang : 1781 m", "Fläche : 19.8272 ha")]
        [InlineData("Fläche messen", "48.496 8.5;48.5 8.5;48.5 8.494;48.496 8.494", "Umfang : 1781 m", "Fläche : 19.8272 ha")]
        public void MessenRechnetLaengeUmfangUndFlaeche(string werkzeug, string punkte, string info1, string info2)
        {
            // Worked cases: one point measures 0 m; 0.01° east is 742 m; with "zurück" the last of
            // three points is dropped and only the 0.009° northward leg, 1001 m, remains. Two area
            // points 0.009° apart go there and back around the closed ring, giving 2003 m and 0
            // ha, and the same rectangle tapped in either direction gives the same 19.8272 ha.
            Testgeraet.StarteAngemeldet(server);
            DeviceScreen.Tap("Messen.png");
            DeviceScreen.Tap(werkzeug);
            Tippen(punkte);

            Assert.Equal(info1, Text("lbInfo1"));
            // The area uses the culture's decimal separator, so a comma is turned into a dot
            // before comparing.
            if (info2 != null)
                Assert.Equal(info2, Text("lbInfo2").Replace(',', '.'));
        }

        // Geometry as the server sends it (blanks after commas or not, any case of the type word).
        [Theory]
        [InlineData("POINT", "POINT (8.5 48.5)", "48.5 8.5")]
        [InlineData("LINESTRING", "LINESTRING (8.494 48.494,8.498 48.494)", "48.494 8.494;48.494 8.498")]
        [InlineData("POLYGON", "Polygon ((8.502 48.494, 8.506 48.494, 8.506 48.497))", "48.494 8.502;48.494 8.506;48.497 8.506")]
        public void WktWirdInLonLatGelesen(string typ, string wkt, string punkte)
        {
            // The WKT holds longitude before latitude; the drawn points are compared as "lat lon",
            // so a swap would show as changed order.
            OeffneKarte(server, Geo(typ, wkt));

            // Takes the one polygon if there is one, else the one polyline, else all marker
            // positions; the three-corner polygon comes back with three points, so the ring is
            // drawn as written.
            string gezeichnet = DeviceScreen.Invoke(() => string.Join(";", (DeviceScreen.Map.Polygons.SingleOrDefault()?.Points ?? DeviceScreen.Map.Polylines.SingleOrDefault()?.Points ?? DeviceScreen.Map.Markers.Select(m => m.Position).ToList())
                .Select(p => string.Format(CultureInfo.InvariantCulture, "{0} {1}", p.Latitude, p.Longitude))));
            Assert.Equal(punkte, gezeichnet);
        }

        // A German phone writes dots all the same, and reads its own WKT back on the next start.
        [Fact]
        public void GeschriebenesWktWirdNachNeustartGleichGelesen()
        {
            OeffneKarte(server);
            // The culture is set inside Invoke because it belongs to the UI thread that runs the
            // app; the old one is saved and restored in finally, so later tests in the collection
            // run in the culture they started with.
            CultureInfo kultur = DeviceScreen.Invoke(() => CultureInfo.CurrentCulture);
            DeviceScreen.Invoke(() => CultureInfo.CurrentCulture = new CultureInfo("de-DE"));
            try
            {
                Bearbeiten("Polygon");
                // The first corner has seven decimals so that rounding or a comma would show in
                // the written GEO.
                Tippen("48.4941234 8.5021234;48.494 8.506;48.497 8.506");
                DeviceScreen.Tap("Ok.png");
                Bearbeiten("Punkt");
                Tippen("48.5023456 8.4987654");
                // Under de-DE the WKT still uses dots and seven decimals, with missing digits
                // padded with zeros (8.506 becomes 8.5060000).
                Assert.Equal(new[] { "POLYGON ((8.5021234 48.4941234, 8.5060000 48.4940000, 8.5060000 48.4970000))", "POINT (8.4987654 48.5023456)" }, DsGeo().Select(g => Wert(g, "GEO")));

                // Restarts on the same data folder, so the record and its GEO are read back from
                // the file.
                Testgeraet.Starte(Testgeraet.Daten);
                DeviceScreen.Tap("Massnahmen.png");
                DeviceScreen.Tap("K-1");
                DeviceScreen.Tap("MapEditW.png");
                // The latitudes come back exactly, so nothing was lost to culture or rounding.
                Assert.Equal(new[] { 48.4941234, 48.494, 48.497 }, DeviceScreen.Invoke(() => DeviceScreen.Map.Polygons.Single().Points.Select(p => p.Latitude).ToArray()));
                Assert.True(Zeigt(48.5023456, 8.4987654));
            }
            finally { DeviceScreen.Invoke(() => CultureInfo.CurrentCulture = kultur); }
        }

        /// <summary>
        /// Lists, in a fixed order, which of these controls DeviceScreen.Find returns; a name whose
        /// lookup throws InvalidOperationException counts as absent, as does null.
        /// </summary>
        static string Sichtbar() => string.Join(" ", new[] { "lbHelp", "lbInfo1", "lbInfo2", "btOk", "btCancel", "btBack", "btTrack", "btDelete", "btText" }.Where(name =>
        {
            try { return DeviceScreen.Find(name) != null; }
            catch (InvalidOperationException) { return false; }
        }));

        // A menu entry starts inserting, a tap selects; Cancel goes back to the plain map.
        [Theory]
        [InlineData("Punkt", "Neuer Punkt", "lbHelp btCancel btTrack")]
        [InlineData("Linie", "Neue Linie", "lbHelp lbInfo1 btOk btCancel btBack btTrack")]
        [InlineData("Polygon", "Neue Fläche", "lbHelp lbInfo1 lbInfo2 btOk btCancel btBack btTrack")]
        [InlineData("48.502 8.498", "Punkt löschen", "lbHelp btOk btCancel btDelete btText")]
        [InlineData("48.506 8.494", "Text löschen", "lbHelp btOk btCancel btDelete btText")]
        [InlineData("48.494 8.496", "Linie löschen", "lbHelp lbInfo1 btOk btCancel btDelete btText")]
        [InlineData("48.495 8.505", "Fläche löschen", "lbHelp lbInfo1 lbInfo2 btOk btCancel btDelete btText")]
        public void KnoepfeFolgenDemBearbeitungszustand(string aktion, string hilfe, string sichtbar)
        {
            // One element of each kind to select: a point at 48.502/8.498, a text at 48.506/8.494,
            // a line whose middle is 48.494/8.496 and the triangle Flaeche, which contains
            // 48.495/8.505.
            OeffneKarte(server, Geo("POINT", "POINT (8.4980000 48.5020000)") + Geo("TEXT", "POINT (8.4940000 48.5060000)", beschreibung: "Eiche")
                + Geo("LINESTRING", "LINESTRING (8.4940000 48.4940000, 8.4980000 48.4940000)") + Geo("POLYGON", Flaeche));

            // A row starting with a digit is a map tap that selects existing geometry; any other
            // row is an entry of the edit menu.
            if (char.IsDigit(aktion[0]))
                Tippen(aktion);
            else
                Bearbeiten(aktion);

            // The rows show the pattern: inserting has btTrack, line and area add btOk and btBack,
            // while a selection has btOk, btDelete and btText; lbInfo1 appears for lines and
            // areas, lbInfo2 only for areas.
            Assert.Equal(hilfe, Text("lbHelp"));
            Assert.Equal(sichtbar, Sichtbar());
            DeviceScreen.Tap("Cancel.png");
            // After Cancel none of these controls remains.
            Assert.Equal("", Sichtbar());
        }

        // Geometry the server knows (it has an ID) is only marked deleted, so the deletion reaches the server.
        [Theory]
        [InlineData("POINT", "POINT (8.4980000 48.5020000)", "48.502 8.498", true)]
        [InlineData("LINESTRING", "LINESTRING (8.4940000 48.4940000, 8.4980000 48.4940000)", "48.494 8.496", true)]
        [InlineData("POLYGON", Flaeche, "48.495 8.505", false)]
        [InlineData("TEXT", "POINT (8.4940000 48.5060000)", "48.506 8.494", false)]
        public void LoeschenMarkiertMitIdUndEntferntOhne(string typ, string wkt, string punkt, bool mitId)
        {
            // The element under test, with ID 7 when mitId, plus an untouched point at 48.51/8.51
            // that must survive the deletion.
            OeffneKarte(server, Geo(typ, wkt, mitId ? "<ID>7</ID>" : "", typ == "TEXT" ? "Eiche" : "") + Geo("POINT", "POINT (8.5100000 48.5100000)"));

            Tippen(punkt);
            DeviceScreen.Tap("Delete.png");

            XmlNode[] geo = DsGeo();
            // An element with an ID stays in the file, marked by a DATUM_GELOESCHT stamp; one
            // without is removed, leaving only the extra point.
            Assert.Equal(mitId ? 2 : 1, geo.Length);
            if (mitId)
                Assert.Matches(@"^\d{8}_\d{6}$", Wert(geo[0], "DATUM_GELOESCHT"));
            // In both cases the last DS_GEO is the extra point, which must not be marked.
            Assert.Null(Wert(geo.Last(), "DATUM_GELOESCHT"));
            // On the map only the extra point is left, and no line or area, whether the element
            // was marked or removed.
            Assert.Equal(new[] { "48.51 8.51" }, DeviceScreen.Invoke(() => DeviceScreen.Map.Markers.Select(m => string.Format(CultureInfo.InvariantCulture, "{0} {1}", m.Position.Latitude, m.Position.Longitude)).ToArray()));
            Assert.Empty(DeviceScreen.Invoke(() => DeviceScreen.Map.Polygons.Concat<object>(DeviceScreen.Map.Polylines).ToList()));
        }
    }
}
