/*
 * Shows one setting per map layer, read from the shared layer XML document, and writes the edited
 * values back when the page closes. The constructor builds a switch cell for each layer's active
 * flag (type 1) or a numeric entry cell for its opacity (type 3). Type 2 builds no cells. Opacity
 * entries are range-checked on Completed, and the last accepted value is kept in ClassId.
 * OnDisappearing rebuilds the layer group from cloned nodes in cell order, saves the document as
 * indented text to Layers.xml and asks App and the main page to reload their layers.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SwitchCell = AiForms.Renderers.SwitchCell;
using EntryCell = AiForms.Renderers.EntryCell;

namespace GISApp
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LayersPage : ContentPage
    {
        /// <summary>
        /// Picks the attribute being edited: 1 edits active, 3 edits opacity, and 2 edits nothing.
        /// </summary>
        int settingtype;

        public LayersPage(int type)
        {
            InitializeComponent();
            settingtype = type;
            try
            {
                // Cells are only built when Layers.xml exists, but the nodes are read from the
                // already loaded App.layersdoc, not from the file. An exception stops the loop and
                // leaves the cells added so far.
                if (DependencyService.Get<IInterfaceMethods>().FileExists("", "Layers.xml") == true)
                {
                    App.layers = App.layersdoc.SelectSingleNode("mappingapp").SelectSingleNode("layer-tree-group").SelectNodes("layer-tree-layer");

                    for (int i = 0; i < App.layers.Count; i++)
                    {
                        switch (settingtype)
                        {
                            case 1:
                                // The comparison ignores case, so "True" or "TRUE" turns the
                                // switch on and any other text turns it off.
                                bool value = App.layers.Item(i).Attributes["active"].Value.ToLower() == "true";
                                SwitchCell switchcell = new SwitchCell { Title = App.layers.Item(i).Attributes["name"].Value, On = value, IconSource = "Hamburger.png" };
                                section.Add(switchcell);
                                break;
                            case 2:
                                break;
                            case 3:
                                int opacity = App.ConvertToInt(App.layers.Item(i).Attributes["opacity"].Value);
                                // ClassId holds the last accepted opacity so that an out-of-range
                                // edit can be reverted.
                                EntryCell entrycellOpacity = new EntryCell { Title = App.layers.Item(i).Attributes["name"].Value, ValueText = opacity.ToString(), ClassId = opacity.ToString(), Keyboard = Keyboard.Numeric, IconSource = "Hamburger.png" };
                                entrycellOpacity.Completed += EntrycellOpacity_Completed;
                                section.Add(entrycellOpacity);
                                break;
                        }
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Finds the entry that raised the event by reference among the section's cells. A value
        /// from 0 to 255 becomes the new accepted value, and anything else restores the old one.
        /// For example, with ClassId "128", typing "300" reverts to "128", while typing "200" sets
        /// ClassId to "200".
        /// </summary>
        private void EntrycellOpacity_Completed(object sender, EventArgs e)
        {
            for (int i = 0; i < section.Count; i++)
            {
                if (sender == section.ElementAt(i))
                {
                    int num = App.ConvertToInt(((EntryCell)section.ElementAt(i)).ValueText);
                    if (num < 0 || num > 255)
                    {
                        ((EntryCell)section.ElementAt(i)).ValueText = ((EntryCell)section.ElementAt(i)).ClassId;
                    }
                    else
                    {
                        ((EntryCell)section.ElementAt(i)).ClassId = ((EntryCell)section.ElementAt(i)).ValueText;
                    }
                }
            }
        }

        protected override void OnDisappearing()
        {
            // Holds the rebuilt layers in cell order. For each cell, every layer is checked and
            // the one whose name matches the cell's title is used, so with duplicate names the
            // last match wins.
            XmlNode[] xmln = new XmlNode[App.layers.Count];
            for (int i = 0; i < App.layers.Count; i++)
            {
                for (int j = 0; j < App.layers.Count; j++)
                {
                    bool found = false;
                    switch(settingtype)
                    {
                        case 1:
                            // Assumes the section holds exactly one cell per layer, as built in
                            // the constructor.
                            found = ((SwitchCell)section.ElementAt(i)).Title == App.layers.Item(j).Attributes["name"].Value;
                            break;
                        case 2:
                            // No cells exist, so every layer keeps its place and its values.
                            found = i == j;
                            break;
                        case 3:
                            found = ((EntryCell)section.ElementAt(i)).Title == App.layers.Item(j).Attributes["name"].Value;
                            break;
                    }
                    if (found == true)
                    {
                        // Edits go to a deep clone, so the live nodes stay unchanged until the
                        // group is rebuilt below.
                        xmln[i] = App.layers.Item(j).Clone();
                        switch (settingtype)
                        {
                            case 1:
                                if (((SwitchCell)section.ElementAt(i)).On == true)
                                {
                                    xmln[i].Attributes["active"].Value = "true";
                                }
                                else
                                {
                                    xmln[i].Attributes["active"].Value = "false";
                                }
                                break;
                            case 2:
                                break;
                            case 3:
                                // An entry left without Completed gets the same range check first.
                                EntrycellOpacity_Completed(section.ElementAt(i), EventArgs.Empty);
                                xmln[i].Attributes["opacity"].Value = ((EntryCell)section.ElementAt(i)).ValueText;
                                break;
                        }
                    }
                }
            }

            // Clears the group before the clones are appended in the new order, so each layer
            // appears once.
            App.layersdoc.SelectSingleNode("mappingapp").SelectSingleNode("layer-tree-group").RemoveAll();
            for (int i = 0; i < xmln.Length; i++)
            {
                App.layersdoc.SelectSingleNode("mappingapp").SelectSingleNode("layer-tree-group").AppendChild(xmln[i]);
            }
            // Re-selected so that App.layers lists the appended clones instead of the removed
            // nodes.
            App.layers = App.layersdoc.SelectSingleNode("mappingapp").SelectSingleNode("layer-tree-group").SelectNodes("layer-tree-layer");
            StringBuilder xmlString = new StringBuilder();
            // Uses two-space indents and CRLF breaks. NewLineHandling.Replace also turns line
            // breaks inside text values into CRLF.
            XmlWriterSettings settings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "  ",
                NewLineChars = "\r\n",
                NewLineHandling = NewLineHandling.Replace
            };
            using (XmlWriter xw = XmlWriter.Create(xmlString, settings))
            {
                App.layersdoc.Save(xw);
            }
            DependencyService.Get<IInterfaceMethods>().SaveText("", "Layers.xml", xmlString.ToString());
            // The reloads run only after the document and the file hold the new values.
            App.InitLayers();
            App.mainPage.InitLayers();
            base.OnDisappearing();
        }
    }
}
