using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Common.Platform;
using Common.Rendering;
using Common.SaveSystem;

namespace Common;

public partial class Form1 : Form, Common.Bot.IBotEnvironment
{
    // How long the game-over screen stays before the level is left.
    private const int GameOverDisplayMs = 4000;

    /// <summary>
    /// The frame thread of the WinForms path: it updates the games and shows each frame in the
    /// picture box. While SDL mode is active (the default) RunSDL's loop does both, so the thread
    /// ends at once.
    /// </summary>
    private void Draw()
    {
        while (!_sdlModeActive && !IsDisposed)
        {
            int w = Math.Max(1, pictureBox.Width), h = Math.Max(1, pictureBox.Height);
            Bitmap frame;
            if (_screenMode == ScreenMode.WorldMap && _worldMapScreen != null)
            {
                _worldMapScreen.Update(w, h);
                if (_worldMapScreen.LevelSelected)
                {
                    int selected = _worldMapScreen.SelectedLevel;
                    _worldMapScreen.LevelSelected = false;
                    BeginInvoke(new Action(() => OnWorldMapLevelSelected?.Invoke(selected)));
                    continue;
                }
                if (_worldMapScreen.Cancelled)
                {
                    _worldMapScreen.Cancelled = false;
                    BeginInvoke(new Action(() => OnWorldMapCancelled?.Invoke()));
                    continue;
                }
                frame = _worldMapScreen.Render(w, h);
            }
            else if (_screenMode == ScreenMode.Congratulations)
                frame = RenderCongratulationsFrame(w, h);
            else
            {
                if (!_isPaused && !_isLoadScreenActive)
                    UpdateGameStep();
                frame = RenderGameFrame();
            }

            BeginInvoke(new Action(() =>
            {
                var old = pictureBox.Image;
                displayBitmap = frame;
                pictureBox.Image = frame;
                old?.Dispose();
            }));
            Thread.Sleep(16);
        }
    }

    /// <summary>
    /// Ends this game window; the launcher then shows the title screen again.
    /// </summary>
    private void ReturnToTitleScreen()
    {
        demoCloseRequested = true;
        Close();
    }

    // ─── Graphics toggles (F4, F5, F6, F8) ───────────────────────────────────

    /// <summary>
    /// Hi-res modes: 0 = normal textures, 1 to 3 = hi-res textures capped at 64, 128 and 256
    /// pixels (2x, 4x and 8x).
    /// </summary>
    private void CycleHiResMode()
    {
        _hiResMode = (_hiResMode + 1) % 4;
        ApplyHiResMode();
        Console.WriteLine($"[GFX] Hi-res mode {_hiResMode}");
    }

    private void ApplyHiResMode()
    {
        Textures.UseHiRes = _hiResMode > 0;
        if (_hiResMode > 0)
            Textures.MaxHiResTextureDimension = 32 << _hiResMode;
    }

    private void CycleRenderResolutionMode()
    {
        _renderResolutionMode = (_renderResolutionMode + 1) % s_renderResolutionModes.Length;
        RenderingConfig.Resolution = s_renderResolutionModes[_renderResolutionMode];
        Console.WriteLine($"[GFX] Render resolution {RenderingConfig.Resolution.X}x{RenderingConfig.Resolution.Y}");
    }

    private void CycleWindowSizeMode()
    {
        _windowSizeMode = (_windowSizeMode + 1) % s_windowSizeModes.Length;
        WindowState = FormWindowState.Normal;
        ClientSize = s_windowSizeModes[_windowSizeMode];
        Console.WriteLine($"[GFX] Window size {ClientSize.Width}x{ClientSize.Height}");
    }

    /// <summary>
    /// Steps off, then through each preset, then off again. Turning the preset off puts back the
    /// render resolution and hi-res mode chosen with F5 and F4.
    /// </summary>
    private void CycleGraphicsPresetMode()
    {
        _graphicsPresetMode++;
        if (_graphicsPresetMode >= Enum.GetValues<GraphicsPresetMode>().Length)
            _graphicsPresetMode = -1;

        if (_graphicsPresetMode >= 0)
            GraphicsSettingsStore.ApplyPreset((GraphicsPresetMode)_graphicsPresetMode);
        else
        {
            RenderingConfig.Resolution = s_renderResolutionModes[_renderResolutionMode];
            ApplyHiResMode();
        }
        Console.WriteLine($"[GFX] Graphics preset {(_graphicsPresetMode >= 0 ? ((GraphicsPresetMode)_graphicsPresetMode).ToString() : "off")}");
    }

