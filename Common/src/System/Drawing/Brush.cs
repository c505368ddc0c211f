/*
 * Defines the fills and strokes that drawing code consumes. A brush writes its fill into an
 * SKPaint through Apply: a solid brush sets a colour, while a gradient brush sets a shader. The
 * gradient's end points are fixed at construction, and its shader is rebuilt whenever
 * InterpolationColors replaces its colours. A pen only holds a colour and a width for drawing code
 * to read, and Brushes offers shared solid brushes.
 */
using System.Drawing.Drawing2D;
using SkiaSharp;

namespace System.Drawing
{
    public abstract class Brush : IDisposable
    {
        /// <summary>Sets the paint's colour or shader for a fill with this brush.</summary>
        internal abstract void Apply(SKPaint paint);

        /// <summary>
        /// Does nothing by default; only the gradient brush holds a native shader to free.
        /// </summary>
        public virtual void Dispose() { }

        /// <summary>
        /// Copies each channel one-to-one, alpha included, with no premultiplication.
        /// </summary>
        internal static SKColor ToSK(Color c) => new SKColor(c.R, c.G, c.B, c.A);
    }

    public sealed class SolidBrush : Brush
    {
        private readonly Color color;

        public SolidBrush(Color color) => this.color = color;

        internal override void Apply(SKPaint paint) => paint.Color = ToSK(color);
    }

    public static class Brushes
    {
        /// <summary>
        /// These are shared for the whole process; disposing them does nothing, because SolidBrush
        /// keeps the base Dispose.
        /// </summary>
        public static Brush Black { get; } = new SolidBrush(Color.Black);
        public static Brush DarkGray { get; } = new SolidBrush(Color.DarkGray);
        public static Brush Gray { get; } = new SolidBrush(Color.Gray);
        public static Brush White { get; } = new SolidBrush(Color.White);
        public static Brush Yellow { get; } = new SolidBrush(Color.Yellow);
    }

    public sealed class Pen : IDisposable
    {
        internal readonly Color Color;
        internal readonly float Width;

        public Pen(Color color, float width)
        {
            Color = color;
            Width = width;
        }

        /// <summary>
        /// A pen holds no native resource, so Dispose is empty.
        /// </summary>
        public void Dispose() { }
    }
}

namespace System.Drawing.Drawing2D
{
    /// <summary>
    /// Runs from the rectangle's left edge to its right (Horizontal), top to bottom (Vertical),
    /// top-left to bottom-right (ForwardDiagonal) or top-right to bottom-left (BackwardDiagonal);
    /// outside the rectangle the end colours carry on.
    /// </summary>
    public sealed class LinearGradientBrush : Brush
    {
        /// <summary>
        /// Kept so SetShader can rebuild the gradient along the same line when the colours change.
        /// </summary>
        private readonly SKPoint start, end;
        private SKShader shader;

        public LinearGradientBrush(Rectangle rect, Color color1, Color color2, LinearGradientMode mode)
            : this((RectangleF)rect, color1, color2, mode) { }

        public LinearGradientBrush(RectangleF rect, Color color1, Color color2, LinearGradientMode mode)
        {
            (start, end) = mode switch
            {
                LinearGradientMode.Horizontal => (new SKPoint(rect.Left, rect.Top), new SKPoint(rect.Right, rect.Top)),
                LinearGradientMode.Vertical => (new SKPoint(rect.Left, rect.Top), new SKPoint(rect.Left, rect.Bottom)),
                LinearGradientMode.ForwardDiagonal => (new SKPoint(rect.Left, rect.Top), new SKPoint(rect.Right, rect.Bottom)),
                _ => (new SKPoint(rect.Right, rect.Top), new SKPoint(rect.Left, rect.Bottom)),
            };
            // Null positions spread the two colours evenly, with color1 at start and color2 at
            // end.
            SetShader(new[] { color1, color2 }, null);
        }

        /// <summary>Replaces the two colours with the blend's colours at its positions (0 to 1).</summary>
        public ColorBlend InterpolationColors
        {
            // The blend's arrays are passed to the shader as they stand; ColorBlend(count) gives
            // both arrays the same length.
            set => SetShader(value.Colors, value.Positions);
        }

        private void SetShader(Color[] colors, float[]? positions)
        {
            // The old shader is freed before being replaced; on the first call from the
            // constructor, shader is still null.
            shader?.Dispose();
            shader = SKShader.CreateLinearGradient(start, end, Array.ConvertAll(colors, ToSK), positions, SKShaderTileMode.Clamp);
        }

        internal override void Apply(SKPaint paint) => paint.Shader = shader;

        public override void Dispose() => shader.Dispose();
    }

    public sealed class ColorBlend
    {
        public ColorBlend(int count)
        {
            // Entries start as the default colour and position 0 until the caller fills them.
            Colors = new Color[count];
            Positions = new float[count];
        }

        public Color[] Colors { get; set; }
        public float[] Positions { get; set; }
    }
}
