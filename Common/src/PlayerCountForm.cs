/*
 * Full-screen menu that asks how many players take part, from two to four, and returns the answer
 * through SelectedPlayerCount after an OK close. Back closes with Cancel and leaves
 * SelectedPlayerCount at 0. LayoutButtons stacks the four buttons in the centre when the form is
 * shown and again on every resize. MenuStyleHelper provides the button style, keyboard navigation
 * and background animation.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Common
{
    public sealed class PlayerCountForm : Form
    {
        private readonly Button _twoButton;
        private readonly Button _threeButton;
        private readonly Button _fourButton;
        private readonly Button _backButton;

        /// <summary>
        /// Stays 0 until a count button is clicked, and only the values 2, 3 and 4 are ever
        /// assigned.
        /// </summary>
        public int SelectedPlayerCount { get; private set; }

        public PlayerCountForm()
        {
            Text = GameInfo.Title + " - Player Count";
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            BackColor = Color.FromArgb(10, 25, 40);
            DoubleBuffered = true;
            StartPosition = FormStartPosition.CenterScreen;

            _twoButton = MenuStyleHelper.CreateStyledButton("2 Players");
            _threeButton = MenuStyleHelper.CreateStyledButton("3 Players");
            _fourButton = MenuStyleHelper.CreateStyledButton("4 Players");
            _backButton = MenuStyleHelper.CreateStyledButton("Back");

            _twoButton.Click += (_, _) => { SelectedPlayerCount = 2; DialogResult = DialogResult.OK; Close(); };
            _threeButton.Click += (_, _) => { SelectedPlayerCount = 3; DialogResult = DialogResult.OK; Close(); };
            _fourButton.Click += (_, _) => { SelectedPlayerCount = 4; DialogResult = DialogResult.OK; Close(); };
            _backButton.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

            Controls.Add(_twoButton);
            Controls.Add(_threeButton);
            Controls.Add(_fourButton);
            Controls.Add(_backButton);

            // The buttons are passed in the same top-to-bottom order that LayoutButtons places
            // them.
            MenuStyleHelper.SetupMenuNavigation(this, _twoButton, _threeButton, _fourButton, _backButton);
            MenuStyleHelper.EnableBackgroundAnimation(this);
            Resize += (_, _) => LayoutButtons();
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

            int buttonWidth = Math.Max(220, w / 4);
            int buttonHeight = Math.Max(50, h / 12);
            int gap = buttonHeight / 2;

            // The stack holds four buttons and three gaps. At 1920x1080 that is 4*90+3*45 = 495,
            // so it starts at y (1080-495)/2 = 292.
            int totalHeight = 4 * buttonHeight + 3 * gap;
            int startY = (h - totalHeight) / 2;
            int centerX = (w - buttonWidth) / 2;

            _twoButton.SetBounds(centerX, startY, buttonWidth, buttonHeight);
            _threeButton.SetBounds(centerX, startY + (buttonHeight + gap), buttonWidth, buttonHeight);
            _fourButton.SetBounds(centerX, startY + 2 * (buttonHeight + gap), buttonWidth, buttonHeight);
            _backButton.SetBounds(centerX, startY + 3 * (buttonHeight + gap), buttonWidth, buttonHeight);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            MenuStyleHelper.DrawFormBackground(g, ClientSize.Width, ClientSize.Height);

            // Title
            float titleSize = Math.Max(28f, ClientSize.Width / 20f);
            // The size is width/20 with a floor of 28 pixels, so it is 96 pixels at 1920 wide.
            using var titleFont = new Font("Impact", titleSize, FontStyle.Bold, GraphicsUnit.Pixel);
            string title = "HOW MANY PLAYERS?";
            var titleSizeF = g.MeasureString(title, titleFont);

            using var titleBrush = new SolidBrush(Color.FromArgb(200, 210, 220));
            // The title is centred by its measured width and placed 12 percent of the way down.
            g.DrawString(title, titleFont, titleBrush,
                (ClientSize.Width - titleSizeF.Width) / 2,
                ClientSize.Height * 0.12f);
        }
    }
}
