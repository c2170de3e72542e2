/*
 * Downloads map tiles covering the map's visible region, for every zoom from 0 to
 * App.MaxCacheZoom, into a SQLite file in the "Cache" folder named from cachename. A first pass
 * over the same tile ranges stores the total in count. A second pass fetches each tile from the
 * basemap, and above zoom 9 from every overlay, through one HttpClient per source. It passes the
 * images to the platform's CreateTile and inserts the result, raising proc for each tile. The
 * shared cancel flag stops every loop; when it is set, the database is closed and its file
 * deleted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using SlideOverKit;
using Acr.UserDialogs;
using SQLite;
using Xamarin.Forms;
using Xamarin.Forms.Maps;

namespace GISApp
{
	public partial class MainPage : ContentPage, IMenuContainerPage
	{
		/// <summary>
		/// Expects cancel to be false on entry. If it is already true, overlays are skipped, the
		/// first tile breaks out before any insert, and the cache file is deleted at the end.
		/// </summary>
		private async Task DownloadTiles()
        {
            // CreateTableAsync creates the tiles table only if it is missing, so rows from earlier
            // runs in the same file stay in place.
            var database = new SQLiteAsyncConnection(DependencyService.Get<IInterfaceMethods>().GetExportPath("Cache", cachename + ".db3"));
            await database.CreateTableAsync<tiles>();

			// Edges are the centre plus or minus half the visible span. For example, a centre
			// longitude of 10 with a span of 40 gives w1 = -10 and e1 = 30.
			double w1 = App.customMap.VisibleRegion.Center.Longitude - App.customMap.VisibleRegion.LongitudeDegrees / 2;
            double e1 = App.customMap.VisibleRegion.Center.Longitude + App.customMap.VisibleRegion.LongitudeDegrees / 2;
            double n1 = App.customMap.VisibleRegion.Center.Latitude + App.customMap.VisibleRegion.LatitudeDegrees / 2;
            double s1 = App.customMap.VisibleRegion.Center.Latitude - App.customMap.VisibleRegion.LatitudeDegrees / 2;
            // Moves an edge that runs past the antimeridian back into range, so w1 = -190 becomes
            // 170 and e1 = 190 becomes -170.
            if (w1 < -180)
                w1 = 180 + (180 + w1);

            if (e1 > 180)
                e1 = e1 - 180 - 180;
            // Web Mercator tiles end at about 85.0511 degrees north and south.
            n1 = Math.Min(n1, 85.0511);
            s1 = Math.Max(s1, -85.0511);

            // This counting pass must use the same zoom range and the same tile formulas as the
            // download loop below, so that proc can reach count.
            count = 0;
            for (int zoom = 0; zoom <= App.MaxCacheZoom; zoom++)
            {
                // Longitude maps linearly onto 2^zoom columns. With w1 = -90 at zoom 2, (90 / 360)
                // * 4 = 1, so x0 = 1.
                int x0 = (int)Math.Floor((w1 + 180) / 360 * Math.Pow(2, zoom));
                // Uses the Web Mercator row formula. Rows grow southward, so the north edge gives
                // the smallest row. At latitude 0, zoom 2: log(tan 0 + 1 / cos 0) = log 1 = 0, and
                // (1 - 0) / 2 * 4 = 2, so the row is 2.
                int y0 = (int)Math.Floor((1 - Math.Log(Math.Tan((Math.PI / 180) * n1) + 1 / Math.Cos((Math.PI / 180) * n1)) / Math.PI) / 2 * Math.Pow(2, zoom));
                int x1 = (int)Math.Floor((e1 + 180) / 360 * Math.Pow(2, zoom));
                int y1 = (int)Math.Floor((1 - Math.Log(Math.Tan((Math.PI / 180) * s1) + 1 / Math.Cos((Math.PI / 180) * s1)) / Math.PI) / 2 * Math.Pow(2, zoom));
                for (int x = x0; x <= x1; x++)
                    for (int y = y0; y <= y1; y++)
                        count = count + 1;
            }

            
            // One client per source, in a fixed order: the basemap first when there is one, then
            // the overlays by index. layerOffset shifts overlay k to slot k + layerOffset.
            List<HttpClient> httpClient = new List<HttpClient>();

            int layerOffset = 0;

            // The literal "none" means there is no basemap. In that case overlays start at slot 0.
            if (App.customMap.BasemapTileTemplate != "none")
            {
                httpClient.Add(new HttpClient());
                // Each request waits at most 10 seconds, so with ten tries a failing source can
                // hold up one tile for about 100 seconds.
                httpClient[0].Timeout = TimeSpan.FromSeconds(10);
                httpClient[0].DefaultRequestHeaders.Add("User-Agent", ".NET Framework");
                layerOffset = 1;
            }
            for (int k = 0; k < App.customMap.LayersTileTemplate.Count; k++)
            {
                httpClient.Add(new HttpClient());
                httpClient[k + layerOffset].Timeout = TimeSpan.FromSeconds(10);
                httpClient[k + layerOffset].DefaultRequestHeaders.Add("User-Agent", ".NET Framework");
                if (!string.IsNullOrEmpty(App.customMap.LayersTileTemplate[k].username))
                {
                    // Sends Basic authentication as the base64 encoding of the UTF-8 bytes of
                    // "username:password". It is set only on this overlay's client, so other
                    // sources never receive the credentials.
                    httpClient[k + layerOffset].DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(App.customMap.LayersTileTemplate[k].username + ":" + App.customMap.LayersTileTemplate[k].password)));
                }
            }

            // proc counts tiles actually inserted. On a full run it ends equal to count.
            proc = 0;
            for (int zoom = 0; zoom <= App.MaxCacheZoom; zoom++)
            {
                int x0 = (int)Math.Floor((w1 + 180) / 360 * Math.Pow(2, zoom));
                int y0 = (int)Math.Floor((1 - Math.Log(Math.Tan((Math.PI / 180) * n1) + 1 / Math.Cos((Math.PI / 180) * n1)) / Math.PI) / 2 * Math.Pow(2, zoom));
                int x1 = (int)Math.Floor((e1 + 180) / 360 * Math.Pow(2, zoom));
                int y1 = (int)Math.Floor((1 - Math.Log(Math.Tan((Math.PI / 180) * s1) + 1 / Math.Cos((Math.PI / 180) * s1)) / Math.PI) / 2 * Math.Pow(2, zoom));
                for (int x = x0; x <= x1; x++)
                {
                    for (int y = y0; y <= y1; y++)
                    {
                        // Holds the images for one tile in source order: the basemap first at
                        // opacity 100, then each overlay with its own opacity. The whole list goes
                        // to CreateTile as one tile.
                        List<CacheBytes> bytes = new List<CacheBytes>();
                        if (App.customMap.BasemapTileTemplate != "none")
                        {
                            String url;
                            // Templates with {boundingbox} get the tile's geographic edges. Any
                            // other template gets {zoomlevel}, {x} and {y} replaced by the tile
                            // indices.
                            if (App.customMap.BasemapTileTemplate.Contains("{boundingbox}"))
                            {
                                CustomMap.TileXYZoomToBBox(x, y, zoom, out double n2, out double w2, out double s2, out double e2);
                                // The "1.3.0" test only picks which order the four edges are
                                // written in. N5 gives five decimals, and the invariant culture
                                // keeps '.' as the decimal point on every device locale.
                                if (App.customMap.BasemapTileTemplate.Contains("1.3.0"))
                                {
                                    url = App.customMap.BasemapTileTemplate.Replace("{boundingbox}", string.Format(CultureInfo.InvariantCulture, "{0:N5},{1:N5},{2:N5},{3:N5}", w2, e2, n2, s2));
                                }
                                else
                                {
                                    url = App.customMap.BasemapTileTemplate.Replace("{boundingbox}", string.Format(CultureInfo.InvariantCulture, "{0:N5},{1:N5},{2:N5},{3:N5}", e2, w2, s2, n2));
                                }
                            }
                            else
                            {
                                url = App.customMap.BasemapTileTemplate.Replace("{zoomlevel}", zoom.ToString()).Replace("{x}", x.ToString()).Replace("{y}", y.ToString());
                            }
                            byte[] tileData = new byte[0];
                            String message = null;
                            // Tries up to ten times and stops at the first success. Only the tenth
                            // failure records its message, so a source that fails a few times and
                            // then succeeds raises no alert.
                            for (int i = 0; i < 10; i++)
                            {
                                try
                                {
                                    tileData = await httpClient[0].GetByteArrayAsync(url);
                                    break;
                                }
                                catch (Exception ex)
                                {
                                    if (i == 9)
                                        message = ex.Message;
                                }
                            }
                            if (message != null)
                            {
                                await UserDialogs.Instance.AlertAsync(message);
                                cancel = true;
                                // This break leaves only the row loop. The cancel checks after the
                                // row and column loops carry the stop out through the remaining
                                // loops.
                                break;
                            }
                            else
                            {
                                bytes.Add(new CacheBytes() { bytes = tileData, opacity = 100 });
                                tileData = null;
                                message = null;
                            }
                        }

                        // Skips the overlays once cancel is set, including when the flag was set
                        // before this tile.
                        if (!cancel)
                        {
                            // Overlays are fetched only from zoom 10 upward. Tiles at lower zooms
                            // hold the basemap image alone, or an empty list when there is no
                            // basemap.
                            if (zoom > 9)
                            {
                                for (int k = 0; k < App.customMap.LayersTileTemplate.Count; k++)
                                {
                                    String url;
                                    if (App.customMap.LayersTileTemplate[k].layer.Contains("{boundingbox}"))
                                    {
                                        CustomMap.TileXYZoomToBBox(x, y, zoom, out double n2, out double w2, out double s2, out double e2);
                                        // invertaxis is compared in lower case, so "True" also
                                        // matches. When it is set, the two edge orders are swapped
                                        // compared with the basemap branch; when it is not set,
                                        // they match the basemap branch.
                                        if (App.customMap.LayersTileTemplate[k].invertaxis.ToLower() == "true")
                                        {
                                            if (App.customMap.LayersTileTemplate[k].layer.Contains("1.3.0"))
                                            {
                                                url = App.customMap.LayersTileTemplate[k].layer.Replace("{boundingbox}", string.Format(CultureInfo.InvariantCulture, "{0:N5},{1:N5},{2:N5},{3:N5}", e2, w2, s2, n2));
                                            }
                                            else
                                            {
                                                url = App.customMap.LayersTileTemplate[k].layer.Replace("{boundingbox}", string.Format(CultureInfo.InvariantCulture, "{0:N5},{1:N5},{2:N5},{3:N5}", w2, e2, n2, s2));
                                            }
                                        }
                                        else
                                        {
                                            if (App.customMap.LayersTileTemplate[k].layer.Contains("1.3.0"))
                                            {
                                                url = App.customMap.LayersTileTemplate[k].layer.Replace("{boundingbox}", string.Format(CultureInfo.InvariantCulture, "{0:N5},{1:N5},{2:N5},{3:N5}", w2, e2, n2, s2));
                                            }
                                            else
                                            {
                                                url = App.customMap.LayersTileTemplate[k].layer.Replace("{boundingbox}", string.Format(CultureInfo.InvariantCulture, "{0:N5},{1:N5},{2:N5},{3:N5}", e2, w2, s2, n2));
                                            }
                                        }
                                    }
                                    else
                                    {
                                        url = App.customMap.LayersTileTemplate[k].layer.Replace("{zoomlevel}", zoom.ToString()).Replace("{x}", x.ToString()).Replace("{y}", y.ToString());
                                    }
                                    byte[] tileData = new byte[0];
                                    String message = null;
                                    for (int i = 0; i < 10; i++)
                                    {
                                        try
                                        {
                                            // Uses the overlay's own client at slot k +
                                            // layerOffset, so the right Authorization header goes
                                            // with each request.
                                            tileData = await httpClient[k + layerOffset].GetByteArrayAsync(url);
                                            break;
                                        }
                                        catch (Exception ex)
                                        {
                                            if (i == 9)
                                                message = ex.Message;
                                        }

                                    }
                                    if (message != null)
                                    {
                                        await UserDialogs.Instance.AlertAsync(message);
                                        cancel = true;
                                        // Leaves the overlay loop. The cancel check just below
                                        // then skips the insert, so a tile with only some of its
                                        // layers is never written.
                                        break;
                                    }
                                    else
                                    {
                                        bytes.Add(new CacheBytes() { bytes = tileData, opacity = App.customMap.LayersTileTemplate[k].opacity });
                                        tileData = null;
                                        message = null;
                                    }
                                }
                            }
                        }

                        if (cancel)
                            break;

                        // Stores the tile under its XYZ zoom, column and row as computed above.
                        // The row is not flipped.
                        await database.InsertAsync(new tiles()
                        {
                            zoom_level = zoom,
                            tile_column = x,
                            tile_row = y,
                            tile_data = DependencyService.Get<IInterfaceMethods>().CreateTile(bytes)
                        });

                        proc = proc + 1;

                        bytes = null;
                    }
                    if (cancel)
                        break;
                }
                if (cancel)
                    break;
            }
            // The connection is closed before the file may be deleted below, so this connection no
            // longer holds it open.
            await database.CloseAsync();
            foreach (HttpClient client in httpClient)
                client.Dispose();
            if (cancel)
                DependencyService.Get<IInterfaceMethods>().FileDelete("Cache", cachename + ".db3");
            // Leaves cancel true whether the run finished or was stopped. Once this method
            // returns, the flag no longer tells the two outcomes apart.
            cancel = true;
        }
	}
}
