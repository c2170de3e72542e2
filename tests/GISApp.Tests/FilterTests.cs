/*
 * Checks the filter of a record list in two ways: through the filter page, whose settings must end
 * up in Config.xml and hide the failing records, and directly through App.Filter on one hand-made
 * record per case. Each field's filter is stored as FILTER_VALUE in the form operator;value;second
 * value, and FILTER_AKTIV switches the category's filter on. App.configdoc is changed on the UI
 * thread through DeviceScreen.Invoke, since it is the config the running app uses.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using static GISApp.Tests.ListenTests;

namespace GISApp.Tests
{
    [Collection("App")]
    public class FilterTests
    {
        readonly Serverfixture server;

        public FilterTests(Serverfixture server) => this.server = server;

        /// <summary>
        /// Builds the KOPF fields the filters look at; values are written as stored, dates as
        /// yyyyMMdd and areas with a comma.
        /// </summary>
        static string Kopf(string datum, string revier, string flaeche, string gezaeunt) =>
            $"<DATUM>{datum}</DATUM><REVIER>{revier}</REVIER><FLAECHE>{flaeche}</FLAECHE><GEZAEUNT>{gezaeunt}</GEZAEUNT>";

        [Fact]
        public void FilterseiteSpeichertUndFiltertListe()
        {
            // P-5 passes every filter; each other record fails exactly one of them.
            Testgeraet.StarteMitDaten(server, "<PFLANZUNG>" + Ds("P-1", kopf: Kopf("20240110", "Nordwald", "2,5", "True"))
                + Ds("P-2", kopf: Kopf("20240301", "Buchenhain", "2,5", "True")) + Ds("P-3", kopf: Kopf("20240301", "Nordwald", "5", "True"))
                + Ds("P-4", kopf: Kopf("20240301", "Nordwald", "2,5", "False")) + Ds("P-5", kopf: Kopf("20240301", "Nordwald", "2,5", "True")) + "</PFLANZUNG>");
            Menue("Gerät");

            // FilterOff.png is the icon of an inactive filter; after saving it is replaced by
            // FilterOn.png.
            DeviceScreen.Tap("FilterOff.png");
            DeviceScreen.Tap("checkAktiv");
            DeviceScreen.Pick("DATUM", "größer");
            // The date is typed as dd.MM.yyyy and stored as 20240201.
            DeviceScreen.Enter("DATUM", "01.02.2024");
            DeviceScreen.Pick("FLAECHE", "von-bis");
            DeviceScreen.Enter("FLAECHE", "2");
            // "FLAECHE#2" is the second entry of the von-bis range, the upper bound.
            DeviceScreen.Enter("FLAECHE#2", "4");
            DeviceScreen.Pick("REVIER", "ein");
            // "nord" matches "Nordwald" as a part of it regardless of case, as the WEIH row of
            // FilterOperatoren also shows.
            DeviceScreen.Enter("REVIER", "nord");
            DeviceScreen.Pick("GEZAEUNT", "ein");
            // Tapping GEZAEUNT sets the value True to be matched.
            DeviceScreen.Tap("GEZAEUNT");
            DeviceScreen.Tap("Save.png");

            // P-1 fails the date, P-2 the REVIER, P-3 the area 5 outside 2 to 4 and P-4 the
            // GEZAEUNT flag, leaving only P-5.
            Assert.Equal(new[] { "P-5" }, Liste());
            Assert.NotNull(DeviceScreen.Find("FilterOn.png"));
            XmlDocument config = Datei("Config.xml");
            Assert.Equal("1", config.SelectSingleNode("WFP/CONFIG/PFLANZUNG/FILTER_AKTIV").InnerText);
            // FILTER_VALUE follows the order of the FIELD nodes in Config.xml, not the order of
            // entry; the first field was left alone and reads "aus;;".
            Assert.Equal(new[] { "aus;;", "größer;20240201;", "ein;nord;", "von-bis;2;4", "ein;True;" },
                config.SelectNodes("WFP/CONFIG/PFLANZUNG/TAB/FIELD/FILTER_VALUE").Cast<XmlNode>().Select(f => f.InnerText));

            // A second category gets its filter switched on with no field set; stackFilters then
            // holds two images whose background colours are compared in order.
            DeviceScreen.Tap("Waldschaden");
            DeviceScreen.Tap("FilterOff.png");
            DeviceScreen.Tap("checkAktiv");
            DeviceScreen.Tap("Save.png");
            Assert.Equal(new[] { "#FF2E7D32", "#FFC62828" }, DeviceScreen.Invoke(() =>
                ((StackLayout)DeviceScreen.Find("stackFilters")).Children.OfType<Image>().Select(i => i.BackgroundColor.ToHex()).ToArray()));
        }

        // App.Filter on a record of PFLANZUNG with the filter switched on and one field's FILTER_VALUE set.
        [Theory]
        [InlineData("DATUM", "von-bis;20240101;20240131", "20240131", true)]
        [InlineData("DATUM", "von-bis;20240101;20240131", "20240201", false)]
        [InlineData("DATUM", "größer;20240101;", "20231231", false)]
        [InlineData("DATUM", "kleiner;20240101;", "20240101", true)]
        [InlineData("DATUM", "gleich;20240101;", "20240102", false)]
        [InlineData("FLAECHE", "von-bis;1;3", "2,5", true)]
        [InlineData("FLAECHE", "größer;2;", "1,5", false)]
        [InlineData("FLAECHE", "kleiner;2;", "1,5", true)]
        [InlineData("FLAECHE", "gleich;2,5;", "2.5", true)]
        [InlineData("REVIER", "ein;WEIH;", "Am Weiher", true)]
        [InlineData("REVIER", "ein;nord;", "Buchenhain", false)]
        [InlineData("REVIER", "aus;;", "Buchenhain", true)]
        [InlineData("GEZAEUNT", "ein;True;", "false", false)]
        [InlineData("GEZAEUNT", "ein;False;", "False", true)]
        public void FilterOperatoren(string feld, string filter, string wert, bool sichtbar)
        {
            // A new data folder with only Config.xml and Layers.xml, so no record or earlier
            // filter is in play.
            string daten = Testgeraet.NeuerOrdner();
            foreach (string datei in new[] { "Config.xml", "Layers.xml" })
                File.Copy(Path.Combine(server.Daten, datei), Path.Combine(daten, datei));
            Testgeraet.Starte(daten);

            bool ergebnis = DeviceScreen.Invoke(() =>
            {
                App.configdoc.SelectSingleNode("WFP/CONFIG/PFLANZUNG/FILTER_AKTIV").InnerText = "1";
                // Appends a FILTER_VALUE to the chosen field only, leaving every other field
                // unfiltered.
                App.configdoc.SelectSingleNode($"WFP/CONFIG/PFLANZUNG/TAB/FIELD[NAME='{feld}']").AppendChild(App.configdoc.CreateElement("FILTER_VALUE")).InnerText = filter;
                var ds = new XmlDocument();
                // The record holds just the field under test.
                ds.LoadXml($"<DS><KOPF><{feld}>{wert}</{feld}></KOPF></DS>");
                // Example rows: von-bis includes its upper end (20240131 passes), kleiner lets the
                // equal date 20240101 through, gleich reads "2.5" and "2,5" as the same number,
                // and "aus" lets everything pass.
                return App.Filter(ds.DocumentElement, 0, null);
            });

            Assert.Equal(sichtbar, ergebnis);
        }
    }
}
