/*
 * Builds the flyout side menu. The constructor binds each button to a command, shows the user name
 * and app version, and registers the page in App.masterPage. The Zugangsdaten and Einstellungen
 * buttons push a page onto the flyout's Detail navigation stack and then close the flyout. The
 * four list buttons set bVorlagen and strMarker on the shared App.auswahlPage. They then refresh
 * its current tab, or ask App to show that page when this menu was built without the selection
 * section. The marker values are "0" for Vorlagen and Massnahmen, "1" for Postausgang and "2" for
 * Gesendet.
 */
using System;
using System.Reflection;
using ZXing.Net.Mobile.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration;

namespace GISApp
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MasterPage : ContentPage
    {
        /// <summary>
        /// Set once from the constructor argument. It decides whether the list buttons refresh
        /// App.auswahlPage in place or call App.ShowAuswahlPage.
        /// </summary>
        bool IsAuswahl;
        public MasterPage(Boolean auswahl)
        {
            InitializeComponent();

            App.masterPage = this;

            // Each read of a command property builds a new Command, so each button gets its own
            // instance, created once here.
            buttonMassnahmen.Command = buttonMassnahmenCommand;
            buttonGesendet.Command = buttonGesendetCommand;
            buttonPostausgang.Command = buttonPostausgangCommand;

            buttonZugangsdaten.Command = buttonZugangsdatenCommand;
            buttonEinstellungen.Command = buttonEinstellungenCommand;

            buttonAlle.Command = buttonAlleCommand;
            buttonVorlagen.Command = buttonVorlagenCommand;

            // The Benutzer key must already be in App.Current.Properties, because the dictionary
            // indexer throws when the key is absent.
            lbUser.Text = (string)App.Current.Properties["Benutzer"];
            lbVersion.Text = "V" + Assembly.GetExecutingAssembly().GetName().Version.Major + "." +
                                  Assembly.GetExecutingAssembly().GetName().Version.Minor;

             IsAuswahl = auswahl;
            if(IsAuswahl)
            {
                sectionAuswahl.IsVisible = true;
            }
            else
            {
                sectionAuswahl.IsVisible = false;
            }
        }

        /// <summary>
        /// After the await the flyout is closed, so the new page is already on the Detail stack
        /// when the menu hides.
        /// </summary>
        Command buttonZugangsdatenCommand { get { return new Command(async () =>
        {
            FlyoutPage mdp = Application.Current.MainPage as FlyoutPage;
             await mdp.Detail.Navigation.PushAsync(new LoginPage(false));
            if (mdp != null)
            {
                mdp.IsPresented = false;
            }

        }); } }

        Command buttonEinstellungenCommand { get { return new Command(async () => {
           FlyoutPage mdp = Application.Current.MainPage as FlyoutPage;
            await mdp.Detail.Navigation.PushAsync(new SettingsPage());
            if (mdp != null)
            {
                mdp.IsPresented = false;
            }

        }); } }

        Command buttonAlleCommand { get { return new Command(() => {

            FlyoutPage fp = Application.Current.MainPage as FlyoutPage;

           // Toggles the tab filter: an active value of -1 switches to tab 0, and any other value,
           // for example 3, switches to -1.
           if(App.auswahlPage.active==-1)
            {
                App.auswahlPage.ShowActiveTab(0);
            }
            else
            {
                App.auswahlPage.ShowActiveTab(-1);
            }

            if (fp != null)
            {
                fp.IsPresented = false;
            }

        }); } }

        Command buttonVorlagenCommand { get { return new Command(() => {

            FlyoutPage fp = Application.Current.MainPage as FlyoutPage;

            // These values must be set before ShowActiveTab or ShowAuswahlPage runs, because the
            // selection page reads them when it refreshes.
            App.auswahlPage.bVorlagen = true;
            App.auswahlPage.strMarker = "0";

            if (IsAuswahl)
            {
                // Passing the current active value reloads the same tab with the new bVorlagen and
                // strMarker.
                App.auswahlPage.ShowActiveTab(App.auswahlPage.active);
                if (fp != null)
                {
                    fp.IsPresented = false;
                }
            }
            else
            {
                // On this branch the flyout is not closed here; only the selection page is
                // requested from App.
                App.ShowAuswahlPage();
            }

        }); } }

        Command buttonMassnahmenCommand { get { return new Command(() => {

            FlyoutPage fp = Application.Current.MainPage as FlyoutPage;

            App.auswahlPage.bVorlagen = false;
            App.auswahlPage.strMarker = "0";

            if (IsAuswahl)
            {
                App.auswahlPage.ShowActiveTab(App.auswahlPage.active);
                if (fp != null)
                {
                    fp.IsPresented = false;
                }
            }
            else
            {
                App.ShowAuswahlPage();
            }

        }); } }

        Command buttonGesendetCommand { get { return new Command(() => {

            FlyoutPage fp = Application.Current.MainPage as FlyoutPage;

            App.auswahlPage.bVorlagen = false;
            // A marker of "2" is the only difference from the Massnahmen and Postausgang handlers.
            App.auswahlPage.strMarker = "2";

            if (IsAuswahl)
            {
                App.auswahlPage.ShowActiveTab(App.auswahlPage.active);
                if (fp != null)
                {
                    fp.IsPresented = false;
                }
            }
            else
            {
                App.ShowAuswahlPage();
            }

        }); } }

        Command buttonPostausgangCommand { get { return new Command(() => {

            FlyoutPage fp = Application.Current.MainPage as FlyoutPage;

            App.auswahlPage.bVorlagen = false;
            App.auswahlPage.strMarker = "1";

            if (IsAuswahl)
            {
                App.auswahlPage.ShowActiveTab(App.auswahlPage.active);
                if (fp != null)
                {
                    fp.IsPresented = false;
                }
            }
            else
            {
                App.ShowAuswahlPage();
            }

        }); } }
    }
}
