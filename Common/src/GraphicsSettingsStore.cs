/*
 * Stores one graphics preset as indented JSON in Settings/graphics.json under the writable data
 * path, and applies a preset to the rendering and texture settings. Load and Save swallow every
 * error, so a missing or broken file gives the default High preset. Only Medium and High are
 * accepted; NormalizePreset turns any other value into High both on load and on apply.
 */
using System.IO;
using System.Text.Json;
using Common.Platform;
using Common.Rendering;

namespace Common;

public sealed class GraphicsSettingsData
{
    public GraphicsPresetMode Preset { get; set; } = GraphicsPresetMode.High;
}

public static class GraphicsSettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private static string SettingsFilePath => Path.Combine(PlatformInfo.GetWritableDataPath(), "Settings", "graphics.json");

    public static GraphicsSettingsData Load()
    {
        try
        {
            if (!File.Exists(SettingsFilePath))
            {
                return new GraphicsSettingsData();
            }

            string json = File.ReadAllText(SettingsFilePath);
            // A file containing the JSON literal null deserializes to null, so the fallback
            // creates defaults instead of returning null.
            GraphicsSettingsData data = JsonSerializer.Deserialize<GraphicsSettingsData>(json, JsonOptions) ?? new GraphicsSettingsData();
            data.Preset = NormalizePreset(data.Preset);
            return data;
        }
        catch
        {
            return new GraphicsSettingsData();
        }
    }

    public static void Save(GraphicsSettingsData data)
    {
        try
        {
            string dir = Path.GetDirectoryName(SettingsFilePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            string json = JsonSerializer.Serialize(data, JsonOptions);
            File.WriteAllText(SettingsFilePath, json);
        }
        catch
        {
            // ignore persistence errors
        }
    }

    /// <summary>
    /// For example, a stored Low becomes High, while Medium stays Medium.
    /// </summary>
    private static GraphicsPresetMode NormalizePreset(GraphicsPresetMode preset)
    {
        return preset == GraphicsPresetMode.Medium || preset == GraphicsPresetMode.High
            ? preset
            : GraphicsPresetMode.High;
    }

    public static void ApplyPreset(GraphicsPresetMode preset)
    {
        // Medium gives 640x400 with hi-res textures capped at 128; every other preset ends up in
        // the High branch with 960x600 and a cap of 256.
        preset = NormalizePreset(preset);
        if (preset == GraphicsPresetMode.Medium)
        {
            RenderingConfig.Resolution = new Vector2(640d, 400d);
            Textures.UseHiRes = true;
            Textures.MaxHiResTextureDimension = 128;
        }
        else
        {
            RenderingConfig.Resolution = new Vector2(960d, 600d);
            Textures.UseHiRes = true;
            Textures.MaxHiResTextureDimension = 256;
        }
    }
}
