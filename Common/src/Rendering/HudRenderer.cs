/*
 * Draws each player's HUD with GDI+. This covers the metallic viewport frame, the top-bar widgets
 * (portrait, weapon info, category rotator, equipment panel, health monitor, compass), on-map
 * prompts, the full-screen inventory tab overlay and active buff timers. Per-player state lives in
 * static dictionaries keyed by player number. CycleTabLeft, CycleTabRight and HandleActionPress
 * change the rotator and open-tab entries that DrawCategoryRotator and DrawTabContent then read.
 * Layout comes from the viewport height through GetTabHeight and GetTopBarHeight, and the top-bar
 * widgets chain left to right from GetWeaponInfoRight. Icons, sprites, portraits and the top-bar
 * image load on first use, are cleaned by RemoveMagentaPixels and stay in static caches.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Common.Items;
using Common.Platform;

namespace Common.Rendering;

public static class HudRenderer
{
    /// <summary>
    /// Dot count of the proportional gauge computed by GetHealthDotsFilled; the fill fraction is
    /// scaled by this number before rounding.
    /// </summary>
    private const int HealthDots = 15;
    private const int Margin = 6;
    /// <summary>
    /// Pixel width of every stamp frame and viewport strip. Layout code adds twice this to a
    /// widget's inner width when placing the next widget, so changing it shifts the whole top bar.
    /// </summary>
    private const int FrameThickness = 3;
    /// <summary>
    /// Share of the avatar frame's height kept for the portrait. A 96 px tall frame gives a 33 px
    /// crop, because (int)(96 * 0.35) = 33.
    /// </summary>
    private const double HeadCropRatio = 0.35;

    private static readonly System.Random _random = new();
    /// <summary>
    /// Current HP per player. GetPlayerHealth fills missing entries from the max, SetPlayerHealth
    /// and InitializePlayerHealth overwrite them, and ResetAllHealth empties the dictionary.
    /// </summary>
    private static readonly Dictionary<int, int> _playerCurrentHealth = new();
    /// <summary>Number of virtual players sharing this process's viewport. 2+ triggers per-player color accents on multiplayer-specific UI elements (tab highlights, frame tints). 1 = singleplayer, unchanged chrome.</summary>
    public static int LocalPlayerCount { get; set; } = 1;

    /// <summary>
    /// Players 1 to 4 get distinct colours at alpha 220, and any other number reuses player 1's
    /// purple. DrawViewportFrame uses this directly for the multiplayer rim, and GetHudAccentColor
    /// uses it only while LocalPlayerCount is above 1.
    /// </summary>
    public static Color GetPlayerAccentColor(int playerNumber) =>
        playerNumber switch
        {
            1 => Color.FromArgb(220, 160, 60, 220),
            2 => Color.FromArgb(220, 240, 160, 40),
            3 => Color.FromArgb(220, 80, 220, 80),
            4 => Color.FromArgb(220, 40, 200, 240),
            _ => Color.FromArgb(220, 160, 60, 220)
        };

    /// <summary>HUD highlight color matching the player's accent color in multiplayer. Single-player keeps the bright cyan accent.</summary>
    public static Color GetHudAccentColor(int playerNumber) =>
        LocalPlayerCount > 1 ? GetPlayerAccentColor(playerNumber) : Color.FromArgb(255, 80, 240, 255);

    /// <summary>
    /// Max HP per player. Every getter here reads a missing entry as 100, so a player who was never
    /// initialised shows 100/100.
    /// </summary>
    private static readonly Dictionary<int, int> _playerMaxHealth = new();

    /// <summary>Maps a player number to its cached portrait crop. Populated lazily
    /// by <see cref="GetPlayerPortrait"/>.</summary>
    private static readonly Dictionary<int, Bitmap> _playerPortraitCache = new();
    /// <summary>
    /// Open tab per player as an index into AllTabLabels, or -1 when no tab is open; DrawTabContent
    /// draws nothing while it is -1.
    /// </summary>
    private static readonly Dictionary<int, int> _playerSelectedTab = new();
    /// <summary>
    /// Per-player list cursors, one dictionary per tab. The weapon cursor counts grouped rows from
    /// BuildWeaponDisplayEntries, not raw inventory slots. Values are stored unbounded, and each
    /// Draw…Tab clamps only its local copy.
    /// </summary>
    private static readonly Dictionary<int, int> _playerWeaponCursor = new();
    private static readonly Dictionary<int, int> _playerAmmoCursor = new();
    private static readonly Dictionary<int, int> _playerItemCursor = new();
    private static readonly Dictionary<int, int> _playerEquipmentCursor = new();
    /// <summary>
    /// Label order fixes the tab numbering. DrawTabContent's literal cases 4 and 5 are the STS and
    /// CMD positions here, and the array length of 6 is the modulus for every rotator wrap.
    /// </summary>
    private static readonly string[] AllTabLabels = ["WPN", "AMO", "ITM", "EQP", "STS", "CMD"];
    /// <summary>
    /// Highlighted rotator position per player. It stays in 0..5 because both cycle methods wrap
    /// with the label count.
    /// </summary>
    private static readonly Dictionary<int, int> _playerRotatorIndex = new();
    /// <summary>
    /// Environment.TickCount64 value of each player's previous action press, used by
    /// HandleActionPress; it is set back to 0 once a double press has been handled.
    /// </summary>
    private static readonly Dictionary<int, long> _playerLastActionPressMs = new();

    /// <summary>
    /// Every index and wrap calculation reads labels through this property, so swapping the array
    /// here changes the rotator length everywhere at once.
    /// </summary>
    private static string[] TabLabels => AllTabLabels;

    /// <summary>Current tab index; -1 = none selected yet (first double-click picks it).</summary>
    public static int GetSelectedTab(int playerNumber)
    {
        // Reading a player for the first time stores -1. The getter therefore also creates the
        // entry that CycleTab and HandleActionPress later overwrite.
        if (!_playerSelectedTab.ContainsKey(playerNumber)) _playerSelectedTab[playerNumber] = -1;
        return _playerSelectedTab[playerNumber];
    }

    /// <summary>
    /// A tab counts as open whenever the stored index is non-negative.
    /// </summary>
    public static bool IsTabOpen(int playerNumber) => GetSelectedTab(playerNumber) >= 0;

    public static int GetRotatorIndex(int playerNumber)
    {
        // A new player starts with the first label (WPN) highlighted.
        if (!_playerRotatorIndex.ContainsKey(playerNumber)) _playerRotatorIndex[playerNumber] = 0;
        return _playerRotatorIndex[playerNumber];
    }

    public static void CycleTabLeft(int playerNumber)
    {
        int i = GetRotatorIndex(playerNumber);
        // Adding the length before the modulo keeps the result non-negative. From 0 it gives (0 -
        // 1 + 6) % 6 = 5, wrapping to CMD.
        _playerRotatorIndex[playerNumber] = (i - 1 + TabLabels.Length) % TabLabels.Length;
        // While a tab is open, the open tab follows the rotator, so cycling switches the overlay
        // content immediately. While closed, only the highlight moves.
        if (IsTabOpen(playerNumber)) _playerSelectedTab[playerNumber] = _playerRotatorIndex[playerNumber];
    }

    public static void CycleTabRight(int playerNumber)
    {
        int i = GetRotatorIndex(playerNumber);
        // Wraps forward, so index 5 becomes (5 + 1) % 6 = 0.
        _playerRotatorIndex[playerNumber] = (i + 1) % TabLabels.Length;
        if (IsTabOpen(playerNumber)) _playerSelectedTab[playerNumber] = _playerRotatorIndex[playerNumber];
    }

    /// <summary>
    /// Double-press on The Action key: opens/switches to highlighted category; if already open on it, pressing again closes.
    /// </summary>
    public static bool HandleActionPress(int playerNumber)
    {
        // TickCount64 counts milliseconds and only increases, so the difference below is the
        // elapsed time between presses.
        long now = Environment.TickCount64;
        // A player with no recorded press reads 0, so the first press is measured against zero.
        long lastPress = _playerLastActionPressMs.GetValueOrDefault(playerNumber, 0L);
        // The press time is stored before the test, so a lone press arms the next one.
        _playerLastActionPressMs[playerNumber] = now;

        // The test is inclusive at 400 ms. Presses at 1000 and 1300 give 300 and count as a double
        // press. Presses at 1000 and 1500 give 500, so the second press only re-arms.
        if (now - lastPress <= DoubleClickMs)
        {
            // Clearing the stamp makes a third quick press start a new pair. For presses at 1000,
            // 1300 and 1500, the third is measured against 0 rather than against 1300.
            _playerLastActionPressMs[playerNumber] = 0;
            int rotator = GetRotatorIndex(playerNumber);
            // Pressing on the tab that is already open closes it. Any other case, closed or open
            // on a different label, opens the highlighted label.
            if (IsTabOpen(playerNumber) && GetSelectedTab(playerNumber) == rotator)
                _playerSelectedTab[playerNumber] = -1;
            else
                _playerSelectedTab[playerNumber] = rotator;
            // True tells the caller the press toggled a tab; false means it only armed the
            // double-press timer.
            return true;
        }
        return false;
    }

    /// <summary>
    /// The getters return 0 for unknown players without storing anything. The setters below store
    /// whatever index they receive, and the drawing code clamps it later.
    /// </summary>
    public static int GetWeaponCursor(int playerNumber) => _playerWeaponCursor.GetValueOrDefault(playerNumber, 0);
    public static void SetWeaponCursor(int playerNumber, int index) => _playerWeaponCursor[playerNumber] = index;
    public static int GetAmmoCursor(int playerNumber) => _playerAmmoCursor.GetValueOrDefault(playerNumber, 0);
    public static void SetAmmoCursor(int playerNumber, int index) => _playerAmmoCursor[playerNumber] = index;
    public static int GetItemCursor(int playerNumber) => _playerItemCursor.GetValueOrDefault(playerNumber, 0);
    public static void SetItemCursor(int playerNumber, int index) => _playerItemCursor[playerNumber] = index;
    public static int GetEquipmentCursor(int playerNumber) => _playerEquipmentCursor.GetValueOrDefault(playerNumber, 0);
    public static void SetEquipmentCursor(int playerNumber, int index) => _playerEquipmentCursor[playerNumber] = index;

    /// <summary>
    /// Besides the extra right inset, this 12 is the divisor in GetCompassWidth and both the floor
    /// and divisor in GetTabHeight. Editing it rescales the compass and every tab height too.
    /// </summary>
    private const int TopHudRightInsetExtra = 12;
    private const int TopHudItemGap = 4;
    /// <summary>Scale applied to the category rotator's width.</summary>
    private const double RotatorWidthScale = 0.9;

    private const double CompassWidthScale = 0.8; // 20% smaller than the widest HUD strip (mockup proportions).
    private const double EquipmentPanelWidthScale = 0.65; // compact equipment panel: 65% of three tab heights

    /// <summary>High GFX only: shift the right-side rotator to the left by this many pixels.</summary>
    private const int HighModeCompassShiftLeft = 20;
    /// <summary>
    /// Largest gap in milliseconds, inclusive, that HandleActionPress still treats as a double
    /// press.
    /// </summary>
    private const int DoubleClickMs = 400;

    // Cached resolver decision; doesn't change during a session.
    private static string? _cachedFuturisticFont;
    /// <summary>
    /// Top_box.png for the top bar, loaded once by DrawViewportFrame. The flag below is set before
    /// the attempt, so a missing file is not probed again every frame.
    /// </summary>
    private static Bitmap? _topBoxImage;
    private static bool _topBoxLoadAttempted;

    // ==================== icon slots: Hand / Body / Hand ====================

    // Hand.png and Body.png are shared by every HUD; loaded once and reused because each panel redraw would otherwise re-open and scan both PNGs, pushing the HUD thread's CPU load too high.
    private static Bitmap? _handIcon;
    private static Bitmap? _bodyIcon;
    private static Bitmap? _compassIcon;
    /// <summary>
    /// Set before the first load attempt, so icons that failed stay null and are never reloaded.
    /// </summary>
    private static bool _hudIconsLoadAttempted;

    /// <summary>Loads the shared HUD icons once. Called lazily by any drawing method that needs them.</summary>
    private static void EnsureHudIconsLoaded()
    {
        // Later calls return here at once; the three icon fields keep whatever the first call
        // produced.
        if (_hudIconsLoadAttempted)
        {
            return;
        }

        // The flag is raised before loading, so a missing or broken file costs one attempt per
        // process, not one per frame.
        _hudIconsLoadAttempted = true;
        _handIcon = LoadHudIcon("Hand.png");
        _bodyIcon = LoadHudIcon("Body.png");
        _compassIcon = LoadHudIcon("Compass.png");
    }

    /// <summary>Loads a shared HUD icon from its path, cleaning its magenta-key fringe, or returns null if missing.</summary>
    private static Bitmap? LoadHudIcon(string filename)
    {
        // The name goes through ResolveTexturePath and then ResolveAssetPath, the same chain
        // TextureExists uses.
        var path = Textures.ResolveAssetPath(Textures.ResolveTexturePath(Path.Combine("Textures", "Misc", filename)));
        if (!File.Exists(path))
        {
            return null;
        }

        // Any failure while decoding the image ends in null. Callers then skip the frame and icon
        // for that slot.
        try
        {
            var bmp = new Bitmap(path);
            // The fringe is cleaned once at load, so every later DrawImage uses the cleaned
            // pixels.
            RemoveMagentaPixels(bmp);
            return bmp;
        }
        catch
        {
            return null;
        }
    }

    // ==================== player health ====================
    public static int GetPlayerHealth(int playerNumber)
    {
        // The first read of a player seeds current HP from the max, or from 100 when no max was
        // set.
        if (!_playerCurrentHealth.ContainsKey(playerNumber))
        {
            var max = _playerMaxHealth.GetValueOrDefault(playerNumber, 100);
            _playerCurrentHealth[playerNumber] = max;
        }

        return _playerCurrentHealth[playerNumber];
    }

    public static void SetPlayerHealth(int playerNumber, int health)
    {
        var max = _playerMaxHealth.GetValueOrDefault(playerNumber, 100);
        // Health is clamped to [0, max]. With max 80, a request of 95 stores 80 and -5 stores 0.
        _playerCurrentHealth[playerNumber] = Math.Clamp(health, 0, max);
    }

    public static void InitializePlayerHealth(int playerNumber, int maxHealth)
    {
        // Both values are written directly with no clamp, so a new session starts at full health.
        _playerMaxHealth[playerNumber] = maxHealth;
        _playerCurrentHealth[playerNumber] = maxHealth;
    }

    /// <summary>Clears cached per-player HP/maxHP so the next session re-initializes from Stats.MaxHealth (dead-mode respawn).</summary>
    public static void ResetAllHealth()
    {
        // After clearing, the getters fall back to 100/100 until InitializePlayerHealth runs
        // again.
        _playerCurrentHealth.Clear();
        _playerMaxHealth.Clear();
        // Also clears the health monitor's own per-player state, so it restarts together with the
        // HP values.
        HealthMonitorRenderer.ResetAll();
    }

    public static int GetPlayerMaxHealth(int playerNumber) => _playerMaxHealth.GetValueOrDefault(playerNumber, 100);

    /// <summary>How many of the 15 indicator dots are lit for the current health value.</summary>
    private static int GetHealthDotsFilled(int playerNumber)
    {
        int hp = GetPlayerHealth(playerNumber);
        int max = GetPlayerMaxHealth(playerNumber);
        // A zero or negative max returns an empty gauge instead of dividing by it.
        if (max <= 0)
        {
            return 0;
        }

        // Proportional 15-dot gauge, rounded (so 100 HP = 15 dots, 50 HP = 7 or 8).
        return (int)Math.Round((hp / (double)max) * HealthDots);
    }

    // ==================== top bar ====================

    /// <summary>Width the compass takes (a bit smaller than the equipment panel), with a floor for very small windows.</summary>
    private static int GetCompassWidth(int viewportWidth)
    {
        // Width is 1/12 of the viewport, with a floor of 30, then scaled by 0.8 with a floor of
        // 24. At 800 px: 66 becomes 52.8, which rounds to 53. At 300 px: 25 is raised to 30,
        // giving 24.
        int wFull = Math.Max(30, viewportWidth / (TopHudRightInsetExtra));
        return Math.Max(24, (int)Math.Round(wFull * CompassWidthScale));
    }

    /// <summary>Width the category rotator takes, derived from the tab height.</summary>
    private static int GetRotatorWidth(int tabHeight)
    {
        // At tab height 50: 2.6 × 50 = 130, and 130 × 0.9 = 117. At tab height 12: 31 is raised to
        // 36, and 32.4 rounds to 32.
        int wFull = Math.Max(36, (int)(tabHeight * 2.6));
        return Math.Max(32, (int)Math.Round(wFull * RotatorWidthScale));
    }

    /// <summary>Width the weapon panel takes at High GFX (hand-icon inner frame ≈ 3 chars wide).</summary>
    private static int GetWeaponPanelWidth(int tabHeight) => Math.Max(60, (int)(tabHeight * 4.0));

    /// <summary>High GFX: resolution at least 960 wide, hi-res textures on and a hi-res texture limit of at least 256.</summary>
    private static bool IsHighGraphicsHudMode() => RenderingConfig.Resolution.X >= 960 && Textures.UseHiRes && Textures.MaxHiResTextureDimension >= 256;

    /// <summary>Distance from the right edge of the top bar to the right-hand HUD elements.</summary>
    private static int GetTopHudRightInset(int viewportWidth)
    {
        // The base inset is 6 + 12 = 18 px.
        int inset = 6 + TopHudRightInsetExtra;

        // High GFX: shift further left by the compass width plus the extra shift.
        if (IsHighGraphicsHudMode())
        {
            // In high mode the compass also moves left by its own width plus 20. At an 1280 px
            // viewport the compass is 85 px, so the inset becomes 18 + 20 + 85 = 123.
            inset += HighModeCompassShiftLeft + GetCompassWidth(viewportWidth);
        }

        return inset;
    }

    /// <summary>
    /// Draws the boxed health meter across the top of the game viewport.
    /// </summary>
    public static void DrawHealthMeter(Graphics g, int playerNumber, int viewportWidth, int viewportHeight,
        Game? game = null)
    {
        // The health meter shares the compass's layout helpers so it sits immediately to the
        // compass's left at the same height.
        int topBarH = GetTopBarHeight(viewportHeight);
        int tabH = GetTabHeight(viewportHeight);
        const int border = FrameThickness;
        int cw = GetCompassWidth(viewportWidth);
        int rw = GetTopHudRightInset(viewportWidth);
        // Same expression as DrawCompass's x minus one more border, which is the compass frame's
        // outer left edge. At 800×600 outside high mode: 800 - 6 - 3 - 18 - 53 - 3 = 717, while
        // the compass's inner box starts at 720.
        int cx = viewportWidth - 6 - border - rw - cw - border;

        // The box is 15% of the viewport width and ends 6 px left of the compass frame. At 800×600
        // that gives hw = 120, hbX = 591 and hbY = (60 - 50) / 2 = 5.
        int hw = (int)(viewportWidth * 0.15);
        int hh = tabH;
        int hbX = cx - 6 - hw;
        int hbY = (topBarH - hh) / 2;

        DrawStampFrame(g, hbX, hbY, hw, hh, border);
        // Without a game the species defaults to "human"; the HP values come from this class's own
        // dictionaries, not from the game.
        var species = HealthMonitorRenderer.ClassifySpecies(game?.PlayerSpecies ?? "human");
        int hp = GetPlayerHealth(playerNumber);
        int maxHp = GetPlayerMaxHealth(playerNumber);
        HealthMonitorRenderer.Draw(g, playerNumber, species, hp, maxHp, hbX, hbY, hw, hh);
    }

    /// <summary>
    /// Top middle indicator showing currently equipped round counter: current/max +reserve.
    /// </summary>
    public static void DrawAmmoIndicator(Graphics g, int playerNumber, int viewportWidth, int viewportHeight, Game game)
    {
        // No game means no counter is drawn.
        if (game == null)
        {
            return;
        }

        // Suppressed while a non-weapon item is held: the Items tab is open and the top bar shows the held item.
        if (game.IsHoldingItem)
        {
            return;
        }

        var weapons = game.Inventory.Weapons;
        if (weapons.Count == 0)
        {
            return;
        }

        // An out-of-range equipped index is pulled to the nearest valid slot, so the counter still
        // shows a weapon.
        int equippedIndex = Math.Clamp(game.EquippedWeaponIndex, 0, weapons.Count - 1);
        var weapon = weapons[equippedIndex];
        if (weapon.AmmoType == AmmoType.None || weapon.MagazineSize <= 0)
        {
            return; // no ammo indicator for melee weapons
        }

        int topBarH = GetTopBarHeight(viewportHeight);
        // Same height/6 step as the portrait size, so this text lines up with the weapon-name row.
        int midY = Math.Max(16, viewportHeight / 6);
        int rounds = game.Inventory.GetCurrentRounds(equippedIndex);
        int reserve = game.Inventory.GetAmmoReserve(weapon.AmmoType);
        string text = $"{rounds}/{weapon.MagazineSize} +{reserve}";

        float fontSize = Math.Max(8, viewportHeight * 0.024f);
        using var font = new Font("Segoe UI", fontSize, FontStyle.Bold, GraphicsUnit.Pixel);
        var size = g.MeasureString(text, font);
        int x = 10; // pinned to the viewport's left edge
        // At 600 px height: midY = 100 and fontSize = 14.4, so y = 100 + 2 + (int)20.4 = 122.
        int y = midY + 2 + (int)(fontSize + 6f); // one text line below the weapon name

        // Integer quarter of the magazine. With magazine 12: 0 rounds is red, 1 to 3 is amber, 4
        // or more is blue. With magazine 3 the quarter is 0, so amber never appears and red covers
        // 0.
        Color col = rounds == 0
            ? Color.FromArgb(240, 255, 60, 60)
            : (rounds <= weapon.MagazineSize / 4 ? Color.FromArgb(240, 255, 200, 60) : Color.FromArgb(200, 180, 220, 255));

        using var txtBrush = new SolidBrush(col);
        DrawHudTextWithShadow(g, text, font, txtBrush, x, y);
    }

    /// <summary>
    /// Equipped weapon's name directly to the right of the weapon's row icon, one HUD panel above the ammo indicator.
    /// Shows the held non-weapon item's name instead while an item is held.
    /// </summary>
    public static void DrawEquippedWeaponName(Graphics g, int playerNumber, int viewportWidth, int viewportHeight, Game game)
    {
        if (game == null)
        {
            return;
        }

        int topBarH = GetTopBarHeight(viewportHeight);
        int midY = Math.Max(16, viewportHeight / 6);

        // Font and icon are sized from the viewport so the name keeps the same on-screen proportion at every resolution; measurement is redone every frame, so this tracks runtime resizes.
        float fontSize = Math.Max(8, viewportHeight * 0.022f);
        using var font = new Font("Segoe UI", fontSize, FontStyle.Bold, GraphicsUnit.Pixel);
        int iconSize = (int)fontSize + 4; // icon a little taller than the text
        int x = 10; // pinned to the viewport's left edge, matching the weapon panel's icon
        int y = midY + 2;

        // The held-item name replaces the weapon name only when HeldItemIndex is inside the list.
        // An out-of-range index falls through to the weapon branch below.
        if (game.IsHoldingItem)
        {
            List<ItemDefinition> heldList;
            try
            {
                // Copying to a list inside try means a failure while enumerating the inventory
                // skips the row for this frame.
                heldList = game.Inventory.NonWeaponItems.ToList();
            }
            catch
            {
                return;
            }

            if (game.HeldItemIndex >= 0 && game.HeldItemIndex < heldList.Count)
            {
                var it = heldList[game.HeldItemIndex];
                var itemFull = Path.Combine("Textures", "Items", it.Sprite);
                // The sprite is looked up under Items first, then Items/ITM. The fallback is not
                // checked, so if it is missing too GetItemSprite returns null and only the text is
                // drawn.
                if (!File.Exists(Textures.ResolveAssetPath(itemFull)))
                {
                    itemFull = Path.Combine("Textures", "Items", "ITM", it.Sprite);
                }

                // The name moves right only when an icon was actually drawn; otherwise the text
                // starts at x = 10.
                var iconBmp = GetItemSprite(itemFull);
                if (iconBmp != null)
                {
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    g.DrawImage(iconBmp, x, y, iconSize, iconSize);
                    x += iconSize + 4;
                }

                using var heldBrush = new SolidBrush(Color.FromArgb(230, 225, 245, 225));
                DrawHudTextWithShadow(g, it.Name ?? "Item", font, heldBrush, x, y + 1);
                return;
            }
        }

        var weapons = game.Inventory.Weapons;
        if (weapons.Count == 0)
        {
            return;
        }

        int equippedIndex = Math.Clamp(game.EquippedWeaponIndex, 0, weapons.Count - 1);
        var equipped = weapons[equippedIndex];
        string name = equipped.Name ?? "Unknown";

        {
            // Weapons look in Items/WPN first and the Items root second, the reverse of the
            // held-item order above.
            var itemFull = Path.Combine("Textures", "Items", "WPN", equipped.Sprite);
            if (!File.Exists(Textures.ResolveAssetPath(itemFull)))
            {
                itemFull = Path.Combine("Textures", "Items", equipped.Sprite);
            }

            var iconBmp = GetItemSprite(itemFull);
            if (iconBmp != null)
            {
                g.InterpolationMode = InterpolationMode.NearestNeighbor;
                g.DrawImage(iconBmp, x, y, iconSize, iconSize);
                x += iconSize + 4;
            }
        }

        using var textBrush = new SolidBrush(Color.FromArgb(230, 225, 245, 225));
        DrawHudTextWithShadow(g, name, font, textBrush, x, y + 1); // 1 px below the top edge so the name doesn't touch the frame
    }

    /// <summary>
    /// Draws a compass: dark background with faint blue horizontal scan lines, a bright N/S/E/W letter
    /// centered in the box, and a tick at the top edge marking the heading.
    /// </summary>
    public static void DrawCompass(Graphics g, double angleDegrees, int viewportWidth, int viewportHeight, int playerNumber = 1)
    {
        EnsureHudIconsLoaded();
        int topBarH = GetTopBarHeight(viewportHeight);
        int tabH = GetTabHeight(viewportHeight);
        const int border = FrameThickness;
        int cw = GetCompassWidth(viewportWidth);
        int compassH = tabH;
        int rw = GetTopHudRightInset(viewportWidth);
        // Compass inner left edge. At 800×600 outside high mode: 800 - 6 - 53 - 3 - 18 = 720.
        int cx = viewportWidth - 6 - cw - border - rw;
        int compassY = (topBarH - compassH) / 2;

        DrawStampFrame(g, cx, compassY, cw, compassH, border);

        var cropInner = new System.Drawing.Rectangle(cx, compassY, cw, compassH);
        var oldClip = g.Clip;
        // Clipping to the inner box keeps scan lines, letter and tick off the stamp frame that was
        // just drawn around it.
        g.SetClip(cropInner);

        // dark background
        using (var backgroundBrush = new SolidBrush(Color.FromArgb(220, 15, 18, 22)))
        {
            g.FillRectangle(backgroundBrush, cropInner);

            // blue scan lines
            using (var scan = new Pen(Color.FromArgb(20, 0, 200, 220), 1f))
            {
                // A line on every second row gives the scan-line look at 20 alpha.
                for (int yy = compassY; yy < compassY + compassH; yy += 2)
                {
                    g.DrawLine(scan, cx, yy, cx + cw, yy);
                }
            }

            // compass letter: centered, accent colour
            int idx = (int)Math.Floor(((((angleDegrees % 360) + 360) % 360) + 45) % 360 / 90);
            // Index order matches clockwise quarters starting at north.
            string letter = new[] { "N", "E", "S", "W" }[idx];

            float fontSize = Math.Max(9f, compassH * 0.68f);
            using var font = new Font("Segoe UI", fontSize, FontStyle.Bold, GraphicsUnit.Pixel);
            var size = g.MeasureString(letter, font);
            float lx = cx + (cw - size.Width) / 2f;
            float ly = compassY + (compassH - size.Height) / 2f;

            var accent = GetHudAccentColor(playerNumber);
            // Alpha is forced to 255 because the accent colours carry alpha 220, which would dim
            // the letter.
            using var accentBrush = new SolidBrush(Color.FromArgb(255, accent.R, accent.G, accent.B));
            DrawHudTextWithShadow(g, letter, font, accentBrush, lx, ly);

            // compass marker tick at the top edge
            using var tick = new Pen(GetHudAccentColor(playerNumber), 1f);
            int centerX = cx + cw / 2;
            g.DrawLine(tick, centerX, compassY, centerX, compassY + 3);
            // The caller's clip, saved above, is restored before leaving, so later widgets are not
            // confined to the compass box.
            g.Clip = oldClip;
        }
    }

    /// <summary>
    /// Second HUD row: a framed health monitor under the player portrait showing the player's current HP.
    /// </summary>
    public static void DrawBottomBarWidgets(Graphics g, int playerNumber, double angleDegrees, int viewportWidth, int viewportHeight, Game game)
    {
        int tabH = GetTabHeight(viewportHeight);
        // Uses the portrait's size (height/6, at least 16) so the monitor lines up under the
        // portrait.
        int iconSize = Math.Max(16, viewportHeight / 6); // same icon size as the weapon information icon
        const int border = FrameThickness;
        const int widgetX = 8; // far-left edge, matching the weapon information icon
        int innerH = tabH;
        int innerW = iconSize;
        // Starts 4 px below the portrait; at 600 px height that is y = 104, with a 100×50 inner
        // box.
        int widgetY = iconSize + 4; // directly under the weapon information icon

        DrawStampFrame(g, widgetX, widgetY, innerW, innerH, border);

        var species = HealthMonitorRenderer.ClassifySpecies(game?.PlayerSpecies ?? "human");
        int hp = GetPlayerHealth(playerNumber);
        int maxHp = GetPlayerMaxHealth(playerNumber);
        HealthMonitorRenderer.Draw(g, playerNumber, species, hp, maxHp, widgetX, widgetY, innerW, innerH);
    }

    /// <summary>
    /// Draws the player's portrait — the head crop of the first frame of their front-walk strip — in the
    /// upper-left corner. No-op when the avatar isn't available.
    /// </summary>
    public static void DrawPlayerPortrait(Graphics g, int playerNumber, int viewportHeight)
    {
        // A null portrait (no avatar folder, no frames, or a load error) skips drawing entirely.
        var portrait = GetPlayerPortrait(playerNumber);
        if (portrait == null)
        {
            return;
        }

        int iconSize = Math.Max(16, viewportHeight / 6);
        int widgetX = 8;
        int portraitY = 0; // punched out into the upper-left black corner, overlapping the frame

        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        // A half-pixel offset with nearest-neighbour scaling keeps the enlarged pixel blocks on
        // the destination grid, so the upscaled sprite does not smear.
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.DrawImage(portrait, widgetX, portraitY, iconSize, iconSize);
    }

    /// <summary>Right edge (x, viewport-relative) of the row-1 weapon info panel (hand icon + panel). Drives the category rotator's position; keep in sync with <see cref="DrawTopBarWeaponInfo"/>.</summary>
    public static int GetWeaponInfoRight(int viewportHeight)
    {
        // These numbers repeat DrawTopBarWeaponInfo's layout; if one changes, the other must
        // change with it or the rotator and equipment panel drift.
        int iconSize = Math.Max(16, viewportHeight / 6);
        int widgetX = 8;
        const int border = FrameThickness;
        int portraitRight = widgetX + iconSize + border;
        int th = GetTabHeight(viewportHeight);
        int panelW = GetWeaponPanelWidth(th);
        // At 600 px height: portraitRight = 8 + 100 + 3 = 111, tab height 50, panel 200, so the
        // result is 111 + 4 + 50 + 4 + 200 + 6 = 375, the weapon panel frame's outer right edge.
        return portraitRight + 4 + th + 4 + panelW + (border * 2);
    }

    /// <summary>Draws text with the HUD's standard black drop shadow so it stays legible against any background.</summary>
    private static void DrawHudTextWithShadow(Graphics g, string text, Font font, Brush textBrush, float x, float y)
    {
        // The shadow goes down 1 px and right 1 px at alpha 220 and is painted first so the real
        // text lands on top.
        using var shadow = new SolidBrush(Color.FromArgb(220, 0, 0, 0));
        g.DrawString(text, font, shadow, x + 1f, y + 1f);
        g.DrawString(text, font, textBrush, x, y);
    }

    // ==================== third ("HP") HUD element ====================

    /// <summary>
    /// Category rotator: the compass's stamp-frame style, showing the highlighted category label with
    /// its neighbours. Double-pressing The Action toggles the highlighted category's menu.
    /// </summary>
    public static void DrawCategoryRotator(Graphics g, int playerNumber, int viewportWidth, int viewportHeight)
    {
        int topBarH = GetTopBarHeight(viewportHeight);
        int tabH = GetTabHeight(viewportHeight);
        const int border = FrameThickness;
        // The rotator hangs off the weapon info panel, not the viewport width, so it moves
        // whenever that panel's size changes.
        int iconLeftEdge = GetWeaponInfoRight(viewportHeight); // row-1 info panel's right edge
        int rotatorIndex = GetRotatorIndex(playerNumber);
        int selected = GetSelectedTab(playerNumber);
        int w = GetRotatorWidth(tabH);
        int h = tabH;
        // At 600 px height the rotator's inner box starts at 375 + 4 = 379.
        int rotatorX = iconLeftEdge + 4;
        int rotatorY = (topBarH - h) / 2;

        DrawStampFrame(g, rotatorX, rotatorY, w, h, border);

        var cropInner = new System.Drawing.Rectangle(rotatorX, rotatorY, w, h);
        var oldClip = g.Clip;
        g.SetClip(cropInner);

        using (var backgroundBrush = new SolidBrush(Color.FromArgb(220, 15, 18, 22)))
        {
            g.FillRectangle(backgroundBrush, cropInner);
            using (var scan = new Pen(Color.FromArgb(20, 0, 200, 220), 1f))
            {
                for (int yy = rotatorY; yy < rotatorY + h; yy += 2)
                {
                    g.DrawLine(scan, rotatorX, yy, rotatorX + w, yy);
                }
            }

            float fontSize = Math.Max(9f, h * 0.62f);
            using var font = new Font("Segoe UI", fontSize, FontStyle.Bold, GraphicsUnit.Pixel);
            // The box is split into three equal segments: the centre label plus one neighbour on
            // each side.
            float segW = w / 3f;
            const float edgeGap = 3f; // keep the side labels fully inside the box (no left/right clipping)
            // Normalises the index even if it were negative, so TabLabels can never be indexed out
            // of range.
            int idx = ((rotatorIndex % TabLabels.Length) + TabLabels.Length) % TabLabels.Length;
            string centerLabel = TabLabels[idx];
            var centerSize = g.MeasureString(centerLabel, font);
            float lcx = rotatorX + w / 2f - centerSize.Width / 2f;
            float lcy = rotatorY + (h - centerSize.Height) / 2f;
            // The centre label turns green when it is the tab currently open; otherwise it uses
            // the HUD accent colour.
            using (var brush = new SolidBrush((selected == idx && IsTabOpen(playerNumber)) ? Color.FromArgb(255, 120, 255, 120) : GetHudAccentColor(playerNumber)))
            {
                DrawHudTextWithShadow(g, centerLabel, font, brush, lcx, lcy);
            }

            // side -1 draws the previous label and +1 the next, both wrapping. At index 0, CMD
            // shows on the left and AMO on the right.
            for (int side = -1; side <= 1; side += 2)
            {
                int sideIndex = ((rotatorIndex + side) % TabLabels.Length + TabLabels.Length) % TabLabels.Length;
                string label = TabLabels[sideIndex];
                // Each side label is centred one segment width away from the box centre.
                float cxLbl = rotatorX + w / 2.0f + side * segW;
                float maxLabelW = segW - (edgeGap * 2f); // middle of the segment, never touching its own edges
                var sz = g.MeasureString(label, font);
                // A side label must fit its segment minus 3 px at each end. With w = 117, segW =
                // 39, so a label wider than 33 px is left out.
                if (sz.Width > maxLabelW)
                {
                    continue; // skip side labels that don't fit the segment, instead of clipping them mid-letter
                }

                float lx = cxLbl - sz.Width / 2f;
                float ly = rotatorY + (h - sz.Height) / 2f;
                using var brush = new SolidBrush(Color.FromArgb(165, 150, 200, 215));
                DrawHudTextWithShadow(g, label, font, brush, lx, ly);
            }

            // Tick at the top edge, matching the compass widget's styling.
            using (var tick = new Pen(GetHudAccentColor(playerNumber), 1f))
            {
                int centerX = rotatorX + w / 2;
                g.DrawLine(tick, centerX, rotatorY, centerX, rotatorY + 3);
                // Restores the caller's clip saved before the background fill.
                g.Clip = oldClip;
            }
        }
    }

    /// <summary>
    /// Body icon plus a panel showing the first worn equipment item (or "EMPTY"), placed right of the category rotator.
    /// </summary>
    public static void DrawEquipmentPanel(Graphics g, int playerNumber, int viewportWidth, int viewportHeight, Game game)
    {
        EnsureHudIconsLoaded();
        int topBarH = GetTopBarHeight(viewportHeight);
        int tabH = GetTabHeight(viewportHeight);
        const int border = FrameThickness;
        int infoRight = GetWeaponInfoRight(viewportHeight);
        int rotatorW = GetRotatorWidth(tabH);
        // Rebuilds the rotator's outer right edge from the same helpers. At 600 px height: 375 + 4
        // + 117 + 6 = 502.
        int rotatorRight = infoRight + 4 + rotatorW + border * 2;
        int iconSize = tabH;
        // Low-mode width is 65% of three tab heights. At tab height 50: 97.5, which Math.Round
        // takes to the even 98; the floor is 60.
        int compactW = Math.Max(60, (int)Math.Round(tabH * 3.0 * EquipmentPanelWidthScale));
        // High mode reuses the weapon panel width (4 × tab height, 200 at tab height 50) so the
        // two panels match.
        int panelW = IsHighGraphicsHudMode() ? GetWeaponPanelWidth(tabH) : compactW;
        int panelH = tabH;
        // At 600 px height: body icon at x = 506 and panel at x = 506 + 50 + 4 = 560.
        int iconX = rotatorRight + 4;
        int iconY = (topBarH - iconSize) / 2;

        // Without the body icon neither frame nor icon is drawn, but panelX below still leaves the
        // slot empty.
        if (_bodyIcon != null)
        {
            DrawStampFrame(g, iconX, iconY, iconSize, iconSize, border);
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.DrawImage(_bodyIcon, iconX, iconY, iconSize, iconSize);
        }

        int panelX = iconX + iconSize + 4;
        int panelY = (topBarH - panelH) / 2;

        // Never run into the compass/health area on the right.
        int rightInset = GetTopHudRightInset(viewportWidth);
        int compassW = GetCompassWidth(viewportWidth);
        // The limit keeps the panel frame's outer right edge at least 4 px left of the compass
        // frame. At 800×600: 800 - 6 - 53 - 3 - 18 - 560 - 6 - 4 = 150, so the panel stays 98 px.
        // When the result is zero or negative, panelW keeps its full width.
        int available = viewportWidth - 6 - compassW - border - rightInset - panelX - border * 2 - 4;
        if (available > 0)
        {
            panelW = Math.Min(panelW, available);
        }

        DrawStampFrame(g, panelX, panelY, panelW, panelH, border);

        using (var bg = new SolidBrush(Color.FromArgb(220, 15, 18, 22)))
        {
            g.FillRectangle(bg, panelX, panelY, panelW, panelH);
            using (var scan = new Pen(Color.FromArgb(8, 0, 200, 220), 1f))
            {
                for (int yy = panelY; yy < panelY + panelH; yy += 2)
                {
                    g.DrawLine(scan, panelX, yy, panelX + panelW, yy);
                }

                // Without a game, the framed empty panel is still drawn, only its content is
                // skipped.
                if (game == null)
                {
                    return;
                }

                // Only items the inventory reports as equipped count, and only the first of them
                // is shown.
                var worn = game.Inventory.EquipmentItems.Where(e => game.Inventory.IsEquipped(e)).ToList();
                float fontSize = Math.Max(8f, panelH * 0.5f);
                using var font = new Font("Segoe UI", fontSize, FontStyle.Bold, GraphicsUnit.Pixel);
                var oldClip = g.Clip;
                // Clips to the panel so a long name or the sprite cannot paint over the frame; the
                // previous clip is restored after the branch.
                g.SetClip(new System.Drawing.Rectangle(panelX, panelY, panelW, panelH));

                if (worn.Count == 0)
                {
                    using var emptyBrush = new SolidBrush(Color.FromArgb(210, 170, 190, 170));
                    var size = g.MeasureString("EMPTY", font);
                    DrawHudTextWithShadow(g, "EMPTY", font, emptyBrush, panelX + (panelW - size.Width) / 2f, panelY + (panelH - size.Height) / 2f);
                }
                else
                {
                    var eq = worn[0];
                    // The sprite is inset 2 px on every side of the panel height.
                    int spriteSize = panelH - 4;
                    var itemFull = Path.Combine("Textures", "Items", eq.Sprite);
                    // Looks in the Items root first and Items/Equipment second.
                    if (!File.Exists(Textures.ResolveAssetPath(itemFull)))
                    {
                        itemFull = Path.Combine("Textures", "Items", "Equipment", eq.Sprite);
                    }

                    var sprite = GetItemSprite(itemFull);
                    int textX = panelX + 3;
                    if (sprite != null)
                    {
                        g.InterpolationMode = InterpolationMode.NearestNeighbor;
                        g.DrawImage(sprite, panelX + 2, panelY + 2, spriteSize, spriteSize);
                        textX = panelX + spriteSize + 5;
                    }

                    // The width left for text after the sprite, never below 24 px, becomes
                    // FitHudText's limit so long names end in "..." instead of being cut
                    // mid-letter.
                    int maxTextW = Math.Max(24, panelX + panelW - textX - 3);
                    string name = FitHudText(g, eq.Name, font, maxTextW);
                    using var nameBrush = new SolidBrush(Color.FromArgb(235, 215, 240, 215));
                    // Vertically centres one text line using the font's line height.
                    DrawHudTextWithShadow(g, name, font, nameBrush, textX, panelY + (panelH - font.GetHeight(g)) / 2f);
                }

                g.Clip = oldClip;
            }
        }
    }

    /// <summary>
    /// Hand icon plus a panel with the equipped weapon's name and its round counter (or damage for melee
    /// weapons). While a non-weapon item is held, the panel shows that item instead.
    /// </summary>
    public static void DrawTopBarWeaponInfo(Graphics g, int playerNumber, int viewportWidth, int viewportHeight, Game game)
    {
        EnsureHudIconsLoaded();
        int topBarH = GetTopBarHeight(viewportHeight);
        // Same size as the portrait drawn by DrawPlayerPortrait, so the hand icon starts just
        // right of it.
        int portraitSize = Math.Max(16, viewportHeight / 6);
        const int portraitBorder = FrameThickness;
        // At 600 px height: 8 + 100 + 3 = 111.
        int portraitRight = 8 + portraitSize + portraitBorder;
        int tabH = GetTabHeight(viewportHeight);
        const int border = FrameThickness;
        int iconSize = tabH;
        int panelW = GetWeaponPanelWidth(tabH);
        int panelH = tabH;
        // At 600 px height: hand icon at x = 115, panel at x = 169, matching GetWeaponInfoRight's
        // arithmetic.
        int iconX = portraitRight + 4;
        int iconY = (topBarH - iconSize) / 2;

        if (_handIcon != null)
        {
            DrawStampFrame(g, iconX, iconY, iconSize, iconSize, border);
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.DrawImage(_handIcon, iconX, iconY, iconSize, iconSize);
        }

        int panelX = iconX + iconSize + 4;
        int panelY = (topBarH - panelH) / 2;
        DrawStampFrame(g, panelX, panelY, panelW, panelH, border);

        using (var bg = new SolidBrush(Color.FromArgb(220, 15, 18, 22)))
        {
            g.FillRectangle(bg, panelX, panelY, panelW, panelH);
            using (var scan = new Pen(Color.FromArgb(8, 0, 200, 220), 1f))
            {
                for (int yy = panelY; yy < panelY + panelH; yy += 2)
                {
                    g.DrawLine(scan, panelX, yy, panelX + panelW, yy);
                }

                // Without a game the panel stays an empty frame with background.
                if (game == null)
                {
                    return;
                }

                if (game.IsHoldingItem)
                {
                    List<ItemDefinition> heldList;
                    try
                    {
                        heldList = game.Inventory.NonWeaponItems.ToList();
                    }
                    catch
                    {
                        return;
                    }

                    // With an empty list the code falls through and shows the equipped weapon
                    // instead.
                    if (heldList.Count != 0)
                    {
                        // Here the held index is clamped, so any index shows some item.
                        // DrawEquippedWeaponName instead range-checks it and falls back to the
                        // weapon.
                        int heldIndex = Math.Clamp(game.HeldItemIndex, 0, heldList.Count - 1);
                        var held = heldList[heldIndex];
                        float heldFontSize = Math.Max(8f, panelH * 0.42f);
                        using var heldFont = new Font("Segoe UI", heldFontSize, FontStyle.Bold, GraphicsUnit.Pixel);
                        const int pad = 3;
                        int heldTextX = panelX + pad;
                        var heldPath = Path.Combine("Textures", "Items", held.Sprite);
                        if (!File.Exists(Textures.ResolveAssetPath(heldPath)))
                        {
                            // Items root first, then Items/Healing.
                            heldPath = Path.Combine("Textures", "Items", "Healing", held.Sprite);
                        }

                        var heldSprite = GetItemSprite(heldPath);
                        int heldSpriteSize = panelH - 4;
                        if (heldSprite != null)
                        {
                            g.InterpolationMode = InterpolationMode.NearestNeighbor;
                            g.DrawImage(heldSprite, heldTextX, panelY + 2, heldSpriteSize, heldSpriteSize);
                            heldTextX += heldSpriteSize + 3;
                        }

                        var heldClip = g.Clip;
                        // The clip is set after the sprite, so it confines only the name; the
                        // sprite already fits at panelH - 4.
                        g.SetClip(new System.Drawing.Rectangle(panelX, panelY, panelW, panelH));
                        int maxHeldW = Math.Max(24, panelX + panelW - heldTextX - 3);
                        string heldName = FitHudText(g, held.Name ?? "Item", heldFont, maxHeldW);
                        using var heldBrush = new SolidBrush(Color.FromArgb(235, 225, 245, 200));
                        DrawHudTextWithShadow(g, heldName, heldFont, heldBrush, heldTextX, panelY + (panelH - heldFont.GetHeight(g)) / 2f);
                        g.Clip = heldClip;
                        return;
                    }
                }

                var weapons = game.Inventory.Weapons;
                if (weapons.Count == 0)
                {
                    // With no weapons, a centred EMPTY fills the panel.
                    float emptyFontSize = Math.Max(8f, panelH * 0.44f);
                    using var emptyFont = new Font("Segoe UI", emptyFontSize, FontStyle.Bold, GraphicsUnit.Pixel);
                    using var emptyBrush = new SolidBrush(Color.FromArgb(210, 160, 185, 160));
                    var emptySize = g.MeasureString("EMPTY", emptyFont);
                    DrawHudTextWithShadow(g, "EMPTY", emptyFont, emptyBrush, panelX + (panelW - emptySize.Width) / 2f, panelY + (panelH - emptySize.Height) / 2f);
                    return;
                }

                int equippedIndex = Math.Clamp(game.EquippedWeaponIndex, 0, weapons.Count - 1);
                var weapon = weapons[equippedIndex];
                float fontSize = Math.Max(8f, panelH * 0.42f);
                using var font = new Font("Segoe UI", fontSize, FontStyle.Bold, GraphicsUnit.Pixel);
                float lineH = font.GetHeight(g);
                const int padding = 3;
                int textX = panelX + padding;
                // Name and counter each take half the panel, centred inside that half. With panelH
                // 50 and lineH 20: nameY = panelY + 2 and ammoY = panelY + 25 + 2.
                int nameY = panelY + (int)((panelH / 2f - lineH) / 2f);
                int ammoY = panelY + panelH / 2 + (int)((panelH / 2f - lineH) / 2f);

                var weaponPath = Path.Combine("Textures", "Items", "WPN", weapon.Sprite);
                // TextureExists also runs ResolveTexturePath, the same resolution GetItemSprite
                // uses for its lookup.
                if (!TextureExists(weaponPath))
                {
                    weaponPath = Path.Combine("Textures", "Items", weapon.Sprite);
                }

                var weaponSprite = GetItemSprite(weaponPath);
                // The sprite spans both text lines, capped at the panel height less 4 px.
                int spriteSize = Math.Min(panelH - 4, (int)(lineH * 2f));
                int spriteX = textX;
                if (weaponSprite != null)
                {
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    g.DrawImage(weaponSprite, spriteX, panelY + (panelH - spriteSize) / 2, spriteSize, spriteSize);
                    textX += spriteSize + 3;
                }

                var oldClip = g.Clip;
                g.SetClip(new System.Drawing.Rectangle(panelX, panelY, panelW, panelH));
                int maxTextW = Math.Max(24, panelX + panelW - textX - 3);
                string name = FitHudText(g, weapon.Name ?? "Unknown", font, maxTextW);
                using var nameBrush = new SolidBrush(Color.FromArgb(240, 230, 245, 235));
                DrawHudTextWithShadow(g, name, font, nameBrush, textX, nameY);

                // Ranged weapons get the round counter; weapons without ammo or magazine show
                // damage in the same row.
                if (weapon.AmmoType != AmmoType.None && weapon.MagazineSize > 0)
                {
                    int rounds = game.Inventory.GetCurrentRounds(equippedIndex);
                    int reserve = game.Inventory.GetAmmoReserve(weapon.AmmoType);
                    string ammoText = $"{rounds}/{weapon.MagazineSize} +{reserve}";
                    // Same red/amber/blue thresholds as DrawAmmoIndicator, so both counters change
                    // colour together.
                    Color ammoColor = rounds == 0
                        ? Color.FromArgb(240, 255, 60, 60)
                        : (rounds <= weapon.MagazineSize / 4 ? Color.FromArgb(240, 255, 200, 60) : Color.FromArgb(200, 180, 220, 255));
                    using var ammoBrush = new SolidBrush(ammoColor);
                    DrawHudTextWithShadow(g, ammoText, font, ammoBrush, textX, ammoY);
                }
                else
                {
                    using var dmgBrush = new SolidBrush(Color.FromArgb(220, 180, 205, 180));
                    DrawHudTextWithShadow(g, $"DMG:{weapon.Damage}", font, dmgBrush, textX, ammoY);
                }

                g.Clip = oldClip;
            }
        }
    }

    /// <summary>
    /// Draws a tab: vertical gradient, rust-coloured specks, two faint scratches, bevel lines, an
    /// outline and two rivets. The selected state is lighter and adds a green line along the top.
    /// </summary>
    private static void DrawMetallicTab(Graphics g, int x, int y, int w, int h, bool selected, int tabIndex)
    {
        var rect = new System.Drawing.Rectangle(x, y, w, h);
        Color top = selected ? Color.FromArgb(140, 135, 120) : Color.FromArgb(95, 90, 80);
        Color bottom = selected ? Color.FromArgb(100, 95, 82) : Color.FromArgb(60, 55, 45);

        // Skipped for empty rectangles, which LinearGradientBrush does not accept.
        if (w > 0 && h > 0)
        {
            using var fill = new LinearGradientBrush(rect, top, bottom, LinearGradientMode.Vertical);
            g.FillRectangle(fill, rect);
        }

        // Seeding from the tab index gives each tab the same speck pattern every frame, so the
        // texture does not shimmer on redraw.
        var rnd = new Random(tabIndex * 71 + 13);
        // One speck per six pixels: a 60×20 tab gets 200.
        int noise = (w * h) / 6;
        for (int i = 0; i < noise; i++)
        {
            int nx = x + rnd.Next(w), ny = y + rnd.Next(h);
            int alpha = rnd.Next(25, 75);
            int red = rnd.Next(100, 155);
            int green = rnd.Next(35, 65);
            using var noiseBrush = new SolidBrush(Color.FromArgb(alpha, red, green, 12));
            g.FillRectangle(noiseBrush, nx, ny, 1, 1);
        }

        using (var scratch = new Pen(Color.FromArgb(20, 200, 200, 190), 1f))
        {
            int scratches = 2;
            for (int s = 0; s < scratches; s++)
            {
                int sx = x + rnd.Next(w), sy = y + rnd.Next(h);
                g.DrawLine(scratch, sx, sy, sx + rnd.Next(-6, 7), sy + rnd.Next(-1, 2));
            }
        }

        using (var hi = new Pen(Color.FromArgb(selected ? 80 : 45, 190, 185, 170), 1f))
        using (var lo = new Pen(Color.FromArgb(selected ? 100 : 60, 0, 0, 0), 1f))
        {
            g.DrawLine(hi, x, y, x + w - 1, y);
            g.DrawLine(hi, x, y, x, y + h - 1);
            g.DrawLine(lo, x + w - 1, y, x + w - 1, y + h - 1);
            g.DrawLine(lo, x, y + h - 1, x + w - 1, y + h - 1);

            if (selected)
            {
                using var selectedPen = new Pen(Color.FromArgb(180, 120, 200, 120), 2f);
                g.DrawLine(selectedPen, x + 2, y + 1, x + w - 3, y + 1);
            }
        }

        using var outline = new Pen(Color.FromArgb(160, 30, 28, 25), 1f);
        g.DrawRectangle(outline, x, y, w - 1, h - 1);
        // The two rivets sit at mid-height, 2 px inside the left edge and 5 px inside the right
        // edge.
        int rivetY = y + (h / 2) - 1;
        DrawMiniRivet(g, x + 2, rivetY, 3);
        DrawMiniRivet(g, x + w - 5, rivetY, 3);
    }

    /// <summary>
    /// A 3 px rivet: shadow ellipse, then a body one pixel lower and one pixel smaller.
    /// </summary>
    private static void DrawMiniRivet(Graphics g, int x, int y, int size)
    {
        using var shadow = new SolidBrush(Color.FromArgb(160, 75, 70, 60));
        using var body = new SolidBrush(Color.FromArgb(160, 120, 115, 100));
        g.FillEllipse(shadow, x, y, size, size);
        g.FillEllipse(body, x, y + 1, size - 1, size - 1);
    }

    /// <summary>
    /// Takes the inner box and builds the frame outside it, so callers pass the rectangle they will
    /// fill with content.
    /// </summary>
    private static void DrawStampFrame(Graphics g, int innerX, int innerY, int innerW, int innerH, int border)
    {
        // For the compass at 800×600 the inner box (720, 5, 53, 50) with border 3 becomes the
        // outer box (717, 2, 59, 56).
        var outer = new System.Drawing.Rectangle(innerX - border, innerY - border, innerW + border * 2, innerH + border * 2);
        DrawMetallicStrip(g, outer, LinearGradientMode.Vertical);
        using var hi = new Pen(Color.FromArgb(70, 190, 185, 170), 1f);
        g.DrawLine(hi, outer.X, outer.Y, outer.Right, outer.Y);
        g.DrawLine(hi, outer.X, outer.Y, outer.X, outer.Bottom);
        using var lo = new Pen(Color.FromArgb(100, 0, 0, 0), 1f);
        g.DrawLine(lo, outer.Right, outer.Y, outer.Right, outer.Bottom);
        g.DrawLine(lo, outer.X, outer.Bottom, outer.Right, outer.Bottom);
        using var outline = new Pen(Color.FromArgb(180, 30, 28, 25), 1f);
        g.DrawRectangle(outline, outer);

        // mini rivets at the four corners
        DrawMiniRivet(g, outer.X + 1, outer.Y + 1, 3);
        DrawMiniRivet(g, outer.Right - 4, outer.Y + 1, 3);
        DrawMiniRivet(g, outer.X + 1, outer.Bottom - 4, 3);
        DrawMiniRivet(g, outer.Right - 4, outer.Bottom - 4, 3);
    }

    /// <summary>
    /// Resolves the name of the first installed futuristic font for the HUD, falling back to Segoe UI.
    /// GDI silently substitutes a missing family, so the created font's name is compared with the request.
    /// </summary>
    private static string ResolveFuturisticFont()
    {
        // After the first call the answer is reused without creating any more fonts.
        if (_cachedFuturisticFont != null) return _cachedFuturisticFont;
        // The first installed name wins. Segoe UI is listed first, so later candidates are tried
        // only when it is absent.
        string[] candidates = ["Segoe UI", "Bahnschrift", "Agency FB", "Eurostile", "OCR A Extended"];
        foreach (string name in candidates)
        {
            // GDI+ swaps in another family when the requested one is not installed, so comparing
            // the created font's Name detects a real match.
            using var f = new Font(name, 8f, FontStyle.Regular);
            if (f.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                _cachedFuturisticFont = name;
                return name;
            }
        }
        // With no match the fallback is cached too, so the search runs once.
        _cachedFuturisticFont = "Segoe UI";
        return "Segoe UI";
    }

    // ==================== player-bar avatar ====================

    /// <summary>
    /// Returns a cached head crop of the first front-walk frame of the player's avatar,
    /// or null when the avatar isn't available.
    /// </summary>
    private static Bitmap? GetPlayerPortrait(int playerNumber)
    {
        // Only successful crops are cached. A missing avatar or a load error is retried on the
        // next call.
        if (_playerPortraitCache.TryGetValue(playerNumber, out var cached))
        {
            return cached;
        }

        var avatarFolder = PlayerAvatarManager.GetPlayerAvatarFolder(playerNumber);
        if (avatarFolder == null) return null;

        string framesDir = Path.Combine(avatarFolder, "walk_forward_");
        if (!Directory.Exists(framesDir)) return null;
        var pngs = Directory.GetFiles(framesDir, "*.png");
        if (pngs.Length == 0) return null;

        // Sorting the names picks the same first frame however the directory lists its files.
        Array.Sort(pngs);

        try
        {
            using var full = new Bitmap(pngs[0]);
            // cropped square from the face area
            int cropH = Math.Max(1, (int)(full.Height * HeadCropRatio));
            int cropW = full.Width;
            int cropX = 0;
            if (cropW > cropH)
            {
                cropX = (cropW - cropH) / 2; // center on the body
                cropW = cropH;
            }
            var rect = new System.Drawing.Rectangle(cropX, 0, cropW, cropH);
            // The clone keeps the source pixel format and survives after the full frame is
            // disposed at the end of the using block.
            var head = full.Clone(rect, full.PixelFormat);

            // The crop's top-left pixel is taken as the background colour and made transparent.
            var transparent = head.GetPixel(0, 0);
            head.MakeTransparent(transparent);
            // Also clears the two magenta keys DrawViewportFrame removes, before the fringe pass
            // catches blended edge pixels.
            head.MakeTransparent(Color.FromArgb(255, 0, 255));
            head.MakeTransparent(Color.FromArgb(152, 0, 136));
            RemoveMagentaPixels(head);

            // Kept for the rest of the process; nothing here removes entries.
            _playerPortraitCache[playerNumber] = head;
            return head;
        }
        catch (Exception ex)
        {
            // The error is written to the console and null returned; nothing is cached, so the
            // next frame tries again.
            Console.WriteLine($"Error loading portrait for Player{playerNumber}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Clears near-magenta and dark-purple edge pixels in place by setting all four channels to
    /// zero.
    /// </summary>
    internal static unsafe void RemoveMagentaPixels(Bitmap bmp)
    {
        var rect = new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height);
        // Locking as Format32bppArgb gives four bytes per pixel in B, G, R, A memory order;
        // UnlockBits writes the changes back into the bitmap.
        var bmpData = bmp.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);

        try
        {
            var ptr = (byte*)bmpData.Scan0;
            int stride = bmpData.Stride;
            int height = bmpData.Height;
            int width = bmpData.Width;

            for (int y = 0; y < height; y++)
            {
                // Each row starts from Scan0 plus y × stride, because stride can be larger than
                // width × 4.
                byte* row = ptr + (y * stride);
                for (int x = 0; x < width; x++)
                {
                    byte b = row[0];
                    byte gr = row[1];
                    byte r = row[2];

                    // Pixels that are already fully transparent are not tested.
                    if (row[3] > 0)
                    {
                        // Magenta test: strong red and blue, little green, and red plus blue over
                        // four times green. R 200, G 20, B 180 passes: 200 ≥ 60, 20 ≤ 50, 180 ≥
                        // 60, and 380 > 80.
                        bool isMagentaFringe = r >= 60 && gr <= 50 && b >= 60 && r + b > gr * 4;
                        // Dark-purple test: red and blue both below 60 and non-zero, green at most
                        // 1, and red and blue within half of the larger. R 40, G 0, B 30 passes
                        // because |40 - 30| = 10 ≤ 20.
                        bool isDarkPurpleFringe = Math.Max(r, b) < 60 && r > 0 && b > 0 && gr <= 1 &&
                            Math.Abs(r - b) <= Math.Max(r, b) / 2;
                        if (isMagentaFringe || isDarkPurpleFringe)
                        {
                            row[0] = 0; // B
                            row[1] = 0; // G
                            row[2] = 0; // R
                            row[3] = 0; // A
                        }
                    }
                    // Steps to the next pixel's four bytes.
                    row += 4;
                }
            }
        }
        finally
        {
            // Unlocking in finally releases the bitmap even if the loop throws.
            bmp.UnlockBits(bmpData);
        }
    }

    /// <summary>
    /// The bar is the tab height plus 10 px: 6 above-and-below padding plus 4. At 600 px height: 50
    /// + 10 = 60.
    /// </summary>
    public static int GetTopBarHeight(int viewportHeight) => GetTabHeight(viewportHeight) + 6 + 4;

    /// <summary>
    /// Tab height is 1/12 of the viewport height, at least 12. At 600: 50. At 100: 8 is raised to
    /// 12.
    /// </summary>
    private static int GetTabHeight(int viewportHeight) => Math.Max(TopHudRightInsetExtra, viewportHeight / TopHudRightInsetExtra);

    /// <summary>
    /// Renders the viewport frame: the top bar (Top_box.png, or a metallic strip when it is missing),
    /// metallic side and bottom strips, rivets, bevel lines and, in multiplayer, a per-player accent rim.
    /// </summary>
    public static void DrawViewportFrame(Graphics g, int width, int height, int playerNumber = 1)
    {
        const int border = FrameThickness; // metallic strip thickness
        int topBarH = GetTopBarHeight(height);

        // top bar background: Top_box.png when available, otherwise a metallic strip.
        var topRect = new System.Drawing.Rectangle(0, 0, width, topBarH);
        // The flag is set before the load, so a missing image is looked for only once.
        if (!_topBoxLoadAttempted)
        {
            _topBoxLoadAttempted = true;
            string topBoxPath = Textures.ResolveAssetPath(Textures.ResolveTexturePath(Path.Combine("Textures", "Misc", "Top_box.png")));
            if (File.Exists(topBoxPath))
            {
                _topBoxImage = new Bitmap(topBoxPath);
                // Clean the baked side magenta and the old 255,0,255 key (keeps all-magenta HUDs transparent).
                _topBoxImage.MakeTransparent(Color.FromArgb(152, 0, 136));
                _topBoxImage.MakeTransparent(Color.FromArgb(255, 0, 255));
                RemoveMagentaPixels(_topBoxImage);
            }
        }

        // Whether the image exists also decides the top rivets, top bevel and outline shape below.
        bool hasTopBox = _topBoxImage != null;
        if (hasTopBox)
        {
            // Stretched over the full top-bar rectangle, whatever the image's own size.
            g.DrawImage(_topBoxImage!, topRect); // resizes (or draws at source size) to the frame area
        }
        else
        {
            DrawMetallicStrip(g, topRect, LinearGradientMode.Vertical);
        }

        // 3 px strips: bottom, left, right. The side strips start below the top bar.
        var bottom = new Rectangle(0, height - border, width, border);
        // The side strips run from the bottom of the top bar to the viewport bottom and overlap
        // the bottom strip at the corners.
        var left = new Rectangle(0, topBarH, border, height - topBarH);
        var right = new Rectangle(width - border, topBarH, border, height - topBarH);

        DrawMetallicStrip(g, bottom, LinearGradientMode.Vertical);
        DrawMetallicStrip(g, left, LinearGradientMode.Horizontal);
        DrawMetallicStrip(g, right, LinearGradientMode.Horizontal);

        // cap = 5. The top rivets use 7 and the bottom rivets 5.
        const int cap = border + 2;

        // the top rivets belong to the metallic top strip only
        if (!hasTopBox)
        {
            // Top rivets decorate only the metallic fallback strip, so they are not painted over
            // Top_box.png.
            DrawRivet(g, 2, 2, cap + 2);
            DrawRivet(g, width - cap - 4, 2, cap + 2);
        }

        DrawRivet(g, 1, height - cap - 1, cap);
        DrawRivet(g, width - cap - 1, height - cap - 1, cap);

        // hardware bevel lines around the window content area
        using (var bevelHi = new Pen(Color.FromArgb(60, 180, 180, 170), 1f))
        using (var bevelLo = new Pen(Color.FromArgb(100, 0, 0, 0), 1f))
        {
            if (!hasTopBox)
            {
                // The horizontal bevel under the top bar is drawn only for the metallic strip;
                // with the image, the image's own bottom edge stands.
                g.DrawLine(bevelHi, 0, topBarH - 2, width, topBarH - 2);
                g.DrawLine(bevelLo, 0, topBarH - 1, width, topBarH - 1);
            }

            // Inner bevels: light on the left, dark along the bottom and right, tracing the
            // content area's edge.
            g.DrawLine(bevelHi, border, topBarH, border, height - border);
            g.DrawLine(bevelLo, border, height - border, width - border, height - border);
            g.DrawLine(bevelLo, width - border, topBarH, width - border, height - border);

            // outer rim
            using var outlineDark = new Pen(Color.FromArgb(200, 30, 28, 25), 1f);
            // With the image, the dark outline skips the top edge so the image is not overlaid;
            // without it, a full rectangle is drawn.
            if (hasTopBox)
            {
                g.DrawLine(outlineDark, 0, topBarH, 0, height - 1);
                g.DrawLine(outlineDark, width - 1, topBarH, width - 1, height - 1);
                g.DrawLine(outlineDark, 0, height - 1, width - 1, height - 1);
            }
            else
            {
                g.DrawRectangle(outlineDark, 0, 0, width - 1, height - 1);
            }

            // Only in multiplayer: a 2 px accent rim, inset 1 px, marks whose viewport this is.
            if (LocalPlayerCount > 1)
            {
                using var accentRim = new Pen(GetPlayerAccentColor(playerNumber), 2f);
                g.DrawRectangle(accentRim, 1, 1, width - 3, height - 3);
            }
        }
    }

    /// <summary>
    /// Paints a metallic strip gradient across a strip rectangle.
    /// </summary>
    private static void DrawMetallicStrip(Graphics g, Rectangle rect, LinearGradientMode mode)
    {
        // Zero or negative sizes are skipped before any brush is created.
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            return;
        }

        using var brush = new LinearGradientBrush(
            new Rectangle(rect.X, rect.Y, Math.Max(rect.Width, 1), Math.Max(rect.Height, 1)),
            Color.FromArgb(110, 105, 95),
            Color.FromArgb(70, 65, 55),
            mode);
        g.FillRectangle(brush, rect);

        // scratches / noise for a worn metal look
        var rnd = new Random(rect.X * 31 + rect.Y * 17);
        // The division is integer before widening to double. A 3×600 side strip gets 1800 / 8 =
        // 225 specks.
        double noise = rect.Width * rect.Height / 8;
        for (int i = 0; i < noise; i++)
        {
            int nx = rect.X + rnd.Next(rect.Width);
            int ny = rect.Y + rnd.Next(rect.Height);
            int alpha = rnd.Next(30, 90);
            int red = rnd.Next(100, 160);
            int green = rnd.Next(40, 70);
            using var noiseBrush = new SolidBrush(Color.FromArgb(alpha, red, green, 15));
            g.FillRectangle(noiseBrush, nx, ny, 1, 1);
        }

        using var scratch = new Pen(Color.FromArgb(25, 200, 200, 190), 1f);
        // Three short scratches per strip, each up to 8 px across and 2 px down.
        for (int s = 0; s < 3; s++)
        {
            int sx = rect.X + rnd.Next(rect.Width);
            int sy = rect.Y + rnd.Next(rect.Height);
            int tx = sx + rnd.Next(-8, 9);
            int ty = sy + rnd.Next(-2, 3);
            g.DrawLine(scratch, sx, sy, tx, ty);
        }
    }

    /// <summary>
    /// Paints a single metallic rivet.
    /// </summary>
    private static void DrawRivet(Graphics g, int x, int y, int size)
    {
        // Three layers: a dark shadow disc, a body inset by 1 px, and a small highlight in the
        // upper left.
        using var shadow = new SolidBrush(Color.FromArgb(200, 85, 80, 70));
        using var body = new SolidBrush(Color.FromArgb(200, 130, 125, 110));
        using var sheen = new SolidBrush(Color.FromArgb(100, 190, 185, 170));
        g.FillEllipse(shadow, x, y, size, size);
        g.FillEllipse(body, x + 1, y + 1, size - 2, size - 2);
        g.FillEllipse(sheen, x + 2, y + 1, size / 2, size / 2);
    }

    // ==================== item box prompt ====================

    /// <summary>
    /// Paints a prompt when the player stands on an item box that still has pickups: the current
    /// item's sprite and name, the browse position when there are several, and a
    /// "cannot carry" notice after a blocked pickup.
    /// </summary>
    public static void DrawItemBoxPrompt(Graphics g, int playerNumber, int viewportWidth, int viewportHeight, Game game)
    {
        if (game == null)
        {
            return;
        }

        // The player's tile is the world position divided by block size, truncated toward zero.
        int tileX = (int)(game.PlayerPos.X / game.BlockSize);
        int tileY = (int)(game.PlayerPos.Y / game.BlockSize);
        // Item boxes are static on Game and keyed by floor and tile, so each viewport checks
        // against its own player's floor and position.
        if (!Game.ItemBoxes.HasBox(game.CurrentFloor, tileX, tileY))
        {
            return;
        }

        var boxItems = Game.ItemBoxes.GetItems(game.CurrentFloor, tileX, tileY);
        if (boxItems == null || boxItems.Count == 0)
        {
            return;
        }

        // The browse index is clamped, so a stale index after items were taken still shows a valid
        // entry.
        int browseIndex = Math.Clamp(game.ItemBoxBrowseIndex, 0, boxItems.Count - 1);
        var item = boxItems[browseIndex];

        // Sprite search order is Items/WPN, Items/Ammo, Items/Access, the Items root, then
        // Textures. The last candidate is not checked and is handed to GetItemSprite as is.
        string spritePath = Path.Combine("Textures", "Items", "WPN", item.Sprite);
        if (!TextureExists(spritePath))
        {
            spritePath = Path.Combine("Textures", "Items", "Ammo", item.Sprite);
        }

        if (!TextureExists(spritePath))
        {
            spritePath = Path.Combine("Textures", "Items", "Access", item.Sprite);
        }

        if (!TextureExists(spritePath))
        {
            spritePath = Path.Combine("Textures", "Items", item.Sprite);
        }

        if (!TextureExists(spritePath))
        {
            spritePath = Path.Combine("Textures", item.Sprite);
        }

        var sprite = GetItemSprite(spritePath);
        if (sprite == null)
        {
            // Without a sprite the whole prompt is skipped, including the browse counter and the
            // cannot-carry notice.
            return;
        }

        // At 600 px height the icon is 120 px; it is never smaller than 32 px.
        int iconSize = Math.Max(32, viewportHeight / 5);
        int margin = 12;
        int boxX = viewportWidth - iconSize - margin;
        // There are 20 px under the icon for the name, or 36 px when a browse counter line follows
        // it.
        int boxH = iconSize + (boxItems.Count > 1 ? 36 : 20);
        int boxY;
        if (PlatformInfo.IsTouchDevice)
        {
            // keep clear of the touch controls at the bottom
            int topBarH = GetTopBarHeight(viewportHeight);
            int touchOffset = Math.Max(18, viewportHeight / 10);
            // Touch layout puts the box near the top. At 600 px height: 60 / 2 + 60 + 12 = 102.
            boxY = topBarH / 2 + touchOffset + margin;
        }
        else
        {
            // On desktop the box sits at the bottom right, lowered 4 px from the plain margin.
            boxY = viewportHeight - boxH - margin + 4;
        }

        using var bg = new SolidBrush(Color.FromArgb(140, 0, 0, 0));
        g.FillRectangle(bg, boxX - 4, boxY - 4, iconSize + 8, boxH);
        using var edge = new Pen(Color.FromArgb(180, 80, 200, 80), 1f);
        g.DrawRectangle(edge, boxX - 4, boxY - 4, iconSize + 8, boxH);

        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        g.DrawImage(sprite, boxX, boxY, iconSize, iconSize);

        using var nameFont = new Font("Segoe UI", Math.Max(7f, iconSize * 0.15f), FontStyle.Bold, GraphicsUnit.Pixel);
        using var nameBrush = new SolidBrush(Color.FromArgb(220, 200, 255, 200));
        var nameSize = g.MeasureString(item.Name, nameFont);
        g.DrawString(item.Name, nameFont, nameBrush, boxX + (iconSize - nameSize.Width) / 2f, boxY + iconSize + 2);

        if (boxItems.Count > 1)
        {
            using var countFont = new Font("Segoe UI", Math.Max(8f, iconSize * 0.14f), FontStyle.Bold, GraphicsUnit.Pixel);
            using var countBrush = new SolidBrush(Color.FromArgb(210, 210, 255, 210));
            // The counter is 1-based: the second of three items reads "◄ 2/3 ►".
            string countText = $"◄ {browseIndex + 1}/{boxItems.Count} ►";
            var countSize = g.MeasureString(countText, countFont);
            DrawHudTextWithShadow(g, countText, countFont, countBrush, boxX + (iconSize - countSize.Width) / 2f, boxY + iconSize + 16);
        }

        // The notice shows while the current tick is before the game's deadline, so it disappears
        // by itself.
        if (Environment.TickCount64 < game.CannotCarryMessageUntil)
        {
            string message = "Cannot carry anymore items";
            using var msgFont = new Font("Segoe UI", Math.Max(9f, iconSize * 0.18f), FontStyle.Bold, GraphicsUnit.Pixel);
            using var msgBrush = new SolidBrush(Color.FromArgb(230, 255, 80, 80));
            var msgSize = g.MeasureString(message, msgFont);
            float msgX = viewportWidth - msgSize.Width - margin;
            // Right-aligned and placed 8 px above the box top.
            float msgY = boxY - msgSize.Height - 8f;
            g.DrawString(message, msgFont, msgBrush, msgX, msgY);
        }
    }

    /// <summary>
    /// Access-card prompt: a plain text box when no card sprite is given, otherwise the card sprite with
    /// the message below it (green when the card was used, red otherwise).
    /// </summary>
    public static void DrawAccessCardPrompt(Graphics g, int viewportWidth, int viewportHeight, Game game)
    {
        if (game == null)
        {
            return;
        }

        string message = game.AccessCardPromptMessage;
        string sprite = game.AccessCardPromptSprite;
        // A null message hides the prompt; the sprite decides which of the two layouts is used.
        if (message == null)
        {
            return;
        }

        int margin = 12;

        // No sprite name: a plain message box with a red edge, at bottom right (or near the top on
        // touch).
        if (string.IsNullOrEmpty(sprite))
        {
            using var textFont = new Font("Segoe UI", Math.Max(10f, viewportHeight * 0.03f), FontStyle.Bold, GraphicsUnit.Pixel);
            var textSize = g.MeasureString(message, textFont);
            float textX = viewportWidth - textSize.Width - margin;
            float textY;
            if (PlatformInfo.IsTouchDevice)
            {
                int topBarH = GetTopBarHeight(viewportHeight);
                int touchOffset = Math.Max(18, viewportHeight / 10);
                textY = topBarH / 2 + touchOffset + margin;
            }
            else
            {
                textY = viewportHeight - textSize.Height - margin;
            }

            using var textBg = new SolidBrush(Color.FromArgb(180, 0, 0, 0));
            g.FillRectangle(textBg, textX - 6f, textY - 4f, textSize.Width + 12f, textSize.Height + 8f);
            using var textEdge = new Pen(Color.FromArgb(180, 200, 80, 80), 1f);
            g.DrawRectangle(textEdge, textX - 6f, textY - 4f, textSize.Width + 12f, textSize.Height + 8f);
            using var textBrush = new SolidBrush(Color.FromArgb(220, 255, 180, 180));
            g.DrawString(message, textFont, textBrush, textX, textY);
            return;
        }

        string cardPath = Path.Combine("Textures", "Items", "Access", sprite);
        // If the card texture is missing, nothing is drawn, not even the message.
        if (!TextureExists(cardPath))
        {
            return;
        }

        var card = GetItemSprite(cardPath);
        if (card == null)
        {
            return;
        }

        int iconSize = Math.Max(32, viewportHeight / 5);
        int iconX = viewportWidth - iconSize - margin;
        int iconY;
        if (PlatformInfo.IsTouchDevice)
        {
            int topBarH = GetTopBarHeight(viewportHeight);
            int touchOffset = Math.Max(18, viewportHeight / 10);
            iconY = topBarH / 2 + touchOffset + margin;
        }
        else
        {
            // The icon is lifted 24 px extra so the message line fits inside the 32 px strip below
            // it.
            iconY = viewportHeight - iconSize - margin - 24;
        }

        using var bg = new SolidBrush(Color.FromArgb(180, 0, 0, 0));
        g.FillRectangle(bg, iconX - 4, iconY - 4, iconSize + 8, iconSize + 32);
        // A message containing "used", in any case, turns the edge and text green; otherwise both
        // are red.
        bool used = message.Contains("used", StringComparison.OrdinalIgnoreCase);
        using var edge = new Pen(used ? Color.FromArgb(180, 80, 200, 80) : Color.FromArgb(180, 200, 80, 80), 1f);
        g.DrawRectangle(edge, iconX - 4, iconY - 4, iconSize + 8, iconSize + 32);

        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        g.DrawImage(card, iconX, iconY, iconSize, iconSize);

        using var font = new Font("Segoe UI", Math.Max(7f, iconSize * 0.14f), FontStyle.Bold, GraphicsUnit.Pixel);
        using var brush = new SolidBrush(used ? Color.FromArgb(220, 200, 255, 200) : Color.FromArgb(220, 255, 180, 180));
        var size = g.MeasureString(message, font);
        g.DrawString(message, font, brush, iconX + (iconSize - size.Width) / 2f, iconY + iconSize + 4);
    }

    /// <summary>
    /// Text box for the healing-transfer prompt message, bottom right (top right on touch devices).
    /// </summary>
    public static void DrawHealingTransferPrompt(Graphics g, int viewportWidth, int viewportHeight, Game game)
    {
        if (game == null)
        {
            return;
        }

        // A null message hides the box. The layout matches the access-card text box, with a green
        // edge instead of red.
        string message = game.HealingTransferPromptMessage;
        if (message == null)
        {
            return;
        }

        int margin = 12;
        using var font = new Font("Segoe UI", Math.Max(10f, viewportHeight * 0.03f), FontStyle.Bold, GraphicsUnit.Pixel);
        var size = g.MeasureString(message, font);
        float x = viewportWidth - size.Width - margin;
        float y;
        if (PlatformInfo.IsTouchDevice)
        {
            int topBarH = GetTopBarHeight(viewportHeight);
            int touchOffset = Math.Max(18, viewportHeight / 10);
            y = topBarH / 2 + touchOffset + margin;
        }
        else
        {
            y = viewportHeight - size.Height - margin;
        }

        using var bg = new SolidBrush(Color.FromArgb(180, 0, 0, 0));
        g.FillRectangle(bg, x - 6f, y - 4f, size.Width + 12f, size.Height + 8f);
        using var edge = new Pen(Color.FromArgb(180, 80, 200, 120), 1f);
        g.DrawRectangle(edge, x - 6f, y - 4f, size.Width + 12f, size.Height + 8f);
        using var textBrush = new SolidBrush(Color.FromArgb(220, 200, 255, 200));
        g.DrawString(message, font, textBrush, x, y);
    }

    /// <summary>
    /// Full-viewport overlay for the open category tab: title, the tab's content and a close hint.
    /// </summary>
    public static void DrawTabContent(Graphics g, int playerNumber, int viewportWidth, int viewportHeight, Game game)
    {
        if (game == null)
        {
            return;
        }

        // -1 means no tab is open, so no overlay is drawn.
        int tab = GetSelectedTab(playerNumber);
        if (tab < 0)
        {
            return;
        }

        int topBarH = GetTopBarHeight(viewportHeight);
        using var overlay = new SolidBrush(Color.FromArgb(200, 10, 15, 20));
        // The overlay starts below the top bar, so the HUD widgets stay visible above the open
        // tab.
        g.FillRectangle(overlay, 0, topBarH, viewportWidth, viewportHeight - topBarH);

        int x = 22;
        int y = topBarH + 16;
        // Guards the title lookup in case the stored index ever exceeds the label list.
        string title = tab < TabLabels.Length ? TabLabels[tab] : "";

        using var titleFont = new Font("Segoe UI", Math.Max(10f, viewportHeight * 0.04f), FontStyle.Bold, GraphicsUnit.Pixel);
        using var titleBrush = new SolidBrush(GetHudAccentColor(playerNumber));
        g.DrawString("[ " + title + " ]", titleFont, titleBrush, x, y);
        y += (int)(titleFont.GetHeight(g) + 8f);

        string fontName = "Segoe UI";
        float fontSize = Math.Max(9f, viewportHeight * 0.03f);
        using var font = new Font(fontName, fontSize, FontStyle.Regular, GraphicsUnit.Pixel);
        using var textBrush = new SolidBrush(Color.FromArgb(200, 180, 220, 180));
        using var dimBrush = new SolidBrush(Color.FromArgb(150, 120, 140, 120));

        // The first four cases use InventoryTab values; 4 and 5 are the STS and CMD positions in
        // AllTabLabels. Any other index draws only the title and footer.
        switch (tab)
        {
            case (int)InventoryTab.Weapons:
                DrawWeaponsTab(g, game, x, y, font, textBrush, dimBrush);
                break;
            case (int)InventoryTab.Ammo:
                DrawAmmoTab(g, game, x, y, font, textBrush, dimBrush);
                break;
            case (int)InventoryTab.Items:
                DrawItemsTab(g, game, x, y, font, textBrush, dimBrush);
                break;
            case (int)InventoryTab.Equipment:
                DrawEquipmentTab(g, game, x, y, font, textBrush, dimBrush);
                break;
            case 4:
                DrawBioTab(g, game, playerNumber, x, y, font, textBrush, viewportWidth, viewportHeight);
                break;
            case 5:
                DrawCommandTab(g, game, x, y, font, textBrush, dimBrush, viewportWidth, viewportHeight);
                break;
        }

        using var footerFont = new Font("Segoe UI", Math.Max(8f, viewportHeight * 0.022f), FontStyle.Regular, GraphicsUnit.Pixel);
        using var footerBrush = new SolidBrush(Color.FromArgb(140, 100, 140, 100));
        g.DrawString("< Double-tap action to close >", footerFont, footerBrush, x, viewportHeight - 24);
    }

    /// <summary>
    /// One row of the Weapons tab: identical weapons collapse into it, keeping the first copy's
    /// slot, a copy count and whether the equipped slot is among them.
    /// </summary>
    private sealed class WeaponDisplayEntry
    {
        public required WeaponItem Weapon { get; init; }
        public required int FirstWeaponIndex { get; init; }
        public int Count { get; set; }
        public bool ContainsEquipped { get; set; }
    }

    private static string GetWeaponDisplayKey(WeaponItem weapon)
    {
        // A non-blank Id is the grouping key. Without one, name, sprite, ammo type, magazine,
        // damage and range together decide which weapons merge.
        return string.IsNullOrWhiteSpace(weapon.Id)
            ? $"{weapon.Name}|{weapon.Sprite}|{weapon.AmmoType}|{weapon.MagazineSize}|{weapon.Damage}|{weapon.Distance}"
            : weapon.Id;
    }

    /// <summary>
    /// Groups in first-seen order. [Pistol, Knife, Pistol] with equipped slot 2 becomes Pistol
    /// (first 0, count 2, holds the equipped slot) and Knife (first 1, count 1).
    /// </summary>
    private static List<WeaponDisplayEntry> BuildWeaponDisplayEntries(IReadOnlyList<WeaponItem> weapons, int equippedIndex)
    {
        var entries = new List<WeaponDisplayEntry>();
        var byKey = new Dictionary<string, WeaponDisplayEntry>();

        for (int i = 0; i < weapons.Count; i++)
        {
            var weapon = weapons[i];
            string key = GetWeaponDisplayKey(weapon);
            if (!byKey.TryGetValue(key, out var entry))
            {
                entry = new WeaponDisplayEntry
                {
                    Weapon = weapon,
                    FirstWeaponIndex = i,
                    Count = 1,
                    ContainsEquipped = i == equippedIndex
                };
                byKey[key] = entry;
                entries.Add(entry);
            }
            else
            {
                entry.Count++;
                if (i == equippedIndex)
                {
                    entry.ContainsEquipped = true;
                }
            }
        }

        return entries;
    }

    private static void DrawWeaponsTab(Graphics g, Game game, int x, int y, Font font, Brush textBrush, Brush dimBrush)
    {
        var weapons = game.Inventory.Weapons;
        if (weapons.Count == 0)
        {
            g.DrawString("No weapons", font, dimBrush, x, y);
            return;
        }

        // The raw index is passed on; if it matches no slot, no row is marked as held.
        int equippedIdx = game.EquippedWeaponIndex;
        var entries = BuildWeaponDisplayEntries(weapons, equippedIdx);
        // The cursor is keyed by the game's PlayerNumber and indexes grouped rows; the clamps
        // below change only this local copy.
        int cursor = GetWeaponCursor(game.PlayerNumber);
        if (cursor >= entries.Count)
        {
            cursor = entries.Count - 1;
        }

        if (cursor < 0)
        {
            cursor = 0;
        }

        float lineH = font.GetHeight(g) + 4;
        // The icon is one line high minus 2 px, at least 12 px, so icons stay legible when the
        // font is small.
        int rowSize = (int)lineH - 2; // near-square weapon icon, full cell height
        if (rowSize < 12)
        {
            rowSize = 12; // keep legible on small screens
        }

        // Scroll window so the cursor stays visible even with many items.
        int maxVisible = 10;
        // The window scrolls only once the cursor passes the last visible row. Cursor 14 with 20
        // rows gives min(5, 10) = 5, so rows 5–14 show. Cursor 3 gives max(0, -6) = 0.
        int scroll = Math.Max(0, Math.Min(cursor - maxVisible + 1, Math.Max(0, entries.Count - maxVisible)));
        int endIdx = Math.Min(scroll + maxVisible, entries.Count);

        for (int i = scroll; i < endIdx; i++)
        {
            var entry = entries[i];
            var weapon = entry.Weapon;
            float ry = y + (i - scroll) * lineH;

            bool isCursor = i == cursor;
            if (isCursor)
            {
                using var hl = new SolidBrush(Color.FromArgb(60, 80, 200, 80));
                // The cursor highlight is a fixed 400 px wide, however long the line is.
                g.FillRectangle(hl, x - 2, ry - 1, 400, lineH);
                using var hlPen = new Pen(Color.FromArgb(140, 80, 220, 80), 1f);
                g.DrawRectangle(hlPen, x - 2, ry - 1, 400, lineH);
            }

            // Weapon icon
            int rx = x;
            {
                var itemFull = Path.Combine("Textures", "Items", "WPN", weapon.Sprite);
                if (!TextureExists(itemFull))
                {
                    itemFull = Path.Combine("Textures", "Items", weapon.Sprite);
                }

                var icon = GetItemSprite(itemFull);
                if (icon != null)
                {
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    g.DrawImage(icon, rx, (int)ry, rowSize, rowSize);
                }
            }

            // Weapon name and info text
            int tx = rx + rowSize + 4;
            bool holdsThis = entry.ContainsEquipped;
            string prefix = holdsThis ? "▶ " : "  ";
            string countText = entry.Count > 1 ? $" x{entry.Count}" : "";
            string ammoNote = weapon.AmmoType == AmmoType.None ? " AMO:N/A" : $" AMO:{weapon.AmmoType}";

            // Show magazine / reserve for ranged weapons
            string magText = "";
            if (weapon.AmmoType != AmmoType.None && weapon.MagazineSize > 0)
            {
                // The row holding the equipped slot shows that slot's live magazine; other rows
                // show their first copy's rounds.
                int displayIdx = holdsThis ? equippedIdx : entry.FirstWeaponIndex; // live counter for the equipped copy
                int rounds = game.Inventory.GetCurrentRounds(displayIdx);
                int reserve = game.Inventory.GetAmmoReserve(weapon.AmmoType);
                magText = $" [{rounds}/{weapon.MagazineSize}]+{reserve}";
            }

            // For example "▶ Pistol x2 DMG:10 RNG:8 AMO:Light [6/12]+30", with values taken from
            // the weapon and inventory.
            string line = $"{prefix}{weapon.Name}{countText} DMG:{weapon.Damage} RNG:{weapon.Distance}{ammoNote}{magText}";

            var lineBrush = isCursor ? textBrush : dimBrush;
            g.DrawString(line, font, lineBrush, tx, ry);

            // Currently equipped indicator
            if (holdsThis)
            {
                using var eqBrush = new SolidBrush(Color.FromArgb(200, 120, 255, 120));
                var lineSize = g.MeasureString(line, font);
                // The tag goes 8 px past the measured end of the line.
                g.DrawString("[HELD]", font, eqBrush, tx + lineSize.Width + 8, ry);
            }
        }

        // The control hint sits 8 px below the last visible row and moves up when fewer rows are
        // shown.
        float hintY = y + (endIdx - scroll) * lineH + 8;
        using var hintFont = new Font("Segoe UI", Math.Max(8, font.Size * 0.9f), FontStyle.Regular, GraphicsUnit.Pixel);
        using var hintBrush = new SolidBrush(Color.FromArgb(170, 120, 180, 120));
        DrawHudTextWithShadow(g, "FWD/BWD:Select  INTERACT:Equip  HOLD INTERACT + BWD:Drop", hintFont, hintBrush, x, hintY);
    }

    private static void DrawAmmoTab(Graphics g, Game game, int x, int y, Font font, Brush textBrush, Brush dimBrush)
    {
        var ammoItems = game.Inventory.AmmoItems;
        if (ammoItems.Count == 0)
        {
            g.DrawString("No ammo", font, dimBrush, x, y);
            return;
        }

        int cursor = GetAmmoCursor(game.PlayerNumber);
        if (cursor >= ammoItems.Count)
        {
            cursor = ammoItems.Count - 1;
        }

        if (cursor < 0)
        {
            cursor = 0;
        }

        float lineH = font.GetHeight(g) + 4;
        int rowSize = (int)lineH - 2; // near-square ammo icon, full cell height
        if (rowSize < 12)
        {
            rowSize = 12; // keep legible on small screens
        }

        int maxVisible = 10;
        int scroll = Math.Max(0, Math.Min(cursor - maxVisible + 1, Math.Max(0, ammoItems.Count - maxVisible)));
        int endIdx = Math.Min(scroll + maxVisible, ammoItems.Count);

        for (int i = scroll; i < endIdx; i++)
        {
            var ammo = ammoItems[i];
            float ry = y + (i - scroll) * lineH;

            bool isCursor = i == cursor;
            if (isCursor)
            {
                using var hl = new SolidBrush(Color.FromArgb(60, 80, 200, 80));
                g.FillRectangle(hl, x - 2, ry - 1, 400, lineH);
                using var hlPen = new Pen(Color.FromArgb(140, 80, 220, 80), 1f);
                g.DrawRectangle(hlPen, x - 2, ry - 1, 400, lineH);
            }

            // Ammo icon
            int rx = x;
            {
                var itemFull = Path.Combine("Textures", "Items", "Ammo", ammo.Sprite);
                if (!TextureExists(itemFull))
                {
                    itemFull = Path.Combine("Textures", "Items", ammo.Sprite);
                }

                var icon = GetItemSprite(itemFull);
                if (icon != null)
                {
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    g.DrawImage(icon, rx, (int)ry, rowSize, rowSize);
                }
            }

            // Ammo text
            int tx = rx + rowSize + 4;
            string secNote = ammo.SecondaryAmmoType != AmmoType.None ? $"+{ammo.SecondaryAmmoType}" : "";
            // A secondary ammo type, when set, is appended after the primary, as in "(A+B)".
            string line = $"{ammo.Name} ({ammo.AmmoType}{secNote}) x{ammo.Amount} Wt:{ammo.Weight}";

            // The cursor row is brighter; other rows use a dimmer blue-grey in place of the passed
            // brushes.
            var accent = isCursor ? Color.FromArgb(200, 180, 220, 255) : Color.FromArgb(150, 120, 160, 180);
            using var accentBrush = new SolidBrush(accent);
            g.DrawString(line, font, accentBrush, tx, ry);
        }

        float hintY = y + (endIdx - scroll) * lineH + 8;
        using var hintFont = new Font("Segoe UI", Math.Max(8, font.Size * 0.9f), FontStyle.Regular, GraphicsUnit.Pixel);
        using var hintBrush = new SolidBrush(Color.FromArgb(170, 120, 180, 120));
        DrawHudTextWithShadow(g, "FWD/BWD:Select  HOLD INTERACT + BWD:Drop", hintFont, hintBrush, x, hintY);
    }

    private static void DrawItemsTab(Graphics g, Game game, int x, int y, Font font, Brush textBrush, Brush dimBrush)
    {
        var items = game.Inventory.NonWeaponItems;
        if (items.Count == 0)
        {
            g.DrawString("No items", font, dimBrush, x, y);
            return;
        }

        int cursor = GetItemCursor(game.PlayerNumber);
        if (cursor >= items.Count)
        {
            cursor = items.Count - 1;
        }

        if (cursor < 0)
        {
            cursor = 0;
        }

        float lineH = font.GetHeight(g) + 4;
        int rowSize = (int)lineH - 2; // near-square item icon, full cell height
        if (rowSize < 12)
        {
            rowSize = 12; // keep legible on small screens
        }

        // Items and equipment show 8 rows per page, against 10 for weapons and ammo.
        int maxVisible = 8;
        int scroll = Math.Max(0, Math.Min(cursor - maxVisible + 1, Math.Max(0, items.Count - maxVisible)));
        int endIdx = Math.Min(scroll + maxVisible, items.Count);

        for (int i = scroll; i < endIdx; i++)
        {
            var item = items[i];
            float ry = y + (i - scroll) * lineH;

            bool isCursor = i == cursor;
            if (isCursor)
            {
                using var hl = new SolidBrush(Color.FromArgb(60, 80, 200, 80));
                g.FillRectangle(hl, x - 2, ry - 1, 400, lineH);
                using var hlPen = new Pen(Color.FromArgb(140, 80, 220, 80), 1f);
                g.DrawRectangle(hlPen, x - 2, ry - 1, 400, lineH);
            }

            // Item icon
            int rx = x;
            {
                var itemFull = Path.Combine("Textures", "Items", item.Sprite);
                if (!TextureExists(itemFull))
                {
                    itemFull = Path.Combine("Textures", "Items", "Healing", item.Sprite);
                }

                if (!TextureExists(itemFull))
                {
                    itemFull = Path.Combine("Textures", "Items", "Access", item.Sprite);
                }

                var icon = GetItemSprite(itemFull);
                if (icon != null)
                {
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    g.DrawImage(icon, rx, (int)ry, rowSize, rowSize);
                }
            }

            // Item name and info text
            int tx = rx + rowSize + 4;
            // Case order matters: a gadget with a duration is caught by the second arm before the
            // plain gadget arm.
            string effectNote = item switch
            {
                HealingItem h => $"[HEAL +{h.HealAmount}]",
                GadgetItem gi when gi.Duration > 0 => $"[{gi.Effect} {gi.Duration}s]",
                GadgetItem gi2 => $"[{gi2.Effect}]",
                _ => ""
            };

            string line = $"{item.Name} {effectNote} Wt:{item.Weight}";
            var lineBrush = isCursor ? textBrush : dimBrush;
            g.DrawString(line, font, lineBrush, tx, ry);

            // Current-activation marker for healing or gadget items
            if (isCursor)
            {
                if (item is HealingItem || item is GadgetItem)
                {
                    string state = "[READY]";
                    if (item is GadgetItem gItem && gItem.Duration > 0)
                    {
                        // The remaining time comes from the game's buff tracker; when it is above
                        // 0 the tag shows whole seconds, e.g. 12.4 becomes "[ACTIVE 12s]".
                        double rem = game.Buffs.RemainingSeconds(gItem.Effect);
                        if (rem > 0)
                        {
                            state = $"[ACTIVE {rem:F0}s]";
                        }
                    }

                    using var eqBrush = new SolidBrush(Color.FromArgb(200, 120, 255, 120));
                    var lineSize = g.MeasureString(line, font);
                    g.DrawString(state, font, eqBrush, tx + lineSize.Width + 8, ry);
                }
            }
        }

        float hintY = y + (endIdx - scroll) * lineH + 8;
        using var hintFont = new Font("Segoe UI", Math.Max(8, font.Size * 0.9f), FontStyle.Regular, GraphicsUnit.Pixel);
        using var hintBrush = new SolidBrush(Color.FromArgb(170, 120, 180, 120));
        DrawHudTextWithShadow(g, "FWD/BWD:Select  INTERACT+FWD:Use  HOLD INTERACT + BWD:Drop", hintFont, hintBrush, x, hintY);
    }

    private static void DrawEquipmentTab(Graphics g, Game game, int x, int y, Font font, Brush textBrush, Brush dimBrush)
    {
        var equips = game.Inventory.EquipmentItems;
        if (equips.Count == 0)
        {
            g.DrawString("No equipment", font, dimBrush, x, y);
            return;
        }

        int cursor = GetEquipmentCursor(game.PlayerNumber);
        if (cursor >= equips.Count)
        {
            cursor = equips.Count - 1;
        }

        if (cursor < 0)
        {
            cursor = 0;
        }

        float lineH = font.GetHeight(g) + 4;
        int rowSize = (int)lineH - 2; // near-square equipment icon, full cell height
        if (rowSize < 12)
        {
            rowSize = 12; // keep legible on small screens
        }

        int maxVisible = 8;
        int scroll = Math.Max(0, Math.Min(cursor - maxVisible + 1, Math.Max(0, equips.Count - maxVisible)));
        int endIdx = Math.Min(scroll + maxVisible, equips.Count);

        for (int i = scroll; i < endIdx; i++)
        {
            var eq = equips[i];
            float ry = y + (i - scroll) * lineH;

            bool isCursor = i == cursor;
            if (isCursor)
            {
                using var hl = new SolidBrush(Color.FromArgb(60, 80, 200, 80));
                g.FillRectangle(hl, x - 2, ry - 1, 400, lineH);
                using var hlPen = new Pen(Color.FromArgb(140, 80, 220, 80), 1f);
                g.DrawRectangle(hlPen, x - 2, ry - 1, 400, lineH);
            }

            // Equipment icon
            int rx = x;
            {
                var itemFull = Path.Combine("Textures", "Items", eq.Sprite);
                if (!TextureExists(itemFull))
                {
                    itemFull = Path.Combine("Textures", "Items", "Equipment", eq.Sprite);
                }

                var icon = GetItemSprite(itemFull);
                if (icon != null)
                {
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    g.DrawImage(icon, rx, (int)ry, rowSize, rowSize);
                }
            }

            // Equipment name and info text
            int tx = rx + rowSize + 4;
            // Each row asks the inventory whether that exact item is worn; several rows can be
            // marked at once.
            bool eqd = game.Inventory.IsEquipped(eq);
            string prefix = eqd ? "▶ " : "  ";
            string line = $"{prefix}{eq.Name} [{eq.Slot}] {eq.Description}";
            var lineBrush = isCursor ? textBrush : dimBrush;
            g.DrawString(line, font, lineBrush, tx, ry);

            // Worn indicator marker
            if (eqd)
            {
                using var wornBrush = new SolidBrush(Color.FromArgb(200, 120, 255, 120));
                var lineSize = g.MeasureString(line, font);
                g.DrawString("[WORN]", font, wornBrush, tx + lineSize.Width + 8, ry);
            }
        }

        float hintY = y + (endIdx - scroll) * lineH + 8;
        using var hintFont = new Font("Segoe UI", Math.Max(8, font.Size * 0.9f), FontStyle.Regular, GraphicsUnit.Pixel);
        using var hintBrush = new SolidBrush(Color.FromArgb(170, 120, 180, 120));
        DrawHudTextWithShadow(g, "FWD/BWD:Select  INTERACT:Equip  HOLD INTERACT + BWD:Drop", hintFont, hintBrush, x, hintY);
    }

    private static void DrawBioTab(Graphics g, Game game, int playerNumber, int x, int y, Font font, Brush textBrush, int viewportWidth, int viewportHeight)
    {
        float lineH = font.GetHeight(g) + 2;
        int hp = GetPlayerHealth(playerNumber);
        int maxHp = GetPlayerMaxHealth(playerNumber);
        var bio = game.PlayerBioProfile;
        // Without a bio profile the ability falls back to fixed default text.
        string abilityName = bio?.SpecialAbility?.Name ?? "Adaptive Survivor";
        string abilityDescription = bio?.SpecialAbility?.Description ?? "No special ability.";

        int contentX = x;
        // At an 800 px viewport with x = 22: available width 756, gap 31, left column min(220,
        // 257) = 220, right column 756 - 220 - 31 = 505.
        int widthToRightPad = Math.Max(22, viewportWidth - x - 22);
        int availableW = Math.Max(220, widthToRightPad);
        int gap = Math.Max(16, availableW / 24);
        int leftW = Math.Max(120, Math.Min(220, (int)(availableW * 0.34f)));
        int rightW = availableW - leftW - gap;
        // Narrow case: at 300 px, available width 256, gap 16, left 120, right 120 < 140, so left
        // shrinks to max(90, 100) = 100 and right becomes 140.
        if (rightW < 140)
        {
            leftW = Math.Max(90, availableW - gap - 140);
            rightW = availableW - leftW - gap;
        }

        int leftX = contentX;
        int rightX = contentX + leftW + gap;
        int rightWrapW = Math.Max(120, rightW - 6);
        // Space reserved at the bottom for DrawTabContent's close hint; the text loops stop above
        // it.
        int hintY = viewportHeight - Math.Max(38, (int)(lineH * 1.8f));

        var profileInfo = new List<(string Key, string Value)>
        {
            ("Name", bio?.Name ?? "Unknown"),
            ("Species", bio?.Species ?? game.PlayerSpecies),
            ("Role", bio?.Occupation ?? "Unknown"),
            ("STR", game.Stats.Strength.ToString()),
            ("STA", game.Stats.Stamina.ToString()),
            ("HP", $"{hp}/{maxHp}"),
            ("Carry", $"{game.Inventory.TotalWeight:F1}/{game.Stats.MaxCarryWeight:F0}")
        };

        int profileRows = profileInfo.Count;
        // Height needed for the heading, its 4 px gap, seven rows and 8 px padding, rounded up.
        int requiredRowsH = (int)Math.Ceiling(lineH + 4 + (profileRows * lineH) + 8);
        // The panel takes the largest of six lines, the space down to the hint, and the height the
        // rows need.
        int panelH = Math.Max(Math.Max((int)(lineH * 6), hintY - y), requiredRowsH);

        using var panelFill = new SolidBrush(Color.FromArgb(120, 18, 24, 28));
        using var panelEdge = new Pen(Color.FromArgb(120, 80, 130, 100), 1f);
        using var labelBrush = new SolidBrush(Color.FromArgb(170, 150, 190, 150));
        using var valueBrush = new SolidBrush(Color.FromArgb(220, 200, 240, 200));
        using var accentHeadingBrush = new SolidBrush(GetHudAccentColor(playerNumber));

        g.FillRectangle(panelFill, leftX - 8, y - 6, leftW + 16, panelH + 10);
        g.DrawRectangle(panelEdge, leftX - 8, y - 6, leftW + 16, panelH + 10);
        g.FillRectangle(panelFill, rightX - 8, y - 6, rightW + 16, panelH + 10);
        g.DrawRectangle(panelEdge, rightX - 8, y - 6, rightW + 16, panelH + 10);

        // Respect the calculated panel height so leftover text
        // cannot spill into the CMD hint at the bottom.
        g.SetClip(new Rectangle(leftX, y, Math.Max(1, leftW), Math.Max(1, panelH)));
        g.DrawString("PROFILE", font, accentHeadingBrush, leftX, y);
        float ly = y + lineH + 4;

        // The values column starts after the widest "Key:" label, so all values line up.
        float keyColumnW = 0f;
        foreach (var (key, _) in profileInfo)
        {
            keyColumnW = Math.Max(keyColumnW, g.MeasureString($"{key}:", font).Width);
        }

        float valueX = leftX + keyColumnW + 8;
        // Values longer than the column are shortened with "..." by FitHudText; the limit is never
        // below 40 px.
        float maxValueW = Math.Max(40f, leftW - (valueX - leftX) - 6);
        foreach (var (key, value) in profileInfo)
        {
            g.DrawString($"{key}:", font, labelBrush, leftX, ly);
            string shownValue = FitHudText(g, value, font, maxValueW);
            g.DrawString(shownValue, font, valueBrush, valueX, ly);
            ly += lineH;
        }
        // ResetClip removes all clipping, including any clip the caller had set before this call.
        g.ResetClip();

        g.SetClip(new Rectangle(rightX, y, Math.Max(1, rightW), Math.Max(1, panelH)));
        g.DrawString("ABILITY", font, accentHeadingBrush, rightX, y);
        float ry = y + lineH + 4;
        foreach (var textLine in WrapHudText(g, abilityName, font, rightWrapW))
        {
            // Each wrapped line is drawn only if it ends above the hint line; the rest is dropped.
            if (ry + lineH > hintY)
            {
                break;
            }

            g.DrawString(textLine, font, textBrush, rightX, ry);
            ry += lineH;
        }

        ry += 2;
        foreach (var textLine in WrapHudText(g, abilityDescription, font, rightWrapW))
        {
            if (ry + lineH > hintY)
            {
                break;
            }

            g.DrawString(textLine, font, textBrush, rightX, ry);
            ry += lineH;
        }

        // Each non-blank detail becomes a "- " bullet wrapped to the column width.
        if (bio?.SpecialAbility?.Details != null)
        {
            foreach (var detail in bio.SpecialAbility.Details)
            {
                if (string.IsNullOrWhiteSpace(detail))
                {
                    continue;
                }

                foreach (var textLine in WrapHudText(g, "- " + detail, font, rightWrapW))
                {
                    if (ry + lineH > hintY)
                    {
                        break;
                    }

                    g.DrawString(textLine, font, textBrush, rightX, ry);
                    ry += lineH;
                }

                // Once the column is full, the remaining details are skipped too.
                if (ry + lineH > hintY)
                {
                    break;
                }
            }
        }
        g.ResetClip();
    }

    private static void DrawCommandTab(
        Graphics g,
        Game game,
        int x,
        int y,
        Font font,
        Brush textBrush,
        Brush dimBrush,
        int viewportWidth,
        int viewportHeight)
    {
        float lineH = font.GetHeight(g) + 2;
        int paddingRight = 22;
        // The panel fills to 22 px from the right edge and is never narrower than 260 px.
        int panelW = Math.Max(260, viewportWidth - x - paddingRight);
        int hintY = viewportHeight - Math.Max(38, (int)(lineH * 1.8f));
        int panelH = Math.Max((int)(lineH * 7), hintY - y);

        using var panelFill = new SolidBrush(Color.FromArgb(120, 18, 24, 28));
        using var panelEdge = new Pen(Color.FromArgb(120, 80, 130, 100), 1f);
        using var activeBrush = new SolidBrush(Color.FromArgb(220, 200, 240, 200));
        g.FillRectangle(panelFill, x - 8, y - 6, panelW + 16, panelH + 10);
        g.DrawRectangle(panelEdge, x - 8, y - 6, panelW + 16, panelH + 10);

        // Two options exist, so the game's cursor is clamped to 0 or 1 for drawing.
        int cursor = Math.Clamp(game.CommandTabCursor, 0, 1);
        // The labels pair with the game's two command flags; this method only reads them, and the
        // toggling happens elsewhere.
        var options = new[]
        {
            ("Auto-break duplicate weapon pickups into +3..5 ammo", game.CommandAutoBreakDuplicateWeapons),
            ("Block mismatched healing item use", game.CommandRestrictMismatchedHealing)
        };

        // Keep command options inside the HUD panel.
        g.SetClip(new Rectangle(x, y, Math.Max(1, panelW), Math.Max(1, panelH)));
        float rowY = y;
        for (int i = 0; i < options.Length; i++)
        {
            bool isCursor = i == cursor;
            if (isCursor)
            {
                using var hl = new SolidBrush(Color.FromArgb(60, 80, 200, 80));
                g.FillRectangle(hl, x - 2, rowY - 1, panelW - 8, lineH + 2);
                using var hlPen = new Pen(Color.FromArgb(140, 80, 220, 80), 1f);
                g.DrawRectangle(hlPen, x - 2, rowY - 1, panelW - 8, lineH + 2);
            }

            string onOff = options[i].Item2 ? "ON" : "OFF";
            string line = $"[{onOff}] {options[i].Item1}";
            g.DrawString(line, font, isCursor ? activeBrush : textBrush, x, rowY);
            rowY += lineH + 4;
        }

        rowY += 4;
        // Both hint lines wrap to the panel width (at least 160 px) and stop before the close
        // hint.
        foreach (var hintLine in WrapHudText(g, "Interact toggles selected option.", font, Math.Max(160, panelW - 12)))
        {
            if (rowY + lineH > hintY)
            {
                break;
            }

            g.DrawString(hintLine, font, dimBrush, x, rowY);
            rowY += lineH;
        }

        foreach (var hintLine in WrapHudText(g, "Forward/Backward moves selection.", font, Math.Max(160, panelW - 12)))
        {
            if (rowY + lineH > hintY)
            {
                break;
            }

            g.DrawString(hintLine, font, dimBrush, x, rowY);
            rowY += lineH;
        }
        g.ResetClip();
    }

    /// <summary>
    /// GDI font clipping cut some text mid-glyph. Ellipsizing keeps the readable part inside the On-Screen Display.
    /// </summary>
    private static string FitHudText(Graphics g, string text, Font font, float maxWidth)
    {
        // Empty text, or a width of 4 px or less, yields an empty string.
        if (string.IsNullOrEmpty(text) || maxWidth <= 4f)
        {
            return string.Empty;
        }

        if (g.MeasureString(text, font).Width <= maxWidth)
        {
            return text;
        }

        const string suffix = "...";
        // If "..." alone does not fit, nothing is shown.
        if (g.MeasureString(suffix, font).Width >= maxWidth)
        {
            return string.Empty;
        }

        // Shortens one character per step until text plus "..." fits; TrimEnd drops trailing
        // spaces, giving "Combat..." rather than "Combat ...".
        for (int len = text.Length; len > 0; len--)
        {
            string candidate = text.Substring(0, len).TrimEnd() + suffix;
            if (g.MeasureString(candidate, font).Width <= maxWidth)
            {
                return candidate;
            }
        }

        return string.Empty;
    }

    private static List<string> WrapHudText(Graphics g, string text, Font font, int maxWidth)
    {
        var lines = new List<string>();
        // Blank input gives an empty list, so callers' loops draw nothing.
        if (string.IsNullOrWhiteSpace(text))
        {
            return lines;
        }

        // Splits on spaces only, ignoring runs of spaces; other whitespace stays inside words.
        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string current = string.Empty;
        foreach (var word in words)
        {
            string candidate = string.IsNullOrEmpty(current) ? word : current + " " + word;
            if (g.MeasureString(candidate, font).Width <= maxWidth)
            {
                current = candidate;
                continue;
            }

            // A word that no longer fits ends the current line, which is emitted before the word
            // is handled.
            if (!string.IsNullOrEmpty(current))
            {
                lines.Add(current);
                current = string.Empty;
            }

            // A word that fits on its own starts the next line.
            if (g.MeasureString(word, font).Width <= maxWidth)
            {
                current = word;
                continue;
            }

            // A word wider than the limit is cut into character chunks. If four characters fit,
            // "ABCDEFGHIJ" becomes "ABCD", "EFGH" and "IJ", each a line of its own.
            int start = 0;
            while (start < word.Length)
            {
                int len = 1;
                while (start + len <= word.Length)
                {
                    string chunk = word.Substring(start, len);
                    if (g.MeasureString(chunk, font).Width > maxWidth)
                    {
                        break;
                    }
                    len++;
                }
                // len stops one past the last fitting length. The floor of 1 keeps the loop
                // advancing even when a single character is too wide.
                len = Math.Max(1, len - 1);
                lines.Add(word.Substring(start, len));
                start += len;
            }
        }

        if (!string.IsNullOrEmpty(current))
        {
            lines.Add(current);
        }

        return lines;
    }

    /// <summary>
    /// True when the texture, resolved via <see cref="Textures.ResolveTexturePath"/> and
    /// <see cref="Textures.ResolveAssetPath"/>, exists on disk.
    /// </summary>
    private static bool TextureExists(string path) =>
        File.Exists(Textures.ResolveAssetPath(Textures.ResolveTexturePath(path)));

    /// <summary>
    /// Sprites cached by resolved texture path and shared by every player and widget; entries stay
    /// for the life of the process.
    /// </summary>
    private static Dictionary<string, Bitmap> _itemSpriteCache = new();

    /// <summary>Loads (and caches) an item sprite with its magenta fringe removed, or returns null if missing.</summary>
    private static Bitmap? GetItemSprite(string path)
    {
        // The cache key is the ResolveTexturePath result; ResolveAssetPath runs only on a cache
        // miss.
        string resolved = Textures.ResolveTexturePath(path);
        if (_itemSpriteCache.TryGetValue(resolved, out var cached))
        {
            return cached;
        }

        string fullPath = Textures.ResolveAssetPath(resolved);
        // Missing files are not cached, so the file check repeats on every call for that path.
        if (!File.Exists(fullPath))
        {
            return null;
        }

        try
        {
            var bmp = new Bitmap(fullPath);
            RemoveMagentaPixels(bmp);
            _itemSpriteCache[resolved] = bmp;
            return bmp;
        }
        catch
        {
            return null;
        }
    }

    // ==================== buff indicators (mockup "P-HUD") ====================

    /// <summary>
    /// Paints a small indicator panel near the bottom of the viewport for
    /// every PSI-Amp currently active on the player: the PSI-Amp sprite
    /// plus a shrinking remaining-seconds readout.
    /// </summary>
    public static void DrawActiveBuffs(Graphics g, int playerNumber, int viewportWidth, int viewportHeight, Game game)
    {
        if (game == null)
        {
            return;
        }

        // The active buffs are copied to a list once per draw.
        List<(string Effect, double RemainingSeconds)> buffs = game.Buffs.GetActiveBuffs().ToList();
        if (buffs.Count == 0)
        {
            return;
        }

        int iconSize = Math.Max(20, viewportHeight / 10);
        int pad = 8;
        int gap = 4;
        float infoFontSize = Math.Max(8, iconSize * 0.38f);

        using var infoFont = new Font("Segoe UI", infoFontSize, FontStyle.Bold, GraphicsUnit.Pixel);
        using var textBrush = new SolidBrush(Color.FromArgb(230, 200, 255, 200));
        using var shadowBrush = new SolidBrush(Color.FromArgb(120, 0, 0, 0));
        using var panelEdge = new Pen(Color.FromArgb(140, 100, 200, 255), 1f);

        // Each panel is the icon plus one text line plus 6 px. The row sits at the bottom left, 8
        // px from both edges.
        int buffPanelH = iconSize + (int)infoFont.GetHeight(g) + 6;
        int x = pad;
        int y = viewportHeight - pad - buffPanelH;
        // The limit of 4 counts list positions, skipped ones included, so a "Bridge" or unmapped
        // effect among the first four leaves fewer panels.
        for (int i = 0; i < buffs.Count && i < 4; i++)
        {
            var (effect, remaining) = buffs[i];
            if (string.Equals(effect, "Bridge", StringComparison.OrdinalIgnoreCase))
            {
                continue; // the mode-switch PSI-Amp has no timer panel
            }

            // Only these five effect names have a sprite; any other effect gets no panel.
            string? file = effect switch
            {
                "Invisible" => "PsiAmps/Invisible.png",
                "Parachute" => "PsiAmps/Parachute.png",
                "Shield" => "PsiAmps/Shield.png",
                "Vaporize" => "PsiAmps/Vaporize.png",
                "WaterResistance" => "PsiAmps/WaterResistance.png",
                _ => null
            };

            if (file == null)
            {
                continue;
            }

            var sprite = GetItemSprite(Path.Combine("Textures", "Items", file));

            // Panel chrome behind the icon + readout
            g.FillRectangle(shadowBrush, x - 2, y - 2, iconSize + 4, iconSize + (int)infoFont.GetHeight(g) + 6);
            g.DrawRectangle(panelEdge, x - 2, y - 2, iconSize + 4, iconSize + (int)infoFont.GetHeight(g) + 6);

            if (sprite != null)
            {
                g.InterpolationMode = InterpolationMode.NearestNeighbor;
                g.DrawImage(sprite, x, y, iconSize, iconSize);
            }

            // F0 rounds to whole seconds, so 4.6 remaining reads "5s".
            string timeText = $"{remaining:F0}s";
            var ts = g.MeasureString(timeText, infoFont);
            g.DrawString(timeText, infoFont, textBrush, x + (iconSize - ts.Width) / 2f, y + iconSize + 2);

            // x advances only after a panel is drawn, so skipped effects leave no gaps.
            x += iconSize + gap + 4;
        }
    }
}
