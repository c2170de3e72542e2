/*
 * A slide-out settings panel for the map. The user picks either an online basemap or an offline
 * map cache, switches overlay layers from the layer list on and off, shows or hides each
 * configured category, and opens a category's filter page. ShowElements shows the cache picker or
 * the basemap picker, depending on the stored UseMapCache flag, and then calls Init, which
 * rebuilds the grid of rows from App.layers and the configuration document. Choices are saved to
 * Application.Current.Properties or to Layers.xml. Every handler ends with Hide, which closes the
 * panel and enables or disables the main page's map cache item.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SlideOverKit;
using Xamarin.Forms.Maps;
using Acr.UserDialogs;
using System.Xml;

namespace GISApp {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LayersView : SlideMenuView  {

        public LayersView() {
            InitializeComponent();

            HeightRequest = 600;
            IsFullScreen  = true;

            MenuOrientations = MenuOrientation.LeftToRight;

            BackgroundColor = Color.FromHex("#D8DDE7");

            // Basemaptype
            pickerMapType.Items.Add("Google Map");
            // The order of these entries must match the cases in
            // pickerMapType_SelectedIndexChanged, and the saved MapType index depends on it, so
            // inserting or reordering entries remaps both.
            pickerMapType.Items.Add("Google Satellit");
            pickerMapType.Items.Add("Google Hybrid");
            pickerMapType.Items.Add("OpenStreetMaps");
            pickerMapType.Items.Add("OpenTopoMaps");
            pickerMapType.Items.Add("TOP50-D");
            pickerMapType.Items.Add("Basemap Ortho");
            pickerMapType.Items.Add("keine");
            // The stored MapType value is a picker index saved by
            // pickerMapType_SelectedIndexChanged, not a MapType enum value.
            if (Application.Current.Properties.ContainsKey("MapType"))
                pickerMapType.SelectedIndex = (int)Application.Current.Properties["MapType"];
            else
                pickerMapType.SelectedIndex = 0;

        }

        public void Init () {
            // The rows and children are cleared first because Init runs again on every
            // ShowElements call, and without this the rows would pile up.
            gridLayers.Children.Clear();
            gridLayers.RowDefinitions.Clear();

            pickerKartenCache.Items.Clear();
            foreach(DatabaseItem item in DependencyService.Get<IInterfaceMethods>().GetFiles("Cache", "*.db3"))
                pickerKartenCache.Items.Add (item.FILENAME.Replace (".db3", ""));
            pickerKartenCache.SelectedItem = (string) Application.Current.Properties ["MapCacheName"];
            // The map's cache name is kept in step with the stored setting each time the panel is
            // rebuilt.
            App.customMap.MapCacheName = (string)pickerKartenCache.SelectedItem;

            // iRow counts only the rows actually added, so the category rows start right after the
            // last active layer row, or at row 0 when the cache switch is on.
            int iRow = 0;
            MyImageCheckBox mic;

            // Overlay layer rows are built only when the map cache is not in use; flipping the
            // switch rebuilds the grid through ShowElements.
            if (switchCacheVerwenden.IsToggled == false) {
                for (int i = 0; i < App.layers.Count; i++) {
                    if (App.layers [i].Attributes ["active"].Value.ToLower () == "true") {
                        gridLayers.RowDefinitions.Add (new RowDefinition { Height = new GridLength (40, GridUnitType.Absolute) });

                        // The checkbox starts from the layer's saved checked attribute and keeps
                        // i, the App.layers index, even when earlier layers were skipped as
                        // inactive.
                        mic = new MyImageCheckBox (App.layers [i].Attributes ["checked"].Value.ToLower () == "true", i);
                        mic.BackgroundColor = Color.White;
                        mic.Clicked += Checkbox_Clicked;
                        gridLayers.Children.Add (mic, 0, iRow);

                        MyLabel ml = new MyLabel { Style = (Style)Application.Current.Resources ["labelLayer"], Text = App.layers [i].Attributes ["name"].Value };
                        gridLayers.Children.Add (ml, 1, iRow++);
                    }
                }
            }

            for (int i = 0; i < App.massnahmencount; i++) {

                // Category i is the i-th child of WFP/CONFIG; its NAME node supplies the label
                // text and a Color attribute that tints the whole row.
                XmlNode node = App.configdoc.SelectSingleNode ("WFP").SelectSingleNode ("CONFIG").ChildNodes [i].SelectSingleNode ("NAME");
                gridLayers.RowDefinitions.Add (new RowDefinition { Height = new GridLength (40, GridUnitType.Absolute) });

                if (App.customMap.showtype [i]) {
                    mic = new MyImageCheckBox (true, i);
                } else {
                    mic = new MyImageCheckBox (false, i);
                }
                mic.BackgroundColor = Color.FromHex (node.Attributes ["Color"].Value);

                // The handler reads the index from the sender rather than from i, because the for
                // variable i is one variable shared by every iteration, so a lambda capturing it
                // would see its final value.
                mic.Clicked += (s, e) => {
                    MyImageCheckBox mic1 = (MyImageCheckBox)s;
                    mic1.CheckedChange ();
                    // iIndex here is the category index i passed to the constructor, not the grid
                    // row, so it indexes showtype directly.
                    App.customMap.showtype [mic1.iIndex] = mic1.IsChecked;
                    // The map is redrawn straight away so that the new category visibility takes
                    // effect.
                    App.customMap.DoRefreshElements ();
                	Hide ();
                };

                gridLayers.Children.Add (mic, 0, iRow);

                MyLabel mLayer = new MyLabel {Style = (Style) Application.Current.Resources ["labelLayer"], BackgroundColor = Color.FromHex (node.Attributes ["Color"].Value),
                	Text = node.InnerText
                };
                gridLayers.Children.Add (mLayer, 1, iRow);

                // AutomationId carries the category index as text for the same reason the checkbox
                // uses iIndex: the click handler parses it back instead of capturing the loop
                // variable.
                ImageButton button = new ImageButton { Source = "Filter.png", BackgroundColor = Color.FromHex (node.Attributes ["Color"].Value), AutomationId = i.ToString () };
                button.Clicked += async (s, e) => {
                    Hide();

                    // These fields of App.auswahlPage are set before the FilterPage is pushed.
                    App.auswahlPage.bVorlagen = false;
                    App.auswahlPage.strMarker = "0";

                    await Navigation.PushAsync (new FilterPage (int.Parse (((ImageButton)s).AutomationId)), true);
                };
                gridLayers.Children.Add (button, 2, iRow++);
            }

        }


        private void Checkbox_Clicked(object sender, EventArgs e) {
            MyImageCheckBox mic = (MyImageCheckBox)sender;

            mic.CheckedChange();
            // mic.iIndex holds the index into App.layers, which is not the grid row: inactive layers
            // are skipped in the grid but keep their index.
            string url      = App.layers [mic.iIndex].Attributes  ["url"].Value;
            int    opacity  = App.ConvertToInt(App.layers [mic.iIndex].Attributes ["opacity"].Value);
            string username = App.layers [mic.iIndex].Attributes  ["username"].Value;
            string password = App.layers [mic.iIndex].Attributes  ["password"].Value;
            string invertax = App.layers [mic.iIndex].Attributes  ["invertaxis"].Value;

            if (mic.IsChecked) {
                // Layer ids are the list index plus one, so App.layers[0] is added as layer 1, and
                // RemoveLayer must use the same id to remove it.
                App.customMap.AddLayer(mic.iIndex + 1, url, opacity, username, password, invertax);
                App.layers [mic.iIndex].Attributes ["checked"].Value = "true";
            } else {
                App.customMap.RemoveLayer(mic.iIndex + 1);
                App.layers [mic.iIndex].Attributes ["checked"].Value = "false";
            }
            // The whole layer document is written back so that the checked flag set above is still
            // there when Init rebuilds the rows.
            DependencyService.Get<IInterfaceMethods>().SaveText("", "Layers.xml", App.FormatXml(App.layersdoc));
            Hide();
        }


        private async void pickerMapType_SelectedIndexChanged (object sender, EventArgs e) {

            string tileTemplate = null;
            // Cases 0 to 2 use the map's built-in types and leave tileTemplate null. Cases 3 to 6
            // supply a URL template with {zoomlevel}/{x}/{y} or {boundingbox} placeholders, and
            // case 7 passes "none". For example, index 4 sets the second tile template.
            switch (pickerMapType.SelectedIndex) {
            case 0:
                App.customMap.MapType = MapType.Street;
                break;
            case 1:
                App.customMap.MapType = MapType.Satellite;
                break;
            case 2:
                App.customMap.MapType = MapType.Hybrid;
                break;
            case 3:
                tileTemplate = "https://a.tile.openstreetmap.org/{zoomlevel}/{x}/{y}.png";
                break;
            case 4:
                tileTemplate = "https://a.tile.opentopomap.org/{zoomlevel}/{x}/{y}.png";
                break;
            case 5:
                tileTemplate = "https://sg.geodatenzentrum.de/wms_dtk50_tmp?SERVICE=WMS&VERSION=1.3.0&REQUEST=GetMap&Layers=dtk50&STYLES=default&CRS=EPSG:4326&bbox={boundingbox}&Width=256&Height=256&Format=image/png";
                break;
            case 6:
                tileTemplate = "https://maps1.wien.gv.at/basemap/bmaporthofoto30cm/normal/google3857/{zoomlevel}/{y}/{x}.jpeg";
                break;
            case 7:
                tileTemplate = "none";
                break;
            }

            // It is assigned in every case, so choosing a built-in type after a tile source resets
            // the template to null.
            App.customMap.BasemapTileTemplate = tileTemplate;
            if (Application.Current.Properties.ContainsKey ("MapType"))
                Application.Current.Properties ["MapType"] = pickerMapType.SelectedIndex;
            else
                Application.Current.Properties.Add ("MapType", pickerMapType.SelectedIndex);
            await Application.Current.SavePropertiesAsync ();
            Hide();
        }

        private async void pickerKartenCache_SelectedIndexChanged (object sender, EventArgs e) {
            // The null check avoids storing a null cache name when the picker has no selection,
            // but the panel is still hidden afterwards.
            if (pickerKartenCache.SelectedItem != null) {
                Application.Current.Properties ["MapCacheName"] = (string)pickerKartenCache.SelectedItem;
                App.customMap.MapCacheName = (string)pickerKartenCache.SelectedItem;
                await Application.Current.SavePropertiesAsync ();
            }
            Hide();
        }

        private async void switchCacheVerwenden_Toggled (object sender, ToggledEventArgs e) {
            // The flag is stored before ShowElements and Hide run, because both read it from
            // Properties and not from the switch.
            Application.Current.Properties ["UseMapCache"] = switchCacheVerwenden.IsToggled;
            App.customMap.UseMapCache = switchCacheVerwenden.IsToggled;
            await Application.Current.SavePropertiesAsync ();

            ShowElements ();
            Hide();
        }

        public void ShowElements () {
            // Exactly one label and picker pair is visible at a time: the cache pair when
            // UseMapCache is true, otherwise the basemap pair.
            if ((bool)(Application.Current.Properties ["UseMapCache"])) {
                lbKartenCache.IsVisible = true;
                pickerKartenCache.IsVisible = true;
                lbBasemap.IsVisible = false;
                pickerMapType.IsVisible = false;
            } else {
                lbKartenCache.IsVisible = false;
                pickerKartenCache.IsVisible = false;
                lbBasemap.IsVisible = true;
                pickerMapType.IsVisible = true;
            }
            // Init is called here because the layer rows depend on the cache switch, so the grid
            // must be rebuilt whenever the visible controls change.
            Init ();
        }


        private void Hide () {
            // After closing, the main page's map cache item is enabled only while the cache is not
            // in use.
            HideWithoutAnimations();
            if ((bool)Application.Current.Properties ["UseMapCache"])
                App.mainPage.itemMapCache.IsEnabled = false;
            else
                App.mainPage.itemMapCache.IsEnabled = true;
        }


    }

}
