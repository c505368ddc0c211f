using Common.Items;

namespace Common;

/// <summary>
/// What one player carries, in pick-up order. Weapons keep their loaded rounds; the reserve for a
/// weapon is the ammo stacks of its type, which reloading uses up. Equipment is worn one piece
/// per slot.
/// </summary>
public class PlayerInventory
{
    private readonly List<ItemDefinition> _items = new();
    /// <summary>Rounds in each carried weapon's magazine, by weapon instance.</summary>
    private readonly Dictionary<WeaponItem, int> _rounds = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<EquipmentSlot, EquipmentItem> _equipped = new();

    public IReadOnlyList<ItemDefinition> AllItems => _items;
    public List<WeaponItem> Weapons => _items.OfType<WeaponItem>().ToList();
    public List<AmmoItem> AmmoItems => _items.OfType<AmmoItem>().ToList();
    public List<EquipmentItem> EquipmentItems => _items.OfType<EquipmentItem>().ToList();

    /// <summary>The items of the ITM tab: everything but weapons, ammo and equipment, which have tabs of their own.</summary>
    public List<ItemDefinition> NonWeaponItems => _items.Where(i => i is not WeaponItem and not AmmoItem and not EquipmentItem).ToList();

    public double TotalWeight => _items.Sum(i => i.Weight);

    public bool HasVestEquipped => _equipped.ContainsKey(EquipmentSlot.Vest);
    public bool HasBootsEquipped => _equipped.ContainsKey(EquipmentSlot.Boots);

    /// <summary>True if the item fits under the weight limit, e.g. 24 carried + 1 under a limit of 25.</summary>
    public bool CanCarry(ItemDefinition item, double maxCarryWeight) => TotalWeight + item.Weight <= maxCarryWeight;

    /// <summary>Adds the item; a weapon comes with a full magazine.</summary>
    public void AddItem(ItemDefinition item)
    {
        _items.Add(item);
        if (item is WeaponItem weapon)
            _rounds[weapon] = weapon.MagazineSize;
    }

    public void RemoveItem(ItemDefinition item)
    {
        _items.Remove(item);
        if (item is WeaponItem weapon)
            _rounds.Remove(weapon);
    }

    /// <summary>Rounds loaded in the weapon at this index of <see cref="Weapons"/>.</summary>
    public int GetCurrentRounds(int weaponIndex) => _rounds[Weapons[weaponIndex]];

    /// <summary>Sets a weapon's loaded rounds, as a loaded save stores them.</summary>
    public void SetCurrentRounds(int weaponIndex, int rounds) => _rounds[Weapons[weaponIndex]] = rounds;

    /// <summary>Rounds in all ammo stacks that feed this ammo type (as main or secondary type).</summary>
    public int GetAmmoReserve(AmmoType ammoType) => AmmoFor(ammoType).Sum(a => a.Amount);

    /// <summary>
    /// Fills the weapon's magazine from the reserve, stack by stack; emptied stacks leave the
    /// inventory. False if the magazine is full or there is no reserve.
    /// </summary>
    public bool Reload(int weaponIndex)
    {
        var weapon = Weapons[weaponIndex];
        int needed = weapon.MagazineSize - _rounds[weapon];
        if (needed <= 0 || GetAmmoReserve(weapon.AmmoType) == 0)
            return false;

        foreach (var ammo in AmmoFor(weapon.AmmoType))
        {
            int taken = Math.Min(needed, ammo.Amount);
            ammo.Amount -= taken;
            _rounds[weapon] += taken;
            needed -= taken;
            if (ammo.Amount == 0)
                _items.Remove(ammo);
            if (needed == 0)
                break;
        }
        return true;
    }

    /// <summary>Uses one loaded round of the weapon; false when the magazine is empty.</summary>
    public bool ConsumeRound(int weaponIndex)
    {
        var weapon = Weapons[weaponIndex];
        if (_rounds[weapon] <= 0)
            return false;
        _rounds[weapon]--;
        return true;
    }

    /// <summary>Wears the item, taking off whatever was worn in its slot.</summary>
    public void Equip(EquipmentItem item) => _equipped[item.Slot] = item;

    public void Unequip(EquipmentSlot slot) => _equipped.Remove(slot);

    public bool IsEquipped(EquipmentItem item) => _equipped.TryGetValue(item.Slot, out var worn) && ReferenceEquals(worn, item);

    private List<AmmoItem> AmmoFor(AmmoType ammoType) =>
        AmmoItems.Where(a => a.AmmoType == ammoType || a.SecondaryAmmoType == ammoType).ToList();
}
