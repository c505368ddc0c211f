/*
 * Lists the game sessions the server reports so the player can pick one to rejoin. On first show
 * and on Refresh, it asks the client for the sessions, rebuilds the list as one text line per
 * session, and puts errors or an empty result in the status label. Join takes the session id back
 * out of the selected line's text and closes with OK, while Back closes with Cancel.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Common.Networking;

namespace Common
{
    /// <summary>
    /// Client-side form showing server-hosted game sessions that can be joined to resume.
    /// </summary>
    public sealed class NetworkSavedGamesForm : Form
    {
        private readonly Common.Networking.NetworkClient _client;
        private readonly ListBox _sessionsList;
        private readonly Button _joinButton;
        private readonly Button _refreshButton;
        private readonly Button _backButton;
        private readonly Label _statusLabel;

        /// <summary>
        /// Set only by Join, from the text before the first '|' of the selected line.
        /// </summary>
        public string? SelectedSessionId { get; private set; }

        public NetworkSavedGamesForm(Common.Networking.NetworkClient client)
        {
            _client = client;

            Text = GameInfo.Title + " - Resume Game";
            FormBorderStyle = FormBorderStyle.None;
            WindowState = FormWindowState.Maximized;
            BackColor = Color.FromArgb(10, 25, 40);
            DoubleBuffered = true;
            StartPosition = FormStartPosition.CenterScreen;

            _sessionsList = new ListBox
            {
                BackColor = Color.FromArgb(20, 40, 60),
                ForeColor = Color.White
            };

            _statusLabel = new Label
            {
                ForeColor = Color.FromArgb(200, 220, 200),
                Text = ""
            };

            _joinButton = MenuStyleHelper.CreateStyledButton("Join Game");
            _refreshButton = MenuStyleHelper.CreateStyledButton("Refresh");
            _backButton = MenuStyleHelper.CreateStyledButton("Back");

            _joinButton.Click += (_, _) =>
            {
                // With nothing selected, the form stays open and shows a prompt.
                if (_sessionsList.SelectedItem is string item)
                {
                    // Item format: "sessionId | levelName | player1, player2"
                    var parts = item.Split('|');
                    // Relies on the line format built in RefreshSessions, which puts the id first.
                    SelectedSessionId = parts[0].Trim();
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    _statusLabel.Text = "Select a game to join.";
                }
            };

            _refreshButton.Click += async (_, _) =>
            {
                // RefreshSessions reports its own errors; this catch covers anything else that
                // escapes it.
                try { await RefreshSessions(); }
                catch (Exception ex) { _statusLabel.Text = $"Error: {ex.Message}"; }
            };

            _backButton.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

            Controls.Add(_sessionsList);
            Controls.Add(_joinButton);
            Controls.Add(_refreshButton);
            Controls.Add(_backButton);
            Controls.Add(_statusLabel);

            MenuStyleHelper.SetupMenuNavigation(this, _joinButton, _refreshButton, _backButton);
            MenuStyleHelper.EnableBackgroundAnimation(this);

            Resize += (_, _) => LayoutControls();
            // Layout runs before the first fetch, so the list already has its size while sessions
            // load.
            Shown += async (_, _) =>
            {
                LayoutControls();
                await RefreshSessions();
            };
        }

        private async System.Threading.Tasks.Task RefreshSessions()
        {
            try
            {
                var response = await _client.GetSessionsAsync();
                // The list is cleared only after the request returns. It stays empty when the
                // response fails or has no sessions, and that case then reads as no saved games
                // found.
                _sessionsList.Items.Clear();

                if (response.Success && response.Sessions != null)
                {
                    foreach (var session in response.Sessions)
                    {
                        _sessionsList.Items.Add($"{session.SessionId} | {session.LevelName} | {string.Join(", ", session.Players)}");
                    }
                }

                if (_sessionsList.Items.Count == 0)
                    _statusLabel.Text = "No saved games found.";
            }
            catch (Exception ex)
            {
                _statusLabel.Text = $"Error: {ex.Message}";
            }
        }

        /// <summary>
        /// Centres the list, at least 400x200, with its top a quarter of the way down, and puts the
        /// status line and buttons beneath it. At 1920x1080 this gives a 960x360 list at (480,
        /// 270), status at y 640, Join and Refresh at y 675 on either side of the centre, and Back
        /// centred at y 780.
        /// </summary>
        private void LayoutControls()
        {
            int width = ClientSize.Width;
            int height = ClientSize.Height;
            var btnW = Math.Max(200, width / 5);
            var btnH = Math.Max(50, height / 12);
            var listW = Math.Max(400, width / 2);
            var listH = Math.Max(200, height / 3);
            var listX = width / 2;
            var listY = height / 4;

            _sessionsList.SetBounds(listX - listW / 2, listY, listW, listH);
            _statusLabel.SetBounds(listX - listW / 2, listY + listH + 10, listW, 24);

            var btnY = listY + listH + 45;
            _joinButton.SetBounds(listX - btnW - 10, btnY, btnW, btnH);
            _refreshButton.SetBounds(listX + 10, btnY, btnW, btnH);
            _backButton.SetBounds(listX - btnW / 2, btnY + btnH + 15, btnW, btnH);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            MenuStyleHelper.DrawFormBackground(g, ClientSize.Width, ClientSize.Height);

            float titleFontSize = Math.Max(28f, ClientSize.Width / 20f);
            using var titleFont = new Font("Impact", titleFontSize, FontStyle.Bold, GraphicsUnit.Pixel);
            using var titleB = new SolidBrush(Color.FromArgb(200, 210, 220));
            var title = "RESUME GAME";
            var titleSize = g.MeasureString(title, titleFont);
            g.DrawString(title, titleFont, titleB, (ClientSize.Width - titleSize.Width) / 2f, ClientSize.Height * 0.08f);

            // Repeats the list geometry of LayoutControls to draw a frame 2 px outside the list,
            // so both must change together.
            int width = ClientSize.Width;
            int height = ClientSize.Height;
            int listW = Math.Max(400, width / 2);
            int listH = Math.Max(200, height / 3);
            int listX = width / 2;
            int listY = height / 4;

            using var panelPen = new Pen(Color.FromArgb(60, 100, 160, 220), 1.5f);
            g.DrawRectangle(panelPen, listX - listW / 2 - 2, listY - 2, listW + 3, listH + 3);
        }
    }
}
