/*
 * Defines the app's named styles in code as application resources.
 */
using Xamarin.Forms;
using AiForms.Renderers;

namespace GISApp
{
    public partial class App : Application
    {
        /// <summary>
        /// The unkeyed SettingsView style applies implicitly to SettingsViews lacking an explicit
        /// style.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new ResourceDictionary();

            var labelLayer = new Style(typeof(MyLabel));
            labelLayer.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Color.Black });
            labelLayer.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(0d, 0d, 0d, 0d) });
            labelLayer.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 14d });
            labelLayer.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.None });
            labelLayer.Setters.Add(new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Start });
            labelLayer.Setters.Add(new Setter { Property = Label.VerticalTextAlignmentProperty, Value = TextAlignment.Center });
            resources.Add("labelLayer", labelLayer);

            var mapLabel = new Style(typeof(Label));
            mapLabel.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Color.Black });
            mapLabel.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.White });
            mapLabel.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 0.75d });
            mapLabel.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Center });
            mapLabel.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Start });
            mapLabel.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 16d });
            resources.Add("mapLabel", mapLabel);

            var mapButton = new Style(typeof(Button));
            mapButton.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = Color.Black });
            mapButton.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.LightGray });
            mapButton.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 0.75d });
            mapButton.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 60d });
            mapButton.Setters.Add(new Setter { Property = VisualElement.WidthRequestProperty, Value = 120d });
            mapButton.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Fill });
            mapButton.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Fill });
            mapButton.Setters.Add(new Setter { Property = Button.FontSizeProperty, Value = 16d });
            resources.Add("mapButton", mapButton);

            var tabButton = new Style(typeof(MyButton));
            tabButton.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(0d, 0d, 0d, 0d) });
            tabButton.Setters.Add(new Setter { Property = Button.PaddingProperty, Value = new Thickness(-1d) });
            tabButton.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = Color.Black });
            tabButton.Setters.Add(new Setter { Property = Button.FontSizeProperty, Value = 14d });
            tabButton.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.FillAndExpand });
            tabButton.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
            tabButton.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.White });
            resources.Add("tabButton", tabButton);

            var menuLabel = new Style(typeof(Label));
            menuLabel.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Color.FromHex("#384521") });
            menuLabel.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(1d, 0d, 0d, 0d) });
            menuLabel.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 16d });
            menuLabel.Setters.Add(new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Start });
            menuLabel.Setters.Add(new Setter { Property = Label.VerticalTextAlignmentProperty, Value = TextAlignment.Center });
            resources.Add("menuLabel", menuLabel);

            var menuPicker = new Style(typeof(Picker));
            menuPicker.Setters.Add(new Setter { Property = Picker.TextColorProperty, Value = Color.Black });
            menuPicker.Setters.Add(new Setter { Property = Picker.FontSizeProperty, Value = 16d });
            resources.Add("menuPicker", menuPicker);

            var menuButton = new Style(typeof(Button));
            menuButton.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = Color.Black });
            menuButton.Setters.Add(new Setter { Property = Button.FontSizeProperty, Value = 16d });
            menuButton.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Start });
            menuButton.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
            menuButton.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.White });
            resources.Add("menuButton", menuButton);

            var labelMassnahme = new Style(typeof(MyLabel));
            labelMassnahme.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(5d, 0d, 0d, 0d) });
            labelMassnahme.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.White });
            labelMassnahme.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Color.Black });
            labelMassnahme.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 15d });
            labelMassnahme.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
            labelMassnahme.Setters.Add(new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Start });
            labelMassnahme.Setters.Add(new Setter { Property = Label.VerticalTextAlignmentProperty, Value = TextAlignment.Center });
            labelMassnahme.Setters.Add(new Setter { Property = VisualElement.WidthRequestProperty, Value = 150d });
            labelMassnahme.Setters.Add(new Setter { Property = VisualElement.MinimumWidthRequestProperty, Value = 50d });
            labelMassnahme.Setters.Add(new Setter { Property = Label.LineBreakModeProperty, Value = LineBreakMode.NoWrap });
            resources.Add("labelMassnahme", labelMassnahme);

            var entryMassnahme = new Style(typeof(MyEntry));
            entryMassnahme.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(0d, 0d, 0d, 0d) });
            entryMassnahme.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.White });
            entryMassnahme.Setters.Add(new Setter { Property = Entry.TextColorProperty, Value = Color.Black });
            entryMassnahme.Setters.Add(new Setter { Property = Entry.FontSizeProperty, Value = 17d });
            entryMassnahme.Setters.Add(new Setter { Property = Entry.FontAttributesProperty, Value = FontAttributes.None });
            entryMassnahme.Setters.Add(new Setter { Property = Entry.HorizontalTextAlignmentProperty, Value = TextAlignment.Start });
            entryMassnahme.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.StartAndExpand });
            entryMassnahme.Setters.Add(new Setter { Property = VisualElement.WidthRequestProperty, Value = 150d });
            resources.Add("entryMassnahme", entryMassnahme);

            var datePickerMassnahme = new Style(typeof(MyDatePicker));
            datePickerMassnahme.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(0d, 0d, 0d, 0d) });
            datePickerMassnahme.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.White });
            datePickerMassnahme.Setters.Add(new Setter { Property = DatePicker.TextColorProperty, Value = Color.Black });
            datePickerMassnahme.Setters.Add(new Setter { Property = DatePicker.FontSizeProperty, Value = 17d });
            datePickerMassnahme.Setters.Add(new Setter { Property = DatePicker.FontAttributesProperty, Value = FontAttributes.None });
            datePickerMassnahme.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.StartAndExpand });
            datePickerMassnahme.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Fill });
            datePickerMassnahme.Setters.Add(new Setter { Property = VisualElement.WidthRequestProperty, Value = 150d });
            resources.Add("datePickerMassnahme", datePickerMassnahme);

            var pickerMassnahme = new Style(typeof(Picker));
            pickerMassnahme.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(0d, 0d, 0d, 0d) });
            pickerMassnahme.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.White });
            pickerMassnahme.Setters.Add(new Setter { Property = Picker.TextColorProperty, Value = Color.Black });
            pickerMassnahme.Setters.Add(new Setter { Property = Picker.FontSizeProperty, Value = 15d });
            pickerMassnahme.Setters.Add(new Setter { Property = Picker.FontAttributesProperty, Value = FontAttributes.None });
            pickerMassnahme.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.EndAndExpand });
            pickerMassnahme.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
            pickerMassnahme.Setters.Add(new Setter { Property = VisualElement.WidthRequestProperty, Value = 70d });
            resources.Add("pickerMassnahme", pickerMassnahme);

            var checkboxMassnahme = new Style(typeof(MyCheckBox));
            checkboxMassnahme.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.StartAndExpand });
            checkboxMassnahme.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Fill });
            resources.Add("checkboxMassnahme", checkboxMassnahme);

            var ueberProject = new Style(typeof(MyLabel));
            ueberProject.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Color.White });
            ueberProject.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.FromHex("#548DD4") });
            ueberProject.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(0d, 0d, 0d, 0d) });
            ueberProject.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 14d });
            ueberProject.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
            ueberProject.Setters.Add(new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Center });
            ueberProject.Setters.Add(new Setter { Property = Label.VerticalTextAlignmentProperty, Value = TextAlignment.Center });
            resources.Add("UeberProject", ueberProject);

            var wertProject = new Style(typeof(MyLabel));
            wertProject.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Color.Black });
            wertProject.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.White });
            wertProject.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(0d, 0d, 0d, 0d) });
            wertProject.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 18d });
            wertProject.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.None });
            wertProject.Setters.Add(new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Center });
            wertProject.Setters.Add(new Setter { Property = Label.VerticalTextAlignmentProperty, Value = TextAlignment.Center });
            resources.Add("WertProject", wertProject);

            var buttonProject = new Style(typeof(MyButton));
            buttonProject.Setters.Add(new Setter { Property = Button.TextColorProperty, Value = Color.White });
            buttonProject.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Gray });
            buttonProject.Setters.Add(new Setter { Property = Button.FontSizeProperty, Value = 14d });
            buttonProject.Setters.Add(new Setter { Property = Button.FontAttributesProperty, Value = FontAttributes.Bold });
            buttonProject.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(1d, 1d, 1d, 1d) });
            resources.Add("ButtonProject", buttonProject);

            var luppe = new Style(typeof(Image));
            luppe.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(5d, 5d, 5d, 5d) });
            luppe.Setters.Add(new Setter { Property = Image.SourceProperty, Value = ImageSource.FromFile("Luppe.png") });
            luppe.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 30d });
            luppe.Setters.Add(new Setter { Property = VisualElement.WidthRequestProperty, Value = 30d });
            resources.Add("Luppe", luppe);

            var ueberOverview = new Style(typeof(MyLabel));
            ueberOverview.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Color.Black });
            ueberOverview.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(5d, 0d, 0d, 0d) });
            ueberOverview.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 14d });
            ueberOverview.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
            ueberOverview.Setters.Add(new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Start });
            ueberOverview.Setters.Add(new Setter { Property = Label.VerticalTextAlignmentProperty, Value = TextAlignment.Center });
            ueberOverview.Setters.Add(new Setter { Property = VisualElement.MinimumWidthRequestProperty, Value = 30d });
            ueberOverview.Setters.Add(new Setter { Property = Label.LineBreakModeProperty, Value = LineBreakMode.NoWrap });
            resources.Add("UeberOverview", ueberOverview);

            var wertOverview = new Style(typeof(MyLabel));
            wertOverview.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Color.Black });
            wertOverview.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(0d, 0d, 0d, 0d) });
            wertOverview.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 14d });
            wertOverview.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.None });
            wertOverview.Setters.Add(new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Start });
            wertOverview.Setters.Add(new Setter { Property = Label.VerticalTextAlignmentProperty, Value = TextAlignment.Center });
            resources.Add("WertOverview", wertOverview);

            var settingsViewStyle = new Style(typeof(SettingsView));
            settingsViewStyle.Setters.Add(new Setter { Property = SettingsView.HeaderHeightProperty, Value = 32d });
            settingsViewStyle.Setters.Add(new Setter { Property = TableView.RowHeightProperty, Value = 50 });
            settingsViewStyle.Setters.Add(new Setter { Property = SettingsView.SeparatorColorProperty, Value = Color.Gray });
            settingsViewStyle.Setters.Add(new Setter { Property = SettingsView.BackgroundColorProperty, Value = Color.White });
            settingsViewStyle.Setters.Add(new Setter { Property = SettingsView.HeaderTextColorProperty, Value = Color.Black });
            settingsViewStyle.Setters.Add(new Setter { Property = SettingsView.HeaderFontSizeProperty, Value = 15d });
            settingsViewStyle.Setters.Add(new Setter { Property = SettingsView.HeaderBackgroundColorProperty, Value = Color.LightGray });
            settingsViewStyle.Setters.Add(new Setter { Property = SettingsView.CellTitleColorProperty, Value = Color.Black });
            settingsViewStyle.Setters.Add(new Setter { Property = SettingsView.CellTitleFontSizeProperty, Value = 17d });
            settingsViewStyle.Setters.Add(new Setter { Property = SettingsView.CellBackgroundColorProperty, Value = Color.White });
            settingsViewStyle.Setters.Add(new Setter { Property = SettingsView.CellValueTextColorProperty, Value = Color.DarkGray });
            settingsViewStyle.Setters.Add(new Setter { Property = SettingsView.CellValueTextFontSizeProperty, Value = 15d });
            settingsViewStyle.Setters.Add(new Setter { Property = SettingsView.ShowArrowIndicatorForAndroidProperty, Value = true });
            resources.Add(settingsViewStyle);

            var listview = new Style(typeof(ListView));
            listview.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.White });
            listview.Setters.Add(new Setter { Property = ListView.SeparatorColorProperty, Value = Color.Gray });
            resources.Add("listview", listview);

            var lvListsNumber = new Style(typeof(Label));
            lvListsNumber.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Color.Black });
            lvListsNumber.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(5d, 0d, 0d, 0d) });
            lvListsNumber.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = Device.GetNamedSize(NamedSize.Medium, typeof(Label)) });
            lvListsNumber.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Bold });
            lvListsNumber.Setters.Add(new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Start });
            lvListsNumber.Setters.Add(new Setter { Property = Label.VerticalTextAlignmentProperty, Value = TextAlignment.Center });
            resources.Add("lvListsNumber", lvListsNumber);

            var listviewAddress2 = new Style(typeof(Label));
            listviewAddress2.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = Color.Black });
            listviewAddress2.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(10d, 0d, 0d, 0d) });
            listviewAddress2.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = Device.GetNamedSize(NamedSize.Small, typeof(Label)) });
            listviewAddress2.Setters.Add(new Setter { Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Start });
            listviewAddress2.Setters.Add(new Setter { Property = Label.VerticalTextAlignmentProperty, Value = TextAlignment.Center });
            listviewAddress2.Setters.Add(new Setter { Property = Label.LineBreakModeProperty, Value = LineBreakMode.NoWrap });
            resources.Add("listviewAddress2", listviewAddress2);

            var grid = new Style(typeof(Grid));
            grid.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.White });
            resources.Add("grid", grid);

            var boxview = new Style(typeof(BoxView));
            boxview.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = Color.Gray });
            resources.Add("boxview", boxview);

            Resources = resources;
        }
    }
}
