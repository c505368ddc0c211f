/*
 * Keeps a process-wide registry of entity types keyed by string ID and resolves their textures,
 * falling back to the "Player" texture when a lookup fails. PlayerAvatarManager finds a character
 * sprite root on disk and maps player numbers to sprite folders. It looks for hi-res Characters
 * first, then Characters, then Manually grouped, searching beside the application and then upward
 * from the working directory. Initialize fills the static paths and folder list that
 * SetPlayerCharacter and the lookup methods read, so it must run first, and it rescans whenever
 * Textures.UseHiRes changes. PlayerBio, PlayerSpecialAbility and PlayerBioStats are JSON-mapped
 * records whose defaults apply when properties are absent.
 */
namespace Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json;
using SkiaSharp;

public static class Entities
{
    /// <summary>
    /// Static, so every caller shares one registry for the life of the process.
    /// </summary>
    static Dictionary<String, EntityType> entities = new Dictionary<string, EntityType>();

    /// <summary>
    /// Acts as an upsert: registering an existing ID replaces its type, so the last registration
    /// wins.
    /// </summary>
    public static void AddEntity(String ID, EntityType type)
    {
        if (entities.ContainsKey(ID))
        {
            entities[ID] = type;
            return;
        }
        entities.Add(ID, type);
    }
    /// <summary>
    /// An unknown ID yields null instead of the KeyNotFoundException a direct indexer would throw.
    /// </summary>
    public static EntityType? GetEntity(String ID)
    {
        if (!entities.ContainsKey(ID))
        {
            return null;
        }
        return entities[ID];
    }

    /// <summary>
    /// An unknown ID, or any exception from indexing the type's Texture collection or from
    /// Textures.GetTexture, is logged and answered with the "Player" texture; only the fallback
    /// call inside the catch can still throw to the caller.
    /// </summary>
    public static System.Drawing.Bitmap GetTexture(string ID, int index)
    {
        try
        {
            if (!entities.ContainsKey(ID))
            {
                Console.WriteLine($"[ERROR] Entity type '{ID}' not found in Entities dictionary");
                return Textures.GetTexture("Player");
            }
            return Textures.GetTexture(entities[ID].Texture[index]);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] Failed to get texture for entity '{ID}': {ex.Message}");
            return Textures.GetTexture("Player");
        }
    }
}

public class PlayerAvatarManager
{
    /// <summary>
    /// Player number to absolute sprite folder; in manual mode the keys are 1 to 4.
    /// </summary>
    static Dictionary<int, string> playerAvatarPaths = new();
    /// <summary>
    /// In Characters mode this holds every character subfolder; in manual mode it holds only the
    /// matched PlayerN folders.
    /// </summary>
    static List<string> avatarFolders = new();
    /// <summary>
    /// Non-null only when a Characters root (hi-res or standard) was found; when null, folder
    /// lookups fall through to the avatarFolders name search.
    /// </summary>
    static string? _charactersBasePath = null;
    static bool _initialized = false;
    /// <summary>
    /// The UseHiRes value seen at the last scan, compared on each call to detect a change.
    /// </summary>
    static bool _lastUseHiRes = false;

