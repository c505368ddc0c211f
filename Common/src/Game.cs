/*
 * Handles one player's placed mines and sentries, mine triggering and explosion damage, the
 * inventory tab controls, the command toggles, converting duplicate weapon pickups into ammo,
 * passing healing items between players, and ability modifiers for fall damage, healing and ammo
 * pickups. Other players are reached in two ways: their positions and floors come from GameState,
 * and their engines come from Renderer3D.GameInstances, keyed by player number. Damage goes to
 * each engine's own Stats, and placed-mine entities go into each engine's GameEntities. Cursors
 * and the selected tab live in HudRenderer, per player number. The tab handlers use latch fields
 * so that a held key fires once and must be released before it fires again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Items;
using Common.Rendering;

namespace Common;

public partial class Game : GameEngineBase
{
    /// <summary>
    /// Places a mine at the player's current cell position.
    /// </summary>
    void PlaceMineAtPlayerPosition(double damage)
    {
        // A cell that already holds a mine on this floor is refused, so MineManager keeps at most
        // one mine per floor and cell. The damage value is stored with the mine and cut to an int
        // only when it explodes, so 37.9 deals 37.
        var cell = GetCellForPosition(PlayerPos);
        if (Items.MineManager.HasMine(CurrentFloor, cell))
        {
            System.Console.WriteLine($"[MINE] Player {PlayerNumber}: mine already at this position");
            return;
        }

        Items.MineManager.PlaceMine(CurrentFloor, cell, damage, PlayerNumber);

        // Add a PlacedMine entity to GameEntities so other players see it
        foreach (var kvp in Rendering.Renderer3D.GameInstances)
        {
            // Each engine in GameInstances that is on this floor gets its own PlacedMine entity at
            // the cell. ExplodeMine later removes one matching entity per engine on the floor, so
            // both steps must use the same floor and cell.
            var otherEngine = kvp.Value;
            if (otherEngine.CurrentFloor == CurrentFloor)
            {
                otherEngine.GameEntities.Add(new Entity("PlacedMine", cell));
            }
        }

        System.Console.WriteLine($"[MINE] Player {PlayerNumber} placed mine at ({cell.X},{cell.Y}) floor {CurrentFloor}");
    }

    /// <summary>
    /// Places a sentry turret at the player's current cell position.
    /// </summary>
    void PlaceSentryAtPlayerPosition()
    {
        var cell = GetCellForPosition(PlayerPos);
        // The converted angle is passed to the spawn call along with this player's number as the
        // sentry's owner, and it is logged with no decimals.
        double angleDegrees = (double)PlayerAngle;

        // Find EnemyManager to spawn the sentry
        if (EnemyManager == null)
        {
            System.Console.WriteLine($"[SENTRY] Player {PlayerNumber}: no EnemyManager available");
            return;
        }

        EnemyManager.SpawnSentryDynamic(cell, CurrentFloor, angleDegrees, PlayerNumber);
        System.Console.WriteLine($"[SENTRY] Player {PlayerNumber} placed sentry at ({cell.X},{cell.Y}) floor {CurrentFloor}, angle {angleDegrees:F0}");
    }

    /// <summary>
    /// Checks if any player or enemy is standing on a mined cell. If so,
    /// triggers the mine explosion which damages everyone nearby.
    /// </summary>
    void CheckMineExplosions()
    {
        // Only mines on this player's floor are checked. The player's cell is computed once and
        // reused for every mine.
        var minesOnFloor = Items.MineManager.GetMinesOnFloor(CurrentFloor);
        if (minesOnFloor.Count == 0) return;

        // Check if any player is on a mined cell
        var playerCell = GetCellForPosition(PlayerPos);

        foreach (var mine in minesOnFloor)
        {
            // A mine someone else planted goes off when this player, any enemy, or another player
            // on this floor stands on its cell. This player's own mine goes off when an enemy
            // stands on it, or when this player shares its cell with another player.
            bool triggered = false;

            // Check if any player is on this cell
            if (mine.Cell == playerCell && mine.PlacedByPlayer != PlayerNumber)
            {
                triggered = true;
            }
            else if (mine.Cell == playerCell && mine.PlacedByPlayer == PlayerNumber)
            {
                // Friendly fire: check if other players are also on this cell
                foreach (var otherPlayer in GameState.GetOtherPlayers(PlayerNumber))
                {
                    if (otherPlayer.CurrentFloor == CurrentFloor &&
                        GetCellForPosition(otherPlayer.Position) == mine.Cell)
                    {
                        triggered = true;
                        break;
                    }
                }
            }

            // Check if any enemy is on this cell
            if (!triggered && EnemyManager != null)
            {
                foreach (var enemy in EnemyManager.GetEnemiesOnFloor(CurrentFloor))
                {
                    // The cell lookup for an enemy uses the point half a block along each axis
                    // from enemy.Position, not the raw position. ExplodeMine uses the same offset.
                    var enemyPos = new Vector2(enemy.Position.X + BlockSize / 2.0, enemy.Position.Y + BlockSize / 2.0);
                    if (GetCellForPosition(enemyPos) == mine.Cell)
                    {
                        triggered = true;
                        break;
                    }
                }
            }

            // Also trigger if another player stands on a mine this player did not plant
            if (!triggered && mine.PlacedByPlayer != PlayerNumber)
            {
                // This pass runs only for mines this player did not plant, so another player
                // stepping on one sets it off even while this player stands elsewhere.
                foreach (var otherPlayer in GameState.GetOtherPlayers(PlayerNumber))
                {
                    if (otherPlayer.CurrentFloor == CurrentFloor &&
                        GetCellForPosition(otherPlayer.Position) == mine.Cell)
                    {
                        triggered = true;
                        break;
                    }
                }
            }

            if (triggered)
            {
                // At most one mine explodes per call. Other occupied mines are picked up on later
                // calls.
                ExplodeMine(mine);
                break; // Only one explosion per frame
            }
        }
    }

    /// <summary>
    /// Triggers a mine explosion: damages all targets in the explosion area.
    /// </summary>
    void ExplodeMine(Items.PlacedMine mine)
    {
        // TriggerMine is called first. A null result means no mine is registered at that floor and
        // cell any more, so no sound plays, no damage is dealt and no entity is removed.
        var triggeredMine = Items.MineManager.TriggerMine(mine.Floor, mine.Cell);
        if (triggeredMine is null) return;

        // Play explosion sound
        SfxPlayer.Play(System.IO.Path.Combine("Sound", "Weapons", "launcher.wav"));
        
        // Every damage step below works on the set of cells that MineManager returns around the
        // mine. The stored double damage is truncated once here and shared by all victims.
        var explosionCells = Items.MineManager.GetExplosionCells(mine.Cell, BlockSize);
        int damageAmount = (int)mine.Damage;

        // Damage enemies in explosion area
        if (EnemyManager != null)
        {
            foreach (var cell in explosionCells)
            {
                // The enemy list is fetched again for each explosion cell. Enemies are matched to
                // the cell with the same half-block offset used when deciding whether the mine
                // triggers.
                foreach (var enemy in EnemyManager.GetEnemiesOnFloor(CurrentFloor))
                {
                    var enemyPos = new Vector2(enemy.Position.X + BlockSize / 2.0, enemy.Position.Y + BlockSize / 2.0);
                    if (GetCellForPosition(enemyPos) == cell)
                    {
                        EnemyManager.TakeDamage(enemy, damageAmount);
                        System.Console.WriteLine($"[MINE EXPLODE] Enemy {enemy.DefinitionId} hit for {damageAmount} damage");
                    }
                }
            }
        }
        
        // Check if mine was placed by a bot-controlled player
        bool minePlantedByBot = false;
        // If the owner's number is not in GameInstances, or its engine is not a Game, the mine
        // counts as player-planted, and friendly fire then applies to everyone.
        if (Rendering.Renderer3D.GameInstances.TryGetValue(mine.PlacedByPlayer, out var mineOwnerEngine))
        {
            if (mineOwnerEngine is Game mineOwnerGame)
            {
                minePlantedByBot = mineOwnerGame.IsBotControlled;
            }
        }

        // Damage players in explosion area
        foreach (var cell in explosionCells)
        {
            // Friendly fire - damage the local player if they are in the mined cell
            if (GetCellForPosition(PlayerPos) == cell)
            {
                // Skip friendly fire for bot players
                if (!minePlantedByBot || !IsBotControlled)
                {
                    // Damage is skipped only when both the mine's owner and the victim are bots.
                    // The Shield buff halves damage with integer division, so 25 becomes 12, and
                    // health is floored at 0.
                    int damageToLocal = damageAmount;
                    if (Buffs.IsActive("Shield"))
                        damageToLocal = damageToLocal / 2;

                    Stats.CurrentHealth -= damageToLocal;
                    if (Stats.CurrentHealth < 0)
                        Stats.CurrentHealth = 0;

                    Rendering.HudRenderer.SetPlayerHealth(PlayerNumber, Stats.CurrentHealth);
                    System.Console.WriteLine($"[MINE EXPLODE] Player {PlayerNumber} hit for {damageToLocal} damage (HP: {Stats.CurrentHealth})");

                    // The damage flash is set to end 150 ms past the current tick count, on the
                    // shared state for this player number.
                    var localState = GameState.GetPlayerState(PlayerNumber);
                    if (localState != null)
                        localState.DamageFlashUntilMs = Environment.TickCount64 + 150;

                    // IsDead is read after health has been lowered, so it reflects this hit when
                    // choosing between the death sound and the damage sound.
                    if (IsDead)
                        SfxPlayer.PlayCharacterSound(PlayerNumber, "death");
                    else
                        SfxPlayer.PlayCharacterSound(PlayerNumber, "damage");

                    // This engine's event is raised with the victim's number and remaining health,
                    // both for the local player and for every other player hit below.
                    OnPlayerEnvironmentalDamage?.Invoke(PlayerNumber, Stats.CurrentHealth);
                }
            }

            // Damage other players
            foreach (var otherPlayer in GameState.GetOtherPlayers(PlayerNumber))
            {
                // Other players are matched by their GameState position on this floor, but the
                // damage goes to their own engine's Stats. Players with no engine, players who are
                // dead, and players who have reached the exit are skipped.
                if (otherPlayer.CurrentFloor == CurrentFloor &&
                    GetCellForPosition(otherPlayer.Position) == cell)
                {
                    if (Rendering.Renderer3D.GameInstances.TryGetValue(otherPlayer.PlayerNumber, out var otherGameBase))
                    {
                        if (otherGameBase is Game otherGame)
                        {
                            if (otherGame.IsDead || otherGame.HasReachedExit) continue;

                            // Skip friendly fire for bot players
                            if (!minePlantedByBot || !otherGame.IsBotControlled)
                            {
                                int damageToOther = damageAmount;
                                if (otherGame.Buffs.IsActive("Shield"))
                                    damageToOther = damageToOther / 2;

                                otherGame.Stats.CurrentHealth -= damageToOther;
                                if (otherGame.Stats.CurrentHealth < 0)
                                    otherGame.Stats.CurrentHealth = 0;

                                var otherState = GameState.GetPlayerState(otherPlayer.PlayerNumber);
                                if (otherState != null)
                                    otherState.DamageFlashUntilMs = Environment.TickCount64 + 150;

                                Rendering.HudRenderer.SetPlayerHealth(otherPlayer.PlayerNumber, otherGame.Stats.CurrentHealth);
                                System.Console.WriteLine($"[MINE EXPLODE] Player {otherPlayer.PlayerNumber} hit for {damageToOther} damage (HP: {otherGame.Stats.CurrentHealth})");

                                // Play sound for damaged player
                                if (otherGame.IsDead)
                                    SfxPlayer.PlayCharacterSound(otherPlayer.PlayerNumber, "death");
                                else
                                    SfxPlayer.PlayCharacterSound(otherPlayer.PlayerNumber, "damage");

                                OnPlayerEnvironmentalDamage?.Invoke(otherPlayer.PlayerNumber, otherGame.Stats.CurrentHealth);
                            }
                        }
                    }
                }
            }
        }

        // Remove all PlacedMine entities for this mine (the explosion removes the mine)
        foreach (var kvp in Rendering.Renderer3D.GameInstances)
        {
            // From each engine on this floor, only the first PlacedMine entity at the mine's cell
            // is removed. This mirrors the single entity added per engine when the mine was
            // placed.
            var engine = kvp.Value;
            if (engine.CurrentFloor == CurrentFloor)
            {
                var mineEntity = engine.GameEntities.FirstOrDefault(e =>
                    e.EntityType == "PlacedMine" && e.Position == mine.Cell);
                if (mineEntity is not null)
                    engine.GameEntities.Remove(mineEntity);
            }
        }

    }
    void HandleTabInput()
    {
        // The selected HUD tab decides which handler reads input this frame. Index 5 goes to the
        // command tab handler.
        var tabIndex = Rendering.HudRenderer.GetSelectedTab(PlayerNumber);
        if (tabIndex == (int)Rendering.InventoryTab.Weapons)
        {
            HandleWeaponTabInput();
            return;
        }

        if (tabIndex == (int)Rendering.InventoryTab.Ammo)
        {
            HandleAmmoTabInput();
            return;
        }

        if (tabIndex == (int)Rendering.InventoryTab.Items)
        {
            HandleItemTabInput();
            return;
        }

        if (tabIndex == (int)Rendering.InventoryTab.Equipment)
        {
            HandleEquipmentTabInput();
            return;
        }

        if (tabIndex == 5)
        {
            HandleCommandTabInput();
            return;
        }

        // When no handled tab is selected, all four latches are cleared. The next press on any tab
        // then counts as new instead of being swallowed by a latch left set.
        _tabNavigateLatched = false;
        _tabActionLatched = false;
        _tabDropBackwardLatched = false;
        _commandTabToggleLatched = false;
    }

    static string GetWeaponStackKey(WeaponItem weapon)
    {
        // A non-blank Id alone identifies the stack. Without one, six fields are joined with '|',
        // so two Id-less weapons with the same name, sprite, ammo type, magazine, damage and
        // distance stack together.
        if (!string.IsNullOrWhiteSpace(weapon.Id))
            return weapon.Id;

        return $"{weapon.Name}|{weapon.Sprite}|{weapon.AmmoType}|{weapon.MagazineSize}|{weapon.Damage}|{weapon.Distance}";
    }

    static List<WeaponStackEntry> BuildWeaponStackEntries(IReadOnlyList<WeaponItem> weapons)
    {
        // Stacks keep the order in which each key first appears. For example, [Pistol, Rifle,
        // Pistol] gives Pistol (Count 2, FirstWeaponIndex 0) and Rifle (Count 1, FirstWeaponIndex
        // 1). FirstWeaponIndex indexes the original weapon list, not the stack list.
        var entries = new List<WeaponStackEntry>();
        var byKey = new Dictionary<string, WeaponStackEntry>();

        for (int i = 0; i < weapons.Count; i++)
        {
            var weapon = weapons[i];
            var key = GetWeaponStackKey(weapon);
            if (!byKey.TryGetValue(key, out var entry))
            {
                entry = new WeaponStackEntry
                {
                    Weapon = weapon,
                    FirstWeaponIndex = i,
                    Count = 1
                };
                byKey[key] = entry;
                entries.Add(entry);
            }
            else
            {
                entry.Count++;
            }
        }

        return entries;
    }

    static int ClampCursor(int cursor, int count)
    {
        // The result is always a valid index, or 0 for an empty list. For example, cursor 5 with
        // count 3 gives 2, and cursor -1 gives 0.
        if (count <= 0)
            return 0;
        if (cursor < 0)
            return 0;
        if (cursor >= count)
            return count - 1;
        return cursor;
    }

    bool ConsumeTabDropTrigger(bool interact, bool backward)
    {
        // Interact held together with backward is the drop chord. This returns true only on the
        // first frame the chord is held, and the latch clears as soon as either key is released.
        if (!interact || !backward)
        {
            _tabDropBackwardLatched = false;
            return false;
        }

        if (_tabDropBackwardLatched)
            return false;

        _tabDropBackwardLatched = true;
        return true;
    }

    void DropItemAtPlayerCell(ItemDefinition item)
    {
        // The cell is taken by truncating division, so with BlockSize 64 an X of 130 gives cell 2.
        var cellX = (int)(PlayerPos.X / BlockSize);
        var cellY = (int)(PlayerPos.Y / BlockSize);

        ItemBoxes.AddItem(CurrentFloor, cellX, cellY, item);
        // The box entity is ensured after AddItem, for the same floor and cell that now holds the
        // item.
        EnsureItemBoxEntity(CurrentFloor, cellX, cellY);

        Console.WriteLine($"[DROP] Player {PlayerNumber} dropped: {item.Name}");
    }

    void HandleWeaponTabInput()
    {
        // Forward moves the cursor up and backward moves it down, one step per press:
        // _tabNavigateLatched is set on the first frame a direction is held and is cleared only
        // when both directions are released. Navigation is ignored while interact is held, because
        // interact plus backward is the drop chord.
        var forward = IsActionPressed(PlayerAction.Forward);
        var backward = IsActionPressed(PlayerAction.Backward);
        var interact = IsActionPressed(PlayerAction.Interact);

        var entries = BuildWeaponStackEntries(Inventory.Weapons);
        // The stored HUD cursor is clamped to the number of stacks, because it may point past a
        // list that has since shrunk.
        var cursor = ClampCursor(Rendering.HudRenderer.GetWeaponCursor(PlayerNumber), entries.Count);

        if (!interact)
        {
            if (!forward && !backward)
            {
                _tabNavigateLatched = false;
            }
            else if (!_tabNavigateLatched)
            {
                if (forward && cursor > 0)
                {
                    cursor--;
                    Rendering.HudRenderer.SetWeaponCursor(PlayerNumber, cursor);
                }
                else if (backward && cursor < entries.Count - 1)
                {
                    cursor++;
                    Rendering.HudRenderer.SetWeaponCursor(PlayerNumber, cursor);
                }

                _tabNavigateLatched = true;
            }
        }

        if (!interact)
        {
            _tabActionLatched = false;
        }

        if (ConsumeTabDropTrigger(interact, backward))
        {
            if (entries.Count > 0 && cursor < entries.Count)
            {
                var entry = entries[cursor];
                var weaponIndex = entry.FirstWeaponIndex;

                // Only the stack's representative weapon, the one at FirstWeaponIndex, is removed
                // and dropped. A stack with Count 3 drops one weapon per chord press.
                Inventory.RemoveItem(entry.Weapon);
                DropItemAtPlayerCell(entry.Weapon);

                // Weapons after the removed index shift down by one, so the equipped index follows
                // them. With [A,B,C] and C equipped at 2, dropping B makes the index 1, which is
                // still C. If the dropped weapon was equipped, the index stays and is then clamped
                // into range.
                if (EquippedWeaponIndex > weaponIndex)
                    EquippedWeaponIndex--;

                if (EquippedWeaponIndex >= Inventory.Weapons.Count)
                    EquippedWeaponIndex = Math.Max(0, Inventory.Weapons.Count - 1);
                if (EquippedWeaponIndex < 0)
                    EquippedWeaponIndex = 0;

                // The stacks are rebuilt after removal, because the old entries list still counts
                // the dropped weapon.
                var newEntries = BuildWeaponStackEntries(Inventory.Weapons);
                cursor = ClampCursor(cursor, newEntries.Count);
                Rendering.HudRenderer.SetWeaponCursor(PlayerNumber, cursor);
            }
        }

        // Interact pressed alone equips the stack's first weapon and clears any held item. The
        // latch stops a held key from equipping again until interact is released.
        if (interact && !_tabActionLatched && !forward && !backward)
        {
            if (entries.Count > 0 && cursor < entries.Count)
            {
                EquippedWeaponIndex = entries[cursor].FirstWeaponIndex;
                HeldItemIndex = -1;
                Console.WriteLine($"[EQUIP] Player {PlayerNumber} equipped: {entries[cursor].Weapon.Name}");
                _tabActionLatched = true;
            }
        }
    }

    void HandleAmmoTabInput()
    {
        var forward = IsActionPressed(PlayerAction.Forward);
        var backward = IsActionPressed(PlayerAction.Backward);
        var interact = IsActionPressed(PlayerAction.Interact);

        // The ammo tab has the same navigation and drop chord as the weapon tab. Interact alone
        // has no action here.
        var ammo = (IReadOnlyList<AmmoItem>)Inventory.AmmoItems;
        var cursor = ClampCursor(Rendering.HudRenderer.GetAmmoCursor(PlayerNumber), ammo.Count);

        if (!interact)
        {
            if (!forward && !backward)
            {
                _tabNavigateLatched = false;
            }
            else if (!_tabNavigateLatched)
            {
                if (forward && cursor > 0)
                {
                    cursor--;
                    Rendering.HudRenderer.SetAmmoCursor(PlayerNumber, cursor);
                }
                else if (backward && cursor < ammo.Count - 1)
                {
                    cursor++;
                    Rendering.HudRenderer.SetAmmoCursor(PlayerNumber, cursor);
                }

                _tabNavigateLatched = true;
            }
        }

        if (!interact)
            _tabActionLatched = false;

        if (ConsumeTabDropTrigger(interact, backward))
        {
            if (ammo.Count > 0 && cursor < ammo.Count)
            {
                var ammoItem = ammo[cursor];
                Inventory.RemoveItem(ammoItem);
                DropItemAtPlayerCell(ammoItem);
                // The cursor is clamped to the shrunken list, so dropping the last of 3 entries at
                // cursor 2 moves it to 1.
                cursor = ClampCursor(cursor, Inventory.AmmoItems.Count);
                Rendering.HudRenderer.SetAmmoCursor(PlayerNumber, cursor);
            }
        }
    }

    void HandleItemTabInput()
    {
        var forward = IsActionPressed(PlayerAction.Forward);
        var backward = IsActionPressed(PlayerAction.Backward);
        var interact = IsActionPressed(PlayerAction.Interact);

        var items = Inventory.NonWeaponItems;
        // This cursor is used without clamping. The drop and use branches below only act when it
        // is below items.Count.
        var cursor = Rendering.HudRenderer.GetItemCursor(PlayerNumber);

        // An empty list cannot hold anything, so a leftover held index is cleared.
        if (items.Count == 0 && HeldItemIndex >= 0)
            HeldItemIndex = -1;

        if (!interact)
        {
            if (!forward && !backward)
            {
                _tabNavigateLatched = false;
            }
            else if (!_tabNavigateLatched)
            {
                if (forward && cursor > 0)
                {
                    cursor--;
                    Rendering.HudRenderer.SetItemCursor(PlayerNumber, cursor);
                }
                else if (backward && cursor < items.Count - 1)
                {
                    cursor++;
                    Rendering.HudRenderer.SetItemCursor(PlayerNumber, cursor);
                }

                _tabNavigateLatched = true;
            }
        }

        if (!interact)
            _tabActionLatched = false;

        if (ConsumeTabDropTrigger(interact, backward))
        {
            if (items.Count > 0 && cursor < items.Count)
            {
                var itemToDrop = items[cursor];
                Inventory.RemoveItem(itemToDrop);
                DropItemAtPlayerCell(itemToDrop);
                // The held index is shifted to follow the removal. For example, with held 3,
                // dropping index 1 makes it 2, and dropping the held item itself clears it to -1.
                if (HeldItemIndex == cursor)
                    HeldItemIndex = -1;
                else if (HeldItemIndex > cursor)
                    HeldItemIndex--;
                cursor = ClampCursor(cursor, Inventory.NonWeaponItems.Count);
                Rendering.HudRenderer.SetItemCursor(PlayerNumber, cursor);
            }
        }
        else if (interact && !_tabActionLatched && forward && items.Count > 0 && cursor < items.Count)
        {
            // Using an item takes interact plus forward, unlike the weapon and equipment tabs,
            // which act on interact alone. Only healing items and gadgets can be consumed. Any
            // other item is just marked as held.
            var selectedItem = items[cursor];
            bool consumed = false;

            if (selectedItem is HealingItem healingItem)
            {
                consumed = UseHealingItem(healingItem);
            }
            else if (selectedItem is GadgetItem gadgetItem)
            {
                consumed = UseGadgetItem(gadgetItem);
            }

            var isSelectedHealingItem = selectedItem is HealingItem selectedHealingForRestriction;
            // A healing item is counted as mismatched only when the restriction command is on and
            // the item's subtype does not suit this player's species.
            var hasMismatchWithRestrictionOn = isSelectedHealingItem && CommandRestrictMismatchedHealing && !IsHealingItemCompatible((HealingItem)selectedItem);
            if (consumed)
            {
                Inventory.RemoveItem(selectedItem);
                HeldItemIndex = -1;
                cursor = ClampCursor(cursor, Inventory.NonWeaponItems.Count);
                Rendering.HudRenderer.SetItemCursor(PlayerNumber, cursor);
            }
            else if (!hasMismatchWithRestrictionOn)
            {
                // An item that was not consumed becomes the held item, unless it is a mismatched
                // healing item while the restriction is on.
                HeldItemIndex = cursor;
            }

            // The latch is set whether or not anything happened, so one press makes one attempt.
            _tabActionLatched = true;
        }
    }

    void HandleEquipmentTabInput()
    {
        var forward = IsActionPressed(PlayerAction.Forward);
        var backward = IsActionPressed(PlayerAction.Backward);
        var interact = IsActionPressed(PlayerAction.Interact);

        // The equipment tab reuses the shared cursor navigation and drop chord.
        var items = (IReadOnlyList<EquipmentItem>)Inventory.EquipmentItems;
        var cursor = Rendering.HudRenderer.GetEquipmentCursor(PlayerNumber);

        if (!interact)
        {
            if (!forward && !backward)
            {
                _tabNavigateLatched = false;
            }
            else if (!_tabNavigateLatched)
            {
                if (forward && cursor > 0)
                {
                    cursor--;
                    Rendering.HudRenderer.SetEquipmentCursor(PlayerNumber, cursor);
                }
                else if (backward && cursor < items.Count - 1)
                {
                    cursor++;
                    Rendering.HudRenderer.SetEquipmentCursor(PlayerNumber, cursor);
                }

                _tabNavigateLatched = true;
            }
        }

        if (!interact)
        {
            _tabActionLatched = false;
        }

        if (ConsumeTabDropTrigger(interact, backward))
        {
            if (items.Count > 0 && cursor < items.Count)
            {
                var equipToDrop = items[cursor];
                // An equipped item is unequipped from its slot before it is removed and dropped,
                // so the slot no longer refers to it.
                if (Inventory.IsEquipped(equipToDrop))
                    Inventory.Unequip(equipToDrop.Slot);
                Inventory.RemoveItem(equipToDrop);
                DropItemAtPlayerCell(equipToDrop);
                cursor = ClampCursor(cursor, Inventory.EquipmentItems.Count);
                Rendering.HudRenderer.SetEquipmentCursor(PlayerNumber, cursor);
            }
        }
        else if (interact && !_tabActionLatched && !forward && !backward)
        {
            if (items.Count > 0 && cursor < items.Count)
            {
                var selectedItem = items[cursor];
                // Equipping an item that is already equipped does nothing, but the latch is still
                // set.
                if (!Inventory.IsEquipped(selectedItem))
                {
                    Inventory.Equip(selectedItem);
                    Console.WriteLine($"[EQUIP] Player {PlayerNumber} equipped: {selectedItem.Name}");
                }

                _tabActionLatched = true;
            }
        }
    }

    void HandleCommandTabInput()
    {
        var forward = IsActionPressed(PlayerAction.Forward);
        var backward = IsActionPressed(PlayerAction.Backward);
        var interact = IsActionPressed(PlayerAction.Interact);

        // The command tab has two rows: 0 toggles auto-breaking duplicate weapons, and 1 toggles
        // blocking mismatched healing.
        var cursor = Math.Clamp(CommandTabCursor, 0, 1);

        if (!interact)
        {
            if (!forward && !backward)
            {
                _tabNavigateLatched = false;
            }
            else if (!_tabNavigateLatched)
            {
                if (forward && cursor > 0)
                    cursor--;
                else if (backward && cursor < 1)
                    cursor++;

                CommandTabCursor = cursor;
                _tabNavigateLatched = true;
            }
        }

        // Releasing interact clears the toggle latch and ends the frame, so navigation and
        // toggling never happen in the same frame.
        if (!interact)
        {
            _commandTabToggleLatched = false;
            return;
        }

        // A toggle fires only on a fresh interact press with no direction held. Each press flips
        // the setting exactly once.
        if (forward || backward || _commandTabToggleLatched)
            return;

        if (cursor == 0)
        {
            CommandAutoBreakDuplicateWeapons = !CommandAutoBreakDuplicateWeapons;
            Console.WriteLine($"[CMD] Player {PlayerNumber} Auto-break duplicate weapons: {(CommandAutoBreakDuplicateWeapons ? "ON" : "OFF")}");
        }
        else
        {
            CommandRestrictMismatchedHealing = !CommandRestrictMismatchedHealing;
            Console.WriteLine($"[CMD] Player {PlayerNumber} Block mismatched healing: {(CommandRestrictMismatchedHealing ? "ON" : "OFF")}");
        }

        _commandTabToggleLatched = true;
    }

    bool ShouldAutoBreakDuplicateWeaponPickup(WeaponItem? pickedWeapon)
    {
        // A null pickup is never treated as a duplicate.
        if (pickedWeapon is null)
            return false;

        // A pickup with no Id is compared by stack key. A pickup with an Id matches any carried
        // weapon whose Id is equal, ignoring case.
        if (string.IsNullOrWhiteSpace(pickedWeapon.Id))
            return Inventory.Weapons.Any(w => GetWeaponStackKey(w) == GetWeaponStackKey(pickedWeapon));

        return Inventory.Weapons.Any(w => string.Equals(w.Id, pickedWeapon.Id, StringComparison.OrdinalIgnoreCase));
    }

    bool TryConvertDuplicateWeaponPickupToAmmo(WeaponItem weaponItem, int ammoAmount)
    {
        // A weapon with no ammo type, or a non-positive amount, is refused and the inventory is
        // left unchanged.
        if (weaponItem is null || weaponItem.AmmoType == AmmoType.None || ammoAmount <= 0)
            return false;

        // The amount is added to the first carried ammo item of the same type. A new item is
        // created only when there is none.
        var existingAmmo = Inventory.AmmoItems.FirstOrDefault(a => a.AmmoType == weaponItem.AmmoType);
        if (existingAmmo is not null)
        {
            existingAmmo.Amount += ammoAmount;
        }
        else
        {
            // The new item's Id is "scrap_" plus the ammo type in lower case, so Rocket gives
            // "scrap_rocket" and "Recovered Rocket Ammo". Its weight of 0 means it adds nothing to
            // the carry load.
            var scrapAmmo = new AmmoItem
            {
                Id = "scrap_" + weaponItem.AmmoType.ToString().ToLowerInvariant(),
                Name = $"Recovered {weaponItem.AmmoType} Ammo",
                Type = ItemType.Ammo,
                Weight = 0,
                Sprite = string.Empty,
                AmmoType = weaponItem.AmmoType,
                Amount = ammoAmount
            };
            Inventory.AddItem(scrapAmmo);
        }

        Console.WriteLine($"[CMD] Player {PlayerNumber} auto-broke duplicate {weaponItem.Name} into +{ammoAmount} {weaponItem.AmmoType} ammo");
        return true;
    }

    bool IsRobotLikeSpecies()
    {
        // Matching is by lower-cased substring, so "Combat Android" counts as robot-like, and a
        // null species counts as not robot-like.
        var species = (PlayerSpecies ?? string.Empty).ToLowerInvariant();
        return species.Contains("android") || species.Contains("cyborg") || species.Contains("synthetic") || species.Contains("robot");
    }

    bool IsHealingItemCompatible(HealingItem healingItem)
    {
        if (healingItem is null)
            return false;

        // Robot-like species accept only the Robot subtype, and every other species accepts only
        // Human. Any other subtype suits no one.
        return IsRobotLikeSpecies()
            ? healingItem.HealingSubType == HealingSubType.Robot
            : healingItem.HealingSubType == HealingSubType.Human;
    }

    bool TryAutoSendHealingItemToAdjacentPlayer()
    {
        var interact = IsActionPressed(PlayerAction.Interact);
        var forward = IsActionPressed(PlayerAction.Forward);
        var backward = IsActionPressed(PlayerAction.Backward);
        // Any frame without a clean, stationary interact hold outside the tab menu resets the
        // timer and the latch, so the 3-second hold must be continuous.
        if (!interact || forward || backward || moving || rotating || Rendering.HudRenderer.IsTabOpen(PlayerNumber))
        {
            _healingTransferHeldSinceMs = 0;
            _healingTransferLatched = false;
            return false;
        }

        if (!TryFindAdjacentHealingRecipient(out var recipientGame, out var recipientPlayerNumber, out var recipientItem))
        {
            _healingTransferHeldSinceMs = 0;
            _healingTransferLatched = false;
            return false;
        }

        // A value of 0 means no hold has started. The first qualifying frame records the start
        // time.
        var now = Now;
        if (_healingTransferHeldSinceMs == 0)
            _healingTransferHeldSinceMs = now;

        var heldFor = now - _healingTransferHeldSinceMs;
        // After a transfer or a refusal, nothing more happens until the hold is broken and started
        // again.
        if (_healingTransferLatched)
            return false;

        if (heldFor < 3000)
        {
            // The countdown rounds up. For example, 1200 ms held leaves 1800 ms, which shows as
            // 2s.
            var secondsLeft = (int)Math.Ceiling((3000 - heldFor) / 1000.0);
            ShowHealingTransferPrompt($"Hold action to transfer {recipientItem.Name} to Player {recipientPlayerNumber} ({secondsLeft}s)", 2500);
            return false;
        }

        // If the recipient cannot carry the item, the latch is set so the refusal is shown once
        // and not retried every frame.
        if (!recipientGame.Inventory.CanCarry(recipientItem, recipientGame.Stats.MaxCarryWeight))
        {
            Console.WriteLine($"[HEAL] Player {PlayerNumber} could not send {recipientItem.Name} to Player {recipientPlayerNumber}: target cannot carry it.");
            ShowHealingTransferPrompt($"Player {recipientPlayerNumber} cannot carry {recipientItem.Name}", 2500);
            _healingTransferHeldSinceMs = 0;
            _healingTransferLatched = true;
            return false;
        }

        var inventoryNonWeapons = Inventory.NonWeaponItems;
        var selectedIndex = -1;
        // The item's position is found by reference among this player's non-weapon items, because
        // the held index and the cursor are positions in that list.
        for (int i = 0; i < inventoryNonWeapons.Count; i++)
        {
            if (ReferenceEquals(inventoryNonWeapons[i], recipientItem))
            {
                selectedIndex = i;
                break;
            }
        }

        if (selectedIndex < 0)
        {
            _healingTransferHeldSinceMs = 0;
            _healingTransferLatched = true;
            return false;
        }

        // The same item object moves from this inventory to the recipient's inventory.
        Inventory.RemoveItem(recipientItem);
        recipientGame.Inventory.AddItem(recipientItem);

        // Same held-index shift as a drop: the held item itself is cleared, and later positions
        // move down by one.
        if (HeldItemIndex == selectedIndex)
            HeldItemIndex = -1;
        else if (HeldItemIndex > selectedIndex)
            HeldItemIndex--;

        // Both players' item cursors are clamped to their new list sizes, because this inventory
        // shrank and the recipient's inventory grew.
        var sourceCursor = Math.Clamp(Rendering.HudRenderer.GetItemCursor(PlayerNumber), 0, Math.Max(0, Inventory.NonWeaponItems.Count - 1));
        Rendering.HudRenderer.SetItemCursor(PlayerNumber, sourceCursor);

        var recipientCursor = Math.Clamp(Rendering.HudRenderer.GetItemCursor(recipientPlayerNumber), 0, Math.Max(0, recipientGame.Inventory.NonWeaponItems.Count - 1));
        Rendering.HudRenderer.SetItemCursor(recipientPlayerNumber, recipientCursor);

        ShowHealingTransferPrompt($"Transferred {recipientItem.Name} to Player {recipientPlayerNumber}", 2500);
        _healingTransferLatched = true;
        Console.WriteLine($"[HEAL] Player {PlayerNumber} sent {recipientItem.Name} to Player {recipientPlayerNumber} after holding action for 3 seconds");
        return true;
    }

    bool TryFindAdjacentHealingRecipient(out Game recipientGame, out int recipientPlayerNumber, out HealingItem recipientItem)
    {
        // On false, the outputs are null and -1, and callers must not use them.
        recipientGame = null!;
        recipientPlayerNumber = -1;
        recipientItem = null!;

        var myCell = GetCellForPosition(PlayerPos);

        // Candidates are checked in ascending player number, so the lowest-numbered eligible
        // neighbour wins.
        foreach (var otherPlayer in GameState.GetOtherPlayers(PlayerNumber).OrderBy(p => p.PlayerNumber))
        {
            if (otherPlayer.CurrentFloor != CurrentFloor)
                continue;
            if (Rendering.Renderer3D.DeadPlayers.Contains(otherPlayer.PlayerNumber) || Rendering.Renderer3D.ExitedPlayers.Contains(otherPlayer.PlayerNumber))
                continue;
            if (!Rendering.Renderer3D.GameInstances.TryGetValue(otherPlayer.PlayerNumber, out var otherGameBase))
                continue;
            if (otherGameBase is not Game otherGame || otherGame.IsDead || otherGame.HasReachedExit)
                continue;

            var otherCell = GetCellForPosition(otherPlayer.Position);
            // The Manhattan distance must be exactly 1, so only the four side neighbours qualify.
            // A diagonal neighbour is at distance 2, and a player on the same cell is at distance
            // 0.
            var distance = Math.Abs(otherCell.X - myCell.X) + Math.Abs(otherCell.Y - myCell.Y);
            if (distance != 1)
                continue;
            if (!ArePlayersFacingEachOther(otherGame, otherPlayer))
                continue;

            // The item chosen is the first healing item this player cannot use but the neighbour
            // can, for example a Robot-type kit carried by a human and given to an android.
            var inventoryNonWeapons = Inventory.NonWeaponItems;
            for (int i = 0; i < inventoryNonWeapons.Count; i++)
            {
                if (inventoryNonWeapons[i] is not HealingItem healingItem)
                    continue;

                if (IsHealingItemCompatible(healingItem))
                    continue;

                if (!otherGame.IsHealingItemCompatible(healingItem))
                    continue;

                recipientGame = otherGame;
                recipientPlayerNumber = otherPlayer.PlayerNumber;
                recipientItem = healingItem;
                return true;
            }
        }

        return false;
    }

    bool ArePlayersFacingEachOther(Game otherGame, PlayerState otherPlayer)
    {
        if (otherGame is null || otherPlayer is null)
            return false;

        var myPos = PlayerPos;
        // Facing is tested with each engine's own PlayerPos, while adjacency above used the
        // GameState position.
        var otherPos = otherGame.PlayerPos;

        return IsFacingPosition(myPos, PlayerAngle, otherPos) && IsFacingPosition(otherPos, otherGame.PlayerAngle, myPos);
    }

    static bool IsFacingPosition(Vector2 origin, Angle angle, Vector2 target)
    {
        var dx = target.X - origin.X;
        var dy = target.Y - origin.Y;
        // Points closer than 0.001 on both axes have no direction, so the origin is not counted as
        // facing them.
        if (Math.Abs(dx) < 0.001 && Math.Abs(dy) < 0.001)
            return false;

        // Atan2 is given (dx, dy), so the angle is measured from the +Y axis. GetRad must use the
        // same convention.
        var targetRad = Math.Atan2(dx, dy);
        var facingRad = angle.GetRad();
        // The difference is folded into [0, π]. For example, a target at 3.0 rad and facing at
        // -3.0 rad give 6.0, then 6.0 - 2π = -0.28, then 0.28, which lies within π/4 on either
        // side.
        var diff = Math.Abs(targetRad - facingRad);
        while (diff > Math.PI)
            diff -= Math.PI * 2;
        diff = Math.Abs(diff);

        // Treat a ~90 degree cone as "facing" for action-key transfer.
        return diff <= (Math.PI / 4.0);
    }

    PlayerSpecialAbility? GetCurrentAbility()
    {
        return PlayerBioProfile?.SpecialAbility;
    }

    string GetCurrentAbilityId()
    {
        // With no ability or no Id, the default id is used. Ids are trimmed and lower-cased, so "
        // Black_Market_Scrounger " compares equal to "black_market_scrounger".
        return (GetCurrentAbility()?.Id ?? "adaptive_survivor").Trim().ToLowerInvariant();
    }

    int ApplyFallDamageAbilityModifier(int baseFallDamage)
    {
        // A missing multiplier means 1 and a negative one becomes 0. Rounding is away from zero,
        // so 7 × 0.5 = 3.5 gives 4.
        var multiplier = GetCurrentAbility()?.FallDamageMultiplier ?? 1d;
        if (multiplier < 0d)
            multiplier = 0d;

        return (int)Math.Round(baseFallDamage * multiplier, MidpointRounding.AwayFromZero);
    }

    int ApplyHealingAbilityModifier(int baseHeal)
    {
        // Same rules as fall damage, so 15 × 1.5 = 22.5 gives 23 healing.
        var multiplier = GetCurrentAbility()?.HealingMultiplier ?? 1d;
        if (multiplier < 0d)
            multiplier = 0d;

        return (int)Math.Round(baseHeal * multiplier, MidpointRounding.AwayFromZero);
    }

    void ApplyAmmoPickupAbilityModifier(AmmoItem? ammoItem)
    {
        if (ammoItem is null)
            return;

        var ability = GetCurrentAbility();
        var abilityId = GetCurrentAbilityId();
        var bonus = ability?.AmmoBonus ?? 0;
        var rareBonus = ability?.RareAmmoBonus ?? 0;

        // The scrounger ability gets default bonuses of 4 and 1 when its profile leaves them at 0.
        // Explicit non-zero values take precedence.
        if (abilityId == "black_market_scrounger" && bonus == 0)
            bonus = 4;
        if (abilityId == "black_market_scrounger" && rareBonus == 0)
            rareBonus = 1;

        // Rocket and Mine ammo use the rare bonus and every other type uses the normal one. The
        // item's Amount is changed in place, so a scrounger's 10-round pack of another type
        // becomes 14.
        var amountBonus = ammoItem.AmmoType is AmmoType.Rocket or AmmoType.Mine ? rareBonus : bonus;
        if (amountBonus <= 0)
            return;
        ammoItem.Amount += amountBonus;
        Console.WriteLine($"[ABILITY] Player {PlayerNumber} {abilityId}: +{amountBonus} ammo on pickup ({ammoItem.Name})");
    }
}
