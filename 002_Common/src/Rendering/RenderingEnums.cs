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
}
