/*
 * Builds the map page's interface in code: a map host covering a single-cell grid, with image
 * buttons, menu buttons, info labels and a legend panel laid over it, plus a 25-unit status row
 * beneath. Each control sits in row 0, column 0 and is placed only by its margin and alignment.
 * Four static helpers fix each control kind's size and style. InitializeComponent creates every
 * field and wires each Clicked handler, so it must run before any handler uses them.
 */
using Xamarin.Forms;

using SlideOverKit;

namespace GISApp
{
    public partial class MainPage : ContentPage, IMenuContainerPage
    {
        #region Oberflächenelemente
        Grid grid;
        ContentView customMapView;
        Label lbHelp;
        ImageButton btZentrieren;
        ImageButton btLegend;
        /// <summary>
        /// Legend panel: a 3×3 grid of 25/250/25 rows and 50/250/50 columns, with the page buttons
        /// and legend image in the middle row.
        /// </summary>
        Grid gridLegend;
        Button imgLinks;
        Image imgLegend;
        Button imgRechts;
        ImageButton btMessen;
        MyButton btMessenStrecke;
        MyButton btMessenFlaeche;
        MyButton btMessenSuche;
        ImageButton btMapEdit;
        Label lbInfo1;
        Label lbInfo2;
        MyButton btMapEditPunkt;
        ImageButton btMapEditPunktText;
        MyButton btMapEditLinie;
        ImageButton btMapEditLinieText;
        MyButton btMapEditPolygon;
        ImageButton btMapEditPolygonText;
        MyButton btMapEditText;
        MyButton btMapEditBild;
        ImageButton btMapEditBildText;
        MyButton btMapEditSymbol;
        ImageButton btMapEditSymbolText;
        ImageButton btOk;
        ImageButton btCancel;
        ImageButton btBack;
        ImageButton btTrack;
        ImageButton btDelete;
        ImageButton btText;
        ContentView viewStatus;
        #endregion

