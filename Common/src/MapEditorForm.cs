/*
 * Runs a borderless, maximized host window that, once shown, drives a modal loop for choosing and
 * working on campaign levels. It creates a model holding a default-size map, gathers the level
 * directories and their display names, then either opens a preselected level directly or keeps
 * showing the level picker until it is cancelled. A picked level is loaded into that one shared
 * model, which is passed back and forth between a viewer dialog and an editor dialog. A "view"
 * pick instead runs the game in a single keyboard viewport with the game's view-mode flag set for
 * that run.
 */
using System.Text.Json;
using Common.SaveSystem;

namespace Common;

public class MapEditorForm : Form
{
	public string? PreselectedLevelName { get; set; }

	public MapEditorForm()
	{
		FormBorderStyle = FormBorderStyle.None;
		WindowState = FormWindowState.Maximized;
		BackColor = Color.FromArgb(30, 30, 30);
		// The loop starts only after the window has been displayed, and every modal dialog below
		// uses this form as its owner.
		Shown += (_, _) => RunEditorLoop();
	}

	private void RunEditorLoop()
	{
		var model = new MapEditorModel();
		model.CreateNewMap(MapEditorModel.DefaultMapWidth, MapEditorModel.DefaultMapHeight);

		// With no level directories there is nothing to pick, so the form closes at once.
		var campaignLevels = CampaignLevelResolver.GetAllLevelDirectoriesForEditor();
		if (campaignLevels.Count == 0)
		{
			Close();
			return;
		}

		var levelNames = LoadLevelNames();

		// If a specific level was requested, skip the picker
		if (!string.IsNullOrEmpty(PreselectedLevelName))
		{
			string? presetPath = null;
			// Only the last path segment is compared, ignoring case, so a preset of "level03"
			// matches a path ending in "Level03". If nothing matches, control falls through to the
			// normal picker.
			foreach (var (_, path) in campaignLevels)
			{
				string fileName = System.IO.Path.GetFileName(path);
				if (fileName.Equals(PreselectedLevelName, StringComparison.OrdinalIgnoreCase))
				{
					presetPath = path;
					break;
				}
			}

			if (presetPath != null)
			{
				model.LoadFromDirectory(presetPath);
				RunViewerAndEditor(model);
				Close();
				return;
			}
		}

		// Each pass builds a new picker. When the viewer or editor returns, the picker is shown
		// again with the same model, which the next load overwrites.
		while (true)
		{
			using var picker = new LevelPickerDialog(campaignLevels, levelNames);
			var result = picker.ShowDialog(this);
			if (result != DialogResult.OK || picker.SelectedPath == null)
			{
				Close();
				return;
			}

			// "View Level" mode: launch the actual game directly
			if (picker.ViewLevel)
			{
				LaunchViewLevel(picker.SelectedPath);
				// After the game window closes, the picker is shown again and the model is left
				// untouched.
				continue;
			}

			model.LoadFromDirectory(picker.SelectedPath);
			RunViewerAndEditor(model);
		}
	}

	/// <summary>
	/// Starts in the viewer and swaps between the viewer and the editor on the same model. It stops
	/// as soon as a dialog closes without asking to switch.
	/// </summary>
	private void RunViewerAndEditor(MapEditorModel model)
	{
		bool showView = true;
		while (true)
		{
			if (showView)
			{
				using var viewer = new MapViewerForm(model);
				viewer.ShowDialog(this);
				if (viewer.SwitchToEdit)
				{
					showView = false;
					continue;
				}
				break;
			}
			else
			{
				using var editor = new MapEditForm(model);
				editor.ShowDialog(this);
				if (editor.SwitchToView)
				{
					showView = true;
					continue;
				}
				break;
			}
		}
	}

	private void LaunchViewLevel(string levelPath)
	{
		// Set up campaign state for the selected level
		CampaignLevelResolver.LoadOriginalLevelMaps(levelPath);
		// The flag is true only while the game form runs and is cleared after Application.Run
		// returns.
		GameState.ViewMode = true;

		// Initialize player avatars
		PlayerAvatarManager.Initialize();
		if (string.IsNullOrEmpty(PlayerAvatarManager.GetPlayerAvatarFolder(1)))
			PlayerAvatarManager.SetPlayerCharacter(1, "Player1");

		// Create a minimal single game instance (no split screen)
		var gameInstances = new Dictionary<int, Game>();
		var game = new Game { PlayerNumber = 1 };
		game.Init();
		gameInstances[1] = game;
		// The same instance goes both into the dictionary handed to Form1 and into the renderer's
		// static table, under player number 1.
		Rendering.Renderer3D.GameInstances[1] = game;

		// Single viewport with keyboard input
		var viewports = new List<InputAssignment>
		{
			new InputAssignment { ViewportIndex = 0, DeviceType = InputDeviceType.Keyboard, DeviceIndex = 0 }
		};

		using var form = new Form1(
			sharedGames: gameInstances,
			inputAssignments: viewports
		);
		// Application.Run blocks here until the game form closes.
		Application.Run(form);
		GameState.ViewMode = false;
	}

	/// <summary>
	/// Reads Texts/Levels.json from the working directory, falling back to the application folder,
	/// and returns an empty map if neither exists. It expects a "levels" array of objects with
	/// "level" and "name". A repeated level number overwrites the earlier name, and a parse error
	/// keeps the entries read up to that point.
	/// </summary>
	private static Dictionary<int, string> LoadLevelNames()
	{
		var names = new Dictionary<int, string>();
		string jsonPath = System.IO.Path.Combine("Texts", "Levels.json");
		if (!System.IO.File.Exists(jsonPath))
			jsonPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Texts", "Levels.json");
		if (!System.IO.File.Exists(jsonPath))
			return names;

		try
		{
			using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(jsonPath));
			foreach (var levelEl in doc.RootElement.GetProperty("levels").EnumerateArray())
			{
				int num = levelEl.GetProperty("level").GetInt32();
				string name = levelEl.GetProperty("name").GetString() ?? "";
				names[num] = name;
			}
		}
		catch
		{
			// Ignore — fall back to directory names
		}

		return names;
	}
}
