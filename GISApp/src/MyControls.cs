namespace GISApp
{
    using System;
    using System.Globalization;
    using Xamarin.Forms;

    /// <summary>
    /// Controls of the pages. Name, Label and Mandatory carry the config field a control edits
    /// (field NAME, CAPTION, MANDATORY "1"), so Speichern and the filters can write it back.
    /// </summary>
    public class MyLabel : Label
    {
    }

    public class MyButton : Button
    {
        public TextAlignment TextAlignment { get; set; } = TextAlignment.Center;
    }

    public class MyEntry : Entry
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string Mandatory { get; set; }
        // Field with a value list that SuchePage offers.
        public clsDataField Field { get; set; }
    }

    public class MyCheckBox : CheckBox
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string Mandatory { get; set; }
    }

    public class MyPicker : Picker
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Date field that may be empty. Text is the date as stored, yyyyMMdd (as
    /// App.ConvertStringToDate reads it), or "" while no date is set; SetDate(null) clears it.
    /// </summary>
    public class MyDatePicker : DatePicker
    {
        bool leer = true;

        public MyDatePicker()
        {
            DateSelected += (s, e) => leer = false;
        }

        public string Name { get; set; }
        public string Label { get; set; }
        public string Mandatory { get; set; }

        public string Text
        {
            get { return leer ? "" : Date.ToString("yyyyMMdd", CultureInfo.InvariantCulture); }
        }

        public void SetDate(DateTime? datum)
        {
            if (datum != null)
            {
                Date = datum.Value;
            }
            leer = datum == null;
        }
    }

    /// <summary>
    /// Tappable image (magnifier) next to a value list field; taps come through its
    /// GestureRecognizers.
    /// </summary>
    public class MyImageButton : Image
    {
        public clsDataField field { get; set; }
    }

    /// <summary>
    /// Check box of the layer menu drawn as an image button; iIndex is the layer or category index
    /// it stands for. Clicked only reports the tap, CheckedChange flips the state.
    /// </summary>
    public class MyImageCheckBox : ImageButton
    {
        public bool IsChecked { get; private set; }
        public int iIndex { get; }

        public MyImageCheckBox(bool isChecked, int index)
        {
            iIndex = index;
            IsChecked = isChecked;
            Source = IsChecked ? "CheckOn.png" : "CheckOff.png";
        }

        public void CheckedChange()
        {
            IsChecked = !IsChecked;
            Source = IsChecked ? "CheckOn.png" : "CheckOff.png";
        }
    }
}
