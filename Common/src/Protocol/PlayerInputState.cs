/*
 * Plain property bags for multiplayer messages: a player command carrying a sequence number,
 * per-player and per-enemy state snapshots, door and world-event records, health updates and lobby
 * readiness. These classes have no behaviour of their own; each one only holds values set by
 * whatever code builds or deserialises it.
 */
using Common.Rendering;
using System.Collections.Generic;

namespace Common.Protocol
{
    public class GameCommand
    {
        public GameCommandType Type { get; set; }
        public int PlayerNumber { get; set; }
        public long SequenceNumber { get; set; }

        /// <summary>
        /// These nullable members stay null when a command does not supply them, so readers must
        /// check HasValue before using them.
        /// </summary>
        public double? X { get; set; }
        public double? Y { get; set; }
        public double? Angle { get; set; }

        public int? Floor { get; set; }
        public int? TargetId { get; set; }
        public string? ItemId { get; set; }
    }

    /// <summary>Snapshot of one player's canonical state for LAN replication.</summary>
    public sealed class PlayerNetworkState
    {
        public int PlayerNumber { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double AngleDegrees { get; set; }
        public int FrameIndex { get; set; }
        public bool IsRotating { get; set; }
        public bool RotateLeft { get; set; }
        public int FacingQuadrant { get; set; }
        public bool IsMoving { get; set; }
        public string? SkyTexture { get; set; }
        public bool IsFiring { get; set; }
        public int CurrentFloor { get; set; }
        /// <summary>
        /// Doors has no initializer and starts null, so readers must handle a missing list as well
        /// as an empty one.
        /// </summary>
        public List<DoorNetworkState> Doors { get; set; }
    }

    /// <summary>Minimal door replication.</summary>
    public sealed class DoorNetworkState
    {
        public double X { get; set; }
        public double Y { get; set; }
        public bool Closing { get; set; }
        public bool Played { get; set; }
        public double OffSetX { get; set; }
        public double OffSetY { get; set; }
        public int Timer { get; set; }
        /// <summary>
        /// Defaults to an empty string rather than null, so comparisons need no null check.
        /// </summary>
        public string RequiredAccessCard { get; set; } = "";
    }

    public sealed class WorldEventState
    {
        /// <summary>
        /// One shape serves every kind of event, told apart by EventType, which defaults to an
        /// empty string.
        /// </summary>
        public string EventType { get; set; } = "";
        public int Floor { get; set; }
        public double FromX { get; set; }
        public double FromY { get; set; }
        public double ToX { get; set; }
        public double ToY { get; set; }
        public int CellX { get; set; }
        public int CellY { get; set; }
        public int ItemIndex { get; set; }
        public int IntValue { get; set; }
    }

    public sealed class EnemySyncState
    {
        public int Index { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double AngleDeg { get; set; }
        public int Floor { get; set; }
        public int Health { get; set; }
        public int AIState { get; set; }
        /// <summary>
        /// Nullable, so a snapshot can leave the target player unset.
        /// </summary>
        public int? TargetPlayer { get; set; }
        public int FacingQuadrant { get; set; }
        public bool IsAttacking { get; set; }
        public bool IsMoving { get; set; }
    }

    public sealed class HealthSyncState
    {
        public int PlayerNumber { get; set; }
        public int CurrentHealth { get; set; }
    }

    public sealed class LobbyPlayerInfo
    {
        public int PlayerNumber { get; set; }
        public bool IsReady { get; set; }
    }
}
