using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Common.Items
{
    /// <summary>
    /// Container for the item boxes of a map.
    /// </summary>
    public class MapItemBoxes
    {
        /// <summary>
        /// Fixes the JSON key as lowercase "boxes" whatever naming policy the serializer is given.
        /// </summary>
        [JsonPropertyName("boxes")]
        public List<ItemBoxData> Boxes { get; set; } = new List<ItemBoxData>();

        /// <summary>
        /// Replaces the contents of itemBoxes with the boxes of a levelmap_itemboxes.json file,
        /// each item resolved through ItemCatalog; ids it cannot resolve are dropped. The map
        /// editor and the game's ItemBoxManager both read boxes through this.
        /// </summary>
        public static void Load(string path, Dictionary<(int floor, int x, int y), List<ItemDefinition>> itemBoxes)
        {
            itemBoxes.Clear();
            if (!File.Exists(path)) return;
            // Any read or parse failure leaves whatever boxes were added before the fault, and no
            // error is reported.
            try
            {
                var json = File.ReadAllText(path);
                var data = JsonSerializer.Deserialize<MapItemBoxes>(json);
                if (data == null) return;
                foreach (var box in data.Boxes)
                {
                    var items = new List<ItemDefinition>();
                    foreach (var r in box.Items)
                    {
                        var item = ItemCatalog.Resolve(r);
                        if (item != null) items.Add(item);
                    }
                    // A repeated (floor, x, y) in the file overwrites the earlier box.
                    itemBoxes[(box.Floor, box.X, box.Y)] = items;
                }
            }
            catch { }
        }
    }
}