    public static void Initialize()
    {
        // Reset initialization if UseHiRes setting changed
        if (_initialized && _lastUseHiRes != Textures.UseHiRes)
        {
            // Clearing all three caches also drops mappings made by SetPlayerCharacter, so players
            // must be reassigned after the hi-res setting changes.
            _initialized = false;
            playerAvatarPaths.Clear();
            avatarFolders.Clear();
            _charactersBasePath = null;
        }

        if (_initialized) return;
        // The flag is set before scanning, so a scan that finds no folder is not retried until
        // UseHiRes changes.
        _initialized = true;
        _lastUseHiRes = Textures.UseHiRes;

        string currentDir = Directory.GetCurrentDirectory();
        string? charactersPath = null;
        string? manuallyGroupedPath = null;

        Console.WriteLine($"[AVATAR] Initializing PlayerAvatarManager");
        Console.WriteLine($"[AVATAR] Current directory: {currentDir}");

        // First, try to find from the application base directory (where DLL runs from)
        string baseDir = AppContext.BaseDirectory;
        
        // Check for Hi-res characters first if UseHiRes is enabled
        if (Textures.UseHiRes)
        {
            string hiResCharactersBase = Path.Combine(baseDir, "Textures", "Hi-res", "Characters");
            if (Directory.Exists(hiResCharactersBase))
            {
                charactersPath = hiResCharactersBase;
                Console.WriteLine($"[AVATAR] Found Hi-res Characters folder via BaseDirectory: {charactersPath}");
            }
        }
        
        if (charactersPath == null)
        {
            string charactersBase = Path.Combine(baseDir, "Textures", "Characters");
            if (Directory.Exists(charactersBase))
            {
                charactersPath = charactersBase;
                Console.WriteLine($"[AVATAR] Found Characters folder via BaseDirectory: {charactersPath}");
            }
        }
        
        // Manually grouped beside the application is only considered when no Characters root
        // exists there.
        if (charactersPath == null)
        {
            // Try Manually grouped as fallback
            string manuallyGroupedBase = Path.Combine(baseDir, "Textures", "Manually grouped");
            if (Directory.Exists(manuallyGroupedBase))
            {
                manuallyGroupedPath = manuallyGroupedBase;
                Console.WriteLine($"[AVATAR] Found Manually grouped folder via BaseDirectory: {manuallyGroupedPath}");
            }
        }

        // Fallback: search from current working directory up
        if (charactersPath == null && manuallyGroupedPath == null)
        {
            // Walks up at most 12 levels. For example, from /a/b/bin it checks bin, then b, then
            // a, stopping at the first level where any candidate exists.
            for (int i = 0; i < 12; i++)
            {
                // Check for Hi-res Characters folder in current working directory (if enabled)
                if (Textures.UseHiRes)
                {
                    string hiResCharactersBase = Path.Combine(currentDir, "Textures", "Hi-res", "Characters");
                    if (Directory.Exists(hiResCharactersBase))
                    {
                        charactersPath = hiResCharactersBase;
                        Console.WriteLine($"[AVATAR] Found Hi-res Characters folder at: {charactersPath}");
                    }
                }

                // Check for Characters folder in current working directory (standard)
                if (charactersPath == null)
                {
                    string charactersBase = Path.Combine(currentDir, "Textures", "Characters");
                    if (Directory.Exists(charactersBase))
                    {
                        charactersPath = charactersBase;
                        Console.WriteLine($"[AVATAR] Found Characters folder at: {charactersPath}");
                    }
                }

                // Check for Manually grouped folder in current working directory (fallback)
                string manuallyGroupedBase = Path.Combine(currentDir, "Textures", "Manually grouped");
                // This check runs even when a Characters root was found at the same level; both
                // may be set, and the Characters root wins below.
                if (Directory.Exists(manuallyGroupedBase))
                {
                    manuallyGroupedPath = manuallyGroupedBase;
                    Console.WriteLine($"[AVATAR] Found Manually grouped folder at: {manuallyGroupedPath}");
                }

                if (charactersPath != null || manuallyGroupedPath != null)
                    break;

                DirectoryInfo? parent = Directory.GetParent(currentDir);
                // Reaching the file-system root ends the walk early.
                if (parent == null)
                    break;
                currentDir = parent.FullName;
            }
        }

        // Store the characters base path for later use
        _charactersBasePath = charactersPath;

        // Precedence: a Characters root beats Manually grouped, because _charactersBasePath was
        // already taken from charactersPath alone.
        string? spritesPath = charactersPath ?? manuallyGroupedPath;
        if (spritesPath == null)
        {
            Console.WriteLine($"[AVATAR] ERROR: No sprite folder found");
            // Returns with _initialized still true and both collections empty, so every later
            // folder lookup returns null.
            return;
        }

        // Get all character folders
        List<string> characterFolders = Directory.GetDirectories(spritesPath)
            .Select(d => Path.GetFullPath(d))
            .ToList();

        Console.WriteLine($"[AVATAR] Found {characterFolders.Count} subdirectories in {spritesPath}");

        // Don't map any player to a default character - wait for bio selection
        if (characterFolders.Count == 0)
            return;

        // If using Characters folder, don't auto-assign - wait for bio selection
        if (charactersPath != null)
        {
            // Replaces the list wholesale and maps no player; players get folders only through
            // SetPlayerCharacter.
            avatarFolders = characterFolders;
            Console.WriteLine($"[AVATAR] Using Characters folder - awaiting character selection");
            return;
        }

        // For Manually grouped folder, map Player1-4 folders directly
        for (int i = 1; i <= 4; i++)
        {
            // The match ignores case. A folder named "player2" maps player 2, and missing numbers
            // stay unmapped. Paths are already absolute from the Select above.
            string folderName = $"Player{i}";
            string? matchingFolder = characterFolders
                .FirstOrDefault(d => Path.GetFileName(d).Equals(folderName, StringComparison.OrdinalIgnoreCase));
            
            if (matchingFolder != null)
            {
                avatarFolders.Add(matchingFolder);
                playerAvatarPaths[i] = matchingFolder;
                Console.WriteLine($"[AVATAR] Player {i} -> {Path.GetFileName(matchingFolder)}");
            }
        }
    }

