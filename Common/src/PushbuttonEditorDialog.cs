/*
 * Modal editor for a pushbutton's action and the floor, X and Y of the target that action uses.
 * PushbuttonEditorData carries the values in and out. The dialog copies the caller's object into
 * Data and builds five same-sized panels of three numeric inputs, all at the same position,
 * showing only the panel that matches the combo selection. OK copies the combo and every input
 * back into Data before the dialog returns, while Cancel leaves Data as the untouched copy. The
 * caller reads Data after ShowDialog.
 */
namespace Common;

using System.Windows.Forms;
using System.Drawing;

/// <summary>
/// A plain value holder: ActionType is compared against the combo item strings, and each action has
/// its own floor, X and Y triple. The dialog shows the -1 defaults as 0, because its inputs start
/// at 0.
/// </summary>
public class PushbuttonEditorData
{
    public string  ActionType        { get; set; } = "Nothing";
    public int     TargetDoorFloor   { get; set; } = -1;
    public int     TargetDoorX       { get; set; } = -1;
    public int     TargetDoorY       { get; set; } = -1;
    public int     TargetLiftFloor   { get; set; } = -1;
    public int     TargetLiftX       { get; set; } = -1;
    public int     TargetLiftY       { get; set; } = -1;
    public int     TargetBlockFloor  { get; set; } = -1;
    public int     TargetBlockX      { get; set; } = -1;
    public int     TargetBlockY      { get; set; } = -1;
    public int     TargetUnlockDoorFloor { get; set; } = -1;
    public int     TargetUnlockDoorX     { get; set; } = -1;
    public int     TargetUnlockDoorY     { get; set; } = -1;
    public int     TargetForceFieldFloor { get; set; } = -1;
    public int     TargetForceFieldX     { get; set; } = -1;
    public int     TargetForceFieldY     { get; set; } = -1;
}

public class PushbuttonEditorDialog : Form
{
    /// <summary>
    /// A separate copy of the constructor argument, so edits never reach the caller's object; after
    /// OK it holds the values read back from the controls.
    /// </summary>
    public PushbuttonEditorData Data { get; private set; }

    /// <summary>
    /// Its items are the only action strings the dialog produces, and UpdatePanelVisibility
    /// compares against the same literals, so a new action has to be added in both places.
    /// </summary>
    private ComboBox      _actionCombo;
    private NumericUpDown _doorFloorInput, _doorXInput, _doorYInput;
    /// <summary>
    /// All five panels share the bounds 12, 50, 300 by 110, so only one may be visible at a time;
    /// "Nothing" shows none of them.
    /// </summary>
    private Panel         _doorPanel;
    private NumericUpDown _liftFloorInput, _liftXInput, _liftYInput;
    private Panel         _liftPanel;
    private NumericUpDown _blockFloorInput, _blockXInput, _blockYInput;
    private Panel         _blockPanel;
    private NumericUpDown _unlockDoorFloorInput, _unlockDoorXInput, _unlockDoorYInput;
    private Panel         _unlockDoorPanel;
    private NumericUpDown _forceFieldFloorInput, _forceFieldXInput, _forceFieldYInput;
    private Panel         _forceFieldPanel;

