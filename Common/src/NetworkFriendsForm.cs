/*
 * Shows the user's friends and incoming friend requests in a full-screen borderless form, and
 * sends add, remove, accept and decline actions through the NetworkClient. Each successful action
 * calls Refresh, which fetches the whole friends state from the server again and rebuilds both
 * lists, so the lists follow the last server reply rather than local edits. In selection mode the
 * friends list takes several selections, and an extra Invite button closes the form with OK and
 * the chosen usernames in SelectedFriends. LayoutControls places the controls on Shown and Resize,
 * and OnPaint draws headings and frames using the same geometry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;
using Common.Networking;
using Common.Protocol;

namespace Common;

/// <summary>
/// Friends list and friend requests screen.
/// </summary>
public sealed class NetworkFriendsForm : Form
{
    private readonly NetworkClient _client;
    private readonly bool _selectionMode;
    private readonly ListBox _friendsList;
    private readonly ListBox _requestsList;
    private readonly TextBox _addFriendBox;
    private readonly Button _addFriendButton;
    private readonly Button _removeFriendButton;
    private readonly Button _acceptButton;
    private readonly Button _declineButton;
    private readonly Button _backButton;
    /// <summary>
    /// Created only in selection mode and null otherwise; the button array below relies on this
    /// through the null-forgiving operator.
    /// </summary>
    private readonly Button? _inviteButton;
    private readonly Label _statusLabel;

    /// <summary>
    /// When in selection mode (Invite friends), read this after OK to get the selected usernames.
    /// </summary>
    public List<string> SelectedFriends { get; private set; }

    public NetworkFriendsForm(NetworkClient client) : this(client, false) { }

    public NetworkFriendsForm(NetworkClient client, bool selectionMode)
    {
        _client = client;
        _selectionMode = selectionMode;
        Text = selectionMode ? $"{GameInfo.Title} - Invite Friends" : $"{GameInfo.Title} - Friends";
        FormBorderStyle = FormBorderStyle.None;
        WindowState = FormWindowState.Maximized;
        BackColor = Color.FromArgb(10, 25, 40);
        DoubleBuffered = true;
        StartPosition = FormStartPosition.CenterScreen;

        // Multi-select exists only in selection mode so several friends can be invited at once;
        // normal mode keeps single selection for Remove.
        _friendsList = new ListBox
        {
            BackColor = Color.FromArgb(20, 40, 60),
            ForeColor = Color.White,
            SelectionMode = selectionMode ? SelectionMode.MultiExtended : SelectionMode.One
        };
        _requestsList = new ListBox
        {
            BackColor = Color.FromArgb(20, 40, 60),
            ForeColor = Color.FromArgb(255, 220, 150)
        };
        _addFriendBox = new TextBox
        {
            BackColor = Color.FromArgb(30, 50, 70),
            ForeColor = Color.White
        };
        _statusLabel = new Label
        {
            ForeColor = Color.FromArgb(200, 220, 200),
            Text = ""
        };

        _addFriendButton = MenuStyleHelper.CreateStyledButton("Add Friend");
        _removeFriendButton = MenuStyleHelper.CreateStyledButton("Remove");
        _acceptButton = MenuStyleHelper.CreateStyledButton("Accept");
        _declineButton = MenuStyleHelper.CreateStyledButton("Decline");
        _backButton = MenuStyleHelper.CreateStyledButton("Back");

        // The handlers below share one pattern: check the input or selection, await the client
        // call, show the server's message (empty if null), refresh on success, and put any
        // exception's message in the status label instead of letting it escape the async void
        // handler.
        _addFriendButton.Click += async (_, _) =>
        {
            try
            {
                string username = _addFriendBox.Text.Trim();
                // Whitespace-only input trims to empty and is rejected before any request is sent.
                if (string.IsNullOrEmpty(username)) { _statusLabel.Text = "Enter a username."; return; }
                _statusLabel.Text = "Sending request...";
                ServerResponse r = await _client.AddFriendAsync(username);
                _statusLabel.Text = r.Message ?? "";
                // The box is cleared only on success, so a rejected username stays for correction.
                if (r.Success) { _addFriendBox.Text = ""; await Refresh(); }
            }
            catch (Exception ex) { _statusLabel.Text = "Error: " + ex.Message; }
        };
        _removeFriendButton.Click += async (_, _) =>
        {
            try
            {
                if (_friendsList.SelectedItem is string line)
                {
                    // Friend rows read "name [Online]" or "name " (see Refresh), so the username
                    // is the text before the first space; "alice [Online]" gives "alice".
                    string username = line.Split(' ')[0];
                    ServerResponse r = await _client.RemoveFriendAsync(username);
                    _statusLabel.Text = r.Message ?? "";
                    if (r.Success) await Refresh();
                }
                else _statusLabel.Text = "Select a friend.";
            }
            catch (Exception ex) { _statusLabel.Text = "Error: " + ex.Message; }
        };
        _acceptButton.Click += async (_, _) =>
        {
            try
            {
                if (_requestsList.SelectedItem is string from)
                {
                    var r = await _client.AcceptFriendAsync(from);
                    _statusLabel.Text = r.Message ?? "";
                    if (r.Success) await Refresh();
                }
                else _statusLabel.Text = "Select a request.";
            }
            catch (Exception ex) { _statusLabel.Text = "Error: " + ex.Message; }
        };
        _declineButton.Click += async (_, _) =>
        {
            try
            {
                if (_requestsList.SelectedItem is string from)
                {
                    var r = await _client.DeclineFriendAsync(from);
                    _statusLabel.Text = r.Message ?? "";
                    if (r.Success) await Refresh();
                }
                else _statusLabel.Text = "Select a request.";
            }
            catch (Exception ex) { _statusLabel.Text = "Error: " + ex.Message; }
        };
        _backButton.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        if (selectionMode)
        {
            _inviteButton = MenuStyleHelper.CreateStyledButton("Invite Selected");
            _inviteButton.Click += (_, _) =>
            {
                // A new list is built on each click; non-string items are skipped and each row is
                // cut to its first space-separated token, as in Remove.
                SelectedFriends = new List<string>();
                foreach (object item in _friendsList.SelectedItems)
                {
                    if (item is string line)
                    {
                        string username = line.Split(' ')[0];
                        SelectedFriends.Add(username);
                    }
                }
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(_inviteButton);
        }

        Controls.Add(_friendsList);
        Controls.Add(_requestsList);
        Controls.Add(_addFriendBox);
        Controls.Add(_addFriendButton);
        Controls.Add(_removeFriendButton);
        Controls.Add(_acceptButton);
        Controls.Add(_declineButton);
        Controls.Add(_backButton);
        Controls.Add(_statusLabel);

        var buttons = selectionMode
            ? new[] { _inviteButton!, _addFriendButton, _removeFriendButton, _acceptButton, _declineButton, _backButton }
            : new[] { _addFriendButton, _removeFriendButton, _acceptButton, _declineButton, _backButton };
        // In selection mode Invite Selected comes first in the navigation order.
        MenuStyleHelper.SetupMenuNavigation(this, buttons, _friendsList, _requestsList);
        MenuStyleHelper.EnableBackgroundAnimation(this);

        Resize += (_, _) => LayoutControls();
        // Layout runs before the first Refresh so the lists already have their bounds when filled;
        // the cursor shown here is hidden again on closing.
        Shown += async (_, _) => { Cursor.Show(); LayoutControls(); await Refresh(); };
        FormClosing += (_, _) => { Cursor.Hide(); };
    }

    /// <summary>
    /// A reply without Success leaves both lists empty, while an exception from the fetch leaves
    /// them untouched and shows the message instead.
    /// </summary>
    private async Task Refresh()
    {
        try
        {
            ServerResponse r = await _client.GetFriendsAsync();
            _friendsList.Items.Clear();
            _requestsList.Items.Clear();
            if (r.Success)
            {
                if (r.Friends != null)
                {
                    for (int i = 0; i < r.Friends.Count; i++)
                    {
                        // FriendsOnline is read as flags parallel to Friends by index; a missing
                        // or shorter list counts the remaining friends as offline.
                        bool online = r.FriendsOnline != null && i < r.FriendsOnline.Count && r.FriendsOnline[i];
                        // Offline names keep a trailing space; the parsers only take the text
                        // before the first space, so this is harmless.
                        _friendsList.Items.Add(r.Friends[i] + " " + (online ? "[Online]" : ""));
                    }
                }
                if (r.IncomingFriendRequests != null)
                    foreach (string req in r.IncomingFriendRequests) _requestsList.Items.Add(req);
            }
        }
        catch (Exception ex) { _statusLabel.Text = "Error: " + ex.Message; }
    }

    /// <summary>
    /// Places controls from the client size with a 40 px margin and two equal list columns. OnPaint
    /// repeats margin, listW, listY and listH, so a change here must be made there too or the
    /// headings and frames drift off the lists.
    /// </summary>
    private void LayoutControls()
    {
        int w = ClientSize.Width;
        int h = ClientSize.Height;
        int margin = 40;

        // At 1920x1080: listW=(1920-120)/2=900, btnH=max(50,90)=90, listY=270, listH=360.
        int listW = (w - margin * 3) / 2;
        int btnH = Math.Max(50, h / 12);
        int listY = h / 4;
        int listH = h / 3;

        _friendsList.SetBounds(margin, listY, listW, listH);
        _requestsList.SetBounds(margin * 2 + listW, listY, listW, listH);

        int addY = listY + listH + 15;
        // Continuing the example, addY=645 and addW=max(130,450)=450, so the text box gets
        // 900-450-10=440 px and the Add button ends at 40+900, flush with the list's right edge.
        int addW = Math.Max(130, listW / 2);
        _addFriendBox.SetBounds(margin, addY, listW - addW - 10, 32);
        _addFriendButton.SetBounds(margin + listW - addW, addY - 2, addW, btnH);
        _removeFriendButton.SetBounds(margin, addY + btnH + 8, addW, btnH);
        int requestsX = margin * 2 + listW;
        _acceptButton.SetBounds(requestsX, addY - 2, addW, btnH);
        _declineButton.SetBounds(requestsX + addW + 10, addY - 2, addW, btnH);

        // The status line sits below the Remove button, which is the second button row under addY.
        _statusLabel.SetBounds(margin, addY + btnH * 2 + 20, w - margin * 2, 24);

        int backW = Math.Max(200, w / 5);

        // Back is centered, at least 200 px wide, with its bottom one margin above the client
        // bottom.
        _backButton.SetBounds(w / 2 - backW / 2, h - margin - btnH, backW, btnH);
    }

    /// <summary>
    /// Paints the shared menu background, a centered title scaled to the width with a 28 px floor,
    /// and the column headings and frames that sit just outside each list's bounds.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        MenuStyleHelper.DrawFormBackground(g, ClientSize.Width, ClientSize.Height);
        int w = ClientSize.Width;
        int h = ClientSize.Height;
        float titleSize = Math.Max(28f, w / 20f);
        using var titleFont = new Font("Impact", titleSize, FontStyle.Bold, GraphicsUnit.Pixel);
        using var titleBrush = new SolidBrush(Color.FromArgb(200, 210, 220));
        string title = "FRIENDS";
        var ts = g.MeasureString(title, titleFont);
        g.DrawString(title, titleFont, titleBrush, (w - ts.Width) / 2, h * 0.08f);
        int margin = 40;
        int listW = (w - margin * 3) / 2;
        int listY = h / 4;
        int listH = h / 3;
        float labelSize = Math.Max(14f, w / 60f);
        using var labelFont = new Font("Impact", labelSize, FontStyle.Bold, GraphicsUnit.Pixel);
        using var labelBrush = new SolidBrush(Color.FromArgb(100, 200, 230));
        g.DrawString("MY FRIENDS", labelFont, labelBrush, margin, listY - 20);
        g.DrawString("FRIEND REQUESTS", labelFont, labelBrush, margin * 2 + listW, listY - 20);
        using var divPen = new Pen(Color.FromArgb(60, 100, 160, 220), 1.5f);
        g.DrawRectangle(divPen, margin - 2, listY - 2, listW + 3, listH + 3);
        g.DrawRectangle(divPen, margin * 2 + listW - 2, listY - 2, listW + 3, listH + 3);
    }
}
