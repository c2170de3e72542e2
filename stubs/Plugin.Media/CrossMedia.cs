// Stand-in for Plugin.Media: camera and gallery return the picture file the device setting GISAPP_PICTURE names; unset = cancelled.
using System;
using System.Threading.Tasks;
using Plugin.Media.Abstractions;

namespace Plugin.Media
{
    public class CrossMedia
    {
        public static CrossMedia Current { get; } = new CrossMedia();

        static Task<MediaFile> Bild()
        {
            string pfad = Environment.GetEnvironmentVariable("GISAPP_PICTURE");
            return Task.FromResult(string.IsNullOrEmpty(pfad) ? null : new MediaFile(pfad));
        }

        public Task<MediaFile> PickPhotoAsync() => Bild();

        /// <summary>
        /// The options are ignored; Plugin.Media shrinks the photo to the PhotoSize given.
        /// </summary>
        public Task<MediaFile> TakePhotoAsync(StoreCameraMediaOptions options) => Bild();
    }
}

namespace Plugin.Media.Abstractions
{
    public enum PhotoSize { Small }

    public class StoreCameraMediaOptions
    {
        public PhotoSize PhotoSize { get; set; }
    }

    public class MediaFile
    {
        public MediaFile(string path) { Path = path; }
        public string Path { get; }
    }
}
