// Stand-in for Android (Mono.Android): application context, files dir, assets, settings, Java.IO.File — on this machine's data folder.
using System;
using System.IO;

namespace Android.App
{
    public partial class Application : Android.Content.Context
    {
        public static Android.Content.Context Context { get; } = new Application();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
    }
}

namespace Android.Content
{
    public partial class Context
    {
        // The device's external files dir is the data folder from the setting GISAPP_DATA.
        public Java.IO.File[] GetExternalFilesDirs(string type)
        {
            string dir = Path.GetFullPath(Environment.GetEnvironmentVariable("GISAPP_DATA") ?? "device-data");
            Directory.CreateDirectory(dir);
            return new[] { new Java.IO.File(dir) };
        }

        public Android.Content.Res.AssetManager Assets { get; } = new Android.Content.Res.AssetManager();

        public ContentResolver ContentResolver { get; } = new ContentResolver();

        public Android.Content.Res.Resources Resources { get; } = new Android.Content.Res.Resources();
    }

    public class ContentResolver { }
}

namespace Android.Content.Res
{
    public class AssetManager
    {
        // The build copies GISApp.Droid/Assets next to the app's assemblies.
        public Stream Open(string fileName) => File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Assets", fileName));
    }

    public class Resources
    {
        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();
    }
}

namespace Android.Util
{
    public class DisplayMetrics
    {
        public float Density { get; set; } = 1f;
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";

            // The device keeps each secure setting in a file of its data folder, made once with a new id.
            public static string GetString(Android.Content.ContentResolver resolver, string name)
            {
                string path = Path.Combine(Android.App.Application.Context.GetExternalFilesDirs(null)[0].AbsolutePath, name);
                if (!File.Exists(path))
                    File.WriteAllText(path, Guid.NewGuid().ToString("N").Substring(0, 16));
                return File.ReadAllText(path);
            }
        }
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }
}

namespace Java.IO
{
    public class File
    {
        readonly string path;

        public File(string path) { this.path = path; }

        public string AbsolutePath => System.IO.Path.GetFullPath(path);
    }
}
