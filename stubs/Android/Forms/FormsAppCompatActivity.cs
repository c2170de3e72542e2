// Stand-in for Xamarin.Forms.Platform.Android: the activity that shows a Forms app; pages appear and disappear as they are shown, dialogs are answered by the device, exported renderers are made.
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        protected void LoadApplication(Application application)
        {
            Geraet.App = application;
            // Android starts the app (OnStart) once OnCreate has returned.
            Device.BeginInvokeOnMainThread(application.SendStart);
        }
    }

    // What the device's screen shows. Abgleich runs on the main thread whenever it has nothing else
    // to do: pages that left the screen get OnDisappearing, new ones OnAppearing, and elements with
    // an exported renderer get it.
    static class Geraet
    {
        internal static Application App;
        internal static List<Page> Gezeigt = new List<Page>();
        internal static readonly Dictionary<Element, IVisualElementRenderer> Renderer = new Dictionary<Element, IVisualElementRenderer>();
        static readonly Dictionary<Type, Type> RendererTypen = new Dictionary<Type, Type>();
        static bool imAbgleich;

        internal static void Abgleich()
        {
            if (App?.MainPage == null || imAbgleich)
                return;
            imAbgleich = true;
            try
            {
                for (int i = 0; i < 10; i++)
                {
                    var jetzt = new List<Page>();
                    Sammeln(App.MainPage.Navigation.ModalStack.LastOrDefault() ?? App.MainPage, jetzt);
                    if (jetzt.SequenceEqual(Gezeigt))
                        break;
                    List<Page> alt = Gezeigt;
                    Gezeigt = jetzt;
                    foreach (Page seite in Enumerable.Reverse(alt).Where(s => !jetzt.Contains(s)))
                        seite.SendDisappearing();
                    foreach (Page seite in jetzt.Where(s => !alt.Contains(s)))
                    {
                        seite.IsPlatformEnabled = true;
                        SeitenMenue(seite);
                        seite.SendAppearing();
                        if (!(seite is IPageContainer<Page> || seite is FlyoutPage))
                        {
                            Console.WriteLine($"[Page] {seite.GetType().Name} {seite.Title}");
                            DeviceScreen.Pages.Add(seite);
                        }
                    }
                }
                foreach (Page seite in Gezeigt)
                    foreach (Element[] pfad in Elemente(seite))
                        RendererFuer(pfad[pfad.Length - 1]);
            }
            finally { imAbgleich = false; }
        }

        // The pages on screen, container first; a presented flyout before the detail it covers.
        static void Sammeln(Page seite, List<Page> liste)
        {
            liste.Add(seite);
            if (seite is FlyoutPage flyout)
            {
                if (flyout.IsPresented)
                    Sammeln(flyout.Flyout, liste);
                Sammeln(flyout.Detail, liste);
            }
            else if (seite is IPageContainer<Page> container && container.CurrentPage != null)
                Sammeln(container.CurrentPage, liste);
        }

        // The slide menu (SlideOverKit) of a page is shown and hidden by the page's renderer.
        static void SeitenMenue(Page seite)
        {
            if (seite.GetType().GetInterface("IMenuContainerPage") == null)
                return;
            dynamic menuSeite = seite;
            if (menuSeite.ShowMenuAction != null)
                return;
            menuSeite.ShowMenuAction = (Action)(() => { menuSeite.SlideMenu.IsShown = true; Console.WriteLine("[Menu] " + menuSeite.SlideMenu.GetType().Name); });
            menuSeite.HideMenuAction = (Action)(() => menuSeite.SlideMenu.IsShown = false);
        }

        static void RendererFuer(Element element)
        {
            if (!(element is VisualElement) || Renderer.ContainsKey(element))
                return;
            if (!RendererTypen.TryGetValue(element.GetType(), out Type typ))
            {
                typ = Registrar.Registered.GetHandlerType(element.GetType());
                RendererTypen[element.GetType()] = typ = typeof(IVisualElementRenderer).IsAssignableFrom(typ) ? typ : null;
            }
            if (typ == null)
                return;
            var renderer = (IVisualElementRenderer)Activator.CreateInstance(typ, Forms.Aktivitaet);
            Renderer[element] = renderer;
            renderer.SetElement((VisualElement)element);
        }

        // Every visible element of a page with the path to it: content, toolbar items, an open
        // slide menu, list rows (made from the item template like the list does when it shows
        // them), table cells, context actions and swipe items.
        internal static List<Element[]> Elemente(Page seite, bool zeilen = false)
        {
            var liste = new List<Element[]>();
            Gehen(seite, new List<Element>(), liste, zeilen);
            return liste;
        }

        static void Gehen(Element element, List<Element> pfad, List<Element[]> liste, bool zeilen)
        {
            if (element == null || pfad.Contains(element) || (element is VisualElement v && !v.IsVisible) || (element is MenuItem m && !m.IsEnabled))
                return;
            pfad.Add(element);
            liste.Add(pfad.ToArray());
            IEnumerable<Element> kinder = ((IElementController)element).LogicalChildren;
            switch (element)
            {
                case Page seite:
                    kinder = kinder.Where(k => !(k is Page)).Concat(seite.ToolbarItems);
                    dynamic menu = seite.GetType().GetInterface("IMenuContainerPage") != null ? ((dynamic)seite).SlideMenu : null;
                    if (menu != null && menu.IsShown)
                        kinder = kinder.Concat(new Element[] { menu });
                    break;
                case ListView liste2:
                    if (zeilen)
                        kinder = ((ITemplatedItemsView<Cell>)liste2).TemplatedItems;
                    break;
                case TableView tabelle:
                    kinder = tabelle.Root.SelectMany(abschnitt => abschnitt);
                    break;
                case ViewCell zelle:
                    kinder = new Element[] { zelle.View }.Concat(zelle.ContextActions);
                    break;
                case Cell zelle:
                    kinder = zelle.ContextActions;
                    break;
                case SwipeView swipe:
                    kinder = new[] { swipe.LeftItems, swipe.RightItems, swipe.TopItems, swipe.BottomItems }.SelectMany(s => s.OfType<Element>()).Concat(new[] { swipe.Content });
                    break;
            }
            foreach (Element kind in kinder.ToList())
                Gehen(kind, pfad, liste, zeilen);
            pfad.RemoveAt(pfad.Count - 1);
        }
    }

    // Alerts, action sheets and prompts (Page.DisplayAlert/DisplayActionSheet/DisplayPromptAsync)
    // are shown on the screen log; the answer is the next queued one or, without one, the one the
    // device gives later.
    static class Dialoge
    {
        internal static readonly Queue<object> Antworten = new Queue<object>();
        internal static readonly Queue<Action<object>> Offen = new Queue<Action<object>>();
        static readonly object empfaenger = new object();
        static bool abonniert;

        internal static void Abonnieren()
        {
            if (abonniert)
                return;
            abonniert = true;
            MessagingCenter.Subscribe<Page, AlertArguments>(empfaenger, Page.AlertSignalName, (seite, a) =>
                Zeigen($"[Alert] {a.Title}: {a.Message} [{string.Join("|", new[] { a.Accept, a.Cancel }.Where(t => t != null))}]",
                    x => a.SetResult(x is bool ja ? ja : Gleich(x, "ok") || Gleich(x, "true") || Gleich(x, a.Accept))));
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(empfaenger, Page.ActionSheetSignalName, (seite, a) =>
                Zeigen($"[ActionSheet] {a.Title}: {string.Join(" | ", new[] { a.Destruction }.Concat(a.Buttons).Append(a.Cancel).Where(t => t != null))}",
                    x => a.SetResult(x == null || Gleich(x, "cancel") ? a.Cancel : x.ToString())));
            MessagingCenter.Subscribe<Page, PromptArguments>(empfaenger, Page.PromptSignalName, (seite, a) =>
                Zeigen($"[Prompt] {a.Title}: {a.Message}",
                    x => a.SetResult(x == null || Gleich(x, "cancel") ? null : Gleich(x, "ok") ? a.InitialValue : x.ToString())));
        }

        static bool Gleich(object x, string text) => text != null && string.Equals(x?.ToString(), text, StringComparison.OrdinalIgnoreCase);

        static void Zeigen(string zeile, Action<object> antworten)
        {
            Console.WriteLine(zeile);
            DeviceScreen.Dialogs.Add(zeile);
            if (Antworten.Count > 0)
                antworten(Antworten.Dequeue());
            else
                Offen.Enqueue(antworten);
        }
    }
}
