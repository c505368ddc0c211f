using System.Collections.Generic;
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
    }
}
