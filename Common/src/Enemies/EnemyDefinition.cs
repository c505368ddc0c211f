/*
 * Holds one enemy type's stats as read from JSON, with a default used for any missing key; each
 * EnemyInstance starts with CurrentHealth from Health and derives its timings from Speed and
 * Intelligence.
 */
using System.Text.Json.Serialization;

namespace Common.Enemies;

/// <summary>
/// Raw enemy definition from JSON data file.
/// Immutable template — loaded once at game startup.
/// </summary>
public class EnemyDefinition
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("health")]
    public int Health { get; set; } = 50;

    [JsonPropertyName("attackDamage")]
    public int AttackDamage { get; set; } = 10;

    /// <summary>
    /// Compared against a distance in tiles, not pixels.
    /// </summary>
    [JsonPropertyName("attackRange")]
    public double AttackRange { get; set; } = 1.0;

    /// <summary>
    /// Default 0.8 gives 250 / 0.8 = 312.5 ms per move; values at or below 0.01 use fixed slow
    /// durations.
    /// </summary>
    [JsonPropertyName("speed")]
    public double Speed { get; set; } = 0.8;

    /// <summary>
    /// Default 0.4 gives a detection range of 3 + 2.8 = 5.8 tiles and a reaction delay of 2000 -
    /// 720 = 1280 ms.
    /// </summary>
    [JsonPropertyName("intelligence")]
    public double Intelligence { get; set; } = 0.4;

    [JsonPropertyName("attackCooldownMs")]
    public int AttackCooldownMs { get; set; } = 2000;

    [JsonPropertyName("textureFolder")]
    public string TextureFolder { get; set; } = "";

    [JsonPropertyName("stationary")]
    public bool Stationary { get; set; } = false;
}
