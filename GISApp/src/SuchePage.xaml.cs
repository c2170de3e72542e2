/*
 * Shows the allowed values of a data field as a searchable table and writes the chosen value back
 * into the entry that opened the page. The constructor builds the table once with no filter. Each
 * change in the search box rebuilds it through Init, which splits the pipe-separated header and
 * data rows into grid cells. Each cell label carries its row's key, taken from the column whose
 * header equals VALUE_XML, so tapping any cell copies that key into the entry and pops the page.
 * The Löschen toolbar item clears the entry instead and also pops the page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;

namespace GISApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]

    public partial class SuchePage : ContentPage
    {
        /// <summary>
        /// Field whose VALUE_HEADER, VALUE_XML and VALUES.DATA drive the table; it is set in the
        /// constructor before the first Init.
        /// </summary>
        clsDataField _field;
        /// <summary>
        /// Entry that receives the chosen key, or an empty string on delete, just before the page
        /// is popped.
        /// </summary>
        MyEntry _entry;

        public SuchePage(clsDataField field, MyEntry entry)
        {
            // Must run first, because gridProject, viewStatus and entrySuche are created from the
            // XAML.
            this.InitializeComponent();
            ToolbarItem tbLoeschen = new ToolbarItem()
            {
                Order = ToolbarItemOrder.Secondary,
                Text = "Löschen",
                Priority = 0,
                Command = cmdDelete,
            };
            this.ToolbarItems.Add(tbLoeschen);


            viewStatus.Content = App.viewStatus;
            Title = field.CAPTION;
            _field = field;
            _entry = entry;
            // Init reads _field, so this call must follow the assignment; a null search shows
            // every row.
            Init(null);
        }

        private void Init(string suchtext)
        {
            gridProject.Children.Clear();
            gridProject.RowDefinitions.Clear();
            gridProject.ColumnDefinitions.Clear();
            // Height is a 40-unit header plus 60 per value plus one unit per row line. For
            // example, 3 values give 3*60+40+3+1 = 224. All values are counted, whatever the
            // filter.
            gridProject.HeightRequest = _field.VALUES.DATA.Count * 60 + 40 + _field.VALUES.DATA.Count + 1;
            try
            {
                gridProject.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40, GridUnitType.Absolute) });
                string header = _field.VALUE_HEADER;
                int col = 0;
                // Stays 0 when no header equals VALUE_XML, so the first column then supplies the
                // key.
                int searchcol = 0;
                // Splits the header at each '|'; an empty header adds no columns.
                while (header != "")
                {
                    int z = header.IndexOf('|');
                    string wert = "";
                    if (z > -1)
                    {
                        wert = header.Substring(0, z);
                        header = header.Remove(0, z + 1);
                    }
                    else
                    {
                        wert = header;
                        header = "";
                    }
                    if (wert == _field.VALUE_XML)
                    {
                        searchcol = col;
                    }
                    MyLabel lab = new MyLabel()
                    {
                        Text = wert,
                        Style = (Style)Application.Current.Resources["UeberProject"],
                    };

                    gridProject.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    gridProject.Children.Add(lab, col++, 0);
                }
                int row = 1;
                double[] textlength = new double[gridProject.ColumnDefinitions.Count];
                for (int i = 0; i < _field.VALUES.DATA.Count; i++)
                {
                    string s = _field.VALUES.DATA[i];
                    // Key value of this row; it stays empty when the row has fewer cells than
                    // searchcol.
                    string suchwert = "";
                    col = 0;
                    bool found = false;
                    while (s != "")
                    {
                        int z = s.IndexOf('|');
                        string wert = "";
                        if (z > -1)
                        {
                            wert = s.Substring(0, z);
                            s = s.Remove(0, z + 1);
                        }
                        else
                        {
                            wert = s;
                            s = "";
                        }
                        if (col == searchcol)
                        {
                            suchwert = wert;
                        }
                        col++;
                        // A row matches when any cell contains the search text, ignoring case. A
                        // null search matches every row, but an empty data string has no cells and
                        // is never shown.
                        if ((suchtext == null) || (wert.ToUpper().Contains(suchtext.ToUpper())))
                        {
                            found = true;
                        }
                    }
                    if (found)
                    {
                        // Second pass over the same row, now that the key and the match are known,
                        // so every label can carry the key.
                        s = _field.VALUES.DATA[i];
                        col = 0;
                        gridProject.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60, GridUnitType.Absolute) });
                        while (s != "")
                        {
                            int z = s.IndexOf('|');
                            string wert = "";
                            if (z > -1)
                            {
                                wert = s.Substring(0, z);
                                s = s.Remove(0, z + 1);
                            }
                            else
                            {
                                wert = s;
                                s = "";
                            }
                            // AutomationId holds the row key, which labelTap_Tapped reads back, so
                            // a tap on any cell of the row selects the same value.
                            MyLabel lab = new MyLabel()
                            {
                                Text = wert,
                                Style = (Style)Application.Current.Resources["WertProject"],
                                HorizontalTextAlignment = TextAlignment.Start,
                                AutomationId = suchwert,
                            };
                            TapGestureRecognizer lTap = new TapGestureRecognizer();
                            lTap.Tapped += labelTap_Tapped;
                            lab.GestureRecognizers.Add(lTap);
                            gridProject.Children.Add(lab, col, row);
                            // Cells beyond the header's columns have no width share.
                            if (col < textlength.Length)
                                textlength[col] += lab.Text.Length;

                            col++;
                        }
                        row++;
                    }
                }
                // Widths are only tuned with at least two columns and one shown row; otherwise
                // every column keeps an equal star share.
                if (gridProject.ColumnDefinitions.Count > 1 && row > 1)
                {
                    double l = 0;
                    int max = 0;
                    double maxl = 0;
                    for (int i = 0; i < gridProject.ColumnDefinitions.Count; i++)
                    {
                        // Turns the summed text lengths into an average per shown row.
                        textlength[i] /= row - 1;
                        l += textlength[i];
                        if (textlength[i] > maxl)
                        {
                            maxl = textlength[i];
                            max = i;
                        }
                    }
                    // The widest column keeps weight 1, while each other column gets its share of
                    // the total plus 0.1. For example, averages 4 and 12 give l=16, so column 0
                    // gets 0.35 star against 1 for column 1.
                    for (int i = 0; i < gridProject.ColumnDefinitions.Count; i++)
                    {
                        if (i != max)
                        {
                            gridProject.ColumnDefinitions[i].Width = new GridLength((textlength[i] / l) + 0.1, GridUnitType.Star);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are only logged by message; the grid stays as far as it was built.
                Xamarin.Forms.DependencyService.Get<IInterfaceMethods>().WriteLog("Log", "log.txt", e.Message);
            }
        }


        private void entrySuche_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Rebuilds the whole grid on each keystroke, using the current text as the filter.
            Init(entrySuche.Text);
        }
        private async void labelTap_Tapped(object sender, System.EventArgs e)
        {
            _entry.Text = ((Label)sender).AutomationId;
            await Navigation.PopAsync();
        }
        /// <summary>
        /// Builds a new command on each read, and the constructor reads it once for the toolbar
        /// item. The command clears the entry, then leaves the page.
        /// </summary>
        private Command cmdDelete
        {
            get
            {
                return new Command(async () =>
                {
                    _entry.Text = "";
                    await Navigation.PopAsync();
                });
            }
        }
    }
}
