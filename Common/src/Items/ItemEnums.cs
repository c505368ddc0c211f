/*
 * Enumerations classifying items: access card levels, ammo kinds, equipment slots, healing target
 * kinds and item categories.
 */
namespace Common.Items
{
    public enum AccessCardLevel
    {
        Civilian = 0,
        Employee = 1,
        Officers = 2,
        /// <summary>
        /// Levels run 0 to 3, Civilian lowest and Master highest, so they can be compared
        /// numerically.
        /// </summary>
        Master = 3,
    }

    public enum AmmoType
    {
        /// <summary>
        /// None = 0 lets a default AmmoType mean no ammo.
        /// </summary>
        None = 0,
        Cal44 = 1,
        Cal9mm = 2,
        Bore = 3,
        Cells = 4,
        Flame = 5,
        Mine = 6,
        Rocket = 7,
        Sentry = 8,
    }

    public enum EquipmentSlot
    {
        Boots = 0,
        Helmet = 1,
        Vest = 2,
    }

    public enum HealingSubType
    {
        Human = 0,
        Robot = 1,
    }

    public enum ItemType
    {
        Weapon = 0,
        Gadget = 1,
        Healing = 2,
        AccessCard = 3,
        Ammo = 4,
        Artifact = 5,
        Equipment = 6,
    }
}
