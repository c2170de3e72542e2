/*
 * Handles the main page's side-menu buttons for place search, drawing and measuring on the shared
 * App.customMap, and for building an offline tile cache. Most drawing handlers call InitButtons,
 * set the static CustomMap.state to an insert mode, fill the map's pending-feature fields
 * (textPin, fotoPin, symbolPin, tooltipPin, polygon_actual or polyline_actual) and then call
 * RefreshButtons. The feature itself is placed later, from a map tap or from btTrack_Clicked.
 * InputBox and ShowCacheProgress push modal pages and return their outcome through a
 * TaskCompletionSource. The cache command runs DownloadTiles while ShowCacheProgress polls the
 * shared cancel, count and proc fields once a second.
 */
using SlideOverKit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Mobile;
using Plugin.Media;
using Plugin.Media.Abstractions;

namespace GISApp
{
    public partial class MainPage : ContentPage, IMenuContainerPage
    {
        /// <summary>
        /// Asks for a place name, geocodes it and centres the map on the first match with a 1 km
        /// radius. A cancelled prompt yields null, so cancel and an empty entry both do nothing. No
        /// match and any exception from the geocoder end in the same not-found alert.
        /// </summary>
        private async void btMessenSuche_Clicked(object sender, EventArgs e)
        {
            InitButtons();

            string result = await DisplayPromptAsync("Ortssuche", null, "Ok", "Abbrechen", null, -1, null, "");

            if (!string.IsNullOrEmpty(result))
            {
                try
                {
                    var approximateLocations = await new Xamarin.Forms.Maps.Geocoder().GetPositionsForAddressAsync(result);

                    // Only the first returned position is used; any further candidates are
                    // ignored.
                    if (approximateLocations.Count() > 0)
                    {
                        App.customMap.MoveToRegion(Xamarin.Forms.Maps.MapSpan.FromCenterAndRadius(
                            new Xamarin.Forms.Maps.Position(approximateLocations.First().Latitude, approximateLocations.First().Longitude),
                                                            Xamarin.Forms.Maps.Distance.FromKilometers(1)));
                    }
                    else
                        await DisplayAlert("Ortssuche", "Adresse konnte nicht gefunden werden.", "OK");
                }
                catch
                {
                    await DisplayAlert("Ortssuche", "Adresse konnte nicht gefunden werden.", "OK");
                }
            }
        }

        #region MapEdit
        /// <summary>
        /// Toggles the drawing submenu, and only while the map is in the neutral state, so it
        /// cannot be opened during a pending insert. The visibility of btMapEditPunkt stands for
        /// the whole submenu: hidden means open it, shown means fall back to InitButtons.
        /// </summary>
        private void btMapEdit_Clicked(object sender, EventArgs e)
        {
            if (CustomMap.state != CustomMap.State.STATE_NEUTRAL)
                return;

            if (btMapEditPunkt.IsVisible == false)
            {
                InitButtons();

                // Highlights the menu button in semi-transparent grey (alpha 200 of 255) and shows
                // the eleven point, line, area, text, image and symbol buttons, including their
                // text variants.
                btMapEdit.BackgroundColor = Color.FromRgba(192, 192, 192, 200);
                btMapEditPunkt.IsVisible = true;
                btMapEditPunktText.IsVisible = true;
                btMapEditLinie.IsVisible = true;
                btMapEditLinieText.IsVisible = true;
                btMapEditPolygon.IsVisible = true;
                btMapEditPolygonText.IsVisible = true;
                btMapEditText.IsVisible = true;
                btMapEditBild.IsVisible = true;
                btMapEditBildText.IsVisible = true;
                btMapEditSymbol.IsVisible = true;
                btMapEditSymbolText.IsVisible = true;
            }
            else
                InitButtons();
        }

