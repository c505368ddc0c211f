/*
 * Full-screen menu that lists level folders found on disk and returns the chosen folder's path and
 * name. GetAvailableOriginalLevels scans once, in the constructor, so folders added while the form
 * is open do not appear. One button is built for each found level, plus a Back button, and all of
 * them share MenuStyleHelper navigation and are stacked by LayoutButtons in the same order.
 * Picking a level fills SelectedLevelPath and SelectedLevelName and closes with OK. Back or Escape
 * closes with Cancel and leaves both null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace Common
{
    public class OriginalLevelsForm : Form
    {
        /// <summary>
        /// Holds the level's folder path, not a file path. It is set together with
        /// SelectedLevelName.
        /// </summary>
        public string SelectedLevelPath { get; private set; }
        public string SelectedLevelName { get; private set; }

        private readonly List<Button> _levelButtons = new List<Button>();
        private readonly Button _backButton;

        public OriginalLevelsForm()
        {
            Text = GameInfo.Title + " - Original Game Levels";
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            BackColor = Color.FromArgb(10, 25, 40);
            DoubleBuffered = true;
            StartPosition = FormStartPosition.CenterScreen;

            // Auto-discover original levels in the OriginalLevels folder
            var levels = GetAvailableOriginalLevels();
            
            foreach (var (name, path) in levels)
            {
                // The caption shows underscores as spaces, while SelectedLevelName keeps the
                // folder name unchanged.
                var button = MenuStyleHelper.CreateStyledButton(name.Replace("_", " "));
                string capturedPath = path; // Capture for closure
                string capturedName = name;
                button.Click += (_, _) => 
                { 
                    SelectedLevelPath = capturedPath; 
                    SelectedLevelName = capturedName;
                    DialogResult = DialogResult.OK; 
                    Close(); 
                };
                _levelButtons.Add(button);
                Controls.Add(button);
            }

            _backButton = MenuStyleHelper.CreateStyledButton("Back");
            _backButton.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(_backButton);

            // Back goes last, matching its place at the bottom of the stack. When no levels are
            // found, it is the only button.
            var allButtons = new List<Button>(_levelButtons) { _backButton };
            
            Resize += (_, _) => LayoutButtons();
            KeyDown += (_, e) => { if(e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
            MenuStyleHelper.SetupMenuNavigation(this, allButtons.ToArray());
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
            
            // Example at 1920x1080 with five levels: width 640, height 90, gap 45. That gives six
            // buttons totalling 6*90+5*45 = 765, starting at y (1080-765)/2 = 157 and x 640.
            int buttonWidth = Math.Max(260, w / 3);
            int buttonHeight = Math.Max(50, h / 12);
            int gap = buttonHeight / 2;
            
            int totalButtons = _levelButtons.Count + 1; // +1 for Back button
            int totalHeight = totalButtons * buttonHeight + (totalButtons - 1) * gap;
            int startY = (h - totalHeight) / 2;
            int centerX = (w - buttonWidth) / 2;

            // Level buttons
            for (int i = 0; i < _levelButtons.Count; i++)
            {
                // Back is placed with the same step formula, using index _levelButtons.Count,
                // directly after the last level.
                _levelButtons[i].SetBounds(centerX, startY + i * (buttonHeight + gap), buttonWidth, buttonHeight);
            }

            // Back button
            _backButton.SetBounds(centerX, startY + _levelButtons.Count * (buttonHeight + gap), buttonWidth, buttonHeight);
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
            using var titleFont = new Font("Impact", titleSize, FontStyle.Bold, GraphicsUnit.Pixel);
            string title = "ORIGINAL GAME LEVELS";
            var titleSizeF = g.MeasureString(title, titleFont);
            float titleX = (w - titleSizeF.Width) / 2;
            // The title sits 10 percent down, and the subtitle is placed 5 pixels below the
            // title's measured height.
            float titleY = h * 0.1f;

            // Shadow
            using (var shadowBrush = new SolidBrush(Color.FromArgb(100, 0, 0, 0)))
                g.DrawString(title, titleFont, shadowBrush, titleX + 3, titleY + 3);

            // Title
            using (var titleBrush = new SolidBrush(Color.FromArgb(200, 210, 220)))
                g.DrawString(title, titleFont, titleBrush, titleX, titleY);

            // Subtitle
            float subtitleSize = Math.Max(14f, w / 50f);
            using var subtitleFont = new Font("Segoe UI", subtitleSize, FontStyle.Italic, GraphicsUnit.Pixel);
            // With four arguments, FromArgb takes alpha first, so the subtitle is drawn
            // semi-transparent at alpha 150.
            using var subtitleBrush = new SolidBrush(Color.FromArgb(150, 180, 180, 180));
            string subtitle = "Levels migrated from the original Hired Guns";
            var subtitleSizeF = g.MeasureString(subtitle, subtitleFont);
            // The subtitle is centred horizontally by its own measured width.
            g.DrawString(subtitle, subtitleFont, subtitleBrush, (w - subtitleSizeF.Width) / 2, titleY + titleSizeF.Height + 5);
        }

        /// <summary>
        /// Returns a (Name, Path) pair for each direct subfolder of OriginalLevels next to the
        /// executable, but only for folders that contain levelmap.bmp. A missing base folder yields
        /// an empty list.
        /// </summary>
        private static List<(string Name, string Path)> GetAvailableOriginalLevels()
        {
            var levels = new List<(string Name, string Path)>();
            string baseDir = Path.Combine(AppContext.BaseDirectory, "OriginalLevels");
            
            if (!Directory.Exists(baseDir)) return levels;

            foreach (string levelDir in Directory.GetDirectories(baseDir))
            {
                // Check if it has the required levelmap.bmp
                string levelBmp = Path.Combine(levelDir, "levelmap.bmp");
                if (File.Exists(levelBmp))
                {
                    // GetFileName on a directory path returns its last segment, which is the
                    // folder name.
                    string levelName = Path.GetFileName(levelDir);
                    levels.Add((levelName, levelDir));
                }
            }

            // Sort levels by name
            levels.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            
            // The ordinal, case-insensitive sort compares character by character, so "level_10"
            // comes before "level_2".
            return levels;
        }
    }
}
