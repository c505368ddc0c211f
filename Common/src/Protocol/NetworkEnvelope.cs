using System.Collections.Generic;

namespace Common.Protocol
{
    /// <summary>
    /// One relay message between the players of a network session, sent as the lobby server's
    /// relay payload in camelCase JSON. Type says which of the optional parts is filled.
    /// </summary>
    public sealed class NetworkEnvelope
    {
        public string? Type { get; set; }
        public int PlayerNumber { get; set; }
        public bool? Ready { get; set; }
        public string? CharacterFolder { get; set; }
        public PlayerNetworkState? State { get; set; }
        public List<LobbyPlayerInfo>? LobbyPlayers { get; set; }
        public int PauseSelectedIndex { get; set; }
        public int WorldMapCrosshairX { get; set; }
        public int WorldMapCrosshairY { get; set; }
        public int WorldMapSelectedLevel { get; set; }
        public bool WorldMapCancelled { get; set; }
        public WorldEventState? WorldEvent { get; set; }
        public List<EnemySyncState>? EnemyStates { get; set; }
        public HealthSyncState? HealthSync { get; set; }
        /// <summary>
        /// A joining client's own id on its join_request, which the host's welcome carries back,
        /// so only that client takes the number.
        /// </summary>
        public string? JoinId { get; set; }
    }
}
