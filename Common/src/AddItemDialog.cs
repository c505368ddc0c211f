/*
 * Builds a fixed-size modal form that collects the fields of a new inventory item and turns them
 * into one ItemDefinition subtype. Name, weight and sprite boxes are shared by every type. Each
 * type gets its own panel, and all panels sit at the same position. The type combo's index decides
 * which panel is visible and which subtype OnOk builds, so the combo's item order, UpdatePanels
 * and the switch in OnOk must stay in the same order. The caller shows the dialog and, on an OK
 * result, reads CreatedItem.
 */
using System.Windows.Forms;
using System.Drawing;
using Common.Items;

namespace Common;

public class AddItemDialog : Form
{
    /// <summary>
    /// Its index drives both panel visibility and the subtype created in OnOk: 0 is Weapon through
    /// 6 is Equipment, in the order the items are added below.
    /// </summary>
    private readonly ComboBox _typeCombo;
    private readonly TextBox _nameBox;
    private readonly TextBox _weightBox;
    private readonly TextBox _spriteBox;
    private readonly Panel _weaponPanel;
    private readonly TextBox _damageBox;
    private readonly TextBox _distanceBox;
    private readonly TextBox _distReductionBox;
    private readonly Panel _gadgetPanel;
    private readonly TextBox _effectBox;
    private readonly TextBox _durationBox;
    private readonly Panel _healPanel;
    private readonly TextBox _healAmountBox;
    private readonly Panel _ammoPanel;
    private readonly ComboBox _ammoTypeCombo;
    private readonly TextBox _ammoAmountBox;
    private readonly Panel _artifactPanel;
    private readonly TextBox _artifactDescBox;
    private readonly Panel _accessCardPanel;
    private readonly ComboBox _accessLevelCombo;
    private readonly Panel _equipmentPanel;
    private readonly ComboBox _equipmentSlotCombo;
    private readonly TextBox _equipmentDescBox;

    /// <summary>
    /// Assigned only in OnOk, which runs before the Add button closes the dialog. It stays null
    /// after Cancel or Escape, and the switch's default arm also yields null.
    /// </summary>
    public ItemDefinition? CreatedItem { get; private set; }

