using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using Android.Gms.Maps.Model;
using SQLite;
using Xamarin.Forms;

namespace GISApp.Droid
{
    /// <summary>
    /// Tiles of one map layer: fetched from its URL template ({zoomlevel}/{x}/{y} or a WMS
    /// {boundingbox}) with the layer's opacity applied, or, with a cache file, read from that
    /// file's tiles table. Above maxzoom (-1 = none) there are no tiles.
    /// </summary>
    public class CustomTileProvider : ITileProvider
    {
        string template;
        string invertaxis;
        string cachefile;
        int opacity;
        int maxzoom;
        HttpClient httpClient = new HttpClient();

        public CustomTileProvider(string template, string username, string password, string invertaxis, string cachefile, int opacity, int maxzoom)
        {
            this.template = template;
            this.invertaxis = invertaxis;
            this.cachefile = cachefile;
            this.opacity = opacity;
            this.maxzoom = maxzoom;

            // The same client settings as the cache download (MainPage.DownloadTiles).
            httpClient.Timeout = TimeSpan.FromSeconds(10);
            httpClient.DefaultRequestHeaders.Add("User-Agent", ".NET Framework");
            if (!string.IsNullOrEmpty(username))
            {
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(username + ":" + password)));
            }
        }

        public Tile GetTile(int x, int y, int zoom)
        {
            if (maxzoom != -1 && zoom > maxzoom)
                return TileProvider.NoTile;

            // The map asks again later for a tile that failed; it is drawn empty until then.
            try
            {
                byte[] data;
                if (cachefile != null)
                {
                    // Cached tiles are already merged with their opacity by the download.
                    SQLiteConnection database = new SQLiteConnection(DependencyService.Get<IInterfaceMethods>().GetExportPath("Cache", cachefile), SQLiteOpenFlags.ReadOnly);
                    tiles tile = database.Table<tiles>().Where(t => t.zoom_level == zoom && t.tile_column == x && t.tile_row == y).FirstOrDefault();
                    database.Close();
                    if (tile == null)
                        return TileProvider.NoTile;
                    data = tile.tile_data;
                }
                else
                {
                    data = httpClient.GetByteArrayAsync(GetUrl(x, y, zoom)).Result;
                    data = DependencyService.Get<IInterfaceMethods>().CreateTile(new List<CacheBytes>() { new CacheBytes() { bytes = data, opacity = opacity } });
                }
                return new Tile(256, 256, data);
            }
            catch (Exception)
            {
                return TileProvider.NoTile;
            }
        }

        /// <summary>
        /// The request of one tile, built by the same rules as the cache download: a WMS box is
        /// lat-first (south, west, north, east) for version 1.3.0 and lon-first (west, south, east,
        /// north) for the others; invertaxis "true" swaps the two.
        /// </summary>
        public string GetUrl(int x, int y, int zoom)
        {
            if (template.Contains("{boundingbox}"))
            {
                CustomMap.TileXYZoomToBBox(x, y, zoom, out double nord, out double sued, out double ost, out double west);
                bool latfirst = template.Contains("1.3.0");
                if (invertaxis.ToLower() == "true")
                    latfirst = !latfirst;
                if (latfirst)
                    return template.Replace("{boundingbox}", string.Format(CultureInfo.InvariantCulture, "{0:N5},{1:N5},{2:N5},{3:N5}", sued, west, nord, ost));
                return template.Replace("{boundingbox}", string.Format(CultureInfo.InvariantCulture, "{0:N5},{1:N5},{2:N5},{3:N5}", west, sued, ost, nord));
            }
            return template.Replace("{zoomlevel}", zoom.ToString()).Replace("{x}", x.ToString()).Replace("{y}", y.ToString());
        }
    }
}
