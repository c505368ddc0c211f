/*
 * Runs the game on the SDL platform path. RunSDL creates a GameWindow and attaches handlers for
 * keyboard, mouse, touch, controller buttons and analog sticks. It then loops: poll events,
 * advance the game through UpdateGameStep, and present a frame from RenderGameFrame or from the
 * world map or congratulations screen. The handlers and the loop share the form's mode flags
 * (_screenMode, _isPaused, _isLoadScreenActive, _isViewportSetupActive, isLocalMode). Input
 * reaches a game by adding keys to, or removing them from, that game's Pressedkeys, so keyboard,
 * d-pad and stick all feed the same held-key sets. GetControllerPlayerKeys and
 * MapControllerButtonToKeys turn each of the four controller slots into one of four keyboard
 * layouts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using SkiaSharp;
using System.Windows.Forms;
using Common.Rendering; // Compatibility shim + real game classes
using Common.Bot;
using Common.Input;
using Common.Protocol;
using Common.Platform;
namespace Common
{
    public partial class Form1 : Form, IBotEnvironment
    {
        // ─── SDL render loop (set from ManagedGame.Program.Main before calling Application.Run) ───

        /// <summary>
        /// Custom render loop for the SDL platform path.
        /// </summary>
        internal override void RunSDL()
        {
            _sdlModeActive = true;
            Visible = true;
            // The SDL mode flag is raised and any shared SDL window is destroyed before the
            // GameWindow below is created.
            DestroySharedSdlWindow();
            // When using WindowSizeOverride (e.g. thumbnail 320×200), always start NOT
            // exclusive-fullscreen.  Exclusive fullscreen at a non-native resolution switches
            // the actual display mode.
            bool useExclusive = !WindowSizeOverride.IsSet && IsMenuFullscreen;
            // If WindowSizeOverride is set, use it directly — this ensures thumbnail captures
            // always render at the correct small size (e.g. 320×200).
            int width  = WindowSizeOverride.IsSet ? WindowSizeOverride.Width  : Common.Rendering.RenderingConfig.DefaultWindowWidth;
            int height = WindowSizeOverride.IsSet ? WindowSizeOverride.Height : Common.Rendering.RenderingConfig.DefaultWindowHeight;
            // The window is disposed in the finally block, so every way out of the loop, including
            // the early returns on termination, releases it.
            var window = new Common.Platform.GameWindow("HG", width, height, useExclusive);
            // The handlers are attached inside the try, so the window is disposed even if wiring
            // them or the loop throws.
            try
            {
                // Keyboard -> InputManager + local key handling
                window.OnKey += (scancode, isDown) =>
                {
                    // Forward raw key event to InputManager
                    InputManager.HandleKey(scancode, isDown);

                    // DEMO MODE: any key press closes the demo
                    if (autoDemoMode && isDown)
                    {
                        // This check runs before ScanCodeToKeys, so any key ends the demo, even
                        // one with no mapping. demoCloseRequested is also part of the main loop's
                        // condition.
                        demoCloseRequested = true;
                        window.RequestClose();
                        return;
                    }

                    // Congratulations screen: any key press restarts the campaign
                    if (_screenMode == ScreenMode.Congratulations && isDown)
                    {
                        // The restart flag is set before the close request, so it is already in
                        // place when the loop ends and RunSDL returns.
                        CampaignCompleteRestart = true;
                        window.RequestClose();
                        return;
                    }

                    // Scancodes that ScanCodeToKeys does not list come back as Keys.None and stop
                    // here. They never reach Pressedkeys, the HUD or the function-key switch.
                    Keys key = ScanCodeToKeys(scancode);
                    if (key == Keys.None) return;

                    // World map navigation — bypass normal key routing entirely
                    if (_screenMode == ScreenMode.WorldMap)
                    {
                        // On the world map the key goes only to the map screen, on both press and
                        // release, and never to any game's Pressedkeys. If there is no map screen,
                        // the key is swallowed.
                        if (_worldMapScreen != null)
                        {
                            if (isDown)
                                _worldMapScreen.HandleKeyDown(key);
                            else
                                _worldMapScreen.HandleKeyUp(key);
                        }
                        return;
                    }

                    // Update Pressedkeys for held-key state
                    if (isLocalMode)
                    {
                        // During viewport setup a key press only moves an icon and never reaches a
                        // player's Pressedkeys. A release clears the setup's held set and still
                        // goes on, so a key held since before the setup (the Return that chose it)
                        // is released.
                        if (_isViewportSetupActive)
                        {
                            if (isDown) { HandleViewportSetupInput(key); return; }
                            _vpSetupHeldKeys.Remove(key);
                        }
                        // GetPlayerForKey gives 0 or less for a key that no player owns. A player
                        // number with no entry in localModeGames is skipped too. What gets stored
                        // is the key MapKeyForPlayer returns for that player.
                        int pNum = GetPlayerForKey(key);
                        if (pNum > 0 && localModeGames.TryGetValue(pNum, out Game? playerGame))
                        {
                            var mappedKey = MapKeyForPlayer(key, pNum);
                            // The Contains check keeps Pressedkeys free of duplicates. One Remove
                            // on release therefore clears the key, even if several key-down events
                            // arrived while it was held.
                            if (isDown) { if (!playerGame.Pressedkeys.Contains(mappedKey)) playerGame.Pressedkeys.Add(mappedKey); }
                            else playerGame.Pressedkeys.Remove(mappedKey);
                        }
                    }
                    else
                    {
                        // In single-player and network mode there is only one game to feed, so
                        // WASD+Space drive it in its player's key set.
                        var localKey = MapKeyForLocalPlayer(key);
                        // localGame gets the key from MapKeyForLocalPlayer, with the same
                        // no-duplicate rule as the local path.
                        if (isDown) { if (!localGame.Pressedkeys.Contains(localKey)) localGame.Pressedkeys.Add(localKey); }
                        else localGame.Pressedkeys.Remove(localKey);
                    }

                    // Held-key state has already been updated by this point, even while a pause or
                    // load screen is open. The menu checks below only keep a press away from the
                    // HUD and the function keys, not from Pressedkeys.
                    if (isDown)
                    {
                        // Viewport setup is checked again here for single-player and network mode,
                        // where the isLocalMode branch above did not run.
                        if (_isViewportSetupActive) { HandleViewportSetupInput(key); return; }
                        // If both are set, the load screen takes the press before the pause menu.
                        // Either one consumes it before HUD and function-key handling.
                        if (_isLoadScreenActive) { HandleLoadInput(key); return; }
                        if (_isPaused) { HandlePauseInput(key); return; }
                        // These four are the action keys of the four key layouts, matching
                        // controller slots 0 to 3 in MapControllerButtonToKeys. A press marks the
                        // key's owner as holding action, which tab cycling needs.
                        if (key == Keys.Space || key == Keys.NumPad0
                            || key == Keys.M || key == Keys.Return)
                        {
                            int pNum = GetPlayerForKey(key);
                            if (pNum > 0)
                            {
                                spaceHeldPerPlayer[pNum] = true;
                                if (hudEnabled)
                                {
                                    // In local mode the HUD belongs to the key's owner. Otherwise
                                    // there is a single HUD, for localGame's player, whichever
                                    // layout the key came from.
                                    int hudPlayer = isLocalMode ? pNum : localGame.PlayerNumber;
                                    if (hudPlayer > 0)
                                        HudRenderer.HandleActionPress(hudPlayer);
                                }
                            }
                        }

                        // A+Left/B+Right: tab cycling while action key is held.
                        if (hudEnabled)
                        {
                            // pNum comes from the direction key itself. A tab step happens only
                            // when that same player has an action key marked in
                            // spaceHeldPerPlayer. Left and right keys from all four layouts are
                            // recognised.
                            int pNum = GetPlayerForKey(key);
                            bool isLeft  = key == Keys.A || key == Keys.Left  || key == Keys.J || key == Keys.F;
                            bool isRight = key == Keys.D || key == Keys.Right || key == Keys.L || key == Keys.H;
                            if (pNum > 0 && spaceHeldPerPlayer[pNum])
                            {
                                if (isLeft)
                                {
                                    int hudPlayer = isLocalMode ? pNum : localGame.PlayerNumber;
                                    if (hudPlayer > 0) HudRenderer.CycleTabLeft(hudPlayer);
                                }
                                else if (isRight)
                                {
                                    int hudPlayer = isLocalMode ? pNum : localGame.PlayerNumber;
                                    if (hudPlayer > 0) HudRenderer.CycleTabRight(hudPlayer);
                                }
                            }
                        }

                        // Function keys act whatever the game mode, once none of the menu or setup
                        // states above has taken the press.
                        switch (key)
                        {
                            case Keys.F10:
                            case Keys.F11:
                                break;
                            case Keys.Escape:
                                // Escape is the universal fullscreen exit — always toggle.
                                window.ToggleFullscreen();
                                break;
                            // The when guard sends Return to this case only while an Alt key is
                            // held. A plain Return leaves the switch with only the action-key
                            // handling above applied.
                            case Keys.Return when window.IsKeyDown(226) || window.IsKeyDown(230): // Alt+Enter (left or right Alt)
                                window.ToggleFullscreen();
                                break;
                            case Keys.F1:
                                // Toggle multiview
                                multiviewEnabled = !multiviewEnabled;
                                break;
                            case Keys.F2:
                                hudEnabled = !hudEnabled;
                                break;
                            case Keys.F3:
                                debugOverlayEnabled = !debugOverlayEnabled;
                                break;
                            case Keys.F4:
                                CycleHiResMode();
                                break;
                            case Keys.F5:
                                CycleRenderResolutionMode();
                                break;
                            case Keys.F6:
                                CycleWindowSizeMode();
                                // The SDL window is resized to the form's ClientSize after
                                // CycleWindowSizeMode has run.
                                window.SetSize(ClientSize.Width, ClientSize.Height);
                                break;
                            case Keys.F7:
                                // The local flag and TouchOverlayRenderer.ForceShow are flipped
                                // together, so they hold the same value after each press.
                                touchOverlayDebug = !touchOverlayDebug;
                                Common.Platform.TouchOverlayRenderer.ForceShow = touchOverlayDebug;
                                break;
                            case Keys.F8:
                                CycleGraphicsPresetMode();
                                break;
                            case Keys.F9:
                                // Fog and the checkerboard floor (D0) are static settings on
                                // Renderer3D, so one press changes them for every game it draws.
                                Common.Rendering.Renderer3D.FogEnabled = !Common.Rendering.Renderer3D.FogEnabled;
                                break;
                            case Keys.F12:
                                // F12 opens the pause menu, the same call the controller Start
                                // button makes.
                                ShowPauseMenu();
                                break;
                            case Keys.D0:
                                Common.Rendering.Renderer3D.UseCheckerboardFloor = !Common.Rendering.Renderer3D.UseCheckerboardFloor;
                                break;
                        }
                    }
                    else
                    {
                        // Release key — clear cooldown state
                        if (key == Keys.Space || key == Keys.NumPad0
                            || key == Keys.M || key == Keys.Return)
                        {
                            // A release clears the player's held-action flag and both tab-consumed
                            // flags. The press path in this handler does not set the consumed
                            // flags.
                            int pNum = GetPlayerForKey(key);
                            if (pNum > 0)
                            {
                                spaceHeldPerPlayer[pNum] = false;
                                // Reset double-tap state when action is released.
                                tabCycleLeftConsumedPerPlayer[pNum] = false;
                                tabCycleRightConsumedPerPlayer[pNum] = false;
                            }
                        }
                    }
                };

                // Mouse clicks -> pause menu selection
                window.OnMouseButton += (x, y, btn) =>
                {
                    // A left click (button 1) is hit-tested against the pause items only for a
                    // local pause; a remote pause ignores clicks. Window pixels are scaled to the
                    // pause render size. For example, a 1280-wide window with a 640-wide pause
                    // image gives sx = 0.5, so a click at x = 400 is tested at x = 200.
                    if (btn == 1 && _isPaused && !_isRemotePaused)
                    {
                        // When the window reports a zero size, the starting width and height are
                        // used instead, which also keeps the divisions below from dividing by
                        // zero.
                        int w = window.Width > 0 ? window.Width : width;
                        int h = window.Height > 0 ? window.Height : height;
                        // If no pause render size has been recorded yet, the scale is 1 and clicks
                        // are tested in window pixels.
                        float sx = _pauseRenderWidth  > 0 ? (float)_pauseRenderWidth  / w : 1f;
                        float sy = _pauseRenderHeight > 0 ? (float)_pauseRenderHeight / h : 1f;
                        float mx = x * sx, my = y * sy;
                        // The first item whose rectangle contains the point wins. Points on the
                        // edges count as inside.
                        for (int i = 0; i < _pauseItemRects.Length; i++)
                        {
                            var pr = _pauseItemRects[i];
                            if (mx >= pr.X && mx <= pr.X + pr.Width &&
                                my >= pr.Y && my <= pr.Y + pr.Height)
                            {
                                _pauseSelectedIndex = i;
                                ExecutePauseSelection();
                                return;
                            }
                        }
                        // Click outside items → resume
                        _isPaused = false;
                        // A click outside every item resumes locally and, when a network session
                        // exists, sends an unpause through it.
                        _networkSession?.SendUnpause();
                    }
                    else if (btn == 1 && _screenMode == ScreenMode.WorldMap && _worldMapScreen != null)
                    {
                        // The world map gets raw window pixels and the window size, unlike pause
                        // clicks, which are rescaled.
                        int w = window.Width  > 0 ? window.Width  : width;
                        int h = window.Height > 0 ? window.Height : height;
                        _worldMapScreen.HandleMouseClick(x, y, w, h);
                    }
                };

                // Touch -> pause menu selection, or world map tap
                window.OnFingerDown += (nx, ny, fingerId) =>
                {
                    // Touch follows the mouse rules, but its coordinates arrive normalised. For nx
                    // = 0.5 on a 1280-wide window with a 640-wide pause image, tx = 0.5 × 1280 ×
                    // 0.5 = 320.
                    if (_isPaused && !_isRemotePaused)
                    {
                        int w = window.Width > 0 ? window.Width : width;
                        int h = window.Height > 0 ? window.Height : height;
                        float sx = _pauseRenderWidth  > 0 ? (float)_pauseRenderWidth  / w : 1f;
                        float sy = _pauseRenderHeight > 0 ? (float)_pauseRenderHeight / h : 1f;
                        // nx/ny are 0–1 normalised coords; convert to SDL pixels then downscale
                        float tx = nx * w * sx;
                        float ty = ny * h * sy;
                        // hit stands in for the mouse handler's early return, because resuming
                        // must happen only when no item matched.
                        bool hit = false;
                        for (int i = 0; i < _pauseItemRects.Length; i++)
                        {
                            var pr = _pauseItemRects[i];
                            if (tx >= pr.X && tx <= pr.X + pr.Width &&
                                ty >= pr.Y && ty <= pr.Y + pr.Height)
                            {
                                _pauseSelectedIndex = i;
                                ExecutePauseSelection();
                                hit = true;
                                break;
                            }
                        }
                        if (!hit)
                        {
                            // Touch outside any item → resume
                            _isPaused = false;
                            _networkSession?.SendUnpause();
                        }
                    }
                    else if (_screenMode == ScreenMode.WorldMap && _worldMapScreen != null)
                    {
                        int w = window.Width  > 0 ? window.Width  : width;
                        int h = window.Height > 0 ? window.Height : height;
                        // World map taps are converted to whole window pixels, truncating the
                        // fraction, before HandleTouchTap.
                        int px = (int)(nx * w);
                        int py = (int)(ny * h);
                        _worldMapScreen.HandleTouchTap(px, py, w, h);
                    }
                };

                // Controller buttons -> pause menu, HUD tabs and player keys
                bool[] _sdlActionHeld    = new bool[4];
                // Per-slot state captured by both the button and the axis handlers below: whether
                // A is held, and whether a tab-left or tab-right step has already fired during the
                // current hold. Index 0 to 3 is the controller slot.
                bool[] _sdlTabLeftHeld   = new bool[4];
                bool[] _sdlTabRightHeld  = new bool[4];
                // A button event passes through a fixed chain: demo close, congratulations
                // restart, Start to pause, B to resume a local pause, viewport setup, pause
                // navigation, HUD tabs, then key injection. Most stages return once they act.
                window.OnControllerButton += (idx, btn, isDown) =>
                {
                    // Forward controller button event to InputManager
                    InputManager.HandleControllerButton(idx, btn, isDown);

                    // DEMO MODE: any button press closes the demo
                    if (autoDemoMode && isDown)
                    {
                        demoCloseRequested = true;
                        window.RequestClose();
                        return;
                    }

                    // Congratulations screen: button press restarts the game
                    if (_screenMode == ScreenMode.Congratulations && isDown)
                    {
                        CampaignCompleteRestart = true;
                        window.RequestClose();
                        return;
                    }

                    // Start opens the pause menu from any state that gets this far.
                    if (btn == SDL2.SDL_CONTROLLER_BUTTON_START && isDown) { ShowPauseMenu(); return; }
                    // B closes a local pause before any other pause routing.
                    if (btn == SDL2.SDL_CONTROLLER_BUTTON_B && isDown && _isPaused) { _isPaused = false; return; }
                    // During viewport setup, B leaves setup without applying, A applies the
                    // assignments and leaves, and every other press is swallowed. Releases fall
                    // through to the routing below.
                    if (_isViewportSetupActive && isDown)
                    {
                        if (btn == SDL2.SDL_CONTROLLER_BUTTON_B) { _isViewportSetupActive = false; return; }
                        if (btn == SDL2.SDL_CONTROLLER_BUTTON_A)
                        {
                            ApplyViewportSetupAssignments();
                            _isViewportSetupActive = false;
                            return;
                        }
                        return;
                    }

                    // When pause menu is open, forward all button events to the pause menu.
                    if (_isPaused && isDown)
                    {
                        // The pause menu gets the button as the slot's keyboard key, so the d-pad
                        // and A act like that layout's direction and action keys. Buttons with no
                        // key are dropped.
                        var pauseKey = MapControllerButtonToKeys(idx, btn);
                        if (pauseKey != Keys.None) HandlePauseInput(pauseKey);
                        return;
                    }

                    // Action button (A) hold state — used for A+Left/B+Right tab cycling.
                    if (btn == SDL2.SDL_CONTROLLER_BUTTON_A)
                    {
                        // Releasing A also clears both tab flags, so the next hold can cycle
                        // again.
                        _sdlActionHeld[idx] = isDown;
                        if (!isDown) { _sdlTabLeftHeld[idx] = false; _sdlTabRightHeld[idx] = false; }
                        if (isDown && hudEnabled)
                        {
                            // The HUD owner is the player mapped in _controllerToPlayer. An
                            // unmapped slot, or an empty map, gives player idx + 1, so slot 0 is
                            // player 1.
                            int hudP = _controllerToPlayer.Count > 0 &&
                                       _controllerToPlayer.TryGetValue(idx, out int hp) ? hp : idx + 1;
                            HudRenderer.HandleActionPress(hudP);
                        }
                    }
                    // A held + Left/Right: single tab left/right per press (hold is ignored).
                    if (_sdlActionHeld[idx] && hudEnabled && isDown)
                    {
                        // With A held, each d-pad direction steps the tab once per press, and its
                        // flag blocks repeats until that d-pad button or A is released. Such a
                        // press returns before key injection, so it does not move the player.
                        int hudPlayer = _controllerToPlayer.Count > 0 &&
                                        _controllerToPlayer.TryGetValue(idx, out int hp) ? hp : idx + 1;
                        if (btn == SDL2.SDL_CONTROLLER_BUTTON_DPAD_LEFT && !_sdlTabLeftHeld[idx])
                        {
                            _sdlTabLeftHeld[idx] = true;
                            HudRenderer.CycleTabLeft(hudPlayer);
                            return;
                        }
                        if (btn == SDL2.SDL_CONTROLLER_BUTTON_DPAD_RIGHT && !_sdlTabRightHeld[idx])
                        {
                            _sdlTabRightHeld[idx] = true;
                            HudRenderer.CycleTabRight(hudPlayer);
                            return;
                        }
                    }
                    // Releases clear the d-pad tab flags whether or not A is held. They then
                    // continue to key injection, so the d-pad key is also removed from
                    // Pressedkeys.
                    if (!isDown)
                    {
                        if (btn == SDL2.SDL_CONTROLLER_BUTTON_DPAD_LEFT)  _sdlTabLeftHeld[idx]  = false;
                        if (btn == SDL2.SDL_CONTROLLER_BUTTON_DPAD_RIGHT) _sdlTabRightHeld[idx] = false;
                    }

                    // MapControllerButtonToKeys picks the layout from slot idx, while ctrlPlayer
                    // below comes from _controllerToPlayer. In local mode the key is then passed
                    // through MapKeyForPlayer for that player.
                    Keys key = MapControllerButtonToKeys(idx, btn);
                    if (key == Keys.None) return;

                    // Route controller input through the same pressed-key state
                    // the local path uses, so multiple players can press
                    // their own direction and fire keys at the same time.
                    int ctrlPlayer = _controllerToPlayer.Count > 0 &&
                            _controllerToPlayer.TryGetValue(idx, out int ctrlP)
                        ? ctrlP : idx + 1;
                    if (isLocalMode)
                    {
                        var mappedKey = MapKeyForPlayer(key, ctrlPlayer);
                        if (localModeGames.TryGetValue(ctrlPlayer, out Game? lg))
                        {
                            if (isDown)
                            {
                                if (!lg.Pressedkeys.Contains(mappedKey))
                                    lg.Pressedkeys.Add(mappedKey);
                            }
                            else
                            {
                                lg.Pressedkeys.Remove(mappedKey);
                            }
                        }
                    }
                    else
                    {
                        // Outside local mode, the slot's layout key goes straight into
                        // localGame.Pressedkeys. Unlike keyboard input, it does not pass through
                        // MapKeyForLocalPlayer.
                        if (isDown)
                        {
                            if (!localGame.Pressedkeys.Contains(key))
                                localGame.Pressedkeys.Add(key);
                        }
                        else
                        {
                            localGame.Pressedkeys.Remove(key);
                        }
                    }
                };

                // Controller analog stick -> InputManager
                bool[] _stickUpHeld   = new bool[4];
                // Per-slot edge state for stick navigation in menus, so a menu step fires only on
                // the change from centred to pushed.
                bool[] _stickDownHeld = new bool[4];
                window.OnControllerAxis += (idx, axis, value) =>
                {
                    // InputManager receives every axis event, including the ones the checks below
                    // ignore.
                    InputManager.HandleControllerAxis(idx, axis, value);

                    // Block stick input during viewport setup
                    if (_isViewportSetupActive && axis == SDL2.SDL_CONTROLLER_AXIS_LEFTY)
                        return;
                    // Both left-stick axes are ignored during setup. Other axes go on to the
                    // checks below.
                    if (_isViewportSetupActive && axis == SDL2.SDL_CONTROLLER_AXIS_LEFTX)
                        return;

                    // During pause menu or load screen, left stick vertical navigates menu
                    if ((_isPaused || _isLoadScreenActive) && axis == SDL2.SDL_CONTROLLER_AXIS_LEFTY)
                    {
                        // Values beyond ±8000 count as pushed; in between, neither direction is
                        // set. For example, 5000 clears both held flags, so the next push past the
                        // threshold moves the selection again.
                        bool up = value < -8000;
                        bool down = value > 8000;

                        if (up && !_stickUpHeld[idx])
                        {
                            if (_isLoadScreenActive) HandleLoadInput(Keys.Up);
                            else HandlePauseInput(Keys.Up);
                        }
                        if (down && !_stickDownHeld[idx])
                        {
                            if (_isLoadScreenActive) HandleLoadInput(Keys.Down);
                            else HandlePauseInput(Keys.Down);
                        }

                        // The held flags are stored after the checks, so holding the stick gives
                        // one step. Another step fires only after the value has come back inside
                        // the ±8000 band.
                        _stickUpHeld[idx] = up;
                        _stickDownHeld[idx] = down;
                        return;
                    }

                    // Normal gameplay: left stick drives player movement via key injection
                    int playerNumber = idx;
                    // Slot idx maps through _controllerToPlayer, or to idx + 1. In local mode that
                    // player's own game gets the keys; otherwise, or if that player has no game,
                    // localGame gets them.
                    if (_controllerToPlayer.Count > 0 && _controllerToPlayer.TryGetValue(idx, out int val))
                        playerNumber = val;
                    else
                        playerNumber = idx + 1;
                    Game g = (isLocalMode && localModeGames.TryGetValue(playerNumber, out Game gVal)) ? gVal : localGame;

                    // GetControllerPlayerKeys takes a 0-based slot, hence playerNumber - 1. The names follow
                    // its (Fwd, Back, Left, Right) tuple: vertical drives forwardKey and backKey,
                    // horizontal drives rightKey and leftKey.
                    var (forwardKey, backKey, leftKey, rightKey) = GetControllerPlayerKeys(playerNumber - 1);

                    // Vertical stick up injects forwardKey and down injects backKey. Each key is added or
                    // removed on every event, so centring the stick releases it.
                    if (axis == SDL2.SDL_CONTROLLER_AXIS_LEFTY) // Left stick vertical
                    {
                        // Both keys are recomputed on every vertical event. A value of -20000 adds
                        // forwardKey and removes backKey, and a value of 0 removes both.
                        if (value < -8000) // Up
                        {
                            if (!g.Pressedkeys.Contains(forwardKey))
                                g.Pressedkeys.Add(forwardKey);
                        }
                        else
                        {
                            g.Pressedkeys.Remove(forwardKey);
                        }

                        if (value > 8000) // Down
                        {
                            if (!g.Pressedkeys.Contains(backKey))
                                g.Pressedkeys.Add(backKey);
                        }
                        else
                        {
                            g.Pressedkeys.Remove(backKey);
                        }
                    }
                    else if (axis == SDL2.SDL_CONTROLLER_AXIS_LEFTX) // Left stick horizontal
                    {
                        // The horizontal axis uses the same ±8000 thresholds as the vertical axis.
                        bool left = value < -8000;
                        bool right = value > 8000;

                        // Action + stick L/R = cycle tabs for this controller
                        if (_sdlActionHeld[idx] && hudEnabled)
                        {
                            // With A held, the stick steps HUD tabs once per push, using the same
                            // flags as the d-pad. Both horizontal keys are removed, so no
                            // horizontal movement key stays held while A is down.
                            if (left && !_sdlTabLeftHeld[idx])
                            {
                                _sdlTabLeftHeld[idx] = true;
                                HudRenderer.CycleTabLeft(playerNumber);
                            }
                            if (right && !_sdlTabRightHeld[idx])
                            {
                                _sdlTabRightHeld[idx] = true;
                                HudRenderer.CycleTabRight(playerNumber);
                            }
                            // A flag clears when the stick leaves that side, which allows another
                            // step on the next push.
                            if (!left) _sdlTabLeftHeld[idx] = false;
                            if (!right) _sdlTabRightHeld[idx] = false;
                            // Ensure horizontal keys are not stuck
                            g.Pressedkeys.Remove(rightKey);
                            g.Pressedkeys.Remove(leftKey);
                            return;
                        }

                        // Horizontal stick left injects rightKey and right injects leftKey, using the same
                        // add-or-remove pattern as the vertical axis.
                        if (left)
                        {
                            if (!g.Pressedkeys.Contains(rightKey))
                                g.Pressedkeys.Add(rightKey);
                        }
                        else
                        {
                            g.Pressedkeys.Remove(rightKey);
                        }

                        if (right)
                        {
                            if (!g.Pressedkeys.Contains(leftKey))
                                g.Pressedkeys.Add(leftKey);
                        }
                        else
                        {
                            g.Pressedkeys.Remove(leftKey);
                        }
                    }
                };

                // Each pass polls input, updates the game and presents one frame.
                // demoCloseRequested ends the loop even while the window is still running. The
                // world map and congratulations screens sleep 16 ms per pass; gameplay sleeps 1 ms
                // after presenting.
                while (window.IsRunning && !IsDisposed && !demoCloseRequested)
                {
                    // TERM received: stop processing cleanly and exit
                    if (PlatformInfo.IsTerminationRequested)
                    {
                        window.RequestClose();
                        return;
                    }
                    // While the app is backgrounded nothing is polled, updated or drawn. The
                    // form's message queue is pumped every 100 ms, and termination is still
                    // checked on each pass.
                    if (PlatformInfo.IsBackgrounded)
                    {
                        if (PlatformInfo.IsTerminationRequested)
                        {
                            window.RequestClose();
                            return;
                        }
                        Application.DoEvents();
                        System.Threading.Thread.Sleep(100);
                        continue;
                    }
                    window.PollEvents();
                    InputManager.BeginFrame(); // reset cooldown tracking BEFORE polling so events are detected correctly
                    // Viewport setup polls controllers through its own routine instead of
                    // gamepadPoller, which is called only when it is not null.
                    if (_isViewportSetupActive)
                        PollControllersForViewportSetup();
                    else
                        gamepadPoller?.Poll();

                    // ── World map screen ──
                    if (_screenMode == ScreenMode.WorldMap)
                    {
                        if (_worldMapScreen != null)
                        {
                            // The world map is updated every pass with the current window size,
                            // falling back to the starting size when the window reports zero.
                            int wmW = window.Width > 0 ? window.Width : width;
                            int wmH = window.Height > 0 ? window.Height : height;
                            _worldMapScreen.Update(wmW, wmH);

                            // Host broadcasts crosshair position so client mirrors it in real-time
                            if (_networkSession != null && _networkSession.IsHost)
                            {
                                // Only the host sends the crosshair, once per pass, so roughly
                                // every 16 ms plus update and render time.
                                var crossHairPos = _worldMapScreen.CrosshairPosition;
                                _networkSession.SendWorldMapCrosshair(crossHairPos.X, crossHairPos.Y);
                            }

                            // A selection is checked before a cancel, and each flag is cleared
                            // before the event is sent, so the same choice is not reported again
                            // on the next pass. A pass that selects or cancels presents no frame.
                            if (_worldMapScreen.LevelSelected)
                            {
                                int selected = _worldMapScreen.SelectedLevel;
                                _worldMapScreen.LevelSelected = false;
                                _networkSession?.SendWorldMapLevelSelected(selected);
                                OnWorldMapLevelSelected?.Invoke(selected);
                            }
                            else if (_worldMapScreen.Cancelled)
                            {
                                _worldMapScreen.Cancelled = false;
                                _networkSession?.SendWorldMapCancelled();
                                OnWorldMapCancelled?.Invoke();
                            }
                            else
                            {
                                var wmBmp = _worldMapScreen.Render(wmW, wmH);
                                // The bitmap is disposed right after PresentFrame, so PresentFrame
                                // has to be finished with it by the time it returns.
                                window.PresentFrame(wmBmp.SKBitmap);
                                wmBmp.Dispose();
                            }
                        }
                        System.Threading.Thread.Sleep(16);
                        continue;
                    }

                    // ── Congratulations screen ──
                    if (_screenMode == ScreenMode.Congratulations)
                    {
                        // The congratulations screen is redrawn every pass at the window size.
                        // Leaving it depends on the key and button handlers, which request a
                        // close.
                        int cW = window.Width > 0 ? window.Width : width;
                        int cH = window.Height > 0 ? window.Height : height;
                        var cBmp = RenderCongratulationsFrame(cW, cH);
                        window.PresentFrame(cBmp.SKBitmap);
                        cBmp.Dispose();
                        System.Threading.Thread.Sleep(16);
                        continue;
                    }

                    // Pause and load screens stop the game update but not ambient sound or
                    // rendering, so the menu is drawn over the last game state.
                    if (!_isPaused && !_isLoadScreenActive)
                        UpdateGameStep();
                    AmbientSoundManager.Update();

                    // In local mode nothing is drawn until localGame has an AnimationController
                    // and Renderer3D holds game instances. Until then each pass only waits 16 ms.
                    if (isLocalMode && (localGame?.AnimationController == null || Renderer3D.GameInstances.Count == 0))
                    {
                        System.Threading.Thread.Sleep(16);
                        continue;
                    }

                    // The touch overlay is drawn after the HUD and menu overlays inside
                    // RenderGameFrame, so it sits on top of them.
                    Bitmap bmp = RenderGameFrame();
                    Common.Platform.TouchOverlayRenderer.DrawOverlay(bmp.SKBitmap);

                    window.PresentFrame(bmp.SKBitmap);
                    bmp.Dispose();

                    System.Threading.Thread.Sleep(1); // yield CPU
                }
            }
            finally
            {
                window?.Dispose();
            }
        }

        /// <summary>
        /// One game tick: bot input, then every local game's update and its shared player state
        /// (and, in network games, the local state sent to the others).
        /// </summary>
        internal void UpdateGameStep()
        {
            // A new level (SwitchToGame) starts with nobody through the exit.
            if (_exitPortalResetNeeded)
            {
                // The flag is cleared first, so the exited-player list is emptied once per
                // request.
                _exitPortalResetNeeded = false;
                Renderer3D.ExitedPlayers.Clear();
            }

            // Bot input runs before any game updates in the same tick.
            if (botEnabled)
            {
                UpdateBotInput();
            }

            if (isLocalMode)
            {
                // Every local game updates before any of them is copied into GameState, so each
                // player's shared state comes from the same tick.
                foreach (var lg in localModeGames.Values)
                    lg.Update();
                foreach (var kvp in localModeGames)
                {
                    var lg = kvp.Value;
                    // Games without an AnimationController are skipped, because the frame index is
                    // read from it.
                    if (lg.AnimationController != null)
                        GameState.UpdatePlayer(
                            lg.PlayerNumber, lg.PlayerPos, new Angle(lg.PlayerAngle),
                            lg.AnimationController.CurrentFrameIndex,
                            lg.IsRotating, lg.RotateLeftDirection, lg.CurrentFacingQuadrant,
                            lg.IsMoving, lg.CurrentSkyTexture, lg.IsFiring, lg.CurrentFloor);
                }
            }
            else
            {
                // Single-player or network mode
                localGame.Update();
                if (localGame.AnimationController != null)
                {
                    GameState.UpdatePlayer(
                        localGame.PlayerNumber, localGame.PlayerPos, new Angle(localGame.PlayerAngle),
                        localGame.AnimationController.CurrentFrameIndex,
                        localGame.IsRotating, localGame.RotateLeftDirection, localGame.CurrentFacingQuadrant,
                        localGame.IsMoving, localGame.CurrentSkyTexture, localGame.IsFiring, localGame.CurrentFloor);

                    // The network state object is built every tick, but it is only sent when the
                    // interval check below passes.
                    if (_networkSession != null)
                    {
                        var state = new PlayerNetworkState
                        {
                            PlayerNumber = localGame.PlayerNumber,
                            X = localGame.PlayerPos.X,
                            Y = localGame.PlayerPos.Y,
                            AngleDegrees = localGame.PlayerAngle,
                            FrameIndex = localGame.AnimationController.CurrentFrameIndex,
                            IsRotating = localGame.IsRotating,
                            RotateLeft = localGame.RotateLeftDirection,
                            FacingQuadrant = localGame.CurrentFacingQuadrant,
                            IsMoving = localGame.IsMoving,
                            SkyTexture = localGame.CurrentSkyTexture,
                            IsFiring = localGame.IsFiring,
                            CurrentFloor = localGame.CurrentFloor
                        };

                        // Sends are rate-limited with TickCount64. For a 50 ms interval, a tick 30
                        // ms after the last send sends nothing, and one 55 ms after it sends and
                        // restarts the timer.
                        long nowMs = Environment.TickCount64;
                        if (nowMs - _lastNetworkSendMs >= NetworkSendIntervalMs)
                        {
                            _lastNetworkSendMs = nowMs;
                            _networkSession.SendLocalState(state);

                            // Host: periodically send enemy positions.
                            if (_networkSession.IsHost && (nowMs - _lastEnemySyncMs) >= EnemySyncIntervalMs)
                            {
                                _lastEnemySyncMs = nowMs;
                                SendEnemySync();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The game frame with its overlays, at the render resolution.
        /// </summary>
        private Bitmap RenderGameFrame()
        {
            Bitmap bmp;
            // When every player is dead, the game-over frame replaces all views. Otherwise the
            // frame is either the multiview or the single localGame view with its HUD.
            if (AreAllPlayersDead())
                bmp = RenderGameOverFrame();
            else if (multiviewEnabled)
                bmp = RenderMultiviewFrame();
            else
            {
                // Single-player or network (Renderer3D.GameInstances has 1 entry)
                bmp = Renderer3D.DrawFrame(localGame);
                bmp = DrawHud(bmp, localGame.PlayerNumber, localGame.PlayerAngle, localGame);
            }

            // Overlays draw into the same bitmap in this order, so a later one covers an earlier
            // one.
            if (_isPaused)
                RenderPauseOverlay(bmp);
            if (_isLoadScreenActive)
                RenderLoadOverlay(bmp);
            if (_isViewportSetupActive)
                RenderViewportSetupOverlay(bmp);
            return bmp;
        }

        // ─── Key-Mapping: SDL Scancode → WinForms Keys ────────────
        private static Keys ScanCodeToKeys(int scancode)
        {
            // SDL_Scancode values (matching SDL_scancode.h)
            switch (scancode)
            {
                // Only the scancodes listed here map to a key. Every other scancode gives
                // Keys.None, which the key handler ignores.
                case SDL2.SDL_SCANCODE_W: return Keys.W;
                case SDL2.SDL_SCANCODE_A: return Keys.A;
                case SDL2.SDL_SCANCODE_S: return Keys.S;
                case SDL2.SDL_SCANCODE_D: return Keys.D;
                case SDL2.SDL_SCANCODE_SPACE: return Keys.Space;
                case SDL2.SDL_SCANCODE_ESCAPE: return Keys.Escape;
                case SDL2.SDL_SCANCODE_RETURN: return Keys.Return;
                case SDL2.SDL_SCANCODE_TAB: return Keys.Tab;
                case 76: return Keys.Delete; // SDL_SCANCODE_DELETE
                case SDL2.SDL_SCANCODE_UP: return Keys.Up;
                case SDL2.SDL_SCANCODE_DOWN: return Keys.Down;
                case SDL2.SDL_SCANCODE_LEFT: return Keys.Left;
                case SDL2.SDL_SCANCODE_RIGHT: return Keys.Right;
                case SDL2.SDL_SCANCODE_I: return Keys.I;
                case SDL2.SDL_SCANCODE_J: return Keys.J;
                case SDL2.SDL_SCANCODE_K: return Keys.K;
                case SDL2.SDL_SCANCODE_L: return Keys.L;
                case SDL2.SDL_SCANCODE_M: return Keys.M;
                case SDL2.SDL_SCANCODE_T: return Keys.T;
                case SDL2.SDL_SCANCODE_F: return Keys.F;
                case SDL2.SDL_SCANCODE_G: return Keys.G;
                case SDL2.SDL_SCANCODE_H: return Keys.H;
                case SDL2.SDL_SCANCODE_KP_0: return Keys.NumPad0;
                case SDL2.SDL_SCANCODE_F1: return Keys.F1;
                case SDL2.SDL_SCANCODE_F2: return Keys.F2;
                case SDL2.SDL_SCANCODE_F3: return Keys.F3;
                case SDL2.SDL_SCANCODE_F4: return Keys.F4;
                case SDL2.SDL_SCANCODE_F5: return Keys.F5;
                case SDL2.SDL_SCANCODE_F6: return Keys.F6;
                case SDL2.SDL_SCANCODE_F7: return Keys.F7;
                case 65: return Keys.F8;     // SDL_SCANCODE_F8
                case 66: return Keys.F9;     // SDL_SCANCODE_F9
                case 69: return Keys.F12;    // SDL_SCANCODE_F12
                case 39: return Keys.D0;     // SDL_SCANCODE_0
                default: return Keys.None;
            }
        }

        /// <summary>
        /// Turns a controller button into a key from the slot's layout: A becomes the slot's action
        /// key and the d-pad its four direction keys. Slots above 3 get Space and layout 0.
        /// </summary>
        private static Keys MapControllerButtonToKeys(int controllerIndex, int button)
        {
            var (fwd, back, left, right) = GetControllerPlayerKeys(controllerIndex);
            Keys actionKey = controllerIndex switch { 0 => Keys.Space, 1 => Keys.NumPad0, 2 => Keys.M, 3 => Keys.Return, _ => Keys.Space };
            return button switch
            {
                SDL2.SDL_CONTROLLER_BUTTON_A => actionKey, // A — action key per player type
                SDL2.SDL_CONTROLLER_BUTTON_DPAD_UP => fwd,   // DPAD_UP — per-player forward
                SDL2.SDL_CONTROLLER_BUTTON_DPAD_DOWN => back,  // DPAD_DOWN — per-player back
                SDL2.SDL_CONTROLLER_BUTTON_DPAD_LEFT => left,  // DPAD_LEFT — strafe left
                SDL2.SDL_CONTROLLER_BUTTON_DPAD_RIGHT => right, // DPAD_RIGHT — strafe right
                _  => Keys.None
            };
        }

        /// <summary>
        /// Four fixed layouts, each ordered (forward, back, left, right): WASD, arrows, IJKL and
        /// TFGH. Any other index falls back to WASD.
        /// </summary>
        private static (Keys Fwd, Keys Back, Keys Left, Keys Right) GetControllerPlayerKeys(int controllerIndex)
        {
            switch (controllerIndex)
            {
                case 0: return (Keys.W, Keys.S, Keys.A, Keys.D);
                case 1: return (Keys.Up, Keys.Down, Keys.Left, Keys.Right);
                case 2: return (Keys.I, Keys.K, Keys.J, Keys.L);
                case 3: return (Keys.T, Keys.G, Keys.F, Keys.H);
                default: return (Keys.W, Keys.S, Keys.A, Keys.D);
            }
        }

        // Menu entries — multiplayer includes Viewport Setup; single-player/network does not.
        private static readonly string[] _pauseMenuItemsMulti   = { "Resume", "Load Game", "Go back to world map", "Viewport Setup", "Exit Game" };
        private static readonly string[] _pauseMenuItemsSingle  = { "Resume", "Load Game", "Go back to world map", "Exit Game" };
        /// <summary>
        /// The network list also drops Load Game, leaving three entries.
        /// </summary>
        private static readonly string[] _pauseMenuItemsNetwork = { "Resume", "Go back to world map", "Exit Game" };

        // ─── Viewport Setup ──────────────────────────────────────────────────────

        // Fixed screen-normalized centres for the 4 quadrants.
        private static readonly float[][] VpSetupCenters = new float[][]
        {
            new float[] { 0.30f, 0.30f },  // Top-Left     (TL)
            new float[] { 0.70f, 0.30f },  // Top-Right    (TR)
            new float[] { 0.30f, 0.70f },  // Bottom-Left  (BL)
            new float[] { 0.70f, 0.70f },  // Bottom-Right (BR)
        };

        // Selectable render resolutions and window sizes.
        private static readonly Vector2[] s_renderResolutionModes = new Vector2[]
        {
            new Vector2(320d, 200d),
            new Vector2(640d, 400d),
            new Vector2(960d, 600d),
            new Vector2(1280d, 720d),
            new Vector2(1600d, 900d),
        };

        /// <summary>
        /// The window sizes match the render resolutions entry for entry, stored as integer Size
        /// values.
        /// </summary>
        private static readonly Size[] s_windowSizeModes = new Size[]
        {
            new Size(320, 200),
            new Size(640, 400),
            new Size(960, 600),
            new Size(1280, 720),
            new Size(1600, 900),
        };

        // ─── Persisted per-player state (health + items) ──────────────────────────

        /// <summary>
        /// Snapshot of a single player's inventory and health.
        /// </summary>
        private class PersistedPlayerState
        {
            public int CurrentHealth;
            public int MaxHealth;
            public bool IsDead;
            /// <summary>
            /// Items starts as an empty list rather than null.
            /// </summary>
            public System.Collections.Generic.List<Common.Items.ItemDefinition> Items = new();
        }
    }
}
