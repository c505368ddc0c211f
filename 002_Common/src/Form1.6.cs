using Common.Bot;
using Common.Rendering;
using Common.Networking;
using Common.Protocol;
using Common.Platform;
using SkiaSharp;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text.Json;
using System.Timers;
using Timer = System.Timers.Timer;

namespace Common;

public partial class Form1 : Form, IBotEnvironment
{
    private enum ScreenMode
    {
        Game,
        WorldMap,
        Congratulations
    }
}

/// <summary>
/// Unified controller icon for viewport setup — both gamepads and keypads are assigned viewports.
/// </summary>
internal class ViewportSetupIcon
{
    public InputDeviceType Type;
    public int DeviceIndex;          // index within Gamepads or Keypads list
    public float X, Y;               // navigation cursor position (0-1)
    /// <summary>
    /// A viewport value of -1 means the icon has no viewport yet.
    /// </summary>
    public int AssignedViewport = -1; // -1 = not assigned
}

/// <summary>
/// Full-screen game mode selection form (Campaign, Short Game, Original Game Levels).
/// </summary>
public class GameModeForm : Form
{
    private readonly Button _campaignButton;
    private readonly Button _shortGameButton;
    private readonly Button _originalLevelsButton;
    private readonly Button _backButton;

    public GameMode SelectedMode { get; private set; }

    public GameModeForm()
    {
        Text = $"{GameInfo.Title} - Game Mode";
        FormBorderStyle = FormBorderStyle.None;
        WindowState = FormWindowState.Maximized;
        BackColor = Color.FromArgb(10, 25, 40);
        DoubleBuffered = true;
        StartPosition = FormStartPosition.CenterScreen;

        _campaignButton = MenuStyleHelper.CreateStyledButton("Campaign");
        _shortGameButton = MenuStyleHelper.CreateStyledButton("Short Game");
        _originalLevelsButton = MenuStyleHelper.CreateStyledButton("Original Game Levels");
        _backButton = MenuStyleHelper.CreateStyledButton("Back");

        _campaignButton.Click += (_, _) =>
        {
            // This re-checks the unlock, so the handler never picks Campaign while the campaign is
            // locked, even if the click comes from keyboard or controller navigation.
            if (!Common.Platform.PurchaseManager.IsCampaignUnlocked())
                return;
            SelectedMode = GameMode.Campaign;
            DialogResult = DialogResult.OK;
            Close();
        };
        // The unlock state is read once when the form is built. Unlocking while the form is open
        // does not enable the button.
        if (!Common.Platform.PurchaseManager.IsCampaignUnlocked())
        {
            _campaignButton.Enabled = false;
            _campaignButton.Text = "Campaign  🔒";
            _campaignButton.ForeColor = Color.FromArgb(100, 120, 130);
            _campaignButton.Cursor = Cursors.Default;
        }
        _shortGameButton.Click += (_, _) => { SelectedMode = GameMode.ShortGame; DialogResult = DialogResult.OK; Close(); };
        _originalLevelsButton.Click += (_, _) => { SelectedMode = GameMode.OriginalGameLevels; DialogResult = DialogResult.OK; Close(); };
        _backButton.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };

        Controls.Add(_campaignButton);
        Controls.Add(_shortGameButton);
        // The Original Levels button is added only when GameInfo.HasOriginalLevels is set. The
        // navigation list and LayoutButtons test the same flag, and they must stay in step with
        // this one.
        if (GameInfo.HasOriginalLevels)
            Controls.Add(_originalLevelsButton);
        Controls.Add(_backButton);

        Resize += (_, _) => LayoutButtons();

