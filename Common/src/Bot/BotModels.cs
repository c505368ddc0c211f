/*
 * Plain data holders for bot routing: a floor connection links a cell on one floor to a cell on
 * another, and a route hop or solution step names a floor, a target cell and the transition used
 * there.
 */
namespace Common.Bot
{
    public class FloorConnection
    {
        public int FromFloor;
        public System.Drawing.Point FromCell;
        public int ToFloor;
        public System.Drawing.Point ToCell;
        public TransitionType Type;
    }

    public class RouteHop
    {
        public int Floor;
        public System.Drawing.Point TargetCell;
        public System.Drawing.Point ArrivalCell;
        public TransitionType TransitionType;
        /// <summary>
        /// Defaults to -1 until a next floor is assigned.
        /// </summary>
        public int NextFloor = -1;
    }

    public class SolutionStep
    {
        public SolutionStepType Type;
        public int Floor;
        public System.Drawing.Point TargetCell;
        public TransitionType TransitionType;
        public int NextFloor = -1;
        public string Description = "";
    }
}