        #region Layout
        /// <summary>
        /// Later children draw above earlier ones, so customMapView, added first, stays beneath
        /// every overlay control.
        /// </summary>
        void InitializeComponent()
        {
            Title = "ForstGis NG";

            // Karte und Hilfezeile
            customMapView = new ContentView();
            lbHelp = InfoLabel(new Thickness(168, 1, 0, 0));

            // Zentrieren und Legende
            btZentrieren = KartenButton("Zentrieren.png", new Thickness(0, 55, 12, 0), LayoutOptions.End, LayoutOptions.Start);
            btZentrieren.Clicked += btZentrieren_Clicked;
            btLegend = KartenButton("Legend.png", new Thickness(0, 98, 12, 0), LayoutOptions.End, LayoutOptions.Start);
            btLegend.Clicked += btLegend_Clicked;

            #region Legende
            gridLegend = new Grid
            {
                BackgroundColor = Color.White,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Padding = new Thickness(-1),
                ColumnSpacing = -1,
                RowSpacing = -1,
                Margin = new Thickness(0, 25, 0, 0)
            };
            gridLegend.RowDefinitions.Add(new RowDefinition { Height = 25 });
            gridLegend.RowDefinitions.Add(new RowDefinition { Height = 250 });
            gridLegend.RowDefinitions.Add(new RowDefinition { Height = 25 });
            gridLegend.ColumnDefinitions.Add(new ColumnDefinition { Width = 50 });
            gridLegend.ColumnDefinitions.Add(new ColumnDefinition { Width = 250 });
            gridLegend.ColumnDefinitions.Add(new ColumnDefinition { Width = 50 });

            imgLinks = LegendenButton("<");
            imgLinks.Clicked += imgLinks_Clicked;
            imgLegend = new Image { BackgroundColor = Color.White, WidthRequest = 250, HeightRequest = 250 };
            imgRechts = LegendenButton(">");
            imgRechts.Clicked += imgRechts_Clicked;

            gridLegend.Children.Add(imgLinks, 0, 1);
            gridLegend.Children.Add(imgLegend, 1, 1);
            gridLegend.Children.Add(imgRechts, 2, 1);
            #endregion

            #region Messen
            btMessen = KartenButton("Messen.png", new Thickness(64, 12, 0, 0), LayoutOptions.Start, LayoutOptions.Start);
            btMessen.Clicked += btMessen_Clicked;
            btMessenStrecke = MenuButton("Strecke messen", new Thickness(64, 55, 0, 0));
            btMessenStrecke.Clicked += btMessenStrecke_Clicked;
            btMessenFlaeche = MenuButton("Fläche messen", new Thickness(64, 98, 0, 0));
            btMessenFlaeche.Clicked += btMessenFlaeche_Clicked;
            btMessenSuche = MenuButton("Ortssuche", new Thickness(64, 141, 0, 0));
            btMessenSuche.Clicked += btMessenSuche_Clicked;
            #endregion

            #region Edit
            btMapEdit = KartenButton("MapEdit.png", new Thickness(116, 12, 0, 0), LayoutOptions.Start, LayoutOptions.Start);
            btMapEdit.Clicked += btMapEdit_Clicked;

            lbInfo1 = InfoLabel(new Thickness(168, 19, 0, 0));
            lbInfo1.Text = "Länge";
            lbInfo2 = InfoLabel(new Thickness(168, 34, 0, 0));
            lbInfo2.Text = "Fläche";

            btMapEditPunkt = MenuButton("Punkt", new Thickness(116, 55, 0, 0));
            btMapEditPunkt.Clicked += btMapEditPunkt_Clicked;
            btMapEditPunktText = KartenButton("Text.png", new Thickness(269, 55, 0, 0), LayoutOptions.Start, LayoutOptions.Start);
            btMapEditPunktText.Clicked += btMapEditPunktText_Clicked;

            btMapEditLinie = MenuButton("Linie", new Thickness(116, 98, 0, 0));
            btMapEditLinie.Clicked += btMapEditLinie_Clicked;
            btMapEditLinieText = KartenButton("Text.png", new Thickness(269, 98, 0, 0), LayoutOptions.Start, LayoutOptions.Start);
            btMapEditLinieText.Clicked += btMapEditLinieText_Clicked;

            btMapEditPolygon = MenuButton("Polygon", new Thickness(116, 141, 0, 0));
            btMapEditPolygon.Clicked += btMapEditPolygon_Clicked;
            btMapEditPolygonText = KartenButton("Text.png", new Thickness(269, 141, 0, 0), LayoutOptions.Start, LayoutOptions.Start);
            btMapEditPolygonText.Clicked += btMapEditPolygonText_Clicked;

            btMapEditText = MenuButton("Text", new Thickness(116, 184, 0, 0));
            btMapEditText.Clicked += btMapEditText_Clicked;

            btMapEditBild = MenuButton("Bild", new Thickness(116, 227, 0, 0));
            btMapEditBild.Clicked += btMapEditBild_Clicked;
            btMapEditBildText = KartenButton("Text.png", new Thickness(269, 227, 0, 0), LayoutOptions.Start, LayoutOptions.Start);
            btMapEditBildText.Clicked += btMapEditBildText_Clicked;

            btMapEditSymbol = MenuButton("Symbol", new Thickness(116, 270, 0, 0));
            btMapEditSymbol.Clicked += btMapEditSymbol_Clicked;
            btMapEditSymbolText = KartenButton("Text.png", new Thickness(269, 270, 0, 0), LayoutOptions.Start, LayoutOptions.Start);
            btMapEditSymbolText.Clicked += btMapEditSymbolText_Clicked;
            #endregion

            #region Steuerung unten
            btOk = KartenButton("Ok.png", new Thickness(12, 0, 0, 12), LayoutOptions.Start, LayoutOptions.End);
            btOk.Clicked += btOk_Clicked;
            btCancel = KartenButton("Cancel.png", new Thickness(64, 0, 0, 12), LayoutOptions.Start, LayoutOptions.End);
            btCancel.Clicked += btCancel_Clicked;
            btBack = KartenButton("Back.png", new Thickness(116, 0, 0, 12), LayoutOptions.Start, LayoutOptions.End);
            btBack.Clicked += btBack_Clicked;
            btTrack = KartenButton("Track.png", new Thickness(168, 0, 0, 12), LayoutOptions.Start, LayoutOptions.End);
            btTrack.Clicked += btTrack_Clicked;
            btDelete = KartenButton("Delete.png", new Thickness(220, 0, 0, 12), LayoutOptions.Start, LayoutOptions.End);
            btDelete.Clicked += btDelete_Clicked;
            btText = KartenButton("Text.png", new Thickness(272, 0, 0, 12), LayoutOptions.Start, LayoutOptions.End);
            btText.Clicked += btText_Clicked;
            #endregion

            // Kartenbereich
            grid = new Grid();
            Grid.SetRow(grid, 0);
            foreach (View v in new View[]
            {
                customMapView, lbHelp, btZentrieren, btLegend, gridLegend,
                btMessen, btMessenStrecke, btMessenFlaeche, btMessenSuche,
                btMapEdit, lbInfo1, lbInfo2,
                btMapEditPunkt, btMapEditPunktText, btMapEditLinie, btMapEditLinieText,
                btMapEditPolygon, btMapEditPolygonText, btMapEditText,
                btMapEditBild, btMapEditBildText, btMapEditSymbol, btMapEditSymbolText,
                btOk, btCancel, btBack, btTrack, btDelete, btText
            })
            {
                grid.Children.Add(v);
            }

            // Statuszeile
            viewStatus = new ContentView();
            Grid.SetRow(viewStatus, 1);

            // Seite
            Grid gridPage = new Grid
            {
                Padding = new Thickness(-1),
                ColumnSpacing = -1,
                RowSpacing = -1
            };
            gridPage.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            gridPage.RowDefinitions.Add(new RowDefinition { Height = 25 });
            gridPage.Children.Add(grid);
            gridPage.Children.Add(viewStatus);

            Content = gridPage;
        }

