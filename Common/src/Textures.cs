namespace Common;

using System.Collections.Concurrent;
using Common.Platform;

/// <summary>
/// The texture cache that walls, entities, enemies and the HUD draw from. A texture id names the
/// image Textures/&lt;id&gt;.png (Textures/Hi-res/&lt;id&gt;.png when UseHiRes is on and that file
/// exists); code can also place a bitmap under an id. An id with no image reads as a blank
/// placeholder, so a missing file never stops a frame.
/// </summary>
public static class Textures
{
    private const int PlaceholderSize = 64;

    // Frames are drawn on the render thread while games update theirs.
    private static readonly ConcurrentDictionary<string, Bitmap> _cache = new();
    private static readonly ConcurrentDictionary<string, bool> _placeholders = new();

    /// <summary>
    /// Loaded images and placeholders are cached per mode: switching it reloads everything.
    /// </summary>
    public static bool UseHiRes
    {
        get => _useHiRes;
        set { if (_useHiRes != value) { _useHiRes = value; _cache.Clear(); _placeholders.Clear(); } }
    }
    private static bool _useHiRes;

    /// <summary>
    /// Hi-res images larger than this on either side are scaled down to fit when loaded.
    /// </summary>
    public static int MaxHiResTextureDimension
    {
        get => _maxHiResTextureDimension;
        set { if (_maxHiResTextureDimension != value) { _maxHiResTextureDimension = value; _cache.Clear(); _placeholders.Clear(); } }
    }
    private static int _maxHiResTextureDimension = 256;

    public static string ResolveAssetPath(string relativePath) => PlatformInfo.ResolveAssetPath(relativePath);

    /// <summary>
    /// Swaps a path under Textures/ for its Textures/Hi-res/ twin when UseHiRes is on and the twin
    /// exists; otherwise the path comes back unchanged.
    /// </summary>
    public static string ResolveTexturePath(string path)
    {
        string prefix = "Textures" + Path.DirectorySeparatorChar;
        if (!UseHiRes || !path.StartsWith(prefix))
            return path;
        string hiRes = Path.Combine("Textures", "Hi-res", path.Substring(prefix.Length));
        return File.Exists(ResolveAssetPath(hiRes)) ? hiRes : path;
    }

    /// <summary>
    /// True when the id has a bitmap: one placed by code or an image file.
    /// </summary>
    public static bool HasTexture(string id)
    {
        if (_cache.ContainsKey(id))
            return !_placeholders.ContainsKey(id);
        return File.Exists(ResolveAssetPath(ResolveTexturePath(FileFor(id))));
    }

    public static Bitmap GetTexture(string id)
    {
        return _cache.GetOrAdd(id, Load);
    }

    /// <summary>
    /// Places a bitmap under an id, replacing whatever was there (e.g. the player's current
    /// animation frame).
    /// </summary>
    public static void LoadTextureBitmap(string id, Bitmap bitmap)
    {
        _cache[id] = bitmap;
        _placeholders.TryRemove(id, out _);
    }

    private static string FileFor(string id) => Path.Combine("Textures", id + ".png");

    private static Bitmap Load(string id)
    {
        string relative = ResolveTexturePath(FileFor(id));
        string path = ResolveAssetPath(relative);
        if (File.Exists(path))
        {
            try
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var bmp = new Bitmap(fs);
                int max = MaxHiResTextureDimension;
                bool hiRes = relative != FileFor(id);
                if (!hiRes || (bmp.Width <= max && bmp.Height <= max))
                    return bmp;
                double scale = Math.Min((double)max / bmp.Width, (double)max / bmp.Height);
                var scaled = new Bitmap(Math.Max(1, (int)(bmp.Width * scale)), Math.Max(1, (int)(bmp.Height * scale)));
                using (var g = Graphics.FromImage(scaled))
                    g.DrawImage(bmp, 0, 0, scaled.Width, scaled.Height);
                bmp.Dispose();
                return scaled;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[TEXTURE] Failed to load '{id}' from {path}: {ex.Message}");
            }
        }
        // A transparent placeholder; HasTexture still answers false for it.
        _placeholders[id] = true;
        return new Bitmap(PlaceholderSize, PlaceholderSize);
    }
}