    public AddItemDialog()
    {
        Text = "Add Item";
        Size = new Size(360, 380);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.FromArgb(30, 30, 30);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;

        // Running top coordinate for the shared rows, advanced 30 pixels per row. Every type panel
        // is placed at the value reached after the Sprite row, so the panels overlap and only
        // visibility tells them apart.
        int y = 12;
        AddLabel("Type:", 12, y);
        _typeCombo = new ComboBox
        {
            Location = new Point(110, y),
            Size = new Size(220, 24),
            DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = Color.FromArgb(45, 45, 48),
            ForeColor = Color.White
        };
        _typeCombo.Items.AddRange(new object[] { "Weapon", "Gadget", "Healing", "Ammo", "Artifact", "AccessCard", "Equipment" });
        // This is set before the SelectedIndexChanged handler is attached, so UpdatePanels does
        // not run here. Initial visibility comes from the panels themselves instead: only the
        // weapon panel keeps the default Visible of true, matching index 0.
        _typeCombo.SelectedIndex = 0;
        _typeCombo.SelectedIndexChanged += (_, _) => UpdatePanels();
        Controls.Add(_typeCombo);
        y += 30;

        AddLabel("Name:", 12, y);
        _nameBox = AddTextBox(110, y);
        y += 30;

        AddLabel("Weight:", 12, y);
        _weightBox = AddTextBox(110, y);
        _weightBox.Text = "5";
        y += 30;

        AddLabel("Sprite:", 12, y);
        _spriteBox = AddTextBox(110, y);
        _spriteBox.Text = "asentry.png";
        y += 30;

        // At 100 pixels, this is the tallest type panel, which is why y advances by 100 once all
        // panels exist. Child coordinates such as wy are measured from the panel's corner, not the
        // form's.
        _weaponPanel = new Panel { Location = new Point(0, y), Size = new Size(350, 100), BackColor = Color.Transparent };
        int wy = 0;
        AddLabelTo(_weaponPanel, "Damage:", 12, wy);
        _damageBox = AddTextBoxTo(_weaponPanel, 110, wy);
        _damageBox.Text = "25";
        wy += 30;
        AddLabelTo(_weaponPanel, "Distance:", 12, wy);
        _distanceBox = AddTextBoxTo(_weaponPanel, 110, wy);
        _distanceBox.Text = "300";
        wy += 30;
        AddLabelTo(_weaponPanel, "Dist. Reduction:", 12, wy);
        _distReductionBox = AddTextBoxTo(_weaponPanel, 110, wy);
        _distReductionBox.Text = "0.5";
        Controls.Add(_weaponPanel);

        // Every panel after the weapon one starts hidden and is shown only by UpdatePanels.
        _gadgetPanel = new Panel { Location = new Point(0, y), Size = new Size(350, 70), BackColor = Color.Transparent, Visible = false };
        int gy = 0;
        AddLabelTo(_gadgetPanel, "Effect:", 12, gy);
        _effectBox = AddTextBoxTo(_gadgetPanel, 110, gy);
        gy += 30;
        AddLabelTo(_gadgetPanel, "Duration:", 12, gy);
        _durationBox = AddTextBoxTo(_gadgetPanel, 110, gy);
        _durationBox.Text = "10";
        Controls.Add(_gadgetPanel);

        _healPanel = new Panel { Location = new Point(0, y), Size = new Size(350, 40), BackColor = Color.Transparent, Visible = false };
        AddLabelTo(_healPanel, "Heal Amount:", 12, 0);
        _healAmountBox = AddTextBoxTo(_healPanel, 110, 0);
        _healAmountBox.Text = "30";
        Controls.Add(_healPanel);

        _ammoPanel = new Panel { Location = new Point(0, y), Size = new Size(350, 70), BackColor = Color.Transparent, Visible = false };
        int ay = 0;
        AddLabelTo(_ammoPanel, "Ammo Type:", 12, ay);
        _ammoTypeCombo = new ComboBox
        {
            Location = new Point(110, ay),
            Size = new Size(220, 24),
            DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = Color.FromArgb(45, 45, 48),
            ForeColor = Color.White
        };
        // OnOk parses the selected string by name into AmmoType, so each entry has to match an
        // enum member's name; if it doesn't, the item gets Cal9mm.
        _ammoTypeCombo.Items.AddRange(new object[] { "Cal44", "Cal9mm", "Bore", "Cells", "Flame", "Mine", "Rocket", "Sentry" });
        _ammoTypeCombo.SelectedIndex = 0;
        _ammoPanel.Controls.Add(_ammoTypeCombo);
        ay += 30;
        AddLabelTo(_ammoPanel, "Amount:", 12, ay);
        _ammoAmountBox = AddTextBoxTo(_ammoPanel, 110, ay);
        _ammoAmountBox.Text = "20";
        Controls.Add(_ammoPanel);

        _artifactPanel = new Panel { Location = new Point(0, y), Size = new Size(350, 40), BackColor = Color.Transparent, Visible = false };
        AddLabelTo(_artifactPanel, "Description:", 12, 0);
        _artifactDescBox = AddTextBoxTo(_artifactPanel, 110, 0);
        _artifactDescBox.Text = "";
        Controls.Add(_artifactPanel);

        _accessCardPanel = new Panel { Location = new Point(0, y), Size = new Size(350, 40), BackColor = Color.Transparent, Visible = false };
        AddLabelTo(_accessCardPanel, "Access Level:", 12, 0);
        _accessLevelCombo = new ComboBox
        {
            Location = new Point(110, 0),
            Size = new Size(220, 24),
            DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = Color.FromArgb(45, 45, 48),
            ForeColor = Color.White
        };
        // Parsed by name into AccessCardLevel in OnOk; an entry that matches no member gives
        // Civilian.
        _accessLevelCombo.Items.AddRange(new object[] { "Civilian", "Employee", "Officers", "Master" });
        _accessLevelCombo.SelectedIndex = 0;
        _accessCardPanel.Controls.Add(_accessLevelCombo);
        Controls.Add(_accessCardPanel);

        _equipmentPanel = new Panel { Location = new Point(0, y), Size = new Size(350, 70), BackColor = Color.Transparent, Visible = false };
        AddLabelTo(_equipmentPanel, "Slot:", 12, 0);
        _equipmentSlotCombo = new ComboBox
        {
            Location = new Point(110, 0),
            Size = new Size(220, 24),
            DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = Color.FromArgb(45, 45, 48),
            ForeColor = Color.White
        };
        // Parsed by name into EquipmentSlot in OnOk; an entry that matches no member gives Boots.
        _equipmentSlotCombo.Items.AddRange(new object[] { "Boots", "Helmet", "Vest" });
        _equipmentSlotCombo.SelectedIndex = 0;
        _equipmentPanel.Controls.Add(_equipmentSlotCombo);
        AddLabelTo(_equipmentPanel, "Description:", 12, 30);
        _equipmentDescBox = AddTextBoxTo(_equipmentPanel, 110, 30);
        _equipmentDescBox.Text = "";
        Controls.Add(_equipmentPanel);

        // Skips past the tallest panel so the buttons sit below whichever panel is showing.
        y += 100;

        // Because DialogResult is OK, a click closes the modal dialog with OK after its Click
        // handler, OnOk, has run. CreatedItem is therefore already set when ShowDialog returns.
        var okBtn = new Button
        {
            Text = "Add",
            DialogResult = DialogResult.OK,
            Location = new Point(170, y + 10),
            Size = new Size(80, 30),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(60, 60, 65),
            ForeColor = Color.White
        };
        okBtn.Click += OnOk;
        Controls.Add(okBtn);

        var cancelBtn = new Button
        {
            Text = "Cancel",
            DialogResult = DialogResult.Cancel,
            Location = new Point(260, y + 10),
            Size = new Size(80, 30),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(60, 60, 65),
            ForeColor = Color.White
        };
        Controls.Add(cancelBtn);

        // Enter clicks the Add button, so OnOk runs just as for a mouse click. Escape closes with
        // Cancel and leaves CreatedItem untouched.
        AcceptButton = okBtn;
        CancelButton = cancelBtn;
    }