        var navButtons = new List<Button> { _campaignButton, _shortGameButton };
        if (GameInfo.HasOriginalLevels)
            navButtons.Add(_originalLevelsButton);
        navButtons.Add(_backButton);
        MenuStyleHelper.SetupMenuNavigation(this, navButtons.ToArray());
        MenuStyleHelper.EnableBackgroundAnimation(this);
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        LayoutButtons();
    }

    private void LayoutButtons()
    {
        int clientW = ClientSize.Width;
        int clientH = ClientSize.Height;

        int buttonW = Math.Max(220, clientW / 4);
        int buttonH = Math.Max(50, clientH / 12);
        int buttonSpacing = buttonH / 2;

        // There are always two fixed buttons plus Back, plus one for Original Levels. Example: a
        // 1080 px client height gives buttonH 90 and spacing 45, so four buttons take 4*135-45 =
        // 495 px, starting at y 292.
        int totalButtons = 2 + (GameInfo.HasOriginalLevels ? 1 : 0) + 1;
        int totalHeight = totalButtons * (buttonH + buttonSpacing) - buttonSpacing;
        int currentY = (clientH - totalHeight) / 2;
        int centerX = (clientW - buttonW) / 2;

        int buttonIdx = 0;
        _campaignButton.SetBounds(centerX, currentY + buttonIdx * (buttonH + buttonSpacing), buttonW, buttonH); buttonIdx++;
        _shortGameButton.SetBounds(centerX, currentY + buttonIdx * (buttonH + buttonSpacing), buttonW, buttonH); buttonIdx++;
        if (GameInfo.HasOriginalLevels)
        {
            _originalLevelsButton.SetBounds(centerX, currentY + buttonIdx * (buttonH + buttonSpacing), buttonW, buttonH); buttonIdx++;
        }
        _backButton.SetBounds(centerX, currentY + buttonIdx * (buttonH + buttonSpacing), buttonW, buttonH);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        int clientWidth = ClientSize.Width, clientHeight = ClientSize.Height;
        MenuStyleHelper.DrawFormBackground(g, clientWidth, clientHeight);

        float titleSize = Math.Max(28f, clientWidth / 20f);
        using var titleFont = new Font("Impact", titleSize, FontStyle.Bold, GraphicsUnit.Pixel);
        string title = "SELECT GAME MODE";
        var titleSize2 = g.MeasureString(title, titleFont);
        float titleX = (clientWidth - titleSize2.Width) / 2, titleY = clientHeight * 0.12f;
        using var shadowBrush = new SolidBrush(Color.FromArgb(100, 0, 0, 0));
        g.DrawString(title, titleFont, shadowBrush, titleX + 3, titleY + 3);
        using var textBrush = new SolidBrush(Color.FromArgb(200, 210, 220));
        g.DrawString(title, titleFont, textBrush, titleX, titleY);
        // The store hint appears only while the campaign is locked and a store is available, so a
        // player is never told to visit a store that is not there.
        if (!Common.Platform.PurchaseManager.IsCampaignUnlocked() && Common.Platform.PurchaseManager.IsStoreAvailable)
        {
            float hintSize = Math.Max(12f, clientWidth / 60f);
            using var hintFont = new Font("Segoe UI", hintSize, FontStyle.Italic, GraphicsUnit.Pixel);
            using var hintBrush = new SolidBrush(Color.FromArgb(180, 255, 200, 60));
            string hint = "Visit the Store from the main menu to unlock the Campaign";
            var hintTextSize = g.MeasureString(hint, hintFont);
            float hintX = (clientWidth - hintTextSize.Width) / 2;
            float hintY = clientHeight * 0.88f;
            g.DrawString(hint, hintFont, hintBrush, hintX, hintY);
        }
    }
}

public sealed class InviteFriendsForm : Form
{
    private readonly Common.Networking.NetworkClient _client;
    private readonly ListBox _friendsList;
    private readonly Button _inviteButton;
    private readonly Button _backButton;
    private readonly Label _statusLabel;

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
            // Each entry reads "name [Online]" or "name ", so the first space-separated token is
            // the friend name. This assumes friend names contain no spaces.
            foreach (object? item in _friendsList.SelectedItems)
            {
                if (item is string text)
                {
                    var parts = text.Split(' ');
                    if (parts.Length > 0)
                        SelectedFriends.Add(parts[0]);
                }
            }

