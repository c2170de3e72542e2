/*
 * Exposes two app-wide static settings, a backup folder name and a maximum cache zoom, both
 * assignable at runtime.
 */
using Microsoft.AppCenter.Crashes;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GISApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class App : Application
    {
        public static string backup_dir = "Backup";
        public static int MaxCacheZoom = 17;
    }
}
