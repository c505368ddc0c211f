/*
 * Turns up to four XInput gamepads into keyboard keys held in each player's game engine, so
 * gamepad input reaches the same Pressedkeys set the keyboard uses. Each Poll maps a controller
 * index to a player slot, using the optional map or else index plus one. It reads the pad and adds
 * or removes the keys that the slot's control scheme binds to forward, backward, rotate and
 * interact. Per-controller arrays remember the previous pass's buttons, connection and hold start
 * time, so Poll has to run repeatedly for edge presses and the five-second hold to be seen. Back,
 * the long action hold and left/right while acting raise the fullscreen event, the pause event and
 * the static tab callbacks.
 */
using Common.SaveSystem;
using System.Windows.Forms;

namespace Common.Input
{
    internal sealed class GamepadPoller
    {
        /// <summary>
        /// Engines keyed by player slot; a slot with no engine here is ignored by Poll.
        /// </summary>
        private readonly Dictionary<int, GameEngineBase> games;
        /// <summary>
        /// These arrays are indexed by controller index 0–3, not by player slot, and hold each
        /// controller's value from the previous Poll for edge detection.
        /// </summary>
        private readonly bool[] backButtonHeld = new bool[4];
        private readonly bool[] tabLeftHeld = new bool[4];
        private readonly bool[] tabRightHeld = new bool[4];
        /// <summary>
        /// Zero means the action button is not held; otherwise it holds the Environment.TickCount64
        /// of the first pass that saw it pressed.
        /// </summary>
        private readonly long[] actionHeldSinceMs = new long[4];
        private readonly bool[] pauseTriggered = new bool[4];
        private readonly bool[] wasConnected = new bool[4];
        /// <summary>
        /// Controller index to player slot; when it is null or has no entry for an index, the
        /// index-plus-one fallback is used.
        /// </summary>
        private Dictionary<int, int> _controllerToPlayerMap;
        private const long PauseHoldDurationMs = 5000; // 5 seconds

        /// <summary>
        /// Schemes exist only for slots 1–4, so a mapped slot outside that range that also has an
        /// engine would throw at the lookup in Poll.
        /// </summary>
        private static readonly Dictionary<int, PlayerControlScheme> playerSchemes = new()
        {
            [1] = PlayerControlSchemes.GetForPlayer(1),
            [2] = PlayerControlSchemes.GetForPlayer(2),
            [3] = PlayerControlSchemes.GetForPlayer(3),
            [4] = PlayerControlSchemes.GetForPlayer(4),
        };

        public bool HudEnabled { get; set; } = true;

        public GamepadPoller(Dictionary<int, GameEngineBase> games, Dictionary<int, int> controllerToPlayerMap = null)
        {
            this.games = games;
            this._controllerToPlayerMap = controllerToPlayerMap;
        }

        /// <summary>
        /// Takes effect on the next Poll; the per-controller hold and edge arrays are kept, since
        /// they are keyed by controller index.
        /// </summary>
        public void UpdateControllerMap(Dictionary<int, int> newMap)
        {
            _controllerToPlayerMap = newMap;
        }

        public event Action FullscreenToggleRequested;
        public event Action PauseMenuRequested;

        /// <summary>
        /// Static, so every poller instance shares these callbacks; the argument is the player
        /// slot, not the controller index.
        /// </summary>
        public static Action<int> OnTabCycleLeft { get; set; }
        public static Action<int> OnTabCycleRight { get; set; }

