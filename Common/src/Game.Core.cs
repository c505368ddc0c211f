/*
 * Runs one player's simulation tick. Update reads the input actions and advances tile-by-tile
 * turning and walking. It handles the interact key's press and release for doors, pushbuttons and
 * push blocks. It then applies floor changes, hazards, portals, pedestals and elevators, and
 * finally publishes the player's pose to GameState. Turns and steps are timed interpolations:
 * StartRotation or the move setup records a start time, and UpdateRotation or UpdateMovement
 * finishes against Now, while the moving and rotating flags gate most other actions.
 * UpdateAnimation handles item-box browsing, pickup, reload and firing, and FireWeapon walks a
 * shot cell by cell; latch fields make each held key act once until it is released.
 */
using Common.Enemies;
using Common.Items;
using Common.Protocol;
using Common.Rendering;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
namespace Common
{
    public partial class Game : GameEngineBase
    {
        /// <summary>
        /// Runs once per tick. It exits early when there is no animation controller, when the
        /// player is dead or has exited, or when the tab panel is open. Otherwise it handles
        /// turning, then walking, then the interact key, door animation and enemy simulation.
        /// Tile-triggered effects such as stairs, gaps, shafts, portals and elevators run only
        /// while the player is idle. It ends with animation, sanity and hazard checks, and then
        /// writes the pose into GameState.
        /// </summary>
        public void Update()
        {
            // UpdateAnimation and the final GameState.UpdatePlayer both dereference
            // AnimationController, so this guard must come before either of them runs.
            if (AnimationController == null)
                return;
            // The sky texture is refreshed before the dead and exit checks, so it still tracks the
            // room after the player stops acting.
            UpdateCurrentSkyTexture();
            // A dead player's tick stops here: no input, door animation, enemy update or GameState
            // publish happens from this instance.
            if (IsDead)
                return;
            // HasReachedExit is set by the ExitPortal step further down, so reaching the portal
            // freezes every later tick here.
            if (HasReachedExit)
                return;
            // With the tab panel open, input goes only to the panel. Animation still advances, but
            // isFiringActive stays false because it checks the same panel state.
            if (HudRenderer.IsTabOpen(PlayerNumber))
            {
                HandleTabInput();
                UpdateAnimation();
                return;
            }

            // Snap facing quadrant to actual angle only when not in rotation.
            // Prevents the sprite from flipping mid-animation since PlayerAngle
            // now updates every frame during rotation (for smooth movement direction).
            if (!rotating)
                currentFacingQuadrant = CalculateFacingQuadrant(PlayerAngle);

            // Space = Interact — don't rotate when Interact is held
            bool interactHeld = IsActionPressed(PlayerAction.Interact);

            // A new turn starts only from rest and never while Interact is held, because Interact
            // combined with left or right is used for item-box browsing.
            if (!rotating && !moving && !interactHeld)
            {
                // Queued rotation first (remaining 90 degree of 180 degree turn)
                if (queuedRotationDelta.HasValue)
                {
                    // The queued half of a 180-degree turn starts as soon as the first 90 degrees
                    // finish. The latch is set so that a key still held does not start a third
                    // turn.
                    StartRotation(queuedRotationDelta.Value);
                    queuedRotationDelta = null;
                    rotateInputLatched = true;
                }
                else
                {
                    // If both keys are down, left wins, because it is tested first.
                    bool leftPressed = IsActionPressed(PlayerAction.RotateLeft);
                    bool rightPressed = IsActionPressed(PlayerAction.RotateRight);

                    // Release latch when both keys up
                    if (!leftPressed && !rightPressed)
                        rotateInputLatched = false;

                    // New press: start 90 degree turn (only when latch free)
                    if (!rotateInputLatched)
                    {
                        if (leftPressed)
                        {
                            // The delta is added to the current heading in degrees, so a negative
                            // delta turns left and a positive one turns right.
                            StartRotation(-90.0);
                            rotateInputLatched = true;
                        }
                        else if (rightPressed)
                        {
                            StartRotation(90.0);
                            rotateInputLatched = true;
                        }
                    }
                }
            }
            else if (rotating)
            {
                // UpdateRotation may finish the turn and clear rotating on this tick. In that case
                // the walking block below can start a step in the same tick.
                UpdateRotation();

                // Latch queued rotation during transition (use AND - both keys must be up)
                bool rotateLeft = IsActionPressed(PlayerAction.RotateLeft);
                // During a turn, releasing both keys frees the latch, and a fresh press queues one
                // more 90 degrees. For example, pressing right, letting go and pressing right
                // again mid-turn gives 180 degrees in total. Only one turn can be queued, because
                // the latch is set again at once.
                bool rotateRight = IsActionPressed(PlayerAction.RotateRight);
                if (!rotateLeft && !rotateRight)
                    rotateInputLatched = false;
                else if (!rotateInputLatched)
                {
                    if (rotateLeft)
                    {
                        queuedRotationDelta = -90.0;
                        rotateInputLatched = true;
                    }
                    else if (rotateRight)
                    {
                        queuedRotationDelta = 90.0;
                        rotateInputLatched = true;
                    }
                }
            }

            // Movement (disabled while Interact is held)
            if (!moving && !rotating && !interactHeld)
            {
                // A walk step starts only when the player is fully at rest and Interact is not
                // held.
                bool fwdPressed = IsActionPressed(PlayerAction.Forward);
                bool backPressed = IsActionPressed(PlayerAction.Backward);

                // walkInputLatched clears only when both keys are up, so holding forward moves
                // exactly one tile per press rather than repeating.
                if (!fwdPressed && !backPressed)
                    walkInputLatched = false;
                else if (!walkInputLatched && (fwdPressed ^ backPressed))
                {
                    // The XOR rejects holding forward and backward together. Forward steps along
                    // the facing and backward steps against it without turning.
                    int direction = fwdPressed ? 1 : -1;
                    // Sin gives the X step and Cos gives the Y step, so angle 0 faces +Y. At 90
                    // degrees the target is (X + BlockSize, Y); at 180 degrees backward it is (X,
                    // Y + BlockSize).
                    double angleRad = PlayerAngle.GetRad();
                    Vector2 tryPos = new Vector2(
                        PlayerPos.X + Math.Sin(angleRad) * BlockSize * direction,
                        PlayerPos.Y + Math.Cos(angleRad) * BlockSize * direction
                    );

                    // Only the destination cell is tested. A blocked cell silently cancels the
                    // step, and the latch stays free so the next tick tries again.
                    Vector2 cell = GetCellForPosition(tryPos);
                    if (!IsBlockedCell(cell))
                    {
                        // These fields are the interpolation inputs that UpdateMovement reads
                        // until elapsed time reaches MoveDurationMs.
                        moving = true;
                        moveStart = PlayerPos;
                        moveTarget = tryPos;
                        moveStartTimeMs = Now;
                        walkInputLatched = true;
                        SfxPlayer.PlayCharacterSound(PlayerNumber, "walk");
                    }
                }
            }
            else if (moving)
            {
                // This is the only place movement advances; arrival clears moving inside
                // UpdateMovement.
                UpdateMovement();
            }

            // Interact system (Space press/release)
            if (IsActionPressed(PlayerAction.Interact))
            {
                // While Interact is held at rest, the order of checks is: forward toward a
                // pushbutton toggles it, then forward or backward tries a push block, and
                // otherwise forward marks the press as firing. Each of these suppresses the door
                // toggle on release.
                if (!moving && !rotating)
                {
                    bool fwdPressed = IsActionPressed(PlayerAction.Forward);
                    bool revPressed = IsActionPressed(PlayerAction.Backward);

                    // _pushbuttonLatched keeps a held forward from toggling the button on every
                    // tick; all interact latches reset together on release.
                    if (fwdPressed && HasPushbuttonInFront() && !_pushbuttonLatched)
                    {
                        TryTogglePushbutton();
                        _pushbuttonLatched = true;
                    }
                    else if ((fwdPressed || revPressed) && !_pushBlockLatched)
                    {
                        int direction = fwdPressed ? 1 : -1;
                        // direction 1 pushes away from the player and -1 pulls toward them.
                        // Success latches so the block moves once per hold.
                        if (TryPushBlock(direction))
                        {
                            _pushBlockLatched = true;
                        }
                        else if (fwdPressed && !HasPushbuttonInFront())
                        {
                            // firedDuringInteract tells the release branch that the press was used
                            // for firing, so doors and pushbuttons are left alone.
                            firedDuringInteract = true;
                        }
                    }
                    else if (fwdPressed && !HasPushbuttonInFront())
                    {
                        // This branch is reached when a push already happened or a pushbutton
                        // latch is set, and forward without a button in front still counts as
                        // firing.
                        firedDuringInteract = true;
                    }
                }
                else if (IsActionPressed(PlayerAction.Forward))
                {
                    // Holding forward while moving or turning also counts as firing, so releasing
                    // Interact afterwards toggles no door.
                    firedDuringInteract = true;
                }
                // Despite its name, spaceReleased is set while Interact is down. It marks a press
                // whose release has not yet been handled.
                spaceReleased = true;
            }
            else if (spaceReleased)
            {
                // Only a plain tap, with no forward or backward combo, reaches here. It toggles
                // every door within 150 units of the player and then tries the pushbutton.
                if (!firedDuringInteract)
                {
                    foreach (var door in Doors.Values)
                    {
                        // The distance test is applied to each door independently, so several
                        // doors in range all toggle on the same tap.
                        if (door.Position.Dist(PlayerPos) < 150)
                        {
                            // A PushbuttonOnly door that is closed cannot be opened by hand and
                            // shows "Locked". When it is open, the code falls through and closes
                            // it.
                            if (door.data.ContainsKey("PushbuttonOnly") && (bool)door.data["PushbuttonOnly"] && (bool)door.data["Closing"])
                            {
                                ShowAccessCardPrompt("Locked", "", 3000);
                                continue;
                            }

                            // The card rule applies only while the door is closed, because closing
                            // a door never needs a card.
                            string reqCard = door.data.ContainsKey("RequiredAccessCard") ? (string)door.data["RequiredAccessCard"] : "";
                            if (!string.IsNullOrEmpty(reqCard) && (bool)door.data["Closing"])
                            {
                                // The stored level name is parsed case-insensitively. A name that
                                // does not parse skips the card check entirely, and the door
                                // toggles.
                                if (Enum.TryParse<AccessCardLevel>(reqCard, true, out var requiredLevel))
                                {
                                    // cardName is the image shown in the prompt; an unlisted level
                                    // gives an empty name.
                                    string cardName = requiredLevel switch
                                    {
                                        AccessCardLevel.Civilian => "Security Access Wafer (Civilian).png",
                                        AccessCardLevel.Employee => "Security Access Wafer (Employee).png",
                                        AccessCardLevel.Officers => "Security Access Wafer (Officers).png",
                                        AccessCardLevel.Master => "Security Access Wafer (Master).png",
                                        _ => ""
                                    };

                                    // Only a card of exactly the required level matches; a card of
                                    // any other level does not open the door.
                                    var card = Inventory.AllItems.OfType<AccessCardItem>().FirstOrDefault(c => c.AccessLevel == requiredLevel);
                                    if (card == null)
                                    {
                                        ShowAccessCardPrompt("Access card needed", cardName, 3000);
                                        continue;
                                    }

                                    // The card is consumed and the requirement is cleared. From
                                    // then on the door toggles freely for everyone, since the
                                    // cleared value is copied to the other instances below.
                                    Inventory.RemoveItem(card);
                                    door.data["RequiredAccessCard"] = "";
                                    ShowAccessCardPrompt("Access card used", cardName, 3000);
                                }
                            }

                            // Closing is flipped, while Played and Timer are reset so that
                            // UpdateDoorAnimation restarts the motion and the sound for the new
                            // direction.
                            bool newState = !(bool)door.data["Closing"];
                            door.data["Closing"] = newState;
                            door.data["Played"] = false;
                            door.data["Timer"] = 0.0;

                            // Other local Game instances hold their own door dictionaries. The new
                            // state, including the cleared card requirement, is copied to any door
                            // at the same position so that every view agrees.
                            foreach (var kvp in Renderer3D.GameInstances)
                            {
                                int otherPlayerNumber = kvp.Key;
                                // Every value in GameInstances is assumed to be a Game, because
                                // the cast throws otherwise.
                                Game? otherGame = (Game)kvp.Value;
                                if (otherPlayerNumber != PlayerNumber && otherGame.Doors.ContainsKey(door.Position))
                                {
                                    otherGame.Doors[door.Position].data["Closing"] = newState;
                                    otherGame.Doors[door.Position].data["Played"] = false;
                                    otherGame.Doors[door.Position].data["Timer"] = 0.0;
                                    otherGame.Doors[door.Position].data["RequiredAccessCard"] = (string)door.data["RequiredAccessCard"];
                                }
                            }

                            // The new state picks the event name: true becomes door_close and
                            // false becomes door_open. The door's cell position is sent as the
                            // from coordinates.
                            RaiseWorldEvent(new WorldEventState { EventType = newState ? "door_close" : "door_open", Floor = CurrentFloor, FromX = door.Position.X, FromY = door.Position.Y });
                        }
                    }

                    // The pushbutton toggle runs after the door loop on every plain tap, whether
                    // or not any door was in range.
                    TryTogglePushbutton();
                }

                // Resetting all four flags together ends the press, so the next Interact press
                // starts with every latch free.
                spaceReleased = false;
                firedDuringInteract = false;
                _pushBlockLatched = false;
                _pushbuttonLatched = false;
            }

            // Door animation advances on every live tick, including while the player is moving or
            // turning.
            foreach (Entity door in Doors.Values)
            {
                UpdateDoorAnimation(door);
            }

            // Server-side enemy simulation (skipped on client - client receives enemy
            // state from the server via World3D snapshots)
            if (!IsNetworkClient)
            {
                // EnemyManager may be null, and then no enemies are simulated. On a network
                // client, enemy state arrives from server snapshots instead.
                EnemyManager?.UpdateAll(TileMap, Doors, Blocks, GameEntities, CurrentFloor, roomSkyManager);
            }

            // Everything below triggers from the tile the player is standing on, and only while at
            // rest. A step therefore takes effect on the tick UpdateMovement arrives.
            if (!moving && !rotating)
            {
                // ---- Stair interaction: step onto ANY floor's tile (logic based on CURRENT floor) ----
                var stairHere = FindNearbyStair();
                // The latch stores the stair entity the player is on, so standing on it does not
                // retrigger. After arrival the latch holds the matching stair, so arriving does
                // not bounce the player straight back.
                if (stairHere != null && stairHere != _stairLatchedEntity)
                {
                    _stairLatchedEntity = stairHere;
                    // StairUp targets the next floor number and StairDown the previous one; an
                    // absent target floor leaves the player where they are.
                    int targetFloor = stairHere.EntityType == "StairUp" ? CurrentFloor + 1 : CurrentFloor - 1;
                    Console.WriteLine($"[STAIR] Player {PlayerNumber} on {stairHere.EntityType} at floor {CurrentFloor}, target floor {targetFloor}, exists={Floors.ContainsKey(targetFloor)}");

                    if (Floors.ContainsKey(targetFloor))
                    {
                        // Matching tile opposite direction on target floor (Manhattan +-1 block)
                        string matchType = stairHere.EntityType == "StairUp" ? "StairDown" : "StairUp";
                        // The arrival stair must be of the opposite type and lie within one block
                        // by Manhattan distance in world units. With BlockSize 64, stairs at
                        // (640,320) and (640,384) give 64, which is accepted; a diagonal neighbour
                        // gives 128, which is rejected. The closest candidate wins.
                        FloorData targetFloorData = Floors[targetFloor];
                        Entity? matchingStair = null;
                        double bestDist = double.MaxValue;
                        foreach (var e in targetFloorData.GameEntities)
                        {
                            if (e.EntityType == matchType)
                            {
                                double dx = Math.Abs(e.Position.X - stairHere.Position.X);
                                double dy = Math.Abs(e.Position.Y - stairHere.Position.Y);
                                double distSum = dx + dy; // max |dx|+|dy| = 1 means adjacent
                                if (distSum <= BlockSize && distSum < bestDist)   // within 1 block
                                {
                                    matchingStair = e;
                                    bestDist = distSum;
                                }
                            }
                        }

                        // Without a matching stair nothing happens, but the latch stays set, so
                        // the message is not repeated until the player leaves the stair.
                        if (matchingStair == null)
                        {
                            Console.WriteLine($"[STAIR] No matching {matchType} on floor {targetFloor} at ({stairHere.Position.X},{stairHere.Position.Y}) - ignoring");
                        }
                        else
                        {

                            // Capture facing direction BEFORE switching floors (SwitchToFloor snaps PlayerAngle)
                            double capturedAngle = PlayerAngle.GetRad();
                            // The forward offset is taken from the heading before SwitchToFloor,
                            // because the floor switch changes PlayerAngle.
                            var forwardOffset = new Vector2(
                                Math.Sin(capturedAngle) * BlockSize,
                                Math.Cos(capturedAngle) * BlockSize);

                            // preservePosition is false, so the position is set explicitly
                            // afterwards. Entity positions are cell corners, and adding half a
                            // block puts the player at the tile center.
                            SwitchToFloor(targetFloor, preservePosition: false);
                            // Snap to center of arrival stair tile
                            PlayerPos = new Vector2(
                                matchingStair.Position.X + BlockSize / 2.0,
                                matchingStair.Position.Y + BlockSize / 2.0);
                            // Latching the arrival stair stops it from sending the player back on
                            // the next idle tick.
                            _stairLatchedEntity = matchingStair;

                            // Auto-move forward one tile (using captured direction)
                            Vector2 forwardPos = new Vector2(PlayerPos.X + forwardOffset.X, PlayerPos.Y + forwardOffset.Y);
                            Vector2 forwardCell = GetCellForPosition(forwardPos);
                            // The player steps off the arrival stair automatically.
                            // walkInputLatched is set so that a forward key held through the
                            // transition does not add a second step.
                            if (!IsBlockedCell(forwardCell))
                            {
                                moving = true;
                                moveStart = PlayerPos;
                                moveTarget = forwardPos;
                                moveStartTimeMs = Now;
                                walkInputLatched = true;
                            }
                            else
                            {
                                Console.WriteLine($"[STAIR] WARNING: No walkable tile forward from stair on floor {targetFloor}");
                            }
                        }
                    }
                }
                else if (stairHere == null)
                {
                    // Leaving every stair clears the latch, so the same stair can be used again
                    // later.
                    _stairLatchedEntity = null;
                }

                // ---- FloorGap auto-fall with cascade + fall damage ----
                if (FindNearbyEntity("FloorGap") != null)
                {
                    // Skip fall if standing on an elevator platform (shaft is accessible)
                    if (!IsPlayerOnElevatorPlatform())
                    {
                        // The fall starts one floor down and cascades while each lower floor also
                        // has a FloorGap in the player's cell.
                        int initialFloor = CurrentFloor;
                        int bottomFloor = CurrentFloor - 1;

                    // Fall through contiguous floors that have a FloorGap at player position
                    for (; bottomFloor >= 0 && Floors.ContainsKey(bottomFloor); bottomFloor--)
                    {
                        // The gap is only tested when another floor exists below, so the cascade
                        // stops on the first floor without a gap. For example, falling from 3
                        // where floor 2 has a gap and floor 1 has none stops at floor 1, two
                        // floors down. From floor 1, floor 0 is never tested and is always the
                        // landing floor.
                        var floorData = Floors[bottomFloor];
                        bool hasGap = false;
                        // Cell indices come from integer division by BlockSize, so any point
                        // inside a tile matches that tile's gap.
                        if (bottomFloor > 0 && Floors.ContainsKey(bottomFloor - 1))
                        {
                            foreach (var e in floorData.GameEntities)
                            {
                                if (e.EntityType == "FloorGap" &&
                                    (int)(e.Position.X / BlockSize) == (int)(PlayerPos.X / BlockSize) &&
                                    (int)(e.Position.Y / BlockSize) == (int)(PlayerPos.Y / BlockSize))
                                {
                                    hasGap = true;
                                    break;
                                }
                            }
                        }
                        if (!hasGap) break;
                    }

                    // The loop can also end at a floor number that is missing or below zero. This
                    // check then cancels the fall instead of switching to a nonexistent floor.
                    if (Floors.ContainsKey(bottomFloor))
                    {
                        int floorsFallen = initialFloor - bottomFloor;
                        // Falling three or more floors removes all current health. Two floors deal
                        // 40 and one floor deals 20, each reduced by Stamina above 10, with a
                        // minimum of 1. For example, Stamina 14 gives 36 or 16, and Stamina 35 on
                        // one floor gives max(1, -5) = 1.
                        int damage;

                        // Parachute: negate fall damage
                        if (Buffs.IsActive("Parachute"))
                        {
                            damage = 0;
                            Console.WriteLine($"[PARACHUTE] Player {PlayerNumber} parachute negated fall damage ({floorsFallen} floors)");
                        }
                        else if (floorsFallen >= 3)
                        {
                            damage = Stats.CurrentHealth;  // kill
                        }
                        else if (floorsFallen == 2)
                        {
                            // 40 + (10 - Stamina)
                            damage = Math.Max(1, 40 - (Stats.Stamina - 10));
                        }
                        else
                        {
                            // 20 + (10 - Stamina)
                            damage = Math.Max(1, 20 - (Stats.Stamina - 10));
                        }

                        // Fall Damage (percent_damage): reduce final fall damage by effect %
                        damage = ApplyFallDamageAbilityModifier(damage);

                        // Shield stops bot progression from chaining cliffs to death.
                        if (IsBotControlled)
                        {
                            // Bot-controlled players are held at ten percent of max health,
                            // rounded up. With MaxHealth 95 the floor is 10, so 30 health taking
                            // 25 damage is reduced to 20. If health is already below the floor,
                            // Max(0, …) makes the damage 0.
                            int minHealth = (int)Math.Ceiling(Stats.MaxHealth * 0.10);
                            if ((Stats.CurrentHealth - damage) < minHealth)
                            {
                                damage = Math.Max(0, Stats.CurrentHealth - minHealth);
                            }
                        }

                        // Health is clamped at zero, so the killing fall of three or more floors
                        // ends at exactly 0.
                        Stats.CurrentHealth -= damage;
                        if (Stats.CurrentHealth < 0) Stats.CurrentHealth = 0;
                        HudRenderer.SetPlayerHealth(PlayerNumber, Stats.CurrentHealth);
                        // The damage flash lasts 150 ms from now; the player state may be missing,
                        // and then no flash is shown.
                        var ps = GameState.GetPlayerState(PlayerNumber);
                        if (ps != null)
                            ps.DamageFlashUntilMs = Now + 150;

                        Console.WriteLine($"[CLIFF] Player {PlayerNumber} falling from floor {initialFloor} to {bottomFloor} ({floorsFallen} floors), took {damage} fall damage");

                        // Listeners receive the health after damage, which can be 0 for a fatal
                        // fall.
                        OnPlayerEnvironmentalDamage?.Invoke(PlayerNumber, Stats.CurrentHealth);

                        // Snap to target floor (no animation - it's a fall)
                        SwitchToFloor(bottomFloor, true);
                    }
                    }
                }

                // ---- Elevator shaft fall: standing in shaft without platform here ----
                var snap = GetCellForPosition(PlayerPos);
                // The shaft check compares the snapped cell of the player with each elevator's
                // cell.
                int checkX = (int)(snap.X / BlockSize);
                int checkY = (int)(snap.Y / BlockSize);
                foreach (var elev in _elevators)
                {
                    // Elevators without an Active flag, or with it false, are ignored.
                    if (!elev.data.ContainsKey("Active") || !(bool)elev.data["Active"]) continue;
                    // The player falls only when standing in the shaft on a floor above the
                    // platform. The landing floor is the platform's floor, not the next floor
                    // down.
                    int platformFloor = (int)elev.data["CurrentFloor"];
                    // Player is in this elevator's shaft while its platform is on a lower floor
                    if ((int)(elev.Position.X / BlockSize) == checkX && (int)(elev.Position.Y / BlockSize) == checkY 
                        && platformFloor < CurrentFloor)
                    {
                        int bottomFloor = platformFloor;
                        // A platform floor missing from Floors stops the elevator scan for this
                        // tick.
                        if (!Floors.ContainsKey(bottomFloor)) break;

                        // This uses the same damage table as the gap fall, measured from the
                        // current floor down to the platform.
                        int floorsFallen = CurrentFloor - bottomFloor;
                        int damage;

                        // Parachute: negate fall damage
                        if (Buffs.IsActive("Parachute"))
                            damage = 0;
                        else if (floorsFallen >= 3)
                            damage = Stats.CurrentHealth;  // kill
                        else if (floorsFallen == 2)
                            damage = Math.Max(1, 40 - (Stats.Stamina - 10));
                        else
                            damage = Math.Max(1, 20 - (Stats.Stamina - 10));

                        // Fall Damage (percent_damage): reduce final fall damage by effect %
                        damage = ApplyFallDamageAbilityModifier(damage);

                        // Shield stops bot progression from chaining cliffs to death.
                        if (IsBotControlled)
                        {
                            // The same ten-percent health floor applies to bots here as in the gap
                            // fall.
                            int minHealth = (int)Math.Ceiling(Stats.MaxHealth * 0.10);
                            if ((Stats.CurrentHealth - damage) < minHealth)
                            {
                                damage = Math.Max(0, Stats.CurrentHealth - minHealth);
                            }
                        }

                        Stats.CurrentHealth -= damage;
                        if (Stats.CurrentHealth < 0) Stats.CurrentHealth = 0;
                        HudRenderer.SetPlayerHealth(PlayerNumber, Stats.CurrentHealth);
                        var ps = GameState.GetPlayerState(PlayerNumber);
                        if (ps != null)
                            ps.DamageFlashUntilMs = Now + 150;

                        Console.WriteLine($"[ELEVATOR-FALL] Player {PlayerNumber} fell into elevator shaft from floor {CurrentFloor} to {bottomFloor} ({floorsFallen} floors), took {damage} fall damage");

                        OnPlayerEnvironmentalDamage?.Invoke(PlayerNumber, Stats.CurrentHealth);

                        // The break after the switch ensures that at most one shaft fall happens
                        // per tick, even if several elevators share the cell.
                        SwitchToFloor(bottomFloor, true);
                        break;
                    }
                }

                // ---- ExitPortal: win condition ----
                if (FindNearbyEntity("ExitPortal") != null && !_exitPortalTriggered)
                {
                    // Both flags are set once. HasReachedExit makes every later Update return
                    // early, which stops input and publishing for this player.
                    _exitPortalTriggered = true;
                    HasReachedExit = true;
                    Console.WriteLine($"[EXIT] Player {PlayerNumber} reached the ExitPortal - awaiting other players.");
                    OnPlayerReachedExit?.Invoke(PlayerNumber);
                    RaiseWorldEvent(new WorldEventState { EventType = "player_exit", IntValue = PlayerNumber });
                }

                // ---- ArtifactPedestal: place artifact on stepped cell ----
                var artifactPedestal = FindNearbyEntity("ArtifactPedestal");
                // The pedestal must be registered with ArtifactGate at this floor and cell, not
                // merely be present as an entity.
                if (artifactPedestal != null && ArtifactGate.IsConfigured)
                {
                    int apx = (int)(artifactPedestal.Position.X / BlockSize);
                    int apy = (int)(artifactPedestal.Position.Y / BlockSize);

                    if (ArtifactGate.HasPedestal(CurrentFloor, apx, apy))
                    {
                        var ped = ArtifactGate.GetPedestal(CurrentFloor, apx, apy);
                        // Only an empty pedestal accepts an artifact; TryPlaceArtifact draws it
                        // from this player's inventory.
                        if (ped != null && ped.PlacedArtifactId == null)
                        {
                            if (ArtifactGate.TryPlaceArtifact(CurrentFloor, apx, apy, Inventory))
                            {
                                Console.WriteLine($"[ARTIFACTGATE] Player {PlayerNumber} placed artifact on pedestal ({apx},{apy})");
                                // Once every pedestal holds an artifact, the gate door is opened.
                                // The cell coordinates are converted to world units to match door
                                // positions.
                                if (ArtifactGate.CheckAllPlaced())
                                {
                                    // Open the gate door
                                    Vector2 doorPos = new Vector2(
                                        ArtifactGate.GateDoorX * BlockSize,
                                        ArtifactGate.GateDoorY * BlockSize);
                                    // The door opens in this instance and in every other local
                                    // instance, so all views agree.
                                    OpenDoorAtPosition(doorPos, ArtifactGate.GateDoorFloor);

                                    // Sync to other players
                                    foreach (var kvp in Renderer3D.GameInstances)
                                    {
                                        if (kvp.Key != PlayerNumber)
                                            kvp.Value.OpenDoorAtPosition(doorPos, ArtifactGate.GateDoorFloor);
                                    }
                                    Console.WriteLine($"[ARTIFACTGATE] Gate door opened at ({ArtifactGate.GateDoorX},{ArtifactGate.GateDoorY}) floor {ArtifactGate.GateDoorFloor}!");
                                }
                            }
                        }
                    }
                }

                // ---- Teleportal: instant teleport to a paired entry teleportal ----
                if (FindNearbyEntity("Teleportal") is Entity tp)
                {
                    // Each destination value defaults to -1, and any negative value disables the
                    // portal. The stored values must be boxed as int and double, because the casts
                    // throw otherwise.
                    int destFloor = tp.data.ContainsKey("DestFloor") ? (int)tp.data["DestFloor"] : -1;
                    double destX = tp.data.ContainsKey("DestX") ? (double)tp.data["DestX"] : -1;
                    double destY = tp.data.ContainsKey("DestY") ? (double)tp.data["DestY"] : -1;

                    if (destFloor >= 0 && destX >= 0 && destY >= 0)
                    {
                        Console.WriteLine($"[TELEPORT] Player {PlayerNumber} teleporting from floor {CurrentFloor} to floor {destFloor} at ({destX:F0},{destY:F0})");
                        SfxPlayer.Play(System.IO.Path.Combine("Sound", "Misc", "teleport.wav"));
                        // The position is set before the floor switch, and preservePosition true
                        // keeps it. A same-floor portal only moves the player, and a missing
                        // destination floor leaves the player on the current floor at the new
                        // coordinates.
                        PlayerPos = new Vector2(destX, destY);
                        if (destFloor != CurrentFloor && Floors.ContainsKey(destFloor))
                        {
                            SwitchToFloor(destFloor, true);
                        }
                    }
                }

                // ---- Step-on elevator check (by player position) ----
                CheckStepOnElevator();

                // ---- Elevator processing ----
                UpdateElevators();

                // ---- Floor buttons (walk-on activation) ----
                CheckFloorButtons();
            }

            // Animation also runs pickup, reload and firing, so those actions happen every live
            // tick regardless of idle state.
            UpdateAnimation();

            // Sanity check: if player is stationary, their position should be near the center
            if (!moving && !rotating)
            {
                // The off-center message is logged once per episode and re-armed when the player
                // is centered again.
                if (!IsPositionTileCentered(PlayerPos))
                {
                    if (!offCenterPositionLogged)
                    {
                        Console.WriteLine($"[SANITY] Player {PlayerNumber} off tile-center at X={PlayerPos.X:F3}, Y={PlayerPos.Y:F3}");
                        offCenterPositionLogged = true;
                    }
                }
                else
                {
                    offCenterPositionLogged = false;
                }
            }

            // Mine explosion check (only while stationary so mine lands in target cell)
            if (!moving && !rotating)
            {
                // Mines are checked only at rest, so a mine resolves in the cell the player has
                // actually reached.
                CheckMineExplosions();
            }

            // Lava/Acid damage check
            UpdateWaterDamage();

            // A negative delta between target and start means a left turn.
            bool rotatingLeft = rotating && (rotationTargetDeg - rotationStartDeg) < 0;

            // Runs last, so the published pose includes every position and floor change made
            // during this tick.
            GameState.UpdatePlayer(
                PlayerNumber,
                PlayerPos,
                PlayerAngle,
                AnimationController.CurrentFrameIndex,
                rotating,
                rotatingLeft,
                currentFacingQuadrant,
                moving,
                CurrentSkyTexture,
                isFiringActive,
                CurrentFloor);
        }