    /// <summary>
    /// Null or empty input leaves any existing mapping for the player untouched.
    /// </summary>
    public static void SetPlayerCharacter(int playerNumber, string spriteFolder)
    {
        if (string.IsNullOrEmpty(spriteFolder))
        {
            // Don't auto-assign when no character selected - wait for bio selection
            return;
        }

        // If using Characters folder, set path to the folder under Characters
        if (_charactersBasePath != null)
        {
            string characterPath = Path.Combine(_charactersBasePath, spriteFolder);
            if (Directory.Exists(characterPath))
            {
                // Stored normalized through GetFullPath, unlike the unnormalized path
                // GetCharacterSpriteFolder returns.
                playerAvatarPaths[playerNumber] = Path.GetFullPath(characterPath);
                Console.WriteLine($"[AVATAR] SetPlayerCharacter({playerNumber}) -> {spriteFolder}");
                return;
            }
        }

        // Find matching character folder
        string? characterFolder = avatarFolders.FirstOrDefault(d => 
            Path.GetFileName(d).Equals(spriteFolder, StringComparison.OrdinalIgnoreCase));

        // If neither the direct path nor the case-insensitive name search finds the folder,
        // nothing changes and nothing is logged. The name search can still succeed on a
        // case-sensitive file system where the exact-case Directory.Exists check failed.
        if (characterFolder != null)
        {
            playerAvatarPaths[playerNumber] = characterFolder;
            Console.WriteLine($"[AVATAR] SetPlayerCharacter({playerNumber}) -> {spriteFolder}");
        }
    }

