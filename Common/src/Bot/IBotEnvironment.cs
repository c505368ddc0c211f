/*
 * Services a bot gets from its host: a clock and a log, the running games keyed by int, navigation
 * bounds and traversable cells built from a game, cell lists for item boxes, enemies and cells
 * beside locked doors, an item-box check, and a way to set which keys a bot player holds.
 */
using System.Collections.Generic;

namespace Common.Bot
{
    public interface IBotEnvironment
    {
        long Now { get; }

        void Log(string message);

        IReadOnlyDictionary<int, Game> Games { get; }

        Rectangle CreateNavigationBounds(Game game);

        HashSet<System.Drawing.Point> CreateTraversableCells(Game game, Rectangle bounds);

        List<System.Drawing.Point> GetItemBoxCellsForFloor(int floor);

        List<System.Drawing.Point> GetItemBoxCells(Game refGame);

        List<System.Drawing.Point> GetEnemyCellsForFloor(Game game, int floor);

        List<System.Drawing.Point> GetEnemyCells(Game refGame);

        List<System.Drawing.Point> GetLockedDoorAdjacentCells(Game refGame, HashSet<System.Drawing.Point> traversableCells);

        bool HasItemBox(int floor, int cellX, int cellY);

        /// <summary>
        /// Receives both the previous key list and the new key array, all as
        /// System.Windows.Forms.Keys values.
        /// </summary>
        void SetBotKeys(Game game, int playerNumber, List<System.Windows.Forms.Keys> previousKeys, System.Windows.Forms.Keys[] newKeys);
    }
}
