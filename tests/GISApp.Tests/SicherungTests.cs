/*
 * Tests the backup features of the settings page. These are manual backups and their pruning,
 * restore with an optional automatic backup, and gzip upload to a local FTPS server. Also covered
 * are log sharing, QR login, the trial link, crash reports at start and the platform helpers
 * ClearFiles and GetFiles. AlteSicherung puts backup files of a chosen age into the current data
 * folder's Backup directory, and Dateien lists them sorted by name. FtpServer runs an external
 * Python FTPS process on its own root folder, with a trusted certificate, for the span of one
 * using block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Xunit;
using ZXing;
using ZXing.Net.Mobile.Forms;

namespace GISApp.Tests
{
    /// <summary>
    /// Debian's pyftpdlib with explicit TLS (stubs/Ftp/ftps.py) on 127.0.0.1:21 (ftp.backup.example points there
    /// through /etc/hosts) with the code's user and a certificate for ftp.backup.example that the device trusts.
    /// </summary>
    public sealed class FtpServer : IDisposable
    {
        /// <summary>
        /// Root folder of the FTP server; uploads land below it.
        /// </summary>
        public readonly string Ordner = Testgeraet.NeuerOrdner();
        /// <summary>
        /// Created and trusted in the root store as the object is built, and removed again in
        /// Dispose.
        /// </summary>
        readonly Zertifikat zertifikat = new Zertifikat("ftp.backup.example");
        readonly Process prozess;

        public FtpServer(string passwort = "FTP_PASSWORD")
        {
            // The script gets root folder, user, password and the PEM file holding certificate and
            // key as arguments.
            var start = new ProcessStartInfo("/usr/bin/python3", $"{Path.Combine(AppContext.BaseDirectory, "ftps.py")} {Ordner} FTP_USER {passwort} {zertifikat.Pem}")
            { RedirectStandardOutput = true, RedirectStandardError = true };
            prozess = Process.Start(start);
            // Reading both redirected streams asynchronously keeps a full pipe from stalling the
            // Python process.
            prozess.BeginOutputReadLine();
            prozess.BeginErrorReadLine();
            // Polls port 21 up to 100 times 100 ms apart (about 10 s), returning as soon as one
            // connect succeeds.
            for (int i = 0; i < 100; i++)
            {
                try { using (new TcpClient("127.0.0.1", 21)) return; }
                catch (SocketException) { Thread.Sleep(100); }
            }
            throw new InvalidOperationException("FTP-Server startet nicht");
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, not just the python3 process.
            prozess.Kill(true);
            prozess.WaitForExit();
            zertifikat.Dispose();
        }
    }

    [Collection("App")]
    public class SicherungTests
    {
        /// <summary>
        /// A complete Massnahme.xml with one PFLANZUNG record whose point object's BESCHREIBUNG the
        /// restore test looks for on the map.
        /// </summary>
        const string Sicherung = "<?xml version=\"1.0\" encoding=\"utf-8\"?><WFP><APP /><MASSNAHME_VERSION /><MASSNAHME><PFLANZUNG><DS><GUID>g1</GUID>"
            + "<KOPF><Name>R1</Name></KOPF><EINSATZFLAECHE_GEO><DS_GEO><GUID>p1</GUID><TYP>POINT</TYP><BESCHREIBUNG>Rückgesichert</BESCHREIBUNG>"
            + "<GEO>Point (11.5 48.5)</GEO><SRID>4326</SRID></DS_GEO></EINSATZFLAECHE_GEO></DS></PFLANZUNG></MASSNAHME></WFP>";

        readonly Serverfixture server;

        public SicherungTests(Serverfixture server) => this.server = server;

        static void Einstellungen()
        {
            DeviceScreen.OpenMenu();
            DeviceScreen.Tap("Einstellungen");
        }

        // A backup file of the test with the given age (its creation time on this file system is its write time).
        static string AlteSicherung(string name, int minuten, string text = Sicherung)
        {
            string datei = Testgeraet.Datei("Backup", name);
            // The Backup folder may not exist yet in a new data folder.
            Directory.CreateDirectory(Path.GetDirectoryName(datei));
            File.WriteAllText(datei, text);
            // Files are ranked by this time, so a larger minuten means an older backup.
            File.SetLastWriteTime(datei, DateTime.Now.AddMinutes(-minuten));
            return datei;
        }

        /// <summary>
        /// Returns file names only, sorted, so tests can compare them as plain lists.
        /// </summary>
        static string[] Dateien(string maske) => Directory.GetFiles(Testgeraet.Datei("Backup"), maske).Select(Path.GetFileName).OrderBy(n => n).ToArray();

        [Fact]
        public void ManuelleSicherungBehaeltNeunAelterePlusNeue()
        {
            Testgeraet.StarteAngemeldet(server);
            // Ten MANU backups aged 101 to 110 minutes, which makes MANU_alt10 the oldest.
            for (int i = 1; i <= 10; i++)
                AlteSicherung($"MANU_alt{i:00}.xml", 100 + i);
            // A backup of another prefix, which pruning of MANU files must leave alone.
            AlteSicherung("DELE_20200101_120000000.xml", 500);

            Einstellungen();
            DeviceScreen.Tap("Daten sichern");
            // The first "ok" confirms the backup and the second dismisses the completion message.
            DeviceScreen.Answer("ok");
            Assert.Contains("Datensicherung ist abgeschlossen!", DeviceScreen.Dialogs.Last());
            DeviceScreen.Answer("ok");

            string[] manu = Dateien("MANU_*");
            // Exactly one MANU file is new, named MANU_ plus 8 digits, _ and 9 digits.
            string neu = Assert.Single(manu, n => !n.StartsWith("MANU_alt"));
            Assert.Matches(@"^MANU_\d{8}_\d{9}\.xml$", neu);
            // The backup is a byte-for-byte text copy of the current Massnahme.xml.
            Assert.Equal(File.ReadAllText(Testgeraet.Datei("Massnahme.xml")), File.ReadAllText(Testgeraet.Datei("Backup", neu)));
            // Eleven MANU files after the backup are pruned to ten by dropping the oldest.
            Assert.Equal(10, manu.Length);
            Assert.DoesNotContain("MANU_alt10.xml", manu); // the oldest
            Assert.Single(Dateien("DELE_*"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void RuecksicherungKopiertZurueckUndZeigtKarte(bool autoBackup)
        {
            Testgeraet.StarteAngemeldet(server);
            AlteSicherung("MANU_20200101_120000000.xml", 60);
            // The second backup is newer (10 minutes against 60) and differs only in the point's
            // description.
            AlteSicherung("MANU_20200102_120000000.xml", 10, Sicherung.Replace("Rückgesichert", "Neuer"));
            Einstellungen();
            if (autoBackup)
                DeviceScreen.Tap("switchAutoBackup");
            // The restart on the same data folder shows that the AutoBackup switch is stored, not
            // just shown.
            DeviceScreen.Back();
            Testgeraet.Starte(Testgeraet.Daten); // the switch is kept
            // The data before the restore, which the REST_ backup must hold when AutoBackup is on.
            string vorher = File.ReadAllText(Testgeraet.Datei("Massnahme.xml"));

            Einstellungen();
            DeviceScreen.Tap("Daten rücksichern");
            var liste = ((ListView)DeviceScreen.Find("listviewDb")).ItemsSource.Cast<DatabaseItem>().Select(d => d.FILENAME);
            // The restore list puts the newest file first.
            Assert.Equal(new[] { "MANU_20200102_120000000.xml", "MANU_20200101_120000000.xml" }, liste);
            DeviceScreen.Tap("MANU_20200101_120000000.xml");
            DeviceScreen.Answer("ok");

            // Restoring copies the chosen file over Massnahme.xml without change.
            Assert.Equal(Sicherung, File.ReadAllText(Testgeraet.Datei("Massnahme.xml")));
            Assert.IsType<MainPage>(DeviceScreen.CurrentPage);
            // Back on the map, the restored point is among the pins even though categories start
            // hidden.
            Assert.Contains(App.customMap.pins, p => p.beschreibung == "Rückgesichert"); // the map's objects (categories start hidden)
            string[] rest = Dateien("REST_*");
            // Only with AutoBackup is the replaced data first saved as one REST_ file.
            Assert.Equal(autoBackup ? 1 : 0, rest.Length);
            if (autoBackup)
                Assert.Equal(vorher, File.ReadAllText(Testgeraet.Datei("Backup", rest[0])));
        }

        /// <summary>
        /// Opens the FTP send dialog from the settings, picks the backup by its shown name and
        /// confirms.
        /// </summary>
        static void FtpSenden(string name)
        {
            Einstellungen();
            DeviceScreen.Tap("Daten an Entwickler FTP senden");
            DeviceScreen.Tap(name);
            DeviceScreen.Answer("ok");
        }

        [Fact]
        public void FtpSendenLaedtGezippteSicherungHoch()
        {
            Testgeraet.StarteAngemeldet(server);
            AlteSicherung("MANU_20200101_120000000.xml", 60);
            using (var ftp = new FtpServer())
            {
                FtpSenden("MANU_20200101_120000000.xml");

                // The upload goes to FMPBackup/<user>/<name>.gzip, and its decompressed text must
                // equal the backup.
                string hochgeladen = Path.Combine(ftp.Ordner, "FMPBackup", Serverfixture.Benutzer, "MANU_20200101_120000000.xml.gzip");
                using (var zip = new GZipStream(File.OpenRead(hochgeladen), CompressionMode.Decompress))
                    Assert.Equal(Sicherung, new StreamReader(zip).ReadToEnd());
            }
            Assert.Contains("FTP senden MANU_20200101_120000000.xml", Testgeraet.Log);
            // After a successful send the app stays on the settings page.
            Assert.IsType<SettingsPage>(DeviceScreen.CurrentPage);
        }

        [Fact]
        public void FtpAbgelehnteAnmeldungZeigtFehlerUndLoggt()
        {
            Testgeraet.StarteAngemeldet(server);
            AlteSicherung("MANU_20200101_120000000.xml", 60);
            // The server gets a different password from the one the app sends, so it refuses the
            // login.
            using (new FtpServer("anderes"))
                FtpSenden("MANU_20200101_120000000.xml");

            // FTP reply 530 (not logged in) reaches both the dialog and the log, and no success
            // entry is written.
            Assert.Contains("530", DeviceScreen.Dialogs.Last());
            Assert.Contains("530", Testgeraet.Log);
            Assert.DoesNotContain("FTP senden", Testgeraet.Log);
        }

        [Fact]
        public void LogTeilenGibtLogDateiAnTeilen()
        {
            Testgeraet.StarteAngemeldet(server);
            Einstellungen();
            DeviceScreen.Tap("Log teilen...");

            // The shared log.txt is the app's Log/log.txt as it stands.
            Assert.Equal(Testgeraet.Log, File.ReadAllText(Testgeraet.Datei("Shared", "log.txt")));
        }

        /// <summary>
        /// Renders the text as a 200×200 QR image with ZXing, feeds its pixels to the scanner page
        /// on the UI thread and waits until the app is idle.
        /// </summary>
        static void Scannen(string text)
        {
            DeviceScreen.Tap("QR scannen");
            var scanner = Assert.IsType<ZXingScannerPage>(DeviceScreen.CurrentPage);
            var bild = new BarcodeWriterPixelData { Format = BarcodeFormat.QR_CODE, Options = { Width = 200, Height = 200 } }.Write(text);
            DeviceScreen.Invoke(() => scanner.Feed(bild.Pixels, bild.Width, bild.Height));
            DeviceScreen.Idle();
        }

        /// <summary>
        /// The code holds server, user and password separated by ";". A missing password gives "",
        /// and a code with the server only leaves the typed credentials as they were.
        /// </summary>
        [Theory]
        [InlineData("http://srv;anna;geheim", "http://srv", "anna", "geheim")]
        [InlineData("http://srv;anna", "http://srv", "anna", "")]
        [InlineData("http://srv", "http://srv", "alt", "altpw")]
        public void QrAnmeldungSetztServerUndZugang(string code, string serverUrl, string benutzer, string passwort)
        {
            Testgeraet.Starte();
            // Credentials typed before the scan show which fields the code overwrites.
            DeviceScreen.Enter("entryBenutzer", "alt");
            DeviceScreen.Enter("entryPasswort", "altpw");

            Scannen(code);

            Assert.IsType<LoginPage>(DeviceScreen.CurrentPage);
            Assert.Equal(serverUrl, Application.Current.Properties["Server"]);
            Assert.Equal(benutzer, ((Entry)DeviceScreen.Find("entryBenutzer")).Text);
            Assert.Equal(passwort, ((Entry)DeviceScreen.Find("entryPasswort")).Text);
            // The password goes to the secure storage, not into the properties file.
            if (code.Contains(';'))
                Assert.Equal(new object[] { benutzer, passwort }, new[] { Application.Current.Properties["Benutzer"], Xamarin.Essentials.SecureStorage.GetAsync("Passwort").Result });
            Assert.DoesNotContain("Passwort", File.ReadAllText(Testgeraet.Datei("PropertyStore.forms")));
        }

        [Fact]
        public void QrNichtVerarbeitbarZeigtMeldung()
        {
            Testgeraet.Starte();
            Directory.CreateDirectory(Testgeraet.Datei("PropertyStore.forms.tmp")); // the properties can't be written

            Scannen("http://srv;anna;geheim");

            Assert.Contains("Code kann nicht verarbeitet werden", DeviceScreen.Dialogs.Last());
        }

        [Fact]
        public void TestversionLinkOeffnetWebseite()
        {
            Testgeraet.Starte();
            DeviceScreen.Tap("kostenlose Testversion anfordern");

            Assert.IsType<FeatureInfoPage>(DeviceScreen.CurrentPage);
            // The link opens in an in-app WebView page rather than an outside browser.
            Assert.Equal("http://trial.example", ((UrlWebViewSource)((WebView)DeviceScreen.Find("webview")).Source).Url);
        }

        [Theory]
        [InlineData("System.Exception: Absturz\n   at GISApp.App.Test()")]
        [InlineData(null)]
        public void StartMeldetLetztenAbsturz(string bericht)
        {
            // Console output is captured to see what the start writes there.
            var bildschirm = new StringWriter();
            TextWriter konsole = Console.Out;
            // A report in GISAPP_CRASH is taken as the last crash; null removes the variable.
            Environment.SetEnvironmentVariable("GISAPP_CRASH", bericht);
            try
            {
                Console.SetOut(bildschirm);
                Testgeraet.Starte();
            }
            finally
            {
                Console.SetOut(konsole);
                Environment.SetEnvironmentVariable("GISAPP_CRASH", null);
            }

            // The AppCenter start line appears with and without a report.
            Assert.Contains("[AppCenter] Start Analytics, Crashes", bildschirm.ToString());
            // The report text goes into the app log only when one was set.
            Assert.Equal(bericht != null, Testgeraet.Log.Contains("Absturz"));
        }

        [Fact]
        public void ClearFilesBehaeltDieNeunNeuestenDesTyps()
        {
            Testgeraet.Starte();
            for (int i = 0; i < 12; i++)
                AlteSicherung($"REST_{i:00}.xml", 100 - i); // 11 is the newest
            AlteSicherung("DELE_20190101_120000000.xml", 1000);

            DependencyService.Get<IInterfaceMethods>().ClearFiles("Backup", "REST");

            // Of twelve REST files, the nine newest remain (REST_03 to REST_11), and files of
            // other prefixes stay.
            Assert.Equal(Enumerable.Range(3, 9).Select(i => $"REST_{i:00}.xml"), Dateien("REST_*"));
            Assert.Single(Dateien("DELE_*"));
        }

        [Theory]
        [InlineData("*.xml", "DELE_1.xml|MANU_1.xml")]
        [InlineData("*.db3", "Wald.db3")]
        [InlineData("MANU_*.*", "MANU_1.xml|MANU_1.xml.gzip")]
        public void GetFilesNachMaske(string maske, string erwartet)
        {
            Testgeraet.Starte();
            foreach (string name in new[] { "DELE_1.xml", "MANU_1.xml", "MANU_1.xml.gzip", "Wald.db3" })
                AlteSicherung(name, 0);
            // A fixed time on one file checks how DATETIME is formatted.
            File.SetLastWriteTime(Testgeraet.Datei("Backup", "MANU_1.xml"), new DateTime(2024, 3, 5, 9, 7, 2));

            List<DatabaseItem> liste = DependencyService.Get<IInterfaceMethods>().GetFiles("Backup", maske);

            // The mask works as a file system wildcard: "*.xml" leaves out the .xml.gzip file,
            // while "MANU_*.*" matches both MANU files.
            Assert.Equal(erwartet.Split('|'), liste.Select(d => d.FILENAME).OrderBy(n => n, StringComparer.Ordinal));
            if (liste.FirstOrDefault(d => d.FILENAME == "MANU_1.xml") is DatabaseItem manu)
                Assert.Equal("05.03.2024 09:07:02", manu.DATETIME);
        }
    }
}