    /// <summary>
    /// Resolves a folder name the same way SetPlayerCharacter does, but stores nothing and reads no
    /// player mapping.
    /// </summary>
    public static string? GetCharacterSpriteFolder(string spriteFolder)
    {
        if (string.IsNullOrEmpty(spriteFolder))
            return null;

        // Check if using Characters folder
        if (_charactersBasePath != null)
        {
            string characterPath = Path.Combine(_charactersBasePath, spriteFolder);
            if (Directory.Exists(characterPath))
                return characterPath;
        }

        // Find matching character folder in manually grouped
        return avatarFolders.FirstOrDefault(d => 
            Path.GetFileName(d).Equals(spriteFolder, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Logs every call, hit or miss.
    /// </summary>
    public static string? GetPlayerAvatarFolder(int playerNumber)
    {
        if (playerAvatarPaths.ContainsKey(playerNumber))
        {
            string path = playerAvatarPaths[playerNumber];
            Console.WriteLine($"[AVATAR] GetPlayerAvatarFolder({playerNumber}) ? {path}");
            return path;
        }

        Console.WriteLine($"[AVATAR] GetPlayerAvatarFolder({playerNumber}) ? NULL (not found)");
        return null;
    }

    /// <summary>
    /// Searches only one level of subfolders. Each subfolder's PNGs are sorted by path and come
    /// before the folder's own sorted PNGs. Subfolders follow the order Directory.GetDirectories
    /// returns. Any IO exception yields an empty list rather than a partial one.
    /// </summary>
    public static List<string> GetAvatarSpritesForPlayer(int playerNumber)
    {
        string? folder = GetPlayerAvatarFolder(playerNumber);
        if (folder == null)
        {
            return new List<string>();
        }

        try
        {
            // Get sprite files from the character folder and its subfolders (like Base)
            List<string> sprites = new List<string>();
            
            // Get sprites from subfolders first (e.g., Base folder)
            foreach (string subfolder in Directory.GetDirectories(folder))
            {
                List<string> subfolderSprites = Directory.GetFiles(subfolder, "*.png")
                    .OrderBy(f => f)
                    .ToList();
                sprites.AddRange(subfolderSprites);
            }
            
            // Then get sprites directly in the character folder
            List<string> directSprites = Directory.GetFiles(folder, "*.png")
                .OrderBy(f => f)
                .ToList();
            sprites.AddRange(directSprites);
            
            Console.WriteLine($"[AVATAR] GetAvatarSpritesForPlayer({playerNumber}): Found {sprites.Count} total PNG files (including subfolders)");
            return sprites;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AVATAR] GetAvatarSpritesForPlayer({playerNumber}): ERROR - {ex.Message}");
            return new List<string>();
        }
    }

    /// <summary>
    /// An unmapped player gets a synthetic name, for example 3 becomes "Player3"; otherwise it is
    /// the folder's last path segment.
    /// </summary>
    public static string GetPlayerAvatarName(int playerNumber)
    {
        string? folder = GetPlayerAvatarFolder(playerNumber);
        if (folder == null)
        {
            return $"Player{playerNumber}";
        }
        return Path.GetFileName(folder);
    }
}

/// <summary>
/// JSON keys are the camelCase names in the attributes; string properties default to empty rather
/// than null.
/// </summary>
public class PlayerBio
{
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public int Id { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string Name { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("avatar")]
    public string Avatar { get; set; } = "";
    /// <summary>
    /// Kept as a raw JsonElement so the JSON may hold the age as either a number or a string.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("age")] public System.Text.Json.JsonElement Age { get; set; }
    /// <summary>
    /// For example, 30 gives "30" and "ancient" gives "ancient". A missing property leaves the
    /// default element with kind Undefined, and that or a JSON null gives "unknown".
    /// </summary>
    public string AgeDisplay => Age.ValueKind == JsonValueKind.Number ? Age.GetInt32().ToString() : Age.ValueKind == JsonValueKind.String ? Age.GetString() ?? "unknown" : "unknown";
    [System.Text.Json.Serialization.JsonPropertyName("gender")]
    public string Gender { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("species")]
    public string Species { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("occupation")]
    public string Occupation { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("backstory")]
    public string Backstory { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("spriteFolder")]
    public string SpriteFolder { get; set; } = "";
    /// <summary>
    /// Nullable, so an omitted property stays null instead of taking an empty default.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("startingWeapon")]
    public string? StartingWeapon { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("stats")]
    public PlayerBioStats? Stats { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("specialAbility")]
    public PlayerSpecialAbility? SpecialAbility { get; set; }
}

/// <summary>
/// Every property has a default, so a partially specified ability object keeps defaults for the
/// keys it omits.
/// </summary>
public class PlayerSpecialAbility
{
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public string Id { get; set; } = "adaptive_survivor";
    [System.Text.Json.Serialization.JsonPropertyName("name")]
    public string Name { get; set; } = "Adaptive Survivor";
    [System.Text.Json.Serialization.JsonPropertyName("description")]
    public string Description { get; set; } = "No special effect.";
    [System.Text.Json.Serialization.JsonPropertyName("details")]
    public List<string> Details { get; set; } = new();
    /// <summary>
    /// Defaults of 1.0 for the multipliers and 0 for the bonuses are used whenever the JSON leaves
    /// these keys out.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("fallDamageMultiplier")]
    public double FallDamageMultiplier { get; set; } = 1.0;
    [System.Text.Json.Serialization.JsonPropertyName("healingMultiplier")]
    public double HealingMultiplier { get; set; } = 1.0;
    [System.Text.Json.Serialization.JsonPropertyName("ammoBonus")]
    public int AmmoBonus { get; set; } = 0;
    [System.Text.Json.Serialization.JsonPropertyName("rareAmmoBonus")]
    public int RareAmmoBonus { get; set; } = 0;
}

/// <summary>
/// Omitted keys fall back to 10 strength, 10 stamina and 100 max health.
/// </summary>
public class PlayerBioStats
{
    [System.Text.Json.Serialization.JsonPropertyName("strength")]
    public int Strength { get; set; } = 10;
    [System.Text.Json.Serialization.JsonPropertyName("stamina")]
    public int Stamina { get; set; } = 10;
    [System.Text.Json.Serialization.JsonPropertyName("maxHealth")]
    public int MaxHealth { get; set; } = 100;
}
