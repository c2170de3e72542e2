/*
 * Builds the settings screen, giving each button a command and mirroring one stored flag in a
 * switch. The commands share the app's log file, fetch layers behind a loading indicator, run a
 * confirmed manual backup, or push other pages (LayersPage, CachesPage, RestorePage) with an
 * integer argument. The AutoBackup switch is loaded from Application.Current.Properties when the
 * page is built and written back when the page disappears.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Acr.UserDialogs;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace GISApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SettingsPage : ContentPage
    {
        /// <summary>
        /// Each read of this property creates a new Command; the constructor reads it once and
        /// binds the result. The share sheet reuses the page's Title.
        /// </summary>
        private Command buttonLogTeilenCommand
        {
            get
            {
                return new Command( async() =>
                {
                    // The log path comes from the platform implementation registered for
                    // IInterfaceMethods.
                    string filename = DependencyService.Get<IInterfaceMethods>().GetExportPath("Log", "log.txt");
                    await Xamarin.Essentials.Share.RequestAsync(new ShareFileRequest
                    {
                        Title = Title,                        
                        File = new ShareFile(filename)
                    });
                });
            }
        }

        private Command buttonFmpLayersCommand
        {
            get
            {
                return new Command(async () =>
                {
                    UserDialogs.Instance.ShowLoading("Empfange...");
                    // App.GetLayers is called without await, so this short yield gives the loading
                    // indicator time to appear before the call holds the thread.
                    await Task.Delay(100);
                    bool check = App.GetLayers();
                    UserDialogs.Instance.HideLoading();
                    // A false result from GetLayers shows an error alert once the indicator is
                    // hidden.
                    if (!check)
                    {
                        UserDialogs.Instance.Alert($"Fehler!");
                    }
                });
            }
        }

        private Command buttonLayersActiveCommand
        {
            get
            {
                return new Command(async() =>
                {
                    // Same page as the opacity button, opened with argument 1 instead of 3.
                    await Navigation.PushAsync(new LayersPage(1));
                });
            }
        }

        private Command buttonLayersOpacityCommand
        {
            get
            {
                return new Command(async() =>
                {
                    await Navigation.PushAsync(new LayersPage(3));
                });
            }
        }


        private Command buttonCacheEinstellenCommand
        {
            get
            {
                return new Command(async() =>
                {
                    await Navigation.PushAsync(new CachesPage());
                });
            }
        }

        private Command buttonBackupCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // Declining the confirmation does nothing.
                    if(await UserDialogs.Instance.ConfirmAsync("Manuelle Datensicherung durchführen?", null, "Ok", "Abbrechen"))
                    {
                        // Files under the "MANU" key are cleared before Backup writes under the
                        // same key.
                        App.ClearFiles("MANU");
                        App.Backup("MANU");
                        await UserDialogs.Instance.AlertAsync("Datensicherung ist abgeschlossen!");
                    }
                });
            }
        }

        private Command buttonRestoreCommand
        {
            get
            {
                return new Command(async () =>
                {
                    // Same page as the FTP button, opened with argument 1 instead of 2.
                    await Navigation.PushAsync(new RestorePage(1));
                });

            }
        }

        private Command buttonFTPCommand
        {
            get
            {
                return new Command(async () =>
                    {
                        await Navigation.PushAsync(new RestorePage(2));
                    });
            }
        }

        public SettingsPage()
        {
            InitializeComponent();

            buttonFmpLayers.Command = buttonFmpLayersCommand;

            buttonLayersActive.Command = buttonLayersActiveCommand;
            buttonLayersOpacity.Command = buttonLayersOpacityCommand;

            buttonLogTeilen.Command = buttonLogTeilenCommand;

            buttonCacheEinstellen.Command = buttonCacheEinstellenCommand;

            // The "AutoBackup" key must already exist and hold a bool, or this line throws.
            switchAutoBackup.On = (bool)Application.Current.Properties["AutoBackup"];
            buttonBackup.Command = buttonBackupCommand;
            buttonRestore.Command = buttonRestoreCommand;
            buttonFTP.Command = buttonFTPCommand;
        }

        protected override async void OnDisappearing()
        {
            // The value is saved only when the switch differs from the stored value.
            // base.OnDisappearing runs only after that save finishes.
            if ((bool)Application.Current.Properties["AutoBackup"] != switchAutoBackup.On)
            {
                Application.Current.Properties["AutoBackup"] = switchAutoBackup.On;
                await Application.Current.SavePropertiesAsync();
            }
            base.OnDisappearing();
        }
    }
}
