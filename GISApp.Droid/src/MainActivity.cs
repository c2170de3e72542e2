/*
 * Starts the app: the two assembly attributes make AndroidMethods the service behind
 * DependencyService.Get and CustomMapRenderer the renderer of CustomMap, and OnCreate initialises
 * Forms, the maps and the dialogs before it loads App.
 */
using Android.App;
using Android.OS;
using GISApp.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: Dependency(typeof(AndroidMethods))]
[assembly: ExportRenderer(typeof(GISApp.CustomMap), typeof(CustomMapRenderer))]

namespace GISApp.Droid
{
    [Activity(Label = "ForstGis NG", MainLauncher = true)]
    public class MainActivity : FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);
            global::Xamarin.FormsMaps.Init(this, savedInstanceState);
            Acr.UserDialogs.UserDialogs.Init(this);
            // This comes last because App builds its pages with the Forms, the maps and the
            // dialogs set up just before.
            LoadApplication(new App());
        }
    }
}
