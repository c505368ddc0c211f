/*
 * Shows a borderless, maximised screen where the player picks friends from a multi-select list.
 * The chosen names go back through SelectedFriends with DialogResult OK, or Back cancels. When the
 * form is shown it makes the mouse cursor visible, lays out the controls and fills the list from
 * the NetworkClient's friends request, and it hides the cursor again on closing. Each list entry
 * is a name plus a space and an optional online tag, and the Invite handler recovers names by
 * reading up to the first space. Each step of the flow is logged to NetworkLogger and to the
 * client's debug log.
 */
using Common.Networking;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Common;

public sealed class InviteFriendsForm : Form
{
    private readonly Common.Networking.NetworkClient _client;
    private readonly ListBox _friendsList;
    private readonly Button _inviteButton;
    private readonly Button _backButton;
    private readonly Label _statusLabel;

    /// <summary>
    /// This list is rebuilt on each Invite click, so it holds only the latest selection, and
    /// callers should read it only after the form closes with OK.
    /// </summary>
    public List<string> SelectedFriends { get; private set; } = new();

    public InviteFriendsForm(Common.Networking.NetworkClient client)
    {
        _client = client;
        Text = $"{GameInfo.Title} - Invite Friends";
        FormBorderStyle = FormBorderStyle.None;
        WindowState = FormWindowState.Maximized;
        BackColor = Color.FromArgb(10, 25, 40);
        DoubleBuffered = true;
        StartPosition = FormStartPosition.CenterScreen;

        _friendsList = new ListBox
        {
            BackColor = Color.FromArgb(20, 40, 60),
            ForeColor = Color.White,
            SelectionMode = SelectionMode.MultiSimple
        };

        _statusLabel = new Label
        {
            ForeColor = Color.FromArgb(200, 220, 200),
            BackColor = Color.Transparent,
            Text = "Select friends, then choose Invite & Start.",
            TextAlign = ContentAlignment.MiddleCenter
        };

        _inviteButton = MenuStyleHelper.CreateStyledButton("Invite & Start");
        _backButton = MenuStyleHelper.CreateStyledButton("Back");

        _inviteButton.Click += (_, _) =>
        {
            NetworkLogger.Log($"[FLOW] InviteFriendsForm: Invite clicked, SelectedItems.Count={_friendsList.SelectedItems.Count}, Items.Count={_friendsList.Items.Count}, SelectedIndices=[{string.Join(",", _friendsList.SelectedIndices.Cast<int>())}]");
            _client.SendDebugLog($"InviteFriendsForm: Invite clicked, SelectedItems={_friendsList.SelectedItems.Count}, Items={_friendsList.Items.Count}");
            SelectedFriends = new List<string>();
            // Entries read "alice [Online]" or "alice " (offline), and splitting on spaces then
            // taking the first piece gives "alice" either way. A name that contains a space is cut
            // at that space.
            foreach (object? item in _friendsList.SelectedItems)
            {
                if (item is string text)
                {
                    var parts = text.Split(' ');
                    if (parts.Length > 0)
                        SelectedFriends.Add(parts[0]);
                }
            }

            // With nothing selected the form stays open, shows the message in red and waits for
            // another click.
            if (SelectedFriends.Count == 0)
            {
                _statusLabel.Text = "Please select at least one friend to invite.";
                _statusLabel.ForeColor = Color.FromArgb(255, 150, 150);
                NetworkLogger.Log("[FLOW] InviteFriendsForm: No friends selected, returning");
                _client.SendDebugLog("InviteFriendsForm: No friends selected - RETURNING (appears frozen)");
                return;
            }

            NetworkLogger.Log($"[FLOW] InviteFriendsForm: Inviting {SelectedFriends.Count} friends: {string.Join(", ", SelectedFriends)}");
            _client.SendDebugLog($"InviteFriendsForm: Closing with {SelectedFriends.Count} friends selected");
            DialogResult = DialogResult.OK;
            Close();
        };

        _backButton.Click += (_, _) =>
        {
            DialogResult = DialogResult.Cancel;
            Close();
        };

        Controls.Add(_friendsList);
        Controls.Add(_statusLabel);
        Controls.Add(_inviteButton);
        Controls.Add(_backButton);

        MenuStyleHelper.SetupMenuNavigation(this,
            new[] { _inviteButton, _backButton },
            new[] { _friendsList });

        MenuStyleHelper.EnableBackgroundAnimation(this);

        Resize += (_, _) => LayoutControls();
        // The handler is async, so the form stays responsive while friends load, and layout runs
        // before the request is sent.
        Shown += async (_, _) =>
        {
            Cursor.Show();
            LayoutControls();
            await LoadFriends();
        };
        // This pairs with Cursor.Show in Shown, and FormClosing runs for every way the form
        // closes.
        FormClosing += (_, _) => Cursor.Hide();
    }

