/*
 * Provides two modal dialogs used by the map editor. MapSizeDialog asks for a width and a height,
 * each limited to 4..256, and exposes them once OK is pressed. LevelPickerDialog is a full-screen,
 * keyboard-only, two-level menu: it first groups the level directories into categories, then lets
 * the user open a category and pick one entry. All of its drawing happens in OnPaint, and every
 * key press triggers a repaint, so the key handlers only change the selection state. A caller
 * reads SelectedPath only after the dialog returns OK.
 */
namespace Common;

internal class MapSizeDialog : Form
{
	public int MapWidth { get; private set; }
	public int MapHeight { get; private set; }

	public MapSizeDialog(int currentWidth, int currentHeight)
	{
		Text = "Map Size";
		Size = new Size(280, 180);
		FormBorderStyle = FormBorderStyle.FixedDialog;
		StartPosition = FormStartPosition.CenterParent;
		MaximizeBox = false;
		MinimizeBox = false;
		BackColor = Color.FromArgb(40, 40, 45);

		var lblW = new Label { Text = "Width:", ForeColor = Color.White, Location = new Point(20, 20), AutoSize = true };
		var lblH = new Label { Text = "Height:", ForeColor = Color.White, Location = new Point(20, 55), AutoSize = true };

		// Value is set after Minimum and Maximum, so a current size outside 4..256 makes
		// NumericUpDown throw ArgumentOutOfRangeException.
		var numW = new NumericUpDown
		{
			Location = new Point(90, 18), Width = 80, Minimum = 4, Maximum = 256, Value = currentWidth
		};
		var numH = new NumericUpDown
		{
			Location = new Point(90, 53), Width = 80, Minimum = 4, Maximum = 256, Value = currentHeight
		};

		var btnOk = new Button
		{
			Text = "OK", DialogResult = DialogResult.OK, Location = new Point(40, 95),
			Size = new Size(80, 30), FlatStyle = FlatStyle.Flat,
			ForeColor = Color.White, BackColor = Color.FromArgb(60, 80, 110)
		};
		var btnCancel = new Button
		{
			Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(140, 95),
			Size = new Size(80, 30), FlatStyle = FlatStyle.Flat,
			ForeColor = Color.White, BackColor = Color.FromArgb(60, 60, 65)
		};

		// The sizes are copied only in this handler, which also runs when Enter triggers the
		// accept button. After Cancel, both properties stay 0.
		btnOk.Click += (_, _) =>
		{
			MapWidth = (int)numW.Value;
			MapHeight = (int)numH.Value;
		};

		Controls.AddRange(new Control[] { lblW, lblH, numW, numH, btnOk, btnCancel });
		AcceptButton = btnOk;
		CancelButton = btnCancel;
	}
}

internal class LevelPickerDialog : Form
{
	public string? SelectedPath { get; private set; }
	public bool ViewLevel { get; private set; }

	/// <summary>
	/// This indexes the category list while _activeCategory is -1, and otherwise the open
	/// category's entries. It is reset to 0 on every screen change, so it always fits the list
	/// being shown.
	/// </summary>
	private int _selectedIndex;

	/// <summary>
	/// Holds only non-empty categories, always in the order Campaign, Original Campaign, Short
	/// Games. Each entry pairs a display label with a directory path.
	/// </summary>
	private readonly List<(string Category, List<(string Label, string Path)> Entries)> _categories = new();
	private int _activeCategory = -1; // -1 = category list, 0+ = showing entries in that category

	public LevelPickerDialog(List<(int Level, string Path)> campaignLevels, Dictionary<int, string> levelNames)
	{
		Text = "Select Campaign Level to Edit";
		FormBorderStyle = FormBorderStyle.None;
		WindowState = FormWindowState.Maximized;
		BackColor = Color.FromArgb(35, 35, 40);
		DoubleBuffered = true;

		// Group levels into categories: Campaign (<900), Original Campaign (900 and above),
		// Short Games (DemoLevel)
		var campaign = new List<(string, string)>();
		var originalCampaign = new List<(string, string)>();
		var shortGames = new List<(string, string)>();
		var addedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		foreach (var (level, path) in campaignLevels)
		{
			string dirName = System.IO.Path.GetFileName(path);
			// Duplicates are detected by directory name alone, ignoring case, so the first path
			// seen with a given name wins even if its parent folder differs.
			if (!addedPaths.Add(dirName)) continue;

			// Missing names fall back to the directory name. For example, level 3 named "Caves"
			// becomes "Level 3: Caves", while levels 900 and above show the bare name.
			string name = levelNames.TryGetValue(level, out string? n) ? n : dirName;
			if (level >= 900)
			{
				// DemoLevel is in short games
				if (dirName.Equals("DemoLevel", StringComparison.OrdinalIgnoreCase))
					shortGames.Add((name, path));
				else
					originalCampaign.Add((name, path));
			}
			else
			{
				campaign.Add(($"Level {level}: {name}", path));
			}
		}

		if (campaign.Count > 0)
			_categories.Add(("Campaign", campaign));
		if (originalCampaign.Count > 0)
			_categories.Add(("Original Campaign", originalCampaign));
		if (shortGames.Count > 0)
			_categories.Add(("Short Games", shortGames));

		// The handler routes the key by screen, then repaints so the highlight follows the new
		// index.
		KeyDown += (_, e) =>
		{
			if (_activeCategory < 0)
				HandleCategoryKeys(e);
			else
				HandleLevelKeys(e);

			Invalidate();
		};
	}