        /// <summary>
        /// Converts the current heading from radians to degrees and adds the delta without
        /// wrapping. For example, 350 + 90 gives a target of 440 degrees, which is passed to SetRad
        /// unchanged.
        /// </summary>
        protected override void StartRotation(double deltaDeg)
        {
            rotationStartDeg = PlayerAngle.GetRad() * 180.0 / Math.PI;
            rotationTargetDeg = rotationStartDeg + deltaDeg;
            rotationStartTimeMs = Now;
            rotating = true;
        }

        protected override void UpdateRotation()
        {
            // Progress is linear in elapsed time. At t = 0.5 a turn from 0 to 90 sits at 45
            // degrees, and at t ≥ 1 the heading is set exactly to the target before rotating is
            // cleared.
            double elapsed = Now - rotationStartTimeMs;
            double t = elapsed / RotationDurationMs;

            if (t >= 1.0)
            {
                PlayerAngle.SetRad(rotationTargetDeg * Math.PI / 180.0);
                rotating = false;
            }
            else
            {
                double interpDeg = rotationStartDeg + (rotationTargetDeg - rotationStartDeg) * t;
                PlayerAngle.SetRad(interpDeg * Math.PI / 180.0);
            }
        }

        /// <summary>
        /// Interpolates the position linearly from moveStart to moveTarget. At t ≥ 1 the position
        /// snaps exactly to the target so it lands on the tile center.
        /// </summary>
        protected override void UpdateMovement()
        {
            double elapsed = Now - moveStartTimeMs;
            double t = elapsed / MoveDurationMs;

            if (t >= 1.0)
            {
                PlayerPos = moveTarget;
                moving = false;

                // Resolve delayed push-block move after player visually arrives
                if (_pendingPullBlockFrom != null && _pendingPullBlockTo != null)
                {
                    // The pending fields are cleared before ApplyPushBlockMove, so the block move
                    // is applied once even if that call starts another pending move.
                    var from = _pendingPullBlockFrom;
                    var to = _pendingPullBlockTo;
                    _pendingPullBlockFrom = null;
                    _pendingPullBlockTo = null;
                    ApplyPushBlockMove(from, to);
                }
            }
            else
            {
                PlayerPos = new Vector2(
                    moveStart.X + (moveTarget.X - moveStart.X) * t,
                    moveStart.Y + (moveTarget.Y - moveStart.Y) * t
                );
            }
        }

