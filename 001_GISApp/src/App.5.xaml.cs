using GISApp.Services;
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
        /// <summary>
        /// Null until map layers are loaded; check before use.
        /// </summary>
        public static System.Xml.XmlDocument layersdoc = null;
        public static System.Xml.XmlNodeList layers = null;
        private static bool IsSenden = false;

        public App()
        {
            // Must run first so the resources declared in XAML exist.
            InitializeComponent();
        }
    }
}
