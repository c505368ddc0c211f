namespace Common.Rendering
{
    public enum MonitorSpecies
    {
        Human = 0,
        Cyborg = 1,
        Robot = 2,
    }

    /// <summary>
    /// Each name gives width by height in pixels.
    /// </summary>
    public enum ResolutionPreset
    {
        R320x200 = 0,
        R640x400 = 1,
        R960x600 = 2,
        R1280x720 = 3,
        R1600x900 = 4,
    }

    /// <summary>
    /// The inventory tabs, in the order of the HUD's tab labels; tab 4 (bio) and tab 5 (command)
    /// have no inventory of their own.
    /// </summary>
    public enum InventoryTab
    {
        Weapons = 0,
        Ammo = 1,
        Items = 2,
        Equipment = 3,
    }
}