    /// <summary>
    /// Exactly one panel ends up visible, since each line compares SelectedIndex with a different
    /// constant. Adding a type needs a combo entry, a panel, a line here and a switch arm, all at
    /// the same index.
    /// </summary>
    private void UpdatePanels()
    {
        _weaponPanel.Visible = _typeCombo.SelectedIndex == 0;
        _gadgetPanel.Visible = _typeCombo.SelectedIndex == 1;
        _healPanel.Visible = _typeCombo.SelectedIndex == 2;
        _ammoPanel.Visible = _typeCombo.SelectedIndex == 3;
        _artifactPanel.Visible = _typeCombo.SelectedIndex == 4;
        _accessCardPanel.Visible = _typeCombo.SelectedIndex == 5;
        _equipmentPanel.Visible = _typeCombo.SelectedIndex == 6;
    }

    /// <summary>
    /// Reads the shared fields once, then reads only the panel belonging to the selected index.
    /// Values typed into hidden panels are ignored.
    /// </summary>
    private void OnOk(object? sender, EventArgs e)
    {
        // The TryParse result is not checked. On unparsable text the out value is 0, so a weight
        // typed as "abc" produces 0.
        double.TryParse(_weightBox.Text, out double weight);
        string name = _nameBox.Text;
        string sprite = _spriteBox.Text;

        // Numeric fields fall back to 0 when parsing fails, and combo-based enums fall back to a
        // fixed member. Name, sprite and the text fields are used as typed, empty strings
        // included.
        CreatedItem = _typeCombo.SelectedIndex switch
        {
            0 => new WeaponItem
            {
                Name = name, Weight = weight, Sprite = sprite,
                Damage = double.TryParse(_damageBox.Text, out double dmg) ? dmg : 0,
                Distance = double.TryParse(_distanceBox.Text, out double dist) ? dist : 0,
                DistanceReduction = double.TryParse(_distReductionBox.Text, out double dr) ? dr : 0
            },
            1 => new GadgetItem
            {
                Name = name, Weight = weight, Sprite = sprite,
                Effect = _effectBox.Text,
                Duration = double.TryParse(_durationBox.Text, out double d) ? d : 0
            },
            2 => new HealingItem
            {
                Name = name, Weight = weight, Sprite = sprite,
                HealAmount = int.TryParse(_healAmountBox.Text, out int h) ? h : 0
            },
            3 => new AmmoItem
            {
                Name = name, Weight = weight, Sprite = sprite,
                AmmoType = Enum.TryParse<AmmoType>(_ammoTypeCombo.SelectedItem?.ToString(), out var at) ? at : AmmoType.Cal9mm,
                Amount = int.TryParse(_ammoAmountBox.Text, out int a) ? a : 0
            },
            4 => new ArtifactItem
            {
                Name = name, Weight = weight, Sprite = sprite,
                Description = _artifactDescBox.Text
            },
            5 => new AccessCardItem
            {
                Name = name, Weight = weight, Sprite = sprite,
                AccessLevel = Enum.TryParse<AccessCardLevel>(_accessLevelCombo.SelectedItem?.ToString(), out var al) ? al : AccessCardLevel.Civilian
            },
            6 => new EquipmentItem
            {
                Name = name, Weight = weight, Sprite = sprite,
                Slot = Enum.TryParse<EquipmentSlot>(_equipmentSlotCombo.SelectedItem?.ToString(), out var slot) ? slot : EquipmentSlot.Boots,
                Description = _equipmentDescBox.Text
            },
            _ => null
        };
    }

