/*
 * Builds an edit form for one DS_TABLE record under the data node, or for a new record when the
 * index is -1, and saves it back into the same XML. The constructor reads the FIELD nodes of the
 * config node and places a date picker, checkbox or text entry in the grid row given by
 * DETAIL_ORDER, filled from the record or, for a new record, from VALUE_DEFAULT. Each control is
 * also added to one of three lists, in FIELD order. When saving, Speichern walks the same FIELD
 * nodes in the same order and consumes those lists with three cursors, so building and saving must
 * keep the same visibility test and type branches. The toolbar command saves and, on success,
 * leaves the page.
 */
using Acr.UserDialogs;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Xml;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace GISApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DetailPage : ContentPage
    {
        // Knoten des angezeigten Datensatzes
        private XmlNode ds;

        /// <summary>
        /// Position among the DS_TABLE children of data, or -1 for a new record; Speichern sets it
        /// once a new record has been appended.
        /// </summary>
        private int index;
        /// <summary>
        /// These three lists hold controls only for fields with DETAIL_ORDER &gt; 0, in FIELD
        /// order; Speichern relies on that order to match controls to fields.
        /// </summary>
        private List<MyEntry> entries;
        private List<MyDatePicker> pickers;
        private List<MyCheckBox> checkboxes;
        Grid grid;
        /// <summary>
        /// Must contain a CAPTION node and the FIELD definitions; a missing CAPTION makes
        /// SelectSingleNode return null and the constructor throw.
        /// </summary>
        private XmlNode config;
        /// <summary>
        /// Parent of all DS_TABLE records; new records are appended here.
        /// </summary>
        private XmlNode data;

        /// <summary>
        /// datanode holds the records, idx picks one (-1 for a new record), and confignode
        /// describes the fields and the title.
        /// </summary>
        public DetailPage(XmlNode datanode, int idx, XmlNode confignode)
        {
            InitializeComponent();

            ToolbarItems.Add(new ToolbarItem
            {
                Order = ToolbarItemOrder.Primary,
                IconImageSource = "Save.png",
                Priority = 0,
                Command = cmdSpeichern
            });

            data = datanode;            // alle Datensätze
            index = idx;                // Index des entsprechenden Datensatzes
            config = confignode;        // Konfiguration für Tab 1

            Title = config.SelectSingleNode("CAPTION").InnerText;

            // BoxView einfügen als Abstand
            stackgrids.Children.Add(new BoxView() { HeightRequest = 20 });

            // Entry-Liste zur Übernahme der Daten danach
            entries = new List<MyEntry>();
            pickers = new List<MyDatePicker>();
            checkboxes = new List<MyCheckBox>();

            // A null ds marks a new record: controls then take config defaults, and Speichern
            // creates the element.
            ds = null;
            if (index != -1)
            {
                ds = data.SelectNodes("DS_TABLE")[index];
            }

            // gridTab has one star column; the stack and the status view are later placed in its
            // rows 0 and 1.
            gridTab.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid = new Grid()
            {
                BackgroundColor = Color.White
            };

            stackgrids.Children.Add(grid);

            // XML DataSet projekt durchlaufen
            // alle FIELD
            XmlNodeList fn = config.SelectNodes("FIELD");

            // maximale Zeile bestimmen
            int max = 0;
            // The highest DETAIL_ORDER gives the row count: orders 1, 3 and 2 give max 3, so three
            // rows.
            for (int j = 0; j < fn.Count; j++)
            {
                int val = App.ConvertToInt(fn[j].SelectSingleNode("DETAIL_ORDER").InnerText);
                if (val > max)
                {
                    max = val;
                }
            }

            // Object über komplette Line ziehen, wegen Anordnung Input unterhalb Label
            for (int i1 = 1; i1 <= max; i1++)
            {
                // Each row is a fixed 50 units high; an unused order number, such as 2 when only 1
                // and 3 appear, leaves an empty row.
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) });
            }



            for (int j = 0; j < fn.Count; j++)
            {
                // Festlegung Zeile
                int val = App.ConvertToInt(fn[j].SelectSingleNode("DETAIL_ORDER").InnerText);

                // Fields with DETAIL_ORDER 0 or less get no control and are absent from the lists;
                // Speichern skips them with the same test.
                if (val > 0)
                {
                    // Feld anlegen
                    clsDataField field = new clsDataField
                    {
                        NAME = fn[j].SelectSingleNode("NAME").InnerText,
                        DATATYPE = fn[j].SelectSingleNode("DATATYPE").InnerText,
                    };

                    // Optional config children are copied only when present, so absent ones keep
                    // whatever clsDataField starts with.
                    if (fn[j].SelectSingleNode("CAPTION") != null)
                    {
                        field.CAPTION = fn[j].SelectSingleNode("CAPTION").InnerText;
                    }

                    if (fn[j].SelectSingleNode("READONLY") != null)
                    {
                        field.READONLY = fn[j].SelectSingleNode("READONLY").InnerText;
                    }

                    if (fn[j].SelectSingleNode("MANDATORY") != null)
                    {
                        field.MANDATORY = fn[j].SelectSingleNode("MANDATORY").InnerText;
                    }

                    if (fn[j].SelectSingleNode("VALUE_HEADER") != null)
                    {
                        field.VALUE_HEADER = fn[j].SelectSingleNode("VALUE_HEADER").InnerText;
                    }

                    if (fn[j].SelectSingleNode("VALUE_XML") != null)
                    {
                        field.VALUE_XML = fn[j].SelectSingleNode("VALUE_XML").InnerText;
                    }

                    if (fn[j].SelectSingleNode("USER_VALUE") != null)
                    {
                        field.USER_VALUE = fn[j].SelectSingleNode("USER_VALUE").InnerText;
                    }

                    // VALUES makes the field a lookup field; each DATA child becomes one choice,
                    // and VALUES with no DATA children gives an empty list.
                    if (fn[j].SelectSingleNode("VALUES") != null && fn[j].SelectSingleNode("VALUES").SelectNodes("DATA") != null)
                    {
                        field.VALUES = new clsVALUES();

                        field.VALUES.DATA = new List<string>();
                        for (int n = 0; n < fn[j].SelectSingleNode("VALUES").SelectNodes("DATA").Count; n++)
                        {
                            field.VALUES.DATA.Add(fn[j].SelectSingleNode("VALUES").SelectNodes("DATA")[n].InnerText);
                        }
                    }

                    StackLayout stackGrid = new StackLayout() { Orientation = StackOrientation.Horizontal };
                    stackGrid.BackgroundColor = Color.White;

                    // DETAIL_ORDER is 1-based while grid rows are 0-based, so order 1 lands in row
                    // 0.
                    grid.Children.Add(stackGrid, 0, val - 1);

                    if (field.CAPTION != "")
                    {
                        // Label einfügen
                        MyLabel label = new MyLabel
                        {
                            Text = field.CAPTION,
                            Style = (Style)Application.Current.Resources["labelMassnahme"]
                        };
                        stackGrid.Children.Add(label);
                    }

                    if (field.DATATYPE == "datetime")
                    {
                        MyDatePicker datePicker = new MyDatePicker
                        {
                            Format = "dd.MM.yyyy",
                            Style = (Style)Application.Current.Resources["datePickerMassnahme"]
                        };

                        if (ds != null)
                        {
                            if (ds.SelectSingleNode(field.NAME) != null)
                            {
                                // aus dem Datensatz lesen
                                datePicker.SetDate(App.ConvertStringToDate(ds.SelectSingleNode(field.NAME).InnerText));
                            }
                        }

                        if (ds == null)
                        {
                            // Für neue Datensätze lesen wir den default-value aus der Config
                            if (fn[j].SelectSingleNode("VALUE_DEFAULT") != null)
                            {
                                // The literal "sysdate" means the current date and time; any other
                                // default is parsed like a stored value.
                                if (fn[j].SelectSingleNode("VALUE_DEFAULT").InnerText == "sysdate")
                                {
                                    // Systemdatum als Default
                                    datePicker.SetDate(DateTime.Now);
                                }
                                else
                                {
                                    // aus der Config
                                    datePicker.SetDate(App.ConvertStringToDate(fn[j].SelectSingleNode("VALUE_DEFAULT").InnerText));
                                }
                            }
                        }

                        // Name des Writers für das Write-back setzen
                        datePicker.Name = field.NAME;
                        datePicker.Label = field.CAPTION;
                        datePicker.Mandatory = field.MANDATORY;

                        stackGrid.Children.Add(datePicker);
                        pickers.Add(datePicker);
                    }
                    else if (field.DATATYPE == "boolean")
                    {
                        var checkbox = new MyCheckBox
                        {
                            Style = (Style)Application.Current.Resources["checkboxMassnahme"]
                        };

                        if (ds != null)
                        {
                            if (ds.SelectSingleNode(field.NAME) != null)
                            {
                                // aus dem Datensatz lesen
                                checkbox.IsChecked = (ds.SelectSingleNode(field.NAME).InnerText.ToLower() == "true");
                            }
                        }

                        if (ds == null)
                        {
                            // Für neue Datensätze lesen wir den default-value aus der Config
                            if (fn[j].SelectSingleNode("VALUE_DEFAULT") != null)
                            {
                                // Defaults accept "1" as well as "true", while stored values are
                                // checked for "true" only.
                                checkbox.IsChecked = (fn[j].SelectSingleNode("VALUE_DEFAULT").InnerText.ToLower() == "true") || (fn[j].SelectSingleNode("VALUE_DEFAULT").InnerText.ToLower() == "1");
                            }
                        }

                        // Name des Writers für das Write-back setzen
                        checkbox.Name = field.NAME;
                        checkbox.Label = field.CAPTION;
                        checkbox.Mandatory = field.MANDATORY;

                        stackGrid.Children.Add(checkbox);
                        checkboxes.Add(checkbox);
                    }
                    else
                    {
                        MyEntry entry = new MyEntry
                        {
                            Style = (Style)Application.Current.Resources["entryMassnahme"]
                        };

                        if (ds != null)
                        {
                            if (ds.SelectSingleNode(field.NAME) != null)
                            {
                                // Stored text is shown as is; with no matching child the entry
                                // stays empty.
                                entry.Text = ds.SelectSingleNode(field.NAME).InnerText;
                            }
                        }

                        if (ds == null)
                        {
                            // Für neue Datensätze lesen wir den default-value aus der Config
                            if (fn[j].SelectSingleNode("VALUE_DEFAULT") != null)
                            {
                                entry.Text = fn[j].SelectSingleNode("VALUE_DEFAULT").InnerText;
                            }
                        }

                        // Any DATATYPE beginning with "numeric" gets the numeric keyboard, but the
                        // text is not checked, so any entered text is still saved as typed.
                        if (field.DATATYPE.StartsWith("numeric"))
                            entry.Keyboard = Keyboard.Numeric;

                        // Name des Writers für das Write-back setzen
                        entry.Name = field.NAME;
                        entry.Label = field.CAPTION;
                        entry.Mandatory = field.MANDATORY;

                        stackGrid.Children.Add(entry);

                        // Writer der Liste hinzufügen
                        entries.Add(entry);

                        if (field.VALUES != null)
                        {
                            // With USER_VALUE "1", focusing the entry drops focus at once and
                            // opens SuchePage instead of the keyboard, so input goes through the
                            // lookup.
                            if (field.USER_VALUE == "1")
                            {
                                // Autocompletion - direkt in Eingabezeile gehen
                                entry.Field = field;
                                entry.Focused += async (sender, e) =>
                                {
                                    MyEntry sentry = (MyEntry)sender;
                                    sentry.Unfocus();
                                    await Navigation.PushAsync(new SuchePage(((MyEntry)sender).Field, entry), true);
                                };
                            }

                            // Every lookup field gets a magnifier button that opens the same
                            // SuchePage, whatever USER_VALUE is.
                            MyImageButton imagebutton = new MyImageButton
                            {
                                Style = (Style)Application.Current.Resources["Luppe"],
                                field = field
                            };
                            TapGestureRecognizer recogniser = new TapGestureRecognizer();
                            recogniser.Tapped += async (sender, e) =>
                            {
                                // entry is declared inside the loop body, so each handler refers
                                // to the entry of its own field.
                                await Navigation.PushAsync(new SuchePage(((MyImageButton)sender).field, entry), true);
                            };
                            imagebutton.GestureRecognizers.Add(recogniser);

                            stackGrid.Children.Add(imagebutton);
                        }
                    }
                }
            }

            // Removing and re-adding places the stack in row 0 and the status view in row 1 of
            // gridTab.
            gridTab.Children.Remove(stack);
            gridTab.Children.Add(stack, 0, 0);
            gridTab.Children.Remove(viewStatus);
            gridTab.Children.Add(viewStatus, 0, 1);


        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            
            // App.viewStatus is one shared view, put into this page each time it appears; clearing
            // first makes the assignment a real change even when the same instance is already set.
            viewStatus.Content = null;
            viewStatus.Content = App.viewStatus;
        }

        /// <summary>
        /// Returns false after the first mandatory entry found empty, before any XML is changed;
        /// otherwise writes all fields and returns true.
        /// </summary>
        private async Task<bool> Speichern()
        {
            // Pflichtfelder prüfen
            foreach (MyEntry entry in entries)
            {
                // Only text entries are checked; Mandatory must be exactly "1", and emptiness is
                // judged by App.IsNullOrEmpty.
                if (entry.Name != null && (entry.Mandatory == "1") && (App.IsNullOrEmpty(entry.Text)))
                {
                    // The message names the caption, or the field name when the caption is empty.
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

            XmlElement ele;

            if (ds == null)
            {
                // neuen Datensatz anlegen
                // A new record is appended as the last DS_TABLE, so its index is Count - 1.
                ele = App.actualdoc.CreateElement("DS_TABLE");
                data.AppendChild(ele);
                // den neuen indizieren
                index = data.SelectNodes("DS_TABLE").Count - 1;

                // dazu gehört der Name
                ele = App.actualdoc.CreateElement("GUID");
                ele.InnerText = Guid.NewGuid().ToString();
                // The GUID is set only when the record is created; later saves keep it.
                data.SelectNodes("DS_TABLE")[index].AppendChild(ele);
                // Pointing ds at the new element makes a second save on this page update it rather
                // than append another record.
                ds = data.SelectNodes("DS_TABLE")[index];
            }

            DateTime now = DateTime.Now;
            // Zero-padded year, month, day, an underscore, then hour, minute, second; a time of
            // 9:05:03 gives the part "_090503".
            string timestamp = string.Format("{0:0000}{1:00}{2:00}_{3:00}{4:00}{5:00}",
                now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);

            // The change stamp is created on first save and overwritten on every save.
            if (ds.SelectSingleNode("DATUM_ANDERUNG") == null)
            {
                ele = App.actualdoc.CreateElement("DATUM_ANDERUNG");
                ds.AppendChild(ele);
            }

            ds.SelectSingleNode("DATUM_ANDERUNG").InnerText = timestamp;

            // One cursor per control list; each moves forward only when a field of its type is
            // written.
            int ientry = 0;
            int ipicker = 0;
            int icheckbox = 0;

            // XML DataSet Projekt durchlaufen
            // alle FIELD
            XmlNodeList fn = config.SelectNodes("FIELD");
            for (int j = 0; j < fn.Count; j++)
            {
                // Every FIELD gets a child in the record, created empty if missing, including
                // fields with no control, whose existing text is left as it was.
                if (ds.SelectSingleNode(fn[j].SelectSingleNode("NAME").InnerText) == null)
                {
                    // neue Tabelle anlegen
                    ele = App.actualdoc.CreateElement(fn[j].SelectSingleNode("NAME").InnerText);
                    ds.AppendChild(ele);
                }
                else
                {
                    // die korrekte Tabelle selektieren
                    ele = ds.SelectSingleNode(fn[j].SelectSingleNode("NAME").InnerText) as XmlElement;
                }

                int val = App.ConvertToInt(fn[j].SelectSingleNode("DETAIL_ORDER").InnerText);

                // This test and the type checks below must match the constructor's, or the cursors
                // would read controls of other fields or run past the end of a list.
                if (val > 0)
                {
                    // Every type but datetime and boolean got an entry, so each consumes one here,
                    // in the same order they were added to entries.
                    if (fn[j].SelectSingleNode("DATATYPE").InnerText != "datetime" && fn[j].SelectSingleNode("DATATYPE").InnerText != "boolean")
                    {
                        // Any type other than datetime and boolean has a text entry, which is
                        // saved as typed, empty included.
                        ele.InnerText = entries[ientry++].Text;
                    }
                    if (fn[j].SelectSingleNode("DATATYPE").InnerText == "datetime")
                    {
                        // The date is saved from the picker's Text, not parsed again here.
                        ele.InnerText = pickers[ipicker++].Text;
                    }
                    if (fn[j].SelectSingleNode("DATATYPE").InnerText == "boolean")
                    {
                        // Saved as "True" or "False", which the constructor reads back without
                        // regard to case.
                        ele.InnerText = checkboxes[icheckbox++].IsChecked ? "True" : "False";
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Each get builds a new Command; the constructor reads it once for the toolbar item.
        /// </summary>
        private Command cmdSpeichern
        {
            get
            {
                return new Command(async () =>
                {
                    // The page closes only after a successful save; on a validation failure it
                    // stays open, with the alert already shown.
                    if (await Speichern() == true)
                    {
                        // zurück
                        await Navigation.PopAsync(true);
                    }
                }
              );
            }
        }
    }
}
