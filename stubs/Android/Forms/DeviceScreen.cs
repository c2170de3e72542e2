// Stand-in for the phone's touchscreen (Android + Xamarin.Forms' Android platform): starts the app, taps, types, picks, answers dialogs, presses back and touches the map; used by the launcher and the tests.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Xamarin.Forms.Maps;
using Xamarin.Forms.Maps.Android;

namespace Xamarin.Forms.Platform.Android
{
    public static class DeviceScreen
    {
        public static List<Page> Pages { get; } = new List<Page>();
        public static List<string> Dialogs { get; } = new List<string>();
        public static List<Exception> Errors { get; } = new List<Exception>();

        // Starts the app like the phone does: the MainLauncher activity of the assembly is made and
        // gets OnCreate on the main thread. Answers queued before stay queued.
        public static global::Android.App.Activity Start(Assembly app)
        {
            Type typ = app.GetTypes().First(t => t.GetCustomAttribute<global::Android.App.ActivityAttribute>()?.MainLauncher == true);
            Hauptthread.Neustart();
            var aktivitaet = Invoke(() =>
            {
                Geraet.App = null;
                Geraet.Gezeigt.Clear();
                Geraet.Renderer.Clear();
                Dialoge.Offen.Clear();
                Pages.Clear();
                Dialogs.Clear();
                Errors.Clear();
                var a = (global::Android.App.Activity)Activator.CreateInstance(typ);
                ((Action<global::Android.OS.Bundle>)typ.GetMethod("OnCreate", BindingFlags.Instance | BindingFlags.NonPublic).CreateDelegate(typeof(Action<global::Android.OS.Bundle>), a))(null);
                return a;
            });
            Idle();
            return aktivitaet;
        }

        // The user leaves the app: Android sends it to sleep (OnSleep, properties saved).
        public static void Stop() => Invoke(() => Geraet.App?.SendSleep());

        public static void Invoke(Action aktion) => Invoke<object>(() => { aktion(); return null; });

        public static T Invoke<T>(Func<T> funktion)
        {
            if (Hauptthread.IstHauptthread)
                return funktion();
            T ergebnis = default;
            ExceptionDispatchInfo fehler = null;
            using (var fertig = new ManualResetEventSlim())
            {
                Hauptthread.Post(() =>
                {
                    try { ergebnis = funktion(); }
                    catch (Exception e) { fehler = ExceptionDispatchInfo.Capture(e); }
                    finally { fertig.Set(); }
                });
                fertig.Wait();
            }
            fehler?.Throw();
            return ergebnis;
        }

        // Waits until the main thread has nothing queued and no async handler is still running
        // (one waiting for an open dialog or a modal page's input counts as done).
        public static void Idle(double seconds = 30)
        {
            DateTime ende = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                bool modal = Invoke(() => { Geraet.Abgleich(); return Geraet.App?.MainPage?.Navigation.ModalStack.Count > 0; });
                if (Hauptthread.Ausstehend == 0 && (Hauptthread.Laufend <= 0 || DialogOpen || modal) || DateTime.Now > ende)
                    return;
                Thread.Sleep(20);
            }
        }

        public static bool WaitFor(Func<bool> condition, double seconds = 30)
        {
            DateTime ende = DateTime.Now.AddSeconds(seconds);
            while (!Invoke(condition))
            {
                if (DateTime.Now > ende)
                    return false;
                Thread.Sleep(50);
            }
            Idle();
            return true;
        }

        // The page the user looks at: a modal page, else the flyout's detail, its navigation top, its tab.
        public static Page CurrentPage => Invoke(() => Geraet.Gezeigt.LastOrDefault(Blatt));

        public static bool DialogOpen => Dialoge.Offen.Count > 0;

        // Answers the oldest open dialog, or is queued for the next one: true/false or "ok"/"cancel"
        // or the accept text for an alert, a button text for an action sheet, a text (null = cancel) for a prompt.
        public static void Answer(object answer)
        {
            Invoke(() =>
            {
                if (Dialoge.Offen.Count > 0)
                    Dialoge.Offen.Dequeue()(answer);
                else
                    Dialoge.Antworten.Enqueue(answer);
            });
            Idle();
        }

