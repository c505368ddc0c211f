/*
 * Holds spawn and exit positions with an ordered list of solution steps, and renders them as a
 * multi-line text summary: one header line, then one line per step.
 */
using System.Collections.Generic;
using System.Text;

namespace Common.Bot
{
    public class LevelSolutionPlan
    {
        public int ExitFloor;
        public System.Drawing.Point ExitCell;
        public int SpawnFloor;
        public System.Drawing.Point SpawnCell;
        /// <summary>
        /// Starts empty, so ToString on a fresh plan prints only the header, reporting 0 steps.
        /// </summary>
        public List<SolutionStep> Steps = new List<SolutionStep>();

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine($"[PLAN] {Steps.Count} steps, Spawn=Floor {SpawnFloor} ({SpawnCell.X},{SpawnCell.Y}), Exit=Floor {ExitFloor} ({ExitCell.X},{ExitCell.Y})");
            for (int i = 0; i < Steps.Count; i++)
            {
                SolutionStep step = Steps[i];
                // Steps are numbered from 1 in the text, so Steps[0] prints as Step 1.
                sb.AppendLine($"  Step {i + 1}: [{step.Type}] Floor {step.Floor} -> ({step.TargetCell.X},{step.TargetCell.Y}) {step.Description}");
            }
            return sb.ToString();
        }
    }
}
