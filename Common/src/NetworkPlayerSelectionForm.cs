/*
 * Runs the networked character pick screen: it loads character bios and portraits, draws them as a
 * scrolling row of cards with a detail panel for the card under the cursor, and lets the local
 * player move with the keyboard or click a card to confirm. Every pick, local or received from the
 * session, goes into one player-number-to-folder map that drives the "taken" overlays and the
 * start check. The host calls StartGame once it has confirmed its own pick and the map holds at
 * least the expected number of picks. A start message, a disconnect, Escape or Back closes the
 * form with OK or Cancel, network handlers defer their UI work through a one-shot timer, and the
 * session subscriptions are removed on close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Common.Networking;
namespace Common
{
    /// <summary>
    /// Network-aware player selection form. Shows which players have picked, host can start game once all have confirmed.
    /// </summary>
    public sealed class NetworkPlayerSelectionForm : Form
    {
        private readonly NetworkSession _networkSession;
        private readonly List<PlayerBio> _allBios;
        /// <summary>
        /// Index into _allBios of the highlighted card; keyboard moves stop at either end, and
        /// clicks and auto-select check the range before setting it.
        /// </summary>
        private int _cursorIndex;
        /// <summary>
        /// Index of the first card drawn; the arrows and EnsureCharCursorVisible move it so that a
        /// window of GetVisibleCharCount cards slides over the list.
        /// </summary>
        private int _charScrollOffset;
        private readonly Button _confirmButton;
        private readonly Button _backButton;
        private readonly Label _statusLabel;

        // Track all picks: PlayerNumber -> Folder
        private readonly Dictionary<int, string> _picks = new();
        /// <summary>
        /// Portrait per bio index; a bio with no loadable image has no entry, and its card shows
        /// only the plain background. The form owns these bitmaps and disposes them on close.
        /// </summary>
        private readonly Dictionary<int, Bitmap> _avatarImages = new();
        /// <summary>
        /// Set once the local pick is sent; afterwards keyboard and mouse card input is ignored,
        /// and the host only starts from a received pick if this is set.
        /// </summary>
        private bool _confirmed;

        /// <summary>
        /// Sprite folder of the local player's confirmed pick, or null until one is confirmed.
        /// </summary>
        public string? SelectedCharacterFolder { get; private set; }
        /// <summary>
        /// Returns a new dictionary each time, so callers cannot change the form's own map.
        /// </summary>
        public Dictionary<int, string> AllPicks => new(_picks);

        // Auto-selection support: when set, the form picks this character automatically on show
        private int _autoSelectIndex = -1;
        private int _autoDelayMs;
        /// <summary>
        /// Number of picks the host waits for before starting; defaults to two.
        /// </summary>
        private readonly int _expectedPlayerCount;

        public NetworkPlayerSelectionForm(NetworkSession networkSession, int expectedPlayerCount = 2)
        {
            _networkSession = networkSession;
            _expectedPlayerCount = expectedPlayerCount;
            // Bios are loaded once, and their order fixes the indexes used by the cursor, the
            // scroll offset and _avatarImages.
            _allBios = PlayerBioLoader.Load();

            Text = GameInfo.Title + " - Select Character";
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            BackColor = Color.FromArgb(10, 25, 40);
            DoubleBuffered = true;
            // KeyPreview lets the form's KeyDown handler see keys even while a button has focus.
            KeyPreview = true;
            StartPosition = FormStartPosition.CenterScreen;

            _confirmButton = MenuStyleHelper.CreateStyledButton("Confirm");
            _backButton = MenuStyleHelper.CreateStyledButton("Back");
            _statusLabel = new Label
            {
                Text = "",
                ForeColor = Color.White,
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter
            };

            _confirmButton.Click += (_, _) => ConfirmSelection();
            _backButton.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

            Controls.Add(_confirmButton);
            Controls.Add(_backButton);
            Controls.Add(_statusLabel);

            MenuStyleHelper.EnableBackgroundAnimation(this);

            // Subscribe to network events
            _networkSession.CharacterPickReceived += OnCharacterPickReceived;
            _networkSession.StartGameReceived += OnStartGameReceived;
            _networkSession.PlayerDisconnected += OnPlayerDisconnected;

            KeyDown += OnKeyDownHandler;
            Resize += (_, _) => LayoutControls();

            LoadAvatarImages();
        }

        /// <summary>
        /// Queues an automatic character selection that will run as soon as the form is shown.
        /// </summary>
        public void SetAutoSelect(int characterIndex, int delayMs = 0)
        {
            // Only stored here; OnShown checks the range and acts on it, so this has to be called
            // before the form is shown to take effect.
            _autoSelectIndex = characterIndex;
            _autoDelayMs = delayMs;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            LayoutControls();
            // The default of -1, or an index past the end of the list, skips auto-selection.
            if (_autoSelectIndex >= 0 && _autoSelectIndex < _allBios.Count)
            {
                // A positive delay sleeps the current thread before the cursor is moved and the
                // pick confirmed.
                if (_autoDelayMs > 0)
                    System.Threading.Thread.Sleep(_autoDelayMs);
                _cursorIndex = _autoSelectIndex;
                ConfirmSelection();
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Unsubscribing stops the session from calling into this closed form; the avatar
            // bitmaps are released here as well.
            _networkSession.CharacterPickReceived -= OnCharacterPickReceived;
            _networkSession.StartGameReceived -= OnStartGameReceived;
            _networkSession.PlayerDisconnected -= OnPlayerDisconnected;
            foreach (var img in _avatarImages.Values)
                img.Dispose();
            _avatarImages.Clear();
            base.OnFormClosed(e);
        }

        // ===== Network event handlers =====

        private void OnCharacterPickReceived(int playerNumber, string folder)
        {
            // The latest pick per player wins, so a player who picks again replaces their earlier
            // entry.
            _picks[playerNumber] = folder;

            // The host starts only after confirming its own pick. For example, with two expected
            // players, a guest's pick arriving before the host confirms just repaints, and
            // ConfirmSelection starts the game later.
            if (_networkSession.IsHost && _confirmed && _picks.Count >= _expectedPlayerCount)
            {
                // All players picked - host starts
                _networkSession.StartGame();
                // Closing is deferred through SafeInvokeOnUIThread rather than done inside the
                // network callback.
                SafeInvokeOnUIThread(() =>
                {
                    DialogResult = DialogResult.OK;
                    Close();
                });
            }
            else
            {
                // Any exception from scheduling the repaint is swallowed.
                try { if (!IsDisposed) SafeInvokeOnUIThread(() => Invalidate()); } catch { }
            }
        }

        private void OnStartGameReceived()
        {
            try
            {
                // A start message closes the form with OK even if no local pick was confirmed, in
                // which case SelectedCharacterFolder stays null.
                if (!IsDisposed)
                    SafeInvokeOnUIThread(() =>
                    {
                        DialogResult = DialogResult.OK;
                        Close();
                    });
            }
            catch { }
        }

        private void OnPlayerDisconnected(int playerNumber)
        {
            try
            {
                if (!IsDisposed)
                {
                    // Any player's disconnect drops their pick and cancels the whole selection for
                    // this client.
                    _picks.Remove(playerNumber);
                    SafeInvokeOnUIThread(() =>
                    {
                        DialogResult = DialogResult.Cancel;
                        Close();
                    });
                }
            }
            catch { }
        }

        /// <summary>
        /// Defers the action with a one-shot 1 ms WinForms timer. The tick stops and disposes the
        /// timer before anything else, so the action runs at most once, and it is skipped if the
        /// form has been disposed in the meantime.
        /// </summary>
        private void SafeInvokeOnUIThread(Action action)
        {
            // Use a timer to give the current event handler time to complete before invoking
            var timer = new System.Windows.Forms.Timer { Interval = 1 };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                timer.Dispose();
                if (!IsDisposed)
                    action();
            };
            timer.Start();
        }

        private void ConfirmSelection()
        {
            // With no bios there is nothing to pick.
            if (_allBios.Count == 0) return;
            // The check below rejects a folder already held by another player, compared
            // case-insensitively; the local player's own earlier pick is not counted, so
            // confirming again is allowed.
            var bio = _allBios[_cursorIndex];

            // Validation: Is it taken?
            if (_picks.Any(p => p.Key != _networkSession.LocalPlayerNumber && 
                string.Equals(p.Value, bio.SpriteFolder, StringComparison.OrdinalIgnoreCase)))
            {
                _statusLabel.Text = "Character already taken!";
                return;
            }

            // The pick is recorded locally before it is sent, so the start check below counts it.
            SelectedCharacterFolder = bio.SpriteFolder;
            _picks[_networkSession.LocalPlayerNumber] = bio.SpriteFolder;
            _networkSession.SendCharacterPick(bio.SpriteFolder);
            _confirmed = true;

            _statusLabel.Text = $"Selected: {bio.Name}. Waiting for other players...";

            // The second start path. If the other picks arrived first, for example the guest
            // picked and then the host confirms to make two of two, the host starts and closes at
            // once.
            if (_networkSession.IsHost && _picks.Count >= _expectedPlayerCount)
            {
                _networkSession.StartGame();
                DialogResult = DialogResult.OK;
                Close();
            }

            Invalidate();
        }

        /// <summary>
        /// Simulates selecting a specific character and confirming.
        /// </summary>
        public void AutoSelectCharacter(int index)
        {
            // Out-of-range indexes are ignored without any message.
            if (index >= 0 && index < _allBios.Count)
            {
                _cursorIndex = index;
                ConfirmSelection();
            }
        }

        /// <summary>
        /// For each bio, tries Portrait.png in the character's sprite folder, then the first PNG by
        /// sorted name in its walk_forward_ folder, then the named file under Textures/Avatars. A
        /// file that fails to load is skipped, and the next source is tried.
        /// </summary>
        private void LoadAvatarImages()
        {
            for (int i = 0; i < _allBios.Count; i++)
            {
                var bio = _allBios[i];
                Bitmap? avatar = null;

                if (!string.IsNullOrEmpty(bio.SpriteFolder))
                {
                    var spriteFolder = PlayerAvatarManager.GetCharacterSpriteFolder(bio.SpriteFolder);
                    if (spriteFolder != null)
                    {
                        var portraitPath = System.IO.Path.Combine(spriteFolder, "Portrait.png");
                        if (System.IO.File.Exists(portraitPath))
                        {
                            try { avatar = new Bitmap(portraitPath); } catch { }
                        }
                        if (avatar == null)
                        {
                            var walkDir = System.IO.Path.Combine(spriteFolder, "walk_forward_");
                            if (System.IO.Directory.Exists(walkDir))
                            {
                                var frames = System.IO.Directory.GetFiles(walkDir, "*.png");
                                if (frames.Length > 0)
                                {
                                    // Sorting makes the chosen frame independent of the order in
                                    // which GetFiles returns the files.
                                    Array.Sort(frames);
                                    try { avatar = new Bitmap(frames[0]); } catch { }
                                }
                            }
                        }
                    }
                }
                if (avatar == null && !string.IsNullOrEmpty(bio.Avatar))
                {
                    var altPath = System.IO.Path.Combine("Textures", "Avatars", bio.Avatar);
                    if (System.IO.File.Exists(altPath))
                    {
                        try { avatar = new Bitmap(altPath); } catch { }
                    }
                }
                if (avatar != null) _avatarImages[i] = avatar;
            }
        }

        /// <summary>
        /// Places the two buttons side by side, centred near the bottom, with the status label
        /// above them. A 1920x1080 client gives 384x77 buttons at y 963, with Confirm from x 566,
        /// Back from x 970, and the label at y 913.
        /// </summary>
        private void LayoutControls()
        {
            int width = ClientSize.Width;
            int height = ClientSize.Height;
            var btnW = Math.Max(180, width / 5);
            var btnH = Math.Max(40, height / 14);
            _confirmButton.SetBounds(width / 2 - btnW - 10, height - btnH - 40, btnW, btnH);
            _backButton.SetBounds(width / 2 + 10, height - btnH - 40, btnW, btnH);
            _statusLabel.SetBounds(20, height - btnH - 90, width - 40, btnH);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            MenuStyleHelper.DrawFormBackground(g, ClientSize.Width, ClientSize.Height);

            int width = ClientSize.Width;
            int height = ClientSize.Height;

            float titleFontSize = Math.Max(24f, width / 24f);
            using var titleFont = new Font("Impact", titleFontSize, FontStyle.Bold, GraphicsUnit.Pixel);
            var title = "SELECT YOUR CHARACTER";
            var titleSize = g.MeasureString(title, titleFont);
            using var titleB = new SolidBrush(Color.FromArgb(200, 210, 220));
            g.DrawString(title, titleFont, titleB, (width - titleSize.Width) / 2f, height * 0.05f);

            // With no bios, only the title is drawn.
            if (_allBios.Count == 0) return;

            // This card geometry is repeated in OnMouseDown and GetVisibleCharCount, so all three
            // must change together. At 1920x1080 it gives a margin of 96 and 240x336 cards spaced
            // 40 apart, starting at y 216.
            int charMargin = Math.Max(30, width / 20);
            int cardW = Math.Max(100, width / 8);
            int cardH = (int)(cardW * 1.4);
            int cardSpacing = cardW / 6;
            int charStartY = (int)(height * 0.2);
            int visibleChars = GetVisibleCharCount();

            using var borderPen = new Pen(Color.FromArgb(80, 120, 160), 2);
            using var selPen = new Pen(Color.FromArgb(255, 220, 60), 3);
            using var takenBrush = new SolidBrush(Color.FromArgb(150, 200, 50, 50));
            using var nameFont = new Font("Segoe UI", Math.Max(12f, width / 80f), FontStyle.Bold, GraphicsUnit.Pixel);
            using var occFont = new Font("Segoe UI", Math.Max(10f, width / 100f), FontStyle.Italic, GraphicsUnit.Pixel);
            // The arrows are centred vertically on the cards; at 1920x1080 they are 112 px tall
            // with their top at y 328.
            int arrowSize = Math.Max(30, cardH / 3);
            int arrowY = charStartY + cardH / 2 - arrowSize / 2;
            using var arrowB = new SolidBrush(Color.FromArgb(180, 200, 220));
            using var arrowFont = new Font("Segoe UI", arrowSize * 0.6f, FontStyle.Bold, GraphicsUnit.Pixel);

            // The left arrow appears only when scrolled, and the right arrow only while cards
            // remain past the visible window.
            if (_charScrollOffset > 0)
                g.DrawString("<", arrowFont, arrowB, 5f, arrowY);
            if (_charScrollOffset + visibleChars < _allBios.Count)
                g.DrawString(">", arrowFont, arrowB, charMargin + visibleChars * (cardW + cardSpacing) + 5, arrowY);

            for (int vi = 0; vi < visibleChars && _charScrollOffset + vi < _allBios.Count; vi++)
            {
                int actualIdx = _charScrollOffset + vi;
                var bio = _allBios[actualIdx];
                int x = charMargin + vi * (cardW + cardSpacing);
                var rect = new Rectangle(x, charStartY, cardW, cardH);

                using var bg = new SolidBrush(Color.FromArgb(40, 60, 80));
                g.FillRectangle(bg, rect);

                if (_avatarImages.TryGetValue(actualIdx, out var avatar))
                {
                    int imageInset = 6;
                    int imgW = cardW - imageInset * 2;
                    // The bottom 50 px of the card are left free for the name and occupation lines
                    // drawn at cardH - 40 and cardH - 22.
                    int imgH = cardH - 50 - imageInset;
                    g.DrawImage(avatar, x + imageInset, charStartY + imageInset, imgW, imgH);
                }

                g.DrawRectangle(actualIdx == _cursorIndex ? selPen : borderPen, rect);

                g.DrawString(bio.Name, nameFont, Brushes.White, x + 5, charStartY + cardH - 40);
                if (!string.IsNullOrEmpty(bio.Occupation))
                {
                    using var occB = new SolidBrush(Color.FromArgb(160, 180, 200));
                    g.DrawString(bio.Occupation, occFont, occB, x + 5, charStartY + cardH - 22);
                }

                // Show who picked this character
                var picker = _picks.FirstOrDefault(p => string.Equals(p.Value, bio.SpriteFolder, StringComparison.OrdinalIgnoreCase));
                // FirstOrDefault yields a default pair with a null Value when nobody holds this
                // folder, hence the null check. Another player's pick also gets the red overlay,
                // while the local one gets only the "YOU" tag.
                if (picker.Value != null)
                {
                    var label = picker.Key == _networkSession.LocalPlayerNumber ? "YOU" : $"P{picker.Key}";
                    g.DrawString(label, occFont, Brushes.Yellow, x + 5, charStartY + 5);
                    if (picker.Key != _networkSession.LocalPlayerNumber)
                        g.FillRectangle(takenBrush, rect);
                }
            }

            // Bio panel below cards
            if (_cursorIndex >= 0 && _cursorIndex < _allBios.Count)
            {
                // The panel shows the cursor's bio in a quarter of the form's height below the
                // cards, with the backstory filling the space under the one-line summary.
                var bio = _allBios[_cursorIndex];
                int panelX = charMargin;
                int panelY = charStartY + cardH + 20;
                int panelW = width - charMargin * 2;
                int panelH = (int)(height * 0.25);

                using var panelBg = new SolidBrush(Color.FromArgb(180, 20, 35, 55));
                g.FillRectangle(panelBg, panelX, panelY, panelW, panelH);
                using var panelPen = new Pen(Color.FromArgb(80, 120, 160), 1);
                g.DrawRectangle(panelPen, panelX, panelY, panelW, panelH);

                float bioFontSize = Math.Max(12f, width / 80f);
                using var bioNameFont = new Font("Segoe UI", bioFontSize, FontStyle.Bold, GraphicsUnit.Pixel);
                using var bioDetailFont = new Font("Segoe UI", Math.Max(11f, width / 90f), FontStyle.Regular, GraphicsUnit.Pixel);
                using var bioNameBrush = new SolidBrush(Color.FromArgb(220, 230, 240));
                using var bioDetailBrush = new SolidBrush(Color.FromArgb(180, 190, 200));

                string infoLine = $"Name: {bio.Name}    Species: {bio.Species}    Gender: {bio.Gender}    Age: {bio.AgeDisplay}    Occupation: {bio.Occupation}";
                g.DrawString(infoLine, bioNameFont, bioNameBrush, new RectangleF(panelX + 10, panelY + 8, panelW - 20, bioFontSize + 8));

                if (!string.IsNullOrEmpty(bio.Backstory))
                    g.DrawString(bio.Backstory, bioDetailFont, bioDetailBrush, new RectangleF(panelX + 10, panelY + bioFontSize + 20, panelW - 20, panelH - bioFontSize - 30));
            }
        }

        /// <summary>
        /// Escape cancels even after confirming, but movement and confirm keys are ignored once
        /// confirmed.
        /// </summary>
        private void OnKeyDownHandler(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                e.Handled = true;
                DialogResult = DialogResult.Cancel;
                Close();
                return;
            }

            if (_confirmed) return; // Already confirmed, ignore movement

            if (e.KeyCode == Keys.Left || e.KeyCode == Keys.A)
            {
                // Moves stop at the ends rather than wrapping, and scroll the window to keep the
                // cursor on screen.
                if (_cursorIndex > 0) { _cursorIndex--; EnsureCharCursorVisible(); Invalidate(); }
                e.Handled = true;
                return;
            }
            if (e.KeyCode == Keys.Right || e.KeyCode == Keys.D)
            {
                if (_cursorIndex < _allBios.Count - 1) { _cursorIndex++; EnsureCharCursorVisible(); Invalidate(); }
                e.Handled = true;
                return;
            }
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)
            {
                ConfirmSelection();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Clicking a card moves the cursor and confirms it in one step.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (_confirmed) return;

            int width = ClientSize.Width;
            int height = ClientSize.Height;
            int charMargin = Math.Max(30, width / 20);
            int cardW = Math.Max(100, width / 8);
            int cardH = (int)(cardW * 1.4);
            int cardSpacing = cardW / 6;
            int charStartY = (int)(height * 0.2);
            int visibleChars = GetVisibleCharCount();

            for (int vi = 0; vi < visibleChars && _charScrollOffset + vi < _allBios.Count; vi++)
            {
                int x = charMargin + vi * (cardW + cardSpacing);
                if (e.X >= x && e.X <= x + cardW && e.Y >= charStartY && e.Y <= charStartY + cardH)
                {
                    _cursorIndex = _charScrollOffset + vi;
                    ConfirmSelection();
                    return;
                }
            }

            int arrowSize = Math.Max(30, cardH / 3);
            int arrowY = charStartY + cardH / 2 - arrowSize / 2;
            // The left arrow's hit area is the whole margin strip at arrow height. The right one
            // starts just past the last visible card and reaches the form's edge. Each click
            // scrolls by one card without moving the cursor.
            if (_charScrollOffset > 0 && e.X < charMargin && e.Y >= arrowY && e.Y <= arrowY + arrowSize)
            { _charScrollOffset--; Invalidate(); return; }
            int rightArrowX = charMargin + visibleChars * (cardW + cardSpacing);
            if (_charScrollOffset + visibleChars < _allBios.Count && e.X >= rightArrowX && e.Y >= arrowY && e.Y <= arrowY + arrowSize)
            { _charScrollOffset++; Invalidate(); return; }
        }

        /// <summary>
        /// Counts how many cards fit between the margins, where n cards need n widths plus n-1
        /// gaps: at width 1920, (1728 + 40) / 280 = 6. The result is capped at the bio count and is
        /// never below 1.
        /// </summary>
        private int GetVisibleCharCount()
        {
            int width = ClientSize.Width;
            int cardW = Math.Max(100, width / 8);
            int cardSpacing = cardW / 6;
            int charMargin = Math.Max(30, width / 20);
            int availW = width - charMargin * 2;
            int maxVisible = (availW + cardSpacing) / (cardW + cardSpacing);
            return Math.Max(1, Math.Min(maxVisible, _allBios.Count));
        }

        /// <summary>
        /// Scrolls by the least needed to bring the cursor into the window. With 6 visible at
        /// offset 0, moving to index 6 sets the offset to 6 - 6 + 1 = 1.
        /// </summary>
        private void EnsureCharCursorVisible()
        {
            int visibleChars = GetVisibleCharCount();
            if (_cursorIndex < _charScrollOffset)
                _charScrollOffset = _cursorIndex;
            else if (_cursorIndex >= _charScrollOffset + visibleChars)
                _charScrollOffset = _cursorIndex - visibleChars + 1;
        }
    }
}
