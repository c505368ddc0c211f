namespace Common;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

/// <summary>
/// Reads the character bios from Data/PlayerBios.json, a JSON array of PlayerBio, looked for in the
/// working directory and then beside the program.
/// </summary>
public static class PlayerBioLoader
{
    public static List<PlayerBio> Load()
    {
        string jsonPath = Path.Combine("Data", "PlayerBios.json");
        if (!File.Exists(jsonPath))
            jsonPath = Path.Combine(AppContext.BaseDirectory, "Data", "PlayerBios.json");
        if (!File.Exists(jsonPath))
        {
            Console.WriteLine("[BIO] PlayerBios.json not found");
            return new List<PlayerBio>();
        }
        try
        {
            return JsonSerializer.Deserialize<List<PlayerBio>>(File.ReadAllText(jsonPath)) ?? new List<PlayerBio>();
        }
        catch (Exception ex)
        {
            Console.WriteLine("[BIO] Failed to load PlayerBios.json: " + ex.Message);
            return new List<PlayerBio>();
        }
    }
}
