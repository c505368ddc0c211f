/*
 * Connects the form to the game session and to multiplayer networking. It swaps in a new set of
 * per-player games and resets per-level flags. It toggles a borderless fullscreen window and
 * applies remote messages to local state: player poses, pause menu state, world-map selections,
 * world events, enemy snapshots and health. It sends local world events, enemy states, health
 * changes and enemy hits through `_networkSession`, and remote changes are applied across
 * `Renderer3D.GameInstances`. Key handling sorts physical keys into four five-key groups, picks
 * the player a group belongs to, and translates a key into the equivalent key of another player's
 * group.
 */
using Common.Bot;
using Common.Enemies;
using Common.Items;
using Common.Protocol;
using Common.Rendering;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace Common
{
    public partial class Form1 : Form, IBotEnvironment
    {
        /// <summary>
        /// Refills `localModeGames` from `newGames` and makes the entry with the smallest player
        /// number the local game; for keys {2, 3}, `localGame` becomes game 2. An empty dictionary
        /// makes `Keys.Min()` throw `InvalidOperationException`, so at least one game is required.
        /// </summary>
        public void SwitchToGame(Dictionary<int, Game> newGames)
        {
            // Clearing and refilling keeps the same dictionary instance, so code holding a
            // reference to `localModeGames` sees the new entries.
            localModeGames.Clear();
            foreach (var kv in newGames)
                localModeGames[kv.Key] = kv.Value;

            // Gets the full dictionary before `localGame` is reassigned, so it runs while
            // `localGame` still refers to the previous game.
            RestorePlayerStates(newGames);
            localGame = newGames[newGames.Keys.Min()];

            // Bot state is rebuilt only when the bot is enabled: bounds, traversable cells and
            // `botRandom` are all set before the target cell is created.
            if (botEnabled)
            {
                localGame.IsBotControlled = true;
                botNavigationBounds = CreateBotNavigationBounds();
                traversableBotCells = CreateTraversableBotCells();
                // Reuse the same Random across maps so each map gets a different target
                botRandom ??= new(HashCode.Combine(botSeed, localGame.PlayerNumber));
                // The final and current target begin as the same cell.
                botFinalTargetCell = CreateBotTargetCell();
                botCurrentTargetCell = botFinalTargetCell;
                // All three bot timers share one start tick, so any elapsed time measured from
                // them starts at zero on the new map.
                demoStartMs = Environment.TickCount64;
                _lastBotMovementMs = demoStartMs;
                botTargetRefreshMs = demoStartMs;
            }
            // Per-level flags are reset on every switch, so the new map does not inherit level
            // completion, a running game-over timer or an already triggered exit from the previous
            // one.
            LevelCompleted = false;
            _exitPortalResetNeeded = true;
            _gameOverStartMs = 0;
            _gameOverExitTriggered = false;
            _screenMode = ScreenMode.Game;
        }

        /// <summary>
        /// Each call flips `fullscreen`. Entering saves the current `Bounds` and later restores
        /// them, so leaving returns the window to the size and position it had when fullscreen was
        /// entered.
        /// </summary>
        public void SwitchFullScreen()
        {
            // Simple non-exclusive borderless fullscreen
            fullscreen = !fullscreen;
            if (fullscreen)
            {
                // Store bounds
                originalBounds = Bounds;

                // Remove borders
                FormBorderStyle = FormBorderStyle.None;

                // The window is focused and raised, and made topmost before being stretched over
                // the primary screen, so it covers the taskbar.
                Focus();
                BringToFront();
                TopMost = true;

                // Resize to screen bounds (fullscreen)
                Bounds = Screen.PrimaryScreen.Bounds;
            }
            else
            {
                // Restore border
                FormBorderStyle = FormBorderStyle.Sizable;

                // Restore state
                WindowState = FormWindowState.Normal;
                // `TopMost` is cleared before the saved bounds are reapplied.
                TopMost = false;
                Bounds = originalBounds;
            }
        }

        /// <summary>
        /// Turns the title-bar maximize command into a switch to the borderless fullscreen mode.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            const int WM_SYSCOMMAND = 0x0112; // Windows message for system commands
            const int SC_MAXIMIZE = 0xF030;   // Maximize command

            // Check if the message is the system maximize command
            if (m.Msg == WM_SYSCOMMAND && m.WParam == new IntPtr(SC_MAXIMIZE))
            {
                // Toggle fullscreen instead of maximizing
                if (!fullscreen)
                {
                    // The message is not consumed here; in both cases it still continues to
                    // `base.WndProc` below.
                    SwitchFullScreen(); // This switches the window to fullscreen style
                }
                // If already fullscreen, do nothing
            }

            // Pass the message to the base class to handle everything else (including restore)
            base.WndProc(ref m);
        }

        /// <summary>
        /// Subscribed to `Load` in `InitializeComponent`; its body is empty, so loading does
        /// nothing beyond the base form behavior.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Initialize world-scoped player HP from bio, equip starter weapon and healing item.
        /// </summary>
        private static void InitializePlayerHealthFromBio(int playerNumber, Game? game = null)
        {
            // Without an avatar folder the method returns before any health, species or inventory
            // is set.
            string? avatarFolder = PlayerAvatarManager.GetPlayerAvatarFolder(playerNumber);
            if (avatarFolder == null) return;

            // Only the last path segment is compared, ignoring case; a folder path ending in
            // "Ranger" matches a bio whose `SpriteFolder` is "ranger", and the first such bio
            // wins.
            string folderName = Path.GetFileName(avatarFolder);
            var bios = PlayerBioLoader.Load();
            var bio = bios.FirstOrDefault(b =>
                string.Equals(b.SpriteFolder, folderName, StringComparison.OrdinalIgnoreCase));
            // World HP is initialized only when a matching bio has stats, so a missing bio leaves
            // the HUD health untouched.
            if (bio?.Stats != null)
            {
                HudRenderer.InitializePlayerHealth(playerNumber, bio.Stats.MaxHealth);
            }

            // Apply bio metadata to the Game object
            if (game != null && bio != null)
            {
                // A bio without a species is treated as "human".
                game.PlayerSpecies = bio.Species ?? "human";
                game.PlayerBioProfile = bio;
            }

            // Equip starter weapon and healing item (first time only)
            if (game != null)
            {
                // Only give starter items if inventory is completely empty (fresh game)
                if (!string.IsNullOrEmpty(bio?.StartingWeapon) && game.Inventory.AllItems.Count == 0)
                {
                    // Starting weapon from bio
                    var weaponDef = ItemCatalog.Resolve(new ItemReference { Id = bio.StartingWeapon });
                    // Ids that `ItemCatalog` cannot resolve are skipped without error, so the
                    // other starter item can still be added.
                    if (weaponDef != null) game.Inventory.AddItem(weaponDef);

                    // Species-appropriate healing item
                    string healId = GetHealingItemIdForSpecies(bio.Species);
                    // The healing item is resolved and added independently of whether the weapon
                    // resolved.
                    var healDef = ItemCatalog.Resolve(new ItemReference { Id = healId });
                    if (healDef != null) game.Inventory.AddItem(healDef);
                }
            }

        }

        /// <summary>
        /// Picks the healing item by case-insensitive substring match after lowercasing; "Combat
        /// Android" gives "healing_robot", while null or any other text gives "healing_human".
        /// </summary>
        private static string GetHealingItemIdForSpecies(string? species)
        {
            string s = (species ?? "").ToLowerInvariant();
            if (s.Contains("android") || s.Contains("cyborg") || s.Contains("synthetic") || s.Contains("robot"))
                return "healing_robot";
            return "healing_human";
        }

        /// <summary>
        /// Remote poses are dropped unless the screen is in game mode, so updates arriving during
        /// map or game-over screens do not touch `GameState`.
        /// </summary>
        private void OnRemotePlayerStateReceived(PlayerNetworkState state)
        {
            if (_screenMode != ScreenMode.Game) return;
            GameState.UpdatePlayer(state.PlayerNumber, new Vector2(state.X, state.Y),
                new Angle(state.AngleDegrees), state.FrameIndex, state.IsRotating, state.RotateLeft,
                state.FacingQuadrant, state.IsMoving, state.SkyTexture, state.IsFiring, state.CurrentFloor);
        }

        private void OnRemotePause(int pausingPlayer)
        {
            // Pausing always opens the menu locally, whoever paused.
            _isPaused = true;
            // The host's own pause comes back through here; it stays the host's to close.
            _isRemotePaused = pausingPlayer != _networkSession?.LocalPlayerNumber;
            // The selection restarts at the first menu entry on each remote pause.
            _pauseSelectedIndex = 0;
            // Without a world-map handler the world-map entry is filtered out of
            // `_pauseMenuItems`; the field is reassigned, so the removal persists for later
            // pauses.
            if (OnWorldMapLevelSelected == null)
                _pauseMenuItems = _pauseMenuItems.Where(i => i != GoBackToWorldMapItem).ToArray();
        }

        /// <summary>
        /// Clears both pause flags together, so no remote-pause marker remains after resuming.
        /// </summary>
        private void OnRemoteUnpause()
        {
            _isPaused = false;
            _isRemotePaused = false;
        }

        /// <summary>
        /// Mirrors the other player's menu cursor; the index is applied without a range check.
        /// </summary>
        private void OnRemotePauseSelection(int selectedIndex)
        {
            _pauseSelectedIndex = selectedIndex;
        }

        private void OnRemoteWorldMapCrosshair(int x, int y)
        {
            // Ignored when no world map screen is open.
            _worldMapScreen?.SetCrosshairPosition(x, y);
        }

        private void OnRemoteWorldMapLevelSelected(int level)
        {
            // Both the level and the selected flag are set together, and only when a world map
            // screen exists.
            if (_worldMapScreen != null)
            {
                _worldMapScreen.SelectedLevel = level;
                _worldMapScreen.LevelSelected = true;
            }
        }

        private void OnRemoteWorldMapCancelled()
        {
            if (_worldMapScreen != null)
                _worldMapScreen.Cancelled = true;
        }

        /// <summary>
        /// Forwards a locally raised world event; with no network session nothing is sent.
        /// </summary>
        private void OnLocalWorldEvent(WorldEventState evt)
        {
            _networkSession?.SendWorldEvent(evt);
        }

        private void OnRemoteWorldEvent(WorldEventState evt)
        {
            // Ignore remote events while on world map or GameOver — we're transitioning
            if (_screenMode != ScreenMode.Game) return;

            // Events are dispatched by their string type; any type not listed falls through the
            // switch and is ignored.
            switch (evt.EventType)
            {
                case "push_block":
                    ApplyRemotePushBlock(evt);
                    break;
                case "item_pickup":
                    ApplyRemoteItemPickup(evt);
                    break;
                case "door_open":
                    ApplyRemoteDoorToggle(evt, false);
                    break;
                case "door_close":
                    ApplyRemoteDoorToggle(evt, true);
                    break;
                case "enemy_damage":
                    ApplyRemoteEnemyDamage(evt);
                    break;
                case "pushbutton":
                    ApplyRemotePushbutton(evt);
                    break;
                case "floorbutton":
                    ApplyRemoteFloorbutton(evt);
                    break;
                case "elevator_activate":
                    ApplyRemoteElevatorActivate(evt);
                    break;
                case "pvp_damage":
                    ApplyRemotePvpDamage(evt);
                    break;
                case "player_exit":
                    // `IntValue` carries the exiting player's number here.
                    Renderer3D.ExitedPlayers.Add(evt.IntValue);
                    break;
            }
        }

        /// <summary>
        /// Moves a push block from `From` to `To` in each game instance whose current floor matches
        /// the event. Stored floors are not searched, unlike door and item handling.
        /// </summary>
        private void ApplyRemotePushBlock(WorldEventState evt)
        {
            Vector2 fromPos = new(evt.FromX, evt.FromY);
            Vector2 toPos = new(evt.ToX, evt.ToY);
            foreach (var kv in Renderer3D.GameInstances)
            {
                GameEngineBase g = kv.Value;
                // `ContainsKey` is checked before the indexer so a missing position does not throw
                // `KeyNotFoundException`.
                if (g.CurrentFloor == evt.Floor && g.Blocks.ContainsKey(fromPos) && g.Blocks[fromPos].EntityType == "PushBlock")
                {
                    Entity block = g.Blocks[fromPos];
                    // The block is removed and reinserted under its new key; the indexer
                    // overwrites any block already stored at `toPos`.
                    g.Blocks.Remove(fromPos);
                    block.Position = toPos;
                    g.Blocks[toPos] = block;

                    // The tile map is updated only when its tile at `fromPos` is also a push
                    // block, keeping the tile map and block dictionary in step.
                    if (g.TileMap.ContainsKey(fromPos) && g.TileMap[fromPos].Type == "PushBlock")
                    {
                        g.TileMap.Remove(fromPos);
                        g.TileMap[toPos] = new Tile("PushBlock", toPos);
                    }
                }
            }
        }

        private void ApplyRemoteItemPickup(WorldEventState evt)
        {
            // `Game.ItemBoxes` is accessed through the type, so a single box store is updated here
            // rather than one per instance.
            if (Game.ItemBoxes.HasBox(evt.Floor, evt.CellX, evt.CellY))
            {
                var items = Game.ItemBoxes.GetItems(evt.Floor, evt.CellX, evt.CellY);
                if (items != null && evt.ItemIndex < items.Count)
                {
                    // The id is read before `PickupItemAt` is called, so the notification names
                    // the item at that index as it was before the pickup.
                    string? gainedId = items[evt.ItemIndex]?.Id;
                    Game.ItemBoxes.PickupItemAt(evt.Floor, evt.CellX, evt.CellY, evt.ItemIndex);
                    Game.NotifyItemPickedUp(gainedId);
                }

                // Once the box no longer exists, for example after its last item is taken, the
                // matching `ItemBox` entities are removed from every instance.
                if (!Game.ItemBoxes.HasBox(evt.Floor, evt.CellX, evt.CellY))
                {
                    foreach (var kv in Renderer3D.GameInstances)
                    {
                        GameEngineBase g = kv.Value;
                        List<Entity> entities;
                        // Uses the live entity list when the event's floor is current, otherwise
                        // the stored floor's list; instances without that floor are skipped.
                        if (g.CurrentFloor == evt.Floor)
                            entities = g.GameEntities;
                        else if (g.Floors.TryGetValue(evt.Floor, out FloorData? fd))
                            entities = fd.GameEntities;
                        else
                            continue;
                        // Cells come from integer division by `BlockSize`: with 64, a box at (200,
                        // 70) lies in cell (3, 1).
                        entities.RemoveAll(e => e.EntityType == "ItemBox" &&
                            (int)(e.Position.X / g.BlockSize) == evt.CellX &&
                            (int)(e.Position.Y / g.BlockSize) == evt.CellY);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the door at the event position on the live or stored floor of every instance and
        /// starts its open or close.
        /// </summary>
        private void ApplyRemoteDoorToggle(WorldEventState evt, bool closing)
        {
            Vector2 doorPos = new(evt.FromX, evt.FromY);
            foreach (var kv in Renderer3D.GameInstances)
            {
                GameEngineBase g = kv.Value;
                Dictionary<Vector2, Entity>? doors = null;
                if (g.CurrentFloor == evt.Floor)
                    doors = g.Doors;
                else if (g.Floors.TryGetValue(evt.Floor, out FloorData? fd))
                    doors = fd.Doors;

                if (doors != null && doors.TryGetValue(doorPos, out var door))
                {
                    // `Played` and `Timer` are reset on every toggle, so the door's transition
                    // begins from zero.
                    door.data["Closing"] = closing;
                    door.data["Played"] = false;
                    door.data["Timer"] = 0.0;
                    if (!closing) // opening: clear locks and flag permanently open
                    {
                        // These values are written only on opening; closing later does not restore
                        // the lock, pushbutton or permanence values.
                        door.data["RequiredAccessCard"] = "";
                        door.data["PushbuttonOnly"] = false;
                        door.data["PermanentlyOpen"] = true;
                    }
                }
            }
        }

        /// <summary>
        /// Sends a snapshot of every enemy of the local game. `Index` is the position in
        /// `EnemyManager.Enemies`, and receivers match on that position, so both sides need the
        /// same enemy order.
        /// </summary>
        private void SendEnemySync()
        {
            var em = localGame?.EnemyManager;
            if (em == null) return;

            var states = new List<EnemySyncState>();
            var enemies = em.Enemies;
            for (int i = 0; i < enemies.Count; i++)
            {
                var e = enemies[i];
                states.Add(new EnemySyncState
                {
                    Index = i,
                    X = e.Position.X,
                    Y = e.Position.Y,
                    AngleDeg = (double)e.Angle,
                    Floor = e.CurrentFloor,
                    Health = e.CurrentHealth,
                    AIState = (int)e.AIState,
                    TargetPlayer = e.TargetPlayerNumber,
                    FacingQuadrant = e.CurrentFacingQuadrant,
                    IsAttacking = e.IsAttacking,
                    IsMoving = e.IsMoving,
                });
            }
            // With no session the snapshot is built and discarded.
            _networkSession?.SendEnemyStates(states);
        }

        private void ApplyRemoteEnemyDamage(WorldEventState evt)
        {
            var em = localGame?.EnemyManager;
            if (em == null) return;
            // `CellX` and `CellY` hold the enemy index and damage here, the same packing
            // `OnLocalEnemyDamaged` uses when sending.
            int enemyIndex = evt.CellX;
            int damage = evt.CellY;
            var enemies = em.Enemies;
            // Indices outside the enemy list are dropped silently.
            if (enemyIndex >= 0 && enemyIndex < enemies.Count)
                em.TakeDamage(enemies[enemyIndex], damage);
        }

        private void ApplyRemotePushbutton(WorldEventState evt)
        {
            if (localGame is null) return;
            double bs = localGame.BlockSize;
            // Cell coordinates are scaled to world positions: with `BlockSize` 64, cell (2, 5)
            // becomes (128, 320), the key used by `Pushbuttons`.
            Vector2 cell = new(evt.CellX * bs, evt.CellY * bs);
            bool isGreen = evt.IntValue != 0;
            if (!localGame.Pushbuttons.TryGetValue(cell, out List<PushbuttonState>? list)) return;
            PushbuttonState? pb = list.FirstOrDefault(p => p.Floor == evt.Floor);
            // A button already in the requested state is left alone, so a repeated event does not
            // rerun its action.
            if (pb is null || pb.IsGreen == isGreen) return;
            pb.IsGreen = isGreen;
            // The flag is set only while the action runs. The `finally` block sets it back to
            // false even if the action throws; it does not restore an earlier value.
            GameEngineBase.SuppressWorldEvents = true;
            try
            {
                if (isGreen) localGame.ExecutePushbuttonAction(pb);
                else localGame.ExecutePushbuttonDeactivation(pb);
            }
            finally { GameEngineBase.SuppressWorldEvents = false; }
        }

        /// <summary>
        /// Unlike pushbuttons, which touch only `localGame`, floor buttons are applied in every
        /// instance that has one at the cell.
        /// </summary>
        private void ApplyRemoteFloorbutton(WorldEventState evt)
        {
            if (localGame is null) return;
            double bs = localGame.BlockSize;
            Vector2 cell = new(evt.CellX * bs, evt.CellY * bs);
            bool isGreen = evt.IntValue != 0;
            foreach (var kv in Renderer3D.GameInstances)
            {
                GameEngineBase g = kv.Value;
                if (!g.Floorbuttons.TryGetValue(cell, out List<PushbuttonState>? list)) continue;
                PushbuttonState? pb = list.FirstOrDefault(p => p.Floor == evt.Floor);
                if (pb is null || pb.IsGreen == isGreen) continue;
                pb.IsGreen = isGreen;
                // The floor texture is switched to match the new state before the action runs.
                g.FloorTextureMap[cell] = isGreen ? "FloorButtonGreen" : "FloorButtonRed";
                GameEngineBase.SuppressWorldEvents = true;
                try
                {
                    if (isGreen) g.ExecutePushbuttonAction(pb);
                    else g.ExecutePushbuttonDeactivation(pb);
                }
                finally { GameEngineBase.SuppressWorldEvents = false; }
            }
        }

        /// <summary>
        /// Activates the lift at cell (`CellX`, `CellY`) in every instance; the event's floor is
        /// not consulted.
        /// </summary>
        private void ApplyRemoteElevatorActivate(WorldEventState evt)
        {
            if (localGame is null) return;
            foreach (var kv in Renderer3D.GameInstances)
            {
                GameEngineBase g = kv.Value;
                g.SetLiftActive(evt.CellX, evt.CellY, true);
            }
        }

        private void ApplyRemotePvpDamage(WorldEventState evt)
        {
            if (localGame is null) return;
            // `IntValue` is the victim and `CellX` the damage; only the victim's own game applies
            // the hit.
            int victim = evt.IntValue;
            int dmg = evt.CellX;
            if (localGame.PlayerNumber != victim) return;

            // Integer halving under the "Shield" buff: 15 damage becomes 7.
            if (localGame.Buffs.IsActive("Shield")) dmg /= 2;
            localGame.Stats.CurrentHealth -= dmg;
            // Health is clamped so it never goes below zero.
            if (localGame.Stats.CurrentHealth < 0) localGame.Stats.CurrentHealth = 0;
            HudRenderer.SetPlayerHealth(victim, localGame.Stats.CurrentHealth);
            var ps = GameState.GetPlayerState(victim);
            // The damage flash lasts 150 ms from now.
            if (ps != null) ps.DamageFlashUntilMs = Environment.TickCount64 + 150;
            Console.WriteLine($"[PVP-NET] Player {victim} received {dmg} damage (HP: {localGame.Stats.CurrentHealth})");

            if (localGame.IsDead)
                SfxPlayer.PlayCharacterSound(victim, "death");
            else
                SfxPlayer.PlayCharacterSound(victim, "damage");

            // Sync health to other players
            _networkSession?.SendHealthSync(victim, localGame.Stats.CurrentHealth);
        }

        /// <summary>
        /// Overwrites each enemy's position, facing, floor, health and AI fields from the snapshot.
        /// Entries whose index is outside the local enemy list are skipped; this handler applies no
        /// snapshots outside game mode.
        /// </summary>
        private void OnRemoteEnemyStates(List<EnemySyncState> states)
        {
            if (_screenMode != ScreenMode.Game) return;
            var em = localGame?.EnemyManager;
            if (em == null) return;
            var enemies = em.Enemies;
            foreach (var s in states)
            {
                if (s.Index >= 0 && s.Index < enemies.Count)
                {
                    var e = enemies[s.Index];
                    e.Position = new Vector2(s.X, s.Y);
                    e.Angle = new Angle(s.AngleDeg);
                    e.CurrentFloor = s.Floor;
                    e.CurrentHealth = s.Health;
                    e.AIState = (EnemyAIState)s.AIState;
                    e.TargetPlayerNumber = s.TargetPlayer;
                    e.CurrentFacingQuadrant = s.FacingQuadrant;
                    e.IsAttacking = s.IsAttacking;
                    e.IsMoving = s.IsMoving;
                }
            }
        }

        private void OnRemoteHealthSync(HealthSyncState sync)
        {
            if (_screenMode != ScreenMode.Game) return;

            // Sync HP onto the Game object
            if (Renderer3D.GameInstances.TryGetValue(sync.PlayerNumber, out GameEngineBase? syncGame))
            {
                // The HP is written to the player's game instance only when one exists for that
                // number.
                syncGame.Stats.CurrentHealth = sync.CurrentHealth;
            }

            HudRenderer.SetPlayerHealth(sync.PlayerNumber, sync.CurrentHealth);
            var ps = GameState.GetPlayerState(sync.PlayerNumber);
            if (ps != null)
            {
                // With an instance, a flash plays whenever health is below max: max 100 and 80
                // flashes, 100 does not. Without an instance, any positive health flashes.
                if (syncGame != null ? sync.CurrentHealth < syncGame.Stats.MaxHealth : sync.CurrentHealth > 0)
                    ps.DamageFlashUntilMs = Environment.TickCount64 + 150;
            }

            // The dead set follows each sync in both directions, so a later positive value removes
            // the player from `DeadPlayers`.
            if (sync.CurrentHealth <= 0)
                Renderer3D.DeadPlayers.Add(sync.PlayerNumber);
            else
                Renderer3D.DeadPlayers.Remove(sync.PlayerNumber);
        }

        /// <summary>
        /// Relays every local health change; with no session nothing is sent.
        /// </summary>
        private void OnLocalHealthChanged(int playerNumber, int currentHealth)
        {
            _networkSession?.SendHealthSync(playerNumber, currentHealth);
        }

        /// <summary>
        /// Only a connected non-host sends; the index and damage are packed into `CellX` and
        /// `CellY` for `ApplyRemoteEnemyDamage`.
        /// </summary>
        private void OnLocalEnemyDamaged(int enemyIndex, int damage)
        {
            // Client (not host): send enemy_damage to host
            if (_networkSession != null && !_networkSession.IsHost)
            {
                _networkSession.SendWorldEvent(new WorldEventState
                {
                    EventType = "enemy_damage",
                    CellX = enemyIndex,
                    CellY = damage,
                });
            }
        }

        /// <summary>
        /// Disposes designer components only when called with `disposing` true, then always calls
        /// the base dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Builds a black 640×400 window. `KeyPreview` lets the form see key events before child
        /// controls, which the key handlers wired here rely on.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(640, 400);
            this.KeyPreview = true;
            this.Name = "Form1";
            this.Text = "4-Player Game";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Form1_KeyDown);
            this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.Form1_KeyUp);
            this.ResumeLayout(false);
        }
        #endregion

        // Map a key to the actual key the engine expects for the local player
        private Keys MapKeyForLocalPlayer(Keys key)
        {
            // Player 1 uses standard controls
            if (localGame.PlayerNumber == 1) return key;

            // Other players use their own key bindings
            return localGame.PlayerNumber switch
            {
                2 => key switch // P2: Arrow keys + NumPad0
                {
                    Keys.W => Keys.Up,
                    Keys.S => Keys.Down,
                    Keys.A => Keys.Left,
                    Keys.D => Keys.Right,
                    Keys.Space => Keys.NumPad0,
                    _ => key
                },
                3 => key switch // P3: IJKL + M
                {
                    Keys.W => Keys.I,
                    Keys.S => Keys.K,
                    Keys.A => Keys.J,
                    Keys.D => Keys.L,
                    Keys.Space => Keys.M,
                    _ => key
                },
                4 => key switch // P4: TFGH + Enter
                {
                    Keys.W => Keys.T,
                    Keys.S => Keys.G,
                    Keys.A => Keys.F,
                    Keys.D => Keys.H,
                    Keys.Space => Keys.Return,
                    _ => key
                },
                _ => key
            };
        }

        // Determine which player should receive a key event
        private int GetPlayerForKey(Keys key)
        {
            // Map key to a keyboard group number
            int group = 0;
            // Each group has five keys, four directions plus an action; `Keys.K` falls in group 3
            // and `Keys.Return` in group 4.
            if (key is Keys.W or Keys.A or Keys.S or Keys.D or Keys.Space)
                group = 1;
            else if (key is Keys.Up or Keys.Down or Keys.Left or Keys.Right or Keys.NumPad0)
                group = 2;
            else if (key is Keys.I or Keys.J or Keys.K or Keys.L or Keys.M)
                group = 3;
            else if (key is Keys.T or Keys.F or Keys.G or Keys.H or Keys.Return)
                group = 4;

            // Keys outside all groups belong to no player. Otherwise an explicit
            // `_kbGroupToPlayer` entry wins; for example, group 3 mapped to 1 sends K to player 1.
            // With no entry, the group number is used as the player number.
            if (group == 0) return 0;

            // Check explicit keyboard group mapping
            if (_kbGroupToPlayer.Count > 0 && _kbGroupToPlayer.TryGetValue(group, out var playerNum))
                return playerNum;
            // Fallback: default direct mapping (1:1)
            return group;
        }

        // Remap a physical key to the key a specific player expects
        private Keys MapKeyForPlayer(Keys key, int playerNumber)
        {
            // Any direction or action key from any group becomes the same role in the target
            // player's group: (`Keys.I`, 2) gives `Keys.Up`, (`Keys.Return`, 1) gives
            // `Keys.Space`. Keys outside the table, or player numbers other than 1–4, come back
            // unchanged.
            return (key, playerNumber) switch
            {
                // Normalize to player-specific key
                (Keys.Up, 1) => Keys.W,
                (Keys.Up, 2) => Keys.Up,
                (Keys.Up, 3) => Keys.I,
                (Keys.Up, 4) => Keys.T,
                (Keys.W, 1) => Keys.W,
                (Keys.W, 2) => Keys.Up,
                (Keys.W, 3) => Keys.I,
                (Keys.W, 4) => Keys.T,
                (Keys.I, 1) => Keys.W,
                (Keys.I, 2) => Keys.Up,
                (Keys.I, 3) => Keys.I,
                (Keys.I, 4) => Keys.T,
                (Keys.T, 1) => Keys.W,
                (Keys.T, 2) => Keys.Up,
                (Keys.T, 3) => Keys.I,
                (Keys.T, 4) => Keys.T,

                (Keys.Down, 1) => Keys.S,
                (Keys.Down, 2) => Keys.Down,
                (Keys.Down, 3) => Keys.K,
                (Keys.Down, 4) => Keys.G,
                (Keys.S, 1) => Keys.S,
                (Keys.S, 2) => Keys.Down,
                (Keys.S, 3) => Keys.K,
                (Keys.S, 4) => Keys.G,
                (Keys.K, 1) => Keys.S,
                (Keys.K, 2) => Keys.Down,
                (Keys.K, 3) => Keys.K,
                (Keys.K, 4) => Keys.G,
                (Keys.G, 1) => Keys.S,
                (Keys.G, 2) => Keys.Down,
                (Keys.G, 3) => Keys.K,
                (Keys.G, 4) => Keys.G,

                (Keys.Left, 1) => Keys.A,
                (Keys.Left, 2) => Keys.Left,
                (Keys.Left, 3) => Keys.J,
                (Keys.Left, 4) => Keys.F,
                (Keys.A, 1) => Keys.A,
                (Keys.A, 2) => Keys.Left,
                (Keys.A, 3) => Keys.J,
                (Keys.A, 4) => Keys.F,
                (Keys.J, 1) => Keys.A,
                (Keys.J, 2) => Keys.Left,
                (Keys.J, 3) => Keys.J,
                (Keys.J, 4) => Keys.F,
                (Keys.F, 1) => Keys.A,
                (Keys.F, 2) => Keys.Left,
                (Keys.F, 3) => Keys.J,
                (Keys.F, 4) => Keys.F,

                (Keys.Right, 1) => Keys.D,
                (Keys.Right, 2) => Keys.Right,
                (Keys.Right, 3) => Keys.L,
                (Keys.Right, 4) => Keys.H,
                (Keys.D, 1) => Keys.D,
                (Keys.D, 2) => Keys.Right,
                (Keys.D, 3) => Keys.L,
                (Keys.D, 4) => Keys.H,
                (Keys.L, 1) => Keys.D,
                (Keys.L, 2) => Keys.Right,
                (Keys.L, 3) => Keys.L,
                (Keys.L, 4) => Keys.H,
                (Keys.H, 1) => Keys.D,
                (Keys.H, 2) => Keys.Right,
                (Keys.H, 3) => Keys.L,
                (Keys.H, 4) => Keys.H,

                (Keys.Return, 1) => Keys.Space,
                (Keys.Return, 2) => Keys.NumPad0,
                (Keys.Return, 3) => Keys.M,
                (Keys.Return, 4) => Keys.Return,
                (Keys.Space, 1) => Keys.Space,
                (Keys.Space, 2) => Keys.NumPad0,
                (Keys.Space, 3) => Keys.M,
                (Keys.Space, 4) => Keys.Return,
                (Keys.M, 1) => Keys.Space,
                (Keys.M, 2) => Keys.NumPad0,
                (Keys.M, 3) => Keys.M,
                (Keys.M, 4) => Keys.Return,
                (Keys.NumPad0, 1) => Keys.Space,
                (Keys.NumPad0, 2) => Keys.NumPad0,
                (Keys.NumPad0, 3) => Keys.M,
                (Keys.NumPad0, 4) => Keys.Return,

                _ => key
            };
        }
    }
}
