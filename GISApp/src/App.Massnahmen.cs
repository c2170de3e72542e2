/*
 * Handles the record and template lists, local saving, location lookup, list filtering and syncing
 * with a remote service, all through static state shared on App: the record document
 * (massnahmedoc), the template document (vorlagedoc), the working pointer actualdoc, the config
 * document (configdoc), the list page auswahlPage and the type count massnahmencount. A record
 * type is a position in the children of WFP/CONFIG, and GetMassnahmeName turns that index into the
 * node name used under WFP/MASSNAHME in the data documents. Each DS record carries a MARKER: "1"
 * is counted as outgoing and sent by SendMassnahmen, and "2" is set on accepted or downloaded
 * records, which GetMassnahmen replaces with fresh server copies. After a send with at least one
 * accepted record, the config is fetched, then the records, then the open list and status bar are
 * redrawn.
 */
using Acr.UserDialogs;
using System;
using System.IO;
using System.ServiceModel;
using System.Threading.Tasks;
using System.Xml;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ServiceReference1;
using System.Text;

[assembly: XamlCompilation(XamlCompilationOptions.Compile)]
namespace GISApp
{
    public partial class App : Application
    {
        /// <summary>
        /// Reads the AUTOMATIONID of the tapped list item as its GUID. It then points actualdoc at
        /// the template or the record document, chosen by the list's bVorlagen flag, and opens
        /// EditPage for that GUID on the active tab. actualdoc is set before the page is pushed, so
        /// it matches the list the item came from.
        /// </summary>
        private static async void Open_Clicked(object sender, EventArgs e)
        {
            var mi = ((MenuItem)sender);
            string guid = ((clsMassnahme)mi.BindingContext).AUTOMATIONID;
            if (auswahlPage.bVorlagen)
            {
                actualdoc = vorlagedoc;
            }
            else
            {
                actualdoc = massnahmedoc;
            }
            await auswahlPage.Navigation.PushAsync(new EditPage(auswahlPage.active, guid, false));
        }

