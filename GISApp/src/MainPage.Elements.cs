/*
 * Keeps the map's drawn elements and the open measure's XML document in step. Points, text pins,
 * polygons and polylines are written to the document, rewritten or removed as DS_GEO entries under
 * the EINSATZFLAECHE_GEO node of the DS record that belongs to the element. All methods dispatch
 * on the shared static CustomMap.state and read the element selected in App.customMap. The XML is
 * saved through App.SaveMassnahme after each change. The same page also runs the WMS legend
 * viewer, the centring toggle, live length and area figures while drawing, the slide-out layer
 * menu and the measure toolbar buttons.
 */
using Acr.UserDialogs;

using FluentFTP;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Maps;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.Xaml;
using ZXing.Net.Mobile.Forms;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;

namespace GISApp
{
    public partial class MainPage : ContentPage, SlideOverKit.IMenuContainerPage
    {
        /// <summary>
        /// Removes the selected pin, polygon or polyline from the map and from the XML. The
        /// identifiers are copied from the selected element before DoDeleteElement and
        /// DoRefreshElements run, and the XML step then works only from these copies. If the state
        /// matches none of the three branches, iType stays 0 and both GUIDs stay empty.
        /// </summary>
        public void DeleteElement()
        {
            // These three values identify what to delete. massn_guid receives the selected
            // element's massn_guid and is matched against the DS record. geo_guid receives the
            // element's guid and is matched against the DS_GEO entry.
            int iType = 0;
            string massn_guid = "";
            string geo_guid = "";

            if (CustomMap.state == CustomMap.State.STATE_MOVEPIN || CustomMap.state == CustomMap.State.STATE_MOVETEXT)
            {
                iType = App.customMap.pin_actual.type;
                massn_guid = App.customMap.pin_actual.massn_guid;

                geo_guid = App.customMap.pin_actual.guid;
            }

            if (CustomMap.state == CustomMap.State.STATE_DELETEPOLYGON)
            {
                iType = App.customMap.polygon_actual.type;
                massn_guid = App.customMap.polygon_actual.massn_guid;

                geo_guid = App.customMap.polygon_actual.guid;
            }

            if (CustomMap.state == CustomMap.State.STATE_DELETEPOLYLINE)
            {
                iType = App.customMap.polyline_actual.type;
                massn_guid = App.customMap.polyline_actual.massn_guid;

                geo_guid = App.customMap.polyline_actual.guid;
            }

            App.customMap.DoDeleteElement();                   
            App.customMap.DoRefreshElements();

            // delete Massnahme from xml
            XmlNodeList xnList = App.actualdoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(App.GetMassnahmeName(iType)).SelectNodes("DS");
            // Walks every DS of the measure type given by iType and looks for the record whose
            // GUID equals massn_guid. The loop does not stop at the first matching record, so
            // duplicate GUIDs would each be searched.
            if ((xnList != null))
            {
                for (int i = 0; i < xnList.Count; i++)
                {
                    // Only a record that has an EINSATZFLAECHE_GEO node can hold the geometry, so
                    // records without one are passed over.
                    if (xnList[i].SelectSingleNode("GUID").InnerText == massn_guid)
                    {
                        if (xnList[i].SelectSingleNode("EINSATZFLAECHE_GEO") != null)
                        {
                            XmlNodeList xnList_geo = xnList[i].SelectSingleNode("EINSATZFLAECHE_GEO").SelectNodes("DS_GEO");
                            if ((xnList_geo != null))
                            {
                                for (int j = 0; j < xnList_geo.Count; j++)
                                {
                                    if (xnList_geo[j].SelectSingleNode("GUID").InnerText == geo_guid)
                                    { // loeschen
                                        // A geometry that carries an ID is kept and only marked
                                        // with a DATUM_GELOESCHT time stamp, outside template mode
                                        // (bVorlagen false). An existing stamp is overwritten
                                        // instead of getting a second element.
                                        if (!App.auswahlPage.bVorlagen && xnList_geo[j].SelectSingleNode("ID") != null)
                                        {
                                            if (xnList_geo[j].SelectSingleNode("DATUM_GELOESCHT") == null)
                                            {
                                                XmlElement newElem = App.actualdoc.CreateElement("DATUM_GELOESCHT");
                                                xnList_geo[j].AppendChild(newElem);
                                            }
                                            DateTime dt = DateTime.Now;
                                            // The stamp has the form yyyyMMdd_HHmmss in local
                                            // time, with each part zero-padded. For example,
                                            // 9:05:03 gives the suffix _090503.
                                            xnList_geo[j].SelectSingleNode("DATUM_GELOESCHT").InnerText = String.Format("{0:0000}{1:00}{2:00}_{3:00}{4:00}{5:00}", dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
                                        }
                                        else
                                        {
                                            // In template mode, or when the geometry has no ID,
                                            // the DS_GEO node is removed outright.
                                            xnList[i].SelectSingleNode("EINSATZFLAECHE_GEO").RemoveChild(xnList_geo[j]);
                                        }
                                        // At most one DS_GEO per record is handled. The break also
                                        // ends the loop before it moves past the node that was
                                        // just removed.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
            }          
            // Saves even when no matching node was found, so the document is written after every
            // delete.
            App.SaveMassnahme();
        }
        /// <summary>
        /// Hooked to the delete button and runs the same path as DeleteElement.
        /// </summary>
        private void btDelete_Clicked(object sender, EventArgs e)
        {
            DeleteElement();
        }

        /// <summary>
        /// Edits the description and tooltip of the selected element. The branch used depends on
        /// the current state. A null result from InputBox means the dialog was dismissed, and
        /// nothing changes.
        /// </summary>
        private async void btText_Clicked(object sender, EventArgs e)
        {

            if (CustomMap.state == CustomMap.State.STATE_MOVEPIN || CustomMap.state == CustomMap.State.STATE_MOVETEXT)
            {
                // s[0] is the new description and s[1] the new tooltip. Both are shown with the
                // current values first.
                string[] s = await InputBox(Navigation, "Punkt", App.customMap.pin_actual.beschreibung, App.customMap.pin_actual.tooltip);
                if (s != null)
                {
                    App.customMap.pin_actual.beschreibung = s[0];
                    App.customMap.pin_actual.tooltip = s[1];
                    // InsertXmlElement must run while the state is still a move or delete state.
                    // That way it replaces the existing DS_GEO with the same GUID instead of
                    // adding a second one. The cancel call after it ends the selection.
                    InsertXmlElement();
                    App.customMap.DoRefreshElements();
                    App.customMap.DoMovePinCancel();
                }
            }

            if (CustomMap.state == CustomMap.State.STATE_DELETEPOLYGON)
            {
                string[] s = await InputBox(Navigation, "Fläche", App.customMap.polygon_actual.beschreibung, App.customMap.polygon_actual.tooltip);
                if (s != null)
                {
                    App.customMap.polygon_actual.beschreibung = s[0];
                    App.customMap.polygon_actual.tooltip = s[1];
                    InsertXmlElement();
                    App.customMap.DoRefreshElements();
                    App.customMap.DoDeletePolygonCancel();
                }
            }
            if (CustomMap.state == CustomMap.State.STATE_DELETEPOLYLINE)
            {
                string[] s = await InputBox(Navigation, "Linie", App.customMap.polyline_actual.beschreibung, App.customMap.polyline_actual.tooltip);
                if (s != null)
                {
                    App.customMap.polyline_actual.beschreibung = s[0];
                    App.customMap.polyline_actual.tooltip = s[1];
                    InsertXmlElement();
                    App.customMap.DoRefreshElements();
                    App.customMap.DoDeletePolygonCancel();
                }
            }
        }

        /// <summary>
        /// Writes the element being drawn or edited as a DS_GEO under the DS record whose GUID
        /// equals the page's strGuid, then saves. Insert states append a new entry. Move and delete
        /// states first remove the entry with the same element GUID, so the result is a
        /// replacement. Each entry holds GUID, a yyyyMMdd_HHmmss change time, TYP, description, GEO
        /// as well-known text with longitude before latitude at 7 decimals in invariant culture,
        /// SRID, and optional extras.
        /// </summary>
        public void InsertXmlElement()
        {
            if (CustomMap.state == CustomMap.State.STATE_INSERTPIN || CustomMap.state == CustomMap.State.STATE_INSERTTEXT || CustomMap.state == CustomMap.State.STATE_MOVEPIN || CustomMap.state == CustomMap.State.STATE_MOVETEXT)
            {
                XmlNodeList xnList = App.actualdoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(App.GetMassnahmeName(iType)).SelectNodes("DS");
                // j keeps the index of the last DS whose GUID matches. With no match it stays 0,
                // so the first DS record receives the geometry.
                int j = 0;
                for (int i = 0; i < xnList.Count; i++)
                {
                    if (xnList[i].SelectSingleNode("GUID").InnerText == strGuid)
                    {
                        j = i;
                    }
                }
                // The container is created on demand, so a DS record without geometry can receive
                // its first entry.
                if (xnList[j].SelectSingleNode("EINSATZFLAECHE_GEO") == null)
                {
                    XmlElement newEinsatzflaecheGeoElem = App.actualdoc.CreateElement("EINSATZFLAECHE_GEO");
                    xnList[j].AppendChild(newEinsatzflaecheGeoElem);
                }
                var xnEinsatzflaecheGeo = xnList[j].SelectSingleNode("EINSATZFLAECHE_GEO");
                switch (CustomMap.state)
                {
                    // For a moved pin, DoMovePinOk runs before the old entry is removed. The new
                    // entry below then carries the pin's updated position.
                    case CustomMap.State.STATE_MOVEPIN:
                    case CustomMap.State.STATE_MOVETEXT:
                        App.customMap.DoMovePinOk();
                        for (int i = 0; i < xnEinsatzflaecheGeo.SelectNodes("DS_GEO").Count; i++)
                        {
                            if (xnEinsatzflaecheGeo.SelectNodes("DS_GEO")[i].SelectSingleNode("GUID").InnerText == App.customMap.pin_actual.guid)
                            {
                                xnEinsatzflaecheGeo.RemoveChild(xnEinsatzflaecheGeo.SelectNodes("DS_GEO")[i]);
                                break;
                            }
                        }
                        break;
                }
                // The new DS_GEO is attached first and then filled. Its children are written in
                // the order GUID, DATUM_ANDERUNG, TYP, BESCHREIBUNG, GEO, SRID, then optional
                // PICTURE, SYMBOL and TOOLTIP.
                XmlElement newElem = App.actualdoc.CreateElement("DS_GEO");
                xnEinsatzflaecheGeo.AppendChild(newElem);
                XmlElement newSubElem = App.actualdoc.CreateElement("GUID");
                newSubElem.InnerText = App.customMap.pin_actual.guid;
                newElem.AppendChild(newSubElem);
                newSubElem = App.actualdoc.CreateElement("DATUM_ANDERUNG");
                DateTime now = DateTime.Now;
                newSubElem.InnerText = String.Format("{0:0000}{1:00}{2:00}_{3:00}{4:00}{5:00}", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                newElem.AppendChild(newSubElem);
                // TYP is picked in a fixed order: text first, then symbol, then picture, else
                // POINT. A pin with both a symbol and a photo is typed SYMBOL but still gets both
                // PICTURE and SYMBOL children.
                newSubElem = App.actualdoc.CreateElement("TYP");
                if (App.customMap.pin_actual.istext)
                {
                    newSubElem.InnerText = "TEXT";
                }
                else if (!string.IsNullOrEmpty(App.customMap.pin_actual.symbol))
                {
                    newSubElem.InnerText = "SYMBOL";
                }
                else if (!string.IsNullOrEmpty(App.customMap.pin_actual.foto))
                {
                    newSubElem.InnerText = "PICTURE";
                }
                else
                {
                    newSubElem.InnerText = "POINT";
                }
                newElem.AppendChild(newSubElem);
                newSubElem = App.actualdoc.CreateElement("BESCHREIBUNG");
                newSubElem.InnerText = App.customMap.pin_actual.beschreibung;
                newElem.AppendChild(newSubElem);
                newSubElem = App.actualdoc.CreateElement("GEO");
                // For example, a pin at longitude 8.5 and latitude 47.25 gives "POINT (8.5000000
                // 47.2500000)". The invariant culture keeps the decimal point whatever the device
                // language is.
                newSubElem.InnerText = "POINT (" +
                    String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0000000} {1:0.0000000}", App.customMap.pin_actual.position.Longitude, App.customMap.pin_actual.position.Latitude) + ")";
                newElem.AppendChild(newSubElem);
                newSubElem = App.actualdoc.CreateElement("SRID");
                newSubElem.InnerText = "4326";
                newElem.AppendChild(newSubElem);
                // Optional children are written only when non-empty, so an empty tooltip or photo
                // leaves no element behind.
                if (!String.IsNullOrEmpty(App.customMap.pin_actual.foto))
                {
                    newSubElem = App.actualdoc.CreateElement("PICTURE");
                    newSubElem.InnerText = App.customMap.pin_actual.foto;
                    newElem.AppendChild(newSubElem);
                }
                if (!String.IsNullOrEmpty(App.customMap.pin_actual.symbol))
                {
                    newSubElem = App.actualdoc.CreateElement("SYMBOL");
                    newSubElem.InnerText = App.customMap.pin_actual.symbol;
                    newElem.AppendChild(newSubElem);
                }
                if (!String.IsNullOrEmpty(App.customMap.pin_actual.tooltip))
                {
                    newSubElem = App.actualdoc.CreateElement("TOOLTIP");
                    newSubElem.InnerText = App.customMap.pin_actual.tooltip;
                    newElem.AppendChild(newSubElem);
                }
            }

            // Polygons are written only once they have at least three corners. With fewer, nothing
            // is written for the polygon branch, but the method still saves.
            if (CustomMap.state == CustomMap.State.STATE_INSERTPOLYGON || CustomMap.state == CustomMap.State.STATE_DELETEPOLYGON)
            {
                if (App.customMap.polygon_actual.ShapeCoordinates.Count > 2)
                {
                    // The state is copied before DoPolygonReady. The insert and delete checks
                    // below then use the state the method was entered with.
                    CustomMap.State stateTmp = CustomMap.state;
                    App.customMap.DoPolygonReady();
                    if (stateTmp == CustomMap.State.STATE_INSERTPOLYGON)
                    {
                        // Only a newly drawn polygon joins the map's list. An edited one is
                        // already in it.
                        App.customMap.polygons.Add(App.customMap.polygon_actual);
                    }
                    XmlNodeList xnList = App.actualdoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(App.GetMassnahmeName(iType)).SelectNodes("DS");
                    int j = 0;
                    for (int i = 0; i < xnList.Count; i++)
                    {
                        if (xnList[i].SelectSingleNode("GUID").InnerText == strGuid)
                        {
                            j = i;
                        }
                    }
                    if (xnList[j].SelectSingleNode("EINSATZFLAECHE_GEO") == null)
                    {
                        XmlElement newEinsatzflaecheGeoElem = App.actualdoc.CreateElement("EINSATZFLAECHE_GEO");
                        xnList[j].AppendChild(newEinsatzflaecheGeoElem);
                    }
                    var xnEinsatzflaecheGeo = xnList[j].SelectSingleNode("EINSATZFLAECHE_GEO");
                    // Editing an existing polygon removes its old entry by GUID, so the entry
                    // appended below replaces it.
                    if (stateTmp == CustomMap.State.STATE_DELETEPOLYGON)
                    {
                        for (int i = 0; i < xnEinsatzflaecheGeo.SelectNodes("DS_GEO").Count; i++)
                        {
                            if (xnEinsatzflaecheGeo.SelectNodes("DS_GEO")[i].SelectSingleNode("GUID").InnerText == App.customMap.polygon_actual.guid)
                            {
                                xnEinsatzflaecheGeo.RemoveChild(xnEinsatzflaecheGeo.SelectNodes("DS_GEO")[i]);
                                break;
                            }
                        }
                    }
                    XmlElement newElem = App.actualdoc.CreateElement("DS_GEO");
                    xnEinsatzflaecheGeo.AppendChild(newElem);
                    XmlElement newSubElem = App.actualdoc.CreateElement("GUID");
                    newSubElem.InnerText = App.customMap.polygon_actual.guid;
                    newElem.AppendChild(newSubElem);
                    newSubElem = App.actualdoc.CreateElement("DATUM_ANDERUNG");
                    DateTime now = DateTime.Now;
                    newSubElem.InnerText = String.Format("{0:0000}{1:00}{2:00}_{3:00}{4:00}{5:00}", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                    newElem.AppendChild(newSubElem);
                    newSubElem = App.actualdoc.CreateElement("TYP");
                    newSubElem.InnerText = "POLYGON";
                    newElem.AppendChild(newSubElem);
                    newSubElem = App.actualdoc.CreateElement("BESCHREIBUNG");
                    newSubElem.InnerText = App.customMap.polygon_actual.beschreibung;
                    newElem.AppendChild(newSubElem);
                    newSubElem = App.actualdoc.CreateElement("GEO");
                    // Each corner adds "lon lat, ", and the trailing separator is trimmed
                    // afterwards. For example, three corners give "POLYGON ((x1 y1, x2 y2, x3
                    // y3))". TrimEnd only strips the final ", " because every coordinate ends in a
                    // digit.
                    newSubElem.InnerText = "POLYGON ((";
                    foreach (var pos in App.customMap.polygon_actual.ShapeCoordinates)
                    {
                        newSubElem.InnerText += String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0000000} {1:0.0000000}, ", pos.Longitude, pos.Latitude);
                    }

                    newSubElem.InnerText = newSubElem.InnerText.TrimEnd(new char[] { ' ', ',' });
                    newSubElem.InnerText += "))";
                    newElem.AppendChild(newSubElem);
                    newSubElem = App.actualdoc.CreateElement("SRID");
                    newSubElem.InnerText = "4326";
                    newElem.AppendChild(newSubElem);

                    // Unlike pins, this checks only for null, so an empty tooltip still produces
                    // an empty TOOLTIP element.
                    if (App.customMap.polygon_actual.tooltip != null)
                    {
                        newSubElem = App.actualdoc.CreateElement("TOOLTIP");
                        newSubElem.InnerText = App.customMap.polygon_actual.tooltip;
                        newElem.AppendChild(newSubElem);
                    }
                }
            }
            if (CustomMap.state == CustomMap.State.STATE_INSERTPOLYLINE || CustomMap.state == CustomMap.State.STATE_DELETEPOLYLINE)
            {
                // A line needs at least two vertices. It follows the same steps as the polygon
                // branch, including DoPolygonReady, and is written as "LINESTRING (x1 y1, x2 y2)"
                // with single brackets.
                if (App.customMap.polyline_actual.ShapeCoordinates.Count > 1)
                {
                    CustomMap.State stateTmp = CustomMap.state;
                    App.customMap.DoPolygonReady();
                    if (stateTmp == CustomMap.State.STATE_INSERTPOLYLINE)
                    {
                        // Only a newly drawn line is added to the map's list of polylines.
                        App.customMap.polylines.Add(App.customMap.polyline_actual);
                    }
                    XmlNodeList xnList = App.actualdoc.SelectSingleNode("WFP").SelectSingleNode("MASSNAHME").SelectSingleNode(App.GetMassnahmeName(iType)).SelectNodes("DS");
                    int j = 0;
                    for (int i = 0; i < xnList.Count; i++)
                    {
                        if (xnList[i].SelectSingleNode("GUID").InnerText == strGuid)
                        {
                            j = i;
                        }
                    }
                    if (xnList[j].SelectSingleNode("EINSATZFLAECHE_GEO") == null)
                    {
                        XmlElement newEinsatzflaecheGeoElem = App.actualdoc.CreateElement("EINSATZFLAECHE_GEO");
                        xnList[j].AppendChild(newEinsatzflaecheGeoElem);
                    }
                    var xnEinsatzflaecheGeo = xnList[j].SelectSingleNode("EINSATZFLAECHE_GEO");
                    // Editing an existing line removes its old entry by GUID before the
                    // replacement is appended.
                    if (stateTmp == CustomMap.State.STATE_DELETEPOLYLINE)
                    {
                        for (int i = 0; i < xnEinsatzflaecheGeo.SelectNodes("DS_GEO").Count; i++)
                        {
                            if (xnEinsatzflaecheGeo.SelectNodes("DS_GEO")[i].SelectSingleNode("GUID").InnerText == App.customMap.polyline_actual.guid)
                            {
                                xnEinsatzflaecheGeo.RemoveChild(xnEinsatzflaecheGeo.SelectNodes("DS_GEO")[i]);
                                break;
                            }
                        }
                    }
                    XmlElement newElem = App.actualdoc.CreateElement("DS_GEO");
                    xnEinsatzflaecheGeo.AppendChild(newElem);
                    XmlElement newSubElem = App.actualdoc.CreateElement("GUID");
                    newSubElem.InnerText = App.customMap.polyline_actual.guid;
                    newElem.AppendChild(newSubElem);
                    newSubElem = App.actualdoc.CreateElement("DATUM_ANDERUNG");
                    DateTime now = DateTime.Now;
                    newSubElem.InnerText = String.Format("{0:0000}{1:00}{2:00}_{3:00}{4:00}{5:00}", now.Year, now.Month, now.Day, now.Hour, now.Minute, now.Second);
                    newElem.AppendChild(newSubElem);
                    newSubElem = App.actualdoc.CreateElement("TYP");
                    newSubElem.InnerText = "LINESTRING";
                    newElem.AppendChild(newSubElem);
                    newSubElem = App.actualdoc.CreateElement("BESCHREIBUNG");
                    newSubElem.InnerText = App.customMap.polyline_actual.beschreibung;
                    newElem.AppendChild(newSubElem);
                    newSubElem = App.actualdoc.CreateElement("GEO");
                    newSubElem.InnerText = "LINESTRING (";
                    foreach (var pos in App.customMap.polyline_actual.ShapeCoordinates)
                    {
                        newSubElem.InnerText += String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:0.0000000} {1:0.0000000}, ", pos.Longitude, pos.Latitude);
                    }
                    newSubElem.InnerText = newSubElem.InnerText.TrimEnd(new char[] { ' ', ',' });
                    newSubElem.InnerText += ")";
                    newElem.AppendChild(newSubElem);
                    newSubElem = App.actualdoc.CreateElement("SRID");
                    newSubElem.InnerText = "4326";
                    newElem.AppendChild(newSubElem);

                    // Like the polygon branch, only null is checked here, so an empty tooltip is
                    // still written.
                    if (App.customMap.polyline_actual.tooltip != null)
                    {
                        newSubElem = App.actualdoc.CreateElement("TOOLTIP");
                        newSubElem.InnerText = App.customMap.polyline_actual.tooltip;
                        newElem.AppendChild(newSubElem);
                    }

                }
            }
            // Saves whichever branch ran, including when none did.
            App.SaveMassnahme();
        }

        /// <summary>
        /// Shows the legend image for the tile layer at iLegendIndex and sets the two arrow
        /// buttons. The layer's GetMap URL template is turned into a GetLegendGraphic request, and
        /// the response stream becomes the image.
        /// </summary>
        void ShowLegend()
        {
            try
            {
                // An index beyond the layer list is ignored. An exception from the request
                // clears the legend image.
                if (App.customMap.LayersTileTemplate.Count > iLegendIndex)
                {
                    // For example, "...REQUEST=GetMap&LAYERS=a&BBOX={boundingbox}" becomes
                    // "...REQUEST=GetLegendGraphic&LAYER=a". The tile placeholder is dropped and
                    // the parameter is renamed to the singular form the legend request uses.
                    var legendrequest = WebRequest.CreateHttp(App.customMap.LayersTileTemplate[iLegendIndex].layer.Replace("REQUEST=GetMap", "REQUEST=GetLegendGraphic").Replace("&BBOX={boundingbox}", "").Replace("LAYERS=", "LAYER="));
                    legendrequest.UserAgent = ".NET Framework";

                    if (!string.IsNullOrEmpty(App.customMap.LayersTileTemplate[iLegendIndex].username))
                    {
                        // HTTP Basic authentication is used: the header is "Basic " plus Base64 of
                        // the UTF-8 text "username:password". It is added only when a username is
                        // set.
                        var authheader = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(App.customMap.LayersTileTemplate[iLegendIndex].username + ":" + App.customMap.LayersTileTemplate[iLegendIndex].password));
                        legendrequest.Headers.Set("Authorization", authheader);
                    }

                    WebResponse lw = legendrequest.GetResponse();
                    Stream responsestream = lw.GetResponseStream();
                    try
                    {
                        // The image source reads this single response stream when the image is
                        // loaded.
                        imgLegend.Source = ImageSource.FromStream(() => { return responsestream; });
                    }
                    catch
                    {
                        bShowLegend = false;
                    }
                    // The left arrow is hidden on the first layer and the right arrow on the last.
                    // With one layer both are hidden.
                    if (iLegendIndex == 0)
                    {
                        imgLinks.IsVisible = false;
                    }
                    else
                    {
                        imgLinks.IsVisible = true;
                    }
                    if ((iLegendIndex) == App.customMap.LayersTileTemplate.Count - 1)
                    {
                        imgRechts.IsVisible = false;
                    }
                    else
                    {
                        imgRechts.IsVisible = true;
                    }

                }
            }
            catch
            {
                // No legend of another layer stays shown for this one.
                imgLegend.Source = null;
            }
        }

        /// <summary>
        /// Steps back one layer. ShowLegend hides this arrow at index 0.
        /// </summary>
        private void imgLinks_Clicked(object sender, EventArgs e)
        {
            iLegendIndex--;
            ShowLegend();
        }

        /// <summary>
        /// Steps forward one layer. ShowLegend hides this arrow on the last layer.
        /// </summary>
        private void imgRechts_Clicked(object sender, EventArgs e)
        {
            iLegendIndex++;
            ShowLegend();
        }

        /// <summary>
        /// Toggles the legend panel. Each opening starts again at the first layer.
        /// </summary>
        private void btLegend_Clicked(object sender, EventArgs e)
        {
            bShowLegend = !bShowLegend;
            if (bShowLegend)
            {
                iLegendIndex = 0;
                // With no tile layers the flag is set back to false, so the panel stays hidden.
                if (App.customMap.LayersTileTemplate.Count > 0)
                {
                    ShowLegend();
                }
                else
                {
                    bShowLegend = false;
                }
            }
            gridLegend.IsVisible = bShowLegend;
        }

        /// <summary>
        /// Toggles the persisted "Zentrieren" setting, colours the button green when on and white
        /// when off (both with alpha 200), and saves the application properties.
        /// </summary>
        private async void btZentrieren_Clicked(object sender, EventArgs e)
        {
            // The cast assumes the property was already stored as a Boolean under this key.
            Application.Current.Properties["Zentrieren"] = !(Boolean)Application.Current.Properties["Zentrieren"];
            if ((Boolean)Application.Current.Properties["Zentrieren"])
            {
                btZentrieren.BackgroundColor = Color.FromRgba(0, 255, 0, 200);
            }
            else
            {
                btZentrieren.BackgroundColor = Color.FromRgba(255, 255, 255, 200);
            }
            await Application.Current.SavePropertiesAsync();
        }

        /// <summary>
        /// Confirms the current drawing. In measuring mode it only finishes the shape on the map.
        /// Otherwise the shape is written to the XML.
        /// </summary>
        private void btOk_Clicked(object sender, EventArgs e)
        {
            // Check if Messwerkzeug is active
            if (CustomMap.state == CustomMap.State.STATE_INSERTPOLYLINE)
            {
                // A finished measurement is closed with DoPolygonReady and refreshed. The early
                // return keeps it out of the document.
                if (App.customMap.Messen)
                {
                    App.customMap.Messen = false;
                    App.customMap.DoPolygonReady();
                    App.customMap.DoRefreshElements();
                    return;
                }
            }
            // The same rule as the line measurement above, applied to a measured area.
            if (CustomMap.state == CustomMap.State.STATE_INSERTPOLYGON)
            {
                if (App.customMap.Messen)
                {
                    App.customMap.Messen = false;
                    App.customMap.DoPolygonReady();
                    App.customMap.DoRefreshElements();
                    return;
                }
            }
            // Every other case, including points and non-measuring shapes, goes to
            // InsertXmlElement, which decides by state what to write.
            InsertXmlElement();
        }

        /// <summary>
        /// Updates the info labels while a line or polygon is drawn or edited. Degrees are scaled
        /// to planar coordinates and then summed as straight segments. The latitude factor is
        /// 111319.49079327358. Longitude uses that factor divided by 1.5, about 74212.99, in both
        /// branches.
        /// </summary>
        public void RefreshInfo()
        {
            if (CustomMap.state == CustomMap.State.STATE_INSERTPOLYLINE || CustomMap.state == CustomMap.State.STATE_DELETEPOLYLINE)
            {
                var ls = App.customMap.polyline_actual.ShapeCoordinates;
                IList<Point> points = new List<Point>();
                foreach (var pos in ls)
                {
                    // For example, two points 0.001 degrees apart in latitude give about 111.3,
                    // shown as 111 m.
                    points.Add(new Point(pos.Longitude * 111319.49079327358 / 1.5, pos.Latitude * 111319.49079327358));
                }
                // Adds the distance from each point to the next. Take(Count - 1) stops before the
                // last point. With zero or one point the sum is 0.
                double dLength = Math.Abs((from p in points
                                           select p).Take(points.Count - 1).Select((p, i) => Math.Sqrt(Math.Pow(points[i + 1].Y - p.Y, 2) + Math.Pow(points[i + 1].X - p.X, 2))).Sum()
                                          );
                lbInfo1.Text = String.Format("Länge: {0} m", (int)dLength);
            }
            if (CustomMap.state == CustomMap.State.STATE_INSERTPOLYGON || CustomMap.state == CustomMap.State.STATE_DELETEPOLYGON)
            {
                var ls = App.customMap.polygon_actual.ShapeCoordinates;
                
                
                IList<Point> points = new List<Point>();
                foreach (var pos in ls)
                {
                    // The same scale as the line branch, written out as a constant.
                    points.Add(new Point(pos.Longitude * 74212.99386218238, pos.Latitude * 111319.49079327358));
                }
                if (points.Count > 0)
                {
                    // Repeating the first corner closes the ring, so the perimeter and area
                    // include the closing edge.
                    points.Add(points[0]);
                }
                double dLength = Math.Abs((from p in points
                                           select p).Take(points.Count-1).Select((p, i) => Math.Sqrt(Math.Pow(points[i + 1].Y - p.Y, 2) + Math.Pow(points[i + 1].X - p.X, 2))).Sum()
                                          );
                // Trapezoid form of the shoelace formula: half the sum of (y2 - y1)(x2 + x1), with
                // the sign removed. For example, a rectangle 0.001 degrees wide and high gives
                // about 74.21 by 111.32, which is about 8261 square units.
                double dValue = Math.Abs((from p in points
                                           select p).Take(points.Count - 1).Select((p, i) => (points[i+1].Y - p.Y) * (points[i+1].X + p.X)).Sum()/2
                                          );
                lbInfo1.Text = String.Format("Umfang : {0} m", (int)dLength);
                // Dividing by 100 * 100 turns the squared units into hectares. The example above
                // shows as 0.8261 ha with a perimeter of 371 m.
                lbInfo2.Text = String.Format("Fläche : {0:0.0000} ha", dValue / (100 * 100));
            }
        }

        /// <summary>
        /// Opens or closes the slide-out layer menu. The map-cache item stays disabled while the
        /// menu is open. When the menu closes, it is re-enabled only if the stored "UseMapCache"
        /// setting is false.
        /// </summary>
        private Command cmdLayers
        {
            get
            {
                return new Command(() =>
                {
                    if (SlideMenu.IsShown)
                    {
                        HideMenuAction?.Invoke();
                        // The cast assumes "UseMapCache" is already stored as a bool.
                        if (!(bool)Application.Current.Properties["UseMapCache"])
                        {
                            itemMapCache.IsEnabled = true;
                        }
                    }
                    else
                    {
                        ShowMenuAction?.Invoke();
                        itemMapCache.IsEnabled = false;
                    }
                });
            }
        }

        /// <summary>
        /// Returns to the selection page. Any edit in progress is cancelled first through the
        /// cancel handler.
        /// </summary>
        private Command cmdAuswahl
        {
            get
            {
                return new Command(() =>
                {
                    btCancel_Clicked(null, null);
                    // Clearing bVorlagen leaves template mode, and this also changes how
                    // DeleteElement treats geometries that carry an ID.
                    App.auswahlPage.bVorlagen = false;
                    App.auswahlPage.strMarker = "0";
                    App.ShowAuswahlPage();
                });
            }
        }


        /// <summary>
        /// Members of SlideOverKit.IMenuContainerPage. The two actions are invoked null-safely in
        /// cmdLayers, so nothing happens until they are set.
        /// </summary>
        public SlideOverKit.SlideMenuView SlideMenu { get; set; }

        public Action ShowMenuAction { get; set; }

        public Action HideMenuAction { get; set; }

        /// <summary>
        /// Puts both toolbars back to their closed state. The main buttons are white and their
        /// sub-buttons hidden and grey. The edit button appears only when iType is not -1.
        /// </summary>
        void InitButtons()
        {
            btMessen.IsVisible = true;
            if (iType == -1)
            {
                btMapEdit.IsVisible = false;
            }
            else
            {
                btMapEdit.IsVisible = true;
            }
            // messen
            btMessen.BackgroundColor = Color.FromRgba(255, 255, 255, 200);
            btMessenStrecke.BackgroundColor = Color.FromRgba(192, 192, 192, 200);
            btMessenFlaeche.BackgroundColor = Color.FromRgba(192, 192, 192, 200);
            btMessenSuche.BackgroundColor = Color.FromRgba(192, 192, 192, 200);
            btMessenStrecke.IsVisible = false;
            btMessenFlaeche.IsVisible = false;
            btMessenSuche.IsVisible = false;
            // Edit
            btMapEdit.BackgroundColor = Color.FromRgba(255, 255, 255, 200);
            btMapEditPunkt.BackgroundColor = Color.FromRgba(192, 192, 192, 200);
            btMapEditPunktText.BackgroundColor = Color.FromRgba(192, 192, 192, 200);
            btMapEditLinie.BackgroundColor = Color.FromRgba(192, 192, 192, 200);
            btMapEditLinieText.BackgroundColor = Color.FromRgba(192, 192, 192, 200);
            btMapEditPolygon.BackgroundColor = Color.FromRgba(192, 192, 192, 200);
            btMapEditPolygonText.BackgroundColor = Color.FromRgba(192, 192, 192, 200);
            btMapEditText.BackgroundColor = Color.FromRgba(192, 192, 192, 200);
            btMapEditBild.BackgroundColor = Color.FromRgba(192, 192, 192, 200);
            btMapEditBildText.BackgroundColor = Color.FromRgba(192, 192, 192, 200);
            btMapEditSymbol.BackgroundColor = Color.FromRgba(192, 192, 192, 200);
            btMapEditSymbolText.BackgroundColor = Color.FromRgba(192, 192, 192, 200);
            btMapEditPunkt.IsVisible = false;
            btMapEditPunktText.IsVisible = false;
            btMapEditLinie.IsVisible = false;
            btMapEditLinieText.IsVisible = false;
            btMapEditPolygon.IsVisible = false;
            btMapEditPolygonText.IsVisible = false;
            btMapEditText.IsVisible = false;
            btMapEditBild.IsVisible = false;
            btMapEditBildText.IsVisible = false;
            btMapEditSymbol.IsVisible = false;
            btMapEditSymbolText.IsVisible = false;
        }

        /// <summary>
        /// Opens or closes the measure sub-menu. It works only in STATE_INIT, so it cannot
        /// interrupt drawing or editing.
        /// </summary>
        void btMessen_Clicked(object sender, EventArgs e)
        {
            if (CustomMap.state != CustomMap.State.STATE_INIT)
            {
                return;
            }
            // A visible sub-button means the menu is open, so the click closes it. Otherwise both
            // toolbars are reset, and the measure button turns grey to mark the open menu.
            if (btMessenStrecke.IsVisible)
            {
                InitButtons();
                return;
            }
            InitButtons();
            btMessen.BackgroundColor = Color.FromRgba(192, 192, 192, 200);
            btMessenStrecke.IsVisible = true;
            btMessenFlaeche.IsVisible = true;
            btMessenSuche.IsVisible = true;

        }

    }


}
