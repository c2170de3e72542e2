// Stand-in for AiForms.Renderers (SettingsView): a Forms TableView with sections and cells, only the members the app sets.
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace AiForms.Renderers
{
    // The XAML sections are kept in Sections; the Forms table (Root) shows the visible ones and is
    // rebuilt when a section, its cells or its visibility change, so taps reach the cells as usual.
    [ContentProperty(nameof(Sections))]
    public class SettingsView : TableView
    {
        public SettingsView() { Sections.CollectionChanged += (s, e) => Aufbauen(); }

        public ObservableCollection<Section> Sections { get; } = new ObservableCollection<Section>();

        internal void Aufbauen()
        {
            var root = new TableRoot();
            foreach (Section section in Sections)
            {
                section.Ansicht = this;
                if (section.IsVisible)
                {
                    var tabelle = new TableSection { Title = section.Title };
                    tabelle.Add(section);
                    root.Add(tabelle);
                }
            }
            Root = root;
        }

        static BindableProperty Eigenschaft<T>(string name, T standard) => BindableProperty.Create(name, typeof(T), typeof(SettingsView), standard);

        /// <summary>
        /// These are declared only and never read here, so headers and cells keep the plain
        /// TableView look, while AiForms applies these settings.
        /// </summary>
        public static readonly BindableProperty HeaderHeightProperty = Eigenschaft("HeaderHeight", -1d);
        public static readonly BindableProperty SeparatorColorProperty = Eigenschaft("SeparatorColor", Color.Default);
        public static readonly BindableProperty HeaderTextColorProperty = Eigenschaft("HeaderTextColor", Color.Default);
        public static readonly BindableProperty HeaderFontSizeProperty = Eigenschaft("HeaderFontSize", -1d);
        public static readonly BindableProperty HeaderBackgroundColorProperty = Eigenschaft("HeaderBackgroundColor", Color.Default);
        public static readonly BindableProperty CellTitleColorProperty = Eigenschaft("CellTitleColor", Color.Default);
        public static readonly BindableProperty CellTitleFontSizeProperty = Eigenschaft("CellTitleFontSize", -1d);
        public static readonly BindableProperty CellBackgroundColorProperty = Eigenschaft("CellBackgroundColor", Color.Default);
        public static readonly BindableProperty CellValueTextColorProperty = Eigenschaft("CellValueTextColor", Color.Default);
        public static readonly BindableProperty CellValueTextFontSizeProperty = Eigenschaft("CellValueTextFontSize", -1d);
        public static readonly BindableProperty ShowArrowIndicatorForAndroidProperty = Eigenschaft("ShowArrowIndicatorForAndroid", false);
    }

    public class Section : TableSectionBase<Cell>
    {
        internal SettingsView Ansicht;
        bool isVisible = true;

        public Section() { CollectionChanged += (s, e) => Ansicht?.Aufbauen(); }

        /// <summary>
        /// Only stored; in AiForms it lets the user reorder the section's cells by dragging.
        /// </summary>
        public bool UseDragSort { get; set; }
        public bool IsVisible { get => isVisible; set { isVisible = value; Ansicht?.Aufbauen(); } }
    }

    // A tap (Cell.OnTapped) runs the Command, as TextCell does.
    public class CommandCell : TextCell
    {
        public string Title { get => Text; set => Text = value; }
    }

    public class SwitchCell : Xamarin.Forms.SwitchCell
    {
        public string Title { get => Text; set => Text = value; }
        /// <summary>
        /// Stored only and no icon is drawn, unlike AiForms, which shows it beside the title.
        /// </summary>
        public ImageSource IconSource { get; set; }
    }

    public class EntryCell : Xamarin.Forms.EntryCell
    {
        public string Title { get => Label; set => Label = value; }
        public string ValueText { get => Text; set => Text = value; }
        /// <summary>
        /// Stored only; AiForms draws this icon beside the label.
        /// </summary>
        public ImageSource IconSource { get; set; }
    }
}