    private async Task LoadFriends()
    {
        try
        {
            var response = await _client.GetFriendsAsync();
            // The list is cleared only after the request returns. If the request throws, the catch
            // leaves the list unchanged and shows the exception message.
            _friendsList.Items.Clear();

            if (response.Success && response.Friends != null)
            {
                for (int i = 0; i < response.Friends.Count; i++)
                {
                    // FriendsOnline is treated as parallel to Friends, so if it is missing or
                    // shorter, the friend at that index counts as offline.
                    bool isOnline = response.FriendsOnline != null && i < response.FriendsOnline.Count && response.FriendsOnline[i];
                    _friendsList.Items.Add(response.Friends[i] + " " + (isOnline ? "[Online]" : ""));
                }
            }

            // This message covers both an unsuccessful response and an empty friends list.
            if (_friendsList.Items.Count == 0)
            {
                _statusLabel.Text = "No friends found. Add friends from the Friends menu first.";
            }
        }
        catch (Exception ex)
        {
            _statusLabel.Text = $"Error: {ex.Message}";
        }
    }

    private void LayoutControls()
    {
        int clientWidth = ClientSize.Width;
        int clientHeight = ClientSize.Height;

        int pad = 40;
        // At 1920 by 1080 each button is 384 by 77 and the list is 500 wide. The list width is
        // capped at 500 and otherwise keeps a 40-pixel margin on each side.
        int buttonW = Math.Max(180, clientWidth / 5);
        int buttonH = Math.Max(45, clientHeight / 14);
        int listW = Math.Min(clientWidth - pad * 2, 500);

        // Status label: above the list
        _statusLabel.SetBounds(0, pad + 55, clientWidth, 25);

        // Friends list: fill space above the bottom buttons
        int listY = pad + 90;
        // The list takes the height left below its top at 130 after one button row and two
        // paddings: 1080 - 130 - 77 - 80 = 793.
        int listH = clientHeight - listY - buttonH - pad * 2;
        _friendsList.SetBounds((clientWidth - listW) / 2, listY, listW, listH);

        // Bottom buttons: pinned below friends list with guaranteed margin
        int buttonsY = listY + listH + pad / 2;
        // The two buttons are centred as one group with a 20-pixel gap. At 1920 wide the group is
        // 788 wide starting at x = 566, Back starts at 970, and the row sits at y = 130 + 793 + 20
        // = 943.
        int totalButtonsW = buttonW * 2 + 20;
        int buttonsX = (clientWidth - totalButtonsW) / 2;
        _inviteButton.SetBounds(buttonsX, buttonsY, buttonW, buttonH);
        _backButton.SetBounds(buttonsX + buttonW + 20, buttonsY, buttonW, buttonH);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        MenuStyleHelper.DrawFormBackground(g, ClientSize.Width, ClientSize.Height);

        // The title is centred horizontally at a fixed 40 pixels from the top, in a font at least
        // 28 pixels high that grows with the width.
        float titleSize = Math.Max(28f, ClientSize.Width / 20f);
        using var titleFont = new Font("Impact", titleSize, FontStyle.Bold, GraphicsUnit.Pixel);

        string title = "INVITE FRIENDS";
        var titleSizeF = g.MeasureString(title, titleFont);
        float titleX = (ClientSize.Width - titleSizeF.Width) / 2;
        using var brush = new SolidBrush(Color.FromArgb(200, 210, 220));
        g.DrawString(title, titleFont, brush, titleX, 40);
    }
}
