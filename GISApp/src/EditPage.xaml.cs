/*
 * Builds a tabbed edit form for one record of a category from the CONFIG section of App.configdoc,
 * and writes the entered values back into App.actualdoc. Init points App.actualdoc at
 * App.vorlagedoc or App.massnahmedoc, depending on App.auswahlPage.bVorlagen. Init creates a tab
 * button, a grid and a button bar for each TAB or TAB_TABLE node, and fills TAB grids with
 * entries, date pickers and check boxes. FillTable draws TAB_TABLE rows, which DetailPage edits.
 * Speichern checks mandatory entries, creates the DS node on the first save through CreateNewDs,
 * and copies widget values back by walking the config in the order Init built them. Switching tabs
 * and every toolbar command save first and stop if saving fails.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Maps;
using System.Windows.Input;
using Xamarin.Essentials;
using System.Xml.Linq;
using Acr.UserDialogs;
using System.Threading.Tasks;
using Microsoft.AppCenter.Analytics;

namespace GISApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditPage : ContentPage
    {
        /// <summary>
        /// Set from the constructor; in Speichern it lets a record with a GUID still update the
        /// stored last Name, as a new record does.
        /// </summary>
        bool IsFromVorlage = false;

        /// <summary>
        /// Tab header buttons, one per tab; each button's AutomationId holds its tab index as text,
        /// which Button_Clicked parses back.
        /// </summary>
        MyButton[] button;
        /// <summary>
        /// Thin boxes under the tab buttons; Button_Clicked colours the active tab's box red and
        /// gives the others the tab bar's background.
        /// </summary>
        BoxView[] boxview;
        /// <summary>
        /// TAB and TAB_TABLE config nodes in document order; every array below is indexed by the
        /// same tab position.
        /// </summary>
        XmlNodeList tablist;
        /// <summary>
        /// The category node under WFP/MASSNAHME in App.actualdoc whose DS children are the
        /// records.
        /// </summary>
        XmlNode massnahme;
        /// <summary>
        /// The record being edited, or null until the first save or table action creates it through
        /// CreateNewDs.
        /// </summary>
        XmlNode ds = null;
        int massnahmetyp;
        /// <summary>
        /// Position of ds among the DS children of massnahme.
        /// </summary>
        int index = 0;
        /// <summary>
        /// Index of the visible tab; -1 means none has been shown yet, so the first tab switch does
        /// not save.
        /// </summary>
        int active = 0;
        /// <summary>
        /// Filled in the same tab and field order that Speichern walks, so Speichern can match
        /// widgets to fields by running counters; the same holds for datepickers and checkboxes.
        /// </summary>
        List<MyEntry> entries;
        List<MyDatePicker> datepickers;
        List<MyCheckBox> checkboxes;
        Grid[] grids;
        StackLayout[] buttons;
        /// <summary>
        /// For each tab, the index of the selected DS_TABLE row among all DS_TABLE nodes, including
        /// ones marked deleted; -1 means no row is selected.
        /// </summary>
        int[] iSelectedProject;
        /// <summary>
        /// Null when the page was opened for a new record; Init and Speichern use this to decide on
        /// automatic numbering.
        /// </summary>
        string strGuid;
        ToolbarItem itemSenden;
        ToolbarItem itemVorlageErstellen;
        ToolbarItem itemSpeichernKopie;

        /// <summary>
        /// Save and map are always in the toolbar. The send, create-template and save-copy items
        /// are only built here, because Init adds or removes them for the current mode and may run
        /// again on the same page.
        /// </summary>
        public EditPage(int type, string guid, bool vorl)
        {
            InitializeComponent();

            ToolbarItem itemSpeichern = new ToolbarItem { Order = ToolbarItemOrder.Primary, IconImageSource = "Save.png", Priority = 0, Command = cmdSpeichern };
            ToolbarItems.Add(itemSpeichern);

            itemSenden = new ToolbarItem { Order = ToolbarItemOrder.Primary, IconImageSource = "Mail.png", Priority = 0, Command = cmdSenden };

            ToolbarItem itemFlaeche = new ToolbarItem { Order = ToolbarItemOrder.Primary, IconImageSource = "MapEditW.png", Priority = 0, Command = cmdFlaeche };
            ToolbarItems.Add(itemFlaeche);

            itemVorlageErstellen = new ToolbarItem { Order = ToolbarItemOrder.Secondary, Text = "Vorlage erstellen", Priority = 0, Command = cmdVorlageErstellen };
            itemSpeichernKopie = new ToolbarItem { Order = ToolbarItemOrder.Secondary, Text = "Speichern und Kopie", Priority = 0, Command = cmdSpeichernKopie };

            IsFromVorlage = vorl;
            // Init also runs again from the copy commands, so everything it builds must be cleared
            // before that second call.
            Init(type, guid);
        }

        /// <summary>
        /// Sets the toolbar and document for the current mode, finds the record by GUID, and builds
        /// every tab, then shows the first tab. Each widget list is recreated here, so the counters
        /// in Speichern start from the first widget again.
        /// </summary>
        void Init(int type, string guid)
        {
            // In bVorlagen mode the send and both copy items are removed. The Contains checks let
            // Init run several times without adding an item twice or removing one that is not
            // present.
            if (App.auswahlPage.bVorlagen)
            {
                if (ToolbarItems.Contains(itemSenden))
                {
                    ToolbarItems.Remove(itemSenden);
                }
                if (ToolbarItems.Contains(itemVorlageErstellen))
                {
                    ToolbarItems.Remove(itemVorlageErstellen);
                }
                if (ToolbarItems.Contains(itemSpeichernKopie))
                {
                    ToolbarItems.Remove(itemSpeichernKopie);
                }
                App.actualdoc = App.vorlagedoc;
            }
            else
            {
                if (!ToolbarItems.Contains(itemSenden))
                {
                    // Index 1 places send right after the save item, which the constructor added
                    // first.
                    ToolbarItems.Insert(1, itemSenden);
                }
                // A strMarker of "0" shows both copy items and "2" hides them; any other value
                // leaves them as they already are.
                if (App.auswahlPage.strMarker == "0")
                {
                    if (!ToolbarItems.Contains(itemVorlageErstellen))
                    {
                        ToolbarItems.Add(itemVorlageErstellen);
                    }
                    if (!ToolbarItems.Contains(itemSpeichernKopie))
                    {
                        ToolbarItems.Add(itemSpeichernKopie);
                    }
                }
                if (App.auswahlPage.strMarker == "2")
                {
                    if (ToolbarItems.Contains(itemVorlageErstellen))
                    {
                        ToolbarItems.Remove(itemVorlageErstellen);
                    }
                    if (ToolbarItems.Contains(itemSpeichernKopie))
                    {
                        ToolbarItems.Remove(itemSpeichernKopie);
                    }
                }
                App.actualdoc = App.massnahmedoc;
            }

            strGuid = guid;
            massnahmetyp = type;

            // The type argument is a position among the CONFIG children, not a name; that child's
            // NAME gives the title, and its Color attribute, read as hex, colours the navigation
            // bar.
            XmlNode massnahmenConfig = App.configdoc.SelectSingleNode("WFP").SelectSingleNode("CONFIG").ChildNodes[type].SelectSingleNode("NAME");
            Title = massnahmenConfig.InnerText;

            if (App.auswahlPage.bVorlagen)
            {
                Title += " - Vorlage";
            }

            ((NavigationPage)(((FlyoutPage)Application.Current.MainPage).Detail)).BarBackgroundColor = Color.FromHex(massnahmenConfig.Attributes["Color"].Value);

            // The XPath union returns TAB and TAB_TABLE nodes together in document order, so the
            // tabs appear as they are listed in the config. The first part uses
            // App.GetMassnahmeName(type), the second the element name of the CONFIG child at
            // position type.
            tablist = App.configdoc.SelectNodes("WFP/CONFIG/" + App.GetMassnahmeName(type) + "/TAB | WFP/CONFIG/" + App.configdoc.SelectSingleNode("WFP").SelectSingleNode("CONFIG").ChildNodes[type].Name + "/TAB_TABLE");
            button = new MyButton[tablist.Count];
            boxview = new BoxView[tablist.Count];
            grids = new Grid[tablist.Count];
            buttons = new StackLayout[tablist.Count];
            iSelectedProject = new int[tablist.Count];
            // A 20-unit spacer placed above the first tab's grid.
            stackgrids.Children.Add(new BoxView { HeightRequest = 20 });

            entries = new List<MyEntry>();
            datepickers = new List<MyDatePicker>();
            checkboxes = new List<MyCheckBox>();

            // Records are read from App.actualdoc, so this has to come after the document was
            // chosen above.
            massnahme = App.actualdoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(App.GetMassnahmeName(massnahmetyp));

            ds = null;
            if (guid != null)
            {
                // If several DS nodes share the GUID, the last one wins. If none matches, index
                // keeps the value it already had, which is 0 on a newly built page.
                for (int idx = 0; idx < massnahme.SelectNodes("DS").Count; idx++)
                {
                    if (massnahme.SelectNodes("DS")[idx].SelectSingleNode("GUID").InnerText == guid)
                    {
                        index = idx;
                    }
                }
                ds = massnahme.SelectNodes("DS")[index];
            }

            // Each tab adds one star column to gridTab, so the tab buttons share the width
            // equally. Its grid and button bar are stacked in stackgrids, and only the active
            // tab's pair is made visible.
            for (int i = 0; i < tablist.Count; i++)
            {
                gridTab.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grids[i] = new Grid { BackgroundColor = Color.White };
                stackgrids.Children.Add(grids[i]);
                buttons[i] = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.End, BackgroundColor = Color.White };
                stackgrids.Children.Add(buttons[i]);

                XmlNode tab_caption = tablist[i].SelectSingleNode("CAPTION");

                button[i] = new MyButton { Style = (Style)Application.Current.Resources["tabButton"], AutomationId = i.ToString(), BackgroundColor = Color.LightGray, Text = tab_caption.InnerText };
                button[i].Clicked += Button_Clicked;
                boxview[i] = new BoxView { HorizontalOptions = LayoutOptions.FillAndExpand };

                gridTab.Children.Add(button[i], i, 0);
                gridTab.Children.Add(boxview[i], i, 1);

                // No table row is selected when a tab is built.
                iSelectedProject[i] = -1;

                if (tablist[i].Name == "TAB")
                {
                    XmlNodeList nodes = tablist[i].SelectNodes("FIELD");

                    // DETAIL_ORDER is a 1-based row number; the grid gets as many 50-unit rows as
                    // the largest value. For example, orders 1, 3 and 2 give three rows, and a
                    // field with order 0 or less gets no widget.
                    int rows = 0;
                    for (int n = 0; n < nodes.Count; n++)
                    {
                        int detail_order = App.ConvertToInt(nodes[n].SelectSingleNode("DETAIL_ORDER").InnerText);
                        if (detail_order > rows)
                        {
                            rows = detail_order;
                        }
                    }

                    for (int r = 1; r <= rows; r++)
                    {
                        grids[i].RowDefinitions.Add(new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) });
                    }

                    for (int nd = 0; nd < nodes.Count; nd++)
                    {
                        int detail_order = App.ConvertToInt(nodes[nd].SelectSingleNode("DETAIL_ORDER").InnerText);
                        if (detail_order > 0)
                        {
                            // Optional config children are copied only when present, so absent
                            // ones keep whatever clsDataField holds by default.
                            clsDataField field = new clsDataField();
                            field.NAME = nodes[nd].SelectSingleNode("NAME").InnerText;
                            field.DATATYPE = nodes[nd].SelectSingleNode("DATATYPE").InnerText;
                            if (nodes[nd].SelectSingleNode("CAPTION") != null)
                            {
                                field.CAPTION = nodes[nd].SelectSingleNode("CAPTION").InnerText;
                            }
                            if (nodes[nd].SelectSingleNode("READONLY") != null)
                            {
                                field.READONLY = nodes[nd].SelectSingleNode("READONLY").InnerText;
                            }
                            if (nodes[nd].SelectSingleNode("MANDATORY") != null)
                            {
                                field.MANDATORY = nodes[nd].SelectSingleNode("MANDATORY").InnerText;
                            }
                            if (nodes[nd].SelectSingleNode("VALUE_HEADER") != null)
                            {
                                field.VALUE_HEADER = nodes[nd].SelectSingleNode("VALUE_HEADER").InnerText;
                            }
                            if (nodes[nd].SelectSingleNode("VALUE_XML") != null)
                            {
                                field.VALUE_XML = nodes[nd].SelectSingleNode("VALUE_XML").InnerText;
                            }
                            if (nodes[nd].SelectSingleNode("USER_VALUE") != null)
                            {
                                field.USER_VALUE = nodes[nd].SelectSingleNode("USER_VALUE").InnerText;
                            }
                            if (nodes[nd].SelectSingleNode("VALUES") != null && nodes[nd].SelectSingleNode("VALUES").SelectNodes("DATA") != null)
                            {
                                field.VALUES = new clsVALUES();
                                field.VALUES.DATA = new List<string>();
                                for (int vd = 0; vd < nodes[nd].SelectSingleNode("VALUES").SelectNodes("DATA").Count; vd++)
                                {
                                    field.VALUES.DATA.Add(nodes[nd].SelectSingleNode("VALUES").SelectNodes("DATA")[vd].InnerText);
                                }
                            }

                            // Each visible field gets its own horizontal row holding the caption
                            // label, the input widget, and for fields with VALUES a lookup button.
                            StackLayout stackLay = new StackLayout
                            {
                                Orientation = StackOrientation.Horizontal,
                                BackgroundColor = Color.White,
                            };
                            grids[i].Children.Add(stackLay, 0, detail_order - 1);

                            // The caption label is added only when the caption differs from an
                            // empty string.
                            if (field.CAPTION != "")
                            {
                                MyLabel label = new MyLabel { Text = field.CAPTION, Style = (Style)Application.Current.Resources["labelMassnahme"] };
                                stackLay.Children.Add(label);
                            }

                            if (field.DATATYPE == "datetime")
                            {
                                MyDatePicker datePicker = new MyDatePicker { Format = "dd.MM.yyyy", Style = (Style)Application.Current.Resources["datePickerMassnahme"] };
                                // A saved value is read from ds/<tab NAME>/<field NAME>.
                                // VALUE_DEFAULT is used only when there is no record yet, and
                                // "sysdate" there means the current date.
                                if (ds != null && ds.SelectSingleNode(tablist[i].SelectSingleNode("NAME").InnerText) != null)
                                {
                                    if (ds.SelectSingleNode(tablist[i].SelectSingleNode("NAME").InnerText).SelectSingleNode(field.NAME) != null)
                                    {
                                        datePicker.SetDate(App.ConvertStringToDate(ds.SelectSingleNode(tablist[i].SelectSingleNode("NAME").InnerText).SelectSingleNode(field.NAME).InnerText));
                                    }
                                }
                                if (ds == null && nodes[nd].SelectSingleNode("VALUE_DEFAULT") != null)
                                {
                                    if (nodes[nd].SelectSingleNode("VALUE_DEFAULT").InnerText == "sysdate")
                                    {
                                        datePicker.SetDate(DateTime.Now);
                                    }
                                    else
                                    {
                                        datePicker.SetDate(App.ConvertStringToDate(nodes[nd].SelectSingleNode("VALUE_DEFAULT").InnerText));
                                    }
                                }

                                // Name, Label and Mandatory travel with the widget so Speichern
                                // can name a missing field in its alert.
                                datePicker.Name = field.NAME;
                                datePicker.Label = field.CAPTION;
                                datePicker.Mandatory = field.MANDATORY;
                                stackLay.Children.Add(datePicker);
                                datepickers.Add(datePicker);
                            }
                            else if (field.DATATYPE == "boolean")
                            {
                                MyCheckBox checkbox = new MyCheckBox { Style = (Style)Application.Current.Resources["checkboxMassnahme"] };
                                if (ds != null && ds.SelectSingleNode(tablist[i].SelectSingleNode("NAME").InnerText) != null)
                                {
                                    if (ds.SelectSingleNode(tablist[i].SelectSingleNode("NAME").InnerText).SelectSingleNode(field.NAME) != null)
                                    {
                                        // A stored value of "true" or "1", in any letter case,
                                        // checks the box; anything else leaves it unchecked.
                                        checkbox.IsChecked = ds.SelectSingleNode(tablist[i].SelectSingleNode("NAME").InnerText).SelectSingleNode(field.NAME).InnerText.ToLower() == "true" || ds.SelectSingleNode(tablist[i].SelectSingleNode("NAME").InnerText).SelectSingleNode(field.NAME).InnerText.ToLower() == "1";
                                    }
                                }
                                if (ds == null && nodes[nd].SelectSingleNode("VALUE_DEFAULT") != null)
                                {
                                    checkbox.IsChecked = nodes[nd].SelectSingleNode("VALUE_DEFAULT").InnerText.ToLower() == "true" || nodes[nd].SelectSingleNode("VALUE_DEFAULT").InnerText.ToLower() == "1";
                                }
                                checkbox.Name = field.NAME;
                                checkbox.Label = field.CAPTION;
                                checkbox.Mandatory = field.MANDATORY;
                                stackLay.Children.Add(checkbox);
                                checkboxes.Add(checkbox);
                            }
                            else
                            {
                                MyEntry entry = new MyEntry { Style = (Style)Application.Current.Resources["entryMassnahme"] };
                                if (ds != null && ds.SelectSingleNode(tablist[i].SelectSingleNode("NAME").InnerText) != null)
                                {
                                    if (ds.SelectSingleNode(tablist[i].SelectSingleNode("NAME").InnerText).SelectSingleNode(field.NAME) != null)
                                    {
                                        entry.Text = ds.SelectSingleNode(tablist[i].SelectSingleNode("NAME").InnerText).SelectSingleNode(field.NAME).InnerText;
                                    }
                                }
                                if (ds == null && nodes[nd].SelectSingleNode("VALUE_DEFAULT") != null)
                                {
                                    entry.Text = nodes[nd].SelectSingleNode("VALUE_DEFAULT").InnerText;
                                }

                                // For a new record, the field called Name is pre-filled with
                                // App.IncNummer of the Name last saved for this category. The
                                // property key is created empty first so the later read cannot
                                // fail. Because this runs after the default, it replaces
                                // VALUE_DEFAULT whenever a stored value exists and bVorlagen is
                                // off.
                                if (guid == null && field.NAME == "Name")
                                {
                                    if (!Application.Current.Properties.ContainsKey(App.GetMassnahmeName(massnahmetyp)))
                                    {
                                        Application.Current.Properties.Add(App.GetMassnahmeName(massnahmetyp), "");
                                    }
                                    if (!App.auswahlPage.bVorlagen && (string)Application.Current.Properties[App.GetMassnahmeName(massnahmetyp)] != "")
                                    {
                                        entry.Text = App.IncNummer((string)Application.Current.Properties[App.GetMassnahmeName(massnahmetyp)]);
                                    }
                                }

                                // Any DATATYPE beginning with "numeric" gets the numeric keyboard;
                                // the text is still saved unchanged.
                                if (field.DATATYPE.StartsWith("numeric"))
                                {
                                    entry.Keyboard = Keyboard.Numeric;
                                }
                                entry.Name = field.NAME;
                                entry.Label = field.CAPTION;
                                entry.Mandatory = field.MANDATORY;
                                stackLay.Children.Add(entry);
                                entries.Add(entry);

                                // Fields with a VALUES list get a lookup button that opens
                                // SuchePage with the field and this entry.
                                if (field.VALUES != null)
                                {
                                    // With USER_VALUE "1", focusing the entry also opens
                                    // SuchePage. Unfocusing first keeps the keyboard from staying
                                    // open over the pushed page.
                                    if (field.USER_VALUE == "1")
                                    {
                                        entry.Field = field;
                                        entry.Focused += async (sender, e) =>
                                        {
                                            ((MyEntry)sender).Unfocus();

                                            await Navigation.PushAsync(new SuchePage(((MyEntry)sender).Field, entry), true);
                                        };
                                    }

                                    MyImageButton ib = new MyImageButton { Style = (Style)Application.Current.Resources["Luppe"], field = field };
                                    TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
                                    tapGestureRecognizer.Tapped += async (sender, e) =>
                                    {
                                        await Navigation.PushAsync(new SuchePage(((MyImageButton)sender).field, entry), true);
                                    };
                                    ib.GestureRecognizers.Add(tapGestureRecognizer);
                                    stackLay.Children.Add(ib);
                                }
                            }
                        }
                    }
                }

                // A table tab uses 1-unit spacing on a black background, so the gaps look like
                // grid lines between white cells.
                if (tablist[i].Name == "TAB_TABLE")
                {
                    grids[i].ColumnSpacing = 1;
                    grids[i].RowSpacing = 1;
                    grids[i].BackgroundColor = Color.Black;
                    FillTable(i);

                    // The bar holds remove, edit and add, and each works on the tab in active at
                    // click time.
                    MyButton btnDelete = new MyButton { Text = "Entfernen", Style = (Style)Application.Current.Resources["ButtonProject"], WidthRequest = 100, HorizontalOptions = LayoutOptions.End };
                    btnDelete.Clicked += ButtonDelete_Clicked;
                    buttons[i].Children.Add(btnDelete);

                    MyButton btnEdit = new MyButton { Text = "Bearbeiten", Style = (Style)Application.Current.Resources["ButtonProject"], WidthRequest = 100, HorizontalOptions = LayoutOptions.End };
                    btnEdit.Clicked += ButtonEdit_Clicked;
                    buttons[i].Children.Add(btnEdit);

                    MyButton btnNew = new MyButton { Text = "Hinzufügen", Style = (Style)Application.Current.Resources["ButtonProject"], WidthRequest = 100, HorizontalOptions = LayoutOptions.End };
                    btnNew.Clicked += ButtonNew_Clicked;
                    buttons[i].Children.Add(btnNew);
                }
            }

            // The stack and status views are placed again so they span every tab column, in rows 2
            // and 3 below the tab buttons and underline boxes.
            gridTab.Children.Remove(stack);
            gridTab.Children.Add(stack, 0, button.Length, 2, 3);

            gridTab.Children.Remove(viewStatus);
            gridTab.Children.Add(viewStatus, 0, button.Length, 3, 4);

            // Setting active to -1 makes the call below show tab 0 without trying to save first.
            active = -1;
            Button_Clicked(button[0], null);
        }

        /// <summary>
        /// Runs on first display and after returning from DetailPage or SuchePage; the visible
        /// table tab is redrawn so rows added or edited there appear. ButtonDelete_Clicked also
        /// calls it to refresh the table.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The content is cleared before App.viewStatus is assigned again, so the shared view
            // is attached to this page each time it appears.
            viewStatus.Content = null;
            viewStatus.Content = App.viewStatus;
            App.mainPage.btCancel_Clicked(null, null);

            if (active > -1)
            {
                if (tablist[active].Name == "TAB_TABLE")
                {
                    FillTable(active);
                }
            }
        }

        /// <summary>
        /// Rebuilds one table tab from scratch: a caption row, then one row for each DS_TABLE node
        /// whose DATUM_GELOESCHT is missing or empty.
        /// </summary>
        void FillTable(int tab)
        {
            grids[tab].Children.Clear();
            grids[tab].RowDefinitions.Clear();
            grids[tab].ColumnDefinitions.Clear();

            int anz = 0;
            if (ds != null && ds.SelectSingleNode(tablist[tab].SelectSingleNode("NAME").InnerText).SelectNodes("DS_TABLE") != null)
            {
                for (int row = 0; row < ds.SelectSingleNode(tablist[tab].SelectSingleNode("NAME").InnerText).SelectNodes("DS_TABLE").Count; row++)
                {
                    if (ds.SelectSingleNode(tablist[tab].SelectSingleNode("NAME").InnerText).SelectNodes("DS_TABLE")[row].SelectSingleNode("DATUM_GELOESCHT") == null || ds.SelectSingleNode(tablist[tab].SelectSingleNode("NAME").InnerText).SelectNodes("DS_TABLE")[row].SelectSingleNode("DATUM_GELOESCHT").InnerText == "")
                    {
                        anz++;
                    }
                }
            }
            // Height is 40 for the caption row, 45 for each visible row, plus one unit of row
            // spacing per gap and one extra. Three visible rows give 3*45 + 40 + 3 + 1 = 179.
            grids[tab].HeightRequest = anz * 45 + 40 + anz + 1;

            XmlNodeList nodes = tablist[tab].SelectNodes("FIELD");

            // As on form tabs, the largest DETAIL_ORDER sets the count and each field lands in
            // column DETAIL_ORDER - 1.
            int cols = 0;
            for (int n = 0; n < nodes.Count; n++)
            {
                int detail_order = App.ConvertToInt(nodes[n].SelectSingleNode("DETAIL_ORDER").InnerText);
                if (detail_order > cols)
                {
                    cols = detail_order;
                }
            }

            for (int c = 0; c < cols; c++)
            {
                grids[tab].ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }

            grids[tab].RowDefinitions.Add(new RowDefinition { Height = new GridLength(40, GridUnitType.Absolute) });

            for (int n = 0; n < nodes.Count; n++)
            {
                int detail_order = App.ConvertToInt(nodes[n].SelectSingleNode("DETAIL_ORDER").InnerText);
                if (detail_order > 0)
                {
                    clsDataField field = new clsDataField();
                    field.NAME = nodes[n].SelectSingleNode("NAME").InnerText;
                    field.DATATYPE = nodes[n].SelectSingleNode("DATATYPE").InnerText;
                    if (nodes[n].SelectSingleNode("CAPTION") != null)
                    {
                        field.CAPTION = nodes[n].SelectSingleNode("CAPTION").InnerText;
                    }
                    // Caption labels get no AutomationId, which keeps them out of the selection
                    // colouring in labelTap_Tapped.
                    MyLabel label = new MyLabel { Text = field.CAPTION, Style = (Style)Application.Current.Resources["UeberProject"] };
                    grids[tab].Children.Add(label, detail_order - 1, 0);
                }
            }

            if (ds != null)
            {
                // anz now counts displayed rows to pick the grid row, while row stays the index
                // among all DS_TABLE nodes. Marked rows are skipped but still counted by row, so a
                // label's AutomationId matches the index that the delete and edit handlers use.
                anz = 0;
                for (int row = 0; row < ds.SelectSingleNode(tablist[tab].SelectSingleNode("NAME").InnerText).SelectNodes("DS_TABLE").Count; row++)
                {
                    if (ds.SelectSingleNode(tablist[tab].SelectSingleNode("NAME").InnerText).SelectNodes("DS_TABLE")[row].SelectSingleNode("DATUM_GELOESCHT") == null || ds.SelectSingleNode(tablist[tab].SelectSingleNode("NAME").InnerText).SelectNodes("DS_TABLE")[row].SelectSingleNode("DATUM_GELOESCHT").InnerText == "")
                    {
                        grids[tab].RowDefinitions.Add(new RowDefinition { Height = new GridLength(45, GridUnitType.Absolute) });

                        for (int n = 0; n < nodes.Count; n++)
                        {
                            int detail_order = App.ConvertToInt(nodes[n].SelectSingleNode("DETAIL_ORDER").InnerText);
                            if (detail_order > 0)
                            {
                                clsDataField field = new clsDataField();
                                field.NAME = nodes[n].SelectSingleNode("NAME").InnerText;
                                field.DATATYPE = nodes[n].SelectSingleNode("DATATYPE").InnerText;
                                MyLabel label = new MyLabel { AutomationId = row.ToString(), Text = ds.SelectSingleNode(tablist[tab].SelectSingleNode("NAME").InnerText).SelectNodes("DS_TABLE")[row].SelectSingleNode(field.NAME).InnerText, Style = (Style)Application.Current.Resources["WertProject"] };

                                TapGestureRecognizer tgr = new TapGestureRecognizer();
                                tgr.Tapped += labelTap_Tapped;
                                label.GestureRecognizers.Add(tgr);

                                // The selected row stays highlighted after a redraw.
                                if (iSelectedProject[tab] == row)
                                {
                                    label.BackgroundColor = Color.LightGray;
                                }

                                grids[tab].Children.Add(label, detail_order - 1, anz + 1);
                            }
                        }

                        anz++;
                    }
                }
            }
        }

        /// <summary>
        /// Needs a selected row and a confirmation. Outside bVorlagen mode, a row that has an ID
        /// child is kept and stamped with DATUM_GELOESCHT. Any other row is removed from the XML.
        /// </summary>
        async void ButtonDelete_Clicked(object sender, EventArgs e)
        {
            if (iSelectedProject[active] == -1)
            {
                await UserDialogs.Instance.AlertAsync("Bitte wählen Sie eine Zeile aus!", "Fehler", "Ok");
                return;
            }

            var result = await UserDialogs.Instance.ConfirmAsync("Zeile löschen?", null, "Ok", "Abbrechen");

            if (result == true)
            {
                XmlNode node;
                node = ds.SelectSingleNode(tablist[active].SelectSingleNode("NAME").InnerText).SelectNodes("DS_TABLE")[iSelectedProject[active]];

                if (!App.auswahlPage.bVorlagen && node.SelectSingleNode("ID") != null)
                {
                    if (node.SelectSingleNode("DATUM_GELOESCHT") == null)
                    {
                        XmlElement ele = App.actualdoc.CreateElement("DATUM_GELOESCHT");
                        node.AppendChild(ele);
                    }
                    DateTime now = DateTime.Now;
                    // The stamp is a four-digit year, two-digit month and day, an underscore, and
                    // two-digit hour, minute and second, the same format Speichern uses for
                    // DATUM_ANDERUNG.
                    node.SelectSingleNode("DATUM_GELOESCHT").InnerText = String.Format("{0:0000}{1:00}{2:00}_{3:00}{4:00}{5:00}", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                }
                else
                {
                    node.ParentNode.RemoveChild(node);
                }

                // The selection is cleared because a removed node shifts the indices of later
                // rows; OnAppearing then redraws the table.
                iSelectedProject[active] = -1;
                OnAppearing();
            }
            else
            {
                return;
            }
        }

        async void ButtonEdit_Clicked(object sender, EventArgs e)
        {
            if (iSelectedProject[active] == -1)
            {
                await UserDialogs.Instance.AlertAsync("Bitte wählen Sie eine Zeile aus!", "Fehler", "Ok");
                return;
            }

            // DetailPage gets the tab node inside ds, so the record must exist first.
            if (ds == null)
            {
                CreateNewDs();
            }

            // DetailPage receives the table node of this record, the selected DS_TABLE index, and
            // the tab's config node.
            await Navigation.PushAsync(new DetailPage(ds.SelectSingleNode(tablist[active].SelectSingleNode("NAME").InnerText), iSelectedProject[active], tablist[active]), true);
        }

        async void ButtonNew_Clicked(object sender, EventArgs e)
        {
            if (ds == null)
            {
                CreateNewDs();
            }
            // Passing -1 as the row index is the case for adding a new row.
            await Navigation.PushAsync(new DetailPage(ds.SelectSingleNode(tablist[active].SelectSingleNode("NAME").InnerText), -1, tablist[active]), true);
        }

        private void labelTap_Tapped(object sender, EventArgs e)
        {
            // The label's AutomationId holds the DS_TABLE index set in FillTable.
            iSelectedProject[active] = App.ConvertToInt(((Label)sender).AutomationId);

            // Every cell of the tapped row shares that AutomationId and turns grey. Other cells
            // with an AutomationId turn white, and caption labels, which have none, are left
            // alone.
            foreach (View child in grids[active].Children)
            {
                if (child.AutomationId == iSelectedProject[active].ToString())
                {
                    child.BackgroundColor = Color.LightGray;
                }
                else if (child.AutomationId != null)
                {
                    child.BackgroundColor = Color.White;
                }
            }
        }

        /// <summary>
        /// Also called directly from Init with a null event. Leaving a tab saves the whole record;
        /// if a mandatory entry is empty the switch is cancelled and the current tab stays visible.
        /// </summary>
        private async void Button_Clicked(object sender, EventArgs e)
        {
            Button b = (Button)sender;
            int idx = Int32.Parse(b.AutomationId);
            if (idx != active)
            {
                if (active != -1)
                {
                    bool ok = await Speichern();
                    if (!ok)
                    {
                        return;
                    }
                }
                active = idx;
                for (int i = 0; i < tablist.Count; i++)
                {
                    if (i == idx)
                    {
                        boxview[i].BackgroundColor = Color.Red;
                        grids[i].IsVisible = true;
                        buttons[i].IsVisible = true;
                    }
                    else
                    {
                        boxview[i].BackgroundColor = gridTab.BackgroundColor;
                        grids[i].IsVisible = false;
                        buttons[i].IsVisible = false;
                    }
                }
            }
        }

        /// <summary>
        /// Appends a DS with a new GUID, MARKER "0" and an empty element named after each tab. It
        /// sets ds and index so later saves and table edits write into this node.
        /// </summary>
        private void CreateNewDs()
        {
            XmlElement ele = App.actualdoc.CreateElement("DS");
            massnahme.AppendChild(ele);
            // The last DS after the append is the element just added.
            ds = massnahme.SelectNodes("DS")[massnahme.SelectNodes("DS").Count - 1];
            ele = App.actualdoc.CreateElement("GUID");
            ele.InnerText = Guid.NewGuid().ToString();
            ds.AppendChild(ele);
            ele = App.actualdoc.CreateElement("MARKER");
            ele.InnerText = "0";
            ds.AppendChild(ele);
            index = massnahme.SelectNodes("DS").Count - 1;

            for (int i = 0; i < tablist.Count; i++)
            {
                if (ds.SelectSingleNode(tablist[i].SelectSingleNode("NAME").InnerText) == null)
                {
                    ele = App.actualdoc.CreateElement(tablist[i].SelectSingleNode("NAME").InnerText);
                    ds.AppendChild(ele);
                }
            }
        }

        /// <summary>
        /// Returns false and leaves the XML unchanged when a mandatory entry is empty; otherwise
        /// writes all form tabs into ds and stores the document with App.SaveMassnahme.
        /// </summary>
        public async Task<bool> Speichern()
        {
            // Only entries are checked, not date pickers or check boxes, and not at all in
            // bVorlagen mode. The first empty mandatory entry stops the save and is named by its
            // label, or by its field name when the label is empty.
            if (!App.auswahlPage.bVorlagen)
            {
                foreach (MyEntry entry in entries)
                {
                    if (entry.Name != null)
                    {
                        if ((entry.Mandatory == "1") && App.IsNullOrEmpty(entry.Text))
                        {
                            if (entry.Label != "")
                            {
                                await UserDialogs.Instance.AlertAsync("Eingabe fehlt (" + entry.Label + ")!", "Fehler", "Ok");
                            }
                            else
                            {
                                await UserDialogs.Instance.AlertAsync("Eingabe fehlt (" + entry.Name + ")!", "Fehler", "Ok");
                            }
                            return false;
                        }
                    }
                }
            }

            // Records which config version the saved data matches.
            App.actualdoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME_VERSION").InnerText = App.configdoc.SelectSingleNode("WFP").SelectSingleNode("CONFIG_VERSION").InnerText;

            if (ds == null)
            {
                CreateNewDs();
            }

            int cntEntry = 0;
            int cntPicker = 0;
            int cntCheckbox = 0;
            XmlElement tmp;
            // Only TAB nodes are written here; TAB_TABLE rows are changed directly in the XML by
            // DetailPage and the delete handler.
            for (int tab = 0; tab < tablist.Count; tab++)
            {
                if (tablist[tab].Name == "TAB")
                {
                    if (ds.SelectSingleNode(tablist[tab].SelectSingleNode("NAME").InnerText) == null)
                    {
                        tmp = App.actualdoc.CreateElement(tablist[tab].SelectSingleNode("NAME").InnerText);
                        ds.AppendChild(tmp);
                    }
                    // Each tab element gets its own GUID on first save and a DATUM_ANDERUNG
                    // stamped on every save.
                    if (ds.SelectSingleNode(tablist[tab].SelectSingleNode("NAME").InnerText).SelectSingleNode("GUID") == null)
                    {
                        tmp = App.actualdoc.CreateElement("GUID");
                        tmp.InnerText = Guid.NewGuid().ToString();
                        ds.SelectSingleNode(tablist[tab].SelectSingleNode("NAME").InnerText).AppendChild(tmp);
                    }
                    if (ds.SelectSingleNode(tablist[tab].SelectSingleNode("NAME").InnerText).SelectSingleNode("DATUM_ANDERUNG") == null)
                    {
                        tmp = App.actualdoc.CreateElement("DATUM_ANDERUNG");
                        ds.SelectSingleNode(tablist[tab].SelectSingleNode("NAME").InnerText).AppendChild(tmp);
                    }

                    DateTime now = DateTime.Now;
                    ds.SelectSingleNode(tablist[tab].SelectSingleNode("NAME").InnerText).SelectSingleNode("DATUM_ANDERUNG").InnerText = String.Format("{0:0000}{1:00}{2:00}_{3:00}{4:00}{5:00}", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);

                    XmlNodeList nodes = tablist[tab].SelectNodes("FIELD");
                    // Every configured field gets an element, including hidden ones, so the record
                    // always has the full set of fields.
                    for (int field = 0; field < nodes.Count; field++)
                    {
                        if (ds.SelectSingleNode(tablist[tab].SelectSingleNode("NAME").InnerText).SelectSingleNode(nodes[field].SelectSingleNode("NAME").InnerText) == null)
                        {
                            tmp = App.actualdoc.CreateElement(nodes[field].SelectSingleNode("NAME").InnerText);
                            ds.SelectSingleNode(tablist[tab].SelectSingleNode("NAME").InnerText).AppendChild(tmp);
                        }
                        else
                        {
                            tmp = ds.SelectSingleNode(tablist[tab].SelectSingleNode("NAME").InnerText).SelectSingleNode(nodes[field].SelectSingleNode("NAME").InnerText) as XmlElement;
                        }

                        // Visible fields take their value from the next unused widget of their
                        // kind. This only matches because Init created one widget for exactly the
                        // same fields, in the same order; changing either loop alone would shift
                        // every following value.
                        if (App.ConvertToInt(nodes[field].SelectSingleNode("DETAIL_ORDER").InnerText) > 0)
                        {
                            // Every type but datetime and boolean got an entry.
                            if (nodes[field].SelectSingleNode("DATATYPE").InnerText != "datetime" && nodes[field].SelectSingleNode("DATATYPE").InnerText != "boolean")
                            {
                                // Other types are stored as the entry's text without conversion.
                                tmp.InnerText = entries[cntEntry++].Text;
                            }
                            if (nodes[field].SelectSingleNode("DATATYPE").InnerText == "datetime")
                            {
                                tmp.InnerText = datepickers[cntPicker++].Text;
                            }
                            if (nodes[field].SelectSingleNode("DATATYPE").InnerText == "boolean")
                            {
                                tmp.InnerText = checkboxes[cntCheckbox++].IsChecked ? "True" : "False";
                            }
                            // For a new record or one from a template, the saved Name becomes the
                            // base for the next automatic number; a template itself is never numbered.
                            if ((strGuid == null || IsFromVorlage) && !App.auswahlPage.bVorlagen && tmp.Name == "Name")
                            {
                                Application.Current.Properties[App.GetMassnahmeName(massnahmetyp)] = tmp.InnerText;
                                await Application.Current.SavePropertiesAsync();
                            }
                        }
                        else
                        {
                            // Hidden fields of type varchar, numeric, datetime or boolean get
                            // their VALUE_DEFAULT on each save. Without a default, or with any
                            // other type, the element keeps its earlier content or stays empty.
                            if (nodes[field].SelectSingleNode("DATATYPE").InnerText.StartsWith("varchar") || nodes[field].SelectSingleNode("DATATYPE").InnerText.StartsWith("numeric"))
                            {
                                if (nodes[field].SelectSingleNode("VALUE_DEFAULT") != null)
                                {
                                    tmp.InnerText = nodes[field].SelectSingleNode("VALUE_DEFAULT").InnerText;
                                }
                            }
                            if (nodes[field].SelectSingleNode("DATATYPE").InnerText == "datetime" && nodes[field].SelectSingleNode("VALUE_DEFAULT") != null)
                            {
                                if (nodes[field].SelectSingleNode("VALUE_DEFAULT").InnerText == "sysdate")
                                {
                                    // "sysdate" here stores only the date as eight digits, without
                                    // the time part used in the stamps above.
                                    tmp.InnerText = String.Format("{0,4:0000}{1,2:00}{2,2:00}", now.Year, now.Month, now.Day);
                                }
                                else
                                {
                                    tmp.InnerText = nodes[field].SelectSingleNode("VALUE_DEFAULT").InnerText;
                                }
                            }
                            if (nodes[field].SelectSingleNode("DATATYPE").InnerText == "boolean" && nodes[field].SelectSingleNode("VALUE_DEFAULT") != null)
                            {
                                tmp.InnerText = nodes[field].SelectSingleNode("VALUE_DEFAULT").InnerText;
                            }
                        }
                    }
                }
            }

            App.SaveMassnahme();
            return true;
        }

        /// <summary>
        /// Saves, then opens the map for this record. The bounding box of its pins, texts,
        /// polygons and lines is stored as the initial region.
        /// </summary>
        Command cmdFlaeche
        {
            // Each read of this property returns a new Command, and the toolbar item keeps the one
            // it got in the constructor.
            get
            {
                return new Command(async () =>
                {
                    if (await Speichern())
                    {
                        // The map page is given this record's type, GUID and KOPF/Name before its
                        // layers are set up.
                        MainPage main = new MainPage();
                        main.iType = massnahmetyp;
                        main.strGuid = ds.SelectSingleNode("GUID").InnerText;
                        main.strTitle = ds.SelectSingleNode("KOPF").SelectSingleNode("Name").InnerText;
                        main.InitLayers();

                        // The bounds start at opposite extremes so that the first matching point
                        // replaces them.
                        double maxLat = 0;
                        double maxLong = 0;
                        double minLat = 180;
                        double minLong = 180;

                        // Only map objects whose massn_guid equals this record's GUID count toward
                        // the bounds.
                        foreach (CustomMap.clsPin pin in App.customMap.pins)
                        {
                            if (main.strGuid == pin.massn_guid)
                            {
                                if (minLat > pin.position.Latitude)
                                {
                                    minLat = pin.position.Latitude;
                                }
                                if (maxLat < pin.position.Latitude)
                                {
                                    maxLat = pin.position.Latitude;
                                }
                                if (minLong > pin.position.Longitude)
                                {
                                    minLong = pin.position.Longitude;
                                }
                                if (maxLong < pin.position.Longitude)
                                {
                                    maxLong = pin.position.Longitude;
                                }
                            }
                        }
                        foreach (CustomMap.clsPin text in App.customMap.texts)
                        {
                            if (main.strGuid == text.massn_guid)
                            {
                                if (minLat > text.position.Latitude)
                                {
                                    minLat = text.position.Latitude;
                                }
                                if (maxLat < text.position.Latitude)
                                {
                                    maxLat = text.position.Latitude;
                                }
                                if (minLong > text.position.Longitude)
                                {
                                    minLong = text.position.Longitude;
                                }
                                if (maxLong < text.position.Longitude)
                                {
                                    maxLong = text.position.Longitude;
                                }
                            }
                        }
                        // Lines count with their points like the areas.
                        List<CustomMap.clsPolygon> flaechen = new List<CustomMap.clsPolygon>(App.customMap.polygons);
                        // The polygons list is copied before the lines are appended, so
                        // App.customMap.polygons itself is not changed.
                        flaechen.AddRange(App.customMap.polylines);
                        foreach (CustomMap.clsPolygon polygon in flaechen)
                        {
                            if (main.strGuid == polygon.massn_guid)
                            {
                                foreach (Position pos in polygon.ShapeCoordinates)
                                {
                                    if (minLat > pos.Latitude)
                                    {
                                        minLat = pos.Latitude;
                                    }
                                    if (maxLat < pos.Latitude)
                                    {
                                        maxLat = pos.Latitude;
                                    }
                                    if (minLong > pos.Longitude)
                                    {
                                        minLong = pos.Longitude;
                                    }
                                    if (maxLong < pos.Longitude)
                                    {
                                        maxLong = pos.Longitude;
                                    }
                                }
                            }
                        }

                        //Ziel Region
                        Position center = new Position((maxLat + minLat) / 2, (maxLong + minLong) / 2);
                        // Both diagonals of the box are measured in kilometres and the longer one
                        // becomes the radius. For points at latitudes 48.0 and 48.2 and longitudes
                        // 11.0 and 11.4, the center is (48.1, 11.2).
                        double deltaLat = Distance.BetweenPositions(new Position(minLat, minLong), new Position(maxLat, maxLong)).Kilometers;
                        double deltaLong = Distance.BetweenPositions(new Position(minLat, maxLong), new Position(maxLat, minLong)).Kilometers;
                        double dist = (deltaLat > deltaLong) ? deltaLat : deltaLong;
                        // The region is stored only when all four bounds have left their start
                        // values, that is when the record has at least one map object. Otherwise
                        // the stored region is left unchanged.
                        if (minLat != 180 && maxLat != 0 && minLong != 180 && maxLong != 0)
                        {
                            Application.Current.Properties["Region_Lat"] = center.Latitude;
                            Application.Current.Properties["Region_Long"] = center.Longitude;
                            Application.Current.Properties["Region_Radius"] = dist;
                            Console.WriteLine("new region EDIT");
                            await Application.Current.SavePropertiesAsync();
                        }

                        await Navigation.PushAsync(main, true);
                    }
                });
            }
        }

        /// <summary>
        /// Saves, sets MARKER to "1", stores the document, calls App.SendMassnahmen and closes the
        /// page.
        /// </summary>
        Command cmdSenden
        {
            get
            {
                return new Command(async () =>
                {
                    if (await Speichern())
                    {
                        UserDialogs.Instance.ShowLoading("Sende...");
                        // A short pause before the following calls, which run without awaiting.
                        await Task.Delay(100);
                        if (ds.SelectSingleNode("MARKER") == null)
                        {
                            XmlElement ele = App.actualdoc.CreateElement("MARKER");
                            ds.AppendChild(ele);
                        }
                        ds.SelectSingleNode("MARKER").InnerText = "1";
                        App.SaveMassnahme();
                        App.SendMassnahmen();
                        UserDialogs.Instance.HideLoading();
                        await Navigation.PopAsync(true);
                    }
                });
            }
        }

        /// <summary>
        /// Saves and confirms with a one-second toast; a failed save has already shown its own
        /// alert.
        /// </summary>
        Command cmdSpeichern
        {
            get
            {
                return new Command(async () =>
                {
                    if (await Speichern())
                    {
                        UserDialogs.Instance.Toast("Maßnahme wurde gespeichert", TimeSpan.FromSeconds(1));
                    }
                });
            }
        }

        /// <summary>
        /// Saves, then copies the record into App.vorlagedoc and reopens the page on the copy in
        /// bVorlagen mode.
        /// </summary>
        Command cmdVorlageErstellen
        {
            get
            {
                return new Command(async () =>
                {
                    if (await Speichern())
                    {
                        var answer = await UserDialogs.Instance.ConfirmAsync("Eingezeichnete Kartenelemente kopieren?", null, "Ja", "Nein");

                        // Init adds rows, columns and children again, so the old layout has to be
                        // removed first or the tabs would appear twice.
                        stackgrids.Children.Clear();
                        gridTab.Children.Clear();
                        gridTab.ColumnDefinitions.Clear();

                        // Must be set before Init, so that Init picks App.vorlagedoc and removes
                        // the send and copy items.
                        App.auswahlPage.bVorlagen = true;

                        // ImportNode with deep set to true copies ds and all its children into
                        // App.vorlagedoc; the source record stays in its own document.
                        XmlNode importNode = App.vorlagedoc.ImportNode(ds, true);

                        App.vorlagedoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(App.GetMassnahmeName(massnahmetyp)).AppendChild(importNode);

                        // Every GUID inside the copy gets a new value, so the copy does not share
                        // IDs with its source.
                        foreach(XmlNode node in importNode.SelectNodes(".//GUID"))
                        {
                            node.InnerText = Guid.NewGuid().ToString();
                        }

                        // The copy's Name is emptied.
                        XmlNode nameNode = importNode.SelectSingleNode("KOPF").SelectSingleNode("Name");
                        if( nameNode != null)
                        {
                            nameNode.InnerText = "";
                        }
                        // Answering no removes the EINSATZFLAECHE_GEO child from the copy.
                        if (!answer && importNode.SelectSingleNode("EINSATZFLAECHE_GEO") != null)
                        {
                            importNode.RemoveChild(importNode.SelectSingleNode("EINSATZFLAECHE_GEO"));
                        }

                        // Init finds the copy by its new GUID, and Speichern then writes the form
                        // values into the copy. Because bVorlagen is on, mandatory checks and
                        // automatic numbering are skipped.
                        Init(massnahmetyp, importNode.SelectSingleNode("GUID").InnerText);

                        await Speichern();

                        App.mainPage.InitMapObjects();

                        App.actualdoc = App.vorlagedoc;
                    }
                });
            }
        }

        /// <summary>
        /// Saves, then appends a deep copy of the record to App.massnahmedoc and reopens the page
        /// on that copy.
        /// </summary>
        Command cmdSpeichernKopie
        {
            get
            {
                return new Command(async () =>
                {
                    if (await Speichern())
                    {
                        var answer = await UserDialogs.Instance.ConfirmAsync("Eingezeichnete Kartenelemente kopieren?", null, "Ja", "Nein");

                        stackgrids.Children.Clear();
                        gridTab.Children.Clear();
                        gridTab.ColumnDefinitions.Clear();

                        XmlNode importNode = App.massnahmedoc.ImportNode(ds, true);
                        App.massnahmedoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(App.GetMassnahmeName(massnahmetyp)).AppendChild(importNode);

                        // Every GUID in the copy, at any depth, gets a new value, so the copy
                        // shares no IDs with its source.
                        foreach (XmlNode node in importNode.SelectNodes(".//GUID"))
                        {
                            node.InnerText = Guid.NewGuid().ToString();
                        }

                        // The copy gets the next number after the last one stored for this category;
                        // without one it keeps the source's name.
                        XmlNode nameNode = importNode.SelectSingleNode("KOPF").SelectSingleNode("Name");
                        if (nameNode != null && Application.Current.Properties.ContainsKey(App.GetMassnahmeName(massnahmetyp)) && (string)Application.Current.Properties[App.GetMassnahmeName(massnahmetyp)] != "")
                        {
                            // For example, if App.IncNummer of the stored value gives the next
                            // number, that result becomes both the copy's Name and the new stored
                            // value, so the next copy counts on from it.
                            nameNode.InnerText = App.IncNummer((string)Application.Current.Properties[App.GetMassnahmeName(massnahmetyp)]);
                            Application.Current.Properties[App.GetMassnahmeName(massnahmetyp)] = nameNode.InnerText;
                            await Application.Current.SavePropertiesAsync();
                        }
                        if (!answer && importNode.SelectSingleNode("EINSATZFLAECHE_GEO") != null)
                        {
                            importNode.RemoveChild(importNode.SelectSingleNode("EINSATZFLAECHE_GEO"));
                        }

                        // Unlike the template path, bVorlagen stays unchanged here, so Init keeps
                        // App.massnahmedoc and the normal toolbar.
                        Init(massnahmetyp, importNode.SelectSingleNode("GUID").InnerText);

                        await Speichern();

                        App.mainPage.InitMapObjects();

                        App.actualdoc = App.massnahmedoc;
                    }
                });
            }
        }
    }
}
