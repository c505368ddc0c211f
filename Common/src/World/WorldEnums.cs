/*
 * Door orientations and map tile kinds; Empty is 0, so a default TileType reads as an empty cell.
 */
namespace Common.World
{
    public enum DoorOrientation
    {
        NorthSouth = 0,
        EastWest = 1,
    }

    public enum TileType
    {
        Empty = 0,
        Wall = 1,
        Floor = 2,
        Door = 3,
        StairUp = 4,
        StairDown = 5,
        Elevator = 6,
        FloorGap = 7,
        Water = 8,
        Tree = 9,
        Pilar = 10,
        PushBlock = 11,
        ForceField = 12,
        Teleport = 13,
        Exit = 14,
    }
}
