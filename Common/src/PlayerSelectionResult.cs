/*
 * Plain data holders for the outcome of player selection: the player count, the chosen player
 * bios, and which input device drives each viewport.
 */
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Common
{
    public class InputAssignment
    {
        public int ViewportIndex { get; set; }
        public InputDeviceType DeviceType { get; set; }
        public int DeviceIndex { get; set; }
    }

    public class PlayerSelectionResult
    {
        public int PlayerCount { get; set; }
        public List<PlayerBio> SelectedPlayers { get; set; } = new List<PlayerBio>();
        /// <summary>
        /// Both lists start empty rather than null, so callers can add to them straight away.
        /// </summary>
        public List<InputAssignment> InputAssignments { get; set; } = new List<InputAssignment>();
    }
}
