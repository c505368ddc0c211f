/*
 * Getter-only view of a running game world for one player: that player's position, angle, number,
 * floor and dead or exit state; tile, door, block, texture, water and pushbutton maps keyed by
 * Vector2; the entity and elevator lists; shared sky and animation managers; and per-floor lookups
 * of texture id, floor data and enemies.
 */
using System.Collections.Generic;

namespace Common
{
    public interface IGameWorld
    {
        double BlockSize { get; }

        Angle PlayerAngle { get; }

        Vector2 PlayerPos { get; }

        int PlayerNumber { get; }

        int CurrentFloor { get; }

        string CurrentSkyTexture { get; }

        bool IsDead { get; }

        bool HasReachedExit { get; }

        Dictionary<Vector2, Tile> TileMap { get; }

        Dictionary<Vector2, Entity> Doors { get; }

        Dictionary<Vector2, Entity> Blocks { get; }

        List<Entity> GameEntities { get; }

        Dictionary<Vector2, string> FloorTextureMap { get; }

        Dictionary<Vector2, string> CeilingTextureMap { get; }

        Dictionary<Vector2, string> WaterZoneMap { get; }

        /// <summary>
        /// A single position can hold several pushbutton states.
        /// </summary>
        Dictionary<Vector2, List<PushbuttonState>> Pushbuttons { get; }

        HashSet<Vector2> WallDecorations { get; }

        HashSet<Vector2> WallDecorationsExit { get; }

        IReadOnlyList<Entity> Elevators { get; }

        RoomSkyManager RoomSkyManagerInstance { get; }

        SpriteAnimationController AnimationController { get; }

        string GetFloorTextureId(int floor);

        FloorData GetFloorData(int floor);

        List<Common.Enemies.EnemyInstance> GetEnemiesOnFloor(int floor);
    }
}
