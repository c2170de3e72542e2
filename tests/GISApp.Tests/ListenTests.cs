/*
 * Drives the app's record lists on the test device. Each test writes records into Massnahme.xml
 * and Vorlage.xml through Testgeraet.StarteMitDaten and opens a list from the flyout menu. It then
 * acts on rows and checks the shown list, the XML files in the data folder, the backup files and
 * the shared exports. Ds builds one record, Liste reads the Name of every shown row on the UI
 * thread, and Menue switches lists. The "App" collection gives all tests one Serverfixture and
 * keeps them from running side by side.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace GISApp.Tests
{
    /// <summary>
    /// Joins the collection whose fixture starts the server replacement once, so records sent by
    /// other tests may already be on it.
    /// </summary>
    [Collection("App")]
    public class ListenTests
    {
        readonly Serverfixture server;

        /// <summary>
        /// xUnit passes in the collection's one Serverfixture instance.
        /// </summary>
        public ListenTests(Serverfixture server) => this.server = server;

        // A record of the sample config as the app keeps it: kopf are the fields of its KOPF tab besides Name, rest its other tabs.
        internal static string Ds(string name, string marker = "0", string kopf = "<DATUM>20240501</DATUM><REVIER>Nordwald</REVIER>", string rest = "<PFLANZEN />") =>
            $"<DS><GUID>{Guid.NewGuid()}</GUID><KOPF><GUID>{Guid.NewGuid()}</GUID><Name>{name}</Name>{kopf}</KOPF>{rest}<MARKER>{marker}</MARKER></DS>";

        /// <summary>
        /// Path parts are relative to Testgeraet.Daten, so this reads from the data folder of the
        /// most recent start.
        /// </summary>
        internal static XmlDocument Datei(params string[] pfad)
        {
            var doc = new XmlDocument();
            doc.Load(Testgeraet.Datei(pfad));
            return doc;
        }

        // The first value of each row the record list shows (the Name).
        internal static string[] Liste() =>
            DeviceScreen.Invoke(() => ((IEnumerable<clsMassnahme>)((ListView)DeviceScreen.Find("listviewAuswahl")).ItemsSource).Select(m => m.VALUE[0]).ToArray());

        /// <summary>
        /// Every list switch in these tests goes through the flyout, just as a user's tap would.
        /// </summary>
        internal static void Menue(string eintrag)
        {
            DeviceScreen.OpenMenu();
            DeviceScreen.Tap(eintrag);
        }

        // S-1 is an older record without MARKER, which the combined view counts as stored on the device.
        [Fact]
        public void MenueZeigtListenUndSuche()
        {
            // MARKER 0, 1 and 2 put P-1, P-2 and P-3 in the device, outbox and server lists; S-1
            // lies in a second category, SCHADEN.
            Testgeraet.StarteMitDaten(server, $"<PFLANZUNG>{Ds("P-1")}{Ds("P-2", "1")}{Ds("P-3", "2")}</PFLANZUNG><SCHADEN>{Ds("S-1").Replace("<MARKER>0</MARKER>", "")}</SCHADEN>",
                $"<PFLANZUNG>{Ds("V-1")}</PFLANZUNG>");

            // Builds one string per menu entry, page title and shown names, for example "Gerät:
            // P-1".
            string[] listen = new[] { "Gerät", "Server", "Postausgang", "Vorlagen" }
                .Select(e => { Menue(e); return DeviceScreen.CurrentPage.Title + ": " + string.Join(",", Liste()); }).ToArray();

            // Each list shows only the records of its MARKER value, and the Vorlagen list reads
            // Vorlage.xml instead.
            Assert.Equal(new[] { "Gerät: P-1", "Server: P-3", "Postausgang: P-2", "Vorlagen: V-1" }, listen);
            Menue("Gerät");
            // With all categories shown, the device list adds S-1 from SCHADEN but still leaves
            // out the outbox and server records.
            Menue("Alle anzeigen");
            Assert.Equal(new[] { "P-1", "S-1" }, Liste());
            DeviceScreen.Tap("LuppeW.png");
            // The lower-case "s-" still finds S-1, so the search ignores case.
            DeviceScreen.Enter("entrySuche", "s-");
            Assert.Equal(new[] { "S-1" }, Liste());
            // Going back to the category view limits the list to PFLANZUNG again.
            Menue("Kategorien anzeigen");
            Assert.Equal(new[] { "P-1" }, Liste());
        }

        // Only the category of the record is in Massnahme.xml, as after the first records of a new device.
        [Theory]
        [InlineData(true, false, true)]
        [InlineData(false, true, true)]
        [InlineData(false, false, false)]
        public void LoeschenPerWischen(bool mitId, bool autoBackup, bool bestaetigt)
        {
            // An ID marks a record the server already knows, and it changes what a delete does.
            Testgeraet.StarteMitDaten(server, $"<PFLANZUNG>{Ds("P-1", kopf: mitId ? "<ID>17</ID><DATUM /><REVIER />" : "<DATUM /><REVIER />")}{Ds("P-2")}</PFLANZUNG>");
            // The AutoBackup setting is read from Application.Current.Properties, so it is set on
            // the UI thread before the list opens.
            DeviceScreen.Invoke(() => Application.Current.Properties["AutoBackup"] = autoBackup);
            Menue("Gerät");

            DeviceScreen.Tap("Delete.png", "P-1");
            // Answers the confirmation dialog; false cancels the delete.
            DeviceScreen.Answer(bestaetigt);

            Assert.Empty(DeviceScreen.Errors);
            XmlNode ds = Datei("Massnahme.xml").SelectSingleNode("//DS[KOPF/Name='P-1']");
            // Cases: with an ID, a confirmed delete keeps the DS and adds DATUM_GELOESCHT; without
            // one, it removes the DS; a cancel changes nothing.
            Assert.Equal(bestaetigt && !mitId, ds == null);
            Assert.Equal(bestaetigt && mitId, ds?.SelectSingleNode("KOPF/DATUM_GELOESCHT") != null);
            // The list drops P-1 whenever the delete was confirmed, whether it was removed or only
            // marked.
            Assert.Equal(bestaetigt ? new[] { "P-2" } : new[] { "P-1", "P-2" }, Liste());
            // The Backup folder may not exist at all when no backup was written.
            string[] backups = Directory.Exists(Testgeraet.Datei("Backup")) ? Directory.GetFiles(Testgeraet.Datei("Backup"), "DELE_*.xml") : new string[0];
            Assert.Equal(autoBackup ? 1 : 0, backups.Length);
            // The automatic backup is a DELE_ file holding the deleted record.
            Assert.All(backups, b => Assert.Contains("<Name>P-1</Name>", File.ReadAllText(b)));
        }

        [Fact]
        public void TeilenUndPdf()
        {
            // A PFLANZEN table row gives P-2 content for the PDF's table.
            string zeile = "<PFLANZEN><DS_TABLE><GUID>z-1</GUID><BAUMART>Eiche</BAUMART><ANZAHL>40</ANZAHL><PFLANZDATUM>20240502</PFLANZDATUM></DS_TABLE></PFLANZEN>";
            Testgeraet.StarteMitDaten(server, $"<PFLANZUNG>{Ds("P-1")}{Ds("P-2", rest: zeile)}</PFLANZUNG>");
            Menue("Gerät");

            DeviceScreen.Tap("Teilen.png", "P-2");
            DeviceScreen.Tap("Pdf.png", "P-2");
            // Shares every record of the list, written as Shared/Massnahme.xml.
            DeviceScreen.Tap("Alles teilen");

            Assert.Empty(DeviceScreen.Errors);
            XmlDocument einer = Datei("Shared", "PFLANZUNG.xml");
            Assert.Equal("P-2", einer.SelectSingleNode("WFP/MASSNAHME/PFLANZUNG/DS/KOPF/Name").InnerText);
            // Sharing one record writes only that DS, in a file named after its category, with the
            // APP block filled.
            Assert.Single(einer.SelectNodes("//DS"));
            Assert.NotEmpty(einer.SelectSingleNode("WFP/APP/DEVICE_ID").InnerText);
            Assert.Equal(2, Datei("Shared", "Massnahme.xml").SelectNodes("//DS").Count);
            // Any failure in sharing or PDF output would show as an alert dialog.
            Assert.DoesNotContain(DeviceScreen.Dialogs, d => d.StartsWith("[Alert]"));
            // Latin1 maps each byte to one char, so the PDF bytes can be searched as text.
            string pdf = Encoding.Latin1.GetString(File.ReadAllBytes(Testgeraet.Datei("Shared", "PFLANZUNG.pdf")));
            Assert.StartsWith("%PDF", pdf);
            // A font subset's name carries a "+" prefix, so the PDF embeds the DejaVuSans font.
            Assert.Contains("+DejaVuSans", pdf);
            Assert.Equal(1, new iTextSharp.text.pdf.PdfReader(Testgeraet.Datei("Shared", "PFLANZUNG.pdf")).NumberOfPages);
        }
    }
}