        // Taps what shows the name (x:Name or the page's field), AutomationId, text or icon file;
        // within names a row or cell to look in (e.g. a list row's swipe items).
        public static void Tap(string nameOrText, string within = null)
        {
            Invoke(() =>
            {
                Element[] pfad = Suchen(nameOrText, within);
                for (int i = pfad.Length - 1; i >= 0; i--)
                    if (Antippen(pfad[i], i > 0 ? pfad[i - 1] : null))
                        return;
                throw new InvalidOperationException($"'{nameOrText}' kann nicht angetippt werden");
            });
            Idle();
        }

        static bool Antippen(Element element, Element eltern)
        {
            if (element is View ansicht && ansicht.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is TapGestureRecognizer geste)
                geste.SendTapped(ansicht);
            else if (element is Button button)
                button.SendClicked();
            else if (element is ImageButton imageButton)
                imageButton.SendClicked();
            else if (element is SwipeItem swipeItem)
                swipeItem.OnInvoked();
            else if (element is MenuItem menuItem)
                ((IMenuItemController)menuItem).Activate();
            else if (element is Switch schalter)
                schalter.IsToggled = !schalter.IsToggled;
            else if (element is CheckBox checkBox)
                checkBox.IsChecked = !checkBox.IsChecked;
            else if (element is SwitchCell switchCell)
                switchCell.On = !switchCell.On;
            else if (element is Cell zeile && eltern is ListView liste)
                liste.NotifyRowTapped(((ITemplatedItemsView<Cell>)liste).TemplatedItems.IndexOf(zeile), zeile);
            else if (element is Cell zelle && eltern is TableView tabelle)
                ((ITableViewController)tabelle).Model.RowSelected(zelle);
            else if (element is InputView || element is Picker || element is DatePicker)
            {
                ((IElementController)element).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, false);
                ((IElementController)element).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, true);
            }
            else
                return false;
            return true;
        }

        // Types the text into an entry, editor or search bar (then Completed), or sets a date picker's date;
        // a field without a name is found by the label above it.
        public static void Enter(string name, string text)
        {
            Invoke(() =>
            {
                switch (Eingabefeld(name))
                {
                    case DatePicker datum: datum.Date = DateTime.Parse(text, CultureInfo.GetCultureInfo("de-DE")); break;
                    case Entry eingabe: eingabe.Text = text; ((IEntryController)eingabe).SendCompleted(); break;
                    case InputView eingabe: eingabe.Text = text; break;
                    case EntryCell zelle: zelle.Text = text; zelle.SendCompleted(); break;
                    default: throw new InvalidOperationException($"In '{name}' kann nichts eingegeben werden");
                }
            });
            Idle();
        }

        static Element Eingabefeld(string name)
        {
            Func<Element, bool> art = e => e is InputView || e is DatePicker || e is EntryCell;
            try { return Suchen(name, null, art).Last(); }
            catch (InvalidOperationException)
            {
                List<Element> alle = Alle().Select(p => p.Last()).ToList();
                int beschriftung = alle.FindIndex(e => e is Label l && l.Text == name);
                if (beschriftung < 0)
                    throw;
                return alle.Skip(beschriftung).First(art);
            }
        }

        public static void Pick(string name, string itemText)
        {
            Invoke(() =>
            {
                var picker = (Picker)Suchen(name, null, e => e is Picker).Last();
                int index = picker.Items.IndexOf(itemText);
                if (index < 0)
                    throw new InvalidOperationException($"'{itemText}' steht nicht in '{name}'");
                picker.SelectedIndex = index;
            });
            Idle();
        }

        // The back key: the top modal page, else the root page handles it (pop, close the flyout ...).
        public static void Back()
        {
            Invoke(() =>
            {
                INavigation navigation = Geraet.App.MainPage.Navigation;
                if (navigation.ModalStack.Count > 0)
                {
                    if (!navigation.ModalStack.Last().SendBackButtonPressed())
                        navigation.PopModalAsync();
                }
                else if (!Geraet.App.MainPage.SendBackButtonPressed())
                    Console.WriteLine("[Back] App im Hintergrund");
            });
            Idle();
        }

        public static void OpenMenu()
        {
            Invoke(() => ((FlyoutPage)Geraet.App.MainPage).IsPresented = true);
            Idle();
        }

        public static GoogleMap Map => MapRenderer.Aktuell;

        public static void MapTap(double latitude, double longitude)
        {
            Invoke(() => Map.RaiseMapClick(new LatLng(latitude, longitude)));
            Idle();
        }

        // Pans and pinches the map until it shows the circle around the point.
        public static void MapZoom(double latitude, double longitude, double radiusKilometers)
        {
            MapSpan span = MapSpan.FromCenterAndRadius(new Position(latitude, longitude), Distance.FromKilometers(radiusKilometers));
            Invoke(() => Map.MoveCamera(CameraUpdateFactory.NewLatLngBounds(new LatLngBounds(
                new LatLng(latitude - span.LatitudeDegrees / 2, longitude - span.LongitudeDegrees / 2),
                new LatLng(latitude + span.LatitudeDegrees / 2, longitude + span.LongitudeDegrees / 2)), 0)));
            Idle();
        }

        public static void MapLongPress(double latitude, double longitude)
        {
            Invoke(() => Map.RaiseMapLongClick(new LatLng(latitude, longitude)));
            Idle();
        }

        // Presses on the draggable marker at the first point, drags it to the second and lets go.
        public static void MapDrag(double latitude, double longitude, double toLatitude, double toLongitude)
        {
            Invoke(() => Map.RaiseDrag(new LatLng(latitude, longitude), new LatLng(toLatitude, toLongitude)));
            Idle();
        }

        public static Element Find(string nameOrText) => Invoke(() => Suchen(nameOrText).Last());

        // What the screen shows: each visible element with its name, texts and state.
        public static string Show() => Invoke(() =>
        {
            var text = new StringBuilder($"[Screen] {CurrentPage?.GetType().Name} {CurrentPage?.Title}\n");
            List<Element[]> alle = Alle();
            Dictionary<Element, string> namen = Namen(alle);
            foreach (Element[] pfad in alle)
            {
                Element e = pfad.Last();
                List<string> angaben = Texte(e).Select(t => "\"" + t + "\"").ToList();
                if (e is Switch || e is SwitchCell || e is CheckBox || e is Picker || e is DatePicker)
                    angaben.Add("= " + (e as Switch)?.IsToggled + (e as SwitchCell)?.On + (e as CheckBox)?.IsChecked + (e as Picker)?.SelectedItem + (e is Picker p ? " [" + string.Join("|", p.Items) + "]" : "") + (e as DatePicker)?.Date.ToString("d", CultureInfo.GetCultureInfo("de-DE")));
                if (e is WebView w && w.Source is UrlWebViewSource u)
                    angaben.Add(u.Url);
                if (namen.TryGetValue(e, out string name) || angaben.Count > 0 || e.AutomationId != null)
                    text.AppendLine($"{new string(' ', pfad.Length * 2)}{e.GetType().Name} {name} {e.AutomationId} {string.Join(" ", angaben)}");
            }
            // Where the map looks and what it draws: markers (with their title), areas and lines.
            if (Map != null && alle.Any(p => p.Last() is Maps.Map))
            {
                text.AppendLine($"  [Karte] Mitte {Punkt(Map.CameraPosition.Target)}, Ecken {Punkt(Map.Projection.VisibleRegion.NearLeft)} / {Punkt(Map.Projection.VisibleRegion.FarRight)}");
                foreach (Marker m in Map.Markers)
                    text.AppendLine($"  [Karte] Marker {Punkt(m.Position)} \"{m.Title}\"{(m.Draggable ? " verschiebbar" : "")}");
                foreach (Polygon f in Map.Polygons)
                    text.AppendLine("  [Karte] Fläche " + string.Join(", ", f.Points.Select(Punkt)));
                foreach (Polyline l in Map.Polylines)
                    text.AppendLine("  [Karte] Linie " + string.Join(", ", l.Points.Select(Punkt)));
            }
            return text.ToString();
        });

        static string Punkt(LatLng p) => string.Format(CultureInfo.InvariantCulture, "{0:0.000000} {1:0.000000}", p.Latitude, p.Longitude);

        static bool Blatt(Page seite) => !(seite is IPageContainer<Page> || seite is FlyoutPage);

        static List<Element[]> Alle() => Geraet.Gezeigt.Where(Blatt).SelectMany(s => Geraet.Elemente(s, true)).ToList();

        static Element[] Suchen(string schluessel, string within = null, Func<Element, bool> art = null)
        {
            List<Element[]> alle = Alle();
            if (within != null)
            {
                // The row: the list or table cell of what shows within, else its grid row.
                Element[] rahmen = Treffer(alle, within);
                int tiefe = Array.FindLastIndex(rahmen, e => e is Cell);
                if (tiefe >= 0)
                    alle = alle.Where(p => p.Length > tiefe && p[tiefe] == rahmen[tiefe]).ToList();
                else
                {
                    tiefe = Array.FindLastIndex(rahmen, e => e is Grid);
                    alle = alle.Where(p => p.Length > tiefe + 1 && p[tiefe] == rahmen[tiefe] && Grid.GetRow(p[tiefe + 1]) == Grid.GetRow(rahmen[tiefe + 1])).ToList();
                }
            }
            return Treffer(alle, schluessel, art);
        }

        static Element[] Treffer(List<Element[]> alle, string schluessel, Func<Element, bool> art = null)
        {
            Dictionary<Element, string> namen = Namen(alle);
            alle = alle.Where(p => art?.Invoke(p.Last()) ?? true).ToList();
            // "NAME#2": the second element of that name (e.g. the "bis" entry of a filter field).
            string[] nummer = schluessel.Split('#');
            if (nummer.Length == 2 && int.TryParse(nummer[1], out int n))
                return alle.Where(p => namen.TryGetValue(p.Last(), out string name) && name == nummer[0]).ElementAtOrDefault(n - 1) ?? throw new InvalidOperationException($"'{schluessel}' ist nicht zu sehen");
            return alle.FirstOrDefault(p => namen.TryGetValue(p.Last(), out string name) && name == schluessel)
                ?? alle.FirstOrDefault(p => p.Last().AutomationId == schluessel)
                ?? alle.FirstOrDefault(p => Texte(p.Last()).Contains(schluessel))
                ?? throw new InvalidOperationException($"'{schluessel}' ist nicht zu sehen");
        }

        // Names of elements: the fields (x:Name or built in code) of the app's pages and views that hold them.
        static Dictionary<Element, string> Namen(List<Element[]> alle)
        {
            var namen = new Dictionary<Element, string>();
            foreach (Element e in alle.Select(p => p.Last()))
                for (Type typ = e.GetType(); typ != null && typ.Assembly != typeof(Element).Assembly; typ = typ.BaseType)
                    foreach (FieldInfo feld in typ.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (feld.GetValue(e) is Element wert && !namen.ContainsKey(wert))
                            namen[wert] = feld.Name.StartsWith("<") ? feld.Name.Substring(1, feld.Name.IndexOf('>') - 1) : feld.Name;
            // The app's controls held by no field go by their Name (the config field they edit).
            foreach (Element e in alle.Select(p => p.Last()))
                if (!namen.ContainsKey(e) && e.GetType().GetProperty("Name")?.GetValue(e) is string eigener)
                    namen[e] = eigener;
            return namen;
        }

        static readonly string[] TextNamen = { "Text", "Title", "Label", "Detail", "Placeholder" };
        static readonly string[] BildNamen = { "Source", "ImageSource", "IconImageSource" };

        static IEnumerable<string> Texte(Element e)
        {
            foreach (PropertyInfo p in e.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0))
            {
                if (TextNamen.Contains(p.Name) && p.GetValue(e) is string text && text != "")
                    yield return text;
                if (BildNamen.Contains(p.Name) && p.GetValue(e) is FileImageSource bild)
                    yield return bild.File;
            }
        }
    }
}
