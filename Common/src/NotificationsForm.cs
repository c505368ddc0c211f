/*
 * Full-screen list of pending game invites fetched through a NetworkClient; the player can accept
 * one, and its session details go back to the caller. Invites load when the form is first shown
 * and again on Refresh. List rows are formatted to line up under a fixed header, and their order
 * matches the private _invites list, so a selected row index picks the invite to accept. Accepting
 * asks the server to confirm. Only on success are the Accepted properties filled and the form
 * closed with OK; Back closes with Cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Common.Networking;
using Common.Protocol;

namespace Common
{
    public sealed class NotificationsForm : Form
    {
        private readonly NetworkClient _client;
        private readonly ListBox _inviteList;
        private readonly Button _acceptButton;
        private readonly Button _refreshButton;
        private readonly Button _backButton;
        private readonly Label _titleLabel;
        private readonly Label _headerLabel;

        public string AcceptedSessionId { get; private set; }
        /// <summary>
        /// Defaults used when the accept reply carries no game type; they are replaced only by a
        /// successful accept.
        /// </summary>
        public string AcceptedGameType { get; private set; } = "Campaign";
        public int AcceptedMaxPlayers { get; private set; } = 4;

        /// <summary>
        /// Kept parallel to the list box: row i of _inviteList shows _invites[i]. LoadInvites
        /// replaces both together so the two never drift apart.
        /// </summary>
        private List<GameSessionInfo> _invites = new();

        public NotificationsForm(NetworkClient client)
        {
            _client = client;
            Text = GameInfo.Title + " - Notifications";
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            BackColor = Color.FromArgb(10, 25, 40);
            DoubleBuffered = true;
            StartPosition = FormStartPosition.CenterScreen;

            _titleLabel = new Label
            {
                Text = "NOTIFICATIONS",
                ForeColor = Color.FromArgb(200, 210, 220),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Impact", 28, FontStyle.Bold, GraphicsUnit.Pixel),
            };

            // The spacing in this header matches the padded field widths in LoadInvites, and the
            // columns line up only because both use a monospaced font.
            _headerLabel = new Label
            {
                Text = "  From              Game Type       Players   Date/Time            Type",
                ForeColor = Color.FromArgb(160, 180, 200),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Consolas", 12, FontStyle.Bold, GraphicsUnit.Pixel),
            };

            _inviteList = new ListBox
            {
                BackColor = Color.FromArgb(20, 35, 55),
                ForeColor = Color.FromArgb(220, 230, 240),
                BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Consolas", 12, FontStyle.Regular, GraphicsUnit.Pixel),
            };

            _acceptButton = MenuStyleHelper.CreateStyledButton("Join Game");
            _refreshButton = MenuStyleHelper.CreateStyledButton("Refresh");
            _backButton = MenuStyleHelper.CreateStyledButton("Back");

            _acceptButton.Click += (_, _) => AcceptSelected();
            _refreshButton.Click += (_, _) => LoadInvites();
            _backButton.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

            Controls.Add(_titleLabel);
            Controls.Add(_headerLabel);
            Controls.Add(_inviteList);
            Controls.Add(_acceptButton);
            Controls.Add(_refreshButton);
            Controls.Add(_backButton);

            Resize += (_, _) => LayoutControls();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            LayoutControls();
            LoadInvites();
        }

        /// <summary>
        /// Declared async void so it can run directly from OnShown and the Refresh click. A thrown
        /// exception, an unsuccessful reply or a null session list all end in an empty list.
        /// </summary>
        private async void LoadInvites()
        {
            List<GameSessionInfo> invites;
            try
            {
                var response = await _client.GetInvitesAsync();
                invites = response.Success && response.Sessions != null
                    ? response.Sessions
                    : new List<GameSessionInfo>();
            }
            catch
            {
                invites = new List<GameSessionInfo>();
            }

            // The await can finish after the form has been closed and disposed, so the controls
            // are not touched in that case.
            if (IsDisposed) return;

            _invites = invites;
            _inviteList.Items.Clear();
            foreach (var invite in _invites)
            {
                // A session that already has a level name is shown as one to resume; a session
                // without one is shown as a new game.
                string resumeLabel = string.IsNullOrEmpty(invite.LevelName) ? "New Game" : "Resume Game";
                // Fields are left-aligned in fixed widths: host name 18, game type 16, then
                // count/max with max padded to 8. The creation time is converted from UTC to local
                // time; for example "3/4" is followed by padding before the date.
                string entry = $"  {invite.HostUsername,-18}{invite.GameType,-16}{invite.Players.Count}/{invite.MaxPlayers,-8}{invite.CreatedUtc.ToLocalTime():yyyy-MM-dd HH:mm}   {resumeLabel}";
                _inviteList.Items.Add(entry);
            }
        }

        private async void AcceptSelected()
        {
            // SelectedIndex is -1 when nothing is selected. The upper bound check keeps the index
            // inside the current _invites list.
            int idx = _inviteList.SelectedIndex;
            if (idx < 0 || idx >= _invites.Count) return;

            string sessionId = _invites[idx].SessionId;
            try
            {
                var response = await _client.AcceptInviteAsync(sessionId);
                // The form may have been closed while the accept request was in flight.
                if (IsDisposed) return;

                // On an unsuccessful reply the form stays open and the properties are left
                // unchanged, so the player can pick another invite.
                if (response.Success)
                {
                    AcceptedSessionId = sessionId;
                    AcceptedGameType = response.GameType ?? "Campaign";
                    // A reply with zero or a negative maximum falls back to 4 players.
                    AcceptedMaxPlayers = response.MaxPlayers > 0 ? response.MaxPlayers : 4;
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
            catch
            {
            }
        }

        private void LayoutControls()
        {
            int w = ClientSize.Width;
            int h = ClientSize.Height;
            int pad = 40;

            int buttonWidth = Math.Max(180, w / 5);
            int buttonHeight = Math.Max(45, h / 14);

            // The title label spans the full width with a fixed height of 50 pixels.
            _titleLabel.SetBounds(0, pad, w, 50);

            int headerTop = pad + 55;
            _headerLabel.SetBounds(pad, headerTop, w - pad * 2, 20);
            int listY = pad + 80;
            // Example at 1920x1080: buttonHeight max(45, 77) = 77 and listBottom 1080-77-80 = 923.
            // The list spans y 120 to 923 with height 803, and the buttons sit at 923+20 = 943.
            int listBottom = h - buttonHeight - pad * 2;
            _inviteList.SetBounds(pad, listY, w - pad * 2, listBottom - listY);

            // The buttons start half a pad below the list, so their bottom edge ends 60 pixels
            // above the bottom of the client area.
            int btnY = listBottom + pad / 2;
            // The row holds three buttons and two 20-pixel gaps, and it is centred horizontally.
            int totalWidth = buttonWidth * 3 + 40;
            int cx = (w - totalWidth) / 2;

            _acceptButton.SetBounds(cx, btnY, buttonWidth, buttonHeight);
            _refreshButton.SetBounds(cx + buttonWidth + 20, btnY, buttonWidth, buttonHeight);
            _backButton.SetBounds(cx + (buttonWidth + 20) * 2, btnY, buttonWidth, buttonHeight);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Only the background is painted here, because the title is a label control rather
            // than drawn text.
            MenuStyleHelper.DrawFormBackground(e.Graphics, ClientSize.Width, ClientSize.Height);
        }
    }
}
