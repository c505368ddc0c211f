using System.Text.Json.Serialization;

namespace Common.Items;

/// <summary>
/// An item as it sits in a box or an inventory. Saves hold lists of the base type, so each kind
/// is written with a "kind" discriminator and read back as its own class.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "kind")]
[JsonDerivedType(typeof(ItemDefinition), "item")]
[JsonDerivedType(typeof(WeaponItem), "weapon")]
[JsonDerivedType(typeof(AmmoItem), "ammo")]
[JsonDerivedType(typeof(HealingItem), "healing")]
[JsonDerivedType(typeof(GadgetItem), "gadget")]
[JsonDerivedType(typeof(AccessCardItem), "accessCard")]
[JsonDerivedType(typeof(ArtifactItem), "artifact")]
[JsonDerivedType(typeof(EquipmentItem), "equipment")]
public class ItemDefinition
{
    /// <summary>Catalogue id, e.g. "pistol" or "access_master"; empty for items made in the editor.</summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Sprite file name under Textures/Items (or one of its kind folders).</summary>
    public string Sprite { get; set; } = "";
    public ItemType Type { get; set; }
    public double Weight { get; set; }

    /// <summary>A separate copy, so state such as an ammo amount is never shared.</summary>
    internal ItemDefinition Clone() => (ItemDefinition)MemberwiseClone();
}

public class WeaponItem : ItemDefinition
{
    public WeaponItem() { Type = ItemType.Weapon; }

    /// <summary>Damage at the muzzle; each cell of range takes DistanceReduction off it.</summary>
    public double Damage { get; set; }
    /// <summary>Range in cells.</summary>
    public double Distance { get; set; }
    public double DistanceReduction { get; set; }
    /// <summary>None for melee weapons.</summary>
    public AmmoType AmmoType { get; set; }
    public int MagazineSize { get; set; }
    /// <summary>Sound file name under Sound/Weapons.</summary>
    public string FireSound { get; set; } = "";
}

public class AmmoItem : ItemDefinition
{
    public AmmoItem() { Type = ItemType.Ammo; }

    public AmmoType AmmoType { get; set; }
    /// <summary>A second ammo type the same rounds also feed; None if there is none.</summary>
    public AmmoType SecondaryAmmoType { get; set; }
    /// <summary>Rounds left in this stack.</summary>
    public int Amount { get; set; }
}

public class HealingItem : ItemDefinition
{
    public HealingItem() { Type = ItemType.Healing; }

    public int HealAmount { get; set; }
    /// <summary>Human items heal humans, Robot items heal androids, cyborgs and robots.</summary>
    public HealingSubType HealingSubType { get; set; }
}

public class GadgetItem : ItemDefinition
{
    public GadgetItem() { Type = ItemType.Gadget; }

    /// <summary>Buff name (Shield, Invisible, Parachute, Vaporize, WaterResistance) or "Bridge".</summary>
    public string Effect { get; set; } = "";
    /// <summary>Seconds the buff lasts.</summary>
    public double Duration { get; set; }
}

public class AccessCardItem : ItemDefinition
{
    public AccessCardItem() { Type = ItemType.AccessCard; }

    public AccessCardLevel AccessLevel { get; set; }
}

public class ArtifactItem : ItemDefinition
{
    public ArtifactItem() { Type = ItemType.Artifact; }

    public string Description { get; set; } = "";
}

public class EquipmentItem : ItemDefinition
{
    public EquipmentItem() { Type = ItemType.Equipment; }

    public EquipmentSlot Slot { get; set; }
    public string Description { get; set; } = "";
}