        /// <summary>
        /// Arms a plain pin insert. All four pin fields are cleared so that a text, photo or symbol
        /// left from an earlier choice is not carried into the new pin.
        /// </summary>
        private void btMapEditPunkt_Clicked(object sender, EventArgs e)
        {
            InitButtons();
            CustomMap.state = CustomMap.State.STATE_INSERTPIN;
            App.customMap.textPin = null;
            App.customMap.fotoPin = null;
            App.customMap.symbolPin = null;
            App.customMap.tooltipPin = null;
            RefreshButtons();
        }

        /// <summary>
        /// Same as btMapEditPunkt_Clicked, but first asks for a description and a tooltip. If the
        /// dialog is cancelled, InputBox returns null and nothing changes. result[0] becomes the
        /// pin text and result[1] its tooltip.
        /// </summary>
        private async void btMapEditPunktText_Clicked(object sender, EventArgs e)
        {
            InitButtons();
            string[] result = await InputBox(Navigation, "Neuer Punkt", "", "");
            if(result!=null)
            {
                CustomMap.state = CustomMap.State.STATE_INSERTPIN;
                App.customMap.textPin = result[0];
                App.customMap.fotoPin = null;
                App.customMap.symbolPin = null;
                App.customMap.tooltipPin = result[1];
                RefreshButtons();
                App.customMap.DoRefreshMap();
            }
        }

        /// <summary>
        /// Starts a new area. polygon_actual gets the page's iType and strGuid and no description
        /// or tooltip. Messen is set false, unlike in btMessenFlaeche_Clicked, which builds the
        /// same object for measuring.
        /// </summary>
        private void btMapEditPolygon_Clicked(object sender, EventArgs e)
        {
            InitButtons();
            App.customMap.polygon_actual = new CustomMap.clsPolygon();
            App.customMap.polygon_actual.type = iType;
            App.customMap.polygon_actual.massn_guid = strGuid;
            App.customMap.polygon_actual.beschreibung = null;
            App.customMap.polygon_actual.tooltip = null;
            App.customMap.Messen = false;
            CustomMap.state = CustomMap.State.STATE_INSERTPOLYGON;
            RefreshButtons();
        }

        /// <summary>
        /// Text variant of btMapEditPolygon_Clicked. The polygon is only created after the dialog
        /// is confirmed, so a cancel leaves any earlier polygon_actual and the state untouched.
        /// </summary>
        private async void btMapEditPolygonText_Clicked(object sender, EventArgs e)
        {
            InitButtons();
            string[] result = await InputBox(Navigation, "Neue Fläche", "", "");

            if (result != null)
            {
                App.customMap.polygon_actual = new CustomMap.clsPolygon();
                App.customMap.polygon_actual.type = iType;
                App.customMap.polygon_actual.massn_guid = strGuid;
                App.customMap.polygon_actual.beschreibung = result[0];
                App.customMap.polygon_actual.tooltip = result[1];
                App.customMap.Messen = false;
                CustomMap.state = CustomMap.State.STATE_INSERTPOLYGON;
                RefreshButtons();
                App.customMap.DoRefreshMap();
            }
        }

        /// <summary>
        /// Line counterpart of btMapEditPolygon_Clicked: it fills polyline_actual and switches to
        /// STATE_INSERTPOLYLINE.
        /// </summary>
        private void btMapEditLinie_Clicked(object sender, EventArgs e)
        {
            InitButtons();
            App.customMap.polyline_actual = new CustomMap.clsPolyline();
            App.customMap.polyline_actual.type = iType;
            App.customMap.polyline_actual.massn_guid = strGuid;
            App.customMap.polyline_actual.beschreibung = null;
            App.customMap.polyline_actual.tooltip = null;
            App.customMap.Messen = false;
            CustomMap.state = CustomMap.State.STATE_INSERTPOLYLINE;
            RefreshButtons();
        }

