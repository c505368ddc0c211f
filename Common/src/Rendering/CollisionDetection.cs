/*
 * Tests whether a point lies in the 64-unit square anchored at a tile's or door's position, edges
 * inclusive, so a point on a shared edge matches both neighbours.
 */
namespace Common.Rendering
{
    public static class CollisionDetection
    {
        private const double BlockSize = 64.0;

        public static bool CheckTileIntersection(Tile tile, Vector2 point)
        {
            return tile.Position.X <= point.X && tile.Position.X + BlockSize >= point.X &&
                   tile.Position.Y <= point.Y && tile.Position.Y + BlockSize >= point.Y;
        }

        public static bool CheckDoorIntersection(Entity door, Vector2 point)
        {
            return door.Position.X <= point.X && door.Position.X + BlockSize >= point.X &&
                   door.Position.Y <= point.Y && door.Position.Y + BlockSize >= point.Y;
        }
    }
}
