using System.Text.Json.Serialization;

namespace Common.Enemies;

/// <summary>
/// Root object for enemies.json — a list of enemy definitions.
/// </summary>
public class EnemyDefinitionList
{
    /// <summary>
    /// A file without an "enemies" key yields an empty list, not null.
    /// </summary>
    [JsonPropertyName("enemies")]
    public List<EnemyDefinition> Enemies { get; set; } = new();
}
