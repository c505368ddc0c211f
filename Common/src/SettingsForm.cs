/*
 * Provides the menu's settings screen, a column of two buttons. The graphics settings are loaded
 * once, when the form is built. Each press of the preset button flips the preset, saves it,
 * applies it and relabels the button. Back closes the form with Cancel. The buttons are laid out
 * when the form is first shown and again on every resize, and the title is painted over the shared
 * menu background.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Common
{
    /// <summary>
    /// The Settings screen of the main menu: the graphics preset, saved through
    /// GraphicsSettingsStore and applied at once.
    /// </summary>
    public sealed class SettingsForm : Form
    {
        private readonly Button _presetButton;
        private readonly Button _backButton;
        private readonly GraphicsSettingsData _settings;

        public SettingsForm()
        {
            Text = GameInfo.Title + " - Settings";
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            BackColor = Color.FromArgb(10, 25, 40);
            DoubleBuffered = true;
            StartPosition = FormStartPosition.CenterScreen;

            // Loaded before the buttons are made, since PresetText reads _settings for the preset
            // button's first label.
            _settings = GraphicsSettingsStore.Load();
            _presetButton = MenuStyleHelper.CreateStyledButton(PresetText());
            _backButton = MenuStyleHelper.CreateStyledButton("Back");

            _presetButton.Click += (_, _) =>
            {
                // High becomes Medium, and any other preset becomes High, so repeated presses
                // alternate between the two.
                _settings.Preset = _settings.Preset == GraphicsPresetMode.High ? GraphicsPresetMode.Medium : GraphicsPresetMode.High;
                GraphicsSettingsStore.Save(_settings);
                GraphicsSettingsStore.ApplyPreset(_settings.Preset);
                _presetButton.Text = PresetText();
                _presetButton.Invalidate();
            };
            _backButton.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

            Controls.Add(_presetButton);
            Controls.Add(_backButton);

            MenuStyleHelper.SetupMenuNavigation(this, _presetButton, _backButton);
            MenuStyleHelper.EnableBackgroundAnimation(this);
            Resize += (_, _) => LayoutButtons();
        }

        private string PresetText() => "Graphics: " + _settings.Preset;

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Layout waits until the form is shown so the maximized ClientSize is known; the
            // Resize handler covers every later size change.
            LayoutButtons();
        }

        private void LayoutButtons()
        {
            int w = ClientSize.Width;
            int h = ClientSize.Height;
            // Buttons grow with the window but never go below 220x50; e.g. 1920x1080 gives 480x90
            // buttons, a 45 gap, startY (1080-225)/2 = 427 and centerX 720.
            int buttonWidth = Math.Max(220, w / 4);
            int buttonHeight = Math.Max(50, h / 12);
            int gap = buttonHeight / 2;
            int startY = (h - (2 * buttonHeight + gap)) / 2;
            int centerX = (w - buttonWidth) / 2;

            _presetButton.SetBounds(centerX, startY, buttonWidth, buttonHeight);
            _backButton.SetBounds(centerX, startY + buttonHeight + gap, buttonWidth, buttonHeight);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            MenuStyleHelper.DrawFormBackground(g, ClientSize.Width, ClientSize.Height);

            // The title scales with width, at least 28 px; 1920 wide gives 96 px.
            float titleSize = Math.Max(28f, ClientSize.Width / 20f);
            using var titleFont = new Font("Impact", titleSize, FontStyle.Bold, GraphicsUnit.Pixel);
            string title = "SETTINGS";
            var titleSizeF = g.MeasureString(title, titleFont);
            using var titleBrush = new SolidBrush(Color.FromArgb(200, 210, 220));
            // Centred horizontally using the measured text width, with its top at 12% of the
            // client height.
            g.DrawString(title, titleFont, titleBrush, (ClientSize.Width - titleSizeF.Width) / 2, ClientSize.Height * 0.12f);
        }
    }
}
