using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Xamarin.Forms.Platform.Android;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GISApp.Tests
{
    /// <summary>
    /// The server replacement, started once on a free local port for all tests.
    /// </summary>
    public class Serverfixture : IDisposable
    {
        public const string Benutzer = "foerster";
        public const string Passwort = "wald";
        public readonly string Daten = Testgeraet.NeuerOrdner();
        public readonly WebApplication Server;
        public readonly string Url;

        public Serverfixture()
        {
            Server = global::Server.FmpServer.Start("http://127.0.0.1:0", Daten, Benutzer, Passwort);
            Url = Server.Urls.First();
        }

        public void Dispose() => Server.StopAsync().Wait();
    }

    /// <summary>
    /// A self-signed server certificate for a host name or address, trusted in this process (the user's root
    /// store) until disposed, as a certificate the phone trusts; Pfx and Pem are files with it and its key.
    /// </summary>
    public sealed class Zertifikat : IDisposable
    {
        public readonly string Pfx = Path.Combine(Testgeraet.NeuerOrdner(), "server.pfx");
        public readonly string Pem = Path.Combine(Testgeraet.NeuerOrdner(), "server.pem");
        readonly X509Certificate2 zertifikat;

        public Zertifikat(string host)
        {
            using RSA schluessel = RSA.Create(2048);
            var anfrage = new CertificateRequest("CN=" + host, schluessel, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var namen = new SubjectAlternativeNameBuilder();
            if (IPAddress.TryParse(host, out IPAddress adresse)) namen.AddIpAddress(adresse); else namen.AddDnsName(host);
            anfrage.CertificateExtensions.Add(namen.Build());
            anfrage.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            using X509Certificate2 selbst = anfrage.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            File.WriteAllBytes(Pfx, selbst.Export(X509ContentType.Pfx));
            File.WriteAllText(Pem, selbst.ExportCertificatePem() + "\n" + schluessel.ExportPkcs8PrivateKeyPem() + "\n");
            zertifikat = X509CertificateLoader.LoadCertificate(selbst.RawData);
            using var speicher = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            speicher.Open(OpenFlags.ReadWrite);
            speicher.Add(zertifikat);
        }

        public void Dispose()
        {
            using var speicher = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            speicher.Open(OpenFlags.ReadWrite);
            speicher.Remove(zertifikat);
        }
    }

    [CollectionDefinition("App")]
    public class AppCollection : ICollectionFixture<Serverfixture> { }

    /// <summary>
    /// Starts the app as the phone does (MainActivity on the device stand-in) on a data folder of the test's own.
    /// </summary>
    public static class Testgeraet
    {
        public static string Daten;

        public static string NeuerOrdner()
        {
            string ordner = Path.Combine(Path.GetTempPath(), "gisapp-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ordner);
            return ordner;
        }

        public static void Starte(string daten = null)
        {
            Daten = daten ?? NeuerOrdner();
            Environment.SetEnvironmentVariable("GISAPP_DATA", Daten);
            DeviceScreen.Start(Assembly.Load("GISApp.Android"));
        }

        /// <summary>
        /// First start and login through the login page against the server replacement.
        /// </summary>
        public static void StarteAngemeldet(Serverfixture server, string passwort = Serverfixture.Passwort)
        {
            Starte();
            DeviceScreen.Tap("Service einstellen");
            DeviceScreen.Answer(server.Url);
            DeviceScreen.Enter("entryBenutzer", Serverfixture.Benutzer);
            DeviceScreen.Enter("entryPasswort", passwort);
            DeviceScreen.Tap("Save.png");
            DeviceScreen.Idle();
        }

        public static string Datei(params string[] teile) => Path.Combine(new[] { Daten }.Concat(teile).ToArray());

        public static string Log => File.Exists(Datei("Log", "log.txt")) ? File.ReadAllText(Datei("Log", "log.txt")) : "";

        /// <summary>
        /// Logs in, writes the records (category elements holding DS, e.g. "&lt;PFLANZUNG&gt;&lt;DS&gt;...") into the
        /// device's Massnahme.xml and the templates into Vorlage.xml, and starts the app again on them.
        /// </summary>
        public static void StarteMitDaten(Serverfixture server, string massnahmen, string vorlagen = "")
        {
            StarteAngemeldet(server);
            File.WriteAllText(Datei("Massnahme.xml"), $"<WFP><APP /><MASSNAHME_VERSION /><MASSNAHME>{massnahmen}</MASSNAHME></WFP>");
            File.WriteAllText(Datei("Vorlage.xml"), $"<WFP><APP /><MASSNAHME_VERSION /><MASSNAHME>{vorlagen}</MASSNAHME></WFP>");
            Starte(Daten);
        }
    }
}
