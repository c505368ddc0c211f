/*
 * Modal editor for a list of item definitions. The constructor copies the caller's items into
 * Items. The list box shows one text row per entry of Items. The Add and Remove buttons change
 * Items and then rebuild the list box from it. Because each rebuild writes Items in order, list
 * box row i stands for Items[i], which removal relies on. OK and Cancel only set the dialog result
 * and close, and Items holds the edits made whichever result is returned.
 */
using System.Drawing;

namespace Common;

/// <summary>
/// Dialog to edit the contents of an ItemBoxSpawner block.
/// Allows adding and removing items.
/// </summary>
public class ItemBoxEditorDialog : Form
{
    /// <summary>
    /// Rows are plain description strings rebuilt from Items, not the item objects themselves.
    /// </summary>
    private readonly ListBox _itemList;
    private readonly Button _addBtn;
    private readonly Button _removeBtn;
    private readonly Button _okBtn;
    private readonly Button _cancelBtn;

    /// <summary>
    /// The constructor replaces this with copies of the caller's items. Add and Remove edit this
    /// list, so the caller's list and its objects stay unchanged.
    /// </summary>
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
        // This must run after Items is filled and the list box is created, or the box starts
        // empty.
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
        // With DialogResult set, a click closes the modal dialog with that result without any
        // handler.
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

        // Enter presses OK and Esc presses Cancel.
        AcceptButton = _okBtn;
        CancelButton = _cancelBtn;
    }

    private void OnAddItem(object? sender, EventArgs e)
    {
        using var addDialog = new AddItemDialog();
        // Nothing changes if the add dialog is cancelled or returns no item, and the using
        // disposes it either way.
        if (addDialog.ShowDialog(this) == DialogResult.OK && addDialog.CreatedItem != null)
        {
            // The item is appended, so after the rebuild it shows as the last row.
            Items.Add(addDialog.CreatedItem);
            UpdateListDisplay();
        }
    }

    private void OnRemoveItem(object? sender, EventArgs e)
    {
        // SelectedIndex is -1 when nothing is selected, and the click then does nothing.
        if (_itemList.SelectedIndex >= 0)
        {
            Items.RemoveAt(_itemList.SelectedIndex);
            // The rebuild clears the selection, so each further removal needs a new pick.
            UpdateListDisplay();
        }
    }

    /// <summary>
    /// Clears and refills every row from Items in order, which keeps row indices aligned with
    /// Items.
    /// </summary>
    private void UpdateListDisplay()
    {
        _itemList.Items.Clear();
        foreach (var item in Items)
        {
            // Subclass arms come before the catch-all, and a plain ItemDefinition falls to the
            // last arm, which prints its Type field. The ammo text adds "+" and the secondary type
            // only when that type is not None, so a stack of 30 with no secondary reads "x30
            // Wt:…".
            string desc = item switch
            {
                Common.Items.WeaponItem w => $"[Weapon] {w.Name} (Dmg:{w.Damage} Dist:{w.Distance} Ammo:{w.AmmoType} Mag:{w.MagazineSize} Wt:{w.Weight})",
                Common.Items.AmmoItem a => $"[Ammo] {a.Name} ({a.AmmoType} x{a.Amount}{(a.SecondaryAmmoType != Common.Items.AmmoType.None ? $"+{a.SecondaryAmmoType}" : "")} Wt:{a.Weight})",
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
    /// Builds a new object of the same subclass and copies the listed properties by hand, so only
    /// those properties carry over. Subclasses get Type from their own constructors, and only the
    /// base-type arm copies Type.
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
