/*
 * A list page whose rows come from the platform file listing through DependencyService. Init fills
 * the list from the constructor and again after each deletion. A tap asks first, then deletes the
 * file, reloads this list and refreshes MainPage's layers.
 */
using System.Linq;
using Xamarin.Forms;

namespace GISApp
{
    /// <summary>
    /// Lists the map caches (Cache/*.db3) with size and date; tapping one deletes it after asking.
    /// </summary>
    public class CachesPage : ContentPage
    {
        ListView listviewCaches;

        public CachesPage()
        {
            Title = "Karten-Cache";
            // A RowHeight of 71 fits the 40-high name label above the 30-high line of date and
            // size.
            listviewCaches = new ListView { SelectionMode = ListViewSelectionMode.None, RowHeight = 71, Style = (Style)Application.Current.Resources["listview"] };
            listviewCaches.ItemTemplate = new DataTemplate(() =>
            {
                Label labelName = new Label { Style = (Style)Application.Current.Resources["lvListsNumber"], HeightRequest = 40 };
                labelName.SetBinding(Label.TextProperty, "FILENAME");
                Label labelDatum = new Label { Style = (Style)Application.Current.Resources["listviewAddress2"] };
                labelDatum.SetBinding(Label.TextProperty, "DATETIME");
                Label labelGroesse = new Label { Style = (Style)Application.Current.Resources["listviewAddress2"] };
                // The binding only appends " MB" to LENGTH, so LENGTH must already be in
                // megabytes.
                labelGroesse.SetBinding(Label.TextProperty, "LENGTH", stringFormat: "{0} MB");
                StackLayout zeile = new StackLayout { Orientation = StackOrientation.Horizontal, HeightRequest = 30, Children = { labelDatum, labelGroesse } };
                return new ViewCell { View = new StackLayout { Children = { labelName, zeile } } };
            });
            listviewCaches.ItemTapped += listviewCaches_ItemTapped;
            Content = listviewCaches;
            Init();
        }

        void Init()
        {
            // ToList builds a new list on each call, so assigning it replaces all the rows,
            // including after a deletion.
            listviewCaches.ItemsSource = DependencyService.Get<IInterfaceMethods>().GetFiles("Cache", "*.db3").OrderBy(x => x.FILENAME).ToList();
        }

        async void listviewCaches_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            DatabaseItem item = (DatabaseItem)e.Item;
            // Replace removes every ".db3" in the name, not just the ending, before the name is
            // shown.
            if (await DisplayAlert("Karten-Cache", "Karten-Cache \"" + item.FILENAME.Replace(".db3", "") + "\" löschen?", "Ok", "Abbrechen"))
            {
                DependencyService.Get<IInterfaceMethods>().FileDelete("Cache", item.FILENAME);
                Init();
                // The layer menu's cache picker lists the files again.
                App.mainPage.InitLayers();
            }
        }
    }
}
