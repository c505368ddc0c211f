/*
 * Message shapes exchanged with a server. A request's Action string picks the operation, and its
 * many optional fields carry the inputs. A response carries status, friend and session lists, a
 * gameplay endpoint and update-check fields. A crash report can ride along with a request, and
 * sessions are listed with their players and limits. World updates carry player and enemy
 * snapshots plus door or item events. The only serializer hint is one System.Text.Json attribute
 * that renames a property.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Common.Protocol
{
    /// <summary>
    /// Request from client to server
    /// </summary>
    public sealed class ServerRequest
    {
        /// <summary>
        /// Non-nullable but without a default, so a new request has a null Action until one is
        /// assigned.
        /// </summary>
        public string Action { get; set; }
        public string? Username { get; set; }
        public string? Password { get; set; }
        public string? TargetUsername { get; set; }
        public string? SessionId { get; set; }
        public List<string>? InvitedPlayers { get; set; }
        public string? GameType { get; set; }
        public int? MaxPlayers { get; set; }
        public string? SaveData { get; set; }
        public string? LevelName { get; set; }
        public string? GameplayAddress { get; set; }
        /// <summary>
        /// A plain int, so a request that never sets it still carries 0.
        /// </summary>
        public int GameplayPort { get; set; }
        public string? RelayPayload { get; set; }
        public string? LogMessage { get; set; }
        public string? Platform { get; set; }
        /// <summary>
        /// Serialised under the key "x-app-version" instead of the property name.
        /// </summary>
        [JsonPropertyName("x-app-version")]
        public string? XAppVersion { get; set; }
        public CrashReport? CrashReport { get; set; }
    }

    /// <summary>
    /// Response from server to client
    /// </summary>
    public sealed class ServerResponse
    {
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string? SessionId { get; set; }
        public List<string>? Friends { get; set; }
        public List<bool>? FriendsOnline { get; set; }
        public List<string>? IncomingFriendRequests { get; set; }
        public List<GameSessionInfo>? Sessions { get; set; }
        public List<string>? JoinedPlayers { get; set; }
        public List<string>? PendingPlayers { get; set; }
        public string? GameType { get; set; }
        /// <summary>
        /// MaxPlayers and GameplayPort are non-nullable, so an absent value reads as 0.
        /// </summary>
        public int MaxPlayers { get; set; }
        public string? GameplayAddress { get; set; }
        public int GameplayPort { get; set; }
        public string? RelayPayload { get; set; }
        public bool UpdateRequired { get; set; }
        public string? MinimumVersion { get; set; }
        public string? LatestVersion { get; set; }
    }

    public sealed class CrashReport
    {
        /// <summary>
        /// String members without initializers start null even though they are not marked nullable;
        /// OccurredUtc starts at DateTime.MinValue.
        /// </summary>
        public string Id { get; set; }
        public DateTime OccurredUtc { get; set; }
        public string Title { get; set; }
        public string ExceptionType { get; set; }
        public string Message { get; set; }
        public string? StackTrace { get; set; }
        public string? InnerException { get; set; }
        public string? Platform { get; set; }
        public string? Username { get; set; }
        public string? SessionId { get; set; }
        public string? DeviceModel { get; set; }
        public string? SystemVersion { get; set; }
        public string? AppVersion { get; set; }
        public string? AppBuild { get; set; }
        public string? Notes { get; set; }
        public string? LocalLogPath { get; set; }
    }

    /// <summary>
    /// Session information
    /// </summary>
    public sealed class GameSessionInfo
    {
        /// <summary>
        /// These initializers supply the values kept when a listing omits a member: empty strings,
        /// an empty player list, "Campaign" and 4.
        /// </summary>
        public string SessionId { get; set; } = "";
        public string HostUsername { get; set; } = "";
        public List<string> Players { get; set; } = new List<string>();
        public string LevelName { get; set; } = "";
        public string GameType { get; set; } = "Campaign";
        public int MaxPlayers { get; set; } = 4;
        /// <summary>
        /// The timestamps have no default and read as DateTime.MinValue if never set.
        /// </summary>
        public DateTime CreatedUtc { get; set; }
        public DateTime LastActivityUtc { get; set; }
    }

    public class WorldUpdate
    {
        /// <summary>
        /// The list and event members are nullable and stay null when an update carries none of
        /// that content.
        /// </summary>
        public WorldUpdateType Type { get; set; }
        public long Tick { get; set; }

        public List<PlayerSnapshot>? Players { get; set; }
        public List<EnemySnapshot>? Enemies { get; set; }
        public DoorEvent? Door { get; set; }
        public ItemEvent? Item { get; set; }
    }

    public class PlayerSnapshot
    {
        public int PlayerNumber { get; set; }

        public double X { get; set; }
        public double Y { get; set; }
        public double Angle { get; set; }

        public int Floor { get; set; }

        public bool IsMoving { get; set; }
        public bool IsFiring { get; set; }
        public int FacingQuadrant { get; set; }

        public int Health { get; set; }
    }

    public class EnemySnapshot
    {
        public int EnemyId { get; set; }

        public double X { get; set; }
        public double Y { get; set; }

        public int Floor { get; set; }

        public int Health { get; set; }
        /// <summary>
        /// Alive state is kept as its own flag rather than derived from Health.
        /// </summary>
        public bool IsAlive { get; set; }
    }

    public class DoorEvent
    {
        /// <summary>
        /// Doors and items are located by integer cell coordinates, unlike the double positions
        /// used in the snapshots.
        /// </summary>
        public int X { get; set; }
        public int Y { get; set; }
        public int Floor { get; set; }
        public bool IsOpen { get; set; }
    }

    public class ItemEvent
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Floor { get; set; }
        public int PickedUpByPlayer { get; set; }
        public string ItemId { get; set; } = "";
    }
}