        /// <summary>
        /// Text variant of btMapEditLinie_Clicked; a cancelled dialog leaves polyline_actual and
        /// the state as they were.
        /// </summary>
        private async void btMapEditLinieText_Clicked(object sender, EventArgs e)
        {
            InitButtons();
            string[] result = await InputBox(Navigation, "Neue Linie", "", "");
            if (result != null)
            {
                App.customMap.polyline_actual = new CustomMap.clsPolyline();
                App.customMap.polyline_actual.type = iType;
                App.customMap.polyline_actual.massn_guid = strGuid;
                App.customMap.polyline_actual.beschreibung = result[0];
                App.customMap.polyline_actual.tooltip = result[1];
                App.customMap.Messen = false;
                CustomMap.state = CustomMap.State.STATE_INSERTPOLYLINE;
                RefreshButtons();
                App.customMap.DoRefreshMap();
            }
        }

        /// <summary>
        /// Asks for a text label. The pin fields are overwritten and the map refreshed after any
        /// confirmed dialog. STATE_INSERTTEXT is entered only when the description is neither null
        /// nor empty; otherwise CustomMap.state is not changed here.
        /// </summary>
        private async void btMapEditText_Clicked(object sender, EventArgs e)
        {
            InitButtons();
            string[] result = await InputBox(Navigation, "Neuer Text", "", "");
            { 
                if (result != null)
                {
                    App.customMap.textPin = result[0];
                    App.customMap.fotoPin = null;
                    App.customMap.symbolPin = null;
                    App.customMap.tooltipPin = result[1];
                    if (App.customMap.textPin != null && App.customMap.textPin != "")
                    {
                        CustomMap.state = CustomMap.State.STATE_INSERTTEXT;
                        RefreshButtons();
                    }
                    App.customMap.DoRefreshMap();
                }
            }
        }

        /// <summary>
        /// Arms a photo pin. ConfirmAsync returns true for the "Galerie" button, which picks an
        /// existing photo; "Kamera" takes a new one at PhotoSize.Small. If the user backs out, the
        /// media call yields null and nothing is armed.
        /// </summary>
        private async void btMapEditBild_Clicked(object sender, EventArgs e)
        {
            InitButtons();
            MediaFile file;

            if (await Acr.UserDialogs.UserDialogs.Instance.ConfirmAsync("Aus Galerie oder mit Kamera?", "Foto", "Galerie", "Kamera"))
                file = await CrossMedia.Current.PickPhotoAsync();
            else
                file = await CrossMedia.Current.TakePhotoAsync(new Plugin.Media.Abstractions.StoreCameraMediaOptions
                {
                    PhotoSize = PhotoSize.Small
                });

            if (file != null)
            {
                // The pin keeps the file path of the photo, not the image data.
                App.customMap.fotoPin = file.Path;
                App.customMap.textPin = null;
                App.customMap.symbolPin = null;
                App.customMap.tooltipPin = null;
                CustomMap.state = CustomMap.State.STATE_INSERTPIN;
                RefreshButtons();
            }
        }

        /// <summary>
        /// Asks for the description and tooltip first, then for the photo. DoRefreshMap runs after
        /// any confirmed dialog, even when no photo was chosen; in that case the pin fields and the
        /// state stay unchanged.
        /// </summary>
        private async void btMapEditBildText_Clicked(object sender, EventArgs e)
        {
            InitButtons();

            string[] ret = await InputBox(Navigation, "Neues Bild", "", "");
            if (ret != null)
            {
                MediaFile file;

                if (await Acr.UserDialogs.UserDialogs.Instance.ConfirmAsync("Aus Galerie oder mit Kamera?", "Foto", "Galerie", "Kamera"))
                    file = await CrossMedia.Current.PickPhotoAsync();
                else
                    file = await CrossMedia.Current.TakePhotoAsync(new Plugin.Media.Abstractions.StoreCameraMediaOptions
                    {
                        PhotoSize = PhotoSize.Small
                    });

                if (file != null)
                {
                    App.customMap.fotoPin = file.Path;
                    App.customMap.textPin = ret[0];
                    App.customMap.symbolPin = null;
                    App.customMap.tooltipPin = ret[1];
                    CustomMap.state = CustomMap.State.STATE_INSERTPIN;
                    RefreshButtons();
                }

                App.customMap.DoRefreshMap();
            }
        }

