using SkiaSharp;

namespace System.Drawing;

/// <summary>
/// A size given with <see cref="GraphicsUnit.Pixel"/> is in pixels; a size given without a unit is
/// in points, as in GDI+ at 96 dpi (1 pt = 96/72 px). A family that is not installed is matched
/// by the system's font configuration to an installed face, and <see cref="Name"/> then names the
/// face actually used, as GDI+ does when it substitutes a family (callers test Name to find out
/// whether a family is installed).
/// </summary>
public sealed class Font : IDisposable
{
    private static readonly Dictionary<(string, FontStyle), SKTypeface> typefaces = new();

    public Font(string familyName, float emSize, FontStyle style, GraphicsUnit unit)
        : this(familyName, emSize, style, emSize) { }

    public Font(string familyName, float emSize, FontStyle style)
        : this(familyName, emSize, style, emSize * 96f / 72f) { }

    public Font(string familyName, float emSize, GraphicsUnit unit)
        : this(familyName, emSize, FontStyle.Regular, emSize) { }

    private Font(string familyName, float emSize, FontStyle style, float pixels)
    {
        Size = emSize;
        SKTypeface typeface;
        lock (typefaces)
        {
            if (!typefaces.TryGetValue((familyName, style), out typeface))
            {
                var skStyle = new SKFontStyle(
                    style.HasFlag(FontStyle.Bold) ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
                    SKFontStyleWidth.Normal,
                    style.HasFlag(FontStyle.Italic) ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
                // A family that is not installed falls back to the generic family it belongs to.
                typeface = SKFontManager.Default.MatchFamily(familyName, skStyle)
                    ?? SKFontManager.Default.MatchFamily(familyName == "Consolas" ? "monospace" : "sans-serif", skStyle)
                    ?? SKTypeface.Default;
                typefaces[(familyName, style)] = typeface;
            }
        }
        Name = typeface.FamilyName;
        SKFont = new SKFont(typeface, pixels)
        {
            Subpixel = true,
            Embolden = style.HasFlag(FontStyle.Bold) && !typeface.IsBold,
            SkewX = style.HasFlag(FontStyle.Italic) && !typeface.IsItalic ? -0.25f : 0f,
        };
    }

    /// <summary>The size as given, in the constructor's unit.</summary>
    public float Size { get; }

    public string Name { get; }

    internal SKFont SKFont { get; }

    /// <summary>The advance width of the text in pixels.</summary>
    internal float MeasureText(string text)
    {
        var glyphs = new ushort[SKFont.CountGlyphs(text)];
        SKFont.GetGlyphs(text, glyphs);
        return SKFont.MeasureText(glyphs);
    }

    /// <summary>The line spacing in pixels: ascent, descent and line gap.</summary>
    public float GetHeight(Graphics graphics) => SKFont.Spacing;

    public void Dispose() => SKFont.Dispose();
}
