/*
 * Draws an animated, species-styled health monitor for one player into a rectangle of a GDI+
 * Graphics surface. Draw first advances that player's animation phase, death progress and random
 * glitch table under one shared lock. It then renders, in order: background, grid, a baseline
 * band, a waveform from the species generator, a digital overlay for cyborgs and robots, a border
 * and a label. All per-player state lives in static dictionaries keyed by player number, so every
 * caller shares it until ResetAll clears it. ClassifySpecies turns a free-text species string into
 * the MonitorSpecies value that Draw expects.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Common.Rendering
{
    /// <summary>
    /// Advanced health monitors with species-specific visual signals.
    /// Renders live-updating waveform animations in personal sidebars.
    /// Human: smooth ECG heartbeat wave. Cyborg: glitching digital wave.
    /// Robot: mechanical flatline/spike pattern.
    /// </summary>
    public static class HealthMonitorRenderer
    {
        /// <summary>
        /// Classify a sprite species string into one of three monitor types.
        /// </summary>
        public static MonitorSpecies ClassifySpecies(string? species)
        {
            // Null or empty input defaults to Human. Matching is by substring after lowercasing,
            // and "cyborg" is tested first, so a string containing both "cyborg" and "robot"
            // yields Cyborg; "Android_v2" becomes "android_v2" and yields Robot.
            if (string.IsNullOrEmpty(species)) return MonitorSpecies.Human;
            var s = species.ToLowerInvariant();
            if (s.Contains("cyborg")) return MonitorSpecies.Cyborg;
            if (s.Contains("android") || s.Contains("robot") || s.Contains("synthetic")) return MonitorSpecies.Robot;
            return MonitorSpecies.Human;
        }

        // Per-player animation state
        private static readonly Dictionary<int, double> _playerPhase = new();
        /// <summary>
        /// Holds the Environment.TickCount64 value from the player's previous Draw, used to compute
        /// the frame delta.
        /// </summary>
        private static readonly Dictionary<int, long> _playerLastTick = new();
        /// <summary>
        /// Each frame at zero health adds at most 0.05, because dt is capped at 0.1, so reaching 1
        /// takes at least two seconds of frames.
        /// </summary>
        private static readonly Dictionary<int, double> _playerDeathProgress = new(); // 0..1, 1 = dead/permanent
        /// <summary>
        /// Records whether the previous frame saw zero health, so that healing resets death
        /// progress once.
        /// </summary>
        private static readonly Dictionary<int, bool> _playerWasDead = new();

        // Glitch noise cache (per player, refreshed periodically)
        private static readonly Dictionary<int, double[]> _glitchNoise = new();
        /// <summary>
        /// A missing entry reads as 0, so a player's first Draw refreshes the noise as soon as the
        /// tick count is past 150 ms.
        /// </summary>
        private static readonly Dictionary<int, long> _glitchLastRefresh = new();
        /// <summary>
        /// Used only inside RefreshGlitchNoise, which runs under _stateLock; System.Random is not
        /// thread-safe, so the lock serialises its use.
        /// </summary>
        private static readonly Random _rng = new Random();

        /// <summary>
        /// Guards all six dictionaries. Draw holds it for the update step, GetGlitchNoise for reads
        /// and ResetAll for clearing; all drawing happens outside it.
        /// </summary>
        private static readonly object _stateLock = new();

        // ── Public API ───────────────────────────────────────────────

        public static void ResetAll()
        {
            // After this, each player's next Draw starts at phase 0 and death progress 0, with dt
            // 0 because the missing last tick is taken as now.
            lock (_stateLock)
            {
                _playerPhase.Clear();
                _playerLastTick.Clear();
                _playerDeathProgress.Clear();
                _playerWasDead.Clear();
                _glitchNoise.Clear();
                _glitchLastRefresh.Clear();
            }
        }

        /// <summary>
        /// Draw a species-specific health monitor with live waveform animation.
        /// Safe to call every frame.
        /// </summary>
        public static void Draw(Graphics g, int playerNumber, MonitorSpecies species,
            int currentHealth, int maxHealth,
            int areaX, int areaY, int areaW, int areaH)
        {
            // A non-positive maximum falls back to 100 so the division is defined. The ratio is
            // clamped, so overheal reads as 1.0 and negative health as 0.0; for example, current
            // 150 with max 0 gives 150/100, clamped to 1.0.
            if (maxHealth <= 0) maxHealth = 100;
            double healthPct = Math.Clamp((double)currentHealth / maxHealth, 0.0, 1.0);

            // ── Per-frame animation step ──────────────────────────────
            long now = Environment.TickCount64;
            double phase, deathProgress;
            lock (_stateLock)
            {
                // On the first frame the last tick is set to now, so dt is 0 and the phase does
                // not jump.
                if (!_playerLastTick.TryGetValue(playerNumber, out long lastTick))
                    lastTick = now;
                double elapsedMs = now - lastTick;
                // For example, a 2000 ms stall gives 2.0, capped to 0.1, so the animation advances
                // as if 100 ms had passed.
                double dt = Math.Min(elapsedMs / 1000.0, 0.1); // cap, avoid huge jumps
                _playerLastTick[playerNumber] = now;

                phase = _playerPhase.GetValueOrDefault(playerNumber, 0.0);
                // Phase grows without bound at a rate set by species and health; a Human at 50%
                // health advances 1.2 × 1.1 = 1.32 units per second.
                double speed = GetAnimationSpeed(healthPct, species);
                phase += dt * speed;
                _playerPhase[playerNumber] = phase;

                // Death spiral progression
                bool isDead = currentHealth <= 0;
                bool wasDead = _playerWasDead.GetValueOrDefault(playerNumber, false);
                deathProgress = _playerDeathProgress.GetValueOrDefault(playerNumber, 0.0);
                // While dead, progress rises by 0.5 per second up to 1. On the first living frame
                // after death it drops straight to 0. A player who was never dead keeps the stored
                // 0.
                if (isDead)
                {
                    deathProgress = Math.Min(deathProgress + dt * 0.5, 1.0);
                    _playerWasDead[playerNumber] = true;
                }
                else if (wasDead)
                {
                    // Healed — reset
                    deathProgress = 0.0;
                    _playerWasDead[playerNumber] = false;
                }
                _playerDeathProgress[playerNumber] = deathProgress;

                // Refresh glitch noise
                RefreshGlitchNoise(playerNumber, now, areaW);
            }

            // ── Render frame ──────────────────────────────────────────
            Color healthColor = GetHealthColor(healthPct);
            // Three translucent variants of the health colour: alpha 60 for the waveform glow, 20
            // for the baseline band and 25 for the grid.
            Color healthColorDim = Color.FromArgb(60, healthColor.R, healthColor.G, healthColor.B);
            Color healthColorFaint = Color.FromArgb(20, healthColor.R, healthColor.G, healthColor.B);
            Color gridColor = Color.FromArgb(25, healthColor.R, healthColor.G, healthColor.B);

            // Background: dark base
            using (var bgBrush = new SolidBrush(Color.FromArgb(200, 5, 5, 8)))
                g.FillRectangle(bgBrush, areaX, areaY, areaW, areaH);

            // Horizontal grid
            DrawGrid(g, areaX, areaY, areaW, areaH, gridColor);

            // Center baseline
            using (var baseBrush = new SolidBrush(healthColorFaint))
            {
                // The band covers the middle third of the area; with areaH 60, baseH is 20 and
                // baseY is areaY + 20.
                int baseH = areaH / 3;
                int baseY = areaY + (areaH - baseH) / 2;
                g.FillRectangle(baseBrush, areaX, baseY, areaW, baseH);
            }

            // Waveform
            float[] waveform = GenerateWaveform(species, healthPct, phase, deathProgress, areaW, playerNumber);
            // The waveform holds areaW samples, one per pixel column, drawn left to right from
            // areaX.
            DrawWaveform(g, areaX, areaY, areaW, areaH, waveform, healthColor, healthColorDim, healthPct);

            // Species-specific overlay effects
            if (species == MonitorSpecies.Cyborg || species == MonitorSpecies.Robot)
                DrawDigitalOverlay(g, areaX, areaY, areaW, areaH, species, healthPct, phase, playerNumber, healthColor);

            // Border
            using (var borderPen = new Pen(Color.FromArgb(100, healthColor.R, healthColor.G, healthColor.B), 1f))
                g.DrawRectangle(borderPen, areaX, areaY, areaW, areaH);

            // Species label
            DrawSpeciesLabel(g, areaX, areaY, areaH, species, healthColor);
        }

        // ── Species animation speed ──────────────────────────────────

        private static double GetAnimationSpeed(double healthPct, MonitorSpecies species)
        {
            // The base rate per species is scaled by the health band. A Robot at 10% health runs
            // at 1.8 × 1.8 = 3.24 units per second; a dead Human runs at 1.2 × 0.3 = 0.36.
            double speedMult = species switch
            {
                MonitorSpecies.Human => 1.2,
                MonitorSpecies.Cyborg => 1.5,
                MonitorSpecies.Robot => 1.8,
                _ => 1.2
            };

            // Health affects speed
            if (healthPct <= 0)
                return speedMult * 0.3; // dead — slow, dying wheeze
            if (healthPct < 0.2)
                return speedMult * 1.8; // critical — frantic
            if (healthPct < 0.4)
                return speedMult * 1.4; // danger — excitable
            if (healthPct < 0.7)
                return speedMult * 1.1; // caution — slightly elevated
            return speedMult; // healthy — normal
        }

        // ── Color ────────────────────────────────────────────────────

        private static Color GetHealthColor(double healthPct)
        {
            // A piecewise linear colour whose bands meet at their edges: 0.7 maps to (80,220,0),
            // 0.4 maps to (230,140,0) from either side, and full health maps to (0,230,10). Zero
            // or below is a fixed dark red.
            int r, g, b;
            if (healthPct >= 0.7)
            {
                double t = (healthPct - 0.7) / 0.3;
                r = (int)Lerp(80, 0, t);
                g = (int)Lerp(220, 230, t);
                b = (int)Lerp(0, 10, t);
            }
            else if (healthPct >= 0.4)
            {
                double t = (healthPct - 0.4) / 0.3;
                r = (int)Lerp(230, 80, t);
                g = (int)Lerp(140, 220, t);
                b = 0;
            }
            else if (healthPct > 0)
            {
                double t = healthPct / 0.4;
                r = (int)Lerp(255, 230, t);
                g = (int)Lerp(30, 140, t);
                b = (int)Lerp(10, 0, t);
            }
            else
            {
                r = 120; g = 20; b = 15;
            }
            return Color.FromArgb(r, g, b);
        }

        /// <summary>
        /// Clamps t to 0..1, so callers may pass out-of-range fractions and the result always lies
        /// between a and b.
        /// </summary>
        private static double Lerp(double a, double b, double t) { t = Math.Clamp(t, 0, 1); return a + (b - a) * t; }

        // ── Waveform generation per species ──────────────────────────

        private static float[] GenerateWaveform(MonitorSpecies species, double healthPct, double phase,
            double deathProgress, int width, int playerNumber)
        {
            // A zero width gives an empty array, which DrawWaveform skips. A species value not in
            // the switch leaves every sample 0, a flat line.
            var wave = new float[width];
            switch (species)
            {
                case MonitorSpecies.Human:
                    GenerateHumanWaveform(wave, healthPct, phase, deathProgress);
                    break;
                case MonitorSpecies.Cyborg:
                    GenerateCyborgWaveform(wave, healthPct, phase, deathProgress, playerNumber);
                    break;
                case MonitorSpecies.Robot:
                    GenerateRobotWaveform(wave, healthPct, phase, deathProgress, playerNumber);
                    break;
            }
            return wave;
        }

        // ── Human: ECG heartbeat ─────────────────────────────────────

        private static void GenerateHumanWaveform(float[] wave, double healthPct, double phase, double deathProgress)
        {
            // Each beat spans 40% of the width, about 2.5 beats per panel. One phase unit scrolls
            // the trace by 30% of the width. localT is the position inside a beat; for example,
            // width 200 gives period 80, and pixel 30 at phase 0 gives localT 0.375, the Q dip of
            // -0.15.
            double period = wave.Length * 0.4;
            // Instability lowers the R peak from 0.85 to 0.55 at its maximum, raises the T wave
            // and adds ripple.
            double instability = GetInstability(healthPct);

            for (int i = 0; i < wave.Length; i++)
            {
                double t = (i + phase * wave.Length * 0.3) % wave.Length;
                double localT = (t % period) / period;

                double val = 0;
                if (localT > 0.35 && localT < 0.38)
                    val = -0.15;
                else if (localT > 0.38 && localT < 0.42)
                    val = 0.85 - instability * 0.3;
                else if (localT > 0.42 && localT < 0.45)
                    val = -0.2;
                else if (localT > 0.55 && localT < 0.65)
                    val = 0.15 + instability * 0.1;
                else if (localT > 0.15 && localT < 0.25)
                    val = 0.08;

                // Instability noise
                if (instability > 0.1)
                    val += Math.Sin(i * 0.5 + phase * 10) * instability * 0.15;

                // Death transition: fade to flatline
                if (deathProgress > 0)
                {
                    double deathNoise = Math.Sin(i * 0.02 + phase * 2) * 0.02 * (1 - deathProgress);
                    // Blends toward a small sine whose amplitude also shrinks with (1 -
                    // deathProgress), so at progress 1 every sample is exactly 0.
                    val = Lerp(val, deathNoise, deathProgress);
                }

                wave[i] = (float)val;
            }
        }

        // ── Cyborg: glitching digital wave ───────────────────────────

        private static void GenerateCyborgWaveform(float[] wave, double healthPct, double phase, double deathProgress, int playerNumber)
        {
            // Start from human shape but add glitch artifacts
            GenerateHumanWaveform(wave, healthPct, phase, deathProgress);

            // The cyborg trace reuses the human ECG already written into wave and modifies it in
            // place.
            double instability = GetInstability(healthPct);
            // Returns null when the cached table is missing or shorter than the current width, for
            // example after the area widens before the next 150 ms refresh; glitch spikes are then
            // skipped for that frame.
            var glitch = GetGlitchNoise(playerNumber, wave.Length);

            for (int i = 0; i < wave.Length; i++)
            {
                // Digital quantization
                double quantStep = 0.15 - instability * 0.08;
                // The step runs from 0.15 at full health to 0.07 at instability 1, snapping
                // samples to multiples of it; at full health an R peak of 0.85 becomes round(5.67)
                // × 0.15 = 0.9.
                if (quantStep > 0.02)
                    wave[i] = (float)(Math.Round(wave[i] / quantStep) * quantStep);

                // Glitch: random spikes
                if (glitch != null && i < glitch.Length)
                {
                    double glitchAmt = 0.05 + instability * 0.35;
                    // Only noise values above 0.85 add a spike, roughly 15% of columns for uniform
                    // noise. The spike amplitude is 0.05 to 0.40 times a sine.
                    if (glitch[i] > 0.85)
                        wave[i] += (float)(glitch[i] * glitchAmt * Math.Sin(phase * 20 + i));
                }

                // Death spiral: full glitch corruption
                if (deathProgress > 0.5)
                {
                    // Above 0.5 the blend weight (d - 0.5) × 2 rises from 0 to 1, and the chaos
                    // amplitude scales with it, so at progress 1 the trace is a pure sine of
                    // amplitude 0.4.
                    double chaos = Math.Sin(i * 3.7 + phase * 15) * 0.4 * (deathProgress - 0.5) * 2;
                    wave[i] = (float)Lerp(wave[i], chaos, (deathProgress - 0.5) * 2);
                }
            }
        }

        // ── Robot: mechanical flatline/spikes ────────────────────────

        private static void GenerateRobotWaveform(float[] wave, double healthPct, double phase, double deathProgress, int playerNumber)
        {
            // Each cycle spans 35% of the width and scrolls 25% of the width per phase unit. A
            // cycle is a flat start, a high plateau to 0.25, a low plateau of -0.3 to 0.35, then
            // flat except a 0.3 bump between 0.6 and 0.7.
            double period = wave.Length * 0.35;
            double instability = GetInstability(healthPct);
            var glitch = GetGlitchNoise(playerNumber, wave.Length);

            for (int i = 0; i < wave.Length; i++)
            {
                double t = (i + phase * wave.Length * 0.25) % wave.Length;
                double localT = (t % period) / period;

                double val;
                // Flatline / boot sequence
                if (localT < 0.1)
                {
                    val = 0; // flatline baseline
                }
                else if (localT < 0.15)
                {
                    val = 0.7 - instability * 0.2; // sharp spike up
                }
                else if (localT < 0.25)
                {
                    val = 0.7 - instability * 0.2; // spike hold
                }
                else if (localT < 0.3)
                {
                    val = -0.3; // sharp plunge
                }
                else if (localT < 0.35)
                {
                    val = -0.3; // low hold
                }
                else if (localT < 0.4)
                {
                    val = 0; // return to baseline
                }
                else if (localT > 0.6 && localT < 0.7)
                {
                    val = 0.3; // minor spike
                }
                else if (localT > 0.7 && localT < 0.75)
                {
                    val = 0; // back to baseline
                }
                else
                {
                    val = 0;
                }

                // Instability: spikes become erratic
                if (instability > 0.3 && glitch != null && i < glitch.Length)
                {
                    // Applies below about 47% health, where instability exceeds 0.3. The scale
                    // factor is 1 - (g - 0.7) × 3 × instability; for example, g 0.95 at
                    // instability 1 gives 0.25, flattening most of the spike.
                    if (glitch[i] > 0.7)
                        val *= 1 - (glitch[i] - 0.7) * 3 * instability;
                }

                // Low health: screen-line artifacts
                if (instability > 0.5)
                    val += Math.Sin(phase * 12 + i * 0.3) * instability * 0.3;

                // Low health: signal dropout noise
                if (instability > 0.2)
                {
                    // The product of a fast and a slow sine gives bursty noise of up to 0.12 ×
                    // instability. It applies below 55% health, where instability exceeds 0.2;
                    // below about 33% health, instability passes 0.5 and the line artifacts above
                    // are added as well.
                    double dropout = Math.Sin(i * 7.3 + phase * 25) * Math.Sin(i * 0.1 + phase * 3);
                    val += dropout * instability * 0.12;
                }

                // Death spiral: alarm / full meltdown
                if (deathProgress > 0)
                {
                    // Below 0.6, the trace blends toward an alarm sine whose amplitude and weight
                    // both grow with progress. From 0.6 to 1, it blends toward the beep with
                    // weight (d - 0.6) / 0.4, reaching flat zero at 1.
                    if (deathProgress < 0.6)
                    {
                        // Alarm pattern: rapid oscillation
                        double alarm = Math.Sin(i * 5 + phase * 30) * 0.5 * deathProgress;
                        val = Lerp(val, alarm, deathProgress);
                    }
                    else
                    {
                        // Final meltdown: dying beep pattern
                        double beep = 0;
                        // A beep shows only when floor(phase × 3) is a multiple of 5, one window
                        // in five, and only before progress 0.9.
                        if ((int)(phase * 3) % 5 == 0 && deathProgress < 0.9)
                            beep = Math.Sin(i * 0.1) * 0.1 * (1 - deathProgress);
                        val = Lerp(val, beep, (deathProgress - 0.6) / 0.4);
                    }
                }

                wave[i] = (float)val;
            }
        }

        // ── Instability calculation ──────────────────────────────────

        private static double GetInstability(double healthPct)
        {
            // Instability is 0 at or above 70% health, climbs linearly to 0.4 at 40%, then to 1.0
            // as health reaches 0. For example, health 0.55 gives 0.2 and health 0.2 gives 0.4 +
            // 0.5 × 0.6 = 0.7.
            if (healthPct >= 0.7) return 0.0;
            if (healthPct >= 0.4) return (0.7 - healthPct) / 0.3 * 0.4;
            if (healthPct > 0) return 0.4 + (0.4 - healthPct) / 0.4 * 0.6;
            return 1.0;
        }

        // ── Drawing: waveform with glow ──────────────────────────────

        private static void DrawWaveform(Graphics g, int aX, int aY, int aW, int aH,
            float[] wave, Color color, Color glowColor, double healthPct)
        {
            // Segments need at least two samples; narrower areas draw no trace.
            if (wave.Length < 2) return;
            int midY = aY + aH / 2;
            // A sample of 1.0 sits 40% of the height above centre, since y is subtracted; aH 50
            // gives 20 px per unit.
            float amp = aH * 0.4f;

            // Glow layer
            float glowMult = (float)(0.7 + healthPct * 0.3);
            // The clip keeps samples beyond ±1.25 inside the area. ResetClip at the end sets an
            // infinite clip rather than restoring any clip the caller had.
            g.SetClip(new Rectangle(aX, aY, aW, aH));

            // Glow alpha runs from 28 at zero health to 40 at full. The 4 px glow is drawn first
            // so the 1.5 px main line lies on top of it.
            using (var glowPen = new Pen(Color.FromArgb((int)(40 * glowMult), glowColor.R, glowColor.G, glowColor.B), 4f))
            {
                for (int i = 0; i < wave.Length - 1; i++)
                {
                    float x1 = aX + i, y1 = midY - wave[i] * amp;
                    float x2 = aX + i + 1, y2 = midY - wave[i + 1] * amp;
                    g.DrawLine(glowPen, x1, y1, x2, y2);
                }
            }

            // Main waveform
            using (var mainPen = new Pen(Color.FromArgb(Math.Min((int)(200f + 55f * glowMult), 255), color.R, color.G, color.B), 1.5f))
            {
                // The main pen's alpha runs from 238 at zero health to 255 at full; the Min keeps
                // it in byte range.
                for (int i = 0; i < wave.Length - 1; i++)
                {
                    float x1 = aX + i, y1 = midY - wave[i] * amp;
                    float x2 = aX + i + 1, y2 = midY - wave[i + 1] * amp;
                    g.DrawLine(mainPen, x1, y1, x2, y2);
                }
            }

            // Highlight dots on the peaks while alive
            if (healthPct > 0)
            {
                // White one-pixel marks appear wherever a sample's magnitude exceeds 0.5, only
                // while health is above zero.
                using (var highlightPen = new Pen(Color.FromArgb((int)(120 * glowMult), 255, 255, 255), 1f))
                {
                    for (int i = 0; i < wave.Length; i++)
                    {
                        if (Math.Abs(wave[i]) > 0.5f)
                        {
                            float x = aX + i, y = midY - wave[i] * amp;
                            g.DrawLine(highlightPen, x, y, x + 1, y);
                        }
                    }
                }
            }

            g.ResetClip();
        }

        // ── Drawing: horizontal grid ─────────────────────────────────

        private static void DrawGrid(Graphics g, int aX, int aY, int aW, int aH, Color color)
        {
            // Draws three horizontal lines, at the centre and a quarter of the height above and
            // below, plus five vertical lines dividing the width into sixths; aW 120 puts them at
            // offsets 20, 40, 60, 80 and 100.
            using (var gridPen = new Pen(color, 1f))
            {
                int midY = aY + aH / 2;
                int right = aX + aW, bottom = aY + aH;
                g.DrawLine(gridPen, aX, midY, right, midY);
                int step = aH / 4;
                g.DrawLine(gridPen, aX, midY - step, right, midY - step);
                g.DrawLine(gridPen, aX, midY + step, right, midY + step);

                // Vertical grid lines
                int divisions = 6;
                for (int i = 1; i < divisions; i++)
                {
                    int x = aX + aW * i / divisions;
                    g.DrawLine(gridPen, x, aY, x, bottom);
                }
            }
        }

        // ── Drawing: species-specific digital overlay ────────────────

        private static void DrawDigitalOverlay(Graphics g, int aX, int aY, int aW, int aH,
            MonitorSpecies species, double healthPct, double phase, int playerNumber,
            Color baseColor)
        {
            double instability = GetInstability(healthPct);
            // Cyborgs skip the overlay above about 66% health, where instability is under 0.05;
            // robots draw the scan line at any health.
            if (instability < 0.05 && species == MonitorSpecies.Cyborg) return;

            var glitch = GetGlitchNoise(playerNumber, aW);
            // Without a cached table of at least aW entries, the whole overlay is skipped for this
            // frame.
            if (glitch == null) return;

            // Horizontal scanning line
            using (var scanPen = new Pen(Color.FromArgb(
                Math.Min((int)(15 + instability * 60), 80),
                baseColor.R, baseColor.G, baseColor.B), 1f))
            {
                // Phase is cast to long before the modulo so a large accumulated phase still wraps
                // into 0..aH-1; aH of zero skips the modulo, and the range check guards against
                // that case and a negative remainder.
                int scanningY = aH != 0 ? (int)(aY + (long)(phase * 50) % aH) : aY;
                int bottom = aY + aH, right = aX + aW;
                if (scanningY >= aY && scanningY < bottom)
                    g.DrawLine(scanPen, aX, scanningY, right, scanningY);
            }

            // Glitch pixel bursts (robot only, at low health)
            if (species == MonitorSpecies.Robot && instability > 0.4)
            {
                // Bursts appear only below 40% health. The count (int)(instability × 4) is 1 below
                // 0.5, 2 below 0.75, 3 below 1, and 4 only when dead.
                using (var bursts = new SolidBrush(Color.FromArgb(
                    Math.Min((int)(instability * 40), 60), baseColor.R, baseColor.G, baseColor.B)))
                {
                    int numBursts = (int)(instability * 4);
                    for (int b = 0; b < numBursts; b++)
                    {
                        // Deterministic burst from glitch table
                        int idx = Math.Abs((int)(phase * 7 + b * 37) % glitch.Length);
                        int rx = aX + (int)(glitch[idx] * aW * 0.8);
                        int ry = aY + (int)(glitch[(idx + 1) % glitch.Length] * aH * 0.6);
                        int bw = (int)(glitch[(idx + 2) % glitch.Length] * aW * 0.15) + 2;
                        int bh = 2 + (int)(instability * 3);
                        g.FillRectangle(bursts, rx, ry, bw, bh);
                    }
                }
            }
        }

        // ── Drawing: species label ───────────────────────────────────

        private static void DrawSpeciesLabel(Graphics g, int aX, int aY, int aH,
            MonitorSpecies species, Color color)
        {
            // Any species value outside the three listed gets the generic label.
            string label = species switch
            {
                MonitorSpecies.Human => "ECG",
                MonitorSpecies.Cyborg => "BIO/SYS",
                MonitorSpecies.Robot => "CORE",
                _ => "SIG"
            };
            // The font size is 18% of the area height in pixels with a 6 px floor; aH 40 gives 7.2
            // px. The font and brush are created and disposed on each call.
            float fontSize = Math.Max(6f, aH * 0.18f);
            using (var font = new Font("Consolas", fontSize, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var brush = new SolidBrush(Color.FromArgb(100, color.R, color.G, color.B)))
            {
                g.DrawString(label, font, brush, aX + 2, aY + 1);
            }
        }

        // ── Glitch noise caching ─────────────────────────────────────

        private static void RefreshGlitchNoise(int playerNumber, long now, int width)
        {
            // The caller must hold _stateLock. Between refreshes the same table is reused, so
            // glitch positions hold steady for about 150 ms.
            long lastRefresh = _glitchLastRefresh.GetValueOrDefault(playerNumber, 0);
            if (now - lastRefresh < 150) return; // refresh every 150ms

            // The table is sized to the current width with uniform values in [0, 1). A new array
            // replaces the old one instead of overwriting it.
            var glitch = new double[width];
            for (int i = 0; i < width; i++)
                glitch[i] = _rng.NextDouble();
            _glitchNoise[playerNumber] = glitch;
            _glitchLastRefresh[playerNumber] = now;
        }

        private static double[]? GetGlitchNoise(int playerNumber, int expectedLen)
        {
            lock (_stateLock)
            {
                // The array is returned by reference and read after the lock is released. This is
                // consistent because refreshes swap in a new array rather than mutating the cached
                // one.
                if (_glitchNoise.TryGetValue(playerNumber, out var noise) && noise.Length >= expectedLen)
                    return noise;
            }
            return null;
        }
    }
}
