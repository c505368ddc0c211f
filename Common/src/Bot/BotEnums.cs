/*
 * Enumerations naming a bot's mission and moment-to-moment phase, the step kinds of a level
 * solution plan, and the transition kinds that FloorConnection, RouteHop and SolutionStep use to
 * say how one floor leads to another or to the exit.
 */
namespace Common.Bot
{
    public enum BotMission
    {
        RetrieveKeycard = 0,
        ArmAndPatrol = 1,
        AdvanceToExit = 2,
    }

    public enum BotPhase
    {
        Moving = 0,
        PickingUp = 1,
        OpeningDoor = 2,
        WaitingForKeyHolder = 3,
        Firing = 4,
        NavigatingToStair = 5,
        SeekingExit = 6,
        RidingElevator = 7,
        PushingBlock = 8,
    }

    public enum SolutionStepType
    {
        PickupItem = 0,
        OpenLockedDoor = 1,
        NavigateToTransition = 2,
        ReachExit = 3,
    }

    public enum TransitionType
    {
        Stair = 0,
        Elevator = 1,
        Teleportal = 2,
        FloorGap = 3,
        Exit = 4,
    }
}
