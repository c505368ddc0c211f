/*
 * Full-screen borderless menu offering a local game, a network game or a way back; the caller
 * reads Choice after the form closes with OK. MenuStyleHelper builds the buttons, wires keyboard
 * navigation across them and animates the background. LayoutButtons recentres the three buttons
 * whenever the client area changes size and once more when the form is first shown. Back and
 * Escape both close with Cancel and leave Choice at its default value.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Common
{
    public class NewGameMenuForm : Form
    {
        private readonly Button _localButton;
        private readonly Button _networkButton;
        private readonly Button _backButton;

        /// <summary>
        /// Only the Local and Network button handlers set this, just before they close with OK.
        /// </summary>
        public NewGameChoice Choice { get; private set; }

        public NewGameMenuForm()
        {
            Text = GameInfo.Title + " - New Game";
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            BackColor = Color.FromArgb(10, 25, 40);
            DoubleBuffered = true;
            StartPosition = FormStartPosition.CenterScreen;

            _localButton = MenuStyleHelper.CreateStyledButton("Local Game");
            _networkButton = MenuStyleHelper.CreateStyledButton("Network Game");
            _backButton = MenuStyleHelper.CreateStyledButton("Back");

            _localButton.Click += (_, _) => { Choice = NewGameChoice.LocalGame; DialogResult = DialogResult.OK; Close(); };
            _networkButton.Click += (_, _) => { Choice = NewGameChoice.NetworkGame; DialogResult = DialogResult.OK; Close(); };
            _backButton.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

            Controls.Add(_localButton);
            Controls.Add(_networkButton);
            Controls.Add(_backButton);

            Resize += (_, _) => LayoutButtons();
            // Escape behaves like Back: it closes with Cancel and does not touch Choice.
            KeyDown += (_, e) => { if(e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
            MenuStyleHelper.SetupMenuNavigation(this, _localButton, _networkButton, _backButton);
            MenuStyleHelper.EnableBackgroundAnimation(this);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Runs here as well as on Resize, so the buttons are placed for the maximized size the
            // form has once it is visible.
            LayoutButtons();
        }

        private void LayoutButtons()
        {
            int w = ClientSize.Width;
            int h = ClientSize.Height;

            // Sizes scale with the window but never drop below 220 by 50 pixels. At 1920x1080 the
            // width is 480, the height 90 and the gap 45, so the stack is 360 tall, starts at y
            // 360 and sits at x 720.
            int buttonWidth = Math.Max(220, w / 4);
            int buttonHeight = Math.Max(50, h / 12);
            int gap = buttonHeight / 2;

            int totalHeight = 3 * buttonHeight + 2 * gap;
            // When the window is shorter than the stack, startY is negative and the stack begins
            // above the client area.
            int startY = (h - totalHeight) / 2;
            int centerX = (w - buttonWidth) / 2;

            _localButton.SetBounds(centerX, startY, buttonWidth, buttonHeight);
            _networkButton.SetBounds(centerX, startY + buttonHeight + gap, buttonWidth, buttonHeight);
            _backButton.SetBounds(centerX, startY + 2 * (buttonHeight + gap), buttonWidth, buttonHeight);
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
            float titleSize = Math.Max(28f, w / 20f);
            // The font size grows with width and is at least 28 pixels; at 1920 wide it is 96
            // pixels. The title is centred by its measured width and placed 15 percent of the way
            // down.
            using var titleFont = new Font("Impact", titleSize, FontStyle.Bold, GraphicsUnit.Pixel);
            string title = "NEW GAME";
            var titleSizeF = g.MeasureString(title, titleFont);
            float titleX = (w - titleSizeF.Width) / 2;
            float titleY = ClientSize.Height * 0.15f;

            using (var titleBrush = new SolidBrush(Color.FromArgb(200, 210, 220)))
                g.DrawString(title, titleFont, titleBrush, titleX, titleY);
        }
    }
}