    // ─── Debug overlay (F3, then 1 copies it) ────────────────────────────────

    private string GetDebugInfo()
    {
        var lines = new List<string>();
        var games = isLocalMode && localModeGames.Count > 0 ? localModeGames.Values.ToList() : new List<Game> { localGame };
        foreach (var g in games)
        {
            lines.Add($"P{g.PlayerNumber} pos=({g.PlayerPos.X:F1},{g.PlayerPos.Y:F1}) cell=({(int)(g.PlayerPos.X / g.BlockSize)},{(int)(g.PlayerPos.Y / g.BlockSize)}) " +
                $"floor={g.CurrentFloor} angle={(double)g.PlayerAngle:F1} hp={g.Stats.CurrentHealth}/{g.Stats.MaxHealth}");
        }
        lines.Add($"level={CampaignProgress.CurrentLevel} res={RenderingConfig.Resolution.X}x{RenderingConfig.Resolution.Y} hires={_hiResMode} preset={_graphicsPresetMode} fog={Renderer3D.FogEnabled}");
        return string.Join(Environment.NewLine, lines);
    }

    private void CopyDebugInfoToClipboard()
    {
        string info = GetDebugInfo();
        SDL2.SDL_SetClipboardText(info);
        Console.WriteLine("[DEBUG] Copied to clipboard:" + Environment.NewLine + info);
    }

    // ─── Viewport setup ──────────────────────────────────────────────────────

    /// <summary>
    /// Turns the icons placed in viewports into the input assignments, then renumbers players in
    /// viewport order as the constructor does.
    /// </summary>
    private void ApplyViewportSetupAssignments()
    {
        _inputAssignments.Clear();
        for (int vp = 0; vp < _vpSetupAssignments.Length; vp++)
        {
            if (_vpSetupAssignments[vp] is int iconIndex)
            {
                ViewportSetupIcon icon = _vpSetupIcons[iconIndex];
                _inputAssignments.Add(new InputAssignment { ViewportIndex = vp, DeviceType = icon.Type, DeviceIndex = icon.DeviceIndex });
            }
        }

        MapInputAssignmentsToPlayers();
        gamepadPoller?.UpdateControllerMap(_controllerToPlayer.Count > 0 ? _controllerToPlayer : null);
        VpLog($"APPLY {string.Join(", ", _inputAssignments.Select(a => $"vp{a.ViewportIndex}={a.DeviceType}{a.DeviceIndex}"))}");
    }

    /// <summary>
    /// Quadrants are 0 top-left, 1 top-right, 2 bottom-left, 3 bottom-right; a move toward the
    /// centre is one toward the other column or the other row.
    /// </summary>
    private static bool IsMovementTowardCenter(int viewport, bool left, bool right, bool up, bool down)
    {
        bool leftColumn = viewport % 2 == 0;
        bool topRow = viewport < 2;
        return (leftColumn ? right : left) || (topRow ? down : up);
    }

    // ─── Frames ──────────────────────────────────────────────────────────────

    /// <summary>
    /// Players this window shows: the assigned ones, else every local game, else the local game.
    /// </summary>
    private List<Game> GetViewedGames()
    {
        if (isLocalMode && localModeGames.Count > 0)
        {
            var ids = assignedPlayers.Length > 0 ? assignedPlayers : localModeGames.Keys.OrderBy(k => k).ToArray();
            return ids.Where(localModeGames.ContainsKey).Select(id => localModeGames[id]).ToList();
        }
        return new List<Game> { localGame };
    }

    /// <summary>
    /// Remote players count through the dead set that health syncs keep.
    /// </summary>
    private bool AreAllPlayersDead()
    {
        IEnumerable<Game> games = isLocalMode && localModeGames.Count > 0 ? localModeGames.Values
            : sharedGames != null && sharedGames.Count > 0 ? sharedGames.Values
            : new[] { localGame };
        return games.All(g => g.IsDead || Renderer3D.DeadPlayers.Contains(g.PlayerNumber));
    }

    private static Bitmap NewRenderBitmap() =>
        new Bitmap((int)RenderingConfig.Resolution.X, (int)RenderingConfig.Resolution.Y);

