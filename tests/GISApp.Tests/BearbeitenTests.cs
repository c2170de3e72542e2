/*
 * UI tests that create, check, copy and template Pflanzung records through DeviceScreen, then read
 * the saved XML files back to verify fields, GUIDs and the running number. Each test boots the
 * device with Testgeraet, either logged in against the shared Serverfixture or with given record
 * and template XML, opens a list with Menue from ListenTests and drives taps, entries and dialog
 * answers in the order a user would. The number offered for a new record follows the one kept
 * under Application.Current.Properties["PFLANZUNG"] (P-4 stored gives P-5), which some tests
 * preset on the UI thread. The unqualified Datei loads a file as XmlDocument, while
 * Testgeraet.Datei gives its path.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using static GISApp.Tests.ListenTests;

namespace GISApp.Tests
{
    /// <summary>
    /// xUnit runs the classes of the "App" collection one after another and hands each the same
    /// Serverfixture through this constructor, so no two of them drive DeviceScreen at the same
    /// time.
    /// </summary>
    [Collection("App")]
    public class BearbeitenTests
    {
        readonly Serverfixture server;

        public BearbeitenTests(Serverfixture server) => this.server = server;

        // The entry of the KOPF field "Name" (caption "Nummer").
        static string Nummer => ((Entry)DeviceScreen.Find("Name")).Text ?? "";

        /// <summary>
        /// Opens the list given by liste through the menu and taps Neu.png to start a blank record;
        /// the first test expects this record to show the tabs Allgemein and Pflanzen.
        /// </summary>
        static void NeueMassnahme(string liste = "Gerät")
        {
            Menue(liste);
            DeviceScreen.Tap("Neu.png");
        }

        /// <summary>
        /// Swaps Console.Out for a StringWriter while aktion runs and returns everything written,
        /// which is where toasts appear as "[Toast] ..." lines. The finally block puts the old
        /// writer back even if aktion throws; without it every later test would write into this
        /// test's StringWriter.
        /// </summary>
        static string Bildschirmlog(Action aktion)
        {
            TextWriter alt = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { aktion(); }
            finally { Console.SetOut(alt); }
            return log.ToString();
        }

        [Fact]
        public void NeueMassnahmeSpeichernUndNummerieren()
        {
            Testgeraet.StarteAngemeldet(server);
            NeueMassnahme();
            // With nothing saved yet there is no number to count on from, so the field starts
            // empty.
            Assert.Equal("", Nummer);
            Assert.NotNull(DeviceScreen.Find("Allgemein"));
            Assert.NotNull(DeviceScreen.Find("Pflanzen"));

            // The entry is found by its caption "Nummer", while the Nummer property reads the same
            // field through its name "Name".
            DeviceScreen.Enter("Nummer", "P-7");
            // The magnifier opens a SuchePage; tapping "Buchenhain" there takes the value back
            // into the form, which is why REVIER reads Buchenhain below.
            DeviceScreen.Tap("Luppe.png");
            Assert.IsType<SuchePage>(DeviceScreen.CurrentPage);
            DeviceScreen.Tap("Buchenhain");
            DeviceScreen.Enter("Fläche (ha)", "2,5");
            // Only the save tap is logged, so the toast checked next must come from saving.
            string log = Bildschirmlog(() => DeviceScreen.Tap("Save.png"));

            Assert.Contains("[Toast] Maßnahme wurde gespeichert", log);
            XmlDocument doc = Datei("Massnahme.xml");
            // Picks the KOPF of the record named P-7, wherever it sits among the DS nodes.
            XmlNode kopf = doc.SelectSingleNode("//DS[KOPF/Name='P-7']/KOPF");
            // Expected KOPF values: DATUM is today as yyyyMMdd, FLAECHE keeps the typed comma
            // ("2,5"), the untouched GEZAEUNT is "False" and a new record gets STATUS "neu".
            Assert.Equal(new[] { DateTime.Today.ToString("yyyyMMdd"), "Buchenhain", "2,5", "False", "neu" },
                new[] { "DATUM", "REVIER", "FLAECHE", "GEZAEUNT", "STATUS" }.Select(f => kopf[f].InnerText));
            // DATUM_ANDERUNG holds a time stamp of eight date digits, an underscore and six time
            // digits, so only its shape can be checked.
            Assert.Matches(@"^\d{8}_\d{6}$", kopf["DATUM_ANDERUNG"].InnerText);
            Assert.Equal("3", doc.SelectSingleNode("WFP/MASSNAHME_VERSION").InnerText);
            // With ?. a missing MARKER gives null and fails as a plain inequality instead of a
            // NullReferenceException.
            Assert.Equal("0", kopf.ParentNode["MARKER"]?.InnerText);
            // After saving P-7 the next new record is offered P-8: the trailing number is counted
            // up by one.
            DeviceScreen.Back();
            DeviceScreen.Tap("Neu.png");
            Assert.Equal("P-8", Nummer);
        }

        /// <summary>
        /// Each row gives the number, the REVIER value, the control tapped afterwards and the
        /// expected error, or null when nothing is missing. A blank Nummer blocks the switch to the
        /// Pflanzen tab, a REVIER of a single space counts as missing and blocks saving, and with
        /// both filled the tab switch goes through and P-1 is expected in Massnahme.xml without
        /// tapping Save.
        /// </summary>
        [Theory]
        [InlineData("", "Nordwald", "Pflanzen", "Eingabe fehlt (Nummer)!")]
        [InlineData("P-1", " ", "Save.png", "Eingabe fehlt (Revier)!")]
        [InlineData("P-1", "Nordwald", "Pflanzen", null)]
        public void PflichtfelderSperrenSpeichernUndTabwechsel(string nummer, string revier, string taste, string meldung)
        {
            Testgeraet.StarteAngemeldet(server);
            NeueMassnahme();
            DeviceScreen.Enter("Nummer", nummer);
            DeviceScreen.Enter("Revier", revier);

            DeviceScreen.Tap(taste);

            // Only [Alert] dialogs are compared; an empty array means no alert at all, and a
            // message means exactly one alert of the form "[Alert] Fehler: ... [Ok]".
            Assert.Equal(meldung == null ? new string[0] : new[] { $"[Alert] Fehler: {meldung} [Ok]" }, DeviceScreen.Dialogs.Where(d => d.StartsWith("[Alert]")));
            // The raw file text is searched for <Name>P-1</Name>: it must be there exactly when no
            // field was missing.
            Assert.Equal(meldung == null, File.ReadAllText(Testgeraet.Datei("Massnahme.xml")).Contains("<Name>P-1</Name>"));
            // The Pflanzen tab shows a "Hinzufügen" button, so its presence in the screen dump
            // tells that the tab switch took place.
            Assert.Equal(meldung == null, DeviceScreen.Show().Contains("\"Hinzufügen\""));
        }

        [Fact]
        public void TabellenzeilenUeberDetailseite()
        {
            // Two table rows: z-1 carries an ID, z-2 has none. After both are removed only Buche
            // comes back from the file, marked by DATUM_GELOESCHT, while Fichte is gone.
            string zeilen = "<PFLANZEN><DS_TABLE><GUID>z-1</GUID><ID>5</ID><BAUMART>Buche</BAUMART><ANZAHL>10</ANZAHL><PFLANZDATUM>20240501</PFLANZDATUM></DS_TABLE>"
                + "<DS_TABLE><GUID>z-2</GUID><BAUMART>Fichte</BAUMART><ANZAHL>20</ANZAHL><PFLANZDATUM>20240501</PFLANZDATUM></DS_TABLE></PFLANZEN>";
            Testgeraet.StarteMitDaten(server, $"<PFLANZUNG>{Ds("P-1", rest: zeilen)}</PFLANZUNG>");
            Menue("Gerät");
            DeviceScreen.Tap("P-1");
            DeviceScreen.Tap("Pflanzen");

            // Each row is opened, removed, and the removal confirmed with Answer(true).
            foreach (string baumart in new[] { "Buche", "Fichte" })
            {
                DeviceScreen.Tap(baumart);
                DeviceScreen.Tap("Entfernen");
                DeviceScreen.Answer(true);
            }
            // A new row saved without a Baumart raises the alert checked at the end.
            DeviceScreen.Tap("Hinzufügen");
            DeviceScreen.Tap("Save.png");
            DeviceScreen.Answer(true);
            // The second attempt picks Eiche through the search page, sets Anzahl 40 and saves the
            // row; the row is then reopened with Bearbeiten and changed to 45, and the last
            // Save.png saves the whole record.
            DeviceScreen.Tap("Luppe.png");
            DeviceScreen.Tap("Eiche");
            DeviceScreen.Enter("Anzahl", "40");
            DeviceScreen.Tap("Save.png");
            DeviceScreen.Tap("Eiche");
            DeviceScreen.Tap("Bearbeiten");
            DeviceScreen.Enter("Anzahl", "45");
            DeviceScreen.Tap("Save.png");
            DeviceScreen.Tap("Save.png");

            Assert.Contains("[Alert] Fehler: Eingabe fehlt (Baumart)! [Ok]", DeviceScreen.Dialogs);
            // The removed rows no longer appear on the screen even though Buche is still stored.
            Assert.DoesNotContain("Buche", DeviceScreen.Show());
            XmlNode[] zeile = Datei("Massnahme.xml").SelectNodes("//PFLANZEN/DS_TABLE").Cast<XmlNode>().ToArray();
            Assert.Equal(new[] { "Buche", "Eiche" }, zeile.Select(z => z["BAUMART"].InnerText));
            // Only the row with an ID keeps a deletion stamp.
            Assert.Matches(@"^\d{8}_\d{6}$", zeile[0]["DATUM_GELOESCHT"].InnerText);
            // The edit to 45 replaced the first value, and a row added on the device gets today as
            // PFLANZDATUM.
            Assert.Equal(new[] { "45", DateTime.Today.ToString("yyyyMMdd") }, new[] { zeile[1]["ANZAHL"].InnerText, zeile[1]["PFLANZDATUM"].InnerText });
        }

        // Without a stored number (no record of the category was made on this device) a copy keeps the name.
        [Theory]
        [InlineData("Speichern und Kopie", "Ja", "Massnahme.xml", "P-2", "Pflanzung", "P-1")]
        [InlineData("Speichern und Kopie", "Nein", "Massnahme.xml", "P-1", "Pflanzung", null)]
        [InlineData("Vorlage erstellen", "Nein", "Vorlage.xml", "", "Pflanzung - Vorlage", "P-1")]
        public void KopieUndVorlageErstellen(string befehl, string kartenelemente, string datei, string name, string titel, string nummer)
        {
            // The record holds one point g-1 in EINSATZFLAECHE_GEO, so the copy's geometry can be
            // told apart by its GUID.
            string geo = "<PFLANZEN /><EINSATZFLAECHE_GEO><DS_GEO><GUID>g-1</GUID><TYP>POINT</TYP><BESCHREIBUNG /><GEO>Point (11.5 48.5)</GEO><SRID>4326</SRID></DS_GEO></EINSATZFLAECHE_GEO>";
            Testgeraet.StarteMitDaten(server, $"<PFLANZUNG>{Ds("P-1", rest: geo)}</PFLANZUNG>");
            // Application.Current.Properties is touched on the UI thread through Invoke; the
            // stored "PFLANZUNG" value is the number the copy counts on from (P-1 gives P-2). The
            // null row leaves it unset, and the copy then keeps the name P-1.
            if (nummer != null)
                DeviceScreen.Invoke(() => Application.Current.Properties["PFLANZUNG"] = nummer);
            Menue("Gerät");
            DeviceScreen.Tap("P-1");

            DeviceScreen.Tap(befehl);
            // Answers whether map elements are taken over: "Ja" copies EINSATZFLAECHE_GEO, "Nein"
            // leaves it out.
            DeviceScreen.Answer(kartenelemente);

            // The copy is the last DS of the target file: Massnahme.xml for a copy, Vorlage.xml
            // for a template.
            XmlNode kopie = Datei(datei).SelectNodes("//DS").Cast<XmlNode>().Last();
            Assert.Equal(name, kopie.SelectSingleNode("KOPF/Name").InnerText);
            Assert.Equal("Nordwald", kopie.SelectSingleNode("KOPF/REVIER").InnerText);
            // The copy gets a GUID of its own rather than the original's.
            Assert.NotEqual(Datei("Massnahme.xml").SelectSingleNode("//DS[KOPF/Name='P-1']/GUID").InnerText, kopie["GUID"].InnerText);
            Assert.Equal(kartenelemente == "Ja", kopie["EINSATZFLAECHE_GEO"] != null);
            // Copied geometry gets new GUIDs too: g-1 stays only in the original, as the next line
            // checks.
            Assert.Null(kopie.SelectSingleNode(".//DS_GEO[GUID='g-1']"));
            Assert.NotNull(Datei("Massnahme.xml").SelectSingleNode("//DS[KOPF/Name='P-1']//DS_GEO[GUID='g-1']"));
            // The page left open is the copy itself: its title shows Pflanzung, or "Pflanzung -
            // Vorlage" for a template, and its Nummer field the new name.
            Assert.Equal((titel, name), (DeviceScreen.CurrentPage.Title, Nummer));
            // No error may have been recorded on the device during the copy.
            Assert.Empty(DeviceScreen.Errors);
        }

        // A field type the form shows in an entry but that is neither varchar nor numeric (here float and int)
        // keeps its own value, in the record's tab and in a table row, and the fields after it keep theirs.
        [Fact]
        public void AndereDatentypenWerdenGespeichert()
        {
            Testgeraet.StarteAngemeldet(server);
            // Turns every numeric(10,2) field into float and every numeric(8) field into int in
            // Config.xml; the restart on the next line is needed so the app reads the changed
            // config.
            File.WriteAllText(Testgeraet.Datei("Config.xml"), File.ReadAllText(Testgeraet.Datei("Config.xml")).Replace("numeric(10,2)", "float").Replace("numeric(8)", "int"));
            Testgeraet.Starte(Testgeraet.Daten);
            NeueMassnahme();
            DeviceScreen.Enter("Nummer", "T-1");
            DeviceScreen.Enter("Revier", "Nordwald");
            DeviceScreen.Enter("Fläche (ha)", "2,5");
            DeviceScreen.Enter("Bemerkung", "Hang");
            // The table row in the Pflanzen tab goes through the same changed field types as the
            // KOPF fields.
            DeviceScreen.Tap("Pflanzen");
            DeviceScreen.Tap("Hinzufügen");
            DeviceScreen.Tap("Luppe.png");
            DeviceScreen.Tap("Eiche");
            DeviceScreen.Enter("Anzahl", "40");
            DeviceScreen.Tap("Save.png");
            DeviceScreen.Tap("Save.png");

            XmlNode ds = Datei("Massnahme.xml").SelectSingleNode("//DS[KOPF/Name='T-1']");
            // Both the converted field FLAECHE and BEMERKUNG after it keep what was typed.
            Assert.Equal(new[] { "2,5", "Hang" }, new[] { ds.SelectSingleNode("KOPF/FLAECHE").InnerText, ds.SelectSingleNode("KOPF/BEMERKUNG").InnerText });
            Assert.Equal(new[] { "Eiche", "40" }, new[] { ds.SelectSingleNode("PFLANZEN/DS_TABLE/BAUMART").InnerText, ds.SelectSingleNode("PFLANZEN/DS_TABLE/ANZAHL").InnerText });
        }

        [Fact]
        public void NeueMassnahmeAusVorlage()
        {
            // The second XML is the template data that ends up in Vorlage.xml: one template with a
            // blank Name, REVIER "Am Weiher" and BEMERKUNG "Vorlage".
            Testgeraet.StarteMitDaten(server, $"<PFLANZUNG>{Ds("P-4")}</PFLANZUNG>", $"<PFLANZUNG>{Ds("", kopf: "<DATUM /><REVIER>Am Weiher</REVIER><BEMERKUNG>Vorlage</BEMERKUNG>")}</PFLANZUNG>");
            // With P-4 stored, a record made from the template is offered P-5.
            DeviceScreen.Invoke(() => Application.Current.Properties["PFLANZUNG"] = "P-4");
            // The GUID of P-4 is read first, to show later that the original record survives.
            string quelle = Datei("Massnahme.xml").SelectSingleNode("//DS[KOPF/Name='P-4']/GUID").InnerText;
            Menue("Vorlagen");

            // Tapping the template in the Vorlagen list opens a new record filled from it and
            // numbered like any new record.
            DeviceScreen.Tap("Am Weiher");
            Assert.Equal("P-5", Nummer);
            DeviceScreen.Tap("Save.png");

            XmlNode neu = Datei("Massnahme.xml").SelectSingleNode("//DS[KOPF/Name='P-5']");
            XmlNode vorlage = Datei("Vorlage.xml").SelectSingleNode("//DS");
            Assert.Equal("Vorlage", neu.SelectSingleNode("KOPF/BEMERKUNG").InnerText);
            // The new record gets its own GUID instead of the template's, and the template keeps
            // its blank Name.
            Assert.NotEqual(vorlage["GUID"].InnerText, neu["GUID"].InnerText);
            Assert.NotNull(Datei("Massnahme.xml").SelectSingleNode($"//DS[GUID='{quelle}']"));
            Assert.Equal("", vorlage.SelectSingleNode("KOPF/Name").InnerText);
            DeviceScreen.Back();
            // P-5 was saved, so the next new record is P-6.
            DeviceScreen.Tap("Neu.png");
            Assert.Equal("P-6", Nummer);
        }

        // A template is never numbered: a new template (Name blank) does not become the base of the
        // numbering, and a template tapped before any record was saved opens with Name blank.
        [Fact]
        public void VorlagenAendernDieNummerierungNicht()
        {
            // No records, one template with a blank Name; Ds fills REVIER with Nordwald, which is
            // why the template is tapped by that text.
            Testgeraet.StarteMitDaten(server, "", $"<PFLANZUNG>{Ds("")}</PFLANZUNG>");
            Menue("Vorlagen");
            DeviceScreen.Tap("Nordwald");
            Assert.Equal("", Nummer);
            // Saving from the template as P-1 makes P-1 the base of the numbering.
            DeviceScreen.Enter("Nummer", "P-1");
            DeviceScreen.Tap("Save.png");
            DeviceScreen.Back();

            // A new template saved with its Name left blank must not replace that base.
            NeueMassnahme("Vorlagen");
            DeviceScreen.Tap("Save.png");
            DeviceScreen.Back();
            NeueMassnahme();

            // P-2 follows P-1, so the blank template was passed over.
            Assert.Equal("P-2", Nummer);
            Assert.Empty(DeviceScreen.Errors);
        }
    }
}
