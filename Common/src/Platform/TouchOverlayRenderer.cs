using SkiaSharp;
using static Common.Platform.TouchControls;

namespace Common.Platform;

/// <summary>
/// Layout here comes from the frame's pixel size. Hit areas come from the TouchControls constants,
/// so changing one does not move the other.
/// </summary>
public static class TouchOverlayRenderer
{
    /// Set to true to suppress overlay (e.g. in character creator)
    public static bool Hidden { get; set; } = false;

    /// Set to true to force overlay display on all platforms (useful for testing)
    public static bool ForceShow { get; set; } = false;

    private static readonly SKPaint CirclePaint = new()
    {
        Color = new SKColor(255, 255, 255, 60),
        Style = SKPaintStyle.Fill,
        IsAntialias = true,
    };

    private static readonly SKPaint PressedCirclePaint = new()
    {
        Color = new SKColor(255, 255, 255, 140),
        Style = SKPaintStyle.Fill,
        IsAntialias = true,
    };

    private static readonly SKPaint CircleStrokePaint = new()
    {
        Color = new SKColor(255, 255, 255, 120),
        Style = SKPaintStyle.Stroke,
        StrokeWidth = 2,
        IsAntialias = true,
    };

    private static readonly SKPaint ArrowPaint = new()
    {
        Color = new SKColor(255, 255, 255, 180),
        Style = SKPaintStyle.Fill,
        IsAntialias = true,
    };

    private static readonly SKPaint TextPaint = new()
    {
        Color = new SKColor(255, 255, 255, 180),
        TextSize = 20,
        IsAntialias = true,
        Typeface = SKTypeface.Default,
    };

    // Track which buttons are currently held
    private static readonly HashSet<TouchButton> _pressedButtons = new();
    /// <summary>
    /// Every read and write of _pressedButtons goes through this lock, because HashSet has no
    /// built-in synchronisation.
    /// </summary>
    private static readonly object _pressLock = new();

    public static void SetPressed(TouchButton button, bool pressed)
    {
        lock (_pressLock)
        {
            if (pressed) _pressedButtons.Add(button);
            else _pressedButtons.Remove(button);
        }
    }

    private static bool IsPressed(TouchButton button)
    {
        lock (_pressLock) return _pressedButtons.Contains(button);
    }

    /// <summary>
    /// Draws the touch control overlay onto the given bitmap.
    /// </summary>
    public static void DrawOverlay(SKBitmap frame)
    {
        if (Hidden) return;
        // Hidden takes precedence over ForceShow.
        if (!PlatformInfo.IsTouchDevice && !ForceShow) return;

        int w = frame.Width;
        int h = frame.Height;

        // The canvas draws straight into the caller's frame and is disposed when the method
        // returns.
        using var canvas = new SKCanvas(frame);

        // D-pad
        float btnRadius = Math.Min(w, h) * 0.08f;
        float centerRadius = btnRadius * 0.35f;
        float btnOffset = btnRadius * 2.2f;
        float margin = btnOffset + btnRadius + 4f;
        float dpadCx = Math.Max(margin, w * 0.15f);
        float dpadCy = Math.Min(h - margin, h * 0.8f);

        // Center filler
        canvas.DrawCircle(dpadCx, dpadCy, centerRadius, CirclePaint);
        canvas.DrawCircle(dpadCx, dpadCy, centerRadius, CircleStrokePaint);

        // Buttons — drawn after center so they render on top
        DrawDpadButton(canvas, dpadCx, dpadCy - btnOffset, btnRadius, 0, IsPressed(TouchButton.Up));
        DrawDpadButton(canvas, dpadCx, dpadCy + btnOffset, btnRadius, 180, IsPressed(TouchButton.Down));
        DrawDpadButton(canvas, dpadCx - btnOffset, dpadCy, btnRadius, 270, IsPressed(TouchButton.Left));
        DrawDpadButton(canvas, dpadCx + btnOffset, dpadCy, btnRadius, 90, IsPressed(TouchButton.Right));

        // Action button (A)
        float actionCx = w * 0.85f;
        float actionCy = h * 0.8f;
        float actionR = Math.Min(w, h) * 0.08f;
        canvas.DrawCircle(actionCx, actionCy, actionR, IsPressed(TouchButton.Action) ? PressedCirclePaint : CirclePaint);
        canvas.DrawCircle(actionCx, actionCy, actionR, CircleStrokePaint);

        // A label
        TextPaint.TextSize = actionR * 0.8f;
        var aWidth = TextPaint.MeasureText("A");
        // Text is centred horizontally by its measured width. Adding TextSize/3 to the baseline
        // roughly centres the glyph vertically.
        canvas.DrawText("A", actionCx - aWidth / 2, actionCy + TextPaint.TextSize / 3, TextPaint);

        // Pause button (||)
        float pauseCx = w * 0.93f;
        float pauseCy = h * 0.07f;
        float pauseR = Math.Min(w, h) * 0.04f;
        canvas.DrawCircle(pauseCx, pauseCy, pauseR, IsPressed(TouchButton.Pause) ? PressedCirclePaint : CirclePaint);
        canvas.DrawCircle(pauseCx, pauseCy, pauseR, CircleStrokePaint);

        TextPaint.TextSize = pauseR * 0.8f;
        var pW = TextPaint.MeasureText("||");
        canvas.DrawText("||", pauseCx - pW / 2, pauseCy + TextPaint.TextSize / 3, TextPaint);
    }

    /// <summary>Draws a single d-pad button with its arrow rotated by the given angle.</summary>
    private static void DrawDpadButton(SKCanvas canvas, float cx, float cy, float radius, float angleDeg, bool pressed)
    {
        canvas.DrawCircle(cx, cy, radius, pressed ? PressedCirclePaint : CirclePaint);
        canvas.DrawCircle(cx, cy, radius, CircleStrokePaint);

        // Arrow
        float arrowSize = radius * 0.5f;
        using var arrow = new SKPath();
        // The arrow is built pointing up (negative Y) around the origin. With Y downward, a
        // positive rotation turns it clockwise, so 90 points right and 270 points left.
        arrow.MoveTo(0, -arrowSize);
        arrow.LineTo(-arrowSize * 0.6f, arrowSize * 0.4f);
        arrow.LineTo(arrowSize * 0.6f, arrowSize * 0.4f);
        arrow.Close();
        // Save and Restore keep this translation and rotation from affecting later draws.
        canvas.Save();
        canvas.Translate(cx, cy);
        canvas.RotateDegrees(angleDeg);
        canvas.DrawPath(arrow, ArrowPaint);
        canvas.Restore();
    }
}
