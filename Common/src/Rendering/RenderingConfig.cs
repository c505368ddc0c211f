namespace Common.Rendering
{
    public static class RenderingConfig
    {
        /// <summary>
        /// World units per map cell; positions divided by this give grid cells.
        /// </summary>
        public static double BlockSize { get; set; } = 64;
        public static double FieldOfView { get; set; } = 60;
        public static double MaxRaycastDistance { get; set; } = 80;
        /// <summary>Stage-2 high-resolution raycast depth limit (blocks).</summary>
        public static double HiResMaxRaycastDistance { get; set; } = 4;
        public static ResolutionPreset BenchmarkResolutionPreset { get; set; } = ResolutionPreset.R320x200;

        /// <summary>
        /// Any preset not listed falls back to 320×200.
        /// </summary>
        public static Vector2 DefaultResolution
            => BenchmarkResolutionPreset switch
            {
                ResolutionPreset.R320x200 => new Vector2(320, 200),
                ResolutionPreset.R640x400 => new Vector2(640, 400),
                ResolutionPreset.R960x600 => new Vector2(960, 600),
                ResolutionPreset.R1280x720 => new Vector2(1280, 720),
                ResolutionPreset.R1600x900 => new Vector2(1600, 900),
                _ => new Vector2(320, 200),
            };

        /// <summary>Mutable render resolution (defaults to 320×200).</summary>
        public static Vector2 Resolution { get; set; } = new Vector2(320, 200);

        /// <summary>
        /// Window defaults follow the benchmark preset, not the current Resolution.
        /// </summary>
        public static int DefaultWindowWidth => (int)DefaultResolution.X;
        public static int DefaultWindowHeight => (int)DefaultResolution.Y;

        /// <summary>Wolf3D-style circular-ray floor/ceiling from player height. Power-user opt-in.</summary>
        public static bool UseCheckerboardFloor { get; set; } = false;

        /// <summary>Horizon line as fraction of viewport height (0.42 = 42 % down). Lower = more floor visible.</summary>
        public static double HorizonRatio { get; set; } = 0.42;

        /// <summary>Wall slab height as a multiple of BlockSize (1.2 = 20 % taller than a floor).</summary>
        public static double WallHeightScale { get; set; } = 1.2;

        /// <summary>
        /// Fraction of BlockSize added to the wall slab's top AND bottom edges so adjacent floors
        /// can still be seen over/under walls. 0.0 = no offset (tight fit), 1.0 = full block offset.
        /// </summary>
        public static double WallRenderOffsetScale { get; set; } = 0.5;

        /// <summary>How many adjacent floors above and below the player to render simultaneously.</summary>
        public static int VisibleAdjacentFloors { get; set; } = 1;

        /// <summary>Downward view uses contiguous hole run (sparse voids do not chain).</summary>
        public static bool StrictGapPortals { get; set; } = true;

        /// <summary>Billboard sprites look below billboard top by this fraction of current-floor offset (1.0 = full step, can read as “floating”).</summary>
        public static double SpriteFloorOffsetScale { get; set; } = 1.0;

        /// <summary>If true, align sprite bottom to the actual wall floor-hit top when it is higher than the player floor.</summary>
        public static bool UseWallHeightForSpriteFloorOffset { get; set; } = true;

        /// <summary>Max blocks below camera to test for “floor far under the player’s feet” (void). Keep small.</summary>
        public static double GapPortalMaxCheckBlocks { get; set; } = 16;

        /// <summary>
        /// Set true to never use the gap/down view through floor holes (debug).
        /// </summary>
        public static bool DisableBelowFloorThroughGap { get; set; } = false;

        /// <summary>Max consecutive gap-floor layers to cascade upward into full floor rendering. 0 = gaps are opaque (no look-through).</summary>
        public static int MaxGapDepthFloors { get; set; } = 6;

        /// <summary>
        /// 0 = normal.
        /// </summary>
        public static int DebugRenderMode { get; set; } = 0;
    }
}