	private void HandleCategoryKeys(KeyEventArgs e)
	{
		switch (e.KeyData)
		{
			// KeyData includes modifier bits, so Shift+W or Ctrl+Up match no case and are ignored.
			case Keys.W or Keys.Up:
				if (_selectedIndex > 0) _selectedIndex--;
				e.Handled = true;
				break;
			case Keys.S or Keys.Down:
				if (_selectedIndex < _categories.Count - 1) _selectedIndex++;
				e.Handled = true;
				break;
			case Keys.Return:
				// With no categories, Enter does nothing and the empty list screen remains.
				if (_categories.Count > 0)
				{
					_activeCategory = _selectedIndex;
					_selectedIndex = 0;
				}
				e.Handled = true;
				break;
			case Keys.Escape:
				// Setting DialogResult on a modal form closes it, and SelectedPath stays null.
				DialogResult = DialogResult.Cancel;
				e.Handled = true;
				break;
		}
	}

	private void HandleLevelKeys(KeyEventArgs e)
	{
		// _activeCategory was taken from a bounded _selectedIndex while categories existed, so
		// this index is valid.
		var entries = _categories[_activeCategory].Entries;
		switch (e.KeyData)
		{
			case Keys.W or Keys.Up:
				if (_selectedIndex > 0) _selectedIndex--;
				e.Handled = true;
				break;
			case Keys.S or Keys.Down:
				if (_selectedIndex < entries.Count - 1) _selectedIndex++;
				e.Handled = true;
				break;
			case Keys.Return:
				if (entries.Count > 0)
				{
					SelectedPath = entries[_selectedIndex].Path;
					DialogResult = DialogResult.OK;
				}
				e.Handled = true;
				break;
			// Here Escape returns to the category list instead of closing the dialog.
			case Keys.Back or Keys.Escape:
				_activeCategory = -1;
				_selectedIndex = 0;
				e.Handled = true;
				break;
		}
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		var g = e.Graphics;
		int w = ClientSize.Width;
		int h = ClientSize.Height;

		// Fonts and brushes are created and disposed on every paint.
		using var titleFont = new Font("Segoe UI", 18, GraphicsUnit.Pixel);
		using var itemFont = new Font("Segoe UI", 14, GraphicsUnit.Pixel);
		using var catFont = new Font("Segoe UI", 16, GraphicsUnit.Pixel);
		using var textBrush = new SolidBrush(Color.White);
		using var hintBrush = new SolidBrush(Color.FromArgb(180, 180, 180));
		using var selectBrush = new SolidBrush(Color.FromArgb(60, 80, 130));
		using var catBrush = new SolidBrush(Color.FromArgb(220, 190, 100));

		if (_activeCategory < 0)
		{
			// Category selection screen
			g.DrawString("Select Category", titleFont, textBrush, 40, 30);
			g.DrawString("Up/Down: navigate | Enter: open | Escape: back to main menu", itemFont, hintBrush, 40, 60);

			int y = 100;
			int itemH = 36;
			for (int i = 0; i < _categories.Count; i++)
			{
				int iy = y + i * itemH;
				// Rows starting within 40 px of the bottom are skipped, and this screen does not
				// scroll.
				if (iy > h - 40) break;

				if (i == _selectedIndex)
					g.FillRectangle(selectBrush, 30, iy, w - 60, itemH);

				string catLabel = $"📁  {_categories[i].Category}";
				g.DrawString(catLabel, catFont, catBrush, 40, iy + 6);
				g.DrawString($"({_categories[i].Entries.Count} levels)", itemFont, hintBrush, 300, iy + 9);
			}
		}
		else
		{
			// Level selection within a category
			var (category, entries) = _categories[_activeCategory];
			g.DrawString(category, titleFont, textBrush, 40, 30);
			g.DrawString("Up/Down: navigate | Enter: edit | Esc/Backspace: back to categories", itemFont, hintBrush, 40, 60);

			int y = 100;
			int itemH = 28;
			// Example: with a height of 700, (700 − 100 − 40) / 28 gives 20 rows. Selecting index
			// 25 gives startIdx 6, which puts the selection on the last visible row.
			int visibleCount = (h - y - 40) / itemH;
			int startIdx = 0;
			if (_selectedIndex >= visibleCount)
				startIdx = _selectedIndex - visibleCount + 1;

			for (int i = startIdx; i < entries.Count; i++)
			{
				int iy = y + (i - startIdx) * itemH;
				if (iy > h - 40) break;

				if (i == _selectedIndex)
					g.FillRectangle(selectBrush, 30, iy, w - 60, itemH);

				g.DrawString(entries[i].Label, itemFont, textBrush, 40, iy + 4);
			}
		}
	}
}
