/*
 * Builds a row of filter markers from the XML config: each CONFIG child whose FILTER_AKTIV reads
 * "1" adds an image whose background is that entry's NAME Color, after a single bold "Filter: "
 * label.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GISApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StatusView : ContentView
    {
        public StatusView()
        {
            InitializeComponent();
            StatusFilter();
        }

       public void StatusFilter()
        {
            // Clearing first lets repeated calls rebuild the row instead of appending duplicates.
            stackFilters.Children.Clear();
            for (int i = 0; i < App.massnahmencount; i++)
            {

                // CONFIG children are read by position, so App.massnahmencount must not exceed
                // their number.
                if (GISApp.App.configdoc.SelectSingleNode("WFP").SelectSingleNode("CONFIG").ChildNodes[i].SelectSingleNode("FILTER_AKTIV").InnerText == "1")
                {
                    // An empty stack means this is the first active filter; with none active the
                    // row stays empty.
                    if (stackFilters.Children.Count == 0)
                    {
                        Label label = new Label();
                        label.Text = "Filter: ";
                        label.FontSize = 14;
                        label.FontAttributes = FontAttributes.Bold;
                        label.VerticalTextAlignment = TextAlignment.Center;
                        label.HorizontalTextAlignment = TextAlignment.Start;
                        stackFilters.Children.Add(label);
                    }
                    Image img = new Image();
                    img.Source = "Filter.png";

                    img.BackgroundColor = Color.FromHex(GISApp.App.configdoc.SelectSingleNode("WFP").SelectSingleNode("CONFIG").ChildNodes[i].SelectSingleNode("NAME").Attributes["Color"].Value);
                    stackFilters.Children.Add(img);
                }
            }
        }
    }
}
