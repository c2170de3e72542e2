/*
 * Displays the page at a given URL inside a web view.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
 
namespace GISApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FeatureInfoPage : ContentPage
    {



        public FeatureInfoPage(string url)
        {
         
            InitializeComponent();
           
            // Must come after InitializeComponent, which creates the webview control from the
            // XAML.
            webview.Source = url;


        }

 
    }
}
