using System.Drawing.Drawing2D;
using System.Drawing.Text;
using SkiaSharp;

namespace System.Drawing;

/// <summary>
/// Draws on an SKCanvas: the canvas of a form's paint or, from <see cref="FromImage"/>, one over a
/// Bitmap's own pixels, which therefore change as soon as each call returns. Coordinates are GDI+
/// ones: a pen's line through integer coordinates covers the pixels at those coordinates, unless
/// PixelOffsetMode is Half.
/// </summary>
public sealed class Graphics : IDisposable
{
    private readonly SKCanvas canvas;
    private readonly Bitmap? target;
    private readonly int outerSave;
    private Region clip = new(null);

    internal Graphics(SKCanvas canvas)
    {
        this.canvas = canvas;
        outerSave = canvas.Save();
    }

    private Graphics(Bitmap bitmap) : this(new SKCanvas(bitmap.SKBitmap)) => target = bitmap;

    public static Graphics FromImage(Image image) => new((Bitmap)image);

    public SmoothingMode SmoothingMode { get; set; } = SmoothingMode.None;

    /// <summary>NearestNeighbor scales images without filtering; the default is bilinear.</summary>
    public InterpolationMode InterpolationMode { get; set; } = InterpolationMode.Bilinear;

    /// <summary>
    /// Half moves lines and outlines half a pixel up and left; fills and images always sample at
    /// pixel centres, as Half gives in GDI+.
    /// </summary>
    public PixelOffsetMode PixelOffsetMode { get; set; } = PixelOffsetMode.Default;

    /// <summary>The single-bit hints draw text without anti-aliasing; the others with it.</summary>
    public TextRenderingHint TextRenderingHint { get; set; } = TextRenderingHint.SystemDefault;

    /// <summary>
    /// Reading gives the current clip; setting one read earlier brings that clip back. The clip
    /// replaces any set before it (inside whatever clip the canvas had when this Graphics was made).
    /// </summary>
    public Region Clip
    {
        get => clip;
        set
        {
            canvas.RestoreToCount(outerSave);
            canvas.Save();
            if (value.Rect is SKRect r) canvas.ClipRect(r);
            clip = value;
        }
    }

    public void SetClip(Rectangle rect) => Clip = new Region(SKRect.Create(rect.X, rect.Y, rect.Width, rect.Height));

    public void ResetClip() => Clip = new Region(null);

    public void Clear(Color color) => canvas.Clear(Brush.ToSK(color));

    private SKPaint Fill(Brush brush)
    {
        var paint = new SKPaint { IsAntialias = SmoothingMode is SmoothingMode.AntiAlias or SmoothingMode.HighQuality };
        brush.Apply(paint);
        return paint;
    }

    private SKPaint Stroke(Pen pen) => new()
    {
        IsAntialias = SmoothingMode is SmoothingMode.AntiAlias or SmoothingMode.HighQuality,
        Style = SKPaintStyle.Stroke,
        StrokeWidth = pen.Width,
        Color = Brush.ToSK(pen.Color),
    };

    /// <summary>GDI+ puts pixel centres on integer coordinates, Skia half a pixel further on.</summary>
    private float Offset => PixelOffsetMode == PixelOffsetMode.Half ? 0f : 0.5f;

    public void FillRectangle(Brush brush, Rectangle rect) => FillRectangle(brush, rect.X, rect.Y, rect.Width, rect.Height);

    public void FillRectangle(Brush brush, int x, int y, int width, int height) => FillRectangle(brush, (float)x, y, width, height);

    public void FillRectangle(Brush brush, float x, float y, float width, float height)
    {
        using var paint = Fill(brush);
        canvas.DrawRect(x, y, width, height, paint);
    }