    public PushbuttonEditorDialog(PushbuttonEditorData existing)
    {
        // Copying field by field instead of keeping the reference means Cancel, Escape or the
        // close box return without changing the object the caller passed in.
        Data = new PushbuttonEditorData
        {
            ActionType      = existing.ActionType,
            TargetDoorFloor = existing.TargetDoorFloor,
            TargetDoorX     = existing.TargetDoorX,
            TargetDoorY     = existing.TargetDoorY,
            TargetLiftFloor = existing.TargetLiftFloor,
            TargetLiftX     = existing.TargetLiftX,
            TargetLiftY     = existing.TargetLiftY,
            TargetBlockFloor = existing.TargetBlockFloor,
            TargetBlockX     = existing.TargetBlockX,
            TargetBlockY     = existing.TargetBlockY,
            TargetUnlockDoorFloor = existing.TargetUnlockDoorFloor,
            TargetUnlockDoorX     = existing.TargetUnlockDoorX,
            TargetUnlockDoorY     = existing.TargetUnlockDoorY,
            TargetForceFieldFloor = existing.TargetForceFieldFloor,
            TargetForceFieldX     = existing.TargetForceFieldX,
            TargetForceFieldY     = existing.TargetForceFieldY,
        };

        this.Text            = "Pushbutton Configuration";
        this.Size            = new Size(340, 260);
        this.StartPosition   = FormStartPosition.CenterParent;
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox     = false;
        this.MinimizeBox     = false;

        var actionLabel = new Label { Text = "Action:", Left = 12, Top = 16, Width = 60 };
        _actionCombo = new ComboBox
        {
            Left          = 80,
            Top           = 14,
            Width         = 230,
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        _actionCombo.Items.AddRange(new object[] { "Nothing", "OpenDoor", "ActivateLift", "BlockOff", "UnlockDoor", "RemoveForceField" });
        // An ActionType that is not among the items falls back to "Nothing" instead of leaving the
        // combo with no selection. The selection is set before the handler is attached because the
        // panel fields are still null here, so UpdatePanelVisibility would dereference null.
        _actionCombo.SelectedItem = _actionCombo.Items.Contains(Data.ActionType) ? Data.ActionType : "Nothing";
        _actionCombo.SelectedIndexChanged += (_, _) => UpdatePanelVisibility();

        // Door panel
        _doorPanel = new Panel { Left = 12, Top = 50, Width = 300, Height = 110 };
        var doorFloorLabel = new Label { Text = "Door Floor:", Left = 0, Top = 8, Width = 80 };
        _doorFloorInput = new NumericUpDown { Left = 90, Top = 6, Width = 80, Minimum = 0, Maximum = 99 };
        // Math.Max lifts the -1 default to 0, since NumericUpDown rejects a Value below its
        // Minimum. Floors accept 0 to 99 and coordinates 0 to 999.
        _doorFloorInput.Value = Math.Max(0, Data.TargetDoorFloor);
        var doorXLabel = new Label { Text = "Door X:", Left = 0, Top = 40, Width = 80 };
        _doorXInput = new NumericUpDown { Left = 90, Top = 38, Width = 80, Minimum = 0, Maximum = 999 };
        _doorXInput.Value = Math.Max(0, Data.TargetDoorX);
        var doorYLabel = new Label { Text = "Door Y:", Left = 0, Top = 72, Width = 80 };
        _doorYInput = new NumericUpDown { Left = 90, Top = 70, Width = 80, Minimum = 0, Maximum = 999 };
        _doorYInput.Value = Math.Max(0, Data.TargetDoorY);
        _doorPanel.Controls.AddRange(new Control[] { doorFloorLabel, _doorFloorInput, doorXLabel, _doorXInput, doorYLabel, _doorYInput });

        // Lift panel
        _liftPanel = new Panel { Left = 12, Top = 50, Width = 300, Height = 110 };
        var liftFloorLabel = new Label { Text = "Lift Floor:", Left = 0, Top = 8, Width = 80 };
        _liftFloorInput = new NumericUpDown { Left = 90, Top = 6, Width = 80, Minimum = 0, Maximum = 99 };
        _liftFloorInput.Value = Math.Max(0, Data.TargetLiftFloor);
        var liftXLabel = new Label { Text = "Lift X:", Left = 0, Top = 40, Width = 80 };
        _liftXInput = new NumericUpDown { Left = 90, Top = 38, Width = 80, Minimum = 0, Maximum = 999 };
        _liftXInput.Value = Math.Max(0, Data.TargetLiftX);
        var liftYLabel = new Label { Text = "Lift Y:", Left = 0, Top = 72, Width = 80 };
        _liftYInput = new NumericUpDown { Left = 90, Top = 70, Width = 80, Minimum = 0, Maximum = 999 };
        _liftYInput.Value = Math.Max(0, Data.TargetLiftY);
        _liftPanel.Controls.AddRange(new Control[] { liftFloorLabel, _liftFloorInput, liftXLabel, _liftXInput, liftYLabel, _liftYInput });

        // Block panel
        _blockPanel = new Panel { Left = 12, Top = 50, Width = 300, Height = 110 };
        var blockFloorLabel = new Label { Text = "Block Floor:", Left = 0, Top = 8, Width = 80 };
        _blockFloorInput = new NumericUpDown { Left = 90, Top = 6, Width = 80, Minimum = 0, Maximum = 99 };
        _blockFloorInput.Value = Math.Max(0, Data.TargetBlockFloor);
        var blockXLabel = new Label { Text = "Block X:", Left = 0, Top = 40, Width = 80 };
        _blockXInput = new NumericUpDown { Left = 90, Top = 38, Width = 80, Minimum = 0, Maximum = 999 };
        _blockXInput.Value = Math.Max(0, Data.TargetBlockX);
        var blockYLabel = new Label { Text = "Block Y:", Left = 0, Top = 72, Width = 80 };
        _blockYInput = new NumericUpDown { Left = 90, Top = 70, Width = 80, Minimum = 0, Maximum = 999 };
        _blockYInput.Value = Math.Max(0, Data.TargetBlockY);
        _blockPanel.Controls.AddRange(new Control[] { blockFloorLabel, _blockFloorInput, blockXLabel, _blockXInput, blockYLabel, _blockYInput });

        // Unlock panel
        _unlockDoorPanel = new Panel { Left = 12, Top = 50, Width = 300, Height = 110 };
        // This group reuses the door labels but feeds the separate TargetUnlockDoor fields, not
        // the OpenDoor ones.
        var unlockFloorLabel = new Label { Text = "Door Floor:", Left = 0, Top = 8, Width = 80 };
        _unlockDoorFloorInput = new NumericUpDown { Left = 90, Top = 6, Width = 80, Minimum = 0, Maximum = 99 };
        _unlockDoorFloorInput.Value = Math.Max(0, Data.TargetUnlockDoorFloor);
        var unlockXLabel = new Label { Text = "Door X:", Left = 0, Top = 40, Width = 80 };
        _unlockDoorXInput = new NumericUpDown { Left = 90, Top = 38, Width = 80, Minimum = 0, Maximum = 999 };
        _unlockDoorXInput.Value = Math.Max(0, Data.TargetUnlockDoorX);
        var unlockYLabel = new Label { Text = "Door Y:", Left = 0, Top = 72, Width = 80 };
        _unlockDoorYInput = new NumericUpDown { Left = 90, Top = 70, Width = 80, Minimum = 0, Maximum = 999 };
        _unlockDoorYInput.Value = Math.Max(0, Data.TargetUnlockDoorY);
        _unlockDoorPanel.Controls.AddRange(new Control[] { unlockFloorLabel, _unlockDoorFloorInput, unlockXLabel, _unlockDoorXInput, unlockYLabel, _unlockDoorYInput });

        // FF panel
        _forceFieldPanel = new Panel { Left = 12, Top = 50, Width = 300, Height = 110 };
        var ffFloorLabel = new Label { Text = "FF Floor:", Left = 0, Top = 8, Width = 80 };
        _forceFieldFloorInput = new NumericUpDown { Left = 90, Top = 6, Width = 80, Minimum = 0, Maximum = 99 };
        _forceFieldFloorInput.Value = Math.Max(0, Data.TargetForceFieldFloor);
        var ffXLabel = new Label { Text = "FF X:", Left = 0, Top = 40, Width = 80 };
        _forceFieldXInput = new NumericUpDown { Left = 90, Top = 38, Width = 80, Minimum = 0, Maximum = 999 };
        _forceFieldXInput.Value = Math.Max(0, Data.TargetForceFieldX);
        var ffYLabel = new Label { Text = "FF Y:", Left = 0, Top = 72, Width = 80 };
        _forceFieldYInput = new NumericUpDown { Left = 90, Top = 70, Width = 80, Minimum = 0, Maximum = 999 };
        _forceFieldYInput.Value = Math.Max(0, Data.TargetForceFieldY);
        _forceFieldPanel.Controls.AddRange(new Control[] { ffFloorLabel, _forceFieldFloorInput, ffXLabel, _forceFieldXInput, ffYLabel, _forceFieldYInput });

        // Because the button carries DialogResult.OK, clicking it also ends the modal dialog, and
        // the Click handler below has filled Data by the time ShowDialog returns.
        var okButton = new Button { Text = "OK", Left = 140, Top = 180, Width = 75, DialogResult = DialogResult.OK };
        var cancelButton = new Button { Text = "Cancel", Left = 225, Top = 180, Width = 75, DialogResult = DialogResult.Cancel };
        okButton.Click += (_, _) =>
        {
            // Every group is written, hidden ones included, so a target that was -1 on entry comes
            // back as 0 even when its action is not selected.
            Data.ActionType        = _actionCombo.SelectedItem?.ToString() ?? "Nothing";
            Data.TargetDoorFloor   = (int)_doorFloorInput.Value;
            Data.TargetDoorX       = (int)_doorXInput.Value;
            Data.TargetDoorY       = (int)_doorYInput.Value;
            Data.TargetLiftFloor   = (int)_liftFloorInput.Value;
            Data.TargetLiftX       = (int)_liftXInput.Value;
            Data.TargetLiftY       = (int)_liftYInput.Value;
            Data.TargetBlockFloor  = (int)_blockFloorInput.Value;
            Data.TargetBlockX      = (int)_blockXInput.Value;
            Data.TargetBlockY      = (int)_blockYInput.Value;
            Data.TargetUnlockDoorFloor = (int)_unlockDoorFloorInput.Value;
            Data.TargetUnlockDoorX     = (int)_unlockDoorXInput.Value;
            Data.TargetUnlockDoorY     = (int)_unlockDoorYInput.Value;
            Data.TargetForceFieldFloor = (int)_forceFieldFloorInput.Value;
            Data.TargetForceFieldX     = (int)_forceFieldXInput.Value;
            Data.TargetForceFieldY     = (int)_forceFieldYInput.Value;
        };

        this.Controls.AddRange(new Control[] { actionLabel, _actionCombo, _doorPanel, _liftPanel, _blockPanel, _unlockDoorPanel, _forceFieldPanel, okButton, cancelButton });
        // Enter triggers the OK button and Escape triggers the Cancel button.
        this.AcceptButton = okButton;
        this.CancelButton = cancelButton;

        // This call is needed because the initial selection was set before the
        // SelectedIndexChanged handler was attached, so no event has yet shown the matching panel.
        UpdatePanelVisibility();
    }

    /// <summary>
    /// Each panel's visibility is a direct string comparison with the selected item, so after each
    /// call exactly one panel is visible, or none for "Nothing".
    /// </summary>
    private void UpdatePanelVisibility()
    {
        var action = _actionCombo.SelectedItem?.ToString() ?? "Nothing";
        _doorPanel.Visible         = action == "OpenDoor";
        _liftPanel.Visible         = action == "ActivateLift";
        _blockPanel.Visible        = action == "BlockOff";
        _unlockDoorPanel.Visible   = action == "UnlockDoor";
        _forceFieldPanel.Visible   = action == "RemoveForceField";
    }
}