        /// <summary>
        /// Computes the firing state, then handles item-box browsing, pickup, reload, healing
        /// hand-off and firing, in that order. It picks an animation mode and uploads the current
        /// frame as this player's texture.
        /// </summary>
        private void UpdateAnimation()
        {
            // Firing means Interact and Forward are held at rest with the tab panel closed.
            isFiringActive = IsActionPressed(PlayerAction.Interact)
                         && IsActionPressed(PlayerAction.Forward)
                         && !moving && !rotating
                         && !HudRenderer.IsTabOpen(PlayerNumber);

            // ---- Item box browse (change selector with A/D or Left/Right) ----
            {
                // Browsing needs Interact held on a box cell with more than one item. Left and
                // right move the selector one step per press.
                int playerCellX = (int)(PlayerPos.X / BlockSize);
                int playerCellY = (int)(PlayerPos.Y / BlockSize);
                if (ItemBoxes.HasBox(CurrentFloor, playerCellX, playerCellY) && IsActionPressed(PlayerAction.Interact))
                {
                    var itemsInBox = ItemBoxes.GetItems(CurrentFloor, playerCellX, playerCellY);
                    if (itemsInBox != null && itemsInBox.Count > 1)
                    {
                        bool rotLeft = IsActionPressed(PlayerAction.RotateLeft);
                        bool rotRight = IsActionPressed(PlayerAction.RotateRight);
                        if (!rotLeft && !rotRight)
                        {
                            _itemBoxBrowseLatched = false;
                        }
                        else if (!_itemBoxBrowseLatched)
                        {
                            // The selector stops at either end and does not wrap around.
                            if (rotLeft && ItemBoxBrowseIndex > 0) ItemBoxBrowseIndex--;
                            else if (rotRight && ItemBoxBrowseIndex < itemsInBox.Count - 1) ItemBoxBrowseIndex++;
                            _itemBoxBrowseLatched = true;
                        }
                    }
                }
                else
                {
                    // Leaving the box or releasing Interact resets the selector to the first item.
                    ItemBoxBrowseIndex = 0;
                }
            }

            // ---- Weapon pickup from item box ----
            bool pickedUpWeaponThisFrame = false;
            // Pickup uses the fire gesture on a box cell and takes one item per press.
            if (isFiringActive && !_pickupLatched)
            {
                int pickupX = (int)(PlayerPos.X / BlockSize);
                int pickupY = (int)(PlayerPos.Y / BlockSize);
                if (ItemBoxes.HasBox(CurrentFloor, pickupX, pickupY))
                {
                    var itemsInBox = ItemBoxes.GetItems(CurrentFloor, pickupX, pickupY);
                    if (itemsInBox != null && itemsInBox.Count > 0)
                    {
                        // The index is clamped because the box contents may have shrunk since it
                        // was last browsed.
                        int safeIndex = Math.Clamp(ItemBoxBrowseIndex, 0, itemsInBox.Count - 1);
                        var pickedItem = itemsInBox[safeIndex];

                        // An item that is too heavy stays in the box, and the message is shown for
                        // 2000 ms; the pickup latch is not set.
                        if (!Inventory.CanCarry(pickedItem, Stats.MaxCarryWeight))
                        {
                            // Cannot carry - don't pick up, set message
                            CannotCarryMessageUntil = Now + 2000;
                        }
                        else
                        {
                            pickedUpWeaponThisFrame = true;

                            // The item is removed from the box before it is added to the
                            // inventory, so the box count is already reduced when the selector is
                            // clamped below.
                            ItemBoxes.PickupItemAt(CurrentFloor, pickupX, pickupY, safeIndex);
                            NotifyItemPickedUp(pickedItem?.Id);

                            // Break duplicate weapons into ammo (command-toggled)
                            bool duplicateConvertedToAmmo = false;
                            // _rng.Next(3, 6) returns 3, 4 or 5 rounds. If the conversion fails,
                            // the weapon is added as a normal item.
                            if (pickedItem is WeaponItem pickedWeaponDup
                                && CommandAutoBreakDuplicateWeapons
                                && ShouldAutoBreakDuplicateWeaponPickup(pickedWeaponDup))
                            {
                                int ammoRounds = _rng.Next(3, 6);
                                duplicateConvertedToAmmo = TryConvertDuplicateWeaponPickupToAmmo(
                                    pickedWeaponDup,
                                    ammoRounds);
                            }

                            if (!duplicateConvertedToAmmo)
                            {
                                // The ammo modifier is applied before the item enters the
                                // inventory.
                                if (pickedItem is AmmoItem pickedAmmo)
                                {
                                    ApplyAmmoPickupAbilityModifier(pickedAmmo);
                                }

                                Inventory.AddItem(pickedItem);
                                Console.WriteLine($"[PICKUP] Player {PlayerNumber} picked up: {pickedItem.Name}");
                            }

                            // Sync to all other clients
                            RaiseWorldEvent(new WorldEventState
                            {
                                EventType = "item_pickup",
                                Floor = CurrentFloor,
                                CellX = pickupX, CellY = pickupY,
                                ItemIndex = safeIndex
                            });

                            // Clamp selector
                            if (ItemBoxBrowseIndex >= itemsInBox.Count)
                                ItemBoxBrowseIndex = Math.Max(0, itemsInBox.Count - 1);

                            // Remove visual box entity if empty
                            if (!ItemBoxes.HasBox(CurrentFloor, pickupX, pickupY))
                            {
                                // The visible box entity goes away once its last item is taken.
                                RemoveItemBoxEntity(CurrentFloor, pickupX, pickupY);
                                ItemBoxBrowseIndex = 0;
                            }
                        }
                    }
                }
                if (pickedUpWeaponThisFrame)
                {
                    // The latch holds until firing input ends, so a held fire gesture never picks
                    // up a second item.
                    _pickupLatched = true;
                }
            }

            // ---- Release latches when fire input is let go ----
            if (!isFiringActive)
            {
                // These three latches are released together whenever the fire gesture is not
                // active.
                _pickupLatched = false;
                _fireLatched = false;
                _reloadLatched = false;
            }

            // ---- Reload (Interact + Backward) ----
            if (IsActionPressed(PlayerAction.Interact)
                && IsActionPressed(PlayerAction.Backward)
                && !moving && !rotating && !_reloadLatched)
            {
                // Reload is skipped on item-box cells. The equipped index is clamped into the
                // weapon list, and the sound plays only when Reload reports success.
                int rx = (int)(PlayerPos.X / BlockSize);
                int ry = (int)(PlayerPos.Y / BlockSize);
                if (!ItemBoxes.HasBox(CurrentFloor, rx, ry))
                {
                    if (Inventory.Weapons.Count > 0)
                    {
                        int safeIndex = Math.Clamp(EquippedWeaponIndex, 0, Inventory.Weapons.Count - 1);
                        if (Inventory.Reload(safeIndex))
                        {
                            SfxPlayer.Play(Path.Combine("Sound", "Weapons", "reload1.wav"));
                        }
                        _reloadLatched = true;
                    }
                }
            }
            // Runs every live tick, independent of input.
            TryAutoSendHealingItemToAdjacentPlayer();

            // Decorative ItemBox should never reserve a usable gun/projectile slot.
            bool standingOnItemBox = ItemBoxes.HasBox(CurrentFloor, (int)(PlayerPos.X / BlockSize), (int)(PlayerPos.Y / BlockSize));
            // Firing is blocked on the tick an item was picked up and anywhere on a box cell, so
            // the pickup gesture never also fires. One shot is fired per press.
            if (isFiringActive && !pickedUpWeaponThisFrame && !standingOnItemBox
                && !_fireLatched
                && Inventory.Weapons.Count > 0)
            {
                // The index is clamped in case the weapon list changed after the weapon was
                // equipped.
                int equipIdx = Math.Clamp(EquippedWeaponIndex, 0, Inventory.Weapons.Count - 1);
                _fireLatched = true;

                // Consume from the EQUIPPED weapon only (one shot per press)
                var weapon = Inventory.Weapons[equipIdx];
                // Weapons with no ammo type or no magazine count as melee weapons and always fire.
                if (weapon.AmmoType != AmmoType.None && weapon.MagazineSize > 0)
                {
                    // ConsumeRound failing means the magazine is empty, which plays only the empty
                    // click.
                    if (Inventory.ConsumeRound(equipIdx))
                    {
                        SfxPlayer.Play(Path.Combine("Sound", "Weapons", weapon.FireSound));
                        // Mine and sentry ammo place an object in the player's cell instead of
                        // tracing a shot.
                        if (weapon.AmmoType == AmmoType.Mine)
                        {
                            double mineDamage = weapon.Damage;
                            if (Buffs.IsActive("Vaporize"))
                            {
                                // Vaporize doubles mine damage here; shot damage is doubled inside
                                // FireWeapon instead.
                                mineDamage *= 2.0;
                            }
                            PlaceMineAtPlayerPosition(mineDamage);
                        }
                        else if (weapon.AmmoType == AmmoType.Sentry)
                        {
                            PlaceSentryAtPlayerPosition();
                        }
                        else
                            FireWeapon();
                    }
                    else
                    {
                        SfxPlayer.Play(Path.Combine("Sound", "Weapons", "empty1.wav"));
                    }
                }
                else
                {
                    // Melee weapons (no ammo) - play fire sound and fire
                    SfxPlayer.Play(Path.Combine("Sound", "Weapons", weapon.FireSound));
                    FireWeapon();
                }
            }

            // Animation mode (fire plays only when a new item is NOT being picked up)
            if (isFiringActive && !pickedUpWeaponThisFrame && !standingOnItemBox)
            {
                // Animation priority is firing, then walking, then turning, then idle; only the
                // firing branch passes true as the last argument.
                AnimationController.UpdateAnimation(
                    false,
                    "forward",
                    false,
                    false,
                    true
                );
            }
            else if (moving)
            {
                AnimationController.UpdateAnimation(
                    true,
                    "forward",
                    false,
                    false,
                    false
                );
            }
            else if (rotating)
            {
                bool rotatingLeft = (rotationTargetDeg - rotationStartDeg) < 0;
                AnimationController.UpdateAnimation(
                    false,
                    "forward",
                    true,
                    rotatingLeft,
                    false
                );
            }
            else
            {
                AnimationController.UpdateAnimation(
                    false,
                    "forward",
                    false,
                    false,
                    false
                );
            }

            // The texture is re-uploaded only when the frame changed, while the idle pose is
            // locked, or while firing. Otherwise the previous upload is kept.
            if (AnimationController.CurrentFrameIndex != lastAnimationFrame ||
                AnimationController.IsIdlePoseLocked ||
                isFiringActive)
            {
                lastAnimationFrame = AnimationController.CurrentFrameIndex;
                Bitmap? frame = AnimationController.GetCurrentFrame();
                if (frame != null)
                {
                    // The texture key is the player number, so each player's sprite is stored
                    // separately.
                    Textures.LoadTextureBitmap($"Player{PlayerNumber}", frame);
                }
            }
        }