        /// <summary>
        /// Opens the symbol picker with no description or tooltip. btMapEditSymbolText_Clicked
        /// instead passes the entered values on to SymbolsPage.
        /// </summary>
        private async void btMapEditSymbol_Clicked(object sender, EventArgs e)
        {
            InitButtons();
            await Navigation.PushModalAsync(new SymbolsPage(null, null), true);
        }
        private async void btMapEditSymbolText_Clicked(object sender, EventArgs e)
        {
            InitButtons();

            string[] input = await InputBox(Navigation, "Neues Symbol", "", "");
            if (input != null)
            {
                await Navigation.PushModalAsync(new SymbolsPage(input[0], input[1]), true);
            }
        }
        /// <summary>
        /// Public entry that arms a symbol pin from outside the menu handlers: name goes to
        /// symbolPin and any photo is cleared. The slide menu is hidden first, but only when a
        /// HideMenuAction has been set, since it can be null.
        /// </summary>
        public void AddSymbol(string name, string beschreibung, string tooltip)
        {
            if (HideMenuAction != null)
                HideMenuAction();

            App.customMap.textPin = beschreibung;
            App.customMap.fotoPin = null;
            App.customMap.symbolPin = name;
            App.customMap.tooltipPin = tooltip;
            CustomMap.state = CustomMap.State.STATE_INSERTPIN;
            RefreshButtons();
        }

        /// <summary>
        /// Starts a distance measurement with a fresh polyline tagged with iType and strGuid and
        /// Messen set true. No description or tooltip is set here.
        /// </summary>
        private void btMessenStrecke_Clicked(object sender, EventArgs e)
        {
            InitButtons();
            App.customMap.polyline_actual = new CustomMap.clsPolyline();
            App.customMap.polyline_actual.type = iType;
            App.customMap.polyline_actual.massn_guid = strGuid;
            App.customMap.Messen = true;
            CustomMap.state = CustomMap.State.STATE_INSERTPOLYLINE;
            RefreshButtons();
        }

        /// <summary>
        /// Area counterpart of btMessenStrecke_Clicked: a fresh polygon with Messen set true and
        /// STATE_INSERTPOLYGON.
        /// </summary>
        private void btMessenFlaeche_Clicked(object sender, EventArgs e)
        {
            InitButtons();
            App.customMap.polygon_actual = new CustomMap.clsPolygon();
            App.customMap.polygon_actual.type = iType;
            App.customMap.polygon_actual.massn_guid = strGuid;
            App.customMap.Messen = true;
            CustomMap.state = CustomMap.State.STATE_INSERTPOLYGON;
            RefreshButtons();
        }

