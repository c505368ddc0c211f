namespace Common;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Common.Items;

/// <summary>
/// A level's artifact pedestals and the gate door they open: a player standing on an empty
/// pedestal places one artifact from the inventory on it, and once every pedestal holds one the
/// gate door opens. Read by Load from the level's levelmap_artifactgate.json:
/// {"gateDoorFloor":0,"gateDoorX":9,"gateDoorY":4,"pedestals":[{"floor":0,"x":3,"y":2}, ...]}
/// </summary>
public class ArtifactGateManager
{
    public class Pedestal
    {
        public int Floor { get; set; }
        public int X { get; set; }
        public int Y { get; set; }

        /// <summary>Id of the artifact placed here; null while the pedestal is empty.</summary>
        public string? PlacedArtifactId { get; set; }
    }

    private sealed class GateFile
    {
        public int GateDoorFloor { get; set; }
        public int GateDoorX { get; set; }
        public int GateDoorY { get; set; }
        public List<Pedestal> Pedestals { get; set; } = new();
    }

    private List<Pedestal> _pedestals = new();

    public int GateDoorFloor { get; private set; }
    public int GateDoorX { get; private set; }
    public int GateDoorY { get; private set; }

    /// <summary>A level without pedestals has no artifact gate.</summary>
    public bool IsConfigured => _pedestals.Count > 0;

    /// <summary>A missing or unreadable file leaves the gate unconfigured.</summary>
    public void Load(string path)
    {
        if (!File.Exists(path)) return;
        try
        {
            var file = JsonSerializer.Deserialize<GateFile>(File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (file == null) return;
            GateDoorFloor = file.GateDoorFloor;
            GateDoorX = file.GateDoorX;
            GateDoorY = file.GateDoorY;
            _pedestals = file.Pedestals;
            Console.WriteLine($"[ARTIFACTGATE] {_pedestals.Count} pedestals, gate door ({GateDoorX},{GateDoorY}) floor {GateDoorFloor}");
        }
        catch (Exception ex)
        {
            Console.WriteLine("[ARTIFACTGATE] Failed to load config: " + ex.Message);
        }
    }

    public bool HasPedestal(int floor, int x, int y) => GetPedestal(floor, x, y) != null;

    public Pedestal? GetPedestal(int floor, int x, int y) =>
        _pedestals.FirstOrDefault(p => p.Floor == floor && p.X == x && p.Y == y);

    /// <summary>
    /// Moves the first artifact in the inventory onto the empty pedestal at the cell. False when
    /// there is no empty pedestal there or the player carries no artifact.
    /// </summary>
    public bool TryPlaceArtifact(int floor, int x, int y, PlayerInventory inventory)
    {
        var pedestal = GetPedestal(floor, x, y);
        var artifact = inventory.AllItems.OfType<ArtifactItem>().FirstOrDefault();
        if (pedestal == null || pedestal.PlacedArtifactId != null || artifact == null) return false;
        inventory.RemoveItem(artifact);
        pedestal.PlacedArtifactId = artifact.Id;
        return true;
    }

    public bool CheckAllPlaced() => _pedestals.All(p => p.PlacedArtifactId != null);
}