        /// <summary>
        /// After the user confirms, searches every configured type for DS nodes whose GUID matches
        /// the tapped item. A record whose KOPF has an ID child is kept and stamped with a deletion
        /// time. Templates, and records without that ID, are removed from the document. After each
        /// match the document is saved and the active tab is redrawn.
        /// </summary>
        private static async void Delete_Clicked(object sender, EventArgs e)
        {
            MenuItem mi = ((MenuItem)sender);
            string guid = ((clsMassnahme)mi.BindingContext).AUTOMATIONID;
            bool result;

            if (auswahlPage.bVorlagen)
                result = await UserDialogs.Instance.ConfirmAsync("Vorlage löschen?", null, "Ok", "Abbrechen");
            else
                result = await UserDialogs.Instance.ConfirmAsync("Maßnahme löschen?", null, "Ok", "Abbrechen");

            if (result)
            {

                // Backup with "DELE" runs before anything is changed, and only when the AutoBackup
                // app property is true.
                if ((bool)Xamarin.Forms.Application.Current.Properties["AutoBackup"] == true)
                {
                    ClearFiles("DELE");
                    Backup("DELE");
                }

                // The list item does not say which type it belongs to, so the GUID is looked for
                // under every type index from 0 to massnahmencount - 1.
                for (int j = 0; j < massnahmencount; j++)
                {
                    // actualdoc must match the bVorlagen flag, because SaveMassnahme picks the
                    // file name from the flag but writes actualdoc.
                    if (auswahlPage.bVorlagen)
                    {
                        actualdoc = vorlagedoc;
                    }
                    else
                    {
                        actualdoc = massnahmedoc;
                    }
                    // The type node must already exist under WFP/MASSNAHME. SendMassnahmen,
                    // GetMassnahmen and RefreshStatusBar create missing ones.
                    XmlNode m_node = actualdoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(GetMassnahmeName(j));
                    XmlNodeList ds_nodes = m_node.SelectNodes("DS");
                    for (int i2 = 0; i2 < ds_nodes.Count; i2++)
                    {
                        if (ds_nodes[i2].SelectSingleNode("GUID").InnerText == guid)
                        {
                            // Soft delete applies only to records, not templates. The
                            // DATUM_GELOESCHT element is added on first delete and overwritten on
                            // later ones. Filter hides any DS whose DATUM_GELOESCHT is not empty.
                            if (auswahlPage.bVorlagen == false && ds_nodes[i2].SelectSingleNode("KOPF").SelectSingleNode("ID") != null)
                            {
                                if (ds_nodes[i2].SelectSingleNode("KOPF").SelectSingleNode("DATUM_GELOESCHT") == null)
                                {
                                    XmlElement attr_gel = actualdoc.CreateElement("DATUM_GELOESCHT");
                                    ds_nodes[i2].SelectSingleNode("KOPF").AppendChild(attr_gel);
                                }
                                DateTime d = DateTime.Now;
                                // The stamp has the form yyyyMMdd_HHmmss in local time. For
                                // example, 9:05:07 on the 3rd of May gives the four-digit year
                                // followed by 0503_090507.
                                ds_nodes[i2].SelectSingleNode("KOPF").SelectSingleNode("DATUM_GELOESCHT").InnerText = $"{d.Year:0000}{d.Month:00}{d.Day:00}_{d.Hour:00}{d.Minute:00}{d.Second:00}";
                            }
                            else
                            {
                                m_node.RemoveChild(ds_nodes[i2]);
                            }
                            // The save runs on every match, so the file on disk reflects the
                            // change before the list is redrawn.
                            SaveMassnahme();

                            auswahlPage.ShowActiveTab(auswahlPage.active);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes actualdoc, indented by FormatXml, to Vorlage.xml when the template list is shown
        /// and to Massnahme.xml otherwise. Callers must set actualdoc to the document that matches
        /// that flag first.
        /// </summary>
        public static void SaveMassnahme()
        {
            if (auswahlPage.bVorlagen)
            {
                DependencyService.Get<IInterfaceMethods>().SaveText("", "Vorlage.xml", FormatXml(actualdoc));
            }
            else
            {
                DependencyService.Get<IInterfaceMethods>().SaveText("", "Massnahme.xml", FormatXml(actualdoc));
            }
        }

        /// <summary>
        /// Returns the cached last known position if there is one. Otherwise it asks for a new
        /// medium-accuracy fix with a 10-second timeout. Any exception, including unsupported,
        /// disabled or denied location, ends in null, so callers must handle a null result.
        /// </summary>
        public static async Task<Location> GetPosition()
        {

            try
            {
                Location location = await Geolocation.GetLastKnownLocationAsync();
                if (location == null)
                {
                    location = await Geolocation.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(10)));
                }
                return location;
            }
            catch (FeatureNotSupportedException)
            {
                // Handle not supported on device exception

            }
            catch (FeatureNotEnabledException)
            {
                // Handle not enabled on device exception

            }
            catch (PermissionException)
            {
                // Handle permission exception

            }
            catch (Exception)
            {
                // Unable to get location

            }
            return null;
        }

        /// <summary>
        /// Gives the element name of the typ-th child of WFP/CONFIG. The order of those children
        /// defines every type index used in this class, and typ must lie within their count.
        /// </summary>
        public static string GetMassnahmeName(int typ)
        {
            return configdoc.SelectSingleNode("WFP").SelectSingleNode("CONFIG").ChildNodes[typ].Name;
        }

        /// <summary>
        /// Decides whether a DS record appears on list tab active. Records stamped as deleted are
        /// always hidden. Next come the configured per-field filters, which only ever clear
        /// visibility, so they combine with AND. Last comes the free-text search in suche, which
        /// keeps the record if any field matches.
        /// </summary>
        public static bool Filter(XmlNode ds, int active, string suche)
        {
            bool visible = true;

            // wird gelöschte Feld gefunden? Dann aus Liste entfernen
            if (ds.SelectSingleNode("KOPF").SelectSingleNode("DATUM_GELOESCHT") != null && ds.SelectSingleNode("KOPF").SelectSingleNode("DATUM_GELOESCHT").InnerText != "") return false;

            // Field filters apply only to records, never templates, and only when the type's
            // FILTER_AKTIV is "1".
            if (configdoc.SelectSingleNode("WFP").SelectSingleNode("CONFIG").ChildNodes[active].SelectSingleNode("FILTER_AKTIV").InnerText == "1" && auswahlPage.bVorlagen == false)
            {
                // The XPath union picks both TAB and TAB_TABLE children of this type's config.
                // Only TAB entries are used below. Both halves name the same type, one through
                // GetMassnahmeName and one by reading the child directly.
                XmlNodeList n_list = configdoc.SelectNodes($"WFP/CONFIG/{GetMassnahmeName(active)}/TAB | WFP/CONFIG/{configdoc.SelectSingleNode("WFP").SelectSingleNode("CONFIG").ChildNodes[active].Name}/TAB_TABLE");

                for (int i = 0; i < n_list.Count; i++)
                {
                    if (n_list[i].Name == "TAB")
                    {
                        XmlNodeList field_list = n_list[i].SelectNodes("FIELD");

                        for (int j = 0; j < field_list.Count; j++)
                        {
                            // A FIELD counts as a filter only when its FILTER child holds "1".
                            if (field_list[j].SelectSingleNode("FILTER") != null && field_list[j].SelectSingleNode("FILTER").InnerText == "1")
                            {
                                // A filter field without a stored value gets "aus;;" written into
                                // configdoc in memory. That reads as mode off with empty bounds,
                                // so the record passes.
                                if (field_list[j].SelectSingleNode("FILTER_VALUE") == null)
                                {
                                    XmlElement attr_fv = configdoc.CreateElement("FILTER_VALUE");
                                    attr_fv.InnerText = $"aus;;";
                                    field_list[j].AppendChild(attr_fv);
                                }

                                // FILTER_VALUE holds mode;from;to. For example, "von-bis;10;20"
                                // splits into mode von-bis, from 10 and to 20. Any mode other than
                                // "aus" is applied.
                                string[] filter_daten = field_list[j].SelectSingleNode("FILTER_VALUE").InnerText.Split(';');

                                if (filter_daten[0] != "aus")
                                {
                                    string feld = field_list[j].SelectSingleNode("NAME").InnerText;
                                    string datatype = field_list[j].SelectSingleNode("DATATYPE").InnerText;

                                    // The DS child named by the TAB's NAME holds the field values.
                                    // A record lacking that section or field is not hidden by this
                                    // filter.
                                    if (ds.SelectSingleNode(n_list[i].SelectSingleNode("NAME").InnerText) != null)
                                    {

                                        if (ds.SelectSingleNode(n_list[i].SelectSingleNode("NAME").InnerText).SelectSingleNode(feld) != null)
                                        {
                                            string wert = ds.SelectSingleNode(n_list[i].SelectSingleNode("NAME").InnerText).SelectSingleNode(feld).InnerText;

                                            // Dates are compared by mode. von-bis hides values
                                            // outside the inclusive from-to range. größer hides
                                            // values before from. kleiner hides values after from.
                                            // gleich hides any value that differs from from. Only
                                            // von-bis reads the to bound.
                                            if (datatype == "datetime")
                                            {
                                                DateTime wert_dati = ConvertStringToDateNoNull(wert);
                                                DateTime wert_von = ConvertStringToDateNoNull(filter_daten[1]);
                                                DateTime wert_bis = ConvertStringToDateNoNull(filter_daten[2]);

                                                if (filter_daten[0] == "von-bis")
                                                {
                                                    if (wert_dati < wert_von || wert_dati > wert_bis)
                                                        visible = false;
                                                }

                                                if (filter_daten[0] == "größer" && wert_dati < wert_von)
                                                    visible = false;

                                                if (filter_daten[0] == "kleiner" && wert_dati > wert_von)
                                                    visible = false;

                                                if (filter_daten[0] == "gleich" && wert_dati != wert_von)
                                                    visible = false;
                                            }

                                            // The comparison ignores case, so a stored "True"
                                            // passes a filter of "true".
                                            if (datatype == "boolean")
                                            {
                                                string wert_filter = filter_daten[1];

                                                if (wert.ToLower() != wert_filter.ToLower()) visible = false;
                                            }

                                            // Numbers go through ConvertToDouble, so "15,5" and
                                            // "15.5" both read as 15.5. With "von-bis;10;20", 15.5
                                            // stays and 25 is hidden. With "größer;10;", a value
                                            // of exactly 10 stays, because only smaller values are
                                            // hidden. Text that cannot be parsed counts as 0.
                                            if (datatype.StartsWith("numeric"))
                                            {
                                                double wert_dati = ConvertToDouble(wert);
                                                double wert_von = ConvertToDouble(filter_daten[1]);
                                                double wert_bis = ConvertToDouble(filter_daten[2]);

                                                if (filter_daten[0] == "von-bis")
                                                {
                                                    if (wert_dati < wert_von || wert_dati > wert_bis)
                                                        visible = false;
                                                }

                                                if (filter_daten[0] == "größer" && wert_dati < wert_von)
                                                    visible = false;

                                                if (filter_daten[0] == "kleiner" && wert_dati > wert_von)
                                                    visible = false;

                                                if (filter_daten[0] == "gleich" && wert_dati != wert_von)
                                                    visible = false;
                                            }

                                            // Text fields pass when they contain the filter text,
                                            // ignoring case. For example, "Nordhang" passes a
                                            // filter of "hang".
                                            if (datatype.StartsWith("varchar"))
                                            {
                                                string wert_filter = filter_daten[1];

                                                if (wert.ToLower().Contains(wert_filter.ToLower()) == false) visible = false;
                                            }
                                        }
                                    }
                                }

                            }
                        }
                    }
                }

            }

            // SuchTest
            if (suche != null)
            {
                // The search runs only on records that are still visible, and only when suche is
                // not null. It starts from hidden and shows the record if any existing TAB field
                // contains the search text, ignoring case. An empty search text matches any
                // existing field, so only records with none of the configured fields are then
                // hidden.
                if (visible == true)
                {
                    visible = false;

                    XmlNodeList n_list = configdoc.SelectNodes($"WFP/CONFIG/{GetMassnahmeName(active)}/TAB | WFP/CONFIG/{configdoc.SelectSingleNode("WFP").SelectSingleNode("CONFIG").ChildNodes[active].Name}/TAB_TABLE");

                    for (int i = 0; i < n_list.Count; i++)
                    {
                        if (n_list[i].Name == "TAB")
                        {
                            XmlNodeList field_list = n_list[i].SelectNodes("FIELD");

                            for (int j = 0; j < field_list.Count; j++)
                            {
                                string feld = field_list[j].SelectSingleNode("NAME").InnerText;
                                string datatype = field_list[j].SelectSingleNode("DATATYPE").InnerText;

                                if (ds.SelectSingleNode(n_list[i].SelectSingleNode("NAME").InnerText) != null && ds.SelectSingleNode(n_list[i].SelectSingleNode("NAME").InnerText).SelectSingleNode(feld) != null && ds.SelectSingleNode(n_list[i].SelectSingleNode("NAME").InnerText).SelectSingleNode(feld).InnerText.ToLower().Contains(suche.ToLower()))
                                {
                                    visible = true;
                                }
                            }
                        }
                    }
                }
            }

            return visible;
        }

        /// <summary>
        /// Set while SendMassnahmen runs, so a second call returns at once instead of sending the
        /// same records twice.
        /// </summary>
        static bool IsSenden = false;
        /// <summary>
        /// Sends every record marked "1" to the service, one request per record. Each request
        /// carries a copy of the record document that keeps all other WFP content but holds only
        /// that one record under its type, with its pictures embedded as base64 and its MARKER
        /// stripped. An empty reply means the record was accepted, and its local marker becomes
        /// "2". If any record was accepted, the document is saved and config and records are
        /// fetched again.
        /// </summary>
        public static void SendMassnahmen()
        {
            if (IsSenden == true) return;
            IsSenden = true;
            // The flag is cleared however the run ends, so a failed send does not block all later ones.
            try
            {
                string url = ((string)Xamarin.Forms.Application.Current.Properties["Server"]).ToLower();
                if (url.EndsWith("/"))
                {
                    url = url.TrimEnd('/');
                }
                if (url.EndsWith("/service.svc"))
                {
                    url = url.Replace("/service.svc", "");
                }
                url = url + "/service.svc";
                string user = (string)Xamarin.Forms.Application.Current.Properties["Benutzer"];
                // Waits on the secure-storage read. A missing password is sent as an empty string.
                string password = SecureStorage.GetAsync("Passwort").Result ?? "";
                // Only the major and minor parts of the app assembly version are sent, joined by a
                // dot.
                string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Major.ToString() + "." + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString();
                // An https server gets TLS; the default binding takes plain http only.
                BasicHttpBinding vBinding = new BasicHttpBinding(url.StartsWith("https://") ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None);
                EndpointAddress vEndPoint = new EndpointAddress($"{url}");
                // All size limits are raised to the largest int, because the default caps would
                // reject large XML payloads such as records with embedded pictures.
                vBinding.MaxBufferPoolSize = int.MaxValue;
                vBinding.MaxBufferSize = int.MaxValue;
                vBinding.MaxReceivedMessageSize = int.MaxValue;
                // Each service call may take up to one minute to send before it fails.
                vBinding.SendTimeout = TimeSpan.FromMinutes(1);
                ChannelFactory<IService> channel = new ChannelFactory<IService>(vBinding, vEndPoint);
                IService proxy = channel.CreateChannel();
                // Set once at least one record has been accepted. It decides whether saving and
                // refetching happen after the loop.
                bool aktualisieren = false;

                for (int i = 0; i < massnahmencount; i++)
                {
                    // A type with no node yet gets an empty one, so the DS lookup below cannot
                    // fail on a null node.
                    if (massnahmedoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(GetMassnahmeName(i)) == null)
                    {
                        XmlElement m_node = massnahmedoc.CreateElement(GetMassnahmeName(i));
                        massnahmedoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").AppendChild(m_node);
                    }
                    XmlNodeList ds_nodes = massnahmedoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(GetMassnahmeName(i)).SelectNodes("DS");
                    if (ds_nodes != null)
                    {
                        for (int j = 0; j < ds_nodes.Count; j++)
                        {
                            if (ds_nodes[j].SelectSingleNode("MARKER").InnerText == "1")
                            {
                                // AddAppInfo runs on massnahmedoc before the copy is made, so
                                // whatever it adds is carried into doc2.
                                auswahlPage.AddAppInfo(massnahmedoc);

                                // alles außer DATEN löschen
                                XmlDocument doc2 = new XmlDocument();
                                // doc2 starts as a full copy of the record document. Its MASSNAHME
                                // is then replaced by one that holds only the current type node.
                                doc2.LoadXml(massnahmedoc.InnerXml);
                                doc2.SelectSingleNode("WFP").RemoveChild(doc2.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME"));
                                XmlElement m_node = doc2.CreateElement("MASSNAHME");
                                doc2.SelectSingleNode("WFP").AppendChild(m_node);
                                m_node = doc2.CreateElement(GetMassnahmeName(i));
                                doc2.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").AppendChild(m_node);
                                // The j-th DS is cloned from the live document and imported, so
                                // the base64 swap below changes only the copy. The local PICTURE
                                // value stays a file reference.
                                XmlNode node = massnahmedoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(GetMassnahmeName(i)).SelectNodes("DS")[j].CloneNode(true);
                                XmlNode importedNode = doc2.ImportNode(node, true);
                                if (importedNode.SelectSingleNode("EINSATZFLAECHE_GEO") != null)
                                {
                                    XmlNodeList geos = importedNode.SelectSingleNode("EINSATZFLAECHE_GEO").SelectNodes("DS_GEO");
                                    for (int n = 0; n < geos.Count; n++)
                                    {
                                        if (geos[n].SelectSingleNode("TYP").InnerText == "PICTURE")
                                        {
                                            // The value stored in PICTURE is passed to
                                            // LoadPicture, and the returned bytes are sent as
                                            // base64. GetMassnahmen reverses this step for
                                            // downloaded records.
                                            string base64Img = Convert.ToBase64String(DependencyService.Get<IInterfaceMethods>().LoadPicture(geos[n].SelectSingleNode("PICTURE").InnerText));
                                            geos[n].SelectSingleNode("PICTURE").InnerText = base64Img;
                                        }
                                    }
                                }

                                doc2.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(GetMassnahmeName(i)).AppendChild(importedNode);
                                // The marker is stripped from the copy only, so the local record
                                // keeps its state until the reply is known.
                                doc2.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(GetMassnahmeName(i)).SelectSingleNode("DS").RemoveChild(doc2.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(GetMassnahmeName(i)).SelectSingleNode("DS").SelectSingleNode("MARKER"));

                                string filename = "temp.xml";
                                string FilePath = Path.Combine(FileSystem.CacheDirectory, filename);
                                // Unicode normalisation is applied to the serialised copy, and the
                                // result is the payload.
                                string rc = doc2.OuterXml.Normalize();
                                string ta = "";
                                try
                                {
                                    DependencyService.Get<IInterfaceMethods>().WriteLog("Log", "log.txt", "Sende " + ds_nodes[j].SelectSingleNode("GUID").InnerText);
                                    // An empty reply means the record was accepted. Any other
                                    // reply is read as an error: its text goes to the log, and the
                                    // full reply is saved in Log as the record's GUID plus ".xml".
                                    ta = proxy.postFMP(user, password, version, rc);
                                    if (ta == "")
                                    {
                                        aktualisieren = true;
                                        // Marker "2" takes the record out of the outbox count. The
                                        // GetMassnahmen call below removes it and inserts the
                                        // server's copy.
                                        ds_nodes[j].SelectSingleNode("MARKER").InnerText = "2";
                                    }
                                    else
                                    {
                                        DependencyService.Get<IInterfaceMethods>().WriteLog("Log", "log.txt", GetErrorMessage(ta));
                                        DependencyService.Get<IInterfaceMethods>().SaveText($"Log", Path.GetFileName(ds_nodes[j].SelectSingleNode("GUID").InnerText + ".xml"), ta);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failed call is logged and the loop moves to the next
                                    // record. The marker stays "1", so the record is sent again on
                                    // the next run.
                                    DependencyService.Get<IInterfaceMethods>().WriteLog("Log", "log.txt", ex.Message);
                                }

                            }
                        }
                    }
                }
                channel.Abort();
                if (aktualisieren)
                {
                    // Markers are saved before the refetch. GetConfig runs before GetMassnahmen,
                    // so type names come from the new config.
                    DependencyService.Get<IInterfaceMethods>().SaveText("", "Massnahme.xml", FormatXml(massnahmedoc));
                    GetConfig();
                    GetMassnahmen();
                    // This expects the main page to be a FlyoutPage whose Detail is a
                    // NavigationPage. The visible page is redrawn only when it is the selection
                    // list.
                    Page s = ((FlyoutPage)Xamarin.Forms.Application.Current.MainPage).Detail;
                    Page currentPage = ((NavigationPage)s).CurrentPage;
                    if (currentPage is AuswahlPage)
                    {
                        ((AuswahlPage)currentPage).ShowActiveTab(auswahlPage.active);
                    }
                    RefreshStatusBar();
                }
            }
            finally
            {
                IsSenden = false;
            }
        }

        /// <summary>
        /// Builds the same service endpoint as SendMassnahmen and asks for the config. A reply
        /// without error text is saved as Config.xml and loaded through InitConfig. An empty reply
        /// also counts as no error and is saved as is. Error text and exceptions are only logged,
        /// and the channel is aborted either way.
        /// </summary>
        public static void GetConfig()
        {
            string url = ((string)Xamarin.Forms.Application.Current.Properties["Server"]).ToLower();
            if (url.EndsWith("/"))
            {
                url = url.TrimEnd('/');
            }
            if (url.EndsWith("/service.svc"))
            {
                url = url.Replace("/service.svc", "");
            }
            url = url + "/service.svc";
            string user = (string)Xamarin.Forms.Application.Current.Properties["Benutzer"];
            string password = SecureStorage.GetAsync("Passwort").Result ?? "";
            string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Major.ToString() + "." + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString();
            // An https server gets TLS; the default binding takes plain http only.
            BasicHttpBinding vBinding = new BasicHttpBinding(url.StartsWith("https://") ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None);
            EndpointAddress vEndPoint = new EndpointAddress($"{url}");
            vBinding.MaxBufferPoolSize = int.MaxValue;
            vBinding.MaxBufferSize = int.MaxValue;
            vBinding.MaxReceivedMessageSize = int.MaxValue;
            vBinding.SendTimeout = TimeSpan.FromMinutes(1);
            ChannelFactory<IService> channel = new ChannelFactory<IService>(vBinding, vEndPoint);
            IService proxy = channel.CreateChannel();

            string ta = "";
            try
            {
                ta = proxy.getFMPConfig(user, password, version);
                string error = GetErrorMessage(ta);
                if (error == "")
                {
                    DependencyService.Get<IInterfaceMethods>().SaveText("", "Config.xml", ta);
                    InitConfig();
                }
                else
                {
                    DependencyService.Get<IInterfaceMethods>().WriteLog("Log", "log.txt", error);
                }
            }
            catch (Exception ex)
            {
                DependencyService.Get<IInterfaceMethods>().WriteLog("Log", "log.txt", ex.Message);
            }
            finally
            {
                channel.Abort();
            }
        }

        /// <summary>
        /// Fetches the layer definitions. It returns true only when the reply has no error text,
        /// has been saved as Layers.xml, has been loaded by InitLayers and, if the map page exists,
        /// has been applied there. Otherwise it logs and returns false.
        /// </summary>
        public static bool GetLayers()
        {
            string url = ((string)Xamarin.Forms.Application.Current.Properties["Server"]).ToLower();
            if (url.EndsWith("/"))
            {
                url = url.TrimEnd('/');
            }
            if (url.EndsWith("/service.svc"))
            {
                url = url.Replace("/service.svc", "");
            }
            url = url + "/service.svc";
            string user = (string)Xamarin.Forms.Application.Current.Properties["Benutzer"];
            string password = SecureStorage.GetAsync("Passwort").Result ?? "";
            string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Major.ToString() + "." + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString();
            // An https server gets TLS; the default binding takes plain http only.
            BasicHttpBinding vBinding = new BasicHttpBinding(url.StartsWith("https://") ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None);
            EndpointAddress vEndPoint = new EndpointAddress($"{url}");
            vBinding.MaxBufferPoolSize = int.MaxValue;
            vBinding.MaxBufferSize = int.MaxValue;
            vBinding.MaxReceivedMessageSize = int.MaxValue;
            vBinding.SendTimeout = TimeSpan.FromMinutes(1);
            ChannelFactory<IService> channel = new ChannelFactory<IService>(vBinding, vEndPoint);
            IService proxy = channel.CreateChannel();

            string ta = "";
            try
            {
                ta = proxy.getFMPLayers(user, password, version);
                string error = GetErrorMessage(ta);
                if (error == "")
                {
                    DependencyService.Get<IInterfaceMethods>().SaveText("", "Layers.xml", ta);
                    InitLayers();
                    if (mainPage != null) mainPage.InitLayers();
                    return true;
                }
                else
                {
                    DependencyService.Get<IInterfaceMethods>().WriteLog("Log", "log.txt", error);
                }
            }
            catch (Exception ex)
            {
                DependencyService.Get<IInterfaceMethods>().WriteLog("Log", "log.txt", ex.Message);
            }
            finally
            {
                channel.Abort();
            }
            return false;
        }

        /// <summary>
        /// Fetches all records from the service and merges them type by type. Local records marked
        /// "2" are dropped, and every server record is added with marker "2", so records still
        /// marked "1" or "0" on the device survive the merge. Server pictures are written to files
        /// first. It returns true once every type is processed, and returns false after logging any
        /// error text or exception.
        /// </summary>
        public static bool GetMassnahmen()
        {
            string url = ((string)Xamarin.Forms.Application.Current.Properties["Server"]).ToLower();
            if (url.EndsWith("/"))
            {
                url = url.TrimEnd('/');
            }
            if (url.EndsWith("/service.svc"))
            {
                url = url.Replace("/service.svc", "");
            }
            url = url + "/service.svc";
            string user = (string)Xamarin.Forms.Application.Current.Properties["Benutzer"];
            string password = SecureStorage.GetAsync("Passwort").Result ?? "";
            string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Major.ToString() + "." + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.Minor.ToString();
            // An https server gets TLS; the default binding takes plain http only.
            BasicHttpBinding vBinding = new BasicHttpBinding(url.StartsWith("https://") ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None);
            EndpointAddress vEndPoint = new EndpointAddress($"{url}");
            vBinding.MaxBufferPoolSize = int.MaxValue;
            vBinding.MaxBufferSize = int.MaxValue;
            vBinding.MaxReceivedMessageSize = int.MaxValue;
            vBinding.SendTimeout = TimeSpan.FromMinutes(1);
            ChannelFactory<IService> channel = new ChannelFactory<IService>(vBinding, vEndPoint);
            IService proxy = channel.CreateChannel();

            string ta = "";
            try
            {
                ta = proxy.getFMP(user, password, version);
                string error = GetErrorMessage(ta);
                if (error == "")
                {
                    XmlDocument MassnahmedocNEW = new XmlDocument();
                    // An empty or malformed reply throws here. The outer catch logs it and the
                    // method returns false.
                    MassnahmedocNEW.LoadXml(ta);

                    // komplette Ansicht durchgehen
                    for (int i = 0; i < massnahmencount; i++)
                    {
                        // damit der folgende Code für alle Maßnahmen und Vorlagen funktioniert
                        if (massnahmedoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(GetMassnahmeName(i)) == null)
                        {
                            XmlElement m_node = massnahmedoc.CreateElement(GetMassnahmeName(i));
                            massnahmedoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").AppendChild(m_node);
                        }
                        // Daten auf dem Gerät suchen
                        XmlNode m_node2 = massnahmedoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(GetMassnahmeName(i));
                        XmlNodeList ds_nodes2 = m_node2.SelectNodes("DS");
                        if (ds_nodes2 != null)
                        {
                            // auf dem Gerät bereits synchronisierte Maßnahmen löschen (MARKER = 2)
                            for (int j = 0; j < ds_nodes2.Count; j++)
                            {
                                // Only records already marked as synced are removed. Records still
                                // waiting to be sent are kept.
                                if (ds_nodes2[j].SelectSingleNode("MARKER").InnerText == "2")
                                    ds_nodes2[j].ParentNode.RemoveChild(ds_nodes2[j]);
                            }
                        }

                        // Daten aus der Synkro einfügen
                        if (MassnahmedocNEW.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(GetMassnahmeName(i)) == null)
                        {
                            XmlElement m_node = MassnahmedocNEW.CreateElement(GetMassnahmeName(i));
                            MassnahmedocNEW.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").AppendChild(m_node);
                        }
                        // Daten der Synkro suchen
                        XmlNode m_node1 = MassnahmedocNEW.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(GetMassnahmeName(i));
                        XmlNodeList ds_nodes1 = m_node1.SelectNodes("DS");
                        if (ds_nodes1 != null)
                        {
                            for (int j = 0; j < ds_nodes1.Count; j++)
                            {
                                // Markierung für Aktualisierung setzen
                                if (ds_nodes1[j].SelectSingleNode("MARKER") == null)
                                {
                                    XmlElement attrp2_man = MassnahmedocNEW.CreateElement("MARKER");
                                    ds_nodes1[j].AppendChild(attrp2_man);
                                }
                                // Every downloaded record is marked "2", whatever it carried, so
                                // the next fetch replaces it and the outbox count ignores it.
                                ds_nodes1[j].SelectSingleNode("MARKER").InnerText = "2";

                                // Bilder aus Base64 decoden und speichern
                                if (ds_nodes1[j].SelectSingleNode("EINSATZFLAECHE_GEO") != null)
                                {
                                    XmlNodeList geos = ds_nodes1[j].SelectSingleNode("EINSATZFLAECHE_GEO").SelectNodes("DS_GEO");
                                    for (int n = 0; n < geos.Count; n++)
                                    {
                                        if (geos[n].SelectSingleNode("TYP").InnerText == "PICTURE")
                                        {
                                            // The base64 picture is written to Pictures as a file
                                            // named from the picture's GUID. PICTURE then holds
                                            // the name returned by SavePicture, which LoadPicture
                                            // reads when the record is sent back. Path.GetFileName
                                            // keeps only the last path part of that name.
                                            byte[] imageBytes = Convert.FromBase64String(geos[n].SelectSingleNode("PICTURE").InnerText);
                                            // damit kein Namenskonflikt entsteht GUID als Präfix verwenden
                                            string pictureName = Path.GetFileName(geos[n].SelectSingleNode("GUID").InnerText + ".jpg");
                                            string fName = DependencyService.Get<IInterfaceMethods>().SavePicture(imageBytes, "Pictures", pictureName);
                                            geos[n].SelectSingleNode("PICTURE").InnerText = fName;
                                        }
                                    }
                                }
                                // Daten aus der Synkro auf dem Gerät einfügen
                                XmlNode wfpNodeNEW = massnahmedoc.ImportNode(ds_nodes1[j], true);
                                m_node2.AppendChild(wfpNodeNEW);
                            }
                        }
                        // Gesamtes Dokument speichern
                        DependencyService.Get<IInterfaceMethods>().SaveText("", "Massnahme.xml", FormatXml(massnahmedoc));
                        // Karte aktualisieren (kein Refresh wegen Zoom und Neuladen von nicht benötigtem Content)
                        if (mainPage != null) mainPage.InitMapObjects();
                    }
                    return true;
                }
                else
                {
                    DependencyService.Get<IInterfaceMethods>().WriteLog("Log", "log.txt", error);
                }
            }
            catch (Exception ex)
            {
                DependencyService.Get<IInterfaceMethods>().WriteLog("Log", "log.txt", ex.Message);
            }
            finally
            {
                channel.Abort();
            }

            return false;
        }

        /// <summary>
        /// An empty reply gives "". Otherwise the reply is parsed and the text of
        /// LOG_SERVICE/ERROR/TEXT is returned, or "" if that path is missing. For example,
        /// "&lt;LOG_SERVICE&gt;&lt;ERROR&gt;&lt;TEXT&gt;x&lt;/TEXT&gt;&lt;/ERROR&gt;&lt;/LOG_SERVICE&gt;"
        /// gives "x". A reply that is not XML throws to the caller.
        /// </summary>
        public static string GetErrorMessage(string xml_ta)
        {
            if (xml_ta != "")
            {
                XmlDocument xml_doc = new XmlDocument();
                xml_doc.LoadXml(xml_ta);
                if (xml_doc.SelectSingleNode("LOG_SERVICE") != null && xml_doc.SelectSingleNode("LOG_SERVICE").SelectSingleNode("ERROR") != null && xml_doc.SelectSingleNode("LOG_SERVICE").SelectSingleNode("ERROR").SelectSingleNode("TEXT") != null)
                    return xml_doc.SelectSingleNode("LOG_SERVICE").SelectSingleNode("ERROR").SelectSingleNode("TEXT").InnerText;
            }
            return "";
        }

        /// <summary>
        /// Counts records marked "1" over all types and shows the total as the outbox label. For
        /// example, two pending records in one type and one in another show "Postausgang (3)". On
        /// the way it fills gaps: a missing type node is created, and a DS without a MARKER gets
        /// "0".
        /// </summary>
        public static void RefreshStatusBar()
        {

            int c = 0;
            for (int i = 0; i < massnahmencount; i++)
            {
                XmlNodeList n_list = configdoc.SelectSingleNode("WFP").SelectSingleNode("CONFIG").ChildNodes[i].SelectNodes("TAB");

                if (massnahmedoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(GetMassnahmeName(i)) == null)
                {
                    XmlElement m_node = massnahmedoc.CreateElement(GetMassnahmeName(i));
                    m_node.InnerText = "0";
                    massnahmedoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").AppendChild(m_node);
                }
                XmlNodeList ds_nodes = massnahmedoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(GetMassnahmeName(i)).SelectNodes("DS");
                if (ds_nodes != null)
                {
                    for (int j = 0; j < ds_nodes.Count; j++)
                    {
                        if (ds_nodes[j].SelectSingleNode("MARKER") == null)
                        {
                            XmlElement attr = massnahmedoc.CreateElement("MARKER");
                            attr.InnerText = "0";
                            ds_nodes[j].AppendChild(attr);
                        }
                        if (ds_nodes[j].SelectSingleNode("MARKER").InnerText == "1")
                            c++;
                    }
                }
            }
            viewStatus.labelPostausgang.Text = "Postausgang (" + c.ToString() + ")";
        }

        /// <summary>
        /// Only whether a fix arrives within 5 seconds matters, not where it is. Success shows the
        /// green finder, and any exception shows the red one.
        /// </summary>
        public static async void RefreshGps()
        {
            string finder = "finder_red.png";
            Color color = Color.Red;
            try
            {
                Location location = await Geolocation.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(5)));
                color = Color.Green;
                finder = "finder_green.png";
            }
            catch { }
            viewStatus.labelGps.TextColor = color;
            viewStatus.iconGps.Source = finder;
        }

        /// <summary>
        /// Parses the document's InnerXml into a fresh document and writes it, indented and UTF-8
        /// encoded, into a memory stream that is read back as a string. If the text cannot be
        /// parsed again, the unformatted InnerXml is returned instead.
        /// </summary>
        public static string FormatXml(XmlDocument doc)
        {
            string Result = "";

            MemoryStream MS = new MemoryStream();
            XmlTextWriter xmlTW = new XmlTextWriter(MS, Encoding.UTF8);

            XmlDocument doc2 = new XmlDocument();
            try
            {
                doc2.LoadXml(doc.InnerXml);
                xmlTW.Formatting = System.Xml.Formatting.Indented;
                doc2.WriteContentTo(xmlTW);
                xmlTW.Flush();
                MS.Flush();

                // The stream is rewound after flushing, otherwise the reader would start at the
                // end and return an empty string.
                MS.Position = 0;
                StreamReader SR = new StreamReader(MS);

                Result = SR.ReadToEnd();
            }
            catch (XmlException)
            {
                return doc.InnerXml;
            }
            MS.Close();
            xmlTW.Close();
            return Result;
        }

        /// <summary>
        /// Uses Convert.ToInt32 and turns any failure into 0. For example, "12" gives 12, while
        /// "abc" and "12.5" give 0.
        /// </summary>
        public static int ConvertToInt(object obj)
        {
            int n = 0;
            try
            {
                n = Convert.ToInt32(obj);
            }
            catch
            {
                n = 0;
            }
            return n;
        }

        /// <summary>
        /// For a string, commas become dots first, so "3,75" and "3.75" both give 3.75. Any failure
        /// to convert gives 0.
        /// </summary>
        public static double ConvertToDouble(object obj)
        {
            double n = 0;
            try
            {
                if (obj is string)
                {
                    obj = ((string)obj).Replace(',', '.');
                }
                // A culture created this way has a writable NumberFormat, which is what allows the
                // decimal separator to be set to a dot.
                System.Globalization.NumberFormatInfo nfi = new System.Globalization.CultureInfo("de-DE", false).NumberFormat;
                nfi.NumberDecimalSeparator = ".";
                n = Convert.ToDouble(obj, nfi);
            }
            catch
            {
                n = 0;
            }
            return n;
        }
    }
}
