/*
 * Checks the drawing layer's Bitmap and Graphics, which keep their pixels in an SKBitmap, against
 * System.Drawing behaviour. It covers clipping that lasts until the old clip is put back,
 * nearest-neighbour scaling, a BMP save and reload, writes through LockBits, and text measuring
 * with wrapping. Each test reads single pixels or sizes back.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using SkiaSharp;

namespace Common.Tests;

public class DrawingTests
{
    [Fact]
    public void FillRectangle_HonoursClipUntilItIsRestored()
    {
        using var bmp = new Bitmap(10, 10);
        using (var g = Graphics.FromImage(bmp))
        {
            using var red = new SolidBrush(Color.Red);
            using var blue = new SolidBrush(Color.Blue);
            g.FillRectangle(red, 2, 2, 4, 4);
            var old = g.Clip;
            // Only pixels 0..2 on each axis take the blue fill. So (2,2) turns from red to blue,
            // (5,5) stays red, and (4,1), never painted, keeps alpha 0 until the saved clip is
            // assigned back.
            g.SetClip(new Rectangle(0, 0, 3, 3));
            g.FillRectangle(blue, 0, 0, 10, 10);
            g.Clip = old;
            g.FillRectangle(blue, 8, 8, 2, 2);
        }
        Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(5, 5).ToArgb());
        Assert.Equal(Color.Blue.ToArgb(), bmp.GetPixel(2, 2).ToArgb());
        Assert.Equal(0, bmp.GetPixel(4, 1).A);
        Assert.Equal(Color.Blue.ToArgb(), bmp.GetPixel(9, 9).ToArgb());
    }

    [Fact]
    public void DrawImage_NearestNeighborDoesNotBlend()
    {
        using var src = new Bitmap(2, 1);
        src.SetPixel(0, 0, Color.Black);
        src.SetPixel(1, 0, Color.White);
        using var dst = new Bitmap(8, 1);
        using (var g = Graphics.FromImage(dst))
        {
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            // Two source pixels stretched to eight give each one four target pixels, so pixel 3 is
            // the last black one and pixel 4 the first white one; any blending would show at that
            // edge.
            g.DrawImage(src, 0, 0, 8, 1);
        }
        Assert.Equal(Color.Black.ToArgb(), dst.GetPixel(3, 0).ToArgb());
        Assert.Equal(Color.White.ToArgb(), dst.GetPixel(4, 0).ToArgb());
    }

    [Fact]
    public void SavedBmp_ReadsBackWithSamePixels()
    {
        string path = Path.Combine(Path.GetTempPath(), $"drawing-{Guid.NewGuid()}.bmp");
        using var bmp = new Bitmap(3, 2);
        for (int x = 0; x < 3; x++)
            for (int y = 0; y < 2; y++)
                bmp.SetPixel(x, y, Color.FromArgb(x * 100, y * 200, 7 + x + y));
        bmp.Save(path, ImageFormat.Bmp);
        using var back = new Bitmap(path);
        File.Delete(path);
        Assert.Equal((3, 2), (back.Width, back.Height));
        for (int x = 0; x < 3; x++)
            for (int y = 0; y < 2; y++)
                Assert.Equal(bmp.GetPixel(x, y), back.GetPixel(x, y));
    }

    [Fact]
    public unsafe void LockBitsWrite_ShowsInSKBitmap()
    {
        using var bmp = new Bitmap(4, 3);
        var data = bmp.LockBits(new Rectangle(0, 0, 4, 3), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        // In 32bppArgb memory each pixel is four bytes in B, G, R, A order, so row 2 starts at
        // 2*Stride and column 1 four bytes later; the written 10, 20, 30 come back as red 30,
        // green 20, blue 10.
        byte* p = (byte*)data.Scan0 + 2 * data.Stride + 1 * 4;
        p[0] = 10; p[1] = 20; p[2] = 30; p[3] = 128;
        bmp.UnlockBits(data);
        Assert.Equal(new SKColor(30, 20, 10, 128), bmp.SKBitmap.GetPixel(1, 2));
    }

    [Fact]
    public void MeasureString_GrowsWithTextAndWrapsAtWidth()
    {
        using var bmp = new Bitmap(1, 1);
        using var g = Graphics.FromImage(bmp);
        using var font = new Font("Segoe UI", 16, FontStyle.Regular, GraphicsUnit.Pixel);
        var one = g.MeasureString("word", font);
        var three = g.MeasureString("word word word", font);
        Assert.True(three.Width > one.Width * 2);
        // A width of 1.5 words holds one "word" per line but not two, so the three words wrap to
        // three lines of the font's height.
        var wrapped = g.MeasureString("word word word", font, (int)(one.Width * 1.5f));
        Assert.Equal(3 * font.GetHeight(g), wrapped.Height, 0.01);
        Assert.True(wrapped.Width <= one.Width * 1.5f);
    }
}