            // With nothing selected the form stays open and shows an error; it closes with OK only
            // when at least one friend is selected.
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
        // The friend list loads after the form is shown, so the window shows before the network
        // call ends. The cursor is shown here and hidden again on closing.
        Shown += async (_, _) =>
        {
            Cursor.Show();
            LayoutControls();
            await LoadFriends();
        };
        FormClosing += (_, _) => Cursor.Hide();
    }

    private async Task LoadFriends()
    {
        try
        {
            var response = await _client.GetFriendsAsync();
            // The list is cleared only after the request returns. When the call throws, the old
            // entries stay and the status shows the error.
            _friendsList.Items.Clear();

            if (response.Success && response.Friends != null)
            {
                for (int i = 0; i < response.Friends.Count; i++)
                {
                    // The online flags are matched to names by index. A missing or shorter
                    // FriendsOnline list counts those friends as offline.
                    bool isOnline = response.FriendsOnline != null && i < response.FriendsOnline.Count && response.FriendsOnline[i];
                    _friendsList.Items.Add(response.Friends[i] + " " + (isOnline ? "[Online]" : ""));
                }
            }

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
        int buttonW = Math.Max(180, clientWidth / 5);
        int buttonH = Math.Max(45, clientHeight / 14);
        int listW = Math.Min(clientWidth - pad * 2, 500);

        // Status label: above the list
        _statusLabel.SetBounds(0, pad + 55, clientWidth, 25);

        // Friends list: fill space above the bottom buttons
        int listY = pad + 90;
        // The list takes all the height left between its top and the buttons. On a very short
        // window listH can go below zero.
        int listH = clientHeight - listY - buttonH - pad * 2;
        _friendsList.SetBounds((clientWidth - listW) / 2, listY, listW, listH);

        // Bottom buttons: pinned below friends list with guaranteed margin
        int buttonsY = listY + listH + pad / 2;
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

        float titleSize = Math.Max(28f, ClientSize.Width / 20f);
        using var titleFont = new Font("Impact", titleSize, FontStyle.Bold, GraphicsUnit.Pixel);

        string title = "INVITE FRIENDS";
        var titleSizeF = g.MeasureString(title, titleFont);
        float titleX = (ClientSize.Width - titleSizeF.Width) / 2;
        using var brush = new SolidBrush(Color.FromArgb(200, 210, 220));
        g.DrawString(title, titleFont, brush, titleX, 40);
    }
}

/// <summary>
/// Dialog to edit the contents of an ItemBoxSpawner block.
/// Allows adding and removing items.
/// </summary>
public class ItemBoxEditorDialog : Form
{
    private readonly ListBox _itemList;
    private readonly Button _addBtn;
    private readonly Button _removeBtn;
    private readonly Button _okBtn;
    private readonly Button _cancelBtn;

    public List<Common.Items.ItemDefinition> Items { get; private set; } = new();

    public ItemBoxEditorDialog(List<Common.Items.ItemDefinition> existingItems)
    {
        Text = "Edit Item Box Contents";
        Size = new Size(500, 400);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(30, 30, 30);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;

        // Clone existing items
        this.Items = existingItems.Select(CloneItem).ToList();

        // Item list
        _itemList = new ListBox
        {
            Location = new Point(12, 12),
            Size = new Size(360, 300),
            BackColor = Color.FromArgb(45, 45, 48),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9, FontStyle.Regular)
        };
        UpdateListDisplay();
        Controls.Add(_itemList);

        // Add button
        _addBtn = new Button
        {
            Text = "Add Item...",
            Location = new Point(380, 12),
            Size = new Size(90, 30),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(50, 80, 50),
            ForeColor = Color.White
        };
        _addBtn.Click += OnAddItem;
        Controls.Add(_addBtn);

        // Remove button
        _removeBtn = new Button
        {
            Text = "Remove",
            Location = new Point(380, 48),
            Size = new Size(90, 30),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(80, 50, 50),
            ForeColor = Color.White
        };
        _removeBtn.Click += OnRemoveItem;
        Controls.Add(_removeBtn);

        // OK button
        _okBtn = new Button
        {
            Text = "OK",
            DialogResult = DialogResult.OK,
            Location = new Point(300, 325),
            Size = new Size(80, 30),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(60, 60, 65),
            ForeColor = Color.White
        };
        Controls.Add(_okBtn);

        // Cancel button
        _cancelBtn = new Button
        {
            Text = "Cancel",
            DialogResult = DialogResult.Cancel,
            Location = new Point(390, 325),
            Size = new Size(80, 30),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(60, 60, 65),
            ForeColor = Color.White
        };
        Controls.Add(_cancelBtn);