        /// <summary>
        /// Uses the device position in place of a map tap, but only in one of the four insert
        /// states; in any other state the button does nothing. If App.GetPosition yields null,
        /// nothing happens either.
        /// </summary>
        private async void btTrack_Clicked(object sender, EventArgs e)
        {
            if (CustomMap.state == CustomMap.State.STATE_INSERTPIN ||
                CustomMap.state == CustomMap.State.STATE_INSERTPOLYLINE || CustomMap.state == CustomMap.State.STATE_INSERTPOLYGON || CustomMap.state == CustomMap.State.STATE_INSERTTEXT)
            {
                Location location = await App.GetPosition();
                if (location != null)
                {
                    // DoMapClick takes no arguments, so the position has to be stored on the map
                    // before it is called.
                    App.customMap.actual_position = new Xamarin.Forms.Maps.Position(location.Latitude, location.Longitude);
                    App.customMap.DoMapClick();
                }
            }
        }
        /// <summary>
        /// Shows a modal form with a title, a one-line description entry and a multi-line tooltip
        /// editor, prefilled with the given values. The returned task completes with {description,
        /// tooltip} after Ok, or with null after Abbrechen. In both cases it completes only once
        /// the modal page has been popped.
        /// </summary>
        public static Task<string[]> InputBox(INavigation navigation, string title, string initBeschreibung, string initTooltip)
        {
            TaskCompletionSource<string[]> tcs = new TaskCompletionSource<string[]>();

            // create the UI
            var lbl1 = new Label { Text = title, HorizontalOptions = LayoutOptions.Start, FontSize = 22, FontAttributes = FontAttributes.Bold, TextColor = Color.Black };

            var lblBeschreibung = new Label { Text = "Beschreibung:", HorizontalOptions = LayoutOptions.Start, FontSize = 15, TextColor = Color.Black };
            var txtBeschreibung = new Entry { Text = initBeschreibung };

            var lblTooltip = new Label { Text = "Tooltip:", HorizontalOptions = LayoutOptions.Start, FontSize = 15, TextColor = Color.Black };
            var txtTooltip = new Editor { Text = initTooltip, HeightRequest = 100 ,WidthRequest = 500};

            var btnOk = new MyButton
            {
                Text = "Ok",
                WidthRequest = 50,
                BackgroundColor = Color.White,
                TextColor = Color.Red
            };
            // A second tap while the page is closing does nothing.
            bool geschlossen = false;
            btnOk.Clicked += async (s, e) =>
            {
                // geschlossen is shared by both handlers, so only the first tapped button
                // completes the task; SetResult would throw if it were called a second time.
                if (geschlossen)
                    return;
                geschlossen = true;
                string[] result = new string[2];
                result[0] = txtBeschreibung.Text;
                result[1] = txtTooltip.Text;
                // The result is set only after PopModalAsync has finished, so code awaiting
                // InputBox resumes with the form already closed.
                await navigation.PopModalAsync();
                tcs.SetResult(result);
            };
            var btnCancel = new MyButton
            {
                Text = "Abbrechen",
                WidthRequest = 100,
                BackgroundColor = Color.White,
                TextColor = Color.Red
            };
            btnCancel.Clicked += async (s, e) =>
            {
                if (geschlossen)
                    return;
                geschlossen = true;
                await navigation.PopModalAsync();
                tcs.SetResult(null);
            };
            var buttonLayout = new StackLayout
            {
                HorizontalOptions = LayoutOptions.End,
                Orientation = StackOrientation.Horizontal,
                Children = { btnCancel, btnOk }
            };
            var layout = new StackLayout
            {
                Padding = new Thickness(0, 5, 0, 0),
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Orientation = StackOrientation.Vertical,
                BackgroundColor = Color.White,
                Children = {
                    lbl1,
                    lblBeschreibung,txtBeschreibung,
                    lblTooltip, txtTooltip,
                    buttonLayout
                }
            };
            var contentPage = new ContentPage { Content = layout };
            // The push is not awaited, so focus is requested while the page is still being shown,
            // and the pending task is returned at once.
            navigation.PushModalAsync(contentPage);
            txtBeschreibung.Focus();
            // return the task
            return tcs.Task;
        }
        #endregion
        #region Maps
        /// <summary>
        /// Builds a new Command on every get. It refuses to run when no tile template is set, where
        /// the alert says a cache cannot be made from Google Maps, or when the visible radius
        /// exceeds 15 km: 20 km is rejected, 12 km is allowed.
        /// </summary>
        private Command cmdMapCache
        {
            get
            {
                return new Command(async () =>
                {
                    if (App.customMap != null)
                    {
                        if (App.customMap.BasemapTileTemplate == null)
                        {
                            Acr.UserDialogs.UserDialogs.Instance.Alert("Karten-Cache kann nicht von Google Maps erstellt werden!");
                        }
                        else
                        {
                            if (App.customMap.VisibleRegion.Radius.Kilometers > 15)
                            {
                                Acr.UserDialogs.UserDialogs.Instance.Alert("Der Kartenbereich ist zu groß, zoomen Sie zuerst heran.");
                            }
                            else
                            {
                                // DisplayPromptAsync yields null on cancel, so both a cancel and
                                // an empty name end the command here.
                                string result = await DisplayPromptAsync("Bezeichnung des Karten-Caches", "Die angezeigte Karte mit den eingeblendeten Layern wird als lokaler Karten-Cache gespeichert.\n\nBezeichnung des Karten-Caches:", "Ok", "Abbrechen", null, -1, null, "");

                                if (!string.IsNullOrEmpty(result))
                                {
                                    cachename = result;

                                    // The cache is stored as <name>.db3 in the Cache folder. An
                                    // existing file is deleted only after the user agrees;
                                    // otherwise the command stops.
                                    if (DependencyService.Get<IInterfaceMethods>().FileExists("Cache", cachename + ".db3"))
                                    {
                                        if (await Acr.UserDialogs.UserDialogs.Instance.ConfirmAsync("Der Cache mit dem Namen \"" + cachename + "\" existiert bereits. Wollen Sie den Karten Cache überschreiben?", null, "Ok", "Abbrechen") == true)
                                        {
                                            DependencyService.Get<IInterfaceMethods>().FileDelete("Cache", cachename + ".db3");
                                        }
                                        else
                                        {
                                            return;
                                        }
                                    }

                                    // Reset before the progress page opens, because that page's
                                    // timer closes the page as soon as cancel is true. A value
                                    // left over from an earlier run would close the new page at
                                    // once.
                                    cancel = false;
                                    // The timer callback returns false, so this body runs once; it
                                    // only hops onto the main thread to start the download
                                    // after the progress page has been pushed below.
                                    Device.StartTimer(TimeSpan.FromMilliseconds(100), () =>
                                    {
                                        Device.BeginInvokeOnMainThread(async () =>
                                        {
                                            // DownloadTiles advances the shared count and proc
                                            // fields that the progress timer in ShowCacheProgress
                                            // reads; it ends when all tiles are stored, on cancel or
                                            // on a failed download, and leaves cancel set.
                                            await DownloadTiles();

                                            // Success is judged only by proc having reached count;
                                            // a run left by cancel or after an error leaves them
                                            // unequal and skips switching to the local map.
                                            if (proc == count)
                                            {
                                                Acr.UserDialogs.UserDialogs.Instance.Alert("Der Karten-Cache wurde mit " + count + " Karten angelegt.");

                                                // The name is stored without ".db3", as the layer
                                                // menu's cache picker lists it; the menu's switch
                                                // then saves "UseMapCache" and turns the cache on.
                                                Application.Current.Properties["MapCacheName"] = cachename;
                                                ((LayersView)SlideMenu).switchCacheVerwenden.IsToggled = true;
                                            }

                                            // Abbruch?
                                            if (App.mainPage.Navigation.ModalStack.Count > 0)
                                                await App.mainPage.Navigation.PopModalAsync();
                                        });

                                        return false;
                                    });

                                    // Pushes the progress page and waits until it closes, through
                                    // its cancel button or when the download ends.
                                    await ShowCacheProgress(App.mainPage.Navigation, Title, cachename);
                                }
                            }
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Pushes a progress page for the cache download and returns a task that ends when the page
        /// closes. Because this method is static, the cancel, count and proc fields it reads are
        /// static too, and DownloadTiles and cmdMapCache share them.
        /// </summary>
        public static Task<List<string>> ShowCacheProgress(INavigation navigation, string title, string cachename)
        {
            TaskCompletionSource<List<string>> tcs = new TaskCompletionSource<List<string>>();

            // create the UI
            var lbl1 = new Label { Text = title, HorizontalOptions = LayoutOptions.Start, FontAttributes = FontAttributes.Bold, FontSize = 20 };
            var lbl2 = new Label { Text = "Die angezeigte Karte mit den eingeblendeten Layern wird als lokaler Karten-Cache gespeichert.", HorizontalOptions = LayoutOptions.Start, FontAttributes = FontAttributes.None, FontSize = 16 };
            var lbl4 = new Label { Text = "Bezeichnung des Karten-Caches: " + cachename, HorizontalOptions = LayoutOptions.Start, FontAttributes = FontAttributes.Bold, FontSize = 16 };

            var lblProgressCount = new Label { HorizontalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.Start, FontAttributes = FontAttributes.Bold, FontSize=16 };
            var progressBar = new ProgressBar()
            {
                Progress = 0,
                ScaleY = 5,
                ProgressColor = Color.FromRgb(255, 128, 0)
            };
            // Polls once a second on the main thread until cancel is seen. That check runs outside
            // the main-thread block, so the tick that stops the timer still queues the close step.
            Device.StartTimer(TimeSpan.FromMilliseconds(1000), () =>
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // Closes this page when the download loop or another caller sets cancel, as
                    // well as after the cancel button, and ends the task.
                    if (cancel == true)
                    {
                        if (navigation.ModalStack.Count > 0)
                            await navigation.PopModalAsync();
                        // Completes with an empty list when cancel was set somewhere other than
                        // the button. TrySetResult does nothing if the button has already
                        // completed the task.
                        tcs.TrySetResult(new List<string>());
                    }

                    // A count of 0 means no tile total is known yet, so the update is skipped,
                    // which also avoids a division by zero. Example: proc 150 and count 600 show
                    // "150/600" and a bar at 0.25.
                    if (count > 0)
                    {
                        lblProgressCount.Text = proc.ToString() + "/" + count.ToString();
                        progressBar.Progress = (double)proc / count;
                    }
                });
                if (cancel == true)
                    return false;
                return true;
            });

            var btnCancel = new Button
            {
                Text = "Abbrechen",
                WidthRequest = 180,
                HorizontalOptions = LayoutOptions.Center,

                BackgroundColor = Color.FromRgb(0.8, 0.8, 0.8),
                FontSize = 16
            };
            // Asks for confirmation before cancelling. On yes, the page is popped, cancel is set
            // for the download loop and the polling timer, and the task gets a list holding the
            // button's text. TrySetResult is used because the timer may also complete the task
            // once it sees cancel.
            btnCancel.Clicked += async (s, e) =>
            {
                if (await Acr.UserDialogs.UserDialogs.Instance.ConfirmAsync("Abbrechen?", null, "Ok", "Abbrechen") == true)
                {
                    List<string> result = new List<string>();
                    result.Add(((Button)s).Text);
                    if (navigation.ModalStack.Count > 0)
                        await navigation.PopModalAsync();

                    cancel = true;
                    tcs.TrySetResult(result);
                }
            };
            var platzhalter1 = new BoxView { HeightRequest = 20 };

            var platzhalter2 = new BoxView { HeightRequest = 20 };
            var platzhalter3 = new BoxView { HeightRequest = 50 }; // Platzhalter unten
            var layout = new StackLayout
            {
                Padding = new Thickness(10, 40, 10, 0),
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Orientation = StackOrientation.Vertical,
                Children = {
                    lbl1,platzhalter1,
                    lbl2,
                    lbl4,
                    platzhalter2,
                    lblProgressCount,
                    progressBar,
                    platzhalter3,
                    btnCancel
                }
            };
            var contentPage = new ContentPage { Content = layout };
            // Not awaited, as in InputBox, so the caller receives the task while the page is still
            // being pushed.
            navigation.PushModalAsync(contentPage);

            // return the task
            return tcs.Task;
        }
        #endregion
    }
}
