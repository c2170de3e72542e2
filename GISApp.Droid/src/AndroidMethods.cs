/*
 * Implements IInterfaceMethods on Android, giving shared code access to files, bundled assets, the
 * device id and tile image composition. Most file methods resolve a path under the first directory
 * returned by GetExternalFilesDirs(null), create the requested subdirectory, and then read, write,
 * copy, list or delete inside it. Layers.xml and Config.xml are read as whole strings from the app
 * assets, and a font asset is copied to external storage the first time it is requested.
 * CreateTile draws a list of encoded images onto one 256x256 bitmap, applying a per-layer opacity,
 * and returns the result as PNG bytes. No state is kept between calls, so each method queries the
 * storage directory again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using GISApp;
using System.IO;
using GISApp.Droid;
using Xamarin.Forms;
using Android.Provider;
using Android.Graphics;
using System.Drawing;
using Color = Android.Graphics.Color;

namespace GISApp.Droid
{
    class AndroidMethods : IInterfaceMethods
    {

        /// <summary>
        /// Returns dir/filename under app-specific external storage and creates only the directory,
        /// so the returned file path may not exist yet.
        /// </summary>
        public string GetExportPath(string dir, string filename)
        {
            // Index 0 is the primary external files directory, and any secondary volumes at later
            // indices are ignored here and in the methods below.
            var external = global::Android.App.Application.Context.GetExternalFilesDirs(null);

            Directory.CreateDirectory(System.IO.Path.Combine(external[0].AbsolutePath,dir));
            return System.IO.Path.Combine(external[0].AbsolutePath,dir, filename);
        }

        /// <summary>
        /// Both paths share the same external root, and only the destination directory is created,
        /// so a missing source file makes File.Copy throw; overwrite is true, so an existing
        /// destination is replaced.
        /// </summary>
        public void Backup(string srcdir, string srcfilename, string dstdir, string dstfilename)
        {
            var external = global::Android.App.Application.Context.GetExternalFilesDirs(null);
            Directory.CreateDirectory(System.IO.Path.Combine(external[0].AbsolutePath, dstdir));

            string src = System.IO.Path.Combine(external[0].AbsolutePath, srcdir, srcfilename);
            string dst = System.IO.Path.Combine(external[0].AbsolutePath, dstdir, dstfilename);
            
            File.Copy(src, dst, true);
        }

        /// <summary>
        /// Even a pure existence check creates the directory as a side effect.
        /// </summary>
        public bool FileExists(string dir, string filename)
        {
            var external = global::Android.App.Application.Context.GetExternalFilesDirs(null);

            Directory.CreateDirectory(System.IO.Path.Combine(external[0].AbsolutePath, dir));
            string path = System.IO.Path.Combine(external[0].AbsolutePath, dir, filename);
            return File.Exists(path);
        }

        /// <summary>
        /// File.Delete does not throw when the file is absent, so deleting twice is harmless.
        /// </summary>
        public void FileDelete(string dir, string filename)
        {
            var external = global::Android.App.Application.Context.GetExternalFilesDirs(null);

            Directory.CreateDirectory(System.IO.Path.Combine(external[0].AbsolutePath, dir));
            string path = System.IO.Path.Combine(external[0].AbsolutePath, dir, filename);
            File.Delete(path);
        }

        /// <summary>
        /// Replaces the whole file contents, creating the file if needed.
        /// </summary>
        public void SaveText(string dir, string filename, string text)
        {
            var external = global::Android.App.Application.Context.GetExternalFilesDirs(null);

            Directory.CreateDirectory(System.IO.Path.Combine(external[0].AbsolutePath, dir));
            string path = System.IO.Path.Combine(external[0].AbsolutePath, dir, filename);
            File.WriteAllText(path, text, System.Text.Encoding.UTF8);
        }

        

        /// <summary>
        /// Lists files in dir that match the wildcard mask, in the order DirectoryInfo returns
        /// them; the result is not sorted here.
        /// </summary>
        public List<DatabaseItem> GetFiles(string dir, string mask)
        {
            var external = global::Android.App.Application.Context.GetExternalFilesDirs(null);

            Directory.CreateDirectory(System.IO.Path.Combine(external[0].AbsolutePath, dir));
            string path = System.IO.Path.Combine(external[0].AbsolutePath,
                dir);
            DirectoryInfo directory = new DirectoryInfo(path);
            List<DatabaseItem> files = new List<DatabaseItem>();
            foreach (var file in directory.GetFiles(mask))
            {
                // DATETIME is built as day.month.year hour:minute:second with zero padding, so a
                // day of 5 and a minute of 7 become "05" and "07"; LENGTH is megabytes with one
                // decimal, for example 1572864 bytes gives 1.5 in the current culture's format.
                DateTime cdate = file.CreationTime;
                files.Add(new DatabaseItem
                {
                    FILENAME = file.Name,
                    DATETIME = string.Format("{0,2:00}.{1,2:00}.{2,4:0000} {3,2:00}:{4,2:00}:{5,2:00}", cdate.Day, cdate.Month, cdate.Year, cdate.Hour, cdate.Minute, cdate.Second),
                    DateTime = cdate,
                    LENGTH=string.Format("{0:0.0}", file.Length / 1024.0f / 1024.0f)

                });
            }
            return files;
        }


        /// <summary>
        /// Throws if the file is missing; creating the directory does not prevent that.
        /// </summary>
        public string ReadText(string dir, string filename)
        {

            
            var external = global::Android.App.Application.Context.GetExternalFilesDirs(null);

            Directory.CreateDirectory(System.IO.Path.Combine(external[0].AbsolutePath, dir));
            string path = System.IO.Path.Combine(external[0].AbsolutePath, dir, filename);
            return File.ReadAllText(path, System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Writes one array element per line and overwrites any existing file.
        /// </summary>
        public void SaveTextLines(string dir, string filename, string[] lines)
        {
            var external = global::Android.App.Application.Context.GetExternalFilesDirs(null);

            Directory.CreateDirectory(System.IO.Path.Combine(external[0].AbsolutePath, dir));
            string path = System.IO.Path.Combine(external[0].AbsolutePath, dir, filename);
            File.WriteAllLines(path, lines, System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Counterpart of SaveTextLines; it splits the file back into lines.
        /// </summary>
        public string[] ReadTextLines(string dir, string filename)
        {
            var external = global::Android.App.Application.Context.GetExternalFilesDirs(null);

            Directory.CreateDirectory(System.IO.Path.Combine(external[0].AbsolutePath, dir));
            string path = System.IO.Path.Combine(external[0].AbsolutePath, dir, filename);
            return File.ReadAllLines(path, System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Reads the bundled Layers.xml asset in full; the using block disposes the reader and the
        /// asset stream.
        /// </summary>
        public string GetWms()
        {
            using (System.IO.StreamReader reader = new System.IO.StreamReader(Android.App.Application.Context.Assets.Open($"Layers.xml")))
            {
                return reader.ReadToEnd();
            }
        }

        public string GetConfig()
        {
            using (System.IO.StreamReader reader = new System.IO.StreamReader(Android.App.Application.Context.Assets.Open($"Config.xml")))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Returns the Settings.Secure.AndroidId value from the content resolver.
        /// </summary>
        public string GetDeviceId()
        {
            return Settings.Secure.GetString(Android.App.Application.Context.ContentResolver, Settings.Secure.AndroidId);
        }

        /// <summary>
        /// Extracts the asset of the same name into dir only when no file is there yet, so later
        /// calls reuse the existing copy instead of copying again.
        /// </summary>
        public string GetFontPath(string dir, string filename)
        {
            var external = global::Android.App.Application.Context.GetExternalFilesDirs(null);
            Directory.CreateDirectory(System.IO.Path.Combine(external[0].AbsolutePath, dir));

            if (!File.Exists(System.IO.Path.Combine(external[0].AbsolutePath, dir, filename)))
            {
                using (Stream ss = File.Create(System.IO.Path.Combine(external[0].AbsolutePath, dir, filename)))
                using (Stream asset = global::Android.App.Application.Context.Assets.Open(filename))
                    asset.CopyTo(ss);
            }
            // GetExportPath rebuilds the same path that was just checked or created.
            return GetExportPath(dir, filename);
        }

        /// <summary>
        /// Unlike the other methods, filename is used as given rather than combined with the
        /// external directory, so it is expected to be a full path such as the one SavePicture
        /// returns.
        /// </summary>
        public byte[] LoadPicture(string filename)
        {
            var external = global::Android.App.Application.Context.GetExternalFilesDirs(null);

            using (System.IO.FileStream fs = File.OpenRead(filename))
            {
                // The buffer is sized to the whole file length before reading.
                byte[] image = new byte[fs.Length];
                fs.Read(image, 0, image.Length);
                fs.Close();
                return image;
            }
        }

        /// <summary>
        /// Creates or truncates dir/filename, writes the whole buffer, and returns the absolute
        /// path for later use with LoadPicture.
        /// </summary>
        public string SavePicture(byte[] buffer, string dir, string filename)
        {
            var external = global::Android.App.Application.Context.GetExternalFilesDirs(null);

            Directory.CreateDirectory(System.IO.Path.Combine(external[0].AbsolutePath, dir));
            string path = System.IO.Path.Combine(external[0].AbsolutePath,
                dir, filename);
            Stream fileOutputStream = File.Create(path);
            fileOutputStream.Write(buffer, 0, buffer.Length);
            fileOutputStream.Close();
            return path;
        }

        /// <summary>
        /// Appends one line per call in the form "dd.MM.yyyy HH:mm:ss | text" ending in CRLF;
        /// FileMode.Append creates the file when it is missing.
        /// </summary>
        public void WriteLog(string dir, string filename, string text)
        {
            var external = global::Android.App.Application.Context.GetExternalFilesDirs(null);

            Directory.CreateDirectory(System.IO.Path.Combine(external[0].AbsolutePath, dir));
            string path = System.IO.Path.Combine(external[0].AbsolutePath, dir, filename);
            
            using (FileStream file = File.Open(path, FileMode.Append))
            {
                DateTime cdate = DateTime.Now;
                file.Write(Encoding.UTF8.GetBytes(string.Format("{0,2:00}.{1,2:00}.{2,4:0000} {3,2:00}:{4,2:00}:{5,2:00} | ", cdate.Day, cdate.Month, cdate.Year, cdate.Hour, cdate.Minute, cdate.Second) + text + "\r\n"));
            }
        }

        /// <summary>
        /// Keeps only the newest files whose names match type + "_*.*" and deletes the rest.
        /// </summary>
        public void ClearFiles(string dir, string type)
        {
            var external = global::Android.App.Application.Context.GetExternalFilesDirs(null);

            Directory.CreateDirectory(System.IO.Path.Combine(external[0].AbsolutePath, dir));
            DirectoryInfo directory = new DirectoryInfo(System.IO.Path.Combine(external[0].AbsolutePath,
                dir));
            int maxcount = 9;
            // Sorting newest first by creation time means indices at or above maxcount are the
            // oldest; with 12 matches, indices 9 to 11 (the three oldest) are deleted.
            FileInfo[] files = directory.GetFiles(type + "_*.*").OrderByDescending(p => p.CreationTime).ToArray();
            if (files.Length > maxcount)
            {
                for (int i = maxcount; i < files.Length; i++)
                {
                    File.Delete(files[i].FullName);
                }
            }
        }

        /// <summary>
        /// Layers are drawn at the origin in list order, so later entries cover earlier ones, and
        /// images larger than 256x256 are clipped rather than scaled.
        /// </summary>
        public byte[] CreateTile(List<CacheBytes> caches)
        {
            Bitmap buf = Bitmap.CreateBitmap(256, 256, Bitmap.Config.Argb8888);
            Canvas g = new Canvas(buf);

            foreach (CacheBytes cb in caches)
            {
                // When a layer's bytes cannot be decoded, the resulting failure is caught and only
                // that layer is skipped; the rest of the tile is still built.
                try
                {
                    Bitmap b = BitmapFactory.DecodeByteArray(cb.bytes, 0, cb.bytes.Length);

                    if (cb.opacity < 100)
                    {
                        int width = b.Width;
                        int height = b.Height;

                        // The pixels are copied into a new ARGB bitmap so the decoded bitmap can
                        // be recycled before the alpha loop runs.
                        Bitmap ib = Bitmap.CreateBitmap(width, height, Bitmap.Config.Argb8888);
                        int[] pixels = new int[ib.Height * ib.Width];

                        b.GetPixels(pixels, 0, ib.Width, 0, 0, ib.Width, ib.Height);
                        b.Recycle();
                        b.Dispose();
                        b = null;

                        ib.SetPixels(pixels, 0, width, 0, 0, width, height);

                        // Every pixel's own alpha is scaled by the opacity, alpha*opacity/100, with
                        // integer division. For example, 40 turns 255 into 102, and fully
                        // transparent areas stay transparent.
                        for (int i = 0; i < ib.Height * ib.Width; i++)
                        {
                            // Each packed int is unpacked through Android Color so the RGB
                            // channels can be kept while alpha is rescaled.
                            var r = new Color(pixels[i]).R;
                            var gg = new Color(pixels[i]).G;
                            var bb = new Color(pixels[i]).B;
                            pixels[i] = (int)Color.Argb(new Color(pixels[i]).A*cb.opacity/100, r, gg, bb);
                        }
                        ib.SetPixels(pixels, 0, ib.Width, 0, 0, ib.Width, ib.Height);

                        g.DrawBitmap(ib, 0, 0, null);
                        ib.Recycle();
                    }
                    else
                    {
                        // Opacity of 100 or more draws the layer unchanged.
                        g.DrawBitmap(b, 0, 0, null);
                        b.Recycle();
                    }
                }
                catch
                {

                }
            }

            // The composed bitmap is encoded as PNG, which keeps the transparency produced by the
            // opacity step.
            return BitmapToByteArray(buf);

        }

        /// <summary>
        /// PNG is lossless, so the quality argument of 100 has no effect on the output.
        /// </summary>
        private byte[] BitmapToByteArray(Bitmap bm)
        {
            System.IO.MemoryStream stream = new System.IO.MemoryStream();
            bm.Compress(Bitmap.CompressFormat.Png, 100, stream);
            byte[] data = stream.ToArray();

            // Any error while closing the stream is swallowed because the bytes have already been
            // copied out.
            try
            {
                stream.Close();
            }
            catch (Exception e)
            {
            }
            return data;
        }


    }


}