    /// <summary>
    /// Shows "GAME OVER" for GameOverDisplayMs, then leaves the level once: a campaign goes back
    /// to the world map (rolled back to the autosave), any other game closes and asks the
    /// launcher to restart it.
    /// </summary>
    private Bitmap RenderGameOverFrame()
    {
        long now = Environment.TickCount64;
        if (_gameOverStartMs == 0)
            _gameOverStartMs = now;
        else if (!_gameOverExitTriggered && now - _gameOverStartMs >= GameOverDisplayMs)
        {
            _gameOverExitTriggered = true;
            if (OnWorldMapLevelSelected != null)
                PerformGoBackToWorldMap();
            else
            {
                GameOverRestartRequested = true;
                if (InvokeRequired) BeginInvoke(new Action(Close));
                else Close();
            }
        }

        var bmp = NewRenderBitmap();
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.Black);
        DrawCenteredText(g, "GAME OVER", bmp.Width, bmp.Height, bmp.Height / 2f, bmp.Height / 8f, Color.FromArgb(220, 30, 30));
        return bmp;
    }

    /// <summary>
    /// Up to four viewed players in a 2x2 grid (one player fills the frame, two sit side by side),
    /// each with its own HUD; viewports follow the viewport-to-player map when there is one.
    /// </summary>
    private Bitmap RenderMultiviewFrame()
    {
        var games = GetViewedGames();
        if (_viewportToPlayer.Count > 0)
        {
            games = games.OrderBy(g => _viewportToPlayer.Where(kv => kv.Value == g.PlayerNumber)
                .Select(kv => kv.Key).DefaultIfEmpty(int.MaxValue).First()).ToList();
        }
        games = games.Take(4).ToList();
        HudRenderer.LocalPlayerCount = games.Count;

        var bmp = NewRenderBitmap();
        int cols = games.Count > 1 ? 2 : 1;
        int rows = games.Count > 2 ? 2 : 1;
        int cellW = bmp.Width / cols, cellH = bmp.Height / rows;
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.Black);
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        for (int i = 0; i < games.Count; i++)
        {
            var game = games[i];
            using var view = DrawHud(Renderer3D.DrawFrame(game), game.PlayerNumber, game.PlayerAngle, game);
            g.DrawImage(view, new Rectangle(i % cols * cellW, i / cols * cellH, cellW, cellH));
        }
        return bmp;
    }

    /// <summary>
    /// The congratulations picture fitted into the frame, or the word itself when the picture is
    /// missing, with the hint that any key restarts.
    /// </summary>
    private Bitmap RenderCongratulationsFrame(int width, int height)
    {
        var bmp = new Bitmap(Math.Max(1, width), Math.Max(1, height));
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.Black);
        if (_congratulationsImage != null)
        {
            float scale = Math.Min(bmp.Width / (float)_congratulationsImage.Width, bmp.Height / (float)_congratulationsImage.Height);
            float w = _congratulationsImage.Width * scale, h = _congratulationsImage.Height * scale;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(_congratulationsImage, (bmp.Width - w) / 2f, (bmp.Height - h) / 2f, w, h);
        }
        else
            DrawCenteredText(g, "CONGRATULATIONS", bmp.Width, bmp.Height, bmp.Height * 0.4f, bmp.Height / 10f, Color.Gold);
        DrawCenteredText(g, "Press any key", bmp.Width, bmp.Height, bmp.Height * 0.9f, Math.Max(10f, bmp.Height / 30f), Color.White);
        return bmp;
    }

    /// <summary>
    /// The 3D frame is squeezed below the HUD's top bar and the HUD drawn around it, in the same
    /// order as the map viewer. The frame is copied into a new bitmap (the old one is disposed),
    /// since a bitmap cannot be drawn onto itself.
    /// </summary>
    private Bitmap DrawHud(Bitmap frame, int playerNumber, double angleDegrees, Game game)
    {
        if (!hudEnabled && !debugOverlayEnabled)
            return frame;

        int w = frame.Width, h = frame.Height;
        var bmp = new Bitmap(w, h);
        using (var g = Graphics.FromImage(bmp))
        {
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            if (hudEnabled)
            {
                int topBarH = HudRenderer.GetTopBarHeight(h);
                g.DrawImage(frame, new Rectangle(0, topBarH, w, h - topBarH), new Rectangle(0, 0, w, h), GraphicsUnit.Pixel);
                g.FillRectangle(Brushes.Black, 0, 0, w, topBarH);
                HudRenderer.DrawViewportFrame(g, w, h, playerNumber);
                HudRenderer.DrawPlayerPortrait(g, playerNumber, h);
                HudRenderer.DrawCategoryRotator(g, playerNumber, w, h);
                HudRenderer.DrawTopBarWeaponInfo(g, playerNumber, w, h, game);
                HudRenderer.DrawEquipmentPanel(g, playerNumber, w, h, game);
                HudRenderer.DrawHealthMeter(g, playerNumber, w, h, game);
                HudRenderer.DrawCompass(g, angleDegrees, w, h, playerNumber);
                HudRenderer.DrawActiveBuffs(g, playerNumber, w, h, game);
                HudRenderer.DrawTabContent(g, playerNumber, w, h, game);
                HudRenderer.DrawItemBoxPrompt(g, playerNumber, w, h, game);
                HudRenderer.DrawAccessCardPrompt(g, w, h, game);
                HudRenderer.DrawHealingTransferPrompt(g, w, h, game);
            }
            else
                g.DrawImage(frame, 0, 0, w, h);

            if (debugOverlayEnabled)
            {
                using var font = new Font("Consolas", Math.Max(8f, h / 50f), FontStyle.Regular, GraphicsUnit.Pixel);
                using var back = new SolidBrush(Color.FromArgb(160, 0, 0, 0));
                string info = GetDebugInfo();
                var size = g.MeasureString(info, font);
                g.FillRectangle(back, 0, h - size.Height - 4, size.Width + 8, size.Height + 4);
                using var text = new SolidBrush(Color.Lime);
                g.DrawString(info, font, text, 4, h - size.Height - 2);
            }
        }
        frame.Dispose();
        return bmp;
    }

    // ─── Overlays ────────────────────────────────────────────────────────────

    /// <summary>
    /// Darkened frame with the menu entries. The entry rectangles and the frame size are kept so
    /// mouse and touch input (which arrive in window pixels) can be mapped onto them.
    /// </summary>
    private void RenderPauseOverlay(Bitmap bmp)
    {
        int w = bmp.Width, h = bmp.Height;
        using var g = Graphics.FromImage(bmp);
        using var shade = new SolidBrush(Color.FromArgb(170, 0, 0, 0));
        g.FillRectangle(shade, 0, 0, w, h);
        DrawCenteredText(g, _isRemotePaused ? "PAUSED BY ANOTHER PLAYER" : "PAUSED", w, h, h * 0.2f, Math.Max(12f, h / 12f), Color.White);

        float itemH = Math.Max(12f, h / 14f);
        using var font = new Font("Segoe UI", itemH * 0.7f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var selBrush = new SolidBrush(Color.FromArgb(200, 40, 90, 140));
        using var itemBrush = new SolidBrush(Color.LightGray);
        var rects = new RectangleF[_pauseMenuItems.Length];
        float y = h * 0.35f;
        for (int i = 0; i < _pauseMenuItems.Length; i++)
        {
            var size = g.MeasureString(_pauseMenuItems[i], font);
            float itemW = Math.Max(w * 0.4f, size.Width + 20);
            rects[i] = new RectangleF((w - itemW) / 2f, y, itemW, itemH);
            if (i == _pauseSelectedIndex)
                g.FillRectangle(selBrush, rects[i].X, rects[i].Y, rects[i].Width, rects[i].Height);
            g.DrawString(_pauseMenuItems[i], font, i == _pauseSelectedIndex ? Brushes.White : itemBrush,
                (w - size.Width) / 2f, y + (itemH - size.Height) / 2f);
            y += itemH * 1.25f;
        }
        _pauseItemRects = rects;
        _pauseRenderWidth = w;
        _pauseRenderHeight = h;
    }

    /// <summary>
    /// The saves list around the selected entry, with the keys that load, delete and go back.
    /// </summary>
    private void RenderLoadOverlay(Bitmap bmp)
    {
        int w = bmp.Width, h = bmp.Height;
        using var g = Graphics.FromImage(bmp);
        using var shade = new SolidBrush(Color.FromArgb(200, 0, 0, 0));
        g.FillRectangle(shade, 0, 0, w, h);
        DrawCenteredText(g, "LOAD GAME", w, h, h * 0.1f, Math.Max(12f, h / 12f), Color.White);

        float rowH = Math.Max(10f, h / 16f);
        using var font = new Font("Segoe UI", rowH * 0.6f, FontStyle.Regular, GraphicsUnit.Pixel);
        using var selBrush = new SolidBrush(Color.FromArgb(200, 40, 90, 140));
        using var rowBrush = new SolidBrush(Color.LightGray);
        if (_loadSaves == null || _loadSaves.Count == 0)
            DrawCenteredText(g, "No saved games", w, h, h * 0.45f, rowH * 0.7f, Color.LightGray);
        else
        {
            int visible = Math.Max(1, (int)(h * 0.65f / rowH));
            int first = Math.Clamp(_loadSelectedIndex - visible / 2, 0, Math.Max(0, _loadSaves.Count - visible));
            float y = h * 0.22f;
            for (int i = first; i < Math.Min(_loadSaves.Count, first + visible); i++)
            {
                if (i == _loadSelectedIndex)
                    g.FillRectangle(selBrush, w * 0.1f, y, w * 0.8f, rowH);
                string text = SaveGameManager.GetSaveDescription(_loadSaves[i].Save);
                g.DrawString(text, font, i == _loadSelectedIndex ? Brushes.White : rowBrush, w * 0.1f + 6, y + rowH * 0.15f);
                y += rowH;
            }
        }
        DrawCenteredText(g, "Enter: load   Del: delete   Esc: back", w, h, h * 0.93f, Math.Max(8f, h / 30f), Color.Gray);
    }

    /// <summary>
    /// The four viewport boxes and every device icon at its position (screen-normalised), with
    /// the keys that confirm and cancel.
    /// </summary>
    private void RenderViewportSetupOverlay(Bitmap bmp)
    {
        int w = bmp.Width, h = bmp.Height;
        using var g = Graphics.FromImage(bmp);
        using var shade = new SolidBrush(Color.FromArgb(200, 0, 0, 0));
        g.FillRectangle(shade, 0, 0, w, h);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        DrawCenteredText(g, "VIEWPORT SETUP", w, h, h * 0.06f, Math.Max(10f, h / 16f), Color.White);

        float boxW = w * 0.3f, boxH = h * 0.3f;
        using var boxPen = new Pen(Color.FromArgb(200, 140, 170, 200), 2f);
        for (int vp = 0; vp < VpSetupCenters.Length; vp++)
        {
            float bx = VpSetupCenters[vp][0] * w - boxW / 2f, by = VpSetupCenters[vp][1] * h - boxH / 2f;
            if (_vpBoxImage != null)
                g.DrawImage(_vpBoxImage, bx, by, boxW, boxH);
            else
                g.DrawRectangle(boxPen, bx, by, boxW, boxH);
        }

        float iconSize = Math.Max(12f, h / 10f);
        using var font = new Font("Segoe UI", Math.Max(8f, iconSize / 4f), FontStyle.Bold, GraphicsUnit.Pixel);
        foreach (var icon in _vpSetupIcons)
        {
            float ix = icon.X * w - iconSize / 2f, iy = icon.Y * h - iconSize / 2f;
            var image = icon.Type == InputDeviceType.Controller ? _vpControllerImage : _vpKeyboardImage;
            if (image != null)
                g.DrawImage(image, ix, iy, iconSize, iconSize);
            else
                g.FillRectangle(Brushes.Gray, ix, iy, iconSize, iconSize);
            string label = (icon.Type == InputDeviceType.Controller ? "Pad " : "Keys ") + (icon.DeviceIndex + 1);
            var size = g.MeasureString(label, font);
            g.DrawString(label, font, Brushes.White, icon.X * w - size.Width / 2f, iy + iconSize);
        }
        DrawCenteredText(g, "Move each device into a viewport   Space/A: apply   Esc/B: cancel", w, h, h * 0.95f, Math.Max(8f, h / 32f), Color.Gray);
    }

    private static void DrawCenteredText(Graphics g, string text, int width, int height, float centerY, float fontSize, Color color)
    {
        using var font = new Font("Segoe UI", fontSize, FontStyle.Bold, GraphicsUnit.Pixel);
        using var brush = new SolidBrush(color);
        var size = g.MeasureString(text, font);
        g.DrawString(text, font, brush, (width - size.Width) / 2f, centerY - size.Height / 2f);
    }
}
