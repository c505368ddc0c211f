/*
 * Game command kinds and world update kinds; both carry JsonStringEnumConverter, so
 * System.Text.Json writes and reads them by name, such as "Move", rather than as numbers.
 */
using System.Text.Json.Serialization;

namespace Common.Protocol
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum GameCommandType
    {
        Move = 0,
        Rotate = 1,
        Fire = 2,
        UseItem = 3,
        OpenDoor = 4,
        PressButton = 5,
        PickupItem = 6,
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum WorldUpdateType
    {
        PlayerMoved = 0,
        PlayerFired = 1,
        EnemyMoved = 2,
        EnemyDamaged = 3,
        EnemyDied = 4,
        DoorStateChanged = 5,
        ItemPickedUp = 6,
        PlayerDamaged = 7,
        PlayerDied = 8,
        FullState = 9,
    }
}
