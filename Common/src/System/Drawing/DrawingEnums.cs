/*
 * Declares drawing enums under the System.Drawing namespaces: font style, graphics unit, string
 * alignment, compositing, dash style, fill mode, interpolation, line caps, gradient direction,
 * pixel offset, smoothing, wrapping, bitmap lock modes, pixel formats and text rendering hints.
 * Only the members listed exist, so any other member name used against these types fails to
 * compile.
 */
namespace System.Drawing
{
    /// <summary>
    /// [Flags] lets Bold | Italic combine to 3; Regular is 0, meaning neither bit is set.
    /// </summary>
    [Flags]
    public enum FontStyle
    {
        Regular = 0,
        Bold = 1,
        Italic = 2,
    }

    public enum GraphicsUnit
    {
        /// <summary>
        /// Pixel is the only unit and its value is 2, so default(GraphicsUnit), which is 0, matches
        /// no named member.
        /// </summary>
        Pixel = 2,
    }

    public enum StringAlignment
    {
        Near = 0,
        Center = 1,
        Far = 2,
    }
}

namespace System.Drawing.Drawing2D
{
    public enum CompositingMode
    {
        SourceOver = 0,
        SourceCopy = 1,
    }

    public enum CompositingQuality
    {
        Default = 0,
        HighSpeed = 1,
        HighQuality = 2,
    }

    public enum DashStyle
    {
        Solid = 0,
        Dash = 1,
        Dot = 2,
        DashDot = 3,
        DashDotDot = 4,
        Custom = 5,
    }

    public enum FillMode
    {
        Alternate = 0,
        Winding = 1,
    }

    public enum InterpolationMode
    {
        Default = 0,
        NearestNeighbor = 1,
        HighQualityBicubic = 2,
        Bilinear = 3,
        Low = 4,
        High = 5,
    }

    public enum LineCap
    {
        Flat = 0,
        Square = 1,
        Round = 2,
        Triangle = 3,
    }

    public enum LinearGradientMode
    {
        Horizontal = 0,
        Vertical = 1,
        ForwardDiagonal = 2,
        BackwardDiagonal = 3,
    }

    public enum PixelOffsetMode
    {
        Default = 0,
        Half = 1,
        None = 2,
        HighSpeed = 3,
        HighQuality = 4,
    }

    public enum SmoothingMode
    {
        Default = 0,
        None = 1,
        AntiAlias = 2,
        HighQuality = 3,
        HighSpeed = 4,
    }

    public enum WrapMode
    {
        Tile = 0,
        TileFlipX = 1,
        TileFlipY = 2,
        TileFlipXY = 3,
        Clamp = 4,
    }
}

namespace System.Drawing.Imaging
{
    /// <summary>
    /// Lock modes start at 1, so the default 0 is not a named mode; ReadWrite is 3, the bitwise OR
    /// of ReadOnly and WriteOnly.
    /// </summary>
    public enum ImageLockMode
    {
        ReadOnly = 1,
        WriteOnly = 2,
        ReadWrite = 3,
    }

    public enum PixelFormat
    {
        Format32bppArgb = 2498570,
        Format32bppPArgb = 925707,
        Format24bppRgb = 137224,
    }
}

namespace System.Drawing.Text
{
    public enum TextRenderingHint
    {
        SystemDefault = 0,
        SingleBitPerPixelGridFit = 1,
        SingleBitPerPixel = 2,
        AntiAliasGridFit = 3,
        AntiAlias = 4,
        ClearTypeGridFit = 5,
    }
}
