/*
 * Full-screen menu where each local player picks a character and an input device. For each player,
 * one button cycles through the loaded bios and a second cycles through keyboard groups and
 * controllers, with the choices kept at that player's index in _bioIndex and _devices. Start
 * gathers those arrays into a PlayerSelectionResult and closes with OK, and Back closes with
 * Cancel. LayoutButtons places the buttons when the form is shown and on each resize, and OnPaint
 * draws the title and a P-number label beside each character button from those positions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Common
{
    /// <summary>
    /// Local character selection: a character from PlayerBioLoader for each player and an input
    /// device for each viewport. Result stays null when Back is used, so callers must check for OK.
    /// </summary>
    public sealed class LocalPlayerSelectionForm : Form
    {
        /// <summary>
        /// Indexed by DeviceIndex when the device is a keyboard; the four entries match the four
        /// keyboard slots of the device cycle.
        /// </summary>
        private static readonly string[] KeyboardGroupNames = { "WASD + Space", "Arrows + NumPad0", "IJKL + M", "TFGH + Enter" };

        private readonly List<PlayerBio> _bios;
        /// <summary>
        /// Per player, an index into _bios, starting at the player's index modulo the bio count, so
        /// with three bios player 4 starts on bio 0. It stays 0 when no bios were loaded.
        /// </summary>
        private readonly int[] _bioIndex;
        /// <summary>
        /// Per player, the device assignment that Start puts into the result.
        /// </summary>
        private readonly InputAssignment[] _devices;
        private readonly Button[] _characterButtons;
        private readonly Button[] _deviceButtons;
        private readonly Button _startButton;
        private readonly Button _backButton;

        public PlayerSelectionResult? Result { get; private set; }

        public LocalPlayerSelectionForm(int playerCount)
        {
            Text = GameInfo.Title + " - Players";
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            BackColor = Color.FromArgb(10, 25, 40);
            DoubleBuffered = true;
            StartPosition = FormStartPosition.CenterScreen;

            _bios = PlayerBioLoader.Load();
            _bioIndex = new int[playerCount];
            _devices = new InputAssignment[playerCount];
            _characterButtons = new Button[playerCount];
            _deviceButtons = new Button[playerCount];
            // Holds each player's character and device buttons in turn, then Start and Back, and
            // this order is what SetupMenuNavigation receives.
            var navigation = new List<Button>();

            for (int i = 0; i < playerCount; i++)
            {
                // Copied so each click handler captures its own player number rather than the
                // shared loop variable.
                int player = i;
                // Each viewport starts on its own keyboard group, in the order Form1 numbers them.
                _bioIndex[i] = _bios.Count > 0 ? i % _bios.Count : 0;
                _devices[i] = new InputAssignment { ViewportIndex = i, DeviceType = InputDeviceType.Keyboard, DeviceIndex = i };
                _characterButtons[i] = MenuStyleHelper.CreateStyledButton(CharacterText(i));
                _deviceButtons[i] = MenuStyleHelper.CreateStyledButton(DeviceText(i));
                _characterButtons[i].Click += (_, _) =>
                {
                    if (_bios.Count == 0) return;
                    // Wraps around, so with three bios index 2 steps back to 0.
                    _bioIndex[player] = (_bioIndex[player] + 1) % _bios.Count;
                    _characterButtons[player].Text = CharacterText(player);
                    _characterButtons[player].Invalidate();
                };
                _deviceButtons[i].Click += (_, _) =>
                {
                    // Cycles keyboard groups 1-4, then controllers 1-4.
                    var d = _devices[player];
                    // Maps the device onto one slot 0-7 (keyboards 0-3, controllers 4-7), steps
                    // one on and wraps at 8. For example, keyboard index 3 gives slot 4, which is
                    // controller index 0 ("Controller 1"), and controller index 3 gives slot 8,
                    // which wraps to 0 and becomes keyboard index 0.
                    int slot = (d.DeviceType == InputDeviceType.Keyboard ? d.DeviceIndex : 4 + d.DeviceIndex) + 1;
                    slot %= 8;
                    d.DeviceType = slot < 4 ? InputDeviceType.Keyboard : InputDeviceType.Controller;
                    d.DeviceIndex = slot % 4;
                    _deviceButtons[player].Text = DeviceText(player);
                    _deviceButtons[player].Invalidate();
                };
                Controls.Add(_characterButtons[i]);
                Controls.Add(_deviceButtons[i]);
                navigation.Add(_characterButtons[i]);
                navigation.Add(_deviceButtons[i]);
            }

            _startButton = MenuStyleHelper.CreateStyledButton("Start");
            _backButton = MenuStyleHelper.CreateStyledButton("Back");
            _startButton.Click += (_, _) =>
            {
                var result = new PlayerSelectionResult { PlayerCount = playerCount };
                for (int i = 0; i < playerCount; i++)
                {
                    // SelectedPlayers gets one bio per player only when bios were loaded. With
                    // none it stays empty, while InputAssignments still gets one entry per player.
                    if (_bios.Count > 0) result.SelectedPlayers.Add(_bios[_bioIndex[i]]);
                    result.InputAssignments.Add(_devices[i]);
                }
                // Result is assigned only here, before closing, so it is set when the form closes
                // through Start.
                Result = result;
                DialogResult = DialogResult.OK;
                Close();
            };
            _backButton.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(_startButton);
            Controls.Add(_backButton);
            navigation.Add(_startButton);
            navigation.Add(_backButton);

            MenuStyleHelper.SetupMenuNavigation(this, navigation.ToArray());
            MenuStyleHelper.EnableBackgroundAnimation(this);
            // Layout is redone whenever the client area changes size.
            Resize += (_, _) => LayoutButtons();
        }

        /// <summary>
        /// Falls back to "Player N" (counting from 1) when no bios were loaded.
        /// </summary>
        private string CharacterText(int i) => _bios.Count > 0 ? _bios[_bioIndex[i]].Name : "Player " + (i + 1);

        private string DeviceText(int i)
        {
            var d = _devices[i];
            return d.DeviceType == InputDeviceType.Keyboard
                ? "Keyboard: " + KeyboardGroupNames[d.DeviceIndex]
                : "Controller " + (d.DeviceIndex + 1);
        }

        /// <summary>
        /// Lays out on first show, once the maximized client size is in place, and Resize covers
        /// later changes.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            LayoutButtons();
        }

        private void LayoutButtons()
        {
            int w = ClientSize.Width;
            int h = ClientSize.Height;
            // One row per player, plus the row for Start and Back.
            int rows = _characterButtons.Length + 1;
            int buttonWidth = Math.Max(220, w / 4);
            int buttonHeight = Math.Max(40, h / 14);
            int gap = buttonHeight / 3;
            // Centres the block of rows vertically. For a 1920×1080 client area and two players:
            // width 480, height 77, gap 25, block 3×77+2×25 = 281, so startY = 399, leftX = 468
            // and rightX = 972.
            int startY = (h - (rows * buttonHeight + (rows - 1) * gap)) / 2;
            int leftX = w / 2 - buttonWidth - gap / 2;
            int rightX = w / 2 + gap / 2;

            for (int i = 0; i < _characterButtons.Length; i++)
            {
                int y = startY + i * (buttonHeight + gap);
                _characterButtons[i].SetBounds(leftX, y, buttonWidth, buttonHeight);
                _deviceButtons[i].SetBounds(rightX, y, buttonWidth, buttonHeight);
            }
            // Start and Back take the row after the last player.
            int lastY = startY + _characterButtons.Length * (buttonHeight + gap);
            _startButton.SetBounds(leftX, lastY, buttonWidth, buttonHeight);
            _backButton.SetBounds(rightX, lastY, buttonWidth, buttonHeight);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            MenuStyleHelper.DrawFormBackground(g, ClientSize.Width, ClientSize.Height);

            // Title height in pixels grows with the width and never drops below 28.
            float titleSize = Math.Max(28f, ClientSize.Width / 20f);
            using var titleFont = new Font("Impact", titleSize, FontStyle.Bold, GraphicsUnit.Pixel);
            string title = "CHOOSE YOUR CHARACTERS";
            var titleSizeF = g.MeasureString(title, titleFont);
            using var titleBrush = new SolidBrush(Color.FromArgb(200, 210, 220));
            // Centred horizontally, with its top at 8% of the client height.
            g.DrawString(title, titleFont, titleBrush, (ClientSize.Width - titleSizeF.Width) / 2, ClientSize.Height * 0.08f);

            using var labelFont = new Font("Segoe UI", 16f, FontStyle.Bold, GraphicsUnit.Pixel);
            using var labelBrush = new SolidBrush(Color.FromArgb(150, 180, 200));
            for (int i = 0; i < _characterButtons.Length; i++)
            {
                var b = _characterButtons[i];
                string label = "P" + (i + 1);
                var size = g.MeasureString(label, labelFont);
                // Draws "P1", "P2" and so on 12 pixels left of each character button, vertically
                // centred on it, so the labels follow the positions LayoutButtons sets.
                g.DrawString(label, labelFont, labelBrush, b.Left - size.Width - 12f, b.Top + (b.Height - size.Height) / 2);
            }
        }
    }
}
