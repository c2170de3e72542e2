/*
 * Builds a modal picker page that lists every symbol as an image and a label in one grid row.
 * Tapping either one passes the symbol name, with the description and tooltip the page was opened
 * with, to App.mainPage.AddSymbol and then closes the page. The button handler closes the page
 * without adding anything.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GISApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SymbolsPage : ContentPage
    {
        /// <summary>
        /// Each name serves as the image file stem (name + ".png"), the label text and the
        /// AutomationId that a tap hands on. Array order sets row order.
        /// </summary>
        private string[] symbols =
        {
            "Achtung",
            "Ampel",
            "AnhaengerVerbot",
            "Baustelle",
            "Bruecke",
            "EinfahrtVerboten",
            "Felssturz",
            "Gasthaus",
            "Gefaelle",
            "Gegenverkehr",
            "GPS",
            "Hochstand",
            "Holzlagerplatz",
            "Jagdhuette",
            "Kapelle",
            "Nachtfahrverbot",
            "ParkenVerboten",
            "Parkplatz",
            "Querrinne",
            "Radfahrer",
            "Rettungspunkt",
            "RichtungLinks",
            "RichtungLinksOben",
            "RichtungLinksUnten",
            "RichtungOben",
            "RichtungRechts",
            "RichtungRechtsOben",
            "RichtungRechtsUnten",
            "RichtungUnten",
            "Seilkran",
            "Schluessel",
            "SchneekettenAnlegen",
            "SchneekettenEntfernen",
            "Schranken",
            "Steigung",
            "Strom",
            "Toilette",
            "Treffpunkt",
            "Tunnel",
            "UmkehrenVerboten",
            "Umkehrplatz",
            "Wanderer",
            "Zeltplatz"
        };
        public SymbolsPage(string beschreibung, string tooltip)
        {
            InitializeComponent();
            // Row i gets a fixed height of 40, with the image in column 0 and the label in column
            // 1. For example, "Ampel" at index 1 fills row 1.
            for (int i = 0; i < symbols.Length; i++)
            {
                gridSymbols.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
                var imageSymbol = new Image { Source = symbols[i] + ".png", Margin = new Thickness(9, 4, 9, 4), AutomationId = symbols[i] };
                gridSymbols.Children.Add(imageSymbol, 0, 1, i, i + 1);
                var labelSymbol = new MyLabel { Style = (Style)Application.Current.Resources["labelLayer"], Text = symbols[i], AutomationId = symbols[i] };
                gridSymbols.Children.Add(labelSymbol, 1, 2, i, i + 1);
                // The image and the label share one recognizer, so a tap on either runs the same
                // handler. Both carry the same AutomationId, so the sender's AutomationId gives
                // the symbol name.
                var gesture = new TapGestureRecognizer();
                imageSymbol.GestureRecognizers.Add(gesture);
                labelSymbol.GestureRecognizers.Add(gesture);
                gesture.Tapped += async (sender, e) =>
                {
                    // The symbol is added before the page is popped, so the main page holds it by
                    // the time the modal closes.
                    App.mainPage.AddSymbol(((View)sender).AutomationId, beschreibung, tooltip);
                    await Navigation.PopModalAsync();
                };
            }
        }
        async void MyButton_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }
    }
}