        /// <summary>
        /// Steps the shot one block at a time along the heading, for up to Distance blocks rounded
        /// up. It stops at solids, closed doors, blocking entities, damage that has dropped to
        /// zero, or the first enemy or player hit. Callers must ensure at least one weapon exists.
        /// </summary>
        private void FireWeapon()
        {
            int wepIdx = Math.Clamp(EquippedWeaponIndex, 0, Inventory.Weapons.Count - 1);
            WeaponItem weapon = Inventory.Weapons[wepIdx];
            double rads = PlayerAngle.GetRad();
            double sinA = Math.Sin(rads);
            double cosA = Math.Cos(rads);

            // Rounding up means a range of 4.2 checks five cells.
            int maxDist = (int)Math.Ceiling(weapon.Distance);

            for (int i = 1; i <= maxDist; i++)
            {
                Vector2 laserPos = new Vector2(
                    PlayerPos.X + sinA * BlockSize * i,
                    PlayerPos.Y + cosA * BlockSize * i
                );
                Vector2 laserCell = GetCellForPosition(laserPos);

                // Walls, blocks and closed doors stop the shot before it can hit anything in that
                // cell.
                if (TileMap.ContainsKey(laserCell) ||
                    Blocks.ContainsKey(laserCell) ||
                    (Doors.ContainsKey(laserCell) && (bool)Doors[laserCell].data["Closing"]))
                {
                    break;
                }

                bool blockedByEntity = false;
                foreach (Entity entity in GameEntities)
                {
                    if (entity.Position == laserCell)
                    {
                        // Only entities whose definition blocks movement stop the shot; unknown
                        // types let it pass.
                        EntityType? def = Entities.GetEntity(entity.EntityType);
                        if (def != null && def.BlocksMovement)
                        {
                            blockedByEntity = true;
                            break;
                        }
                    }
                }

                if (blockedByEntity)
                    break;

                // Damage falls off linearly with distance. With Damage 30 and reduction 5, the
                // first cell takes 25 and the sixth reaches 0, which ends the shot.
                double damage = weapon.Damage - (weapon.DistanceReduction * i);
                if (damage <= 0) break;

                // Vaporize: double weapon damage (includes friendly-fire damage)
                if (Buffs.IsActive("Vaporize"))
                    damage *= 2.0;

                // Enemy hit detection on the current floor
                if (EnemyManager != null)
                {
                    bool hitEnemy = false;
                    foreach (EnemyInstance enemy in EnemyManager.GetEnemiesOnFloor(CurrentFloor))
                    {
                        // Enemies are matched by the cell of their center, so an enemy partway
                        // between tiles counts where its center lies.
                        Vector2 enemyCenter = new Vector2(
                            enemy.Position.X + BlockSize / 2.0,
                            enemy.Position.Y + BlockSize / 2.0);
                        if (GetCellForPosition(enemyCenter) == laserCell)
                        {
                            // Damage is truncated to an integer, and the shot stops at the first
                            // enemy hit.
                            EnemyManager.TakeDamage(enemy, (int)damage);
                            Console.WriteLine($"[FIRE] Player {PlayerNumber} hit {enemy.DefinitionId} for {(int)damage} damage (range {i})");
                            hitEnemy = true;
                            break;
                        }
                    }
                    if (hitEnemy) break;
                }

                // Player hit detection for PvP (only for active player, not bot)
                if (!IsBotControlled)
                {
                    // Bot-controlled players skip the PvP check, so their shots can only hit
                    // enemies.
                    bool hitPlayer = false;
                    foreach (var other in GameState.GetOtherPlayers(PlayerNumber))
                    {
                        // Targets must share the floor, be alive and not have exited, and stand in
                        // the shot's cell.
                        if (other.CurrentFloor == CurrentFloor
                            && !Renderer3D.DeadPlayers.Contains(other.PlayerNumber)
                            && !Renderer3D.ExitedPlayers.Contains(other.PlayerNumber)
                            && GetCellForPosition(other.Position) == laserCell)
                        {
                            // Hit this player - apply damage directly to their Stats
                            if (Renderer3D.GameInstances.TryGetValue(other.PlayerNumber, out var otherEngine)
                                && otherEngine is Game otherGame)
                            {
                            // A local target found to be dead or exited is skipped, and the search
                            // continues with the next player.
                            if (otherGame.IsDead || otherGame.HasReachedExit) continue;

                                // The Shield halves damage with integer division, so 25 becomes
                                // 12.
                                int damageTaken = (int)damage;

                                // Shield buff: reduce damage taken by 50%
                                if (otherGame.Buffs.IsActive("Shield"))
                                    damageTaken /= 2;

                                otherGame.Stats.CurrentHealth -= damageTaken;
                                if (otherGame.Stats.CurrentHealth < 0)
                                    otherGame.Stats.CurrentHealth = 0;
                                // Flash the hit player (writing their PlayerState)
                                var hitPs = GameState.GetPlayerState(other.PlayerNumber);
                                if (hitPs != null)
                                    hitPs.DamageFlashUntilMs = Environment.TickCount64 + 150;
                            // The HUD gets the target's clamped health.
                            HudRenderer.SetPlayerHealth(other.PlayerNumber, otherGame.Stats.CurrentHealth);

                            Console.WriteLine($"[PVP] Player {PlayerNumber} hit Player {other.PlayerNumber} for {damageTaken} damage (HP: {otherGame.Stats.CurrentHealth})");

                                if (otherGame.IsDead)
                                    SfxPlayer.PlayCharacterSound(other.PlayerNumber, "death");
                                else
                                    SfxPlayer.PlayCharacterSound(other.PlayerNumber, "damage");
                            }
                            else
                            {
                                // Remote player (client playing against server) -
                                // no local Game instance; tell the server who we hit and
                                // let it apply the damage roll-out to the authoritative Game.
                                int damageTaken = (int)damage;
                                Console.WriteLine($"[PVP-NET] Player {PlayerNumber} hit remote Player {other.PlayerNumber} for {damageTaken} damage");
                                // With no local instance, the hit is sent as an event carrying the
                                // target number in IntValue and the damage in CellX, and it still
                                // ends the shot.
                                RaiseWorldEvent(new WorldEventState
                                {
                                    EventType = "pvp_damage",
                                    Floor = CurrentFloor,
                                    IntValue = other.PlayerNumber,
                                    CellX = damageTaken
                                });
                            }

                            // Only one player can be hit, and hitting one stops the shot from
                            // travelling further.
                            hitPlayer = true;
                            break;
                        }
                    }
                    if (hitPlayer) break;
                }
            }
        }
    }
}
