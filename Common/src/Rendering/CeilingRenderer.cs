/*
 * Draws the ceiling band above the horizon by casting a ray from the player's world position
 * through the projection plane for every screen pixel. Each hit point becomes a block cell plus a
 * fractional position inside that cell, and the renderer samples a texture there. Draw locks the
 * default ceiling texture and any per-cell override textures first, then writes pixels through raw
 * pointers into a per-thread scratch bitmap. It unlocks everything in a finally block and draws
 * the result onto the Graphics. A pixel is left transparent, darkened as a stair, taken from an
 * override texture, or taken from the default texture, and the last two can be fogged.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace Common.Rendering
{
    /// <summary>
    /// Handles the perspective rendering of the world ceiling.
    /// It maps screen space pixels to world space coordinates via the projection plane, casting rays from the player position.
    /// </summary>
    public static class CeilingRenderer
    {
        /// <summary>
        /// Used to fetch the default texture, and compared with the room sky manager's per-cell
        /// texture id to decide that a cell keeps the normal ceiling.
        /// </summary>
        private const string TextureId = "CeilingDefault";

        /// <summary>
        /// Scratch bitmap reused across calls; ThreadStatic gives each thread its own bitmap and
        /// size, so renders on different threads do not write into one buffer. It is reallocated
        /// only when the viewport size changes.
        /// </summary>
        [ThreadStatic]
        private static Bitmap? _cachedCeilingBmp;
        [ThreadStatic]
        private static int _cachedCeilW, _cachedCeilH;

        /// <summary>
        /// Per-column cosine of the angle between the column's ray and the view direction, used to
        /// stretch the perpendicular distance into a distance along the slanted ray.
        /// </summary>
        [ThreadStatic] private static double[]? _colCosDiff;
        /// <summary>
        /// Sine and cosine of each column's absolute ray angle; the sine drives the world X offset
        /// and the cosine drives the world Y offset.
        /// </summary>
        [ThreadStatic] private static double[]? _colSinRay;
        [ThreadStatic] private static double[]? _colCosRay;
        /// <summary>
        /// Width the three arrays were allocated for; any change forces them to be reallocated.
        /// </summary>
        [ThreadStatic] private static int _cachedTrigLen;

        /// <summary>
        /// Renders the ceiling using a 3D floor-casting projection.
        /// </summary>
        /// <param name="g">The target Graphics.</param>
        /// <param name="width">Target viewport width.</param>
        /// <param name="horizonY">The Y coordinate representing the horizon line (bottom edge of 3D bounds).</param>
        /// <param name="playerAngle">The player's rotation angle.</param>
        /// <param name="playerPos">The player's exact pixel coordinates in the world.</param>
        /// <param name="roomSkyManager">Optional RoomSkyManager for texture transition checks (StairOpen).</param>
        /// <param name="ceilingTextureMap">Optional per-cell ceiling texture overrides keyed by world position.</param>
        public static unsafe void Draw(Graphics g, float width, float horizonY, Angle playerAngle, Vector2 playerPos, RoomSkyManager? roomSkyManager = null, Dictionary<Vector2, string>? ceilingTextureMap = null)
        {
            // With no rows above the horizon there is nothing to draw, and this return also avoids
            // allocating a zero-height scratch bitmap.
            if (horizonY <= 0)
                return;

            Bitmap? texture = Textures.GetTexture(TextureId);
            // With no texture, the band gets a flat fill and none of the locking below happens.
            if (texture == null)
            {
                // Fallback if missing
                g.FillRectangle(Brushes.DarkGray, 0, 0, width, horizonY);
                return;
            }

            int texW = texture.Width;
            int texH = texture.Height;

            double blockSize = RenderingConfig.BlockSize;
            double fovProjectionScale = RenderingConfig.Resolution.Y;
            double FOV = RenderingConfig.FieldOfView;

            // Pre-compute global angles
            double startAngle = (double)playerAngle - FOV / 2;
            // For example, a field of view of 60 over 640 columns gives 0.09375 per column. Column
            // 0 then looks at playerAngle minus 30, and column 320 looks straight along
            // playerAngle.
            double colAngleStep = FOV / width;

            int drawWidth = (int)width;
            int drawHeight = (int)horizonY;

            var texRect = new Rectangle(0, 0, texW, texH);
            // Locked as 32-bit ARGB, so each texel is 4 bytes at row times stride plus column
            // times 4; the finally block unlocks it.
            var texData = texture.LockBits(texRect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);

            // Pre-lock all texture bitmaps needed for this frame (ceiling + overrides).
            var overrideBitmaps = new Dictionary<string, (BitmapData Data, int Width, int Height, int Stride)>();
            // Keeps the Bitmap objects so the finally block can unlock each one on the same
            // instance that locked it.
            var overrideBitmapHandles = new Dictionary<string, Bitmap>();
            // Override keys are converted from world positions to integer cells, so the pixel loop
            // can look them up by cell. With block size 64, world key (130, 70) becomes cell (2,
            // 1), and a later entry for the same cell overwrites an earlier one.
            var precomputedCells = new Dictionary<(int, int), string>();

            if (ceilingTextureMap != null && ceilingTextureMap.Count > 0)
            {
                foreach (var kvp in ceilingTextureMap)
                {
                    var cell = ((int)(kvp.Key.X / blockSize), (int)(kvp.Key.Y / blockSize));
                    precomputedCells[cell] = kvp.Value;

                    if (!overrideBitmaps.ContainsKey(kvp.Value))
                    {
                        var overrideTex = Textures.GetTexture(kvp.Value);
                        // An id whose texture cannot be found stays in precomputedCells but not in
                        // overrideBitmaps, so its cells fall back to the default texture.
                        if (overrideTex != null)
                        {
                            var overrideRect = new Rectangle(0, 0, overrideTex.Width, overrideTex.Height);
                            var overrideData = overrideTex.LockBits(overrideRect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                            overrideBitmaps[kvp.Value] = (overrideData, overrideTex.Width, overrideTex.Height, overrideData.Stride);
                            overrideBitmapHandles[kvp.Value] = overrideTex;
                        }
                    }
                }
            }

            // Old bitmap is disposed before a new one of the current size replaces it.
            if (_cachedCeilingBmp == null || _cachedCeilW != drawWidth || _cachedCeilH != drawHeight)
            {
                _cachedCeilingBmp?.Dispose();
                _cachedCeilingBmp = new Bitmap(drawWidth, drawHeight, PixelFormat.Format32bppArgb);
                _cachedCeilW = drawWidth;
                _cachedCeilH = drawHeight;
            }

            var skyBmp = _cachedCeilingBmp;
            // Cleared every call because open cells skip writing, and old frame content would
            // otherwise remain in those pixels.
            skyBmp.SKBitmap.Erase(SkiaSharp.SKColors.Transparent);
            var drawRect = new Rectangle(0, 0, drawWidth, drawHeight);
            var drawData = skyBmp.LockBits(drawRect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);

            try
            {
                int texStride = texData.Stride;
                byte* pTex = (byte*)texData.Scan0;
                int drawStride = drawData.Stride;
                byte* pDraw = (byte*)drawData.Scan0;

                double invBlockSize = 1.0 / blockSize;
                // Needs both maps non-empty; if no override texture loaded, the per-pixel override
                // lookup is skipped.
                bool hasCeilingOverrides = precomputedCells.Count > 0 && overrideBitmaps.Count > 0;

                // Pre-compute per-column lookup tables to eliminate per-pixel
                // Angle struct copies, Math.Max calls, and redundant deg↔rad conversions.
                if (_colCosDiff == null || _cachedTrigLen != drawWidth)
                {
                    _colCosDiff = new double[drawWidth];
                    _colSinRay  = new double[drawWidth];
                    _colCosRay  = new double[drawWidth];
                    _cachedTrigLen = drawWidth;
                }
                var colCosDiff = _colCosDiff;
                var colSinRay  = _colSinRay;
                var colCosRay  = _colCosRay;

                // For the centre column colAngle equals playerAngle, so cd is 1 and the ray length
                // equals the vertical distance. Toward the edges cd shrinks, which lengthens the
                // ray and cancels fisheye bending.
                for (int x = 0; x < drawWidth; x++)
                {
                    double colAngle = startAngle + colAngleStep * x;
                    double cd = Math.Cos(Angle.GetRadRaw((double)playerAngle - colAngle));
                    // Clamps near-zero cosines, positive or negative, to 0.0001, so the later
                    // division never divides by zero.
                    if (Math.Abs(cd) < 0.0001) cd = 0.0001;
                    colCosDiff[x] = cd;
                    double radRay = Angle.GetRadRaw(colAngle);
                    colSinRay[x] = Math.Sin(radRay);
                    colCosRay[x] = Math.Cos(radRay);
                }

                // Override cell caching: changes only when crossing cell boundaries,
                // so consecutive pixels skip the dictionary lookup entirely.
                int ovCellX = int.MinValue, ovCellY = int.MinValue;
                bool ovIsStair = false, ovIsOpen = false;

                bool hasOverrideFlags = false;
                // Separate cell cache for texture overrides; hasOverrideFlags is reset whenever a
                // newly entered cell has no usable override.
                int ovLastCellX = int.MinValue, ovLastCellY = int.MinValue;
                BitmapData? lockedOverrideData = null;
                int lockedOWidth = 0, lockedOHeight = 0, lockedOStride = 0;

                // Rows run from just above the horizon upward, so distFromHorizon grows and the
                // mapped distance shrinks.
                for (int y = drawHeight - 1; y >= 0; y--)
                {
                    double distFromHorizon = horizonY - y;
                    if (distFromHorizon <= 0) continue;
                    // Rows near the horizon map far away. With block size 64 and Resolution.Y 480
                    // the numerator is 15360, so 1 pixel above the horizon gives 15360 and 240
                    // pixels above gives 64.
                    double vertDist = (blockSize * fovProjectionScale / 2.0) / distFromHorizon;

                    byte* pDrawRow = pDraw + (y * drawStride);

                    for (int x = 0; x < drawWidth; x++)
                    {
                        double pixelDist = vertDist / colCosDiff[x];
                        double worldX = playerPos.X + colSinRay[x] * pixelDist;
                        double worldY = playerPos.Y + colCosRay[x] * pixelDist;

                        double exactTexX = worldX * invBlockSize;
                        double exactTexY = worldY * invBlockSize;

                        // Using Floor rather than truncation keeps the in-cell position in [0,1)
                        // for negative coordinates too; exactTexX -0.25 floors to -1 and gives
                        // localU 0.75.
                        double localU = exactTexX - Math.Floor(exactTexX);
                        double localV = exactTexY - Math.Floor(exactTexY);

                        bool isStair = false;
                        if (roomSkyManager != null)
                        {
                            int ovCellXi = (int)Math.Floor(exactTexX);
                            int ovCellYi = (int)Math.Floor(exactTexY);

                            if (ovCellXi != ovCellX || ovCellYi != ovCellY)
                            {
                                ovCellX = ovCellXi;
                                ovCellY = ovCellYi;
                                ovIsStair = false;
                                ovIsOpen = false;

                                // "StairOpen" marks a stair and the default id keeps the normal
                                // ceiling. Any other value, including null, makes the pixel open
                                // unless IsCeilingSealed reports the cell sealed.
                                var overrideTexId = roomSkyManager.GetSkyTextureForCell(roomSkyManager.CurrentFloor, ovCellXi, ovCellYi);
                                if (overrideTexId == "StairOpen")
                                {
                                    ovIsStair = true;
                                }
                                else if (overrideTexId != TextureId)
                                {
                                    ovIsOpen = !roomSkyManager.IsCeilingSealed(roomSkyManager.CurrentFloor, ovCellXi, ovCellYi);
                                }
                            }

                            // Open pixels keep the transparent clear colour, so whatever is
                            // already on the Graphics shows through.
                            if (ovIsOpen) continue;
                            isStair = ovIsStair;
                        }

                        // The Min clamps to the last texel in case floating-point rounding makes
                        // the fraction reach exactly 1.0.
                        int texCoordX = Math.Min((int)(localU * texW), texW - 1);
                        int texCoordY = Math.Min((int)(localV * texH), texH - 1);

                        byte* pTexPixel = pTex + (texCoordY * texStride) + (texCoordX * 4);
                        byte* pDrawPixel = pDrawRow + (x * 4);

                        if (isStair)
                        {
                            // Stair texels are scaled to 30 percent and forced opaque, so a
                            // channel of 200 becomes 60.
                            const int STAIR_DARKEN = 30;
                            pDrawPixel[0] = (byte)(pTexPixel[0] * STAIR_DARKEN / 100);
                            pDrawPixel[1] = (byte)(pTexPixel[1] * STAIR_DARKEN / 100);
                            pDrawPixel[2] = (byte)(pTexPixel[2] * STAIR_DARKEN / 100);
                            pDrawPixel[3] = 255;

                            // Pixels within 6 percent of any cell edge are darkened again to 40
                            // percent, drawing an outline (60 becomes 24). Stair pixels then skip
                            // the override and fog steps.
                            if (Math.Min(Math.Min(localU, 1.0 - localU), Math.Min(localV, 1.0 - localV)) < 0.06)
                            {
                                pDrawPixel[0] = (byte)(pDrawPixel[0] * 40 / 100);
                                pDrawPixel[1] = (byte)(pDrawPixel[1] * 40 / 100);
                                pDrawPixel[2] = (byte)(pDrawPixel[2] * 40 / 100);
                            }
                            continue;
                        }

                        if (hasCeilingOverrides)
                        {
                            int ocx = (int)Math.Floor(exactTexX);
                            int ocy = (int)Math.Floor(exactTexY);

                            if (ocx != ovLastCellX || ocy != ovLastCellY)
                            {
                                ovLastCellX = ocx;
                                ovLastCellY = ocy;
                                hasOverrideFlags = false;

                                if (precomputedCells.TryGetValue((ocx, ocy), out var overrideTextureId) &&
                                    overrideBitmaps.TryGetValue(overrideTextureId, out var ovData))
                                {
                                    hasOverrideFlags = true;
                                    lockedOverrideData = ovData.Data;
                                    lockedOWidth = ovData.Width;
                                    lockedOHeight = ovData.Height;
                                    lockedOStride = ovData.Stride;
                                }
                            }

                            if (hasOverrideFlags)
                            {
                                int oTexX = Math.Min((int)(localU * lockedOWidth), lockedOWidth - 1);
                                int oTexY = Math.Min((int)(localV * lockedOHeight), lockedOHeight - 1);
                                // Reads from the override data cached when this cell was entered;
                                // alpha is copied too.
                                byte* pOverridePixel = (byte*)lockedOverrideData!.Scan0 + oTexY * lockedOStride + oTexX * 4;

                                pDrawPixel[0] = pOverridePixel[0];
                                pDrawPixel[1] = pOverridePixel[1];
                                pDrawPixel[2] = pOverridePixel[2];
                                pDrawPixel[3] = pOverridePixel[3];

                                // Fog darkens toward black by scaling each colour channel by (255
                                // - fogAlpha)/255 and leaves alpha alone. With fogAlpha 128, a
                                // channel of 200 becomes 99.
                                if (Renderer3D.IsFogActive)
                                {
                                    int fa = Renderer3D.GetFogAlpha(pixelDist);
                                    if (fa > 0)
                                    {
                                        int inv = 255 - fa;
                                        pDrawPixel[0] = (byte)(pDrawPixel[0] * inv / 255);
                                        pDrawPixel[1] = (byte)(pDrawPixel[1] * inv / 255);
                                        pDrawPixel[2] = (byte)(pDrawPixel[2] * inv / 255);
                                    }
                                }
                                continue;
                            }
                        }

                        // Default texture path, used when no stair or override applies to this
                        // pixel.
                        pDrawPixel[0] = pTexPixel[0];
                        pDrawPixel[1] = pTexPixel[1];
                        pDrawPixel[2] = pTexPixel[2];
                        pDrawPixel[3] = pTexPixel[3];

                        if (Renderer3D.IsFogActive)
                        {
                            int fa = Renderer3D.GetFogAlpha(pixelDist);
                            if (fa > 0)
                            {
                                int inv = 255 - fa;
                                pDrawPixel[0] = (byte)(pDrawPixel[0] * inv / 255);
                                pDrawPixel[1] = (byte)(pDrawPixel[1] * inv / 255);
                                pDrawPixel[2] = (byte)(pDrawPixel[2] * inv / 255);
                            }
                        }
                    }
                }
            }
            finally
            {
                // Unlocks every locked bitmap even if the pixel loop throws; the scratch bitmap is
                // unlocked before DrawImage reads it.
                texture.UnlockBits(texData);
                skyBmp.UnlockBits(drawData);

                foreach (var kvp in overrideBitmaps)
                {
                    overrideBitmapHandles[kvp.Key].UnlockBits(kvp.Value.Data);
                }
            }

            // Drawn at the origin, so the ceiling covers rows 0 to drawHeight of the target.
            g.DrawImage(skyBmp, 0, 0);
        }
    }
}
