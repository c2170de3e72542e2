/*
 * Login page that keeps the server address and user name in the application's Properties
 * dictionary and the password in secure storage, then loads configuration and layers through App.
 * Its toolbar holds a primary save item and two secondary items that set the server, either
 * through a text prompt or by scanning a QR code. A scan pushes a scanner page, and the first
 * result is parsed into server, user and password, which are written to the same stores. After
 * saving, the flag passed to the constructor decides between first-run initialisation and popping
 * back to the previous page.
 */
using System.Linq;
using ZXing.Net.Mobile.Forms;

namespace GISApp
{
	public partial class LoginPage : global::Xamarin.Forms.ContentPage
	{
		global::Xamarin.Forms.ToolbarItem itemServer;
		global::Xamarin.Forms.ToolbarItem itemQR;

		/// <summary>
		/// Set from the constructor argument; after saving, true means App.FirstInit may run, false
		/// means the page pops itself.
		/// </summary>
		bool								  IsFirst;

		/// <summary>
		/// Kept as a field so the result handler can read and clear IsScanning on the page it
		/// belongs to.
		/// </summary>
		ZXingScannerPage scanPage;

		public LoginPage(bool first)
		{
			InitializeComponent();

			itemServer = new Xamarin.Forms.ToolbarItem {
				Text = "Service einstellen",
				Order = Xamarin.Forms.ToolbarItemOrder.Secondary,
				Priority = 0,
				Command = itemServer_Activated
			};
			ToolbarItems.Add(itemServer);

			itemQR = new Xamarin.Forms.ToolbarItem {
				Text = "QR scannen",
				Order = Xamarin.Forms.ToolbarItemOrder.Secondary,
				Priority = 0,
				Command = itemQR_Activated
			};
			ToolbarItems.Add(itemQR);

			Xamarin.Forms.ToolbarItem item = new Xamarin.Forms.ToolbarItem {
				Order = Xamarin.Forms.ToolbarItemOrder.Primary,
				IconImageSource = "Save.png",
				Priority = 0,
				Command = cmdSpeichern
			};
			ToolbarItems.Add(item);

			viewStatus.Content = App.viewStatus;

			// Expects the "Benutzer" key to already exist in Properties; the indexer throws if it
			// is absent.
			entryBenutzer.Text = (string)Xamarin.Forms.Application.Current.Properties["Benutzer"];
			// Blocks on the async read through Result; a missing password shows as an empty entry.
			entryPasswort.Text = Xamarin.Essentials.SecureStorage.GetAsync("Passwort").Result ?? "";
			buttonLink.IsVisible = true;

			IsFirst = first;
		}

		Xamarin.Forms.Command itemServer_Activated
		{
			get
			{
				return new Xamarin.Forms.Command(async () => {
					string server = (string)Xamarin.Forms.Application.Current.Properties["Server"];

					string erg = await DisplayPromptAsync("Server:", null, "Ok", "Abbrechen", null,
						-1, Xamarin.Forms.Keyboard.Url, server);

					// Cancel or an empty answer leaves the stored server unchanged.
					if (!(string.IsNullOrEmpty(erg)))
					{
						Xamarin.Forms.Application.Current.Properties["Server"] = erg;
						await Xamarin.Forms.Application.Current.SavePropertiesAsync();
					}
				});
			}
		}

		Xamarin.Forms.Command cmdSpeichern
		{
			get
			{
				return new Xamarin.Forms.Command(async () => {
					Xamarin.Forms.Application.Current.Properties["Benutzer"] = entryBenutzer.Text;
					await Xamarin.Essentials.SecureStorage.SetAsync("Passwort", entryPasswort.Text);
					await Xamarin.Forms.Application.Current.SavePropertiesAsync();

					Acr.UserDialogs.UserDialogs.Instance.ShowLoading("Empfange...");
					// Gives the loading dialog a chance to appear before the config and layer
					// calls run.
					await System.Threading.Tasks.Task.Delay(100);

					App.GetConfig();
					App.GetLayers();

					Acr.UserDialogs.UserDialogs.Instance.HideLoading();

					if (IsFirst)
					{
						// On first run the page stays open unless Config.xml exists.
						if (Xamarin.Forms.DependencyService.Get<IInterfaceMethods>().FileExists("", "Config.xml"))
						{
							App.FirstInit();
						}
					}
					else
					{
						await (Navigation.PopAsync(true));
					}
				});
			}
		}