        // Bildknopf auf der Karte
        static ImageButton KartenButton(string source, Thickness margin, LayoutOptions horizontal, LayoutOptions vertical)
        {
            // Fixed 38×38 square. Margins step by 43 vertically (55, 98, 141…) and 52 horizontally
            // (12, 64, 116…).
            return new ImageButton
            {
                Source = ImageSource.FromFile(source),
                Aspect = Aspect.AspectFill,
                Margin = margin,
                Padding = new Thickness(5),
                HeightRequest = 38,
                WidthRequest = 38,
                HorizontalOptions = horizontal,
                VerticalOptions = vertical
            };
        }

        // Textknopf im Auswahlmenü
        static MyButton MenuButton(string text, Thickness margin)
        {
            // 150 wide from left 116, so it ends at 266, and the matching Text.png buttons at 269
            // sit just to its right.
            return new MyButton
            {
                Text = text,
                Margin = margin,
                Padding = new Thickness(5),
                HeightRequest = 38,
                WidthRequest = 150,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start,
                TextAlignment = TextAlignment.Start,
                BackgroundColor = Color.Gray,
                TextColor = Color.Black
            };
        }

        // Hinweiszeile
        static Label InfoLabel(Thickness margin)
        {
            return new Label
            {
                Margin = margin,
                Padding = new Thickness(0),
                HeightRequest = 19,
                WidthRequest = 150,
                TextColor = Color.Black,
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start
            };
        }

        // Blättern in der Legende
        static Button LegendenButton(string text)
        {
            // 50×250 matches a legend side column and the middle row.
            return new Button
            {
                Text = text,
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Button)),
                BackgroundColor = Color.White,
                WidthRequest = 50,
                HeightRequest = 250
            };
        }
        #endregion
    }
}
