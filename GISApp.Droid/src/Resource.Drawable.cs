/*
 * Constant ids of the app's drawable images, one int field per image, with compiler warning 1591
 * (a public member without an XML doc comment) turned off for the whole block and restored after
 * it.
 */
#pragma warning disable 1591

namespace GISApp.Droid
{
    // Drawable ids: the renderer's pins and markers, and one per SymbolsPage symbol (looked up by field name).
    public partial class Resource
    {
        public partial class Drawable
        {
            /// <summary>
            /// The four marker ids come first, and the symbol ids follow on directly, so each value
            /// is the one before it plus one, from 0x7f020000 to 0x7f02002e, and no two fields
            /// share an id.
            /// </summary>
            public const int pushpin = 0x7f020000;
            public const int pushpin_pic2 = 0x7f020001;
            public const int marker_black = 0x7f020002;
            public const int marker_red = 0x7f020003;
            /// <summary>
            /// Apart from Seilkran, which stands before Schluessel, the symbol fields follow the
            /// alphabetical order of their names, and their ids follow the line order.
            /// </summary>
            public const int Achtung = 0x7f020004;
            public const int Ampel = 0x7f020005;
            public const int AnhaengerVerbot = 0x7f020006;
            public const int Baustelle = 0x7f020007;
            public const int Bruecke = 0x7f020008;
            public const int EinfahrtVerboten = 0x7f020009;
            public const int Felssturz = 0x7f02000a;
            public const int Gasthaus = 0x7f02000b;
            public const int Gefaelle = 0x7f02000c;
            public const int Gegenverkehr = 0x7f02000d;
            /// <summary>
            /// This name is all capitals, unlike the other symbol names, and is used as it stands.
            /// </summary>
            public const int GPS = 0x7f02000e;
            public const int Hochstand = 0x7f02000f;
            public const int Holzlagerplatz = 0x7f020010;
            public const int Jagdhuette = 0x7f020011;
            public const int Kapelle = 0x7f020012;
            public const int Nachtfahrverbot = 0x7f020013;
            public const int ParkenVerboten = 0x7f020014;
            public const int Parkplatz = 0x7f020015;
            public const int Querrinne = 0x7f020016;
            public const int Radfahrer = 0x7f020017;
            public const int Rettungspunkt = 0x7f020018;
            public const int RichtungLinks = 0x7f020019;
            public const int RichtungLinksOben = 0x7f02001a;
            public const int RichtungLinksUnten = 0x7f02001b;
            public const int RichtungOben = 0x7f02001c;
            public const int RichtungRechts = 0x7f02001d;
            public const int RichtungRechtsOben = 0x7f02001e;
            public const int RichtungRechtsUnten = 0x7f02001f;
            public const int RichtungUnten = 0x7f020020;
            public const int Seilkran = 0x7f020021;
            public const int Schluessel = 0x7f020022;
            public const int SchneekettenAnlegen = 0x7f020023;
            public const int SchneekettenEntfernen = 0x7f020024;
            public const int Schranken = 0x7f020025;
            public const int Steigung = 0x7f020026;
            public const int Strom = 0x7f020027;
            public const int Toilette = 0x7f020028;
            public const int Treffpunkt = 0x7f020029;
            public const int Tunnel = 0x7f02002a;
            public const int UmkehrenVerboten = 0x7f02002b;
            public const int Umkehrplatz = 0x7f02002c;
            public const int Wanderer = 0x7f02002d;
            /// <summary>
            /// This is the highest id in use, so another drawable added here would take 0x7f02002f
            /// to keep every value unique.
            /// </summary>
            public const int Zeltplatz = 0x7f02002e;
        }
    }
}
#pragma warning restore 1591