		async void buttonLink_Clicked(object sender, System.EventArgs e)
		{
			await Navigation.PushAsync(new FeatureInfoPage("http://trial.example"));
		}

		/// <summary>
		/// Keeps resolutions whose width/height ratio is within 0.1 of the page's height/width
		/// ratio and picks the one whose height is closest to the page height, or null if none
		/// match. Example: on an 800x400 portrait page the target ratio is 2.0; 1920x1080 (1.78) is
		/// dropped, and 1600x800 wins with a difference of 0.
		/// </summary>
		ZXing.Mobile.CameraResolution HandleCameraResolutionSelectorDelegate(System.Collections.Generic.List<ZXing.Mobile.CameraResolution> availableResolutions)
		{
			ZXing.Mobile.CameraResolution retVal = null;

			double aspectTolerance = 0.1;

			double screenHeight = Xamarin.Essentials.DeviceDisplay.MainDisplayInfo.Orientation == Xamarin.Essentials.DisplayOrientation.Portrait ? Height : Width;
			double screenWidth = Xamarin.Essentials.DeviceDisplay.MainDisplayInfo.Orientation == Xamarin.Essentials.DisplayOrientation.Portrait ? Width : Height;

			double targetRatio = screenHeight / screenWidth;
			double targetHeight = screenHeight;

			double minDiff = double.MaxValue;

			foreach (var r in availableResolutions.Where(r => System.Math.Abs((double)r.Width / (double)r.Height - targetRatio) < aspectTolerance))
			{
				if (System.Math.Abs(r.Height - targetHeight) < minDiff)
				{
					minDiff = System.Math.Abs(r.Height - targetHeight);
					retVal = r;
				}
			}

			return retVal;
		}

		Xamarin.Forms.Command itemQR_Activated
		{
			get
			{
				return new Xamarin.Forms.Command(async () => {
					ZXing.Mobile.MobileBarcodeScanningOptions options = new ZXing.Mobile.MobileBarcodeScanningOptions {
						PossibleFormats = new System.Collections.Generic.List<ZXing.BarcodeFormat> {
						ZXing.BarcodeFormat.QR_CODE
					},
					};

					scanPage = new ZXingScannerPage(options);

					scanPage.OnScanResult += (result) =>
					{
						// Only the first result of a scan is taken.
						if (!scanPage.IsScanning)
							return;
						// Clearing the flag makes later results return early.
						scanPage.IsScanning = false;

						Xamarin.Forms.Device.BeginInvokeOnMainThread(async () => {
							await Navigation.PopAsync(true);

							try
							{
								// Example: "srv;anna;pw;x" gives server "srv", user "anna" and
								// password "pw;x", so only the first two semicolons split.
								// "srv;anna" sets user "anna" and clears the password.
								if (result.Text.IndexOf(';') > -1)
								{
									int sep = result.Text.IndexOf(';');
									Xamarin.Forms.Application.Current.Properties["Server"] = result.Text.Substring(0, sep);

									string s = result.Text.Substring(sep + 1, result.Text.Length - sep - 1);

									if (s.IndexOf(';') > -1)
									{
										sep = s.IndexOf(';');
										Xamarin.Forms.Application.Current.Properties["Benutzer"] = s.Substring(0, sep);
										await Xamarin.Essentials.SecureStorage.SetAsync("Passwort", s.Substring(sep + 1, s.Length - sep - 1));
									}
									else
									{
										Xamarin.Forms.Application.Current.Properties["Benutzer"] = s;
										await Xamarin.Essentials.SecureStorage.SetAsync("Passwort", "");
									}
									await Xamarin.Forms.Application.Current.SavePropertiesAsync();
									entryBenutzer.Text = (string)Xamarin.Forms.Application.Current.Properties["Benutzer"];
									entryPasswort.Text = await Xamarin.Essentials.SecureStorage.GetAsync("Passwort");
								}
								else
								{
									// With no semicolon, the user and password are left as they
									// are and the entries are not refreshed.
									Xamarin.Forms.Application.Current.Properties["Server"] = result.Text;
									await Xamarin.Forms.Application.Current.SavePropertiesAsync();
								}
							}
							catch
							{
								// Values written before the exception stay stored.
								Acr.UserDialogs.UserDialogs.Instance.Alert("Code kann nicht verarbeitet werden");
							}
						});
					};

					scanPage.Title = "QR scannen";

					await Navigation.PushAsync(scanPage, true);
				});
			}
		}
	}
}