        AcceptButton = _okBtn;
        CancelButton = _cancelBtn;
    }

    private void OnAddItem(object? sender, EventArgs e)
    {
        using var addDialog = new AddItemDialog();
        if (addDialog.ShowDialog(this) == DialogResult.OK && addDialog.CreatedItem != null)
        {
            Items.Add(addDialog.CreatedItem);
            UpdateListDisplay();
        }
    }

    private void OnRemoveItem(object? sender, EventArgs e)
    {
        if (_itemList.SelectedIndex >= 0)
        {
            // The list box rows are rebuilt from Items in the same order, so the selected index is
            // also the index into Items.
            Items.RemoveAt(_itemList.SelectedIndex);
            UpdateListDisplay();
        }
    }

    private void UpdateListDisplay()
    {
        _itemList.Items.Clear();
        foreach (var item in Items)
        {
            string desc = item switch
            {
                Common.Items.WeaponItem w => $"[Weapon] {w.Name} (Dmg:{w.Damage} Dist:{w.Distance} Ammo:{w.AmmoType} Mag:{w.MagazineSize} Wt:{w.Weight})",
                Common.Items.AmmoItem a => $"[Ammo] {a.Name} ({a.AmmoType} x{a.Amount}{(a.SecondaryAmmoType != 0 ? $"+{a.SecondaryAmmoType}" : "")} Wt:{a.Weight})",
                Common.Items.GadgetItem g => $"[Gadget] {g.Name} (Effect:{g.Effect} Wt:{g.Weight})",
                Common.Items.HealingItem h => $"[Healing] {h.Name} (Heal:{h.HealAmount} Wt:{h.Weight})",
                Common.Items.AccessCardItem ac => $"[AccessCard] {ac.Name} (Level:{ac.AccessLevel} Wt:{ac.Weight})",
                Common.Items.ArtifactItem art => $"[Artifact] {art.Name} (Wt:{art.Weight})",
                Common.Items.EquipmentItem eq => $"[Equipment] {eq.Name} (Slot:{eq.Slot} Wt:{eq.Weight})",
                _ => $"[{item.Type}] {item.Name} (Wt:{item.Weight})"
            };
            _itemList.Items.Add(desc);
        }
    }

    /// <summary>
    /// Each known subtype copies its own fields. Anything else becomes a plain ItemDefinition that
    /// keeps only Name, Type, Weight and Sprite, so fields on other subclasses are lost.
    /// </summary>
    private static Common.Items.ItemDefinition CloneItem(Common.Items.ItemDefinition src)
    {
        return src switch
        {
            Common.Items.WeaponItem w => new Common.Items.WeaponItem { Id = w.Id, Name = w.Name, Weight = w.Weight, Sprite = w.Sprite, Damage = w.Damage, Distance = w.Distance, DistanceReduction = w.DistanceReduction, AmmoType = w.AmmoType, MagazineSize = w.MagazineSize },
            Common.Items.AmmoItem a => new Common.Items.AmmoItem { Id = a.Id, Name = a.Name, Weight = a.Weight, Sprite = a.Sprite, AmmoType = a.AmmoType, Amount = a.Amount, SecondaryAmmoType = a.SecondaryAmmoType },
            Common.Items.GadgetItem g => new Common.Items.GadgetItem { Id = g.Id, Name = g.Name, Weight = g.Weight, Sprite = g.Sprite, Effect = g.Effect, Duration = g.Duration },
            Common.Items.HealingItem h => new Common.Items.HealingItem { Id = h.Id, Name = h.Name, Weight = h.Weight, Sprite = h.Sprite, HealAmount = h.HealAmount, HealingSubType = h.HealingSubType },
            Common.Items.AccessCardItem ac => new Common.Items.AccessCardItem { Id = ac.Id, Name = ac.Name, Weight = ac.Weight, Sprite = ac.Sprite, AccessLevel = ac.AccessLevel },
            Common.Items.ArtifactItem art => new Common.Items.ArtifactItem { Id = art.Id, Name = art.Name, Weight = art.Weight, Sprite = art.Sprite, Description = art.Description },
            Common.Items.EquipmentItem eq => new Common.Items.EquipmentItem { Id = eq.Id, Name = eq.Name, Weight = eq.Weight, Sprite = eq.Sprite, Slot = eq.Slot, Description = eq.Description },
            _ => new Common.Items.ItemDefinition { Id = src.Id, Name = src.Name, Type = src.Type, Weight = src.Weight, Sprite = src.Sprite }
        };
    }
}