    public void DrawRectangle(Pen pen, Rectangle rect) => DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);

    public void DrawRectangle(Pen pen, int x, int y, int width, int height) => DrawRectangle(pen, (float)x, y, width, height);

    public void DrawRectangle(Pen pen, float x, float y, float width, float height)
    {
        using var paint = Stroke(pen);
        canvas.DrawRect(x + Offset, y + Offset, width, height, paint);
    }

    public void DrawLine(Pen pen, int x1, int y1, int x2, int y2) => DrawLine(pen, (float)x1, y1, x2, y2);

    public void DrawLine(Pen pen, float x1, float y1, float x2, float y2)
    {
        using var paint = Stroke(pen);
        canvas.DrawLine(x1 + Offset, y1 + Offset, x2 + Offset, y2 + Offset, paint);
    }

    public void FillEllipse(Brush brush, int x, int y, int width, int height)
    {
        using var paint = Fill(brush);
        canvas.DrawOval(SKRect.Create(x, y, width, height), paint);
    }

    public void DrawEllipse(Pen pen, float x, float y, float width, float height)
    {
        using var paint = Stroke(pen);
        canvas.DrawOval(SKRect.Create(x + Offset, y + Offset, width, height), paint);
    }

    /// <summary>Draws at the image's own size in pixels.</summary>
    public void DrawImage(Image image, int x, int y) => DrawImage(image, x, y, image.Width, image.Height);

    public void DrawImage(Image image, Rectangle dest) => DrawImage(image, dest.X, dest.Y, dest.Width, dest.Height);

    public void DrawImage(Image image, RectangleF dest) => DrawImage(image, dest.X, dest.Y, dest.Width, dest.Height);

    public void DrawImage(Image image, int x, int y, int width, int height) => DrawImage(image, (float)x, y, width, height);

    public void DrawImage(Image image, float x, float y, float width, float height) =>
        DrawImage(image, SKRect.Create(x, y, width, height), SKRect.Create(image.Width, image.Height));

    /// <summary>Draws the source rectangle of the image into the destination one; units are pixels.</summary>
    public void DrawImage(Image image, Rectangle dest, Rectangle src, GraphicsUnit unit) =>
        DrawImage(image, SKRect.Create(dest.X, dest.Y, dest.Width, dest.Height), SKRect.Create(src.X, src.Y, src.Width, src.Height));

    private void DrawImage(Image image, SKRect dest, SKRect src)
    {
        using var paint = new SKPaint
        {
            FilterQuality = InterpolationMode switch
            {
                InterpolationMode.NearestNeighbor => SKFilterQuality.None,
                InterpolationMode.HighQualityBicubic or InterpolationMode.High => SKFilterQuality.High,
                _ => SKFilterQuality.Low,
            },
        };
        // An image drawn onto itself is read from a copy, as the canvas writes where it reads.
        using var copy = image == target ? image.Pixels.Copy() : null;
        canvas.DrawBitmap(copy ?? image.Pixels, src, dest, paint);
    }

    private SKPaint Text(Brush brush, Font font)
    {
        font.SKFont.Edging = TextRenderingHint is TextRenderingHint.SingleBitPerPixel or TextRenderingHint.SingleBitPerPixelGridFit
            ? SKFontEdging.Alias : SKFontEdging.Antialias;
        var paint = new SKPaint { IsAntialias = true };
        brush.Apply(paint);
        return paint;
    }

    /// <summary>
    /// Splits the text at its line breaks and, within a width, between words (a word longer than
    /// the width stays whole on its own line).
    /// </summary>
    private static List<string> Lines(string s, Font font, float width)
    {
        var lines = new List<string>();
        foreach (var paragraph in s.Replace("\r\n", "\n").Split('\n'))
        {
            string line = "";
            foreach (var word in paragraph.Split(' '))
            {
                string longer = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && font.MeasureText(longer) > width)
                {
                    lines.Add(line);
                    line = word;
                }
                else
                    line = longer;
            }
            lines.Add(line);
        }
        return lines;
    }

    private static SizeF Measure(List<string> lines, Font font) =>
        new(lines.Max(l => font.MeasureText(l)), lines.Count * font.SKFont.Spacing);

    /// <summary>Draws the text with the top-left of its first line at (x, y).</summary>
    public void DrawString(string s, Font font, Brush brush, float x, float y)
    {
        using var paint = Text(brush, font);
        float baseline = y - font.SKFont.Metrics.Ascent;
        foreach (var line in Lines(s, font, float.PositiveInfinity))
        {
            canvas.DrawText(line, x, baseline, font.SKFont, paint);
            baseline += font.SKFont.Spacing;
        }
    }

    public void DrawString(string s, Font font, Brush brush, RectangleF layout) => DrawString(s, font, brush, layout, new StringFormat());

    /// <summary>Wraps the text inside the rectangle, aligns it there and clips it to it.</summary>
    public void DrawString(string s, Font font, Brush brush, RectangleF layout, StringFormat format)
    {
        using var paint = Text(brush, font);
        var lines = Lines(s, font, layout.Width);
        float spacing = font.SKFont.Spacing;
        float baseline = layout.Y - font.SKFont.Metrics.Ascent + Align(format.LineAlignment, layout.Height - lines.Count * spacing);
        canvas.Save();
        canvas.ClipRect(SKRect.Create(layout.X, layout.Y, layout.Width, layout.Height));
        foreach (var line in lines)
        {
            canvas.DrawText(line, layout.X + Align(format.Alignment, layout.Width - font.MeasureText(line)), baseline, font.SKFont, paint);
            baseline += spacing;
        }
        canvas.Restore();
    }

    private static float Align(StringAlignment alignment, float room) =>
        alignment switch { StringAlignment.Center => room / 2, StringAlignment.Far => room, _ => 0 };

    /// <summary>The widest line's width by the line spacing times the number of lines.</summary>
    public SizeF MeasureString(string s, Font font) => Measure(Lines(s, font, float.PositiveInfinity), font);

    /// <summary>As <see cref="MeasureString(string, Font)"/>, with the text wrapped at the width.</summary>
    public SizeF MeasureString(string s, Font font, int width) => Measure(Lines(s, font, width), font);

    /// <summary>Restores the canvas as it was given; a canvas made by FromImage is disposed.</summary>
    public void Dispose()
    {
        canvas.RestoreToCount(outerSave);
        if (target == null) return;
        canvas.Flush();
        canvas.Dispose();
        target.SKBitmap.NotifyPixelsChanged();
    }
}

/// <summary>A clip as read from <see cref="Graphics.Clip"/>: a rectangle, or none (no clip).</summary>
public sealed class Region
{
    internal readonly SKRect? Rect;

    internal Region(SKRect? rect) => Rect = rect;
}

public sealed class StringFormat
{
    public StringAlignment Alignment { get; set; }
    public StringAlignment LineAlignment { get; set; }
}
