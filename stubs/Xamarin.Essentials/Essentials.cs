// Stand-in for Xamarin.Essentials: device values, GPS from GISAPP_GPS, share sheet and launcher copy into $GISAPP_DATA/Shared,
// secure storage in $GISAPP_DATA/SecureStorage.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public static class FileSystem
    {
        public static string CacheDirectory
            => Directory.CreateDirectory(Path.Combine(Environment.GetEnvironmentVariable("GISAPP_DATA"), "cache")).FullName;
    }

    public static class AppInfo
    {
        static System.Reflection.AssemblyName App => Xamarin.Forms.Application.Current.GetType().Assembly.GetName();
        public static string PackageName => App.Name;
        /// <summary>
        /// Major.minor of the app assembly; Essentials gives the Android version name from the
        /// package.
        /// </summary>
        public static string VersionString => App.Version.Major + "." + App.Version.Minor;
    }

    public static class DeviceInfo
    {
        public static string Model => "Geräte-Stand-in";
        public static string Manufacturer => "Geräte-Stand-in";
        /// <summary>
        /// The host's machine name, not the device name the phone's settings give.
        /// </summary>
        public static string Name => Environment.MachineName;
    }

    public enum DisplayOrientation { Portrait }

    public class DisplayInfo
    {
        public DisplayOrientation Orientation { get; set; }
    }

    public static class DeviceDisplay
    {
        /// <summary>
        /// Always portrait; Essentials reports the display's current orientation.
        /// </summary>
        public static DisplayInfo MainDisplayInfo => new DisplayInfo { Orientation = DisplayOrientation.Portrait };
    }

    public class Location
    {
        public Location(double latitude, double longitude) { Latitude = latitude; Longitude = longitude; }
        public double Latitude { get; }
        public double Longitude { get; }
    }

    public enum GeolocationAccuracy { Medium }

    public class GeolocationRequest
    {
        /// <summary>
        /// Accuracy and timeout are dropped, so every request gets the same GISAPP_GPS fix at once.
        /// </summary>
        public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout) { }
    }

    public class FeatureNotSupportedException : Exception { }
    public class FeatureNotEnabledException : Exception { }
    public class PermissionException : Exception { }

    public static class Geolocation
    {
        // The fix is read when asked; GPS off raises the error inside the task, as the real calls do.
        static Task<Location> Fix()
        {
            string gps = Environment.GetEnvironmentVariable("GISAPP_GPS");
            if (string.IsNullOrEmpty(gps))
                return Task.FromException<Location>(new FeatureNotEnabledException());
            string[] teile = gps.Split(';');
            return Task.FromResult(new Location(double.Parse(teile[0], CultureInfo.InvariantCulture), double.Parse(teile[1], CultureInfo.InvariantCulture)));
        }

        public static Task<Location> GetLastKnownLocationAsync() => Fix();

        public static Task<Location> GetLocationAsync(GeolocationRequest request) => Fix();
    }

    public class FileBase
    {
        public FileBase(string fullPath) { FullPath = fullPath; }
        public string FullPath { get; }

        // Hands the file to the device: a copy in $GISAPP_DATA/Shared and a screen-log line.
        internal Task Ablegen(string tag)
        {
            string ziel = Path.Combine(Environment.GetEnvironmentVariable("GISAPP_DATA"), "Shared");
            Directory.CreateDirectory(ziel);
            ziel = Path.Combine(ziel, Path.GetFileName(FullPath));
            File.Copy(FullPath, ziel, true);
            Console.WriteLine("[" + tag + "] " + ziel);
            return Task.CompletedTask;
        }
    }

    public class ShareFile : FileBase { public ShareFile(string fullPath) : base(fullPath) { } }
    public class ReadOnlyFile : FileBase { public ReadOnlyFile(string fullPath) : base(fullPath) { } }

    public class ShareFileRequest
    {
        /// <summary>
        /// Ignored; the real share sheet shows it as its title.
        /// </summary>
        public string Title { get; set; }
        public ShareFile File { get; set; }
    }

    public class OpenFileRequest
    {
        public ReadOnlyFile File { get; set; }
    }

    public static class Share
    {
        public static Task RequestAsync(ShareFileRequest request) => request.File.Ablegen("Share");
    }

    public static class Launcher
    {
        public static Task OpenAsync(OpenFileRequest request) => request.File.Ablegen("Launcher");
    }

    // The phone's keystore-backed storage: values kept apart from the app's properties, in one file
    // of the data folder.
    public static class SecureStorage
    {
        static string Datei => Path.Combine(Environment.GetEnvironmentVariable("GISAPP_DATA"), "SecureStorage");

        static Dictionary<string, string> Lesen() => File.Exists(Datei)
            ? File.ReadAllLines(Datei).Select(z => z.Split('\t')).ToDictionary(t => t[0], t => Encoding.UTF8.GetString(Convert.FromBase64String(t[1])))
            : new Dictionary<string, string>();

        public static Task<string> GetAsync(string key) => Task.FromResult(Lesen().TryGetValue(key, out string wert) ? wert : null);

        public static Task SetAsync(string key, string value)
        {
            Dictionary<string, string> werte = Lesen();
            werte[key] = value;
            // Values are only Base64-encoded in a plain file; Essentials encrypts them with a key
            // from the Android Keystore.
            File.WriteAllLines(Datei, werte.Select(w => w.Key + "\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes(w.Value))));
            return Task.CompletedTask;
        }
    }
}
