/*
 * Starts a map app that records entries as XML and shares its state between pages through static
 * fields. The constructor fills in default app properties and moves a stored password into secure
 * storage. It then shows the login page when Config.xml is missing, or runs FirstInit, which loads
 * the config, entry and template documents, builds the pages, map layers and list templates, and
 * starts the periodic timers. InitConfig must run before Templates, because massnahmencount sizes
 * every per-type array. The row handlers look up the tapped entry by GUID in either the template
 * or the entry document, chosen by auswahlPage.bVorlagen.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Linq;
using System.Threading.Tasks;
using System.IO.Compression;
using System.ServiceModel;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Acr.UserDialogs;
using Xamarin.Essentials;
using System.Net.Http;
using ZXing.QrCode.Internal;
using FluentFTP;
using SlideOverKit;
using Xamarin.Forms.Maps;
using ZXing.Net.Mobile.Forms;
using ZXing.Mobile;
using iTextSharp.text.pdf;
using iTextSharp.text;
using SQLite;
using ZXing;
using System.Globalization;
using System.Xml.Schema;

namespace GISApp
{
	public partial class App : Application
	{

		public static MasterPage masterPage;
		public static MainPage mainPage;
		public static AuswahlPage auswahlPage;
		/// <summary>
		/// Parsed Config.xml; each child of WFP/CONFIG that has a NAME element counts as one entry
		/// type.
		/// </summary>
		public static XmlDocument configdoc;
		/// <summary>
		/// Number of entry types found by InitConfig; it sizes massnahme, template and
		/// customMap.showtype, so all three share the same index per type.
		/// </summary>
		public static int massnahmencount;
		/// <summary>
		/// Entry document from Massnahme.xml; InitConfig guarantees it has WFP with APP,
		/// MASSNAHME_VERSION and MASSNAHME children.
		/// </summary>
		public static XmlDocument massnahmedoc;
		/// <summary>
		/// Template document from Vorlage.xml, given the same WFP skeleton as massnahmedoc.
		/// </summary>
		public static XmlDocument vorlagedoc;
		/// <summary>
		/// Set by each row handler to whichever of vorlagedoc or massnahmedoc the selection page is
		/// showing.
		/// </summary>
		public static XmlDocument actualdoc;
		public static StatusView viewStatus;
		/// <summary>
		/// One entry list per type, in config order; massnahmeAll below holds the combined list.
		/// </summary>
		public static List<clsMassnahme>[] massnahme;
		public static DataTemplate[] template;
		public static List<clsMassnahme> massnahmeAll;
		public static DataTemplate templateAll;
		public static CustomMap customMap;
		public static XmlDocument layersdoc;
		/// <summary>
		/// The layer-tree-layer nodes of layersdoc; a layer's position here plus one is the id
		/// passed to the map.
		/// </summary>
		public static XmlNodeList layers;

		public App()
		{
			InitializeComponent();
			// The map is created first because InitConfig and InitLayers both write into it; every
			// map move then saves the visible region.
			customMap = new CustomMap();
			customMap.MapMoved += UpdateCoordinates;
			DependencyService.Get<IInterfaceMethods>().WriteLog("Log", "log.txt", "Programmstart");
			// Each default is written only when its key is missing, so settings from earlier runs
			// survive a restart.
			if (!Current.Properties.ContainsKey("Server"))
			{
				Current.Properties["Server"] = "https://server.example";
			}
			if (!Current.Properties.ContainsKey("Benutzer"))
			{
				Current.Properties["Benutzer"] = "";
			}
			// The password is kept in the device's secure storage; one that an older version saved
			// in the properties moves there.
			if (Current.Properties.ContainsKey("Passwort"))
			{
				// Wait blocks until the secure write finishes, so the property is removed only
				// after a successful write; if the write throws, Remove is skipped.
				Xamarin.Essentials.SecureStorage.SetAsync("Passwort", (string)Current.Properties["Passwort"]).Wait();
				Current.Properties.Remove("Passwort");
			}
			if (!Current.Properties.ContainsKey("UseMapCache"))
			{
				Current.Properties.Add("UseMapCache", false);
			}
			if (!Current.Properties.ContainsKey("MapCacheName"))
			{
				Current.Properties.Add("MapCacheName", "");
			}
			if (!Current.Properties.ContainsKey("AutoBackup"))
			{
				Current.Properties.Add("AutoBackup", false);
			}
			if (!Current.Properties.ContainsKey("Zentrieren"))
			{
				Current.Properties.Add("Zentrieren", false);
			}
			// Nothing else can be built without Config.xml, so the login page comes first;
			// FirstInit is public so it can be run later.
			if (!DependencyService.Get<IInterfaceMethods>().FileExists("", "Config.xml"))
			{
				ShowLoginPage();
			} else
			{
				FirstInit();
			}
		}

		public static void FirstInit()
		{
			// InitConfig must come first: it sets massnahmencount and customMap.showtype, and
			// ShowMainPage needs both pages built.
			InitConfig();
			viewStatus = new StatusView();
			auswahlPage = new AuswahlPage();
			mainPage = new MainPage();
			InitLayers();
			Templates();
			ShowMainPage();
			// Returning true repeats the callback every 10 seconds.
			Device.StartTimer(TimeSpan.FromSeconds(10), () => {
				RefreshStatusBar();
				return true;
			});
			Device.StartTimer(TimeSpan.FromSeconds(10), () => {
				RefreshGps();
				return true;
			});
			// Returning false makes this a one-shot send 10 seconds after start; the 300-second
			// timer below then sends every five minutes, both on the main thread.
			Device.StartTimer(TimeSpan.FromSeconds(10), () => {
				Device.BeginInvokeOnMainThread(() => {
					SendMassnahmen();
				});
				return false;
			});
			Device.StartTimer(TimeSpan.FromSeconds(300), () => {
				Device.BeginInvokeOnMainThread(() => {
					SendMassnahmen();
				});
				return true;
			});
		}

		public static void InitLayers()
		{
			// Layers come from Layers.xml under mappingapp/layer-tree-group, and missing
			// attributes get defaults in memory only, without a save here.
			layersdoc = new XmlDocument();
			layersdoc.LoadXml(DependencyService.Get<IInterfaceMethods>().ReadText("", "Layers.xml"));
			layers = layersdoc.SelectSingleNode("mappingapp").SelectSingleNode("layer-tree-group").SelectNodes("layer-tree-layer");
			// Clearing first lets InitLayers run again without adding the same overlays twice.
			customMap.LayersTileTemplate.Clear();
			for (int ilayer = 0; ilayer < layers.Count; ilayer++)
			{
				if (layers[ilayer].Attributes["checked"]==null)
				{
					layers[ilayer].Attributes.Append(layersdoc.CreateAttribute("checked"));
					layers[ilayer].Attributes["checked"].Value = "false";
				}
				if (layers[ilayer].Attributes["active"]==null)
				{
					layers[ilayer].Attributes.Append(layersdoc.CreateAttribute("active"));
					layers[ilayer].Attributes["active"].Value = "true";
				}
				if (layers[ilayer].Attributes["opacity"]==null)
				{
					layers[ilayer].Attributes.Append(layersdoc.CreateAttribute("opacity"));
					layers[ilayer].Attributes["opacity"].Value = "100";
				}
				if (layers[ilayer].Attributes["username"]==null)
				{
					layers[ilayer].Attributes.Append(layersdoc.CreateAttribute("username"));
					layers[ilayer].Attributes["username"].Value = null;
				}
				if (layers[ilayer].Attributes["password"]==null)
				{
					layers[ilayer].Attributes.Append(layersdoc.CreateAttribute("password"));
					layers[ilayer].Attributes["password"].Value = null;
				}
				if (layers[ilayer].Attributes["invertaxis"]==null)
				{
					layers[ilayer].Attributes.Append(layersdoc.CreateAttribute("invertaxis"));
					layers[ilayer].Attributes["invertaxis"].Value = "false";
				}
				// Only layers that are both checked and active reach the map, compared without
				// case so "True" counts. Example: with three layers where only the second is
				// checked, AddLayer gets id 2.
				if (layers[ilayer].Attributes["checked"].Value.ToLower()=="true" && layers[ilayer].Attributes["active"].Value.ToLower()=="true")
				{
					customMap.AddLayer(ilayer + 1, (layers[ilayer].Attributes["url"].Value), ConvertToInt(layers[ilayer].Attributes["opacity"].Value), layers[ilayer].Attributes["username"].Value, layers[ilayer].Attributes["password"].Value, layers[ilayer].Attributes["invertaxis"].Value);
				}
				// The refresh runs on every loop pass, including passes for layers that were
				// skipped.
				customMap.DoRefreshLayers();
			}
		}

		private static void InitConfig()
		{
			configdoc = new XmlDocument();
			configdoc.LoadXml(DependencyService.Get<IInterfaceMethods>().ReadText("", "Config.xml"));
			massnahmencount = 0;
			// Child nodes without a NAME element, such as comments, are skipped and not counted as
			// a type.
			for (int i = 0; i < configdoc.SelectSingleNode("WFP").SelectSingleNode("CONFIG").ChildNodes.Count; i++)
			{
				if (configdoc.SelectSingleNode("WFP").SelectSingleNode("CONFIG").ChildNodes[i].SelectSingleNode("NAME") != null)
				{
					if (configdoc.SelectSingleNode("WFP").SelectSingleNode("CONFIG").ChildNodes[i].SelectSingleNode("FILTER_AKTIV")==null)
					{
						// A type without FILTER_AKTIV gets one set to 0; this changes configdoc in
						// memory, not Config.xml.
						XmlElement xmlFILTER_AKTIV = configdoc.CreateElement("FILTER_AKTIV");
						xmlFILTER_AKTIV.InnerXml = "0";
						configdoc.SelectSingleNode("WFP").SelectSingleNode("CONFIG").ChildNodes[i].AppendChild(xmlFILTER_AKTIV);
					}
					massnahmencount += 1;
				};
			}
			// When Massnahme.xml is missing, the document starts empty and the checks below build
			// the whole skeleton, then save it.
			massnahmedoc = new XmlDocument();
			if (DependencyService.Get<IInterfaceMethods>().FileExists("", "Massnahme.xml"))
			{
				massnahmedoc.LoadXml(DependencyService.Get<IInterfaceMethods>().ReadText("", "Massnahme.xml"));
			}
			Boolean changed = false;
			if (massnahmedoc.SelectSingleNode("WFP")==null)
			{
				XmlElement xmlWFP = massnahmedoc.CreateElement("WFP");
				massnahmedoc.AppendChild(xmlWFP);
				// Reassigning InnerXml reparses the document with an XML declaration in front of
				// the new WFP root.
				massnahmedoc.InnerXml = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>" + massnahmedoc.InnerXml;
				changed = true;
			}
			if (massnahmedoc.SelectSingleNode("WFP").SelectSingleNode("APP")==null)
			{
				XmlElement xmlAPP = massnahmedoc.CreateElement("APP");
				massnahmedoc.SelectSingleNode("WFP").AppendChild(xmlAPP);
				changed = true;
			}
			if (massnahmedoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME_VERSION")==null)
			{
				XmlElement xmlMASSNAHME_VERSION = massnahmedoc.CreateElement("MASSNAHME_VERSION");
				massnahmedoc.SelectSingleNode("WFP").AppendChild(xmlMASSNAHME_VERSION);
				changed = true;
			}
			if (massnahmedoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME")==null)
			{
				XmlElement xmlMASSNAHME = massnahmedoc.CreateElement("MASSNAHME");
				massnahmedoc.SelectSingleNode("WFP").AppendChild(xmlMASSNAHME);
				changed = true;
			}
			// The file is rewritten only when one of the four checks added something.
			if (changed)
			{
				DependencyService.Get<IInterfaceMethods>().SaveText("", "Massnahme.xml", FormatXml(massnahmedoc));
			}
			// Vorlage.xml goes through the same load, repair and save steps as Massnahme.xml.
			vorlagedoc = new XmlDocument();
			if (DependencyService.Get<IInterfaceMethods>().FileExists("", "Vorlage.xml"))
			{
				vorlagedoc.LoadXml(DependencyService.Get<IInterfaceMethods>().ReadText("", "Vorlage.xml"));
			}
			changed = false;
			if (vorlagedoc.SelectSingleNode("WFP")==null)
			{
				XmlElement xmlWFP = vorlagedoc.CreateElement("WFP");
				vorlagedoc.AppendChild(xmlWFP);
				vorlagedoc.InnerXml = "<?xml version=\"1.0\" encoding=\"utf-8\" ?>" + vorlagedoc.InnerXml;
				changed = true;
			}
			if (vorlagedoc.SelectSingleNode("WFP").SelectSingleNode("APP")==null)
			{
				XmlElement xmlAPP = vorlagedoc.CreateElement("APP");
				vorlagedoc.SelectSingleNode("WFP").AppendChild(xmlAPP);
				changed = true;
			}
			if (vorlagedoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME_VERSION")==null)
			{
				XmlElement xmlMASSNAHME_VERSION = vorlagedoc.CreateElement("MASSNAHME_VERSION");
				vorlagedoc.SelectSingleNode("WFP").AppendChild(xmlMASSNAHME_VERSION);
				changed = true;
			}
			if (vorlagedoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME")==null)
			{
				XmlElement xmlMASSNAHME = vorlagedoc.CreateElement("MASSNAHME");
				vorlagedoc.SelectSingleNode("WFP").AppendChild(xmlMASSNAHME);
				changed = true;
			}
			if (changed)
			{
				DependencyService.Get<IInterfaceMethods>().SaveText("", "Vorlage.xml", FormatXml(vorlagedoc));
			}
			// Fresh lists replace any from an earlier run, one per type plus the combined list.
			massnahme = new List<clsMassnahme>[massnahmencount];
			massnahmeAll = new List<clsMassnahme>();
			for (int id = 0; id < massnahmencount; id++)
			{
				massnahme[id] = new List<clsMassnahme>();
			}
			customMap.showtype = new bool[massnahmencount];
		}

		public static void ShowLoginPage()
		{
			Current.MainPage = new NavigationPage(new LoginPage(true)) { BarBackgroundColor = Color.FromRgb(0xff, 0x80, 0x00), BarTextColor = Color.White };
		}

		/// <summary>
		/// Each map move stores latitude, longitude and radius in the app properties and saves them
		/// at once.
		/// </summary>
		static async void UpdateCoordinates(object sender, MapEventArgs e)
		{
			Current.Properties["Region_Lat"] = e.Latitude;
			Current.Properties["Region_Long"] = e.Longitude;
			Current.Properties["Region_Radius"] = e.Radius;
			Console.WriteLine("new region MOVE");
			await Current.SavePropertiesAsync();
		}

		public static void ShowMainPage()
		{
			// Clears the main page's selection fields, so it opens with no entry selected.
			mainPage.iType = -1;
			mainPage.strGuid = null;
			mainPage.strTitle = null;
			mainPage.InitLayers();
			// Leaving template mode makes later row handlers work on massnahmedoc.
			auswahlPage.bVorlagen = false;
			// A new flyout and navigation page are built each time, while the same mainPage
			// instance is reused.
			Current.MainPage = new FlyoutPage { Flyout = new MasterPage(false), Detail = new NavigationPage(mainPage) { BarBackgroundColor = Color.FromRgb(0xff, 0x80, 0x00), BarTextColor = Color.White }, FlyoutLayoutBehavior = FlyoutLayoutBehavior.Popover };
		}

		public static void ShowAuswahlPage()
		{
			Current.MainPage = new FlyoutPage { Flyout = new MasterPage(true), Detail = new NavigationPage(auswahlPage) { BarBackgroundColor = Color.FromRgb(0xff, 0x80, 0x00), BarTextColor = Color.White }, FlyoutLayoutBehavior = FlyoutLayoutBehavior.Popover };
			// Detaches the reused mainPage from the navigation page it was in, since ShowMainPage
			// places it into a new one.
			mainPage.Parent = null;
		}

		/// <summary>
		/// Only the first overlay is queried, and nothing happens when no overlay is active.
		/// </summary>
		public static async Task ShowFeatureInfo(double lon, double lat)
		{
			if (customMap.LayersTileTemplate.Count>0)
			{
				string strLayerUrl = customMap.LayersTileTemplate[0].layer;
				// Turns the overlay's GetMap URL into a GetFeatureInfo URL by plain text
				// replacement, so the template must contain these exact substrings.
				strLayerUrl = strLayerUrl.Replace("REQUEST=GetMap", "REQUEST=GetFeatureInfo");
				strLayerUrl = strLayerUrl.Replace("&TRANSPARENT=TRUE", "");
				strLayerUrl = strLayerUrl.Replace("CRS=EPSG:4326", "CRS=CRS:84");
				// The bounding box is the tapped point ±0.01 degrees. Example: lon 8.5, lat 47.3
				// gives 8.49 to 8.51 and 47.29 to 47.31, formatted with N5 as "8.49000" under the
				// invariant culture.
				double xmax = lon + 0.01;
				double xmin = lon - 0.01;
				double ymin = lat - 0.01;
				double ymax = lat + 0.01;
				// Without invertaxis, a URL containing "1.3.0" gets longitude first and any other
				// URL gets latitude first; invertaxis true swaps both cases.
				if (customMap.LayersTileTemplate[0].invertaxis.ToLower()=="true")
				{
					if (strLayerUrl.Contains("1.3.0"))
					{
						strLayerUrl = strLayerUrl.Replace("{boundingbox}", String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:N5},{1:N5},{2:N5},{3:N5}", ymin, xmin, ymax, xmax));
					} else
					{
						strLayerUrl = strLayerUrl.Replace("{boundingbox}", String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:N5},{1:N5},{2:N5},{3:N5}", xmin, ymin, xmax, ymax));
					}
				} else
				{
					if (strLayerUrl.Contains("1.3.0"))
					{
						strLayerUrl = strLayerUrl.Replace("{boundingbox}", String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:N5},{1:N5},{2:N5},{3:N5}", xmin, ymin, xmax, ymax));
					} else
					{
						strLayerUrl = strLayerUrl.Replace("{boundingbox}", String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:N5},{1:N5},{2:N5},{3:N5}", ymin, xmin, ymax, xmax));
					}
				}

				string sourceLayers = "";
				var layersPos = strLayerUrl.IndexOf("&LAYERS=");
				var ii = 0;
				// Copies the LAYERS value character by character up to the next '&' or the end.
				// An overlay without LAYERS, such as a tile template, has nothing to query.
				if (layersPos < 0)
					return;
				// The 8 is the length of "&LAYERS=". Example: "...&LAYERS=a,b&STYLES=" yields
				// sourceLayers "a,b".
				while (layersPos + 8 + ii < strLayerUrl.Length && strLayerUrl[layersPos + 8 + ii] != '&')
				{
					sourceLayers += strLayerUrl[layersPos + 8 + ii++];
				}
				// Queries the same layers as drawn, as HTML, at the fixed pixel I=128, J=128 of
				// the requested image.
				strLayerUrl = strLayerUrl + "&QUERY_LAYERS=" + sourceLayers + "&INFO_FORMAT=text/html&I=128&J=128";
				// Opens the result page on top of the map in the main page's navigation stack.
				await mainPage.Navigation.PushAsync(new FeatureInfoPage(strLayerUrl), true);
			}
		}

		/// <summary>
		/// Builds each list row with swipe items for touch and context actions for long press,
		/// wired to the same handlers. SwipeItem derives from MenuItem, so the handlers' MenuItem
		/// cast works for both.
		/// </summary>
		private static ViewCell CreateViewCell(Xamarin.Forms.Grid grid)
		{
			SwipeItem swiDelete = new SwipeItem() { IconImageSource = "Delete.png", BackgroundColor = Color.Red };
			swiDelete.Invoked += Delete_Clicked;
			SwipeItem swiShare = new SwipeItem() { IconImageSource = "Teilen.png", BackgroundColor = Color.Green };
			swiShare.Invoked += Teilen_Clicked;
			SwipeItem swiPdf = new SwipeItem() { IconImageSource = "Pdf.png", BackgroundColor = Color.Blue };
			swiPdf.Invoked += Pdf_Clicked;
			SwipeItem swiSend = new SwipeItem() { IconImageSource = "Mail.png", BackgroundColor = Color.Black };
			swiSend.Invoked += Send_Clicked;
			SwipeItem swiOpen = new SwipeItem() { IconImageSource = "Open.png", BackgroundColor = Color.Black };
			swiOpen.Invoked += Open_Clicked;
			List<SwipeItem> swiLeft = new List<SwipeItem>()
				{
					swiDelete
				};
			List<SwipeItem> swiRight = new List<SwipeItem>()
				{
					swiSend,
					swiPdf,
					swiShare
				};
			List<SwipeItem> swiVorlagen = new List<SwipeItem>()
				{
					swiOpen
				};
			SwipeView swpView = new SwipeView
			{
				Content = grid,
			};
			// On Android the swipe items are dragged into view rather than revealed.
			Xamarin.Forms.PlatformConfiguration.AndroidSpecific.SwipeView.SetSwipeTransitionMode(swpView.On<Xamarin.Forms.PlatformConfiguration.Android>(), Xamarin.Forms.PlatformConfiguration.AndroidSpecific.SwipeTransitionMode.Drag);
			// Only marker values "0", "1" and "2" get delete, and, outside template mode, send,
			// PDF and share; other markers get no actions except open in template mode.
			if (auswahlPage.strMarker=="0" || auswahlPage.strMarker=="1" || auswahlPage.strMarker=="2")
			{
				swpView.LeftItems = new SwipeItems(swiLeft);
			}
			if (!auswahlPage.bVorlagen)
			{
				if (auswahlPage.strMarker=="0" || auswahlPage.strMarker=="1" || auswahlPage.strMarker=="2")
				{
					swpView.RightItems = new SwipeItems(swiRight);
				}
			}
			// Template rows get only the open action on the right.
			if (auswahlPage.bVorlagen)
			{
				swpView.RightItems = new SwipeItems(swiVorlagen);
			}
			var viewcell = new ViewCell { View = swpView };
			if (auswahlPage.strMarker=="0" || auswahlPage.strMarker=="1" || auswahlPage.strMarker=="2")
			{
				var deleteAction = new MenuItem();
				deleteAction.IconImageSource = "Delete.png";
				deleteAction.Clicked += Delete_Clicked;
				viewcell.ContextActions.Add(deleteAction);
			}
			if (!auswahlPage.bVorlagen)
			{
				if (auswahlPage.strMarker=="0" || auswahlPage.strMarker=="1" || auswahlPage.strMarker=="2")
				{
					var shareAction = new MenuItem();
					shareAction.IconImageSource = "Teilen.png";
					shareAction.Clicked += Teilen_Clicked;
					viewcell.ContextActions.Add(shareAction);
					var pdfAction = new MenuItem();
					pdfAction.IconImageSource = "Pdf.png";
					pdfAction.Clicked += Pdf_Clicked;
					viewcell.ContextActions.Add(pdfAction);
					var sendAction = new MenuItem();
					sendAction.IconImageSource = "Send.png";
					sendAction.Clicked += Send_Clicked;
					viewcell.ContextActions.Add(sendAction);
				}
			}
			if (auswahlPage.bVorlagen)
			{
				var openAction = new MenuItem();
				openAction.IconImageSource = "Open.png";
				openAction.Clicked += Open_Clicked;
				viewcell.ContextActions.Add(openAction);
			}
			return viewcell;
		}

		public static void Templates()
		{
			// The combined-list row shows a 10-pixel color bar bound to COLOR and the first value
			// bound to VALUE[0].
			templateAll = new DataTemplate(() =>
			{
				Xamarin.Forms.Grid grid = new Xamarin.Forms.Grid();
				grid.Padding = new Thickness(-1);
				grid.RowSpacing = -1;
				grid.HeightRequest = 51;
				grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10, GridUnitType.Absolute) });
				grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50, GridUnitType.Absolute) });
				BoxView boxview = new BoxView();
				boxview.SetBinding(BoxView.BackgroundColorProperty, "COLOR");
				grid.Children.Add(boxview, 0, 0);
				StackLayout stacklayout = new StackLayout { Orientation = StackOrientation.Vertical };
				grid.Children.Add(stacklayout, 1, 0);
				MyLabel lbl1 = new MyLabel { Style = (Style)Application.Current.Resources["UeberOverview"] };
				lbl1.Text = "Maßnahme-Nr.";
				stacklayout.Children.Add(lbl1);
				MyLabel lbl2 = new MyLabel { Style = (Style)Application.Current.Resources["WertOverview"] };
				lbl2.SetBinding(Label.TextProperty, "VALUE[0]");
				stacklayout.Children.Add(lbl2);
				return CreateViewCell(grid);
			});
			template = new DataTemplate[massnahmencount];
			for (int conf = 0; conf < massnahmencount; conf++)
			{
				// The field list is read once per type and captured, while the lambda runs again
				// for every row shown.
				XmlNodeList fields = configdoc.SelectNodes("WFP/CONFIG/" + GetMassnahmeName(conf) + "/TAB/FIELD");
				template[conf] = new DataTemplate(() =>
				{
					Xamarin.Forms.Grid grid = new Xamarin.Forms.Grid();
					grid.Padding = new Thickness(-1);
					grid.RowSpacing = -1;
					int maxrow = 0;
					for (int f = 0; f < fields.Count; f++)
					{
						// Every FIELD needs an OVERVIEW_DETAIL_ORDER element, because the row
						// height comes from the largest order value.
						int w = ConvertToInt(fields[f].SelectSingleNode("OVERVIEW_DETAIL_ORDER").InnerText);
						if (w > maxrow)
						{
							maxrow = w;
						}
					}
					// Example: a largest order of 3 gives a height of 61 and two explicit 20-pixel
					// rows from the loop below.
					grid.HeightRequest = maxrow * 20 + 1;
					for (int j = 1; j < maxrow; j++)
					{
						grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(20, GridUnitType.Absolute) });
					}
					int row = 0;
					for (int f = 0; f < fields.Count; f++)
					{
						int order = ConvertToInt(fields[f].SelectSingleNode("OVERVIEW_DETAIL_ORDER").InnerText);
						// Fields with an order of 0 or less are left out of the overview.
						if (order > 0)
						{
							StackLayout stacklayout = new StackLayout { Orientation = StackOrientation.Vertical };
							grid.Children.Add(stacklayout, 0, order - 1);
							MyLabel lbl1 = new MyLabel { Style = (Style)Application.Current.Resources["UeberOverview"] };
							if (fields[f].SelectSingleNode("CAPTION")!=null)
							{
								lbl1.Text = fields[f].SelectSingleNode("CAPTION").InnerText;
							}
							stacklayout.Children.Add(lbl1);
							MyLabel lbl2 = new MyLabel { Style = (Style)Application.Current.Resources["WertOverview"] };
							// row counts only the fields shown, in config order, not by their
							// order value. Example: orders 2, 0, 1 put the first field in grid row
							// 1 bound to VALUE[0] and the third in grid row 0 bound to VALUE[1].
							lbl2.SetBinding(Label.TextProperty, "VALUE[" + row++ + "]");
							stacklayout.Children.Add(lbl2);
						}
					}
					return CreateViewCell(grid);
				});
			}
		}

		private static async void Pdf_Clicked(object sender, EventArgs e)
		{
			// The row's binding context is the clsMassnahme, and its AUTOMATIONID holds the
			// entry's GUID.
			var mi = ((MenuItem)sender);
			string guid = ((clsMassnahme)mi.BindingContext).AUTOMATIONID;
			for (int conf = 0; conf < massnahmencount; conf++)
			{
				if (auswahlPage.bVorlagen)
				{
					actualdoc = vorlagedoc;
				} else
				{
					actualdoc = massnahmedoc;
				}
				// Searches the DS entries of every type in the document the page shows; the loop
				// goes on after a match, so each DS with that GUID is handled.
				XmlNode massnahmes = actualdoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(GetMassnahmeName(conf));
				XmlNodeList massnahmesList = massnahmes.SelectNodes("DS");
				for (int i = 0; i < massnahmesList.Count; i++)
				{
					if (massnahmesList[i].SelectSingleNode("GUID").InnerText == guid)
					{
						// The type index and the DS position are passed on so the selection page
						// can find the entry itself.
						await auswahlPage.CreatePdf(conf, i);
					}
				}
			}
		}

		/// <summary>
		/// Finds the entry by GUID the same way as Pdf_Clicked and hands type and position to the
		/// share method.
		/// </summary>
		private static async void Teilen_Clicked(object sender, EventArgs e)
		{
			var mi = ((MenuItem)sender);
			string guid = ((clsMassnahme)mi.BindingContext).AUTOMATIONID;
			for (int conf = 0; conf < massnahmencount; conf++)
			{
				if (auswahlPage.bVorlagen)
				{
					actualdoc = vorlagedoc;
				} else
				{
					actualdoc = massnahmedoc;
				}
				XmlNode massnahmes = actualdoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(GetMassnahmeName(conf));
				XmlNodeList massnahmesList = massnahmes.SelectNodes("DS");
				for (int i = 0; i < massnahmesList.Count; i++)
				{
					if (massnahmesList[i].SelectSingleNode("GUID").InnerText == guid)
					{
						await auswahlPage.Teilen(conf, i);
					}
				}
			}
		}
		private static async void Send_Clicked(object sender, EventArgs e)
		{
			// The short delay gives the loading dialog a chance to appear before the synchronous
			// work below.
			UserDialogs.Instance.ShowLoading("Sende...");
			await Task.Delay(100);
			var mi = ((MenuItem)sender);
			string guid = ((clsMassnahme)mi.BindingContext).AUTOMATIONID;
			for (int conf = 0; conf < massnahmencount; conf++)
			{
				if (auswahlPage.bVorlagen)
				{
					actualdoc = vorlagedoc;
				} else
				{
					actualdoc = massnahmedoc;
				}
				XmlNode massnahmes = actualdoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(GetMassnahmeName(conf));
				XmlNodeList massnahmesList = massnahmes.SelectNodes("DS");
				for (int i = 0; i < massnahmesList.Count; i++)
				{
					if (massnahmesList[i].SelectSingleNode("GUID").InnerText == guid)
					{
						// Setting MARKER to "1" marks the entry for sending; it is saved before
						// SendMassnahmen runs.
						massnahmesList[i].SelectSingleNode("MARKER").InnerText = "1";
						SaveMassnahme();
						SendMassnahmen();
						// Redraws the current tab so the row shows its new marker state.
						auswahlPage.ShowActiveTab(auswahlPage.active);
					}
				}
			}
			// The dialog closes only after every type has been searched.
			UserDialogs.Instance.HideLoading();
		}
	}
}
