/*
 * Shows the records of an XML measure document as a list, either for one category tab or for all
 * categories together, and starts editing, filtering, receiving, sending, PDF export and sharing
 * from that list. The constructor builds one tab button and one indicator bar per category from
 * the CONFIG children of App.configdoc. ShowActiveTab is the central routine: it sets
 * App.actualdoc to the template or measure document, fills App.massnahme[active] or
 * App.massnahmeAll with clsMassnahme rows, and binds them to the list view. The MARKER value of
 * each record, compared with strMarker, decides which records appear. CreatePdf, Teilen and the
 * share-all command read App.actualdoc, so they export whatever document ShowActiveTab selected
 * last.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using iTextSharp.text;
using iTextSharp.text.pdf;
using Element = iTextSharp.text.Element;
using Rectangle = iTextSharp.text.Rectangle;

using Acr.UserDialogs;

namespace GISApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AuswahlPage : ContentPage
    {
        /// <summary>
        /// Bindable flag for template mode. While it is true, ShowActiveTab lists App.vorlagedoc,
        /// and tapping a row copies that template into the measure document. Each change calls
        /// App.Templates through OnVorlagenChanged.
        /// </summary>
        public static readonly BindableProperty VorlagenProperty = BindableProperty.Create(
        propertyName: "bVorlagen",
        returnType: typeof(bool),
        declaringType: typeof(AuswahlPage),
        defaultValue: null,
        defaultBindingMode: BindingMode.TwoWay,
        propertyChanged: OnVorlagenChanged);

        /// <summary>
        /// CLR wrapper over VorlagenProperty, so a binding and code both read and write the same
        /// stored value.
        /// </summary>
        public bool bVorlagen
        {
            get => (bool)GetValue(VorlagenProperty);
            set => SetValue(VorlagenProperty, value);
        }

        /// <summary>
        /// Bindable marker string. ShowActiveTab compares it with each record's MARKER element and
        /// sets the page title and the toolbar icons for the values "0", "1" and "2".
        /// </summary>
        public static readonly BindableProperty MarkerProperty = BindableProperty.Create(
            propertyName: "strMarker",
            returnType: typeof(string),
            declaringType: typeof(AuswahlPage),
            defaultValue: null,
            defaultBindingMode: BindingMode.TwoWay,
            propertyChanged: OnMarkerChanged);

        /// <summary>
        /// CLR wrapper over MarkerProperty; a change also runs App.Templates through
        /// OnMarkerChanged.
        /// </summary>
        public string strMarker
        {
            get => (string)GetValue(MarkerProperty);
            set => SetValue(MarkerProperty, value);
        }

        /// <summary>
        /// One tab button per category. The array index matches the index of the CONFIG child and
        /// the number stored in the button's AutomationId.
        /// </summary>
        MyButton[] button;
        /// <summary>
        /// Indicator bar under each tab button; ShowActiveTab colours the bar of the active tab
        /// red.
        /// </summary>
        BoxView[] boxview;
        /// <summary>
        /// Index of the category shown in the list, or -1 for the combined view of all categories
        /// with search.
        /// </summary>
        public int active;
        ToolbarItem itemFilter;
        ToolbarItem itemNeu;
        /// <summary>
        /// Scratch reference to the CONFIG child of the category currently being handled; the
        /// constructor and ShowActiveTab both overwrite it.
        /// </summary>
        XmlNode config;
        public AuswahlPage()
        {
            // The filter and new items are kept in fields because ShowActiveTab later changes
            // their icons and enabled state for each view and marker.
            InitializeComponent();
            itemFilter = new ToolbarItem { Order = ToolbarItemOrder.Secondary, IconImageSource = "Filter.png", Priority = 0, Command = cmdFilter };
            ToolbarItems.Add(itemFilter);
            itemNeu = new ToolbarItem { Order = ToolbarItemOrder.Secondary, IconImageSource = "Neu.png", Priority = 0, Command = cmdNeu };
            ToolbarItems.Add(itemNeu);

            ToolbarItems.Add(new ToolbarItem { Order = ToolbarItemOrder.Secondary, IconImageSource = "Map.png", Priority = 0, Command = cmdMap });
            ToolbarItems.Add(new ToolbarItem { Order = ToolbarItemOrder.Secondary, Text = "Alles teilen", Priority = 0, Command = cmdAllesTeilen });

            // Both documents are loaded from storage before any tab is built. LoadXml throws if
            // the stored text is not well-formed XML.
            App.massnahmedoc.LoadXml(DependencyService.Get<IInterfaceMethods>().ReadText("", "Massnahme.xml"));
            App.vorlagedoc.LoadXml(DependencyService.Get<IInterfaceMethods>().ReadText("", "Vorlage.xml"));

            button = new MyButton[App.massnahmencount];
            boxview = new BoxView[App.massnahmencount];
            // For each category i: a star-width column (so all tabs get equal width), a button in
            // row 1 with its text and background colour taken from the NAME node and its Color
            // attribute, and a bar in row 2. For example, three categories give three columns,
            // each a third wide.
            for (int i = 0; i < App.massnahmencount; i++)
            {
                gridTab.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                config = App.configdoc.SelectSingleNode("WFP").SelectSingleNode("CONFIG").ChildNodes[i];
                XmlNode node = config.SelectSingleNode("NAME");
                button[i] = new MyButton { Style = (Style)Application.Current.Resources["tabButton"], BackgroundColor = Color.FromHex(node.Attributes["Color"].Value), Text = node.InnerText, AutomationId = i.ToString() };
                button[i].Clicked += Button_Clicked;

                boxview[i] = new BoxView { HorizontalOptions = LayoutOptions.FillAndExpand };

                gridTab.Children.Add(button[i], i, 1);
                gridTab.Children.Add(boxview[i], i, 2);
            }
            // The search entry, the list and the status view are taken out and added again so they
            // span every tab column, in rows 0, 3 and 4. With three categories each spans columns
            // 0 to 3.
            gridTab.Children.Remove(entrySuche);
            gridTab.Children.Add(entrySuche, 0, button.Length, 0, 1);
            gridTab.Children.Remove(listviewAuswahl);
            gridTab.Children.Add(listviewAuswahl, 0, button.Length, 3, 4);
            gridTab.Children.Remove(viewStatus);
            gridTab.Children.Add(viewStatus, 0, button.Length, 4, 5);
            // The first category is the tab shown when the page first appears.
            active = 0;
        }

        /// <summary>
        /// Runs on any change of bVorlagen, whatever the old and new values are. It does not
        /// refresh this page's list itself.
        /// </summary>
        static void OnVorlagenChanged(BindableObject bindable, object oldValue, object newValue)
        {
            App.Templates();
        }

        /// <summary>
        /// Same as OnVorlagenChanged, for changes of strMarker.
        /// </summary>
        static void OnMarkerChanged(BindableObject bindable, object oldValue, object newValue)
        {
            App.Templates();
        }

        protected override void OnAppearing()
        {
            (((Application.Current.MainPage as FlyoutPage).Detail) as NavigationPage).BarBackgroundColor = Color.FromRgb(255, 128, 0);
            // Content is cleared before the shared App.viewStatus is assigned again, so the status
            // view is attached to this page each time it appears.
            viewStatus.Content = null;
            viewStatus.Content = App.viewStatus;
            // Rebuilds the list on every appearance, so changes made on EditPage or FilterPage
            // show once the user navigates back.
            ShowActiveTab(active);
            base.OnAppearing();
        }


        /// <summary>
        /// Switches to tab act (-1 means the combined view), sets App.actualdoc, and rebuilds the
        /// matching row collection, item source and template. Other handlers call it again after
        /// any change that affects which rows are shown.
        /// </summary>
        public void ShowActiveTab(int act)
        {
            active = act;
            // Template mode is read from App.auswahlPage, not from this instance.
            if (App.auswahlPage.bVorlagen)
            {
                App.actualdoc = App.vorlagedoc;
                Title = "Vorlagen";
            }
            else
            {
                // The measure document is reloaded from Massnahme.xml on every call, so the list
                // reflects the stored file and replaces whatever was held in memory. For a marker
                // other than "0", "1" or "2" the title stays unchanged.
                App.massnahmedoc.LoadXml(DependencyService.Get<IInterfaceMethods>().ReadText("", "Massnahme.xml"));
                App.actualdoc = App.massnahmedoc;
                if (strMarker == "0")
                    Title = "Gerät";
                if (strMarker == "1")
                    Title = "Postausgang";
                if (strMarker == "2")
                    Title = "Server";
            }

            // The CONFIG child for the active index is looked up before the check for the combined
            // view.
            config = App.configdoc.SelectSingleNode("WFP").SelectSingleNode("CONFIG").ChildNodes[active];

            // Single-category view: the search entry is hidden and the tab and bar rows get height
            // 50 and 5, which the combined view sets to 0.
            if (active > -1)
            {
                entrySuche.IsVisible = false;
                gridTab.RowDefinitions[1].Height = 50;
                gridTab.RowDefinitions[2].Height = 5;
                App.masterPage.buttonAlle.Title = "Alle anzeigen";
                // The filter icon shows whether the category's FILTER_AKTIV setting is "0" (off)
                // or anything else (on).
                if (config.SelectSingleNode("FILTER_AKTIV").InnerText == "0")
                    itemFilter.IconImageSource = "FilterOff.png";
                else
                    itemFilter.IconImageSource = "FilterOn.png";

                // In the tab view the new item is enabled for every marker. Its icon is Neu for
                // "0", Download for "2" and Upload for any other value, matching what cmdNeu does
                // for each marker.
                itemNeu.IconImageSource = "Neu.png";
                if (strMarker == "0")
                    itemNeu.IsEnabled = true;
                else if (strMarker == "2")
                {
                    itemNeu.IsEnabled = true;
                    itemNeu.IconImageSource = "Download.png";
                }
                else
                {
                    itemNeu.IsEnabled = true;
                    itemNeu.IconImageSource = "Upload.png";
                }

                // Filtering is offered only outside template mode and only for marker "0", the
                // only case in which App.Filter decides which rows are shown.
                if (bVorlagen)
                    itemFilter.IsEnabled = false;
                else if (strMarker == "0")
                    itemFilter.IsEnabled = true;
                else
                    itemFilter.IsEnabled = false;

                // Only the active tab's bar is red; the others take the grid background colour and
                // so do not show.
                for (int j = 0; j < App.massnahmencount; j++)
                {
                    if (j == active)
                        boxview[j].BackgroundColor = Color.Red;
                    else
                        boxview[j].BackgroundColor = gridTab.BackgroundColor;
                }

                // The collection for this category is emptied and refilled on every call instead
                // of being replaced.
                App.massnahme[active].Clear();

                XmlNodeList xntabs = App.configdoc.SelectSingleNode("WFP").SelectSingleNode("CONFIG").ChildNodes[active].SelectNodes("TAB");
                // Creates an empty element for each category the document has none for, as the
                // combined view does, so neither the DS lookup below nor the row actions (delete,
                // share, PDF, send), which walk every category, start from a missing node.
                for (int k = 0; k < App.massnahmencount; k++)
                {
                    if (App.actualdoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(App.GetMassnahmeName(k)) == null)
                    {
                        XmlElement xn = App.actualdoc.CreateElement(App.GetMassnahmeName(k));
                        App.actualdoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").AppendChild(xn);
                    }
                }
                // Only direct DS children of this category's element are listed.
                XmlNodeList xnds = App.actualdoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(App.GetMassnahmeName(active)).SelectNodes("DS");
                if (xnds != null)
                {
                    for (int i = 0; i < xnds.Count; i++)
                    {
                        // A record without MARKER gets one with value "0", so the MARKER reads
                        // below always find a node. The element is added to App.actualdoc in
                        // memory.
                        if (xnds[i].SelectSingleNode("MARKER") == null)
                        {
                            XmlElement xn = App.actualdoc.CreateElement("MARKER");
                            xn.InnerText = "0";
                            xnds[i].AppendChild(xn);
                        }
                        // A record is shown in two cases: its MARKER is "0", strMarker is "0" and
                        // App.Filter accepts it; or its MARKER equals a strMarker other than "0",
                        // with no filter applied. For example, with strMarker "1" a record marked
                        // "1" always shows and a record marked "0" never does.
                        if ((App.Filter(xnds[i], active, null) && xnds[i].SelectSingleNode("MARKER").InnerText == "0" && xnds[i].SelectSingleNode("MARKER").InnerText == strMarker) ||
                            (xnds[i].SelectSingleNode("MARKER").InnerText == strMarker && xnds[i].SelectSingleNode("MARKER").InnerText != "0"))
                        {
                            clsMassnahme mass = new clsMassnahme();
                            // The GUID becomes the row's AUTOMATIONID; the tapped handler uses it
                            // to find the record again.
                            mass.AUTOMATIONID = xnds[i].SelectSingleNode("GUID").InnerText;
                            mass.VALUE = new List<string>();

                            // VALUE collects, in TAB order and then FIELD order, the values of the
                            // fields whose OVERVIEW_DETAIL_ORDER is above 0, read from DS/<tab
                            // NAME>/<field NAME>. The record must contain each such element,
                            // because its InnerText is read without a null check.
                            for (int j = 0; j < xntabs.Count; j++)
                            {
                                XmlNodeList xnfields = xntabs[j].SelectNodes("FIELD");
                                for (int k = 0; k < xnfields.Count; k++)
                                {
                                    if (App.ConvertToInt(xnfields[k].SelectSingleNode("OVERVIEW_DETAIL_ORDER").InnerText) > 0)
                                    {
                                        mass.VALUE.Add(xnds[i].SelectSingleNode(xntabs[j].SelectSingleNode("NAME").InnerText).SelectSingleNode(xnfields[k].SelectSingleNode("NAME").InnerText).InnerText);
                                    }
                                }
                            }
                            App.massnahme[active].Add(mass);
                        }
                    }
                }
                // The source is set to null first because the same collection instance is assigned
                // again; without that, the list might not pick up the refill. Each category has
                // its own item template.
                listviewAuswahl.ItemsSource = null;
                listviewAuswahl.ItemsSource = App.massnahme[active];
                listviewAuswahl.ItemTemplate = App.template[active];

            }
            else
            {
                // Combined view: the tab button and bar rows collapse to height 0, and the toolbar
                // filter item becomes the search toggle shown with the magnifier icon.
                gridTab.RowDefinitions[1].Height = 0;
                gridTab.RowDefinitions[2].Height = 0;
                App.masterPage.buttonAlle.Title = "Kategorien anzeigen";
                itemFilter.IsEnabled = true;
                itemFilter.IconImageSource = "LuppeW.png";
                // Creating a record needs a category, so the new item is disabled here. Only
                // marker "2" enables it, and then it is used to download.
                itemNeu.IsEnabled = false;
                itemNeu.IconImageSource = "Neu.png";
                if (strMarker == "2")
                {
                    itemNeu.IsEnabled = true;
                    itemNeu.IconImageSource = "Download.png";
                }
                // Rows of every category are collected into one shared collection; each row keeps
                // its category index in type.
                App.massnahmeAll.Clear();
                for (int k = 0; k < App.massnahmencount; k++)
                {
                    // The tab list of category k is needed because the display name is read from
                    // the first TAB.
                    XmlNodeList xntabs = App.configdoc.SelectSingleNode("WFP").SelectSingleNode("CONFIG").ChildNodes[k].SelectNodes("TAB");
                    // A missing category element is created, as in the tab view, so the DS lookup
                    // does not start from a missing node.
                    if (App.actualdoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(App.GetMassnahmeName(k)) == null)
                    {
                        XmlElement xn = App.actualdoc.CreateElement(App.GetMassnahmeName(k));
                        App.actualdoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").AppendChild(xn);
                    }
                    XmlNodeList xnds = App.actualdoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(App.GetMassnahmeName(k)).SelectNodes("DS");
                    if (xnds != null)
                    {
                        for (int i = 0; i < xnds.Count; i++)
                        {
                            // Older records without a MARKER get "0" here too, as in the tab view.
                            if (xnds[i].SelectSingleNode("MARKER") == null)
                            {
                                XmlElement xn = App.actualdoc.CreateElement("MARKER");
                                xn.InnerText = "0";
                                xnds[i].AppendChild(xn);
                            }
                            // The search text is passed to App.Filter only while the entry is
                            // visible and not empty; otherwise null is passed.
                            string suche = null;
                            if (entrySuche.IsVisible && entrySuche.Text != "")
                                suche = entrySuche.Text;
                            // Same rule for which records are shown as in the tab view, but
                            // App.Filter also receives the search text.
                            if ((App.Filter(xnds[i], k, suche) && xnds[i].SelectSingleNode("MARKER").InnerText == "0" && xnds[i].SelectSingleNode("MARKER").InnerText == strMarker) ||
                               (xnds[i].SelectSingleNode("MARKER").InnerText == strMarker && xnds[i].SelectSingleNode("MARKER").InnerText != "0"))
                            {
                                clsMassnahme mass = new clsMassnahme();
                                mass.AUTOMATIONID = xnds[i].SelectSingleNode("GUID").InnerText;
                                mass.VALUE = new List<string>();
                                // The row shows the Name field of the record's first TAB section,
                                // or "unbekannt" when that field is missing. The section element
                                // itself must exist.
                                if (xnds[i].SelectSingleNode(xntabs[0].SelectSingleNode("NAME").InnerText).SelectSingleNode("Name") != null)
                                {
                                    mass.VALUE.Add(xnds[i].SelectSingleNode(xntabs[0].SelectSingleNode("NAME").InnerText).SelectSingleNode("Name").InnerText);
                                }
                                else
                                {
                                    mass.VALUE.Add("unbekannt");
                                }
                                // The row takes its colour from the category's Color attribute, so
                                // rows from different categories can be told apart in the combined
                                // list.
                                XmlNode node = App.configdoc.SelectSingleNode("WFP").SelectSingleNode("CONFIG").ChildNodes[k].SelectSingleNode("NAME");
                                mass.COLOR = Color.FromHex(node.Attributes["Color"].Value);
                                mass.type = k;
                                App.massnahmeAll.Add(mass);
                            }
                        }
                    }
                    // These lines run inside the category loop and rebind the same collection
                    // after each category. After the last pass the list holds the rows of all
                    // categories.
                    listviewAuswahl.ItemsSource = null;
                    listviewAuswahl.ItemsSource = App.massnahmeAll;
                    listviewAuswahl.ItemTemplate = App.templateAll;
                }
            }
        }


        /// <summary>
        /// The tab index comes from the AutomationId set in the constructor. It always parses,
        /// because it was written with i.ToString().
        /// </summary>
        void Button_Clicked(object sender, EventArgs e)
        {
            var button = (Button)sender;
            active = int.Parse(button.AutomationId);
            ShowActiveTab(active);
        }

        /// <summary>
        /// Returning true consumes the back button, and the main page is shown instead of the
        /// previous navigation entry.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            App.ShowMainPage();
            return true;
        }


        /// <summary>
        /// Each read of this property creates a new Command; the constructor reads it once, when it
        /// creates the toolbar item.
        /// </summary>
        Command cmdMap
        {
            get
            {
                return new Command(() =>
                {
                    App.ShowMainPage();
                });
            }
        }

        /// <summary>
        /// In a category tab this opens FilterPage for that category. In the combined view it
        /// toggles the search entry.
        /// </summary>
        Command cmdFilter
        {
            get
            {
                return new Command(async () =>
                {
                    if (active > -1)
                    {
                        await Navigation.PushAsync(new FilterPage(active), true);
                    }
                    else
                    {
                        // Hiding the entry rebuilds the combined list without a search text,
                        // because the entry is no longer visible.
                        if (entrySuche.IsVisible)
                        {
                            entrySuche.IsVisible = false;
                            ShowActiveTab(-1);
                        }
                        else
                        {
                            // The text is cleared while the entry is still hidden. Any change to
                            // the text raises TextChanged, and the list is then rebuilt without a
                            // search before the entry is shown.
                            entrySuche.Text = "";
                            entrySuche.IsVisible = true;
                            entrySuche.Focus();
                        }
                    }

                });
            }
        }

        /// <summary>
        /// What the new item does depends on the marker: "2" receives records, "1" sends them, and
        /// any other value opens EditPage to create a record in the active category.
        /// </summary>
        Command cmdNeu
        {
            get
            {
                return new Command(async () =>
                {
                    if (strMarker == "2")
                    {
                        UserDialogs.Instance.ShowLoading("Empfange...");

                        // The short delay gives the loading indicator a chance to appear before
                        // App.GetMassnahmen runs synchronously.
                        await Task.Delay(100);

                        bool bOK = App.GetMassnahmen();

                        UserDialogs.Instance.HideLoading();
                        // Only a successful receive rebuilds the list; a failure just shows an
                        // alert.
                        if (!bOK)
                            UserDialogs.Instance.Alert("Fehler!", null);
                        else
                            ShowActiveTab(active);
                    }
                    else if (strMarker == "1")
                    {
                        UserDialogs.Instance.ShowLoading("Sende...");

                        await Task.Delay(100);

                        // The list is not rebuilt after sending.
                        App.SendMassnahmen();

                        UserDialogs.Instance.HideLoading();
                    }
                    else
                    {
                        // A null GUID and false tell EditPage to start a new record for the active
                        // category. In the combined view the new item is disabled for every marker
                        // except "2", which takes the first branch.
                        await Navigation.PushAsync(new EditPage(active, null, false), true);
                    }
                });
            }
        }

        /// <summary>
        /// Makes sure each listed child of WFP/APP exists and overwrites its value with current
        /// package, version and device data. The document must already contain WFP/APP.
        /// </summary>
        public void AddAppInfo(XmlDocument doc)
        {
            XmlElement xn;
            if (doc.SelectSingleNode("WFP").SelectSingleNode("APP").SelectSingleNode("NAME") == null)
            {
                xn = doc.CreateElement("NAME");
                doc.SelectSingleNode("WFP").SelectSingleNode("APP").AppendChild(xn);
            }
            doc.SelectSingleNode("WFP").SelectSingleNode("APP").SelectSingleNode("NAME").InnerText = AppInfo.PackageName;

            if (doc.SelectSingleNode("WFP").SelectSingleNode("APP").SelectSingleNode("DATUM") == null)
            {
                xn = doc.CreateElement("DATUM");
                doc.SelectSingleNode("WFP").SelectSingleNode("APP").AppendChild(xn);
            }
            DateTime jetzt = DateTime.Now;
            // Local time in the form yyyyMMdd_HHmmss, with every field zero-padded.
            doc.SelectSingleNode("WFP").SelectSingleNode("APP").SelectSingleNode("DATUM").InnerText = String.Format("{0:0000}{1:00}{2:00}_{3:00}{4:00}{5:00}", jetzt.Year, jetzt.Month, jetzt.Day, jetzt.Hour, jetzt.Minute, jetzt.Second);

            if (doc.SelectSingleNode("WFP").SelectSingleNode("APP").SelectSingleNode("VERSION") == null)
            {
                xn = doc.CreateElement("VERSION");
                doc.SelectSingleNode("WFP").SelectSingleNode("APP").AppendChild(xn);
            }
            doc.SelectSingleNode("WFP").SelectSingleNode("APP").SelectSingleNode("VERSION").InnerText = AppInfo.VersionString;

            if (doc.SelectSingleNode("WFP").SelectSingleNode("APP").SelectSingleNode("DEVICE_ID") == null)
            {
                xn = doc.CreateElement("DEVICE_ID");
                doc.SelectSingleNode("WFP").SelectSingleNode("APP").AppendChild(xn);
            }
            doc.SelectSingleNode("WFP").SelectSingleNode("APP").SelectSingleNode("DEVICE_ID").InnerText = DependencyService.Get<IInterfaceMethods>().GetDeviceId();

            if(doc.SelectSingleNode("WFP").SelectSingleNode("APP").SelectSingleNode("DEVICE_MODEL") == null)
            {
                xn = doc.CreateElement("DEVICE_MODEL");
                doc.SelectSingleNode("WFP").SelectSingleNode("APP").AppendChild(xn);
            }
            doc.SelectSingleNode("WFP").SelectSingleNode("APP").SelectSingleNode("DEVICE_MODEL").InnerText = DeviceInfo.Model;

            if (doc.SelectSingleNode("WFP").SelectSingleNode("APP").SelectSingleNode("DEVICE_NAME") == null)
            {
                xn = doc.CreateElement("DEVICE_NAME");
                doc.SelectSingleNode("WFP").SelectSingleNode("APP").AppendChild(xn);
            }
            doc.SelectSingleNode("WFP").SelectSingleNode("APP").SelectSingleNode("DEVICE_NAME").InnerText = DeviceInfo.Name;

            if (doc.SelectSingleNode("WFP").SelectSingleNode("APP").SelectSingleNode("DEVICE_MANUFACTURER") == null)
            {
                xn = doc.CreateElement("DEVICE_MANUFACTURER");
                doc.SelectSingleNode("WFP").SelectSingleNode("APP").AppendChild(xn);
            }
            doc.SelectSingleNode("WFP").SelectSingleNode("APP").SelectSingleNode("DEVICE_MANUFACTURER").InnerText = DeviceInfo.Manufacturer;
        }


        /// <summary>
        /// Writes record number sel of category type in App.actualdoc as an A4 PDF named after the
        /// category, then opens it with the platform viewer. Any exception is logged and shown to
        /// the user instead of being rethrown.
        /// </summary>
        public async Task CreatePdf(int type, int sel)
        {
            System.IO.FileStream stream = null;
            try
            {
                Document document = new Document(PageSize.A4);
                string path = DependencyService.Get<IInterfaceMethods>().GetExportPath("Export", App.GetMassnahmeName(type) + ".pdf");
                stream = new System.IO.FileStream(path, System.IO.FileMode.Create);
                PdfWriter.GetInstance(document, stream);
                document.SetMargins(50, 50, 10, 20);
                // Width between the margins. A4 in iTextSharp is 595 points wide, so with margins
                // of 50 on each side this gives 545 - 50 = 495.
                float textwidth = document.GetRight(0) - document.GetLeft(0);

                iTextSharp.text.Font head = null;
                iTextSharp.text.Font text = null;

                // The Unicode TrueType font is embedded (true) with Identity-H encoding. Style 1
                // is bold for headings and style 0 is normal for values.
                BaseFont bfUni = BaseFont.CreateFont(DependencyService.Get<IInterfaceMethods>().GetFontPath("Font", "arialuni.ttf"), "Identity-H", true);
                head = new iTextSharp.text.Font(bfUni, 10, 1);
                text = new iTextSharp.text.Font(bfUni, 10, 0);

                document.Open();

                XmlNode xn = App.configdoc.SelectSingleNode("WFP").SelectSingleNode("CONFIG").ChildNodes[type].SelectSingleNode("NAME");
                Paragraph p = new Paragraph();
                p.Alignment = Element.ALIGN_CENTER;
                p.SpacingAfter = 30f;
                p.Add(new Phrase(xn.InnerText, head));
                document.Add(p);

                // The union selects both the TAB and the TAB_TABLE sections of the category, and
                // XPath returns them in document order, so the PDF keeps the order of the
                // configuration.
                XmlNodeList tabnodes = App.configdoc.SelectNodes("WFP/CONFIG/" + App.GetMassnahmeName(type) + "/TAB | WFP/CONFIG/" + App.configdoc.SelectSingleNode("WFP").SelectSingleNode("CONFIG").ChildNodes[type].Name + "/TAB_TABLE");
                // Indexes the DS list with sel. A null ds is handled below by leaving the value
                // cells empty.
                XmlNode ds = App.actualdoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(App.GetMassnahmeName(type)).SelectNodes("DS")[sel];
                for (int i = 0; i < tabnodes.Count; i++)
                {
                    p = new Paragraph();
                    p.Alignment = Element.ALIGN_LEFT;
                    p.SpacingAfter = 20f;
                    p.Add(new Phrase(tabnodes[i].SelectSingleNode("CAPTION").InnerText, head));
                    document.Add(p);

                    XmlNodeList fieldnodes = tabnodes[i].SelectNodes("FIELD");
                    if (tabnodes[i].Name == "TAB")
                    {

                        // A two-column caption/value table with widths of 25% and 75%. With a
                        // width of 495 this gives 123.75 and 371.25 points.
                        PdfPTable table = new PdfPTable(new float[] { textwidth * 0.25f, textwidth * 0.75f });
                        table.WidthPercentage = 100;
                        table.HorizontalAlignment = Element.ALIGN_LEFT;
                        table.DefaultCell.Border = Rectangle.NO_BORDER;
                        table.DefaultCell.HorizontalAlignment = Element.ALIGN_LEFT;
                        table.DefaultCell.VerticalAlignment = Element.ALIGN_TOP;


                        // Each field with a DETAIL_ORDER above 0 adds exactly two cells: a caption
                        // and a value. A missing caption or value leaves an empty borderless cell,
                        // so the pairs stay aligned.
                        for (int j = 0; j < fieldnodes.Count; j++)
                        {
                            if (App.ConvertToInt(fieldnodes[j].SelectSingleNode("DETAIL_ORDER").InnerText) > 0)
                            {
                                PdfPCell cell = new PdfPCell();
                                cell.Border = Rectangle.NO_BORDER;

                                if (fieldnodes[j].SelectSingleNode("CAPTION") != null)
                                {
                                    cell = new PdfPCell(new Phrase(fieldnodes[j].SelectSingleNode("CAPTION").InnerText, head));
                                    cell.Border = Rectangle.NO_BORDER;
                                }

                                table.AddCell(cell);

                                if (ds != null && ds.SelectSingleNode(tabnodes[i].SelectSingleNode("NAME").InnerText) != null && ds.SelectSingleNode(tabnodes[i].SelectSingleNode("NAME").InnerText).SelectSingleNode(fieldnodes[j].SelectSingleNode("NAME").InnerText) != null)
                                {
                                    cell = new PdfPCell(new Phrase(ds.SelectSingleNode(tabnodes[i].SelectSingleNode("NAME").InnerText).SelectSingleNode(fieldnodes[j].SelectSingleNode("NAME").InnerText).InnerText, text));
                                    cell.Border = Rectangle.NO_BORDER;
                                }

                                table.AddCell(cell);
                            }
                        }
                        document.Add(table);
                    }
                    if (tabnodes[i].Name == "TAB_TABLE")
                    {
                        // The column count is the highest DETAIL_ORDER. For example, orders 1, 2
                        // and 3 give three columns of width textwidth/3 each.
                        int columnnums = 0;
                        for (int j = 0; j < fieldnodes.Count; j++)
                        {
                            int k = App.ConvertToInt(fieldnodes[j].SelectSingleNode("DETAIL_ORDER").InnerText);
                            if (k > columnnums)
                            {
                                columnnums = k;
                            }
                        }
                        // Each column gets an equal share of the text width. Three columns of 495
                        // give 165 points each.
                        float[] colwidths = new float[columnnums];
                        for (int j = 0; j < colwidths.Length; j++)
                        {
                            colwidths[j] = textwidth / colwidths.Length;
                        }
                        PdfPTable table = new PdfPTable(colwidths);
                        table.WidthPercentage = 100;
                        table.HorizontalAlignment = Element.ALIGN_LEFT;
                        table.DefaultCell.Border = Rectangle.NO_BORDER;
                        table.DefaultCell.HorizontalAlignment = Element.ALIGN_LEFT;
                        table.DefaultCell.VerticalAlignment = Element.ALIGN_TOP;

                        // Header row: the captions of the fields whose DETAIL_ORDER is above 0. A
                        // field without a caption gets an empty cell with a top border.
                        for (int j = 0; j < fieldnodes.Count; j++)
                        {
                            if (App.ConvertToInt(fieldnodes[j].SelectSingleNode("DETAIL_ORDER").InnerText) > 0)
                            {
                                PdfPCell cell = new PdfPCell();
                                cell.Border = Rectangle.TOP_BORDER;

                                if (fieldnodes[j].SelectSingleNode("CAPTION") != null)
                                {
                                    cell = new PdfPCell(new Phrase(fieldnodes[j].SelectSingleNode("CAPTION").InnerText, head));
                                    cell.Border = Rectangle.NO_BORDER;
                                }
                                table.AddCell(cell);
                            }
                        }

                        int cnt = 0;

                        // Each DS_TABLE child under the record's section is one data row. Without
                        // a record or section, cnt stays 0 and only the header is written.
                        if (ds != null && ds.SelectSingleNode(tabnodes[i].SelectSingleNode("NAME").InnerText) != null && ds.SelectSingleNode(tabnodes[i].SelectSingleNode("NAME").InnerText).SelectNodes("DS_TABLE") != null)
                        {
                            cnt = ds.SelectSingleNode(tabnodes[i].SelectSingleNode("NAME").InnerText).SelectNodes("DS_TABLE").Count;
                        }
                        // Value cells are added in field order. PdfPTable wraps them into a new
                        // row after every columnnums cells.
                        for (int j = 0; j < cnt; j++)
                        {
                            for (int k = 0; k < fieldnodes.Count; k++)
                            {
                                if (App.ConvertToInt(fieldnodes[k].SelectSingleNode("DETAIL_ORDER").InnerText) > 0)
                                {
                                    PdfPCell cell = new PdfPCell(new Phrase(ds.SelectSingleNode(tabnodes[i].SelectSingleNode("NAME").InnerText).SelectNodes("DS_TABLE")[j].SelectSingleNode(fieldnodes[k].SelectSingleNode("NAME").InnerText).InnerText, text));
                                    cell.Border = Rectangle.TOP_BORDER;

                                    table.AddCell(cell);
                                }
                            }
                        }
                        document.Add(table);
                    }
                    // An empty paragraph adds 30 points of space after each section.
                    p = new Paragraph();
                    p.Alignment = Element.ALIGN_CENTER;
                    p.SpacingAfter = 30f;
                    document.Add(p);
                }
                // Closing the document finishes the PDF before the viewer opens it.
                document.Close();

                await Launcher.OpenAsync(new OpenFileRequest { File = new ReadOnlyFile(path) });

            }
            catch (Exception x)
            {
                // The file is released even when the document could not be finished.
                stream?.Dispose();
                // The log gets only the exception message, and the same message is shown in an
                // alert.
                DependencyService.Get<IInterfaceMethods>().WriteLog("Log", "log.txt", x.Message);
                await UserDialogs.Instance.AlertAsync(x.Message, null);
            }
        }

        /// <summary>
        /// Shares the whole current document as Massnahme.xml in the cache directory, with the page
        /// title as the share title.
        /// </summary>
        Command cmdAllesTeilen
        {
            get
            {
                return new Command(async () =>
                {
                    string filename = "Massnahme.xml";
                    string path = System.IO.Path.Combine(FileSystem.CacheDirectory, filename);
                    // The app and device data are written into App.actualdoc itself, so the
                    // in-memory document keeps them after sharing.
                    AddAppInfo(App.actualdoc);
                    string text = App.actualdoc.InnerXml;
                    System.IO.File.WriteAllText(path, text);

                    await Share.RequestAsync(new ShareFileRequest
                    {
                        Title = Title,
                        File = new ShareFile(path)
                    });
                });
            }
        }

        /// <summary>
        /// Shares a single record: a copy of App.actualdoc in which MASSNAHME holds only category
        /// type with record number sel, written to &lt;category&gt;.xml in the cache directory.
        /// </summary>
        public async Task Teilen(int type, int sel)
        {
            AddAppInfo(App.actualdoc);
            XmlDocument doc = new XmlDocument();

            // The copy is made by reparsing InnerXml, so removing MASSNAHME below does not touch
            // App.actualdoc. Only the app data stamped above reaches the shared document.
            doc.LoadXml(App.actualdoc.InnerXml);
            doc.SelectSingleNode("WFP").RemoveChild(doc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME"));

            XmlElement xn = doc.CreateElement("MASSNAHME");
            doc.SelectSingleNode("WFP").AppendChild(xn);

            xn = doc.CreateElement(App.GetMassnahmeName(type));
            doc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").AppendChild(xn);

            XmlNode old = App.actualdoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(App.GetMassnahmeName(type)).SelectNodes("DS")[sel].CloneNode(true);
            // The clone belongs to App.actualdoc, so it must be imported into doc before it can be
            // appended there.
            XmlNode newNode = doc.ImportNode(old, true);
            doc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(App.GetMassnahmeName(type)).AppendChild(newNode);

            string filename = App.GetMassnahmeName(type) + ".xml";
            string path = System.IO.Path.Combine(FileSystem.CacheDirectory, filename);
            string text = doc.InnerXml;
            System.IO.File.WriteAllText(path, text);

            await Share.RequestAsync(new ShareFileRequest
            {
                Title = Title,
                File = new ShareFile(path)
            });
        }


        /// <summary>
        /// In template mode a tap copies the template into the measure document and opens it for
        /// editing; otherwise it opens the tapped record. The category comes from the active tab,
        /// or from the row's type in the combined view.
        /// </summary>
        async void listviewAuswahl_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if(bVorlagen)
            {
                // Template mode is switched off before anything else, which also runs
                // App.Templates through the property callback.
                bVorlagen = false;
                string aid = ((clsMassnahme)e.Item).AUTOMATIONID;
                int t;
                if (active > -1)
                {
                    t = active;
                }
                else
                {
                    t = ((clsMassnahme)e.Item).type;
                }

                XmlNode xn = App.vorlagedoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(App.GetMassnahmeName(t));
                // Finds the template DS whose GUID matches the tapped row. Only the first match is
                // copied, then the loop stops.
                for (int k= 0; k < xn.SelectNodes("DS").Count; k++)
                { 
                    if(xn.SelectNodes("DS")[k].SelectSingleNode("GUID").InnerText == aid)
                    {
                        XmlNode node = xn.SelectNodes("DS")[k];
                        // The template node belongs to App.vorlagedoc, so it is imported into
                        // App.massnahmedoc and appended under the same category.
                        XmlNode newNode = App.massnahmedoc.ImportNode(node, true);
                        App.massnahmedoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(App.GetMassnahmeName(t)).AppendChild(newNode);
                        
                        // Every GUID inside the copy, including the record's own, gets a new
                        // value, so the copy does not share identifiers with its template.
                        foreach(XmlNode n in newNode.SelectNodes(".//GUID"))
                        {
                            n.InnerText = Guid.NewGuid().ToString();
                        }
                        // The header name gets the next number after the last one stored for this
                        // category in the application properties; without one it stays as it is.
                        XmlNode kopf = newNode.SelectSingleNode("KOPF").SelectSingleNode("Name");
                        if(kopf != null && Application.Current.Properties.ContainsKey(App.GetMassnahmeName(t)) && (string)Application.Current.Properties[App.GetMassnahmeName(t)] != "")
                            kopf.InnerText = App.IncNummer((string)Application.Current.Properties[App.GetMassnahmeName(t)]);
                        // The record's new GUID and true are passed, so EditPage opens the copied
                        // record. The record must contain a KOPF element, because KOPF is read
                        // without a null check.
                        EditPage ep = new EditPage(t, newNode.SelectSingleNode("GUID").InnerText,true);
                        App.mainPage.InitMapObjects();
                        // App.actualdoc is switched to the measure document, which now holds the
                        // copy, before the edit page opens.
                        App.actualdoc = App.massnahmedoc;
                        await Navigation.PushAsync(ep, true);
                        break;
                    }
                }
            }
            else if (strMarker == "0" || strMarker == "1" || strMarker == "2")
            {
                // Outside template mode the tapped record is opened by its GUID: in the combined
                // view with the row's own category, otherwise with the active one.
                if (active == -1)
                {
                    await Navigation.PushAsync(new EditPage(((clsMassnahme)e.Item).type, ((clsMassnahme)e.Item).AUTOMATIONID, false), true);
                }
                else
                {
                    await Navigation.PushAsync(new EditPage(active, ((clsMassnahme)e.Item).AUTOMATIONID, false), true);
                }
            }
        }



        /// <summary>
        /// Each change to the search text rebuilds the combined list, and this also sets active to
        /// -1.
        /// </summary>
        void entrySuche_TextChanged(object sender, TextChangedEventArgs e)
        {
            ShowActiveTab(-1);
        }

    }
}
