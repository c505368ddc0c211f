/*
 * Picks one looping ambient track from where the players are, and plays it through MusicPlayer
 * only when that choice changes. Update gets the worlds from the GetActiveWorlds callback and
 * ranks water over an outdoor sky over inside. The last choice is kept in a static field, and
 * Reset clears it.
 */
namespace Common;

using System;
using System.Collections.Generic;
using System.IO;

public static class AmbientSoundManager
{
    private static AmbientState _currentState = AmbientState.None;
    // Check for MP3, fall back to WAV
    private static readonly string WaterTrackMp3 = Path.Combine("Sound", "Background", "urwater.mp3");
    private static readonly string WaterTrackWav = Path.Combine("Sound", "Background", "urwater.wav");
    private static readonly string OutsideTrack = Path.Combine("Sound", "Background", "ambient_with_thunder.wav");
    private static readonly string InsideTrack = Path.Combine("Sound", "Background", "ambient.wav");

    /// <summary>
    /// Only the MP3 path is checked on disk; the WAV path is returned without a check.
    /// </summary>
    private static string ResolveWaterTrack()
    {
        if (File.Exists(WaterTrackMp3))
            return WaterTrackMp3;
        return WaterTrackWav; // fallback
    }

    public static bool Muted { get; set; } = false;

    public static Func<IEnumerable<IGameWorld>>? GetActiveWorlds { get; set; }

    public static void Update()
    {
        // While muted the state is not updated, so no track starts until a later unmuted call sees
        // a change.
        if (Muted) return;
        var worlds = GetActiveWorlds?.Invoke();
        if (worlds == null)
            return;

        var anyOutside = false;
        var anyInWater = false;
        foreach (var world in worlds)
        {
            if (world == null || world.IsDead) continue;

            // Snaps the position down to the block grid to match the water map keys; with
            // BlockSize 32, an X of 70 gives floor(2.19) * 32 = 64.
            var zoneKey = new Vector2(
                Math.Floor(world.PlayerPos.X / world.BlockSize) * world.BlockSize,
                Math.Floor(world.PlayerPos.Y / world.BlockSize) * world.BlockSize);
            if (world.WaterZoneMap.ContainsKey(zoneKey))
                anyInWater = true;

            if (world.CurrentSkyTexture != null &&
                world.CurrentSkyTexture.StartsWith("Outdoor", StringComparison.Ordinal))
                anyOutside = true;
        }

        var targetState = anyInWater ? AmbientState.Water
                        : anyOutside ? AmbientState.Outside
                        : AmbientState.Inside;

        // Playing only on a change keeps the looping track from restarting on every call.
        if (targetState != _currentState)
        {
            _currentState = targetState;
            var track = targetState switch
            {
                AmbientState.Water => ResolveWaterTrack(),
                AmbientState.Outside => OutsideTrack,
                _ => InsideTrack
            };
            MusicPlayer.Play(track, looping: true);
        }
    }

    // Reset state when exiting game so next session plays correctly
    public static void Reset()
    {
        // None is never chosen as a target, so the next Update always plays a track.
        _currentState = AmbientState.None;
    }

    private enum AmbientState
    {
        None,
        Inside,
        Outside,
        Water
    }
}
