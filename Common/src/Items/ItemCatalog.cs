using System.Text.Json;
using System.Text.Json.Serialization;

namespace Common.Items;

/// <summary>
/// A stored pointer to a catalogue item: only its id.
/// </summary>
public class ItemReference
{
    public string Id { get; set; } = "";
}

/// <summary>
/// The id → item catalogue, read once from Data/Items.json ({"items":[{"kind":"weapon","id":...}]}).
/// </summary>
public static class ItemCatalog
{
    private static Dictionary<string, ItemDefinition>? _items;

    private class ItemCatalogFile
    {
        public List<ItemDefinition> Items { get; set; } = new();
    }

    /// <summary>
    /// A fresh copy of the catalogue item, or null when the id is not in the catalogue.
    /// </summary>
    public static ItemDefinition? Resolve(ItemReference reference)
    {
        _items ??= Load();
        return _items.TryGetValue(reference.Id, out var item) ? item.Clone() : null;
    }

    /// <summary>
    /// Looks in the working folder first, then beside the program, like the enemy definitions. A
    /// missing or unreadable file leaves the catalogue empty.
    /// </summary>
    private static Dictionary<string, ItemDefinition> Load()
    {
        var items = new Dictionary<string, ItemDefinition>();
        string jsonPath = Path.Combine("Data", "Items.json");
        if (!File.Exists(jsonPath))
            jsonPath = Path.Combine(AppContext.BaseDirectory, "Data", "Items.json");
        if (!File.Exists(jsonPath))
        {
            Console.WriteLine("[ITEMS] Items.json not found");
            return items;
        }
        try
        {
            var options = new JsonSerializerOptions(JsonSerializerDefaults.Web);
            options.Converters.Add(new JsonStringEnumConverter());
            var file = JsonSerializer.Deserialize<ItemCatalogFile>(File.ReadAllText(jsonPath), options);
            foreach (var item in file?.Items ?? new())
                items[item.Id] = item;
        }
        catch (Exception ex)
        {
            Console.WriteLine("[ITEMS] Failed to load Items.json: " + ex.Message);
        }
        return items;
    }
}
