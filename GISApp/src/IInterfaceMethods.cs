/*
 * Declares the platform-side operations the app calls through one contract: exporting and backing
 * up files, checking, deleting and listing files, reading and writing text and lines, loading and
 * saving pictures, writing logs, clearing files, building a tile from cached bytes, and getting
 * device, WMS and config values. Most members address a file as a directory plus a filename.
 */
using System.Collections.Generic;

namespace GISApp
{
    public interface IInterfaceMethods
    {
        string GetExportPath(string dir, string filename);
        void Backup(string srcdir, string srcfilename, string dstdir, string dstfilename);
        bool FileExists(string dir, string filename);
        void FileDelete(string dir, string filename);
        void SaveText(string dir, string filename, string text);
        /// <summary>
        /// Returns a list of DatabaseItem entries for the files in dir that match mask.
        /// </summary>
        List<DatabaseItem> GetFiles(string dir, string mask);
        string ReadText(string dir, string filename);
        void SaveTextLines(string dir, string filename, string[] lines);
        string[] ReadTextLines(string dir, string filename);
        string GetWms();
        string GetConfig();
        string GetDeviceId();
        string GetFontPath(string dir, string filename);
        byte[] LoadPicture(string filename);
        string SavePicture(byte[] buffer, string dir, string filename);
        void WriteLog(string dir, string filename, string text);
        void ClearFiles(string dir, string type);
        byte[] CreateTile(List<CacheBytes> caches);
    }
}
