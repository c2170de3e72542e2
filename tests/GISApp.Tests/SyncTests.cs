/*
 * Exercises sending records to the server replacement and fetching them back. Records built by
 * Datensatz go into Massnahme.xml and are sent from the editor, by a row's icon, from the outbox
 * or by timer. Geraet reads the device's file and AufServer the server's Massnahmen.xml. MARKER 0
 * means a record only on the device, 1 waiting in the outbox and 2 in step with the server.
 * Zugangsdaten changes the stored password to make sends fail or succeed. The picture tests check
 * that a picture file goes up as Base64 and comes back as a file under Pictures named by its geo
 * GUID.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.AspNetCore.Builder;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;

namespace GISApp.Tests
{
    [Collection("App")]
    public class SyncTests
    {
        readonly Serverfixture server;
        /// <summary>
        /// Content of the picture file, expected back unchanged byte for byte.
        /// </summary>
        static readonly byte[] Bild = { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3, 0xFF, 0xD9 };

        public SyncTests(Serverfixture server) => this.server = server;

        // A record of the category PFLANZUNG as the app keeps it, with a picture point when bild is given.
        static string Datensatz(string guid, string name, string marker, string bild = null, string geo = null) =>
            $"<DS><GUID>{guid}</GUID><KOPF><GUID>{Guid.NewGuid()}</GUID><Name>{name}</Name><DATUM>20240501</DATUM><REVIER>Nordwald</REVIER></KOPF>"
            + (marker == null ? "" : $"<MARKER>{marker}</MARKER>")
            + (bild == null ? "" : $"<EINSATZFLAECHE_GEO><DS_GEO><GUID>{geo}</GUID><TYP>PICTURE</TYP><BESCHREIBUNG /><GEO>POINT (11.1000000 48.1000000)</GEO><SRID>4326</SRID><PICTURE>{bild}</PICTURE></DS_GEO></EINSATZFLAECHE_GEO>")
            + "</DS>";

        // Logs in, puts the records into the device's Massnahme.xml and starts the app again on them.
        void StarteMit(params string[] datensaetze)
        {
            // Massnahme.xml is written after the login, and the restart on the same folder makes
            // the app load it.
            Testgeraet.StarteAngemeldet(server);
            File.WriteAllText(Testgeraet.Datei("Massnahme.xml"), $"<WFP><MASSNAHME><PFLANZUNG>{string.Concat(datensaetze)}</PFLANZUNG></MASSNAHME></WFP>");
            Testgeraet.Starte(Testgeraet.Daten);
        }

        static XmlNode Geraet(string guid)
        {
            var doc = new XmlDocument();
            doc.Load(Testgeraet.Datei("Massnahme.xml"));
            // Finds the record by its top-level GUID anywhere in the file; null when it is absent.
            return doc.SelectSingleNode($"//DS[GUID='{guid}']");
        }

        XmlNode AufServer(string guid)
        {
            var doc = new XmlDocument();
            // The server's store lies in the shared fixture's folder, so it holds records of
            // earlier tests too; new GUIDs keep tests apart.
            doc.Load(Path.Combine(server.Daten, "Massnahmen.xml"));
            return doc.SelectSingleNode($"//DS[GUID='{guid}']");
        }

        /// <summary>
        /// Saves a new password on the credentials page; later server calls use it.
        /// </summary>
        static void Zugangsdaten(string passwort)
        {
            DeviceScreen.OpenMenu();
            DeviceScreen.Tap("Zugangsdaten");
            DeviceScreen.Enter("entryPasswort", passwort);
            DeviceScreen.Tap("Save.png");
        }

        /// <summary>
        /// Leaves a new record open in the editor with Nummer and Revier filled.
        /// </summary>
        static void NeuerDatensatz(string nummer)
        {
            DeviceScreen.OpenMenu();
            DeviceScreen.Tap("Gerät");
            DeviceScreen.Tap("Neu.png");
            DeviceScreen.Enter("Nummer", nummer);
            DeviceScreen.Enter("Revier", "Buchenhain");
        }

        /// <summary>
        /// Text of the outbox label, "Postausgang (n)".
        /// </summary>
        static string Postausgang => ((Label)DeviceScreen.Find("labelPostausgang")).Text;

        [Fact]
        public void FalschesPasswortBleibtAufLoginSeite()
        {
            Testgeraet.StarteAngemeldet(server, "falsch");

            Assert.IsType<LoginPage>(DeviceScreen.CurrentPage);
            // A refused login writes no Config.xml, so the next start shows the login page again.
            Assert.False(File.Exists(Testgeraet.Datei("Config.xml")));
            Assert.Contains("Benutzer oder Passwort falsch", Testgeraet.Log);
        }

        [Fact]
        public void SendenAusBearbeitungGehtAnServer()
        {
            Testgeraet.StarteAngemeldet(server);
            NeuerDatensatz("S-1");

            // The mail icon in the editor sends the open record and returns to the list.
            DeviceScreen.Tap("Mail.png");

            Assert.IsType<AuswahlPage>(DeviceScreen.CurrentPage);
            var doc = new XmlDocument();
            doc.Load(Testgeraet.Datei("Massnahme.xml"));
            XmlNode ds = doc.SelectSingleNode("//DS[KOPF/Name='S-1']");
            string guid = ds.SelectSingleNode("GUID").InnerText;
            // MARKER 2 and the ID the server gave: the records were fetched again after the post.
            Assert.Equal("2", ds.SelectSingleNode("MARKER").InnerText);
            Assert.NotEmpty(ds.SelectSingleNode("KOPF/ID").InnerText);
            // The server stored the Revier typed in the editor.
            Assert.Equal("Buchenhain", AufServer(guid).SelectSingleNode("KOPF/REVIER").InnerText);
            // The APP block, filled before the post and sent with it.
            Assert.All(new[] { "NAME", "DATUM", "VERSION", "DEVICE_ID", "DEVICE_MODEL", "DEVICE_NAME", "DEVICE_MANUFACTURER" },
                n => Assert.NotEmpty(doc.SelectSingleNode("WFP/APP/" + n).InnerText));
        }

        [Fact]
        public void WischenSendetBildAlsBase64()
        {
            // The picture lies outside the data folder at first, so the check at the end shows a
            // copy was made.
            string guid = Guid.NewGuid().ToString(), geo = Guid.NewGuid().ToString(), bild = Path.Combine(Testgeraet.NeuerOrdner(), "foto.jpg");
            File.WriteAllBytes(bild, Bild);
            StarteMit(Datensatz(guid, "W-1", "0", bild, geo));
            DeviceScreen.OpenMenu();
            DeviceScreen.Tap("Gerät");

            // Tapping the mail icon on a row sends that record straight from the device list.
            DeviceScreen.Tap("Mail.png", "W-1");

            Assert.Equal(Convert.ToBase64String(Bild), AufServer(guid).SelectSingleNode("EINSATZFLAECHE_GEO/DS_GEO/PICTURE").InnerText);
            // The server keeps no MARKER; it exists only on the device.
            Assert.Null(AufServer(guid).SelectSingleNode("MARKER"));
            XmlNode ds = Geraet(guid);
            Assert.Equal("2", ds.SelectSingleNode("MARKER").InnerText);
            // After the fetch, PICTURE points to Pictures/<geo>.jpg instead of the original path.
            Assert.Equal(Testgeraet.Datei("Pictures", geo + ".jpg"), ds.SelectSingleNode("EINSATZFLAECHE_GEO/DS_GEO/PICTURE").InnerText);
            Assert.Equal(Bild, File.ReadAllBytes(Testgeraet.Datei("Pictures", geo + ".jpg")));
        }

        [Fact]
        public void AbgelehntesSendenBleibtImPostausgang()
        {
            Testgeraet.StarteAngemeldet(server);
            // The wrong password is set before the record exists, so its send is refused.
            Zugangsdaten("falsch");
            NeuerDatensatz("A-1");

            DeviceScreen.Tap("Mail.png");

            var doc = new XmlDocument();
            doc.Load(Testgeraet.Datei("Massnahme.xml"));
            string guid = doc.SelectSingleNode("//DS[KOPF/Name='A-1']/GUID").InnerText;
            Assert.Equal("1", Geraet(guid).SelectSingleNode("MARKER").InnerText);
            // The server's refusal is kept in a per-record log file named by the record's GUID.
            Assert.Contains("Benutzer oder Passwort falsch", File.ReadAllText(Testgeraet.Datei("Log", guid + ".xml")));
            // The label updates asynchronously, so this waits up to 15 s for it.
            Assert.True(DeviceScreen.WaitFor(() => Postausgang == "Postausgang (1)", 15));

            Zugangsdaten(Serverfixture.Passwort);
            DeviceScreen.OpenMenu();
            DeviceScreen.Tap("Postausgang");
            // With the right password again, the outbox upload sends the waiting record.
            DeviceScreen.Tap("Upload.png");

            Assert.Equal("2", Geraet(guid).SelectSingleNode("MARKER").InnerText);
            Assert.Equal("Postausgang (0)", Postausgang);
        }

        // A picture that can't be read stops the send with an error; once it can, the next send goes out.
        [Fact]
        public void FehlgeschlagenesSendenSperrtWeiteresSendenNicht()
        {
            // The picture path has no file yet, and the record already waits in the outbox.
            string guid = Guid.NewGuid().ToString(), bild = Path.Combine(Testgeraet.NeuerOrdner(), "foto.jpg");
            StarteMit(Datensatz(guid, "F-1", "1", bild, Guid.NewGuid().ToString()));
            DeviceScreen.OpenMenu();
            DeviceScreen.Tap("Postausgang");

            DeviceScreen.Tap("Upload.png");
            // The missing file surfaces as exactly one FileNotFoundException, and the record stays
            // in the outbox.
            Assert.IsType<FileNotFoundException>(Assert.Single(DeviceScreen.Errors));
            Assert.Equal("1", Geraet(guid).SelectSingleNode("MARKER").InnerText);
            File.WriteAllBytes(bild, Bild);
            // The failed attempt doesn't block the next one; with the file present it goes
            // through.
            DeviceScreen.Tap("Upload.png");

            Assert.Equal("2", Geraet(guid).SelectSingleNode("MARKER").InnerText);
            Assert.NotNull(AufServer(guid));
        }

        // An https server is reached over TLS with a certificate the phone trusts.
        [Fact]
        public void AnmeldungUeberHttps()
        {
            // Trusted in this process's root store until the using scope ends.
            using var zertifikat = new Zertifikat("127.0.0.1");
            // Port 0 lets the system pick a free port; Urls.First() gives the address actually
            // bound.
            WebApplication https = global::Server.FmpServer.Start("https://127.0.0.1:0", server.Daten, Serverfixture.Benutzer, Serverfixture.Passwort, zertifikat.Pfx);
            try
            {
                Testgeraet.Starte();
                DeviceScreen.Tap("Service einstellen");
                DeviceScreen.Answer(https.Urls.First());
                DeviceScreen.Enter("entryBenutzer", Serverfixture.Benutzer);
                DeviceScreen.Enter("entryPasswort", Serverfixture.Passwort);
                DeviceScreen.Tap("Save.png");

                Assert.StartsWith("https://", https.Urls.First());
                Assert.IsType<MainPage>(DeviceScreen.CurrentPage);
                // Layers.xml appears only after a login that also fetched the layers, here over
                // TLS.
                Assert.True(File.Exists(Testgeraet.Datei("Layers.xml")));
            }
            finally { https.StopAsync().Wait(); }
        }

        [Fact]
        public void ZeitgeberSendetZehnSekundenNachStart()
        {
            string guid = Guid.NewGuid().ToString();
            // The record already waits in the outbox, and nothing is tapped afterwards.
            StarteMit(Datensatz(guid, "Z-1", "1"));

            // Only the timer can send it, so this waits up to 20 s for MARKER 2.
            Assert.True(DeviceScreen.WaitFor(() => Geraet(guid).SelectSingleNode("MARKER").InnerText == "2", 20));
            Assert.NotNull(AufServer(guid));
        }

        [Fact]
        public void HerunterladenErsetztServerDatensaetze()
        {
            string neu = Guid.NewGuid().ToString(), geo = Guid.NewGuid().ToString(), alt = Guid.NewGuid().ToString(), lokal = Guid.NewGuid().ToString();
            string datei = Path.Combine(server.Daten, "Massnahmen.xml");
            var ablage = new XmlDocument();
            // Creates the server store when no earlier test has written it.
            ablage.LoadXml(File.Exists(datei) ? File.ReadAllText(datei) : "<WFP><MASSNAHME><PFLANZUNG /></MASSNAHME></WFP>");
            // H-1 exists only on the server, with its picture as Base64 and no MARKER.
            ablage.SelectSingleNode("WFP/MASSNAHME/PFLANZUNG").InnerXml += Datensatz(neu, "H-1", null, Convert.ToBase64String(Bild), geo);
            ablage.Save(datei);
            // H-alt counts as a server record (MARKER 2) but isn't in the server store; H-lokal
            // exists only on the device.
            StarteMit(Datensatz(alt, "H-alt", "2"), Datensatz(lokal, "H-lokal", "0"));
            DeviceScreen.OpenMenu();
            DeviceScreen.Tap("Server");

            DeviceScreen.Tap("Download.png");

            Assert.NotNull(DeviceScreen.Find("H-1"));
            // Download replaces all server records: H-alt is gone, H-lokal stays and H-1 arrives
            // with MARKER 2.
            Assert.Null(Geraet(alt));
            Assert.Equal("0", Geraet(lokal).SelectSingleNode("MARKER").InnerText);
            Assert.Equal("2", Geraet(neu).SelectSingleNode("MARKER").InnerText);
            // The Base64 picture is decoded into Pictures/<geo>.jpg.
            Assert.Equal(Bild, File.ReadAllBytes(Testgeraet.Datei("Pictures", geo + ".jpg")));
            // The pins are read on the UI thread; H-1's picture point appears with the local file
            // as its photo.
            Assert.Contains(DeviceScreen.Invoke(() => App.customMap.pins.ToList()), p => p.guid == geo && p.foto == Testgeraet.Datei("Pictures", geo + ".jpg"));
        }

        [Theory]
        [InlineData(Serverfixture.Passwort, false)]
        [InlineData("falsch", true)]
        public void LayerAktualisieren(string passwort, bool fehler)
        {
            Testgeraet.StarteAngemeldet(server);
            // An empty layer tree followed by a restart makes the app start with no layers.
            File.WriteAllText(Testgeraet.Datei("Layers.xml"), "<mappingapp><layer-tree-group /></mappingapp>");
            Testgeraet.Starte(Testgeraet.Daten);
            Zugangsdaten(passwort);
            DeviceScreen.OpenMenu();
            DeviceScreen.Tap("Einstellungen");

            // Fetches the layer file from the server with the password just saved.
            DeviceScreen.Tap("Layer aktualisieren");

            Assert.Equal(fehler, DeviceScreen.Dialogs.Any(d => d.Contains("Fehler!")));
            Assert.Equal(!fehler, File.ReadAllText(Testgeraet.Datei("Layers.xml")).Contains("Waldbestand"));
            // On success the server's file replaces Layers.xml and three layers load; on failure a
            // "Fehler!" dialog shows and the empty tree stays.
            Assert.Equal(fehler ? 0 : 3, DeviceScreen.Invoke(() => App.layers.Count));
        }
    }
}
