// Stand-in for the phone's launcher: starts the app's MainLauncher activity on the device stand-in and reads touches from stdin.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using Xamarin.Forms.Platform.Android;

string daten = args.Length > 1 && args[0] == "--data" ? args[1] : "device-data";
Directory.CreateDirectory(daten);
Environment.SetEnvironmentVariable("GISAPP_DATA", Path.GetFullPath(daten));
DeviceScreen.Start(Assembly.Load("GISApp.Android"));

string zeile;
while ((zeile = Console.ReadLine()) != null && zeile.Trim() != "quit")
{
    string[] teile = zeile.Trim().Split(' ', 2);
    string rest = teile.Length > 1 ? teile[1].Trim() : "";
    // The first argument may be quoted when it holds blanks: enter "Fläche (ha)" 1,5
    string[] zwei = rest.StartsWith("\"") ? rest.Substring(1).Split('"', 2) : rest.Split(' ', 2);
    string zweites = zwei.Length > 1 ? zwei[1].Trim() : "";
    try
    {
        switch (teile[0])
        {
            case "tap": // tap <name|text> [@ <text of the row to look in>]
                string[] inZeile = rest.Split(" @ ", 2);
                DeviceScreen.Tap(inZeile[0], inZeile.Length > 1 ? inZeile[1] : null);
                break;
            case "enter": DeviceScreen.Enter(zwei[0], zweites); break;
            case "pick": DeviceScreen.Pick(zwei[0], zweites); break;
            case "answer": DeviceScreen.Answer(rest); break;
            case "back": DeviceScreen.Back(); break;
            case "menu": DeviceScreen.OpenMenu(); break;
            case "maptap": DeviceScreen.MapTap(Zahl(zwei[0]), Zahl(zweites)); break;
            case "mapzoom": // mapzoom <lat> <lon> <radius km>
                string[] kreis = rest.Split(' ');
                DeviceScreen.MapZoom(Zahl(kreis[0]), Zahl(kreis[1]), Zahl(kreis[2]));
                break;
            case "maplongpress": DeviceScreen.MapLongPress(Zahl(zwei[0]), Zahl(zweites)); break;
            case "mapdrag": // mapdrag <lat> <lon> <to lat> <to lon>
                double[] z = Array.ConvertAll(rest.Split(' ', StringSplitOptions.RemoveEmptyEntries), Zahl);
                DeviceScreen.MapDrag(z[0], z[1], z[2], z[3]);
                break;
            case "show": Console.Write(DeviceScreen.Show()); break;
            case "scan": // holds a QR code of the text in front of the open scanner page's camera
                var qr = new ZXing.BarcodeWriterPixelData { Format = ZXing.BarcodeFormat.QR_CODE, Options = { Width = 200, Height = 200 } }.Write(rest);
                DeviceScreen.Invoke(() => ((ZXing.Net.Mobile.Forms.ZXingScannerPage)DeviceScreen.CurrentPage).Feed(qr.Pixels, qr.Width, qr.Height));
                DeviceScreen.Idle();
                break;
            case "wait": Thread.Sleep(TimeSpan.FromSeconds(Zahl(rest))); DeviceScreen.Idle(); break;
            case "": break;
            default: Console.WriteLine("[Device] unbekannt: " + zeile); break;
        }
    }
    catch (Exception e)
    {
        Console.WriteLine("[Device] " + e.Message);
    }
}
DeviceScreen.Stop();

static double Zahl(string text) => double.Parse(text, CultureInfo.InvariantCulture);
