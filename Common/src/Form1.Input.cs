/*
 * Routes Windows Forms key presses and releases into the game. Screen-mode overrides come first,
 * then once-per-press function-key toggles, then the modal viewport-setup, load and pause screens,
 * and last per-player gameplay keys, which go into each Game's Pressedkeys list. The pause menu
 * drives saving, loading, going back to the world map and viewport setup, and it mirrors pause
 * state to the network session when there is one. In viewport setup, four keyboard layouts and the
 * XInput controllers found when setup opens each move an icon into one of four viewports. After
 * each input, _vpSetupAssignments (viewport to icon index) is rebuilt from the icons so that no
 * two icons share a viewport.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Common.Input;
using Common.Networking;
using Common.Platform;
using Common.Rendering;
using Common.SaveSystem;

namespace Common;

public partial class Form1 : Form, Common.Bot.IBotEnvironment
{
    /// <summary>
    /// The order of checks sets priority. Congratulations and the world map take every key first,
    /// then the function-key toggles, then the modal screens (viewport setup, load, pause), then
    /// full screen and pause, and only after those does gameplay input get through.
    /// </summary>
    private void Form1_KeyDown(object sender, KeyEventArgs e)
    {
        // Any key on the congratulations screen sets the restart flag and closes the form, and no
        // other handling runs.
        if (_screenMode == ScreenMode.Congratulations)
        {
            CampaignCompleteRestart = true;
            Close();
            return;
        }

        // On the world map only Alt+Enter is handled here, and every other key goes to the map
        // screen, so function keys, pause and gameplay input do nothing there.
        if (_screenMode == ScreenMode.WorldMap)
        {
            if (e.Modifiers == Keys.Alt && e.KeyCode == Keys.Return)
            {
                SwitchFullScreen();
                return;
            }
            _worldMapScreen?.HandleKeyDown(e.KeyCode);
            return;
        }

        // KeyDown repeats while a key is held down, so the held flag makes the toggle flip once
        // per physical press; Form1_KeyUp clears the flag. The same pattern guards F2 to F6, F8,
        // F9 and 0.
        if (e.KeyCode == Keys.F1)
        {
            if (!multiviewToggleKeyHeld)
            {
                multiviewEnabled = !multiviewEnabled;
                multiviewToggleKeyHeld = true;
            }
            return;
        }

        if (e.KeyCode == Keys.F2)
        {
            if (!hudToggleKeyHeld)
            {
                hudEnabled = !hudEnabled;
                hudToggleKeyHeld = true;
            }
            return;
        }

        if (e.KeyCode == Keys.F3)
        {
            if (!debugOverlayKeyHeld)
            {
                debugOverlayEnabled = !debugOverlayEnabled;
                debugOverlayKeyHeld = true;
            }
            return;
        }

        // Unlike the other function keys, F7 has no held flag, so every KeyDown event flips it,
        // and the renderer's ForceShow is set to the new value.
        if (e.KeyCode == Keys.F7)
        {
            touchOverlayDebug = !touchOverlayDebug;
            TouchOverlayRenderer.ForceShow = touchOverlayDebug;
            return;
        }

        // F4, F5, F6 and F8 each call their cycle method once per press, and the held flag is set
        // before the call.
        if (e.KeyCode == Keys.F4)
        {
            if (!_hiResToggleKeyHeld)
            {
                _hiResToggleKeyHeld = true;
                CycleHiResMode();
            }
            return;
        }

        if (e.KeyCode == Keys.F5)
        {
            if (!_renderResolutionToggleKeyHeld)
            {
                _renderResolutionToggleKeyHeld = true;
                CycleRenderResolutionMode();
            }
            return;
        }

        if (e.KeyCode == Keys.F6)
        {
            if (!_windowSizeToggleKeyHeld)
            {
                _windowSizeToggleKeyHeld = true;
                CycleWindowSizeMode();
            }
            return;
        }

        if (e.KeyCode == Keys.F8)
        {
            if (!_graphicsPresetToggleKeyHeld)
            {
                _graphicsPresetToggleKeyHeld = true;
                CycleGraphicsPresetMode();
            }
            return;
        }

        if (e.KeyCode == Keys.F9)
        {
            if (!_fogToggleKeyHeld)
            {
                _fogToggleKeyHeld = true;
                Renderer3D.FogEnabled = !Renderer3D.FogEnabled;
            }
            return;
        }

        // While the debug overlay is off, 1 falls through to the modal screens and then to
        // gameplay like any other key.
        if (e.KeyCode == Keys.D1 && debugOverlayEnabled)
        {
            CopyDebugInfoToClipboard();
            return;
        }

        // The modal screens take every remaining key. Viewport setup wins over the load screen,
        // and the load screen wins over pause.
        if (_isViewportSetupActive)
        {
            HandleViewportSetupInput(e.KeyCode);
            return;
        }

        if (_isLoadScreenActive)
        {
            HandleLoadInput(e.KeyCode);
            return;
        }

        if (_isPaused)
        {
            HandlePauseInput(e.KeyCode);
            return;
        }

        // Outside the world map and the modal screens, Escape toggles full screen too. The modal
        // screens above take Escape and F12 themselves, as their close keys.
        if ((e.Modifiers == Keys.Alt && e.KeyCode == Keys.Return) || e.KeyCode == Keys.Escape)
        {
            SwitchFullScreen();
            return;
        }

        // F12 reaches ShowPauseMenu only when no modal screen is open, because the pause screen
        // handles F12 itself as its close key.
        if (e.KeyCode == Keys.F12)
        {
            ShowPauseMenu();
            return;
        }

        if (e.KeyCode == Keys.D0)
        {
            if (!floorToggleKeyHeld)
            {
                Renderer3D.UseCheckerboardFloor = !Renderer3D.UseCheckerboardFloor;
                floorToggleKeyHeld = true;
            }
            return;
        }

        // There is no return here, so an action key still goes on to the gameplay key lists below.
        // In network mode the HUD is driven for the local game's player number, whatever player
        // the key maps to.
        if (e.KeyCode == Keys.Space || e.KeyCode == Keys.NumPad0 || e.KeyCode == Keys.M || e.KeyCode == Keys.Return)
        {
            int actionPlayer = GetPlayerForKey(e.KeyCode);
            if (actionPlayer > 0)
            {
                spaceHeldPerPlayer[actionPlayer] = true;
                if (hudEnabled)
                {
                    int hudPlayer = isLocalMode ? actionPlayer : localGame.PlayerNumber;
                    if (hudPlayer > 0)
                        HudRenderer.HandleActionPress(hudPlayer);
                }
            }
        }

        // While a player holds an action key, a left or right key cycles that player's HUD tab
        // once and is kept away from gameplay. The consumed flags stop auto-repeat from cycling
        // again until the action key is released. Example: hold Space and press A, and the tab
        // moves left once; later A repeats fall through to gameplay.
        if (hudEnabled)
        {
            int player = GetPlayerForKey(e.KeyCode);
            bool isLeft = e.KeyCode == Keys.A || e.KeyCode == Keys.Left || e.KeyCode == Keys.J || e.KeyCode == Keys.F;
            bool isRight = e.KeyCode == Keys.D || e.KeyCode == Keys.Right || e.KeyCode == Keys.L || e.KeyCode == Keys.H;
            if (player > 0 && spaceHeldPerPlayer[player])
            {
                if (isLeft && !tabCycleLeftConsumedPerPlayer[player])
                {
                    int hudPlayer = isLocalMode ? player : localGame.PlayerNumber;
                    if (hudPlayer > 0)
                    {
                        HudRenderer.CycleTabLeft(hudPlayer);
                        tabCycleLeftConsumedPerPlayer[player] = true;
                    }
                    return;
                }
                if (isRight && !tabCycleRightConsumedPerPlayer[player])
                {
                    int hudPlayer = isLocalMode ? player : localGame.PlayerNumber;
                    if (hudPlayer > 0)
                    {
                        HudRenderer.CycleTabRight(hudPlayer);
                        tabCycleRightConsumedPerPlayer[player] = true;
                    }
                    return;
                }
            }
        }

        // In local mode each key goes only to the Game of the player that owns it, after
        // MapKeyForPlayer translates it. The Contains check keeps each key in the list once,
        // despite auto-repeat.
        if (isLocalMode)
        {
            int player = GetPlayerForKey(e.KeyCode);
            if (player > 0 && localModeGames.TryGetValue(player, out Game game))
            {
                Keys mapped = MapKeyForPlayer(e.KeyCode, player);
                if (!game.Pressedkeys.Contains(mapped))
                    game.Pressedkeys.Add(mapped);
            }
        }
        else
        {
            // Outside local mode every key is translated for the single local game.
            Keys mapped = MapKeyForLocalPlayer(e.KeyCode);
            if (!localGame.Pressedkeys.Contains(mapped))
                localGame.Pressedkeys.Add(mapped);
        }
    }

    private void Form1_KeyUp(object sender, KeyEventArgs e)
    {
        // This runs before any mode check, so the viewport-setup held set loses the key in every
        // screen mode.
        _vpSetupHeldKeys.Remove(e.KeyCode);

        if (_screenMode == ScreenMode.WorldMap)
        {
            _worldMapScreen?.HandleKeyUp(e.KeyCode);
            return;
        }

        // Releasing a toggle key only re-arms its toggle and returns. These keys never enter or
        // leave the gameplay key lists here.
        switch (e.KeyCode)
        {
            case Keys.F1: multiviewToggleKeyHeld = false; return;
            case Keys.F2: hudToggleKeyHeld = false; return;
            case Keys.F3: debugOverlayKeyHeld = false; return;
            case Keys.F4: _hiResToggleKeyHeld = false; return;
            case Keys.F5: _renderResolutionToggleKeyHeld = false; return;
            case Keys.F6: _windowSizeToggleKeyHeld = false; return;
            case Keys.F8: _graphicsPresetToggleKeyHeld = false; return;
            case Keys.F9: _fogToggleKeyHeld = false; return;
            case Keys.D0: floorToggleKeyHeld = false; return;
        }

        // Releasing the action key ends the hold and re-arms both tab-cycle directions for that
        // player.
        if (e.KeyCode == Keys.Space || e.KeyCode == Keys.NumPad0 || e.KeyCode == Keys.M || e.KeyCode == Keys.Return)
        {
            int actionPlayer = GetPlayerForKey(e.KeyCode);
            if (actionPlayer > 0)
            {
                spaceHeldPerPlayer[actionPlayer] = false;
                tabCycleLeftConsumedPerPlayer[actionPlayer] = false;
                tabCycleRightConsumedPerPlayer[actionPlayer] = false;
            }
        }

        // Releases are not filtered by the modal screens, so a key pressed before pausing is still
        // removed from Pressedkeys when it is released during pause.
        if (isLocalMode)
        {
            int player = GetPlayerForKey(e.KeyCode);
            if (player > 0 && localModeGames.TryGetValue(player, out Game game))
            {
                Keys mapped = MapKeyForPlayer(e.KeyCode, player);
                if (game.Pressedkeys.Contains(mapped))
                    game.Pressedkeys.Remove(mapped);
            }
        }
        else
        {
            Keys mapped = MapKeyForLocalPlayer(e.KeyCode);
            if (localGame.Pressedkeys.Contains(mapped))
                localGame.Pressedkeys.Remove(mapped);
        }
    }

    /// <summary>
    /// A pause that comes from the remote side blocks the local toggle.
    /// </summary>
    private void ShowPauseMenu()
    {
        if (_isRemotePaused)
            return;

        _isPaused = !_isPaused;
        if (_isPaused)
        {
            // The filtered array replaces _pauseMenuItems, so the world-map entry stays removed
            // for later pauses as well.
            _pauseSelectedIndex = 0;
            // Only a campaign has a world map to go back to.
            if (OnWorldMapLevelSelected == null)
                _pauseMenuItems = _pauseMenuItems.Where(i => i != GoBackToWorldMapItem).ToArray();
            _networkSession?.SendPause();
            return;
        }
        _networkSession?.SendUnpause();
    }

    /// <summary>
    /// Menu navigation wraps around at both ends, and every change of selection is sent to the
    /// network peer.
    /// </summary>
    private void HandlePauseInput(Keys key)
    {
        if (!_isPaused || _isRemotePaused)
            return;

        switch (key)
        {
            case Keys.Up:
            case Keys.I:
            case Keys.W:
                // Adding Length keeps the left operand non-negative, because C# % keeps the sign.
                // Example: 5 items at index 0, Up gives (0 - 1 + 5) % 5 = 4.
                _pauseSelectedIndex = (_pauseSelectedIndex - 1 + _pauseMenuItems.Length) % _pauseMenuItems.Length;
                _networkSession?.SendPauseSelection(_pauseSelectedIndex);
                break;
            case Keys.Down:
            case Keys.K:
            case Keys.S:
                _pauseSelectedIndex = (_pauseSelectedIndex + 1) % _pauseMenuItems.Length;
                _networkSession?.SendPauseSelection(_pauseSelectedIndex);
                break;
            case Keys.Return:
            case Keys.Space:
            case Keys.NumPad0:
                ExecutePauseSelection();
                break;
            case Keys.Escape:
            case Keys.F12:
                _isPaused = false;
                _networkSession?.SendUnpause();
                break;
        }
    }

    /// <summary>
    /// The game is unpaused, and the unpause is sent, before the chosen action runs, so each action
    /// starts from an unpaused state.
    /// </summary>
    private void ExecutePauseSelection()
    {
        _isPaused = false;
        _networkSession?.SendUnpause();

        // Items are matched by their label text. A label that matches none of these only unpauses.
        string selected = _pauseMenuItems[_pauseSelectedIndex];
        if (selected == "Resume")
            return;

        if (selected == "Load Game")
            PerformLoad();
        else if (selected == GoBackToWorldMapItem)
            PerformGoBackToWorldMap();
        else if (selected == "Viewport Setup")
            OpenViewportSetup();
        else if (selected == "Exit Game")
            Application.Exit();
    }

    /// <summary>
    /// Chooses the game set in priority order: local-mode games, then the shared games, then the
    /// single local game keyed by its player number. The entries go into a new dictionary, but the
    /// Game objects in it are the live ones.
    /// </summary>
    private Dictionary<int, Game> CollectGamesToSave()
    {
        var games = new Dictionary<int, Game>();
        if (isLocalMode && localModeGames.Count > 0)
        {
            foreach (var kv in localModeGames)
                games[kv.Key] = kv.Value;
        }
        else if (sharedGames != null && sharedGames.Count > 0)
        {
            foreach (var kv in sharedGames)
                games[kv.Key] = kv.Value;
        }
        else
        {
            games[localGame.PlayerNumber] = localGame;
        }
        return games;
    }

    private List<InputAssignmentSaveData> CollectInputAssignmentsToSave()
    {
        // The device type is stored as its enum name string.
        return _inputAssignments.Select(a => new InputAssignmentSaveData
        {
            ViewportIndex = a.ViewportIndex,
            DeviceType = a.DeviceType.ToString(),
            DeviceIndex = a.DeviceIndex
        }).ToList();
    }

    /// <summary>
    /// A non-host network client does not save; it asks the host, whose OnNetworkSaveRequested runs
    /// this method.
    /// </summary>
    private void PerformSave()
    {
        if (_networkSession != null && !_networkSession.IsHost)
        {
            _networkSession.SendSaveRequest();
            Console.WriteLine("[SAVE] Save request sent to host.");
            return;
        }

        var games = CollectGamesToSave();
        var assignments = CollectInputAssignmentsToSave();
        string directory = Environment.CurrentDirectory;

        // Going by its log messages, SaveAndSerialize saves locally and returns the JSON, which is
        // then uploaded on a thread-pool task. Fields are copied into locals so the task does not
        // read them later. The method returns before the upload ends, and a failed upload is only
        // logged.
        if (_networkSession != null && _accountClient != null && _networkSessionId != null)
        {
            string json = SaveGameManager.SaveAndSerialize(games, directory, assignments, true);
            string levelName = $"Level_{CampaignProgress.CurrentLevel}";
            NetworkClient capturedClient = _accountClient;
            string capturedSessionId = _networkSessionId;
            Task.Run(async () =>
            {
                try
                {
                    await capturedClient.SaveGameAsync(capturedSessionId, json, levelName).ConfigureAwait(false);
                    Console.WriteLine("[SAVE] Game saved locally and uploaded to server.");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("[SAVE] Local save ok, but server upload failed: " + ex.Message);
                }
            });
            return;
        }

        // Without an account client or session id the save stays local. The last argument records
        // whether a network session exists.
        SaveGameManager.Save(games, directory, assignments, _networkSession != null);
    }

    /// <summary>
    /// Entry point for a remote player's save request. Saving happens here only because PerformSave
    /// runs its host path on this side.
    /// </summary>
    private void OnNetworkSaveRequested()
    {
        Console.WriteLine("[SAVE] Save requested by remote player.");
        PerformSave();
    }

    /// <summary>
    /// Demo mode never autosaves, and an autosave is never uploaded.
    /// </summary>
    private void PerformAutosave()
    {
        if (autoDemoMode)
            return;

        var games = CollectGamesToSave();
        var assignments = CollectInputAssignmentsToSave();
        string directory = Environment.CurrentDirectory;
        SaveGameManager.Autosave(games, directory, assignments, _networkSession != null);
    }

    /// <summary>
    /// The autosave, when there is one, is applied before leaving, and the game-over timer and flag
    /// are cleared so the game-over exit does not fire afterwards.
    /// </summary>
    private void PerformGoBackToWorldMap()
    {
        SaveGameData autosave = SaveGameManager.LoadAutosave();
        if (autosave != null)
            ApplyLoadedSave(autosave);

        _gameOverStartMs = 0L;
        _gameOverExitTriggered = false;

        // SwitchToWorldMap is marshalled to the UI thread when this is called from another thread.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(SwitchToWorldMap));
            return;
        }
        SwitchToWorldMap();
    }

    /// <summary>
    /// Takes a snapshot of the save list when the screen opens. Clearing pause means closing the
    /// load screen returns to gameplay, not to the pause menu.
    /// </summary>
    private void PerformLoad()
    {
        _loadSaves = SaveGameManager.GetAllSaves();
        _loadSelectedIndex = 0;
        _isLoadScreenActive = true;
        _isPaused = false;
    }

    /// <summary>
    /// Each entry is a pair: Item1 is the file path that Delete removes, and Item2 is the save data
    /// that gets applied.
    /// </summary>
    private void HandleLoadInput(Keys key)
    {
        if (!_isLoadScreenActive)
            return;

        // Every index change is guarded by hasSaves, so the modulo never divides by zero on an
        // empty list.
        bool hasSaves = _loadSaves != null && _loadSaves.Count > 0;

        switch (key)
        {
            case Keys.Up:
            case Keys.I:
            case Keys.W:
                if (hasSaves)
                    _loadSelectedIndex = (_loadSelectedIndex - 1 + _loadSaves.Count) % _loadSaves.Count;
                break;
            case Keys.Down:
            case Keys.K:
            case Keys.S:
                if (hasSaves)
                    _loadSelectedIndex = (_loadSelectedIndex + 1) % _loadSaves.Count;
                break;
            case Keys.Return:
            case Keys.Space:
            case Keys.NumPad0:
                if (hasSaves && _loadSelectedIndex < _loadSaves.Count)
                {
                    var entry = _loadSaves[_loadSelectedIndex];
                    _isLoadScreenActive = false;
                    ApplyLoadedSave(entry.Item2);
                }
                break;
            case Keys.Delete:
                if (hasSaves && _loadSelectedIndex < _loadSaves.Count)
                {
                    try
                    {
                        // The file is deleted before the list entry is removed, so a failed delete
                        // throws past RemoveAt and leaves the list unchanged.
                        File.Delete(_loadSaves[_loadSelectedIndex].Item1);
                        _loadSaves.RemoveAt(_loadSelectedIndex);
                        // Clamps the selection after a removal. Example: with 3 saves, deleting
                        // index 2 leaves 2 saves and moves the index to 1. Deleting the last save
                        // leaves the index at 0.
                        if (_loadSelectedIndex >= _loadSaves.Count && _loadSaves.Count > 0)
                            _loadSelectedIndex = _loadSaves.Count - 1;
                    }
                    catch
                    {
                    }
                }
                break;
            case Keys.Escape:
            case Keys.F12:
                _isLoadScreenActive = false;
                break;
        }
    }

    /// <summary>
    /// Rebuilds every icon and clears all assignments on each open, then restores icons from the
    /// current input assignments.
    /// </summary>
    private void OpenViewportSetup()
    {
        _isViewportSetupActive = true;
        VpLog($"OpenViewportSetup called, isLocalMode={isLocalMode}");
        _vpSetupIcons.Clear();
        Array.Fill(_vpSetupAssignments, null);

        // Each image is loaded once and kept. Its top-left pixel's colour becomes transparent, and
        // a missing file leaves the image null.
        if (_vpControllerImage == null)
        {
            string path = Path.Combine("Textures", "Misc", "Controller.png");
            if (File.Exists(path))
            {
                _vpControllerImage = new Bitmap(path);
                Color background = _vpControllerImage.GetPixel(0, 0);
                _vpControllerImage.MakeTransparent(background);
            }
        }

        if (_vpKeyboardImage == null)
        {
            string path = Path.Combine("Textures", "Misc", "Keyboard.png");
            if (File.Exists(path))
            {
                _vpKeyboardImage = new Bitmap(path);
                Color background = _vpKeyboardImage.GetPixel(0, 0);
                _vpKeyboardImage.MakeTransparent(background);
            }
        }

        if (_vpBoxImage == null)
        {
            string path = Path.Combine("Textures", "Misc", "ViewPortBox.png");
            if (File.Exists(path))
            {
                _vpBoxImage = new Bitmap(path);
                Color background = _vpBoxImage.GetPixel(0, 0);
                _vpBoxImage.MakeTransparent(background);
            }
        }

        // Controller icons get the XInput slot that answered as DeviceIndex, the index that
        // PollControllersForViewportSetup and the player mapping look them up by.
        for (uint i = 0; i < 4; i++)
        {
            if (XInput.GetState(i, out XInputState _))
                _vpSetupIcons.Add(new ViewportSetupIcon { Type = InputDeviceType.Controller, DeviceIndex = (int)i, X = 0.5f, Y = 0.5f });
        }

        // There is one icon per keyboard layout that HandleViewportSetupInput moves, numbered 0 to
        // 3.
        const int keyboardCount = 4;
        for (int i = 0; i < keyboardCount; i++)
            _vpSetupIcons.Add(new ViewportSetupIcon { Type = InputDeviceType.Keyboard, DeviceIndex = i, X = 0.5f, Y = 0.5f });

        // A saved assignment whose device has no icon, such as a controller that did not answer
        // above, is dropped. Matching icons are placed on their viewport's centre.
        foreach (InputAssignment assignment in _inputAssignments)
        {
            for (int i = 0; i < _vpSetupIcons.Count; i++)
            {
                ViewportSetupIcon icon = _vpSetupIcons[i];
                if (icon.Type == assignment.DeviceType && icon.DeviceIndex == assignment.DeviceIndex)
                {
                    icon.AssignedViewport = assignment.ViewportIndex;
                    _vpSetupAssignments[assignment.ViewportIndex] = i;
                    icon.X = VpSetupCenters[assignment.ViewportIndex][0];
                    icon.Y = VpSetupCenters[assignment.ViewportIndex][1];
                    break;
                }
            }
        }
    }

    /// <summary>
    /// The key is added to the held set first, so a later key can combine with it into a diagonal.
    /// </summary>
    private void HandleViewportSetupInput(Keys key)
    {
        if (!_isViewportSetupActive)
            return;

        VpLog($"INPUT key={key}");
        _vpSetupHeldKeys.Add(key);

        // Escape or F12 closes setup without applying anything.
        if (key == Keys.Escape || key == Keys.F12)
        {
            _isViewportSetupActive = false;
            _vpSetupHeldKeys.Clear();
            return;
        }

        if (key == Keys.Space || key == Keys.Return || key == Keys.NumPad0)
        {
            ApplyViewportSetupAssignments();
            _isViewportSetupActive = false;
            _vpSetupHeldKeys.Clear();
            return;
        }

        // Each call acts only when the key belongs to its layout: 0 WASD, 1 arrows, 2 IJKL, 3
        // TFGH.
        MoveVpSetupKeyboardIcon(0, key, Keys.W, Keys.A, Keys.S, Keys.D);
        MoveVpSetupKeyboardIcon(1, key, Keys.Up, Keys.Left, Keys.Down, Keys.Right);
        MoveVpSetupKeyboardIcon(2, key, Keys.I, Keys.J, Keys.K, Keys.L);
        MoveVpSetupKeyboardIcon(3, key, Keys.T, Keys.F, Keys.G, Keys.H);
        EnforceVpSetupInvariant();
    }

    private static void VpLog(string msg)
    {
        Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [VpSetup] {msg}");
    }

    /// <summary>
    /// Moves one keyboard icon: an assigned icon can only be ejected back to the centre, and an
    /// unassigned icon snaps into a free viewport.
    /// </summary>
    private void MoveVpSetupKeyboardIcon(int kbIndex, Keys key, Keys up, Keys left, Keys down, Keys right)
    {
        ViewportSetupIcon icon = _vpSetupIcons.FirstOrDefault(ic => ic.Type == InputDeviceType.Keyboard && ic.DeviceIndex == kbIndex);
        if (icon == null)
            return;

        bool goUp = key == up;
        bool goDown = key == down;
        bool goLeft = key == left;
        bool goRight = key == right;
        if (!goUp && !goDown && !goLeft && !goRight)
            return;

        VpLog($"KB{kbIndex} key={key} pos=({icon.X:F2},{icon.Y:F2}) assigned={icon.AssignedViewport} assignments=[{_vpSetupAssignments[0]},{_vpSetupAssignments[1]},{_vpSetupAssignments[2]},{_vpSetupAssignments[3]}] held=[{string.Join(",", _vpSetupHeldKeys)}]");

        // While assigned, a key that does not count as toward the centre does nothing.
        if (icon.AssignedViewport >= 0)
        {
            if (IsMovementTowardCenter(icon.AssignedViewport, goLeft, goRight, goUp, goDown))
            {
                VpLog($"KB{kbIndex} EJECT from vp{icon.AssignedViewport}");
                _vpSetupAssignments[icon.AssignedViewport] = null;
                icon.AssignedViewport = -1;
                icon.X = 0.5f;
                icon.Y = 0.5f;
            }
            return;
        }

        // Combine with keys still held to allow diagonal targeting.
        if (!goLeft && !goRight)
        {
            goLeft = IsVpSetupKeyHeld(kbIndex, left);
            goRight = IsVpSetupKeyHeld(kbIndex, right);
        }
        if (!goUp && !goDown)
        {
            goUp = IsVpSetupKeyHeld(kbIndex, up);
            goDown = IsVpSetupKeyHeld(kbIndex, down);
        }

        bool horizontal = goLeft | goRight;
        bool vertical = goUp | goDown;
        if (!horizontal && !vertical)
            return;

        // A single axis maps onto a diagonal: left or up gives viewport 0, and right or down gives
        // viewport 3.
        if (horizontal && !vertical)
        {
            goUp = goLeft;
            goDown = goRight;
        }
        else if (vertical && !horizontal)
        {
            goLeft = goUp;
            goRight = goDown;
        }

        // Left with up is 0, right adds 1, and down adds 2. Example: holding W, then pressing D
        // gives 1 + 0 = 1. When both left and right are set, left wins.
        int targetVp = (goLeft ? 0 : 1) + (goUp ? 0 : 2);
        VpLog($"KB{kbIndex} wants vp{targetVp} goL={goLeft} goR={goRight} goU={goUp} goD={goDown} taken={_vpSetupAssignments[targetVp].HasValue}");

        if (_vpSetupAssignments[targetVp].HasValue)
        {
            VpLog($"KB{kbIndex} BLOCKED: vp{targetVp} taken by icon {_vpSetupAssignments[targetVp]}");
            return;
        }

        // Checks the icons as well as the slot array, because the two can differ until
        // EnforceVpSetupInvariant rebuilds the array.
        if (_vpSetupIcons.Any(ic => ic != icon && ic.AssignedViewport == targetVp))
        {
            VpLog($"KB{kbIndex} BLOCKED: another icon has AssignedViewport={targetVp}");
            return;
        }

        VpLog($"KB{kbIndex} SNAP to vp{targetVp}");
        icon.X = VpSetupCenters[targetVp][0];
        icon.Y = VpSetupCenters[targetVp][1];
        icon.AssignedViewport = targetVp;
        // The slot stores the icon's index in _vpSetupIcons, not the device index.
        _vpSetupAssignments[targetVp] = _vpSetupIcons.IndexOf(icon);
    }

    /// <summary>
    /// True when both coordinates lie strictly within 0.12 of the centre, a square 0.24 wide.
    /// </summary>
    private static bool IsVpSetupNearCenter(ViewportSetupIcon icon)
    {
        return Math.Abs(icon.X - 0.5f) < 0.12f && Math.Abs(icon.Y - 0.5f) < 0.12f;
    }

    /// <summary>
    /// Only the shared held-key set is checked, and kbIndex has no effect on the result.
    /// </summary>
    private bool IsVpSetupKeyHeld(int kbIndex, Keys key)
    {
        return _vpSetupHeldKeys.Contains(key);
    }

    /// <summary>
    /// Reads the current state of each connected controller on every call. Stick movement follows
    /// the same eject and snap rules as the keyboard icons, and the first controller found with A
    /// or B held ends setup.
    /// </summary>
    internal void PollControllersForViewportSetup()
    {
        if (!_isViewportSetupActive)
            return;

        const float step = 0.28f;
        const ushort confirmButton = XInputGamepad.A;
        const ushort cancelButton = XInputGamepad.B;

        for (int controllerIndex = 0; controllerIndex < 4; controllerIndex++)
        {
            if (!XInput.GetState((uint)controllerIndex, out XInputState state))
                continue;

            int index = controllerIndex;
            ViewportSetupIcon icon = _vpSetupIcons.FirstOrDefault(ic => ic.Type == InputDeviceType.Controller && ic.DeviceIndex == index);
            if (icon == null)
                continue;

            // Dividing by 32768 gives about -1 to 1, and 0.3 is the dead zone. Example: ThumbLX
            // 16384 gives 0.5, which counts as right. Only the sign of step matters.
            float stickX = state.Gamepad.ThumbLX / 32768f;
            float stickY = state.Gamepad.ThumbLY / 32768f;
            float moveX = 0f;
            float moveY = 0f;

            if (stickX < -0.3f)
                moveX = -step;
            else if (stickX > 0.3f)
                moveX = step;

            // Stick Y is positive when pushed up, so it is negated so that up means a negative
            // moveY, as on screen.
            if (stickY > 0.3f)
                moveY = -step;
            else if (stickY < -0.3f)
                moveY = step;

            if (moveX != 0f || moveY != 0f)
            {
                if (icon.AssignedViewport >= 0)
                {
                    if (IsMovementTowardCenter(icon.AssignedViewport, moveX < 0f, moveX > 0f, moveY < 0f, moveY > 0f))
                    {
                        _vpSetupAssignments[icon.AssignedViewport] = null;
                        icon.AssignedViewport = -1;
                        icon.X = 0.5f;
                        icon.Y = 0.5f;
                    }
                }
                else
                {
                    bool goLeft = moveX < 0f;
                    bool goRight = moveX > 0f;
                    bool goUp = moveY < 0f;
                    bool goDown = moveY > 0f;

                    if (goLeft | goRight | goUp | goDown)
                    {
                        if ((goLeft | goRight) && !goUp && !goDown)
                        {
                            goUp = goLeft;
                            goDown = goRight;
                        }
                        else if ((goUp | goDown) && !goLeft && !goRight)
                        {
                            goLeft = goUp;
                            goRight = goDown;
                        }

                        int targetVp = (goLeft ? 0 : 1) + (goUp ? 0 : 2);
                        // A blocked target skips the rest of this controller's iteration,
                        // including its A and B checks for this poll.
                        if (_vpSetupAssignments[targetVp].HasValue
                            || _vpSetupIcons.Any(ic => ic != icon && ic.AssignedViewport == targetVp))
                            continue;

                        icon.X = VpSetupCenters[targetVp][0];
                        icon.Y = VpSetupCenters[targetVp][1];
                        icon.AssignedViewport = targetVp;
                        _vpSetupAssignments[targetVp] = _vpSetupIcons.IndexOf(icon);
                    }
                }
            }

            // The buttons are read as held state, not as a new press, and ending setup here
            // returns before EnforceVpSetupInvariant runs.
            if (state.Gamepad.IsButtonPressed(confirmButton))
            {
                ApplyViewportSetupAssignments();
                _isViewportSetupActive = false;
                return;
            }

            if (state.Gamepad.IsButtonPressed(cancelButton))
            {
                _isViewportSetupActive = false;
                return;
            }
        }

        EnforceVpSetupInvariant();
    }

    /// <summary>
    /// Rebuilds the viewport slots from the icons in list order, so the first icon that claims a
    /// viewport keeps it. A later one is reset to the centre. Example: icons 2 and 5 both on
    /// viewport 1 leave slot 1 with icon 2, and icon 5 goes unassigned.
    /// </summary>
    private void EnforceVpSetupInvariant()
    {
        Array.Fill(_vpSetupAssignments, null);

        for (int i = 0; i < _vpSetupIcons.Count; i++)
        {
            ViewportSetupIcon icon = _vpSetupIcons[i];
            // Viewport indexes outside 0 to 3 count as unassigned, and the icon is moved back to
            // the centre.
            if (icon.AssignedViewport >= 0 && icon.AssignedViewport < 4)
            {
                if (!_vpSetupAssignments[icon.AssignedViewport].HasValue)
                {
                    _vpSetupAssignments[icon.AssignedViewport] = i;
                    icon.X = VpSetupCenters[icon.AssignedViewport][0];
                    icon.Y = VpSetupCenters[icon.AssignedViewport][1];
                }
                else
                {
                    VpLog($"INVARIANT FIX: icon {i} ({icon.Type}{icon.DeviceIndex}) conflict at vp{icon.AssignedViewport}, resetting to center");
                    icon.AssignedViewport = -1;
                    icon.X = 0.5f;
                    icon.Y = 0.5f;
                }
            }
            else
            {
                if (Math.Abs(icon.X - 0.5f) > 0.01f || Math.Abs(icon.Y - 0.5f) > 0.01f)
                    VpLog($"INVARIANT FIX: icon {i} ({icon.Type}{icon.DeviceIndex}) unassigned but at ({icon.X:F2},{icon.Y:F2}), resetting to center");

                icon.AssignedViewport = -1;
                icon.X = 0.5f;
                icon.Y = 0.5f;
            }
        }
    }
}
