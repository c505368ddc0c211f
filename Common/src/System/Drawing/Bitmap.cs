using System.Drawing.Imaging;
using SkiaSharp;

namespace System.Drawing
{
    /// <summary>
    /// Every image is a <see cref="Bitmap"/>: 32 bits a pixel, B, G, R, A in memory with
    /// non-premultiplied alpha (Format32bppArgb).
    /// </summary>
    public abstract class Image : IDisposable
    {
        private protected SKBitmap bitmap;

        public int Width => bitmap.Width;
        public int Height => bitmap.Height;
        public PixelFormat PixelFormat => PixelFormat.Format32bppArgb;

        internal SKBitmap Pixels => bitmap;

        /// <summary>
        /// Writes an uncompressed 24-bit BMP (bottom-up rows padded to 4 bytes); alpha is dropped.
        /// Bmp is the only format the code saves.
        /// </summary>
        public unsafe void Save(string path, ImageFormat format)
        {
            int w = Width, h = Height, row = (w * 3 + 3) & ~3;
            using var bw = new BinaryWriter(File.Create(path));
            bw.Write((byte)'B'); bw.Write((byte)'M');
            bw.Write(54 + row * h); bw.Write(0); bw.Write(54);
            bw.Write(40); bw.Write(w); bw.Write(h); bw.Write((short)1); bw.Write((short)24);
            bw.Write(0); bw.Write(row * h); bw.Write(3780); bw.Write(3780); bw.Write(0); bw.Write(0);
            var line = new byte[row];
            byte* p = (byte*)bitmap.GetPixels();
            for (int y = h - 1; y >= 0; y--)
            {
                byte* src = p + y * bitmap.RowBytes;
                for (int x = 0; x < w; x++)
                {
                    line[x * 3] = src[x * 4];
                    line[x * 3 + 1] = src[x * 4 + 1];
                    line[x * 3 + 2] = src[x * 4 + 2];
                }
                bw.Write(line);
            }
        }

        public void Dispose() => bitmap.Dispose();
    }

    public sealed class Bitmap : Image
    {
        private static SKImageInfo Info(int width, int height) =>
            new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul);

        public Bitmap(int width, int height)
        {
            bitmap = new SKBitmap(Info(width, height));
            bitmap.Erase(SKColors.Transparent);
        }

        /// <summary>Every bitmap is Format32bppArgb, whatever format is asked for.</summary>
        public Bitmap(int width, int height, PixelFormat format) : this(width, height) { }

        /// <summary>Loads a PNG, BMP or any other file Skia decodes.</summary>
        public Bitmap(string path) : this(File.OpenRead(path), true) { }

        public Bitmap(Stream stream) : this(stream, false) { }

        private Bitmap(Stream stream, bool ownsStream)
        {
            try
            {
                using var codec = SKCodec.Create(stream) ?? throw new ArgumentException("Parameter is not valid.");
                bitmap = SKBitmap.Decode(codec, Info(codec.Info.Width, codec.Info.Height));
            }
            finally
            {
                if (ownsStream) stream.Dispose();
            }
        }

        /// <summary>The live pixels: drawing, LockBits and SetPixel all work on this memory.</summary>
        public SKBitmap SKBitmap => bitmap;

        private unsafe byte* At(int x, int y) => (byte*)bitmap.GetPixels() + y * bitmap.RowBytes + x * 4;

        public unsafe Color GetPixel(int x, int y)
        {
            byte* p = At(x, y);
            return Color.FromArgb(p[3], p[2], p[1], p[0]);
        }

        public unsafe void SetPixel(int x, int y, Color c)
        {
            byte* p = At(x, y);
            p[0] = c.B; p[1] = c.G; p[2] = c.R; p[3] = c.A;
            bitmap.NotifyPixelsChanged();
        }

        /// <summary>Every pixel of exactly this colour becomes fully transparent (all bytes zero).</summary>
        public unsafe void MakeTransparent(Color c)
        {
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                {
                    uint* p = (uint*)At(x, y);
                    if (*p == (uint)c.ToArgb()) *p = 0;
                }
            bitmap.NotifyPixelsChanged();
        }

        public unsafe Bitmap Clone(Rectangle rect, PixelFormat format)
        {
            var copy = new Bitmap(rect.Width, rect.Height);
            for (int y = 0; y < rect.Height; y++)
                Buffer.MemoryCopy(At(rect.X, rect.Y + y), copy.At(0, y), rect.Width * 4, rect.Width * 4);
            return copy;
        }

        /// <summary>
        /// Gives the bitmap's own memory, so nothing is copied and writes show at once; the rows
        /// are <see cref="BitmapData.Stride"/> bytes apart. Only Format32bppArgb is asked for.
        /// </summary>
        public unsafe BitmapData LockBits(Rectangle rect, ImageLockMode flags, PixelFormat format) => new BitmapData
        {
            Scan0 = (IntPtr)At(rect.X, rect.Y),
            Stride = bitmap.RowBytes,
            Width = rect.Width,
            Height = rect.Height,
        };

        public void UnlockBits(BitmapData data) => bitmap.NotifyPixelsChanged();
    }
}

namespace System.Drawing.Imaging
{
    public sealed class BitmapData
    {
        public IntPtr Scan0 { get; internal set; }
        public int Stride { get; internal set; }
        public int Width { get; internal set; }
        public int Height { get; internal set; }
    }

    public sealed class ImageFormat
    {
        private ImageFormat() { }

        public static ImageFormat Bmp { get; } = new();
    }
}
