// Stand-in for Android.Graphics (Mono.Android): Bitmap, BitmapFactory, Canvas, Paint, Color, Typeface, handed on to SkiaSharp.
using System;
using System.IO;
using SkiaSharp;

namespace Android.Graphics
{
    public struct Color
    {
        readonly int argb;

        public Color(int argb) { this.argb = argb; }

        public byte A => (byte)(argb >> 24);
        public byte R => (byte)(argb >> 16);
        public byte G => (byte)(argb >> 8);
        public byte B => (byte)argb;

        public static Color Red => Argb(255, 255, 0, 0);

        public static Color Argb(int alpha, int red, int green, int blue) => new Color((alpha & 0xff) << 24 | (red & 0xff) << 16 | (green & 0xff) << 8 | (blue & 0xff));

        public static implicit operator int(Color c) => c.argb;

        internal SKColor ToSK() => new SKColor((uint)argb);
    }

    public class Bitmap : IDisposable
    {
        internal SKBitmap Sk;

        internal Bitmap(SKBitmap sk) { Sk = sk; }

        public sealed class Config
        {
            public static readonly Config Argb8888 = new Config();
        }

        public sealed class CompressFormat
        {
            public static readonly CompressFormat Png = new CompressFormat(SKEncodedImageFormat.Png);
            internal readonly SKEncodedImageFormat Format;
            CompressFormat(SKEncodedImageFormat format) { Format = format; }
        }

        // A new bitmap is fully transparent.
        public static Bitmap CreateBitmap(int width, int height, Config config)
        {
            var sk = new SKBitmap(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
            sk.Erase(SKColors.Transparent);
            return new Bitmap(sk);
        }

        public int Width => Sk.Width;
        public int Height => Sk.Height;

        // Pixels are non-premultiplied ARGB ints, row by row with the given stride.
        public void GetPixels(int[] pixels, int offset, int stride, int x, int y, int width, int height)
        {
            SKColor[] all = Sk.Pixels;
            for (int r = 0; r < height; r++)
                for (int c = 0; c < width; c++)
                    pixels[offset + r * stride + c] = (int)(uint)all[(y + r) * Width + x + c];
        }

        public void SetPixels(int[] pixels, int offset, int stride, int x, int y, int width, int height)
        {
            SKColor[] all = Sk.Pixels;
            for (int r = 0; r < height; r++)
                for (int c = 0; c < width; c++)
                    all[(y + r) * Width + x + c] = new SKColor((uint)pixels[offset + r * stride + c]);
            Sk.Pixels = all;
        }

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            using (SKData data = Sk.Encode(format.Format, quality))
                data.SaveTo(stream);
            return true;
        }

        public void Recycle() => Sk.Dispose();

        public void Dispose() => Sk.Dispose();
    }

    public static class BitmapFactory
    {
        // Like Android, a picture that cannot be decoded gives null.
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            SKBitmap sk = SKBitmap.Decode(new ReadOnlySpan<byte>(data, offset, length));
            return sk == null ? null : new Bitmap(sk);
        }

        public static Bitmap DecodeFile(string pathName)
        {
            SKBitmap sk = File.Exists(pathName) ? SKBitmap.Decode(pathName) : null;
            return sk == null ? null : new Bitmap(sk);
        }
    }

    public class Canvas
    {
        readonly SKCanvas sk;

        public Canvas(Bitmap bitmap) { sk = new SKCanvas(bitmap.Sk); }

        public void DrawBitmap(Bitmap bitmap, float left, float top, Paint paint)
        {
            using (SKImage image = SKImage.FromBitmap(bitmap.Sk))
                sk.DrawImage(image, left, top, SKSamplingOptions.Default, paint?.Sk);
        }

        public void Translate(float dx, float dy) => sk.Translate(dx, dy);

        public void DrawColor(Color color) => sk.DrawColor(color.ToSK(), SKBlendMode.SrcOver);

        public void DrawText(string text, float x, float y, Paint paint) => sk.DrawText(text, x, y, SKTextAlign.Left, paint.Font, paint.Sk);
    }

    public class Paint
    {
        internal readonly SKPaint Sk = new SKPaint { Color = SKColors.Black };
        internal readonly SKFont Font = new SKFont();

        public float TextSize { get => Font.Size; set => Font.Size = value; }

        public Typeface SetTypeface(Typeface typeface)
        {
            Font.Typeface = typeface.Sk;
            return typeface;
        }

        public float MeasureText(string text) => Font.MeasureText(text);
    }

    /// <summary>
    /// Only Normal and Bold exist here, whereas Android also has Italic and BoldItalic.
    /// </summary>
    public enum TypefaceStyle { Normal = 0, Bold = 1 }

    public class Typeface
    {
        internal readonly SKTypeface Sk;
        readonly string family;

        Typeface(string family, SKTypeface sk) { this.family = family; Sk = sk; }

        public static Typeface SansSerif { get; } = new Typeface("sans-serif", SKTypeface.FromFamilyName("sans-serif"));

        public static Typeface Create(Typeface family, TypefaceStyle style) =>
            new Typeface(family.family, SKTypeface.FromFamilyName(family.family, style == TypefaceStyle.Bold ? SKFontStyle.Bold : SKFontStyle.Normal));
    }
}

namespace Android.Graphics.Drawables
{
    public abstract class Drawable { }

    public class BitmapDrawable : Drawable
    {
        /// <summary>
        /// The resources argument is ignored here, whereas Android's BitmapDrawable uses it to set
        /// the drawable's target density.
        /// </summary>
        public BitmapDrawable(Android.Content.Res.Resources resources, Android.Graphics.Bitmap bitmap) { Bitmap = bitmap; }

        public Android.Graphics.Bitmap Bitmap { get; }
    }
}
