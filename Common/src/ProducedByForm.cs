/*
 * Timed splash screen that shows one line of text on black, fading it in, holding it and then
 * fading it out. A UI timer started in the constructor only repaints the form, and closes it with
 * OK once DisplayDuration has passed. All alpha math happens in OnPaint from the time elapsed
 * since _startTime, so the schedule does not depend on how often ticks arrive. A key press or
 * mouse click ends the screen early, but only after two seconds.
 */
namespace Common;

using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

/// <summary>
/// Splash screen that fades the production credit in, holds it,
/// then fades it out and closes.
/// </summary>
public class ProducedByForm : Form
{
    private readonly System.Windows.Forms.Timer _animTimer;
    /// <summary>
    /// Captured in UTC before the timer starts; every tick, paint and skip check measures from this
    /// instant.
    /// </summary>
    private readonly DateTime _startTime;
    /// <summary>
    /// Equals 0.5 + 2.0 + 2.0 + 1.0, so the form closes just as the fade-out reaches zero. Changing
    /// a phase length without updating this value either cuts the fade short or leaves a black
    /// pause at the end.
    /// </summary>
    private const double DisplayDuration = 5.5; // total seconds before auto-dismiss

    // Animation phases (in seconds)
    private const double FadeInStart   = 0.5;
    private const double FadeInDuration = 2.0;
    private const double HoldDuration  = 2.0;
    private const double FadeOutDuration = 1.0;

    private const string DisplayText = "A RENRILIO Production";

    public ProducedByForm()
    {
        this.Text            = GameInfo.Title;
        this.FormBorderStyle = FormBorderStyle.None;
        this.WindowState     = FormWindowState.Maximized;
        this.BackColor       = Color.Black;
        this.DoubleBuffered  = true;
        this.StartPosition   = FormStartPosition.CenterScreen;

        _startTime = DateTime.UtcNow;

        _animTimer = new System.Windows.Forms.Timer();
        _animTimer.Interval = 16; // ~60 fps
        _animTimer.Tick += (_, _) =>
        {
            double elapsed = (DateTime.UtcNow - _startTime).TotalSeconds;
            if (elapsed >= DisplayDuration)
            {
                _animTimer.Stop();
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            else
            {
                this.Invalidate();
            }
        };
        _animTimer.Start();

        KeyDown += (_, _) => {
            // Two seconds falls inside the fade-in, which ends at 2.5 seconds, so the text is at
            // least partly visible before it can be skipped. The timer is stopped first so no
            // further tick repaints or closes the form.
            if ((DateTime.UtcNow - _startTime).TotalSeconds >= 2.0)
            { _animTimer.Stop(); DialogResult = DialogResult.OK; Close(); }
        };
        MouseClick += (_, _) => {
            if ((DateTime.UtcNow - _startTime).TotalSeconds >= 2.0)
            { _animTimer.Stop(); DialogResult = DialogResult.OK; Close(); }
        };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode      = SmoothingMode.AntiAlias;
        g.TextRenderingHint  = TextRenderingHint.AntiAliasGridFit;

        int w = ClientSize.Width;
        int h = ClientSize.Height;

        g.Clear(Color.Black);

        double elapsed = (DateTime.UtcNow - _startTime).TotalSeconds;

        // Compute alpha for fade-in / hold / fade-out
        double alpha = 0.0;
        // Phase boundaries fall at 2.5, 4.5 and 5.5 seconds. At 1.5 seconds alpha is (1.5 - 0.5) /
        // 2.0 = 0.5, and at 5.0 seconds it is 1 - 0.5 / 1.0 = 0.5.
        double fadeInEnd = FadeInStart + FadeInDuration;
        double holdEnd   = fadeInEnd + HoldDuration;
        double fadeOutEnd = holdEnd + FadeOutDuration;

        if (elapsed < FadeInStart)
        {
            alpha = 0.0;
        }
        else if (elapsed < fadeInEnd)
        {
            alpha = (elapsed - FadeInStart) / FadeInDuration;
        }
        else if (elapsed < holdEnd)
        {
            alpha = 1.0;
        }
        else if (elapsed < fadeOutEnd)
        {
            alpha = 1.0 - (elapsed - holdEnd) / FadeOutDuration;
        }
        else
        {
            alpha = 0.0;
        }

        // Before 0.5 seconds and after the fade-out, only the black clear is drawn.
        if (alpha <= 0.0) return;

        // The clamp keeps the colour alpha within 0 to 255; an alpha of 0.5 gives 127.
        int a = (int)(Math.Clamp(alpha, 0.0, 1.0) * 255);

        // Futuristic tech font — falls back to Consolas
        string[] candidates = { "OCR A Extended", "Eurostile", "Agency FB", "Bahnschrift", "Consolas" };
        string fontFamily = "Consolas"; // default
        // When a requested family is not installed, the Font constructor substitutes another
        // family, so comparing Name tells whether the candidate exists. The first match wins, and
        // this probe runs again on every paint.
        foreach (string name in candidates)
        {
            using var testFont = new Font(name, 8, FontStyle.Regular);
            if (testFont.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                fontFamily = name;
                break;
            }
        }

        // Scale font to ~7% of window height, min 24px
        float fontSize = Math.Max(24f, h * 0.07f);
        using var font = new Font(fontFamily, fontSize, FontStyle.Bold, GraphicsUnit.Pixel);

        // Measure text and center it
        SizeF textSize = g.MeasureString(DisplayText, font);
        float x = (w - textSize.Width) / 2f;
        float y = (h - textSize.Height) / 2f;

        // Glow / outline pass — soft shadow behind for a HUD feel
        int glowAlpha = (int)(a * 0.15);
        if (glowAlpha > 0)
        {
            using var glowBrush = new SolidBrush(Color.FromArgb(glowAlpha, 60, 180, 220));
            // Twelve copies at offsets of 1 to 3 pixels in four directions overlap, so the glow
            // builds up most densely nearest the text.
            for (int d = 3; d >= 1; d--)
            {
                g.DrawString(DisplayText, font, glowBrush, x - d, y);
                g.DrawString(DisplayText, font, glowBrush, x + d, y);
                g.DrawString(DisplayText, font, glowBrush, x,     y - d);
                g.DrawString(DisplayText, font, glowBrush, x,     y + d);
            }
        }

        // Main text in cool cyan-white
        using var mainBrush = new SolidBrush(Color.FromArgb(a, 180, 230, 255));
        g.DrawString(DisplayText, font, mainBrush, x, y);

        // Accent lines above and below the text (fade with it)
        int lineAlpha = (int)(a * 0.40);
        if (lineAlpha > 0)
        {
            using var linePen = new Pen(Color.FromArgb(lineAlpha, 80, 180, 220), 1f);
            // The lines span the middle half of the width, 12 pixels above the text top and 8
            // pixels below its measured bottom.
            float lx1 = w * 0.25f;
            float lx2 = w - lx1;
            float ly  = y - 12f;
            g.DrawLine(linePen, lx1, ly, lx2, ly);

            float ly2 = y + textSize.Height + 8f;
            g.DrawLine(linePen, lx1, ly2, lx2, ly2);
        }
    }
}