    /// <summary>
    /// Places the label on the form itself, 3 pixels lower than a box created at the same y. Each
    /// label gets its own Font instance.
    /// </summary>
    private void AddLabel(string text, int x, int y)
    {
        Controls.Add(new Label
        {
            Text = text,
            Location = new Point(x, y + 3),
            AutoSize = true,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9, FontStyle.Regular)
        });
    }

    /// <summary>
    /// Panel version of AddLabel: x and y are relative to the panel's top-left corner. It is static
    /// because it reads no form state.
    /// </summary>
    private static void AddLabelTo(Panel panel, string text, int x, int y)
    {
        panel.Controls.Add(new Label
        {
            Text = text,
            Location = new Point(x, y + 3),
            AutoSize = true,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 9, FontStyle.Regular)
        });
    }

    /// <summary>
    /// Creates a 220 by 24 dark text box on the form and returns it, so the constructor can store
    /// it in a field and set a default.
    /// </summary>
    private TextBox AddTextBox(int x, int y)
    {
        var tb = new TextBox
        {
            Location = new Point(x, y),
            Size = new Size(220, 24),
            BackColor = Color.FromArgb(45, 45, 48),
            ForeColor = Color.White
        };
        Controls.Add(tb);
        return tb;
    }

    /// <summary>
    /// Panel version of AddTextBox, using coordinates relative to the panel.
    /// </summary>
    private static TextBox AddTextBoxTo(Panel panel, int x, int y)
    {
        var tb = new TextBox
        {
            Location = new Point(x, y),
            Size = new Size(220, 24),
            BackColor = Color.FromArgb(45, 45, 48),
            ForeColor = Color.White
        };
        panel.Controls.Add(tb);
        return tb;
    }
}
