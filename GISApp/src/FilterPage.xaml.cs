/*
 * Builds a filter editor for one measure type from the shared XML configuration and writes the
 * chosen filters back into it. The constructor walks every FIELD under the type's TAB elements
 * whose FILTER is "1". For each, it adds a grid row holding input controls chosen by DATATYPE plus
 * an operator picker, and preloads them from the field's FILTER_VALUE, a semicolon-separated
 * "operator;value1;value2" string. Controls sit in per-kind lists and are tied back to their field
 * only through the field NAME. The save command walks the same tab list again, rebuilds each
 * FILTER_VALUE from the matching controls, stores FILTER_AKTIV, writes the whole document to
 * Config.xml, refreshes the status view and closes the page.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Acr.UserDialogs;
using Xamarin.Essentials;

namespace GISApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FilterPage : ContentPage
    {
        /// <summary>
        /// Set from the constructor argument, the index of this type's element among the children
        /// of WFP/CONFIG.
        /// </summary>
        private int massnahmetyp;
        /// <summary>
        /// The element for this measure type; its NAME gives the page title and its FILTER_AKTIV
        /// holds the on/off flag that the save command writes.
        /// </summary>
        private XmlNode config;
        /// <summary>
        /// Kept as a field because the save command walks the same node list again to find each
        /// field's FILTER_VALUE.
        /// </summary>
        private XmlNodeList tablist;

        /// <summary>
        /// One row per filter field, in the order the fields appear in the configuration; placed
        /// inside the stackgrids layout from the XAML.
        /// </summary>
        private Grid grid;
        private List<MyEntry> entries1; // z.B. wenn man nach Länge von - bis filtert, dann steht der Inhalt von von hier drin
        private List<MyEntry> entries2; // z.B. wenn man nach Länge von - bis filtert, dann steht der Inhalt von bis hier drin
        /// <summary>
        /// From-dates of datetime fields; together with datepickers2 (the to-dates), matched to
        /// their field by Name when saving.
        /// </summary>
        private List<MyDatePicker> datepickers1;
        private List<MyDatePicker> datepickers2;
        /// <summary>
        /// One operator picker per filter field of any type; the save command iterates this list,
        /// so a field is saved only if it has a picker here.
        /// </summary>
        private List<MyPicker> operators;
        /// <summary>
        /// Value checkboxes for boolean fields, matched to their picker by Name when saving.
        /// </summary>
        private List<MyCheckBox> checkboxes;


        /// <summary>
        /// The type argument indexes the children of WFP/CONFIG directly, so it must be a valid
        /// child index of that element.
        /// </summary>
        public FilterPage(int type)
        {
            InitializeComponent();

            // The save icon runs cmdSpeichern; the property is read once here, so this button
            // keeps that one Command instance.
            var savebutton = new ToolbarItem
            {
                Order = ToolbarItemOrder.Primary,
                IconImageSource = ImageSource.FromFile("Save.png"),
                Priority = 0,
                Command = cmdSpeichern
            };
            this.ToolbarItems.Add(savebutton);

            // Puts the app-wide status view into this page's status area; the save command later
            // casts it to StatusView to refresh its filter display.
            viewStatus.Content=App.viewStatus;

            massnahmetyp = type;
            config = App.configdoc.SelectSingleNode("WFP").SelectSingleNode("CONFIG").ChildNodes[type];
            Title = "Filter: " + config.SelectSingleNode("NAME").InnerText;
            // The XPath union selects both TAB and TAB_TABLE children of the type's element, but
            // only TAB nodes are used below. The first half finds the element through
            // App.GetMassnahmeName(type), the second through the Name of the type-th child.
            tablist = App.configdoc.SelectNodes("WFP/CONFIG/"+App.GetMassnahmeName(type) + "/TAB | WFP/CONFIG/" + App.configdoc.SelectSingleNode("WFP").SelectSingleNode("CONFIG").ChildNodes[type].Name + "/TAB_TABLE");


            grid = new Grid();
            entries1 = new List<MyEntry>();
            entries2 = new List<MyEntry>();
            datepickers1 = new List<MyDatePicker>();
            datepickers2 = new List<MyDatePicker>();
            operators = new List<MyPicker>();
            checkboxes = new List<MyCheckBox>();
            // Row counter starting at 1; each field goes into row r - 1, so the first field lands
            // in row 0.
            int r = 1;

            stackgrids.Children.Add(grid);


            // Only the exact text "1" counts as active; any other text leaves the checkbox
            // unchecked.
            checkAktiv.IsChecked = config.SelectSingleNode("FILTER_AKTIV").InnerText == "1";

            for (int tabindex = 0; tabindex < tablist.Count; tabindex++)
            {
                if (tablist[tabindex].Name == "TAB")
                {
                    XmlNodeList fieldlist = tablist[tabindex].SelectNodes("FIELD");

                    for (int j = 0; j < fieldlist.Count; j++)
                    {
                        if (fieldlist[j].SelectSingleNode("FILTER") != null)
                        {
                            if (fieldlist[j].SelectSingleNode("FILTER").InnerText == "1")
                            {
                                // A filter field with no stored value gets a default "aus;;"
                                // element added to the in-memory document. It is only written to
                                // disk if the user saves.
                                if (fieldlist[j].SelectSingleNode("FILTER_VALUE") == null)
                                {
                                    XmlElement fValue = App.configdoc.CreateElement("FILTER_VALUE");
                                    // "aus;;" splits into three parts ("aus", "", ""), so the
                                    // value1 and value2 reads below find empty strings.
                                    fValue.InnerText = "aus;;";
                                    fieldlist[j].AppendChild(fValue);
                                }

                                // For example "von-bis;5;10" splits into ["von-bis", "5", "10"]:
                                // part 0 selects the picker entry, parts 1 and 2 fill the first
                                // and second input.
                                string[] filtersettings = fieldlist[j].SelectSingleNode("FILTER_VALUE").InnerText.Split(';'); // Vergleichsmethode (aus/ein/von-bis/größer/kleiner/gleich) GETRENNT von Wert(e)

                                clsDataField dataField = new clsDataField();
                                dataField.NAME = fieldlist[j].SelectSingleNode("NAME").InnerText;
                                dataField.DATATYPE = fieldlist[j].SelectSingleNode("DATATYPE").InnerText;
                                if (fieldlist[j].SelectSingleNode("CAPTION") != null) dataField.CAPTION = fieldlist[j].SelectSingleNode("CAPTION").InnerText;

                                // Filterfeld beginnt hier
                                StackLayout fs = new StackLayout { Orientation = StackOrientation.Horizontal, BackgroundColor = Color.White };



                                // Text and boolean fields use one input and get a 50-unit row.
                                // Every other type gets 100 units, which leaves room for the two
                                // stacked inputs of datetime and numeric fields.
                                if (dataField.DATATYPE.StartsWith("varchar")||dataField.DATATYPE=="boolean")
                                    grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) });
                                else
                                    grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(100, GridUnitType.Absolute) });
                                
                                grid.Children.Add(fs, 0, r - 1);
                                r++;
                                

                                // The caption label is added only when CAPTION is not an empty
                                // string.
                                if (dataField.CAPTION != "")
                                {
                                    MyLabel fFeldcaption = new MyLabel { Text = dataField.CAPTION, Style = (Style)Application.Current.Resources["labelMassnahme"] };
                                    fs.Children.Add(fFeldcaption);
                                }

                                if (dataField.DATATYPE == "datetime")
                                {
                                    // Vertical stack holding the from-date above the to-date,
                                    // placed left of the operator picker.
                                    StackLayout zeile1 = new StackLayout { Orientation = StackOrientation.Vertical };
                                    MyDatePicker fMyDatePicker1 = new MyDatePicker
                                    {
                                        Format = "dd.MM.yyyy",
                                        Style = (Style)Application.Current.Resources["datePickerMassnahme"],
                                        Name = dataField.NAME,
                                        Label = dataField.CAPTION
                                    };
                                    // Both date pickers carry the field NAME; the save command
                                    // uses it to find them.
                                    zeile1.Children.Add(fMyDatePicker1); datepickers1.Add(fMyDatePicker1);


                                    MyDatePicker fMyDatePicker2 = new MyDatePicker
                                    {
                                        Format = "dd.MM.yyyy",
                                        Style = (Style)Application.Current.Resources["datePickerMassnahme"],
                                        Name = dataField.NAME,
                                        Label = dataField.CAPTION
                                    };
                                    zeile1.Children.Add(fMyDatePicker2); datepickers2.Add(fMyDatePicker2);

                                    fs.Children.Add(zeile1);

                                    MyPicker myPicker = new MyPicker
                                    {
                                        Style = (Style)Application.Current.Resources["pickerMassnahme"],
                                        Name = dataField.NAME
                                    };

                                    myPicker.Items.Add("aus");
                                    myPicker.Items.Add("von-bis");
                                    myPicker.Items.Add("größer");
                                    myPicker.Items.Add("kleiner");
                                    myPicker.Items.Add("gleich");

                                    // "aus" disables both dates and "von-bis" enables both.
                                    // "größer", "kleiner" and "gleich" compare against one value,
                                    // so only the first date stays enabled. Unlike the numeric
                                    // case, the dates are not cleared.
                                    myPicker.SelectedIndexChanged += ((s, e) => {
                                        switch (myPicker.SelectedIndex)
                                        {
                                            case 0: // aus
                                                fMyDatePicker1.IsEnabled = false;
                                                fMyDatePicker2.IsEnabled = false;
                                                break;
                                            case 1:
                                                fMyDatePicker1.IsEnabled = true;
                                                fMyDatePicker2.IsEnabled = true;
                                                break;
                                            default:
                                                fMyDatePicker1.IsEnabled = true;
                                                fMyDatePicker2.IsEnabled = false;
                                                break;
                                        }
                                    });

                                    fs.Children.Add(myPicker);
                                    operators.Add(myPicker);

                                    // The handler above is attached first, so setting the stored
                                    // operator here already applies the matching enabled state to
                                    // the date pickers.
                                    myPicker.SelectedItem = filtersettings[0];  
                                    fMyDatePicker1.SetDate(App.ConvertStringToDate(filtersettings[1]));
                                    fMyDatePicker2.SetDate(App.ConvertStringToDate(filtersettings[2]));
                                }
                                else if (dataField.DATATYPE == "boolean")
                                {
                                    MyCheckBox checkboxValue = new MyCheckBox { Style = (Style)Application.Current.Resources["checkboxMassnahme"], Name = dataField.NAME,
                                        Label = dataField.CAPTION };

                                    fs.Children.Add(checkboxValue);
                                    checkboxes.Add(checkboxValue);

                                    MyPicker myPicker = new MyPicker
                                    {
                                        Style = (Style)Application.Current.Resources["pickerMassnahme"],
                                        Name = dataField.NAME
                                    };

                                    myPicker.Items.Add("aus");
                                    myPicker.Items.Add("ein");

                                    // "aus" also unchecks the box, so a switched-off boolean
                                    // filter is always left unchecked.
                                    myPicker.SelectedIndexChanged += ((s, e) => {
                                        switch (myPicker.SelectedIndex)
                                        {
                                            case 0: // aus

                                                checkboxValue.IsEnabled = false;
                                                checkboxValue.IsChecked = false;
                                                break;
                                            case 1: // ein
                                                checkboxValue.IsEnabled = true;
                                                break;
                                        }
                                    });

                                    fs.Children.Add(myPicker);
                                    operators.Add(myPicker);

                                    // The operator is selected before the checkbox is set, so the
                                    // "aus" handler's unchecking cannot overwrite the value loaded
                                    // on the next line.
                                    myPicker.SelectedItem = filtersettings[0];
                                    // The value is stored as "True" or "False" by the save
                                    // command; the lowercase comparison accepts either casing.
                                    checkboxValue.IsChecked = (filtersettings[1].ToLower() == "true"); // bei Booleans ist es anders gespeichert als bei z.B. Varchars: Siehe unten
                                }
                                else if (dataField.DATATYPE.StartsWith("numeric"))
                                {
                                    StackLayout zeile1 = new StackLayout { Orientation = StackOrientation.Vertical };
                                    MyEntry fEntry1 = new MyEntry
                                    {
                                        Style = (Style)Application.Current.Resources["entryMassnahme"],
                                        Name = dataField.NAME,
                                        Label = dataField.CAPTION,
                                        Keyboard = Keyboard.Numeric
                                    };
                                    zeile1.Children.Add(fEntry1); entries1.Add(fEntry1);

                                    MyEntry fEntry2 = new MyEntry
                                    {
                                        Style = (Style)Application.Current.Resources["entryMassnahme"],
                                        Name = dataField.NAME,
                                        Label = dataField.CAPTION,
                                        Keyboard = Keyboard.Numeric
                                    };
                                    zeile1.Children.Add(fEntry2); entries2.Add(fEntry2);

                                    fs.Children.Add(zeile1);


                                    MyPicker myPicker = new MyPicker
                                    {
                                        Style = (Style)Application.Current.Resources["pickerMassnahme"],
                                        Name = dataField.NAME
                                    };

                                    myPicker.Items.Add("aus");
                                    myPicker.Items.Add("von-bis");
                                    myPicker.Items.Add("größer");
                                    myPicker.Items.Add("kleiner");
                                    myPicker.Items.Add("gleich");

                                    // Same operator set as dates, but the handler also clears
                                    // text. "aus" empties both inputs, and any single-value
                                    // operator empties the second input, so a saved "größer"
                                    // filter becomes for example "größer;5;".
                                    myPicker.SelectedIndexChanged += ((s, e) => {
                                        switch (myPicker.SelectedIndex)
                                        {
                                            case 0: // aus
                                                fEntry1.Text = "";
                                                fEntry2.Text = "";
                                                fEntry1.IsEnabled = false;
                                                fEntry2.IsEnabled = false;
                                                break;
                                            case 1:
                                                fEntry1.IsEnabled = true;
                                                fEntry2.IsEnabled = true;
                                                break;
                                            default:
                                                fEntry2.Text = "";
                                                fEntry1.IsEnabled = true;
                                                fEntry2.IsEnabled = false;
                                                break;
                                        }
                                    });

                                    fs.Children.Add(myPicker);
                                    operators.Add(myPicker);

                                    // Selecting the operator first lets the handler clear and
                                    // disable inputs before the stored values are written back
                                    // into them.
                                    myPicker.SelectedItem = filtersettings[0];
                                    fEntry1.Text = filtersettings[1];
                                    fEntry2.Text = filtersettings[2];
                                }
                                else
                                {
                                    // Any datatype not matched above, including varchar, gets one
                                    // text entry with an "aus"/"ein" picker.
                                    MyEntry fEntry1 = new MyEntry
                                    {
                                        Style = (Style)Application.Current.Resources["entryMassnahme"],
                                        Name = dataField.NAME,
                                        Label = dataField.CAPTION
                                    };
                                    fs.Children.Add(fEntry1); entries1.Add(fEntry1);


                                    MyPicker myPicker = new MyPicker
                                    {
                                        Style = (Style)Application.Current.Resources["pickerMassnahme"],
                                        Name = dataField.NAME
                                    };

                                    myPicker.Items.Add("aus");
                                    myPicker.Items.Add("ein");

                                    // "aus" empties and disables the entry; "ein" only enables it
                                    // and keeps its text.
                                    myPicker.SelectedIndexChanged += ((s, e) => {
                                        switch (myPicker.SelectedIndex)
                                        {
                                            case 0: // aus
                                                fEntry1.Text = "";
                                                fEntry1.IsEnabled = false;
                                                break;
                                            case 1: // ein
                                                fEntry1.IsEnabled = true;
                                                break;
                                        }
                                    });

                                    fs.Children.Add(myPicker);
                                    operators.Add(myPicker);

                                    myPicker.SelectedItem = filtersettings[0];
                                    fEntry1.Text = filtersettings[1];
                                }
                            }
                        }
                    }
                }
            }

        }

      
        /// <summary>
        /// Builds a new Command on every read; it carries the page state through the fields, not
        /// through a parameter.
        /// </summary>
        Command cmdSpeichern
        {
            get
            {
                return new Command(async () =>
                {
                    // Written straight into the in-memory document; it reaches disk with the
                    // SaveText call after the loop.
                    config.SelectSingleNode("FILTER_AKTIV").InnerText = checkAktiv.IsChecked ? "1" : "0";
                    // For each picker, the whole tab and field structure is searched for the field
                    // whose NAME equals the picker's Name. The work therefore grows with pickers
                    // times fields.
                    foreach(MyPicker xpicker in operators)
                    {
                        // Hier werden die PickerWerte in der Config.xml unter dem jeweiligen FILTER_VALUE-Tag abgespeichert.
                        // 1. Wert gibt an, welche Operation man auf die Stringswerte anwenden will (von, bis, gleich ...). 2. Wert kann auch noch ein To geben, falls nach von-bis gefiltert wird
                        for (int tabindex = 0; tabindex < tablist.Count; tabindex++)
                        {
                            if (tablist[tabindex].Name == "TAB")
                            {
                                XmlNodeList fieldlist = tablist[tabindex].SelectNodes("FIELD");

                                for (int j = 0; j < fieldlist.Count; j++)
                                {
                                    if (fieldlist[j].SelectSingleNode("FILTER") != null && fieldlist[j].SelectSingleNode("FILTER").InnerText == "1")
                                    {
                                        if (xpicker.Name == fieldlist[j].SelectSingleNode("NAME").InnerText)
                                        {
                                            // Resetting to "aus;;" first means an "aus" selection,
                                            // or a datatype none of the branches below handle, is
                                            // saved as switched off.
                                            fieldlist[j].SelectSingleNode("FILTER_VALUE").InnerText = "aus;;";
                                            // Text filters save as "ein;text;". For example, entry
                                            // text "Nord" gives "ein;Nord;". If several entries
                                            // share the NAME, the last one wins.
                                            if (fieldlist[j].SelectSingleNode("DATATYPE").InnerText.StartsWith("varchar") && ((string)xpicker.SelectedItem) == "ein")
                                            {
                                                foreach (MyEntry xentry1 in entries1)
                                                {
                                                    if (xentry1.Name == xpicker.Name)
                                                        fieldlist[j].SelectSingleNode("FILTER_VALUE").InnerText = "ein;" + xentry1.Text+";";
                                                }
                                            }

                                            // Boolean filters save "True" or "False" in the value
                                            // slot, which the constructor reads back with a
                                            // lowercase comparison.
                                            if (fieldlist[j].SelectSingleNode("DATATYPE").InnerText=="boolean" && ((string)xpicker.SelectedItem) == "ein")
                                            {
                                                foreach (MyCheckBox xcheckbox in checkboxes)
                                                {
                                                    if (xcheckbox.Name == xpicker.Name)
                                                        fieldlist[j].SelectSingleNode("FILTER_VALUE").InnerText = "ein;" + (xcheckbox.IsChecked ? "True" : "False") + ";";
                                                }
                                            }
                                            // Numeric filters keep the chosen operator text. For
                                            // example, "von-bis" with inputs 5 and 10 gives
                                            // "von-bis;5;" and then the to-value is appended,
                                            // giving "von-bis;5;10".
                                            if (fieldlist[j].SelectSingleNode("DATATYPE").InnerText.StartsWith("numeric") && ((string)xpicker.SelectedItem) != "aus")
                                            {
                                                foreach (MyEntry xentry1 in entries1)
                                                {
                                                    if (xentry1.Name == xpicker.Name)
                                                    {
                                                        // The trailing separator is written here so the
                                                        // second value can be appended in place.
                                                        fieldlist[j].SelectSingleNode("FILTER_VALUE").InnerText = ((string)xpicker.SelectedItem) + ";" + xentry1.Text + ";";

                                                        foreach (MyEntry xentry2 in entries2)
                                                        {
                                                            if (xentry2.Name == xpicker.Name)
                                                                fieldlist[j].SelectSingleNode("FILTER_VALUE").InnerText += xentry2.Text;
                                                        }
                                                    }
                                                }
                                            }

                                            // Dates follow the numeric pattern: the operator, the
                                            // first picker's Text, a separator, then the second
                                            // picker's Text appended.
                                            if (fieldlist[j].SelectSingleNode("DATATYPE").InnerText == "datetime" && ((string)xpicker.SelectedItem) != "aus")
                                            {
                                                foreach (MyDatePicker xdate1 in datepickers1)
                                                {
                                                    if (xdate1.Name == xpicker.Name)
                                                    {
                                                        // The date is saved as the picker's Text, yyyyMMdd
                                                        // (not its "dd.MM.yyyy" display format). On load it
                                                        // is read back through App.ConvertStringToDate, so
                                                        // both sides must agree on that format.
                                                        fieldlist[j].SelectSingleNode("FILTER_VALUE").InnerText = ((string)xpicker.SelectedItem) + ";" + xdate1.Text + ";";

                                                        foreach (MyDatePicker xdate2 in datepickers2)
                                                        {
                                                            if (xdate2.Name == xpicker.Name)
                                                                fieldlist[j].SelectSingleNode("FILTER_VALUE").InnerText += xdate2.Text;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Writes the entire formatted configuration document, not only this type's
                    // filters, so all in-memory changes reach Config.xml together.
                    DependencyService.Get<IInterfaceMethods>().SaveText("", "Config.xml", App.FormatXml(App.configdoc));

                    ((StatusView)viewStatus.Content).StatusFilter();

                    // The page is closed only after the file is written and the status view is
                    // refreshed.
                    await Navigation.PopAsync();
                });
            }
        }

    }
}