        public void Poll()
        {
            for (uint controllerIndex = 0; controllerIndex < 4; controllerIndex++)
            {
                // Determine which player slot this controller is assigned to
                int playerSlot;
                // Example: a map of {0→3} sends controller 0 to slot 3, while controller 1, having
                // no entry, goes to slot 2; two controllers can end up driving the same slot.
                if (_controllerToPlayerMap != null && _controllerToPlayerMap.TryGetValue((int)controllerIndex, out int mappedPlayerSlot))
                {
                    playerSlot = mappedPlayerSlot;
                }
                else
                {
                    // Legacy fallback: controller N = player N+1
                    playerSlot = (int)controllerIndex + 1;
                }

                // A controller with no game in its slot is skipped entirely. One that is not
                // connected is skipped too, after one pass with nothing pressed has released its
                // keys and hold state on disconnect.
                if (!games.TryGetValue(playerSlot, out GameEngineBase? game))
                {
                    continue;
                }

                bool connected = XInput.GetState(controllerIndex, out XInputState state);
                // wasConnected starts false, so a pad that has never been connected is skipped
                // without touching that slot's keys, and keyboard input for the slot is left
                // alone.
                if (!connected && !wasConnected[controllerIndex])
                {
                    continue;
                }

                wasConnected[controllerIndex] = connected;
                if (!connected)
                    state = default;

                XInputGamepad gp = state.Gamepad;
                PlayerControlScheme scheme = playerSchemes[playerSlot];

                // A and both shoulder buttons all count as the action button, both for Interact
                // and for the pause hold.
                bool actionPressed = gp.IsButtonPressed(XInputGamepad.A)
                                  || gp.IsButtonPressed(XInputGamepad.LeftShoulder)
                                  || gp.IsButtonPressed(XInputGamepad.RightShoulder);

                bool leftStick = XInput.IsThumbLeft(gp.ThumbLX) || gp.IsButtonPressed(XInputGamepad.DPadLeft);
                bool rightStick = XInput.IsThumbRight(gp.ThumbLX) || gp.IsButtonPressed(XInputGamepad.DPadRight);

                // While the action button is held, left/right cycle the HUD tabs instead of rotating
                if (actionPressed && HudEnabled)
                {
                    // Fires only on the pass where the direction goes from released to held, so
                    // holding the stick cycles one tab rather than one per poll.
                    if (leftStick && !tabLeftHeld[controllerIndex]) OnTabCycleLeft?.Invoke(playerSlot);
                    if (rightStick && !tabRightHeld[controllerIndex]) OnTabCycleRight?.Invoke(playerSlot);

                    tabLeftHeld[controllerIndex] = leftStick;
                    tabRightHeld[controllerIndex] = rightStick;

                    // Override the player's standard movement controls with the translated keyboard presses
                    UpdateAction(game, scheme, PlayerAction.Forward, XInput.IsThumbUp(gp.ThumbLY) || gp.IsButtonPressed(XInputGamepad.DPadUp));
                    UpdateAction(game, scheme, PlayerAction.Backward, XInput.IsThumbDown(gp.ThumbLY) || gp.IsButtonPressed(XInputGamepad.DPadDown));
                    // Rotation keys are forced up while the action button is held, so the same
                    // left/right that cycles tabs does not also turn the player.
                    UpdateAction(game, scheme, PlayerAction.RotateLeft, false);
                    UpdateAction(game, scheme, PlayerAction.RotateRight, false);
                    UpdateAction(game, scheme, PlayerAction.Interact, true);
                }
                else
                {
                    // Clearing these means that releasing the action button and pressing it again
                    // while the stick is still held fires a new tab cycle.
                    tabLeftHeld[controllerIndex] = false;
                    tabRightHeld[controllerIndex] = false;

                    UpdateAction(game, scheme, PlayerAction.Forward, XInput.IsThumbUp(gp.ThumbLY) || gp.IsButtonPressed(XInputGamepad.DPadUp));
                    UpdateAction(game, scheme, PlayerAction.Backward, XInput.IsThumbDown(gp.ThumbLY) || gp.IsButtonPressed(XInputGamepad.DPadDown));
                    UpdateAction(game, scheme, PlayerAction.RotateLeft, leftStick);
                    UpdateAction(game, scheme, PlayerAction.RotateRight, rightStick);
                    UpdateAction(game, scheme, PlayerAction.Interact, actionPressed);
                }

                bool backButton = gp.IsButtonPressed(XInputGamepad.Back);
                // Rising edge only: one fullscreen request per press of Back, from whichever
                // controller; the event carries no controller or slot.
                if (backButton && !backButtonHeld[controllerIndex])
                {
                    FullscreenToggleRequested?.Invoke();
                }

                backButtonHeld[controllerIndex] = backButton;

                // Long-press pause menu (5 seconds)
                if (actionPressed)
                {
                    // Example: pressed first at tick 1000, a later pass at 6000 gives 6000 − 1000
                    // = 5000 ≥ 5000 and raises the pause request once; pauseTriggered blocks
                    // further requests until the button is released, which resets both values.
                    if (actionHeldSinceMs[controllerIndex] == 0)
                        actionHeldSinceMs[controllerIndex] = Environment.TickCount64;
                    else if (!pauseTriggered[controllerIndex] && Environment.TickCount64 - actionHeldSinceMs[controllerIndex] >= PauseHoldDurationMs)
                    {
                        pauseTriggered[controllerIndex] = true;
                        PauseMenuRequested?.Invoke();
                    }
                }
                else
                {
                    actionHeldSinceMs[controllerIndex] = 0;
                    pauseTriggered[controllerIndex] = false;
                }
            }
        }

        /// <summary>
        /// The key is added only if absent, so Pressedkeys never gets duplicates from here; a
        /// release removes the key whatever added it, including a held keyboard key. An action with
        /// no bound key is left untouched.
        /// </summary>
        private static void UpdateAction(GameEngineBase game, PlayerControlScheme scheme, PlayerAction action, bool pressed)
        {
            Keys key = GetBoundKey(scheme, action);
            if (key == Keys.None)
                return;

            if (pressed)
            {
                if (!game.Pressedkeys.Contains(key))
                    game.Pressedkeys.Add(key);
            }
            else
            {
                game.Pressedkeys.Remove(key);
            }
        }

        /// <summary>
        /// Each action offers four candidate keys, and the first one the scheme accepts for that
        /// action is used.
        /// </summary>
        private static Keys GetBoundKey(PlayerControlScheme scheme, PlayerAction action)
        {
            return action switch
            {
                PlayerAction.Forward => FindKeyForAction(scheme, action, Keys.W, Keys.Up, Keys.I, Keys.T),
                PlayerAction.Backward => FindKeyForAction(scheme, action, Keys.S, Keys.Down, Keys.K, Keys.G),
                PlayerAction.RotateLeft => FindKeyForAction(scheme, action, Keys.A, Keys.Left, Keys.J, Keys.F),
                PlayerAction.RotateRight => FindKeyForAction(scheme, action, Keys.D, Keys.Right, Keys.L, Keys.H),
                PlayerAction.Interact => FindKeyForAction(scheme, action, Keys.Space, Keys.NumPad0, Keys.M, Keys.Return),
                _ => Keys.None,
            };
        }

        /// <summary>
        /// Candidates are tried in order; Keys.None means none matched, which UpdateAction treats
        /// as no binding.
        /// </summary>
        private static Keys FindKeyForAction(PlayerControlScheme scheme, PlayerAction action, params Keys[] candidates)
        {
            foreach (Keys candidate in candidates)
            {
                if (scheme.MatchesAction(candidate, action))
                    return candidate;
            }
            return Keys.None;
        }
    }
}
