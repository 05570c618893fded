// Stand-in for the Android platform: bitmaps, matrices and EXIF data, done for real with SkiaSharp.
using Android.Graphics;
using SkiaSharp;

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int r, int g, int b) : this(r, g, b, 255) { }
        public Color(int r, int g, int b, int a) { R = (byte)r; G = (byte)g; B = (byte)b; A = (byte)a; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }
        public byte A { get; }
        public static Color Transparent => new Color(0, 0, 0, 0);
    }

    public static class PorterDuff
    {
        public enum Mode { Multiply = 13 }
    }

    public class ColorFilter : Java.Lang.Object { }

    public class PorterDuffColorFilter : ColorFilter
    {
        public PorterDuffColorFilter(Color color, PorterDuff.Mode mode) { Color = color; Mode = mode; }
        public Color Color { get; }
        public PorterDuff.Mode Mode { get; }
    }

    public class Rect : Java.Lang.Object { }

    public class Matrix : Java.Lang.Object
    {
        internal SKMatrix Value = SKMatrix.Identity;

        public bool PreRotate(float degrees)
        {
            Value = SKMatrix.Concat(Value, SKMatrix.CreateRotationDegrees(degrees));
            return true;
        }
    }

    public class Bitmap : Java.Lang.Object
    {
        public enum CompressFormat { Jpeg, Png }

        internal SKBitmap Pixels;

        internal Bitmap(SKBitmap pixels) => Pixels = pixels;

        public int Width => Pixels.Width;
        public int Height => Pixels.Height;

        /// <summary>The part of the source, transformed by the matrix, in a bitmap fitting its bounds.</summary>
        public static Bitmap CreateBitmap(Bitmap source, int x, int y, int width, int height, Matrix m, bool filter)
        {
            var bounds = m.Value.MapRect(new SKRect(0, 0, width, height));
            var result = new SKBitmap((int)Math.Round(bounds.Width), (int)Math.Round(bounds.Height));
            using var canvas = new SKCanvas(result);
            canvas.Translate(-bounds.Left, -bounds.Top);
            canvas.Concat(m.Value);
            canvas.DrawBitmap(source.Pixels, new SKRect(x, y, x + width, y + height), new SKRect(0, 0, width, height));
            return new Bitmap(result);
        }

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter) =>
            new Bitmap(src.Pixels.Resize(new SKImageInfo(dstWidth, dstHeight), new SKSamplingOptions(filter ? SKFilterMode.Linear : SKFilterMode.Nearest)));

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            using var data = Pixels.Encode(format == CompressFormat.Png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, quality);
            data.SaveTo(stream);
            return true;
        }

        public override void Dispose() => Pixels.Dispose();
    }

    public static class BitmapFactory
    {
        public class Options : Java.Lang.Object
        {
            public bool InJustDecodeBounds { get; set; }
            public int InSampleSize { get; set; } = 1;
            public int OutWidth { get; set; }
            public int OutHeight { get; set; }
        }

        /// <summary>Decodes an image, taking every InSampleSize-th pixel; with InJustDecodeBounds only the size is read.</summary>
        public static Bitmap DecodeStream(Stream stream, Rect outPadding, Options opts)
        {
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            using var codec = SKCodec.Create(copy);
            if (codec is null)
                return null;
            if (opts is not null)
            {
                opts.OutWidth = codec.Info.Width;
                opts.OutHeight = codec.Info.Height;
                if (opts.InJustDecodeBounds)
                    return null;
            }
            var pixels = SKBitmap.Decode(codec);
            // Android rounds InSampleSize down to a power of two, while this stub divides by the
            // exact value and decodes the full image first. A 3000 by 2000 image at sample 3
            // therefore comes out 1000 by 666 here.
            var sample = Math.Max(1, opts?.InSampleSize ?? 1);
            if (sample > 1)
            {
                var sampled = pixels.Resize(new SKImageInfo(Math.Max(1, pixels.Width / sample), Math.Max(1, pixels.Height / sample)), new SKSamplingOptions(SKFilterMode.Linear));
                pixels.Dispose();
                pixels = sampled;
            }
            return new Bitmap(pixels);
        }

        public static Bitmap DecodeByteArray(byte[] data, int offset, int length) =>
            DecodeStream(new MemoryStream(data, offset, length), null, null);
    }
}

namespace Android.Media
{
    public enum Orientation { Undefined = 0, Normal = 1, Rotate180 = 3, Rotate90 = 6, Rotate270 = 8 }

    /// <summary>Reads the orientation that an image's EXIF data gives.</summary>
    public class ExifInterface : Java.Lang.Object
    {
        public const string TagOrientation = "Orientation";

        private readonly int _orientation;

        public ExifInterface(string filename)
        {
            using var stream = File.OpenRead(filename);
            _orientation = Read(stream);
        }

        public ExifInterface(Stream inputStream) => _orientation = Read(inputStream);

        private static int Read(Stream stream)
        {
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            using var codec = SKCodec.Create(copy);
            return codec is null ? 0 : (int)codec.EncodedOrigin;
        }

        /// <summary>
        /// Only Orientation is answered, from SkiaSharp's encoded origin; any other tag returns the
        /// default even if present, unlike Android's ExifInterface.
        /// </summary>
        public int GetAttributeInt(string tag, int defaultValue) =>
            tag == TagOrientation && _orientation != 0 ? _orientation : defaultValue;
    }
}
