/*
 * Full-screen pause overlay offering Load Game, Resume and Exit Game, with the pick returned
 * through Choice. Every way out, including Escape and F12, sets Choice and closes with OK, so
 * callers branch on Choice rather than on DialogResult. LayoutButtons recentres the three stacked
 * buttons when the form is shown and when it is resized. MenuStyleHelper supplies the button
 * style, keyboard navigation and background animation.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Common
{
    public class PauseMenuForm : Form
    {
        private readonly Button _loadButton;
        private readonly Button _resumeButton;
        private readonly Button _exitButton;

        public PauseMenuChoice Choice { get; private set; }

        public PauseMenuForm()
        {
            Text = GameInfo.Title + " - Paused";
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            BackColor = Color.FromArgb(10, 25, 40);
            DoubleBuffered = true;
            StartPosition = FormStartPosition.CenterScreen;
            // Keeps the pause overlay from getting its own taskbar entry.
            ShowInTaskbar = false;

            _loadButton = MenuStyleHelper.CreateStyledButton("Load Game");
            _resumeButton = MenuStyleHelper.CreateStyledButton("Resume");
            _exitButton = MenuStyleHelper.CreateStyledButton("Exit Game");

            _loadButton.Click += (_, _) => { Choice = PauseMenuChoice.Load; DialogResult = DialogResult.OK; Close(); };
            _resumeButton.Click += (_, _) => { Choice = PauseMenuChoice.Resume; DialogResult = DialogResult.OK; Close(); };
            _exitButton.Click += (_, _) => { Choice = PauseMenuChoice.ExitGame; DialogResult = DialogResult.OK; Close(); };

            Controls.Add(_loadButton);
            Controls.Add(_resumeButton);
            Controls.Add(_exitButton);

            Resize += (_, _) => LayoutButtons();
            // Escape and F12 both act exactly like the Resume button.
            KeyDown += (_, e) => { if(e.KeyCode == Keys.Escape || e.KeyCode == Keys.F12) { Choice = PauseMenuChoice.Resume; DialogResult = DialogResult.OK; Close(); } };
            MenuStyleHelper.SetupMenuNavigation(this, _loadButton, _resumeButton, _exitButton);
            MenuStyleHelper.EnableBackgroundAnimation(this);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            LayoutButtons();
        }

        private void LayoutButtons()
        {
            int w = ClientSize.Width;
            int h = ClientSize.Height;

            // At 1280x720 the width is max(220, 320) = 320, the height max(50, 60) = 60 and the
            // gap 30. The stack is 240 tall, starts at y 240 and sits at x 480.
            int buttonWidth = Math.Max(220, w / 4);
            int buttonHeight = Math.Max(50, h / 12);
            int gap = buttonHeight / 2;

            int totalHeight = 3 * buttonHeight + 2 * gap;
            int startY = (h - totalHeight) / 2;
            int centerX = (w - buttonWidth) / 2;

            _loadButton.SetBounds(centerX, startY, buttonWidth, buttonHeight);
            _resumeButton.SetBounds(centerX, startY + buttonHeight + gap, buttonWidth, buttonHeight);
            _exitButton.SetBounds(centerX, startY + 2 * (buttonHeight + gap), buttonWidth, buttonHeight);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            int w = ClientSize.Width;
            int h = ClientSize.Height;

            MenuStyleHelper.DrawFormBackground(g, w, h);

            // Title
            float titleSize = Math.Max(32f, w / 16f);
            // The font size is w/16 with a floor of 32 pixels, so it is 120 pixels at 1920 wide.
            using var titleFont = new Font("Impact", titleSize, FontStyle.Bold, GraphicsUnit.Pixel);
            // The first argument is alpha, so the title is drawn at alpha 220 over the painted
            // background.
            using var titleBrush = new SolidBrush(Color.FromArgb(220, 200, 220, 200));
            string title = "PAUSED";
            var titleSizeF = g.MeasureString(title, titleFont);
            // The title is centred by its measured width and placed 15 percent of the way down.
            g.DrawString(title, titleFont, titleBrush, (w - titleSizeF.Width) / 2, h * 0.15f);
        }
    }
}
