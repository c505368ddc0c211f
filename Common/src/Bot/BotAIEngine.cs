/*
 * Turns each game's state into simulated key presses for computer-controlled players, once per
 * Update call. Initialize builds a shared grid of walkable cells, a waypoint list and a random
 * generator for each player, then tries to build a floor-by-floor solution plan; if none is
 * produced it may send one bot to a lower floor to fetch a keycard. Each Update first checks
 * whether the locked doors have opened, then runs a phase state machine for every player: moving,
 * picking up, opening doors, firing, stair or elevator travel, and pushing blocks. Every branch
 * ends in SetBotAction. All path searches read the shared _traversableBotCells and
 * _botNavigationBounds fields. These are swapped for a player's own copies while that player's
 * floor data differs from the shared data, and are restored in finally blocks. Initialize must run
 * before Update.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Common.Enemies;

namespace Common.Bot;

/// <summary>
/// One engine serves every player in _env.Games. Per-player progress lives in BotPlayerState values
/// keyed by player number, while the fields below are shared by all players and read by every path
/// search.
/// </summary>
public class BotAIEngine
{
    /// <summary>
    /// Supplies the games, the clock, logging, map queries such as item boxes and traversable
    /// cells, and the key injection used by SetBotAction.
    /// </summary>
    private readonly IBotEnvironment _env;
    /// <summary>
    /// Combined with each player number in Initialize to seed that player's random generator, so
    /// players get different sequences.
    /// </summary>
    private readonly int _botSeed;
    /// <summary>
    /// Keyed by player number (1 to 4 get distinct key layouts in MapKeyForPlayer); rebuilt by
    /// Initialize.
    /// </summary>
    private readonly Dictionary<int, BotPlayerState> _botPlayers = new();
    /// <summary>
    /// Bounds handed to CreateTraversableCells; temporarily replaced by a player's LocalNavBounds
    /// while that player is updated.
    /// </summary>
    private Rectangle _botNavigationBounds;
    /// <summary>
    /// Walkable grid cells that every BFS reads. Target cells such as stairs, elevators,
    /// teleportals and exits are added to it on demand so a path can end on them. It is rebuilt
    /// from the environment when doors open, blocks move, a plan ends or a floor changes, which
    /// drops those additions.
    /// </summary>
    private HashSet<Point> _traversableBotCells = new();
    /// <summary>
    /// Cells next to locked doors. While non-empty, Update keeps checking whether all locked doors
    /// are open; once they are, it clears the list and releases waiting bots.
    /// </summary>
    private List<Point> _lockedDoorCells = new();
    /// <summary>
    /// Set once by TryRedirectSquadToLockedDoor so the squad is redirected at most once; only
    /// Initialize sets it back to false.
    /// </summary>
    private bool _squadReadyToAdvance;
    private bool _keyRetrieverDispatched;
    /// <summary>
    /// -1 means no retriever has been chosen; set together with _keyRetrieverDispatched in
    /// DesignateKeyRetriever.
    /// </summary>
    private int _keyRetrieverPlayerNumber = -1;
    /// <summary>
    /// Player number seen carrying an access card, or -1 until one is found. Bots that are not the
    /// holder wait while it opens the door.
    /// </summary>
    private int _keyHolderPlayerNumber = -1;
    /// <summary>
    /// Per-floor map facts and the solution plan. Null until Initialize runs, which is why plan
    /// code reads it through ?. checks.
    /// </summary>
    private BotGameKnowledge _gameKnowledge;

    public IReadOnlyDictionary<int, BotPlayerState> BotPlayers => _botPlayers;
    public BotGameKnowledge GameKnowledge => _gameKnowledge;

    /// <summary>
    /// Only stores its arguments; no map data exists until Initialize is called.
    /// </summary>
    public BotAIEngine(IBotEnvironment environment, int botSeed)
    {
        _env = environment;
        _botSeed = botSeed;
    }

    /// <summary>
    /// Order matters here: navigation bounds and cells come first, then locked-door cells
    /// (BuildSmartWaypoints reads _lockedDoorCells), then per-player waypoints, and finally the
    /// plan, whose success decides between plan-following and the key-retriever fallback.
    /// </summary>
    public void Initialize()
    {
        var games = _env.Games;
        // The first game is the reference for all map data; First throws if _env.Games is empty,
        // so at least one game must exist.
        var refGame = games.Values.First();
        _botNavigationBounds = _env.CreateNavigationBounds(refGame);
        _traversableBotCells = _env.CreateTraversableCells(refGame, _botNavigationBounds);
        // Clearing lets Initialize be called again to restart all bots from scratch.
        _botPlayers.Clear();
        _squadReadyToAdvance = false;

        var itemBoxCells = _env.GetItemBoxCells(refGame);
        var enemyCells = _env.GetEnemyCells(refGame);
        // Must be computed before the player loop, because BuildSmartWaypoints sorts
        // _lockedDoorCells into each bot's waypoints.
        _lockedDoorCells = _env.GetLockedDoorAdjacentCells(refGame, _traversableBotCells);

        foreach (var (playerNum, game) in games)
        {
            // Seed mixes the engine seed with the player number, so two players never share a
            // generator even when standing on the same cell.
            var rng = new Random(HashCode.Combine(_botSeed, playerNum));
            // Refresh and action times of 0 make the very first Update act immediately for every
            // player.
            var state = new BotPlayerState
            {
                Game = game,
                PlayerNumber = playerNum,
                Rng = rng,
                TargetRefreshMs = 0,
                NextActionMs = 0
            };
            var currentCell = GetCellForGame(game);
            // BuildSmartWaypoints never returns an empty list, since it falls back to the start
            // cell.
            var waypoints = BuildSmartWaypoints(currentCell, itemBoxCells, enemyCells, rng);
            state.Waypoints = waypoints;
            state.WaypointIndex = 0;
            state.FinalTargetCell = waypoints.Count > 0 ? waypoints[0] : currentCell;
            state.CurrentTargetCell = state.FinalTargetCell;
            _botPlayers[playerNum] = state;
        }

        // Compute the level solution plan using ground-truth game data
        _gameKnowledge = BuildGameKnowledge(refGame);
        // The plan is computed once, from the reference player's cell on its current floor, and
        // shared by all bots.
        var startCell = GetCellForGame(refGame);
        var solutionPlanner = new LevelSolutionPlanner(refGame);
        var plan = solutionPlanner.BuildPlan(refGame.CurrentFloor, startCell);
        // A null plan means the planner found no route. The bots then stay in reactive mode, and
        // one of them may become a key retriever.
        if (plan != null)
        {
            _gameKnowledge.SolutionPlan = plan;
            _env.Log($"[BOT] Solution plan built: {plan.Steps.Count} steps");
            _env.Log(plan.ToString());

            // Activate plan-following for all bots
            foreach (var bp in _botPlayers.Values)
            {
                bp.FollowingPlan = true;
                bp.PlanStepIndex = 0;
                // A zero start time tells UpdateBotPlanFollowing to stamp the step start and log
                // the step on its first visit.
                bp.PlanStepStartMs = 0;
            }
        }
        else
        {
            _env.Log("[BOT] No solution plan could be built - falling back to reactive AI");
            // The key retriever is only designated in reactive mode; plan-following bots never get
            // IsKeyRetriever from here.
            DesignateKeyRetriever();
        }
    }

    /// <summary>
    /// Call once per frame after Initialize. Door-state changes are handled first so that bots
    /// released from waiting act in the same frame's per-player pass.
    /// </summary>
    public void Update()
    {
        var now = _env.Now;
        // Checked only while locked-door cells are known, using the first bot's game as the
        // reference for door state.
        if (_lockedDoorCells.Count > 0)
        {
            var refGame = _botPlayers.Values.FirstOrDefault()?.Game;
            if (refGame != null && AreAllLockedDoorsOpen(refGame))
            {
                _lockedDoorCells.Clear();
                // Opened doors change which cells are walkable, so the shared grid is rebuilt from
                // the game.
                _traversableBotCells = _env.CreateTraversableCells(refGame, _botNavigationBounds);
                foreach (var bp in _botPlayers.Values)
                {
                    // Only waiting bots are re-targeted; bots busy with other phases pick up the
                    // open doors through their own checks.
                    if (bp.Phase == BotPhase.WaitingForKeyHolder)
                    {
                        bp.Phase = BotPhase.Moving;
                        bp.Mission = BotMission.AdvanceToExit;
                        bp.FloorObjectivesComplete = false;
                        bp.RedirectedToLockedDoor = false;
                        TryNavigateToExitOrStair(bp, now);
                    }
                }
            }
        }

        foreach (var bp in _botPlayers.Values)
        {
            // A bot whose floor data differs from the squad's, marked by LocalTraversable and
            // LocalNavBounds, runs with its own grid. The shared references are saved here and put
            // back afterward.
            var oldTraversable = _traversableBotCells;
            var oldBounds = _botNavigationBounds;
            bool usingLocalData = false;
            if (bp.LocalTraversable != null && bp.LocalNavBounds != null)
            {
                _traversableBotCells = bp.LocalTraversable;
                _botNavigationBounds = bp.LocalNavBounds;
                usingLocalData = true;
            }
            // The finally keeps the shared fields restored even if the update throws.
            try
            {
                UpdateBotForPlayer(bp, now);
            }
            finally
            {
                // Re-checks LocalTraversable because UpdateBotForPlayer may call
                // ResetBotForNewFloor, which clears it after installing fresh shared data.
                // Skipping the restore then keeps that new data instead of overwriting it with the
                // stale copy.
                if (usingLocalData && bp.LocalTraversable != null)
                {
                    _traversableBotCells = oldTraversable;
                    _botNavigationBounds = oldBounds;
                }
            }
        }
    }

    /// <summary>
    /// Decides one player's keys for this frame. Early returns give priority in this order: dead or
    /// exited, unexpected floor change, motion in progress, action delay, the plan, mid-action
    /// phases, item pickup, door opening, firing, evasion, squad and objective bookkeeping, exit or
    /// descent choice, stuck detection, then a normal waypoint step.
    /// </summary>
    private void UpdateBotForPlayer(BotPlayerState bp, long now)
    {
        // Dead or finished bots get an empty key set, which releases whatever they were holding.
        if (bp.Game.IsDead || bp.Game.HasReachedExit)
        {
            SetBotAction(bp);
            return;
        }

        // TargetFloor records the floor the bot is meant to be on. It is re-anchored to the
        // current floor only when no floor trip is in progress, so travel phases keep their
        // destination.
        if (bp.Phase != BotPhase.NavigatingToStair &&
            bp.Phase != BotPhase.SeekingExit &&
            bp.Phase != BotPhase.RidingElevator &&
            bp.FloorWhenStartedStairNav == -1 &&
            bp.TargetFloor == -1)
        {
            bp.TargetFloor = bp.Game.CurrentFloor;
        }

        // The game moved the bot to another floor while it was Moving and no stair trip was
        // started, so this is treated as an arrival and navigation is rebuilt for the new floor.
        if (bp.Phase == BotPhase.Moving && bp.TargetFloor >= 0 && bp.Game.CurrentFloor != bp.TargetFloor && bp.FloorWhenStartedStairNav == -1)
        {
            bp.TargetFloor = -1;
            ResetBotForNewFloor(bp, now);
            return;
        }

        // No decisions while the game animates a step or turn. WasInMotion remembers that one was
        // running.
        if (bp.Game.IsMoving || bp.Game.IsRotating)
        {
            bp.WasInMotion = true;
            SetBotAction(bp);
            return;
        }

        if (bp.WasInMotion)
        {
            bp.WasInMotion = false;
            // After motion ends, the bot pauses 20 ms before choosing the next action, letting the
            // position settle on a cell.
            bp.NextActionMs = now + 20;
            SetBotAction(bp);
            return;
        }

        if (now < bp.NextActionMs)
        {
            SetBotAction(bp);
            return;
        }

        // Plan-following mode: execute scripted steps instead of normal AI
        if (bp.FollowingPlan && bp.Phase != BotPhase.PickingUp && bp.Phase != BotPhase.OpeningDoor && bp.Phase != BotPhase.Firing && bp.Phase != BotPhase.RidingElevator && bp.Phase != BotPhase.PushingBlock)
        {
            // A false return means the plan is exhausted, the step type is unhandled, or no floor
            // transition was found; the reactive logic below then runs.
            if (UpdateBotPlanFollowing(bp, now)) return;
            // Plan exhausted — fall through to reactive AI
        }

        // Each listed phase owns the whole frame. Moving, and any phase not listed here, falls
        // through to the reactive logic.
        switch (bp.Phase)
        {
            case BotPhase.PickingUp:
                UpdateBotPickup(bp, now);
                return;
            case BotPhase.OpeningDoor:
                UpdateBotDoorOpen(bp, now);
                return;
            case BotPhase.WaitingForKeyHolder:
                UpdateBotWaiting(bp, now);
                return;
            case BotPhase.Firing:
                UpdateBotFiring(bp, now);
                return;
            case BotPhase.NavigatingToStair:
            case BotPhase.SeekingExit:
                UpdateBotFloorNavigation(bp, now);
                return;
            case BotPhase.RidingElevator:
                UpdateBotRidingElevator(bp, now);
                return;
            case BotPhase.PushingBlock:
                UpdateBotPushingBlock(bp, now);
                return;
        }

        var currentCell = GetCellForGame(bp.Game);
        // Cell indices for the item-box query are taken by truncating division, as in the other
        // item-box lookups.
        var playerItemCellX = (int)(bp.Game.PlayerPos.X / bp.Game.BlockSize);
        var playerItemCellY = (int)(bp.Game.PlayerPos.Y / bp.Game.BlockSize);

        // && binds tighter than ||, so the bot opens the box under its feet if it is unarmed, or
        // if a locked door is still closed and no squad member holds an access card. Example:
        // armed, doors locked, nobody carrying a card → pick up; armed and a teammate holds a card
        // → skip.
        if ((bp.Game.Inventory.Weapons.Count == 0 || !AreAllLockedDoorsOpen(bp.Game) && !_botPlayers.Values.Any(b => b.Game.Inventory.AllItems.OfType<Common.Items.AccessCardItem>().Any()))
            && _env.HasItemBox(bp.Game.CurrentFloor, playerItemCellX, playerItemCellY))
        {
            bp.Phase = BotPhase.PickingUp;
            // Up to four interaction presses, spaced 350 ms apart by UpdateBotPickup, before
            // giving up on the box.
            bp.PickupTicksRemaining = 4;
            bp.PickupNextPressMs = now;
            SetBotAction(bp);
            return;
        }

        // Returns a neighboring closed door only if this bot holds the matching card, so doors it
        // cannot open never trigger this phase.
        var adjacentLockedDoor = FindAdjacentLockedDoorForPlayer(bp);
        if (adjacentLockedDoor.HasValue)
        {
            // Resumes whatever phase fell through the switch once the door handler finishes.
            bp.PhaseAfterDoor = bp.Phase;
            bp.Phase = BotPhase.OpeningDoor;
            bp.DoorTarget = adjacentLockedDoor;
            bp.DoorInteractNextMs = now;
            SetBotAction(bp);
            return;
        }

        // A key retriever still searching does not stop to fight, and an active cooldown set by
        // UpdateBotFiring after a fruitless fight also suppresses firing.
        bool isKeyRetrieverStillSearching = bp.IsKeyRetriever && !bp.KeyRetrievalComplete;
        bool fireCooldownActive = bp.FireCooldownUntilMs > 0 && now < bp.FireCooldownUntilMs;
        if (bp.Game.Inventory.Weapons.Count > 0 && IsEnemyNearby(bp) && !isKeyRetrieverStillSearching && !fireCooldownActive)
        {
            bp.PhaseBeforeFiring = bp.Phase;
            bp.Phase = BotPhase.Firing;
            bp.FireNextPressMs = now;
            SetBotAction(bp);
            return;
        }

        // Evasion: when unarmed or still searching for the key, dodge away from close enemies
        if ((bp.Game.Inventory.Weapons.Count == 0 || isKeyRetrieverStillSearching) && IsEnemyVeryClose(bp))
        {
            // Only an orthogonal neighbor other than the current cell counts; with no usable cell
            // the bot carries on with normal logic.
            var evasionCell = FindEvasionCell(bp, currentCell);
            if (evasionCell.HasValue && evasionCell.Value != currentCell)
            {
                // Turning rule used throughout: quadrants are 0 = +Y, 1 = +X, 2 = -Y, 3 = -X. diff
                // is how many steps up the order the target lies; 3 means one step down, so A is
                // pressed, otherwise D. Example: facing 0 with target 3 → diff 3 → A; facing 0
                // with target 2 → diff 2 → D twice over two frames.
                int quad = GetQuadrantForStep(currentCell, evasionCell.Value);
                if (bp.Game.CurrentFacingQuadrant != quad)
                {
                    int diff = (quad - bp.Game.CurrentFacingQuadrant + 4) % 4;
                    SetBotAction(bp, diff == 3 ? Keys.A : Keys.D);
                    return;
                }
                SetBotAction(bp, Keys.W);
                return;
            }
        }

        if (!_squadReadyToAdvance && !bp.RedirectedToLockedDoor)
        {
            // Runs each frame until a card carrier exists and the rest of the squad is armed,
            // after which _squadReadyToAdvance stops further attempts.
            TryRedirectSquadToLockedDoor(now);
        }

        // A retriever still searching is excluded; its objectives are handled by the box search
        // and descent logic below.
        if (!bp.FloorObjectivesComplete && (!bp.IsKeyRetriever || bp.KeyRetrievalComplete))
        {
            bool hasKey = bp.Game.Inventory.AllItems.OfType<Common.Items.AccessCardItem>().Any();
            bool squadHasKey = hasKey
                || _botPlayers.Values.Any(b => b.Game.Inventory.AllItems.OfType<Common.Items.AccessCardItem>().Any());
            bool doorsOpen = _lockedDoorCells.Count == 0 || AreAllLockedDoorsOpen(bp.Game);
            // Floor counts as done if locked doors are gone or open, this bot has a card, or
            // someone has a card and this bot is armed. Example: unarmed bot, teammate has card,
            // doors closed → not yet done.
            if (doorsOpen || hasKey || (squadHasKey && bp.Game.Inventory.Weapons.Count > 0))
            {
                bp.FloorObjectivesComplete = true;
            }
        }

        // Reached the last waypoint without meeting the objectives: a searching retriever tries
        // the remaining boxes; anyone else simply declares the floor done.
        if (bp.WaypointIndex >= bp.Waypoints.Count - 1 && currentCell == bp.FinalTargetCell && !bp.FloorObjectivesComplete)
        {
            if (bp.IsKeyRetriever && !bp.KeyRetrievalComplete && !bp.Game.Inventory.AllItems.OfType<Common.Items.AccessCardItem>().Any())
            {
                var itemBoxCellsOnFloor = _env.GetItemBoxCellsForFloor(bp.Game.CurrentFloor);
                // The box at the current cell is excluded, so the retriever does not re-target the
                // box it is standing on.
                var remainingBoxes = itemBoxCellsOnFloor.Where(c => c != currentCell && IsTraversableCell(c)).ToList();
                if (remainingBoxes.Count > 0)
                {
                    var distMap = BuildDistanceMap(currentCell);
                    // Boxes unreachable in the BFS distance map are dropped and the rest are
                    // visited nearest first.
                    var nextBoxes = remainingBoxes.Where(c => distMap.ContainsKey(c)).OrderBy(c => distMap[c]).ToList();
                    if (nextBoxes.Count > 0)
                    {
                        bp.Waypoints = nextBoxes;
                        bp.WaypointIndex = 0;
                        bp.FinalTargetCell = nextBoxes[0];
                        bp.CurrentTargetCell = nextBoxes[0];
                        // 1.5 s before the next periodic target refresh in the step loop below.
                        bp.TargetRefreshMs = now + 1500;
                        MoveBotTowards(bp);
                        return;
                    }
                }
            }
            // Reached when the bot is not a searching retriever or no reachable box remains.
            bp.FloorObjectivesComplete = true;
        }

        if (bp.FloorObjectivesComplete && bp.Phase == BotPhase.Moving)
        {
            // True means the bot is a retriever that still has no card; it is
            // the condition for descending rather than waiting at the door.
            bool retrieverStillWithoutKey = bp.IsKeyRetriever && !bp.KeyRetrievalComplete && !bp.Game.Inventory.AllItems.OfType<Common.Items.AccessCardItem>().Any();
            // With locked doors still closed, the squad waits on the known key holder. A retriever
            // without a card skips this block and goes on to descend.
            if (!AreAllLockedDoorsOpen(bp.Game) && _lockedDoorCells.Count > 0 && !retrieverStillWithoutKey)
            {
                // Non-holders stand still in WaitingForKeyHolder until the doors open or 5 s pass.
                if (_keyHolderPlayerNumber >= 0 && bp.PlayerNumber != _keyHolderPlayerNumber)
                {
                    bp.Phase = BotPhase.WaitingForKeyHolder;
                    SetBotAction(bp);
                    return;
                }
                else if (_keyHolderPlayerNumber >= 0 && bp.PlayerNumber == _keyHolderPlayerNumber)
                {
                    // The holder is pointed at the first door-adjacent cell; it opens the door
                    // when FindAdjacentLockedDoorForPlayer fires next to it.
                    var doorAdj = _env.GetLockedDoorAdjacentCells(bp.Game, _traversableBotCells);
                    if (doorAdj.Count > 0)
                    {
                        bp.FinalTargetCell = doorAdj[0];
                        bp.CurrentTargetCell = doorAdj[0];
                        bp.Waypoints = new List<Point> { doorAdj[0] };
                        bp.WaypointIndex = 0;
                    }
                }
                else
                {
                    // No holder known yet: this bot records itself as holder if it carries a card,
                    // and otherwise waits for a later frame.
                    if (bp.Game.Inventory.AllItems.OfType<Common.Items.AccessCardItem>().Any())
                    {
                        _keyHolderPlayerNumber = bp.PlayerNumber;
                    }
                    return;
                }
            }

            // Doors are no longer a blocker (or this is a retriever without a card): choose a
            // descent target for the retriever, otherwise head for the exit or a stair.
            if (AreAllLockedDoorsOpen(bp.Game) || _lockedDoorCells.Count == 0 || retrieverStillWithoutKey)
            {
                if (bp.IsKeyRetriever && !bp.KeyRetrievalComplete && !bp.Game.Inventory.AllItems.OfType<Common.Items.AccessCardItem>().Any())
                {
                    // Descent options for a retriever are tried in order: StairDown, then an
                    // elevator, then a teleportal.
                    var stairDownCell = FindEntityCellOnFloor(bp.Game, "StairDown");
                    if (stairDownCell.HasValue)
                    {
                        // Allows descending only to a floor not below the lowest recorded one.
                        // Example: LowestFloorVisited 2, on floor 3 → 2 ≤ 2 passes;
                        // LowestFloorVisited 1, on floor 3 → 2 ≤ 1 fails and the elevator branch
                        // is tried.
                        if (bp.LowestFloorVisited == int.MaxValue || (bp.Game.CurrentFloor - 1) <= bp.LowestFloorVisited)
                        {
                            if (bp.FailedStairTargets.Contains(stairDownCell.Value))
                            {
                                // A stair marked failed is retried only after 15 s; until then the
                                // bot stands still.
                                if ((now - bp.LastFailedStairClearMs) > 15000)
                                {
                                    bp.FailedStairTargets.Remove(stairDownCell.Value);
                                    bp.LastFailedStairClearMs = now;
                                    _env.Log($"[BOT P{bp.PlayerNumber}] Key retriever: cleared failed stair target, retrying descent");
                                }
                                else
                                {
                                    SetBotAction(bp);
                                    return;
                                }
                            }
                            // Stair cells are not walkable by default, so the target is added for
                            // the BFS to end on.
                            _traversableBotCells.Add(stairDownCell.Value);
                            bp.LowestFloorVisited = bp.Game.CurrentFloor - 1;
                            bp.Phase = BotPhase.NavigatingToStair;
                            bp.FloorWhenStartedStairNav = bp.Game.CurrentFloor;
                            bp.TargetFloor = bp.Game.CurrentFloor - 1;
                            bp.FinalTargetCell = stairDownCell.Value;
                            bp.CurrentTargetCell = stairDownCell.Value;
                            bp.Waypoints = new List<Point> { stairDownCell.Value };
                            bp.WaypointIndex = 0;
                            bp.TargetRefreshMs = now + 3000;
                            _env.Log($"[BOT P{bp.PlayerNumber}] Key retriever: no key found, descending via StairDown");
                            return;
                        }
                    }
                    // Reached when there is no StairDown, or the floor rule above blocked it.
                    var elevatorCell = FindElevatorCellForBot(bp);
                    if (elevatorCell.HasValue && !bp.FailedStairTargets.Contains(elevatorCell.Value))
                    {
                        _traversableBotCells.Add(elevatorCell.Value);
                        bp.LowestFloorVisited = bp.Game.CurrentFloor - 1;
                        bp.Phase = BotPhase.NavigatingToStair;
                        bp.FloorWhenStartedStairNav = bp.Game.CurrentFloor;
                        bp.TargetFloor = bp.Game.CurrentFloor - 1;
                        bp.FinalTargetCell = elevatorCell.Value;
                        bp.CurrentTargetCell = elevatorCell.Value;
                        bp.Waypoints = new List<Point> { elevatorCell.Value };
                        bp.WaypointIndex = 0;
                        bp.TargetRefreshMs = now + 3000;
                        _env.Log($"[BOT P{bp.PlayerNumber}] Key retriever: no StairDown, trying elevator to descend");
                        return;
                    }
                    var teleportalCell = FindEntityCellOnFloor(bp.Game, "Teleportal");
                    if (teleportalCell.HasValue && !bp.FailedStairTargets.Contains(teleportalCell.Value))
                    {
                        _traversableBotCells.Add(teleportalCell.Value);
                        bp.Phase = BotPhase.NavigatingToStair;
                        bp.FloorWhenStartedStairNav = bp.Game.CurrentFloor;
                        bp.TargetFloor = bp.Game.CurrentFloor - 1;
                        bp.FinalTargetCell = teleportalCell.Value;
                        bp.CurrentTargetCell = teleportalCell.Value;
                        bp.Waypoints = new List<Point> { teleportalCell.Value };
                        bp.WaypointIndex = 0;
                        bp.TargetRefreshMs = now + 3000;
                        _env.Log($"[BOT P{bp.PlayerNumber}] Key retriever: trying teleportal for floor change");
                        return;
                    }
                    // Stops being a searching retriever, so normal exit-seeking applies from here
                    // on.
                    bp.KeyRetrievalComplete = true;
                    _env.Log($"[BOT P{bp.PlayerNumber}] Key retriever: no key found and no descent options, giving up");
                }
                // Rebuilding drops earlier ad-hoc target cells before TryNavigateToExitOrStair
                // adds its own.
                _traversableBotCells = _env.CreateTraversableCells(bp.Game, _botNavigationBounds);
                if (TryNavigateToExitOrStair(bp, now)) return;
                // When every route failed and 15 s have passed since the last clear, all failed
                // marks are forgotten and navigation is retried once.
                if (bp.FailedStairTargets.Count > 0 && (now - bp.LastFailedStairClearMs) > 15000)
                {
                    _env.Log($"[BOT P{bp.PlayerNumber}] All stair targets failed, clearing FailedStairTargets and retrying");
                    bp.FailedStairTargets.Clear();
                    bp.LastFailedStairClearMs = now;
                    if (TryNavigateToExitOrStair(bp, now)) return;
                }
            }
        }

        // Detect progress on long navigations (>5s) — prevents infinite oscillation
        if (bp.StairNavStartMs == 0 && bp.Phase == BotPhase.Moving)
        {
            // Starts a 5 s measuring window from the current cell.
            bp.StairNavStartMs = now;
            bp.StairNavStartCell = currentCell;
        }
        else if (bp.Phase == BotPhase.Moving && (now - bp.StairNavStartMs) > 5000)
        {
            int startDist = GetManhattanDistance(bp.StairNavStartCell, bp.FinalTargetCell);
            int currentDist = GetManhattanDistance(currentCell, bp.FinalTargetCell);
            // Progress means getting at least 2 cells closer within the window. Example: start
            // distance 10 → current 9 counts as stuck, 8 counts as progress.
            if (currentDist >= startDist - 1) // No real progress (allow 1-cell noise)
            {
                _env.Log($"[BOT P{bp.PlayerNumber}] Moving STUCK at ({currentCell.X},{currentCell.Y}) target=({bp.FinalTargetCell.X},{bp.FinalTargetCell.Y}), skipping waypoint");
                SkipToNextWaypointOrComplete(bp);
                bp.StairNavStartMs = 0;
            }
            else
            {
                bp.StairNavStartMs = now; // Reset timer, we're making progress
                bp.StairNavStartCell = currentCell;
            }
        }

        // If neither the current nor the final target has a path (fewer than 2 cells), the
        // waypoint is skipped rather than retried forever.
        if (bp.Phase == BotPhase.Moving && !bp.FloorObjectivesComplete && FindBotPath(currentCell, bp.CurrentTargetCell).Count < 2 && currentCell != bp.CurrentTargetCell && FindBotPath(currentCell, bp.FinalTargetCell).Count < 2 && currentCell != bp.FinalTargetCell)
        {
            SkipToNextWaypointOrComplete(bp);
            bp.StairNavStartMs = 0; // Stuck — reset so we get fresh measurement next frame
        }

        // The target is re-evaluated on arrival or every 900 ms, so moving obstacles and door
        // changes are picked up.
        if (currentCell == bp.CurrentTargetCell || now >= bp.TargetRefreshMs)
        {
            // Arrived at an intermediate waypoint: advance to the next one.
            if (currentCell == bp.CurrentTargetCell && bp.WaypointIndex < bp.Waypoints.Count - 1)
            {
                bp.WaypointIndex++;
                bp.FinalTargetCell = bp.Waypoints[bp.WaypointIndex];
            }
            else if (currentCell != bp.CurrentTargetCell && FindBotPath(currentCell, bp.CurrentTargetCell).Count < 2)
            {
                if (bp.WaypointIndex < bp.Waypoints.Count - 1)
                {
                    bp.WaypointIndex++;
                    bp.FinalTargetCell = bp.Waypoints[bp.WaypointIndex];
                }
                else
                {
                    bp.FloorObjectivesComplete = true;
                }
            }
            bp.CurrentTargetCell = bp.FinalTargetCell;
            bp.TargetRefreshMs = now + 900;
        }

        MoveBotTowards(bp);
    }

    // ---- Plan following ----

    private bool UpdateBotPlanFollowing(BotPlayerState bp, long now)
    {
        // Runs one plan step per call and returns true when it produced this frame's action. Each
        // step handler either moves toward the step's target cell or, once there, starts the
        // matching action phase; step completion is driven by AdvancePlanStep.
        if (!bp.FollowingPlan || _gameKnowledge?.SolutionPlan == null) return false;

        var plan = _gameKnowledge.SolutionPlan;
        // Past the last step the bot leaves plan mode for good and returns control to the reactive
        // logic.
        if (bp.PlanStepIndex >= plan.Steps.Count)
        {
            bp.FollowingPlan = false;
            return false;
        }

        var step = plan.Steps[bp.PlanStepIndex];
        var currentCell = GetCellForGame(bp.Game);

        // Step start timing/logging
        if (bp.PlanStepStartMs == 0)
        {
            // The arrival cell feeds the 60 s stuck check in SetPlanTarget.
            bp.PlanStepStartMs = now;
            bp.PlanStepArrivalCell = currentCell;
            _env.Log($"[BOT P{bp.PlayerNumber}] Plan step {bp.PlanStepIndex + 1}/{plan.Steps.Count}: [{step.Type}] Floor {step.Floor} -> ({step.TargetCell.X},{step.TargetCell.Y}) {step.Description}");
        }

        // Floor mismatch check
        if (bp.Game.CurrentFloor != step.Floor)
        {
            // If we're heading to a transition that matches our current floor,
            // the transition worked — advance to the next step
            if (step.Type == SolutionStepType.NavigateToTransition && step.NextFloor == bp.Game.CurrentFloor)
            {
                // Being on the transition's destination floor means the floor change already
                // succeeded.
                AdvancePlanStep(bp, now);
                return true;
            }
            // On the wrong floor for any other reason, the bot walks to a stair, teleportal or
            // elevator toward the step's floor.
            return HandlePlanFloorMismatch(bp, step, now);
        }

        switch (step.Type)
        {
            case SolutionStepType.PickupItem:
                return HandlePlanPickupStep(bp, step, currentCell, now);
            case SolutionStepType.OpenLockedDoor:
                return HandlePlanDoorStep(bp, step, currentCell, now);
            case SolutionStepType.NavigateToTransition:
                return HandlePlanTransitionStep(bp, step, currentCell, now);
            case SolutionStepType.ReachExit:
                return HandlePlanExitStep(bp, step, currentCell, now);
            default:
                return false;
        }
    }

    /// <summary>
    /// Moves to the next step and resets per-step timing. After the last step it switches to
    /// reactive exit-seeking with a rebuilt grid.
    /// </summary>
    private void AdvancePlanStep(BotPlayerState bp, long now)
    {
        bp.PlanStepIndex++;
        bp.PlanStepStartMs = 0;
        bp.Phase = BotPhase.Moving;
        bp.FloorObjectivesComplete = false;
        // Logs the next step, or ends plan mode when the index has run past the step list or no
        // plan exists.
        if (_gameKnowledge?.SolutionPlan != null && bp.PlanStepIndex < _gameKnowledge.SolutionPlan.Steps.Count)
        {
            var nextStep = _gameKnowledge.SolutionPlan.Steps[bp.PlanStepIndex];
            _env.Log($"[BOT P{bp.PlayerNumber}] Advancing to plan step {bp.PlanStepIndex + 1}: [{nextStep.Type}] {nextStep.Description}");
        }
        else
        {
            _env.Log($"[BOT P{bp.PlayerNumber}] Plan completed, switching to reactive exit-seeking");
            bp.FollowingPlan = false;
            bp.FloorObjectivesComplete = true;
            // Drops target cells added during the plan before targeting the exit or a stair.
            _traversableBotCells = _env.CreateTraversableCells(bp.Game, _botNavigationBounds);
            TryNavigateToExitOrStair(bp, now);
        }
    }

    /// <summary>
    /// Completes when the bot stands on the step's cell and either no box remains there or the
    /// pickup phase ends; UpdateBotPickup advances the step in the second case.
    /// </summary>
    private bool HandlePlanPickupStep(BotPlayerState bp, SolutionStep step, Point currentCell, long now)
    {
        var playerCellX = (int)(bp.Game.PlayerPos.X / bp.Game.BlockSize);
        var playerCellY = (int)(bp.Game.PlayerPos.Y / bp.Game.BlockSize);
        if (playerCellX == step.TargetCell.X && playerCellY == step.TargetCell.Y)
        {
            // The box is still present, so the bot runs the multi-press pickup phase before the
            // plan advances.
            if (_env.HasItemBox(bp.Game.CurrentFloor, playerCellX, playerCellY))
            {
                bp.Phase = BotPhase.PickingUp;
                bp.PickupTicksRemaining = 4;
                bp.PickupNextPressMs = now;
                SetBotAction(bp);
                return true;
            }
            // Box already opened, advance
            AdvancePlanStep(bp, now);
            return true;
        }

        // Navigate to the item box
        SetPlanTarget(bp, step.TargetCell, now);
        MoveBotTowards(bp);
        return true;
    }

    /// <summary>
    /// Handles the locked-door step. Only a card holder approaches and opens the door; others wait
    /// for it, and the step is skipped if nobody has a card.
    /// </summary>
    private bool HandlePlanDoorStep(BotPlayerState bp, SolutionStep step, Point currentCell, long now)
    {
        // Any state where every card-locked door is open completes the step, no matter which bot
        // opened it.
        if (AreAllLockedDoorsOpen(bp.Game))
        {
            AdvancePlanStep(bp, now);
            return true;
        }

        // Any access card counts here; the matching card level is checked later in
        // FindAdjacentLockedDoorForPlayer.
        var hasKeycard = bp.Game.Inventory.AllItems.OfType<Common.Items.AccessCardItem>().Any();

        if (!hasKeycard)
        {
            // This player doesn't have the key — defer to the squad and wait.
            // Another squad member will pick it up and open the door.
            if (_botPlayers.Values.Any(b => b.Game.Inventory.AllItems.OfType<Common.Items.AccessCardItem>().Any()))
            {
                // Waits in place; UpdateBotWaiting advances this step once the doors open.
                bp.Phase = BotPhase.WaitingForKeyHolder;
                SetBotAction(bp);
                return true;
            }
            // No one else has the key either — skip
            AdvancePlanStep(bp, now);
            return true;
        }

        // Nearest door-adjacent cell by Manhattan distance; falls back to the step's own target
        // cell when the environment reports none.
        var lockedDoorCells = _env.GetLockedDoorAdjacentCells(bp.Game, _traversableBotCells);
        List<Point> doorCells;
        if (lockedDoorCells.Count > 0)
            doorCells = lockedDoorCells.OrderBy(c => GetManhattanDistance(currentCell, c)).ToList();
        else
            doorCells = new List<Point> { step.TargetCell };

        var nearestDoor = doorCells.First();

        // Already adjacent — open the door directly
        if (GetManhattanDistance(currentCell, nearestDoor) <= 1)
        {
            // Within one cell of the door cell, the bot tries the actual adjacent door; if none
            // matches its card, the step is skipped.
            var adjacentDoor = FindAdjacentLockedDoorForPlayer(bp);
            if (adjacentDoor.HasValue)
            {
                bp.PhaseAfterDoor = BotPhase.Moving;
                bp.Phase = BotPhase.OpeningDoor;
                bp.DoorTarget = adjacentDoor;
                bp.DoorInteractNextMs = now;
                SetBotAction(bp);
                return true;
            }
            AdvancePlanStep(bp, now);
            return true;
        }

        // Navigate to the door cell
        SetPlanTarget(bp, nearestDoor, now);
        MoveBotTowards(bp);
        return true;
    }

    /// <summary>
    /// Walks to the step's stair, elevator or teleportal cell and then triggers it; the
    /// floor-change result is detected later by the floor navigation phases or by the floor check
    /// in UpdateBotPlanFollowing.
    /// </summary>
    private bool HandlePlanTransitionStep(BotPlayerState bp, SolutionStep step, Point currentCell, long now)
    {
        // On the transition cell: the phase set here takes over, so plan-following pauses while a
        // floor change is in progress.
        if (currentCell == step.TargetCell)
        {
            // At the transition point — execute the floor change
            switch (step.TransitionType)
            {
                case TransitionType.Stair:
                    bp.Phase = BotPhase.NavigatingToStair;
                    bp.FloorWhenStartedStairNav = bp.Game.CurrentFloor;
                    bp.TargetFloor = step.NextFloor;
                    // Clearing the timer lets UpdateBotFloorNavigationCore start its 2 s turning
                    // cycle from zero.
                    bp.StairNavStartMs = 0; // Reset stuck timer for the new floor
                    _traversableBotCells.Add(step.TargetCell);
                    SetBotAction(bp, Keys.W);
                    return true;
                case TransitionType.Elevator:
                    // Space triggers the elevator; UpdateBotRidingElevator then waits until the
                    // floor equals NextFloor.
                    bp.Phase = BotPhase.RidingElevator;
                    bp.TargetFloor = step.NextFloor;
                    SetBotAction(bp, Keys.Space);
                    return true;
                case TransitionType.Teleportal:
                    bp.Phase = BotPhase.NavigatingToStair;
                    bp.FloorWhenStartedStairNav = bp.Game.CurrentFloor;
                    bp.TargetFloor = step.NextFloor;
                    _traversableBotCells.Add(step.TargetCell);
                    SetBotAction(bp, Keys.W);
                    return true;
            }
            // An unknown transition type returns false, so the reactive logic runs for this frame.
            return false;
        }

        // Navigate to the transition cell
        _traversableBotCells.Add(step.TargetCell);
        // The transition cell is added first so the BFS can end on it.
        var path = FindBotPath(currentCell, step.TargetCell);
        // When no path exists, a PushBlock within 4 cells of the target may be the obstacle; once
        // pushed, the bot returns to Moving.
        if (path.Count < 2 && currentCell != step.TargetCell)
        {
            // No path to transition — try pushing a block out of the way
            var pushBlockCell = FindPushBlockToReachTarget(bp, currentCell, step.TargetCell);
            if (pushBlockCell.HasValue)
            {
                // Moving, not the current phase, is restored after the push because SetPlanTarget
                // will set Moving anyway.
                bp.PhaseBeforePush = BotPhase.Moving;
                bp.Phase = BotPhase.PushingBlock;
                bp.PushBlockTarget = pushBlockCell.Value;
                bp.PushBlockNextMs = now;
                _env.Log($"[BOT P{bp.PlayerNumber}] Plan navigation blocked by pushblock at ({pushBlockCell.Value.X},{pushBlockCell.Value.Y}), pushing");
                SetBotAction(bp);
                return true;
            }
        }

        SetPlanTarget(bp, step.TargetCell, now);
        MoveBotTowards(bp);
        return true;
    }

    /// <summary>
    /// Drives the bot onto the exit portal cell; HasReachedExit becoming true is what completes the
    /// step.
    /// </summary>
    private bool HandlePlanExitStep(BotPlayerState bp, SolutionStep step, Point currentCell, long now)
    {
        if (bp.Game.HasReachedExit)
        {
            AdvancePlanStep(bp, now);
            return true;
        }

        // The exit cell is added before the path search so the BFS can end on it.
        _traversableBotCells.Add(step.TargetCell);
        if (currentCell == step.TargetCell)
        {
            // Standing on the exit cell, the bot holds W; walking into the portal sets
            // HasReachedExit.
            bp.Phase = BotPhase.SeekingExit;
            SetBotAction(bp, Keys.W);
            return true;
        }

        var exitPath = FindBotPath(currentCell, step.TargetCell);
        // A failed path may come from a PushBlock near the exit; pushing then resumes SeekingExit.
        if (exitPath.Count < 2)
        {
            var pushBlockCell = FindPushBlockToReachTarget(bp, currentCell, step.TargetCell);
            if (pushBlockCell.HasValue)
            {
                bp.PhaseBeforePush = BotPhase.SeekingExit;
                bp.Phase = BotPhase.PushingBlock;
                bp.PushBlockTarget = pushBlockCell.Value;
                bp.PushBlockNextMs = now;
                _env.Log($"[BOT P{bp.PlayerNumber}] Path to exit blocked by pushblock at ({pushBlockCell.Value.X},{pushBlockCell.Value.Y}), pushing");
                SetBotAction(bp);
                return true;
            }
        }

        SetPlanTarget(bp, step.TargetCell, now);
        // Overrides the Moving phase that SetPlanTarget just set, so the bot stays in
        // exit-seeking.
        bp.Phase = BotPhase.SeekingExit;
        MoveBotTowards(bp);
        return true;
    }

    /// <summary>
    /// Picks a transition that leads toward step.Floor and hands over to stair navigation; failure
    /// ends plan mode.
    /// </summary>
    private bool HandlePlanFloorMismatch(BotPlayerState bp, SolutionStep step, long now)
    {
        var currentCell = GetCellForGame(bp.Game);
        int targetFloor = step.Floor;

        // Find a floor transition leading toward the target floor
        Point? transitionCell;
        // Higher floor numbers are treated as up. Each direction prefers its stair, then a
        // teleportal, then a connected elevator.
        if (targetFloor > bp.Game.CurrentFloor)
        {
            transitionCell = FindEntityCellOnFloor(bp.Game, "StairUp")
                ?? FindEntityCellOnFloor(bp.Game, "Teleportal")
                ?? FindElevatorCellForBot(bp);
        }
        else
        {
            transitionCell = FindEntityCellOnFloor(bp.Game, "StairDown")
                ?? FindEntityCellOnFloor(bp.Game, "Teleportal")
                ?? FindElevatorCellForBot(bp);
        }

        // As a last resort a stair in the opposite direction is used, which at least moves the bot
        // to another floor.
        if (!transitionCell.HasValue)
        {
            // Try opposite direction stairs
            transitionCell = targetFloor > bp.Game.CurrentFloor
                ? FindEntityCellOnFloor(bp.Game, "StairDown")
                : FindEntityCellOnFloor(bp.Game, "StairUp");
        }

        // The elevator and stair handlers in UpdateBotFloorNavigationCore take over from here,
        // including later floor checks.
        if (transitionCell.HasValue)
        {
            _traversableBotCells.Add(transitionCell.Value);
            bp.Phase = BotPhase.NavigatingToStair;
            bp.FloorWhenStartedStairNav = bp.Game.CurrentFloor;
            bp.TargetFloor = targetFloor;
            bp.FinalTargetCell = transitionCell.Value;
            bp.CurrentTargetCell = transitionCell.Value;
            bp.Waypoints = new List<Point> { transitionCell.Value };
            bp.WaypointIndex = 0;
            // Clearing the timer starts a fresh 20 s stuck window in the floor navigation code.
            bp.StairNavStartMs = 0; // Reset stuck timer for the new floor
            MoveBotTowards(bp);
            return true;
        }

        // No transition at all: the bot leaves plan mode permanently and uses reactive logic.
        _env.Log($"[BOT P{bp.PlayerNumber}] Plan failed: can't find floor transition from {bp.Game.CurrentFloor} to {targetFloor}");
        bp.FollowingPlan = false;
        return false;
    }

    /// <summary>
    /// Points the bot at a single target and puts it in Moving. It also runs the plan's stuck
    /// check, which may advance the plan step as a side effect.
    /// </summary>
    private void SetPlanTarget(BotPlayerState bp, Point target, long now)
    {
        bp.FinalTargetCell = target;
        bp.CurrentTargetCell = target;
        bp.Waypoints = new List<Point> { target };
        bp.WaypointIndex = 0;
        bp.Phase = BotPhase.Moving;
        // 2 s before the waypoint loop's periodic target refresh.
        bp.TargetRefreshMs = now + 2000;

        // Detect stuck: no spatial progress in 60 seconds
        if (now - bp.PlanStepStartMs > 60000)
        {
            // Checked only after 60 s on the same step. Getting closer or merely moving resets the
            // clock; staying on the arrival cell skips the step. Example: arrival distance 8, now
            // 5 → reset; same cell as arrival → skip.
            var currentCell = GetCellForGame(bp.Game);
            int startDist = GetManhattanDistance(bp.PlanStepArrivalCell, target);
            int currentDist = GetManhattanDistance(currentCell, target);
            // Moved closer — reset timer.
            if (currentDist < startDist)
            {
                // Moved closer — reset timer
                bp.PlanStepStartMs = now;
                bp.PlanStepArrivalCell = currentCell;
            }
            else if (currentCell == bp.PlanStepArrivalCell)
            {
                // Completely stuck at the same spot — skip this step
                _env.Log($"[BOT P{bp.PlayerNumber}] Plan step stuck for 60s at ({currentCell.X},{currentCell.Y}), skipping step");
                AdvancePlanStep(bp, now);
            }
            else
            {
                // Moved but not closer — reset arrival cell and timer
                bp.PlanStepStartMs = now;
                bp.PlanStepArrivalCell = currentCell;
            }
        }
    }

    /// <summary>
    /// Presses interact plus forward at 350 ms intervals until the box disappears or the press
    /// budget runs out, then hands control back to the plan or the key-retriever logic.
    /// </summary>
    private void UpdateBotPickup(BotPlayerState bp, long now)
    {
        var cellX = (int)(bp.Game.PlayerPos.X / bp.Game.BlockSize);
        var cellY = (int)(bp.Game.PlayerPos.Y / bp.Game.BlockSize);
        // Truncating division matches the cell calculation used when the pickup began.
        bool boxGone = !_env.HasItemBox(bp.Game.CurrentFloor, cellX, cellY);

        // Ends on either condition, so a box that stays (for example one holding nothing the game
        // will give) cannot trap the bot.
        if (boxGone || bp.PickupTicksRemaining <= 0)
        {
            // Box gone or presses used up — done with pickup
            if (bp.FollowingPlan && _gameKnowledge?.SolutionPlan != null
                && bp.PlanStepIndex < _gameKnowledge.SolutionPlan.Steps.Count
                && _gameKnowledge.SolutionPlan.Steps[bp.PlanStepIndex].Type == SolutionStepType.PickupItem)
            {
                // Only a pickup started by a PickupItem step advances the plan; other pickups fall
                // through to the reactive redirect.
                AdvancePlanStep(bp, now);
                SetBotAction(bp);
                return;
            }
            RedirectKeyRetrieverAfterPickup(bp, now);
            SetBotAction(bp);
            return;
        }

        if (now >= bp.PickupNextPressMs)
        {
            // Space with W is the interaction used for boxes here; the keys stay held until the
            // next SetBotAction.
            SetBotAction(bp, Keys.Space, Keys.W);
            // Press-count example: with 4 ticks the last press happens about 1050 ms after the
            // first, and the phase ends on the next check.
            bp.PickupNextPressMs = now + 350;
            bp.PickupTicksRemaining--;
            // The first bot seen with a card after a press becomes the squad's key holder.
            if (_keyHolderPlayerNumber < 0 && bp.Game.Inventory.AllItems.OfType<Common.Items.AccessCardItem>().Any())
            {
                _keyHolderPlayerNumber = bp.PlayerNumber;
            }
        }
        else
        {
            SetBotAction(bp);
        }
    }

    /// <summary>
    /// After a pickup, a retriever that now has a card turns back toward a floor change; everyone
    /// else just returns to Moving.
    /// </summary>
    private void RedirectKeyRetrieverAfterPickup(BotPlayerState bp, long now)
    {
        if (bp.IsKeyRetriever && !bp.KeyRetrievalComplete && bp.Game.Inventory.AllItems.OfType<Common.Items.AccessCardItem>().Any())
        {
            bp.KeyRetrievalComplete = true;
            bp.FloorObjectivesComplete = true;
            bp.Mission = BotMission.AdvanceToExit;
            // A teleportal is preferred over StairUp. TargetFloor is not set here, so
            // FindElevatorCellForBot and the floor checks use the current-floor rules.
            var upTarget = FindEntityCellOnFloor(bp.Game, "Teleportal") ?? FindEntityCellOnFloor(bp.Game, "StairUp");
            if (upTarget.HasValue)
            {
                _traversableBotCells.Add(upTarget.Value);
                bp.Phase = BotPhase.NavigatingToStair;
                bp.FloorWhenStartedStairNav = bp.Game.CurrentFloor;
                bp.FinalTargetCell = upTarget.Value;
                bp.CurrentTargetCell = upTarget.Value;
                bp.Waypoints = new List<Point> { upTarget.Value };
                bp.WaypointIndex = 0;
                bp.TargetRefreshMs = now + 3000;
                // Re-queries the teleportal only to name the chosen target in the log.
                _env.Log($"[BOT P{bp.PlayerNumber}] Got keycard, heading to {(upTarget.Value == FindEntityCellOnFloor(bp.Game, "Teleportal") ? "Teleportal" : "StairUp")}");
                return;
            }
            // No Teleportal or StairUp on this floor — fall back to reactive AI
            bp.Phase = BotPhase.Moving;
        }
        else
        {
            bp.Phase = BotPhase.Moving;
        }
    }

    /// <summary>
    /// Faces the door and taps Space until the door's Closing flag turns false, then restores
    /// PhaseAfterDoor.
    /// </summary>
    private void UpdateBotDoorOpen(BotPlayerState bp, long now)
    {
        // With no target recorded, the bot simply returns to Moving.
        if (!bp.DoorTarget.HasValue)
        {
            bp.Phase = BotPhase.Moving;
            SetBotAction(bp);
            return;
        }

        // Door gone or already open — resume the previous phase
        var doorWorldPos = new Vector2(bp.DoorTarget.Value.X * bp.Game.BlockSize, bp.DoorTarget.Value.Y * bp.Game.BlockSize);
        // Doors are keyed by world position (cell × BlockSize); a Closing flag of true means the
        // door is shut, and a missing door counts as done.
        if (!bp.Game.Doors.TryGetValue(doorWorldPos, out var doorEntity) || !(bool)doorEntity.data["Closing"])
        {
            bp.Phase = bp.PhaseAfterDoor;
            bp.DoorTarget = null;
            SetBotAction(bp);
            return;
        }

        var currentCell = GetCellForGame(bp.Game);
        // The same turning rule as in UpdateBotForPlayer makes the bot face the door cell before
        // any tap.
        int quad = GetQuadrantForStep(currentCell, bp.DoorTarget.Value);
        if (bp.Game.CurrentFacingQuadrant != quad)
        {
            int diff = (quad - bp.Game.CurrentFacingQuadrant + 4) % 4;
            SetBotAction(bp, diff == 3 ? Keys.A : Keys.D);
            return;
        }

        // Tap Space periodically to interact with the door. Every release toggles it, so only one
        // live bot taps: the first to reach it, the lower player number on a tie.
        if ((now - bp.DoorInteractNextMs) % 400 < 200 && !_botPlayers.Values.Any(other =>
            other.Phase == BotPhase.OpeningDoor && other.DoorTarget == bp.DoorTarget && !other.Game.IsDead
            && (other.DoorInteractNextMs, other.PlayerNumber).CompareTo((bp.DoorInteractNextMs, bp.PlayerNumber)) < 0))
        {
            // Taps follow a 400 ms cycle from DoorInteractNextMs: held for 200 ms, then released.
            // Example: start 1000 ms → press at 1150, release at 1250, press again at 1450.
            SetBotAction(bp, Keys.Space);
        }
        else
        {
            SetBotAction(bp);
        }
    }

    /// <summary>
    /// Waits for the key holder to open the locked doors, stepping aside when close to it, and
    /// gives up after 5 s so a missing or stuck holder cannot freeze the bot.
    /// </summary>
    private void UpdateBotWaiting(BotPlayerState bp, long now)
    {
        // Doors open: the bot returns to Moving on a rebuilt grid, and either the plan's door step
        // advances or reactive navigation targets the exit.
        if (AreAllLockedDoorsOpen(bp.Game))
        {
            bp.Phase = BotPhase.Moving;
            bp.Mission = BotMission.AdvanceToExit;
            bp.FloorObjectivesComplete = false;
            bp.RedirectedToLockedDoor = false;
            bp.WaitingStartMs = 0;
            _traversableBotCells = _env.CreateTraversableCells(bp.Game, _botNavigationBounds);
            if (bp.FollowingPlan && _gameKnowledge?.SolutionPlan != null
                && bp.PlanStepIndex < _gameKnowledge.SolutionPlan.Steps.Count
                && _gameKnowledge.SolutionPlan.Steps[bp.PlanStepIndex].Type == SolutionStepType.OpenLockedDoor)
            {
                AdvancePlanStep(bp, now);
            }
            else
            {
                TryNavigateToExitOrStair(bp, now);
            }
            return;
        }

        // Track waiting duration — give up after 5s
        if (bp.WaitingStartMs == 0)
        {
            // The first waiting frame records the start; later frames measure against it.
            bp.WaitingStartMs = now;
        }
        else if ((now - bp.WaitingStartMs) > 5000)
        {
            // After 5 s the bot treats the floor as done and tries the exit or a stair on its own.
            bp.Phase = BotPhase.Moving;
            bp.FloorObjectivesComplete = true;
            bp.WaitingStartMs = 0;
            TryNavigateToExitOrStair(bp, now);
            return;
        }

        // When close to the key carrier, step aside into a free neighboring cell
        if (_keyHolderPlayerNumber > 0 && _botPlayers.TryGetValue(_keyHolderPlayerNumber, out var keyHolder))
        {
            var myCell = GetCellForGame(bp.Game);
            var keyHolderCell = GetCellForGame(keyHolder.Game);
            // Within 2 cells of the key holder, the bot moves into the first free orthogonal
            // neighbor (in the order −Y, +X, +Y, −X) that is not the holder's cell.
            int manhattanDist = Math.Abs(myCell.X - keyHolderCell.X) + Math.Abs(myCell.Y - keyHolderCell.Y);

            if (manhattanDist <= 2)
            {
                foreach (var dir in new[] { new Point(0, -1), new Point(1, 0), new Point(0, 1), new Point(-1, 0) })
                {
                    var neighbor = new Point(myCell.X + dir.X, myCell.Y + dir.Y);
                    // Door cells count as free here, because IsTraversableOrDoorCell accepts any
                    // door in any game.
                    if (neighbor == keyHolderCell || !IsTraversableOrDoorCell(neighbor)) continue;

                    int quad = GetQuadrantForStep(myCell, neighbor);
                    if (bp.Game.CurrentFacingQuadrant != quad)
                    {
                        int diff = (quad - bp.Game.CurrentFacingQuadrant + 4) % 4;
                        SetBotAction(bp, diff == 3 ? Keys.A : Keys.D);
                        return;
                    }
                    SetBotAction(bp, Keys.W);
                    return;
                }
            }
        }

        // Otherwise the bot stands still with no keys held.
        SetBotAction(bp);
    }

    /// <summary>
    /// Turns toward the nearest enemy and alternates Space+W presses. A fight lasting over 8 s ends
    /// with a cooldown that grows each time, so a bot cannot stay locked on an enemy it cannot hit.
    /// </summary>
    private void UpdateBotFiring(BotPlayerState bp, long now)
    {
        // No weapon or no enemy within 4 blocks: the fight ends and the timeout count resets.
        if (bp.Game.Inventory.Weapons.Count == 0 || !IsEnemyNearby(bp))
        {
            // A successful exit from firing resets the cooldown escalation.
            bp.ConsecutiveFireTimeouts = 0;
            bp.Phase = bp.PhaseBeforeFiring;
            SetBotAction(bp);
            return;
        }

        // If we've been firing for too long without killing any enemies, cooldown and resume
        if (bp.FireNextPressMs > 0 && (now - bp.FireNextPressMs) > 8000)
        {
            // FireNextPressMs is set on entry, so this measures time in the phase. Cooldowns grow
            // 3 s per consecutive timeout: the first is 3 s, the third 9 s.
            bp.ConsecutiveFireTimeouts++;
            bp.FireCooldownUntilMs = now + 3000 * bp.ConsecutiveFireTimeouts;
            bp.Phase = bp.PhaseBeforeFiring;
            SetBotAction(bp);
            return;
        }

        // A zero here means firing began without a start time; setting it keeps the 8 s timeout
        // and press cycle anchored.
        if (bp.FireNextPressMs == 0)
        {
            bp.FireNextPressMs = now;
        }

        // Determine which quadrant the nearest enemy is in relative to player
        var nearestEnemy = GetNearestEnemy(bp);
        // A null result (no live enemy on this floor) skips aiming and just fires.
        if (nearestEnemy != null)
        {
            var currentCell = GetCellForGame(bp.Game);
            // Enemy positions use floor division, matching GetCellForGame.
            int enemyCellX = (int)Math.Floor(nearestEnemy.X / bp.Game.BlockSize);
            int enemyCellY = (int)Math.Floor(nearestEnemy.Y / bp.Game.BlockSize);
            var enemyCell = new Point(enemyCellX, enemyCellY);

            // An enemy on the bot's own cell needs no aiming.
            if (enemyCell != currentCell)
            {
                int dx = enemyCell.X - currentCell.X;
                int dy = enemyCell.Y - currentCell.Y;

                // Compute the quadrant the enemy is in from the player's perspective
                Point step;
                // Axis-aligned: the bot turns to face the enemy and fires.
                if (dx == 0 || dy == 0)
                {
                    // Enemy is perfectly aligned on an axis — compute facing toward that axis
                    int quad = GetQuadrantForStep(currentCell, enemyCell);
                    if (bp.Game.CurrentFacingQuadrant != quad)
                    {
                        int diff = (quad - bp.Game.CurrentFacingQuadrant + 4) % 4;
                        SetBotAction(bp, diff == 3 ? Keys.A : Keys.D);
                        return;
                    }
                    else
                    {
                        // 250 ms cycle: Space+W held for 200 ms, released for 50 ms, so each press
                        // is a fresh edge. Example: start 0 → held 0–199, released 200–249.
                        if ((now - bp.FireNextPressMs) % 250 < 200)
                        {
                            SetBotAction(bp, Keys.Space, Keys.W);
                        }
                        else
                        {
                            SetBotAction(bp);
                        }
                        return;
                    }
                }
                else if (Math.Abs(dx) >= Math.Abs(dy))
                {
                    // Enemy is mostly to the left/right (W/E quadrant)
                    step = new Point(currentCell.X, enemyCell.Y);
                }
                else
                {
                    // Enemy is mostly above/below (N/S quadrant)
                    step = new Point(enemyCell.X, currentCell.Y);
                }

                // Off-axis enemy: the bot walks along the shorter axis to line up. Example: bot
                // (5,5), enemy (9,7): dx 4 ≥ dy 2, so step is (5,7), quadrant 0, and the bot walks
                // toward larger Y.
                if (IsTraversableCell(step))
                {
                    int quad = GetQuadrantForStep(currentCell, step);
                    if (bp.Game.CurrentFacingQuadrant != quad)
                    {
                        int diff = (quad - bp.Game.CurrentFacingQuadrant + 4) % 4;
                        SetBotAction(bp, diff == 3 ? Keys.A : Keys.D);
                        return;
                    }
                    else
                    {
                        SetBotAction(bp, Keys.W);
                        return;
                    }
                }
            }
        }

        // Press Space repeatedly (attack is single-use, core consumes it) + hold W to keep pressing forward
        if ((now - bp.FireNextPressMs) % 250 < 200)
        {
            // Same 200/50 ms press pattern as the aligned case.
            SetBotAction(bp, Keys.Space, Keys.W);
        }
        else
        {
            SetBotAction(bp);
        }
    }

    /// <summary>
    /// Stair and exit navigation run with the player's local grid in place of the shared one,
    /// restoring the shared references afterward.
    /// </summary>
    private void UpdateBotFloorNavigation(BotPlayerState bp, long now)
    {
        // Use per-player local traversable data
        var oldTraversable = _traversableBotCells;
        var oldBounds = _botNavigationBounds;
        // Local bounds are swapped only when present; the grid alone is enough to trigger the
        // swap.
        if (bp.LocalTraversable != null)
        {
            _traversableBotCells = bp.LocalTraversable;
            if (bp.LocalNavBounds != null) _botNavigationBounds = bp.LocalNavBounds;
        }

        try
        {
            UpdateBotFloorNavigationCore(bp, now);
        }
        finally
        {
            if (bp.LocalTraversable != null)
            {
                _traversableBotCells = oldTraversable;
                _botNavigationBounds = oldBounds;
            }
        }
    }

    /// <summary>
    /// Runs NavigatingToStair and SeekingExit: it detects floor changes, operates stairs by turning
    /// and pushing, reroutes to elevators or StairUp when unreachable, may start firing, and
    /// watches for a 20 s stall before falling back to Moving.
    /// </summary>
    private void UpdateBotFloorNavigationCore(BotPlayerState bp, long now)
    {
        var currentCell = GetCellForGame(bp.Game);

        // Elevator floor-change detection: drop into riding phase, don't reset
        if (bp.Phase == BotPhase.NavigatingToStair)
        {
            // The floor changed since navigation began. Standing on an elevator short of the
            // target floor means the ride continues; otherwise the bot has arrived.
            if (bp.FloorWhenStartedStairNav >= 0 && bp.Game.CurrentFloor != bp.FloorWhenStartedStairNav)
            {
                if (IsElevatorCell(bp.Game, currentCell) && bp.TargetFloor >= 0 && bp.Game.CurrentFloor != bp.TargetFloor)
                {
                    // The new floor becomes the reference, so the next change is measured from
                    // here.
                    bp.Phase = BotPhase.RidingElevator;
                    bp.FloorWhenStartedStairNav = bp.Game.CurrentFloor;
                    SetBotAction(bp);
                    return;
                }
                ResetBotForNewFloor(bp, now);
                return;
            }

            if (currentCell == bp.FinalTargetCell)
            {
                // An elevator cell needs no stair pushing; the riding phase waits for the floor
                // change.
                if (IsElevatorCell(bp.Game, currentCell))
                {
                    bp.Phase = BotPhase.RidingElevator;
                    SetBotAction(bp);
                    return;
                }
                // The turning cycle is timed from the first frame on the stair cell.
                if (bp.StairNavStartMs == 0)
                    bp.StairNavStartMs = now;

                long elapsedMs = now - bp.StairNavStartMs;
                // Cycle through the four facings, every 2 seconds
                int quadrantToFace = (int)((elapsedMs / 2000) % 4);
                // Each facing gets a 2 s slot: 0–1999 ms → quadrant 0, 2000–3999 → 1, and so on,
                // repeating every 8 s.
                if (quadrantToFace != bp.Game.CurrentFacingQuadrant)
                {
                    int diff = (quadrantToFace - bp.Game.CurrentFacingQuadrant + 4) % 4;
                    SetBotAction(bp, diff == 3 ? Keys.A : Keys.D);
                    return;
                }
                // Hold W briefly in each facing to push against the stair
                if (elapsedMs % 2000 < 500)
                {
                    // W is held for the first 500 ms of each slot, once the facing matches.
                    SetBotAction(bp, Keys.W);
                    return;
                }
                // After 20 s (ten slots, two and a half full rotations) the stair is marked failed
                // and the bot returns to Moving on its current floor.
                if (elapsedMs > 20000)
                {
                    bp.FailedStairTargets.Add(currentCell);
                    bp.LastFailedStairClearMs = now;
                    bp.Phase = BotPhase.Moving;
                    bp.FloorWhenStartedStairNav = -1;
                    bp.StairNavStartMs = 0;
                    bp.TargetFloor = bp.Game.CurrentFloor;
                    _env.Log($"[BOT P{bp.PlayerNumber}] Stair at ({currentCell.X},{currentCell.Y}) didn't trigger after trying all directions, marking failed");
                    SetBotAction(bp);
                    return;
                }
                SetBotAction(bp);
                return;
            }

            // No path to the target: for an elevator target, try pushing a block, then StairUp;
            // for any other target, try a connected elevator.
            if (FindBotPath(currentCell, bp.FinalTargetCell).Count < 2)
            {
                if (IsElevatorCell(bp.Game, bp.FinalTargetCell))
                {
                    var pushBlockCell = FindPushBlockToReachTarget(bp, currentCell, bp.FinalTargetCell);
                    if (pushBlockCell.HasValue)
                    {
                        bp.PhaseBeforePush = bp.Phase;
                        bp.Phase = BotPhase.PushingBlock;
                        bp.PushBlockTarget = pushBlockCell.Value;
                        bp.PushBlockNextMs = now;
                        SetBotAction(bp);
                        return;
                    }
                    // StairUp is chosen only if it is actually reachable; otherwise nothing
                    // changes this frame and MoveBotTowards runs below.
                    var stairUpTarget = FindEntityCellOnFloor(bp.Game, "StairUp");
                    if (stairUpTarget.HasValue)
                    {
                        _traversableBotCells.Add(stairUpTarget.Value);
                        if (FindBotPath(currentCell, stairUpTarget.Value).Count >= 2)
                        {
                            bp.FinalTargetCell = stairUpTarget.Value;
                            bp.CurrentTargetCell = stairUpTarget.Value;
                            bp.Waypoints = new List<Point> { stairUpTarget.Value };
                            bp.WaypointIndex = 0;
                            bp.TargetRefreshMs = now + 3000;
                            SetBotAction(bp);
                            return;
                        }
                    }
                }
                else
                {
                    // The elevator cell is added before the path test so the BFS can end on it.
                    var elevatorTarget = FindElevatorCellForBot(bp);
                    if (elevatorTarget.HasValue)
                    {
                        _traversableBotCells.Add(elevatorTarget.Value);
                        if (FindBotPath(currentCell, elevatorTarget.Value).Count >= 2)
                        {
                            bp.FinalTargetCell = elevatorTarget.Value;
                            bp.CurrentTargetCell = elevatorTarget.Value;
                            bp.Waypoints = new List<Point> { elevatorTarget.Value };
                            bp.WaypointIndex = 0;
                            bp.TargetRefreshMs = now + 3000;
                            SetBotAction(bp);
                            return;
                        }
                    }
                }
            }
        }

        // Walking into the exit portal triggers HasReachedExit.
        // If the exit portal no longer exists on this floor, reset the bot to search the floor.
        if (bp.Phase == BotPhase.SeekingExit)
        {
            // On the exit cell the bot keeps walking forward into the portal.
            if (currentCell == bp.FinalTargetCell)
            {
                SetBotAction(bp, Keys.W);
                return;
            }
            // The portal is gone from this floor's entities, so the bot restarts floor
            // exploration.
            if (FindEntityCellOnFloor(bp.Game, "ExitPortal") == null)
            {
                ResetBotForNewFloor(bp, now);
                return;
            }
        }

        // Travelling bots still stop to fight. A key retriever still searching does not, and an
        // active cooldown blocks it.
        bool isFireCooling = bp.FireCooldownUntilMs > 0 && now < bp.FireCooldownUntilMs;
        if (bp.Game.Inventory.Weapons.Count > 0 && IsEnemyNearby(bp))
        {
            if (!bp.IsKeyRetriever || bp.KeyRetrievalComplete)
            {
                if (!isFireCooling)
                {
                    bp.PhaseBeforeFiring = bp.Phase;
                    bp.Phase = BotPhase.Firing;
                    bp.FireNextPressMs = now;
                    SetBotAction(bp);
                    return;
                }
            }
        }

        // Ensure the final target is always in traversable (handles elevators and stairs)
        if (!_traversableBotCells.Contains(bp.FinalTargetCell))
        {
            // A target such as an elevator or stair may have been lost when the grid was rebuilt,
            // so it is re-added each frame.
            _traversableBotCells.Add(bp.FinalTargetCell);
        }

        // Progress detection during stair navigation: reset timer on spatial progress, fail if truly stuck
        if (bp.Phase == BotPhase.NavigatingToStair)
        {
            // Starts a 20 s window from the current cell on the first navigation frame.
            if (bp.StairNavStartMs == 0)
            {
                bp.StairNavStartMs = now;
                bp.StairNavStartCell = currentCell;
            }
            else if ((now - bp.StairNavStartMs) > 20000)
            {
                int startDist = GetManhattanDistance(bp.StairNavStartCell, bp.FinalTargetCell);
                int currentDist = GetManhattanDistance(currentCell, bp.FinalTargetCell);
                // Unlike the 5 s Moving check, no one-cell allowance: any net gain of one cell
                // within 20 s counts as progress.
                if (currentDist >= startDist)
                {
                    _env.Log($"[BOT P{bp.PlayerNumber}] NavigatingToStair STUCK at ({currentCell.X},{currentCell.Y}) target=({bp.FinalTargetCell.X},{bp.FinalTargetCell.Y}), reverting to Moving");
                    // The failed target is avoided by TryNavigateToExitOrStair until the failed
                    // list is cleared 15 s later.
                    bp.FailedStairTargets.Add(bp.FinalTargetCell);
                    bp.LastFailedStairClearMs = now;
                    bp.Phase = BotPhase.Moving;
                    // Objectives are marked done so the next frame goes straight back to choosing
                    // an exit or stair.
                    bp.FloorObjectivesComplete = true;
                    bp.StairNavStartMs = 0;
                    bp.FloorWhenStartedStairNav = -1;
                    bp.TargetFloor = bp.Game.CurrentFloor;
                    SetBotAction(bp);
                    return;
                }
                // Progress made: the window restarts from here.
                bp.StairNavStartMs = now; // Making progress, reset timer
                bp.StairNavStartCell = currentCell;
            }
        }

        MoveBotTowards(bp);
    }

    /// <summary>
    /// Idles until the elevator brings the bot to its floor, steps off the car, then rebuilds floor
    /// navigation.
    /// </summary>
    private void UpdateBotRidingElevator(BotPlayerState bp, long now)
    {
        // With a TargetFloor, only that exact floor counts. Example: target 3, stopped at 2 → keep
        // waiting. Without one, any floor other than the starting floor counts.
        bool floorChanged = (bp.TargetFloor >= 0)
            ? bp.Game.CurrentFloor == bp.TargetFloor
            : (bp.FloorWhenStartedStairNav >= 0 && bp.Game.CurrentFloor != bp.FloorWhenStartedStairNav);

        if (floorChanged)
        {
            var currentCell = GetCellForGame(bp.Game);
            // Still on the car: the bot first walks to an orthogonal non-elevator neighbor, and
            // the reset happens only once it is off the car or no such neighbor exists.
            if (IsElevatorCell(bp.Game, currentCell))
            {
                // Radius 1 yields a 3×3 square; the distance filter keeps only the four orthogonal
                // neighbors.
                var nearbyCells = GetNearbyTraversableCells(currentCell, 1);
                var nextCells = nearbyCells.Where(c => GetManhattanDistance(c, currentCell) == 1 && !IsElevatorCell(bp.Game, c)).ToList();
                if (nextCells.Count > 0)
                {
                    int quad = GetQuadrantForStep(currentCell, nextCells[0]);
                    if (bp.Game.CurrentFacingQuadrant != quad)
                    {
                        int diff = (quad - bp.Game.CurrentFacingQuadrant + 4) % 4;
                        SetBotAction(bp, diff == 3 ? Keys.A : Keys.D);
                        return;
                    }
                    SetBotAction(bp, Keys.W);
                    return;
                }
            }
            // Clearing TargetFloor lets the next frame re-anchor it to the new floor.
            bp.TargetFloor = -1;
            ResetBotForNewFloor(bp, now);
            return;
        }

        SetBotAction(bp);
    }

    /// <summary>
    /// Walks to a push or pull position beside a PushBlock, faces it, and pulses Space with W or S.
    /// The shared grid is rebuilt once the block has moved or a push cycle ends, then
    /// PhaseBeforePush is restored.
    /// </summary>
    private void UpdateBotPushingBlock(BotPlayerState bp, long now)
    {
        // With no block recorded, the previous phase resumes.
        if (!bp.PushBlockTarget.HasValue)
        {
            bp.Phase = bp.PhaseBeforePush;
            SetBotAction(bp);
            return;
        }

        var blockPos = bp.PushBlockTarget.Value;
        var currentCell = GetCellForGame(bp.Game);

        // Check if the block still exists
        var blockWorldPos = new Vector2(blockPos.X * bp.Game.BlockSize, blockPos.Y * bp.Game.BlockSize);
        // A missing PushBlock at the recorded position means it already moved, so the grid is
        // rebuilt and navigation resumes.
        if (!bp.Game.Blocks.ContainsKey(blockWorldPos) || bp.Game.Blocks[blockWorldPos].EntityType != "PushBlock")
        {
            // Block has moved; recompute bounds, refresh traversable cells and retry
            _botNavigationBounds = _env.CreateNavigationBounds(bp.Game);
            // Bounds are recomputed before the grid, since CreateTraversableCells takes them as
            // input.
            _traversableBotCells = _env.CreateTraversableCells(bp.Game, _botNavigationBounds);
            bp.PushBlockTarget = null;
            bp.Phase = bp.PhaseBeforePush;
            // A moved block counts as progress for the stall timer.
            bp.StairNavStartMs = 0; // Reset progress timer since we pushed the block (effective forward progress)
            SetBotAction(bp);
            return;
        }

        // Recomputed every frame because the bot's own position changes which reachable side is
        // nearest; this also refreshes PushBlockDirection.
        var pushPos = FindPushPosition(bp, blockPos);
        if (!pushPos.HasValue)
        {
            bp.PushBlockTarget = null;
            bp.Phase = bp.PhaseBeforePush;
            SetBotAction(bp);
            return;
        }

        // Navigate to the push position first
        if (currentCell != pushPos.Value)
        {
            // Walks one BFS step at a time toward the push position, using the standard turning
            // rule.
            var path = FindBotPath(currentCell, pushPos.Value);
            if (path.Count >= 2)
            {
                var moveTo = path[1];
                int quad = GetQuadrantForStep(currentCell, moveTo);
                if (bp.Game.CurrentFacingQuadrant != quad)
                {
                    int diff = (quad - bp.Game.CurrentFacingQuadrant + 4) % 4;
                    SetBotAction(bp, diff == 3 ? Keys.A : Keys.D);
                    return;
                }
                SetBotAction(bp, Keys.W);
                return;
            }
            // Can't reach push position, abort
            bp.PushBlockTarget = null;
            // An unreachable push position abandons the push.
            bp.Phase = bp.PhaseBeforePush;
            SetBotAction(bp);
            return;
        }

        // At push position — face the block
        int pushQuad = GetQuadrantForStep(currentCell, blockPos);
        // Both push and pull face the block, since the pull position is on the same side as the
        // push position.
        if (bp.Game.CurrentFacingQuadrant != pushQuad)
        {
            int diff = (pushQuad - bp.Game.CurrentFacingQuadrant + 4) % 4;
            SetBotAction(bp, diff == 3 ? Keys.A : Keys.D);
            return;
        }

        // Push attempt with Space+W (if direction>0) or Space+S (if direction<0)
        long pushPhase = (now - bp.PushBlockNextMs) % 400;
        // 400 ms cycle from PushBlockNextMs: keys held 0–299 ms, released 300–349, and at 350–399
        // the push is treated as finished. Example: 1000 ms start → press 1250, release 1320, done
        // 1370.
        if (pushPhase < 300)
        {
            // A direction of −1 (pull) uses S instead of W.
            if (bp.PushBlockDirection == -1)
                SetBotAction(bp, Keys.Space, Keys.S);
            else
                SetBotAction(bp, Keys.Space, Keys.W);
            return;
        }

        // Release control, let the game physics settle
        SetBotAction(bp);

        // After ~350ms, recompute bounds, refresh traversable cells and resume navigation
        if (pushPhase >= 350)
        {
            // After a push cycle the grid is rebuilt, because the block may now sit elsewhere.
            _botNavigationBounds = _env.CreateNavigationBounds(bp.Game);
            _traversableBotCells = _env.CreateTraversableCells(bp.Game, _botNavigationBounds);
            bp.PushBlockTarget = null;
            bp.Phase = bp.PhaseBeforePush;
        }
    }

    /// <summary>
    /// Runs MoveBotTowardsCore with the player's local grid when one exists, restoring the shared
    /// references afterward; nesting inside UpdateBotFloorNavigation swaps in the same values
    /// again.
    /// </summary>
    private void MoveBotTowards(BotPlayerState bp)
    {
        var oldTraversable = _traversableBotCells;
        var oldBounds = _botNavigationBounds;
        if (bp.LocalTraversable != null)
        {
            _traversableBotCells = bp.LocalTraversable;
            if (bp.LocalNavBounds != null) _botNavigationBounds = bp.LocalNavBounds;
        }

        try
        {
            MoveBotTowardsCore(bp);
        }
        finally
        {
            if (bp.LocalTraversable != null)
            {
                _traversableBotCells = oldTraversable;
                _botNavigationBounds = oldBounds;
            }
        }
    }

    /// <summary>
    /// Takes one step along a BFS path toward CurrentTargetCell (or FinalTargetCell). Blocked paths
    /// lead to elevator rerouting or a random wiggle; enemies or other bots in the way trigger
    /// detours; doors start the opening or waiting phases.
    /// </summary>
    private void MoveBotTowardsCore(BotPlayerState bp)
    {
        var currentCell = GetCellForGame(bp.Game);

        // Already on the target: keys are released.
        if (currentCell == bp.CurrentTargetCell)
        {
            SetBotAction(bp);
            return;
        }

        var path = FindBotPath(currentCell, bp.CurrentTargetCell);
        // Falls back to the final target when the intermediate target is unreachable.
        if (path.Count < 2)
        {
            path = FindBotPath(currentCell, bp.FinalTargetCell);
        }

        if (path.Count < 2)
        {
            // A stair trip with no path may still be possible by elevator, if one connects and is
            // reachable.
            if (bp.Phase == BotPhase.NavigatingToStair && bp.TargetFloor >= 0)
            {
                var elevatorCell = FindElevatorCellForBot(bp);
                if (elevatorCell.HasValue && elevatorCell.Value != bp.FinalTargetCell)
                {
                    _traversableBotCells.Add(elevatorCell.Value);
                    if (FindBotPath(currentCell, elevatorCell.Value).Count >= 2)
                    {
                        bp.FinalTargetCell = elevatorCell.Value;
                        bp.CurrentTargetCell = elevatorCell.Value;
                        bp.Waypoints = new List<Point> { elevatorCell.Value };
                        bp.WaypointIndex = 0;
                        SetBotAction(bp);
                        return;
                    }
                }
            }

            long now = _env.Now;
            // Blocked for over 500 ms: the bot tries a random orthogonal direction so it can break
            // out of a dead spot. BlockedSinceMs resets after each attempt.
            if (bp.BlockedSinceMs == 0)
            {
                bp.BlockedSinceMs = now;
            }
            else if (now - bp.BlockedSinceMs > 500) // 500ms stuck before randomizing
            {
                var candidateDirs = new[] { new Point(0, -1), new Point(1, 0), new Point(0, 1), new Point(-1, 0) };
                // The bot's own generator shuffles the four directions, making the escape
                // direction vary between attempts.
                foreach (var dir in candidateDirs.OrderBy(a => bp.Rng.Next()))
                {
                    var neighbor = new Point(currentCell.X + dir.X, currentCell.Y + dir.Y);
                    if (IsTraversableOrDoorCell(neighbor))
                    {
                        int quad = GetQuadrantForStep(currentCell, neighbor);
                        if (bp.Game.CurrentFacingQuadrant != quad)
                        {
                            int diff = (quad - bp.Game.CurrentFacingQuadrant + 4) % 4;
                            SetBotAction(bp, diff == 3 ? Keys.A : Keys.D);
                        }
                        else
                        {
                            SetBotAction(bp, Keys.W);
                        }
                        bp.BlockedSinceMs = 0;
                        return;
                    }
                }
            }

            // No usable neighbor or still within the 500 ms grace: the bot holds still.
            SetBotAction(bp);
            return;
        }

        var nextCell = path[1];
        // An enemy on the next cell: try a path that avoids all enemy cells; otherwise wait, then
        // skip to the next waypoint after 500 ms.
        if (IsCellBlockedByEnemy(bp.Game, nextCell))
        {
            var alternatePath = FindAlternatePathAvoidingEnemies(bp, currentCell, bp.CurrentTargetCell);
            if (alternatePath != null && alternatePath.Count >= 2)
            {
                nextCell = alternatePath[1];
                bp.BlockedSinceMs = 0;
            }
            else
            {
                long now = _env.Now;
                if (bp.BlockedSinceMs == 0)
                {
                    bp.BlockedSinceMs = now;
                }
                else if (now - bp.BlockedSinceMs > 500)
                {
                    // Skips the waypoint only if another remains; on the last waypoint the bot
                    // keeps waiting.
                    if (bp.WaypointIndex < bp.Waypoints.Count - 1)
                    {
                        bp.WaypointIndex++;
                        bp.FinalTargetCell = bp.Waypoints[bp.WaypointIndex];
                        bp.CurrentTargetCell = bp.FinalTargetCell;
                        bp.BlockedSinceMs = 0;
                    }
                }
                SetBotAction(bp);
                return;
            }
        }

        if (IsCellOccupiedByOtherBot(nextCell, bp.PlayerNumber))
        {
            // Another bot on the next cell: take a detour that avoids all bot cells, or stand
            // still until it moves.
            var alternatePath = FindAlternatePathAvoidingBots(bp, currentCell, bp.CurrentTargetCell);
            if (alternatePath != null && alternatePath.Count >= 2)
            {
                nextCell = alternatePath[1];
                bp.BlockedSinceMs = 0;
            }
            else
            {
                long now = _env.Now;
                if (bp.BlockedSinceMs == 0) bp.BlockedSinceMs = now;
                SetBotAction(bp);
                return;
            }
        }
        else
        {
            // A clear next cell resets the blocked timer.
            bp.BlockedSinceMs = 0;
        }

        // If the next cell is a closed door, face it and press Space to open
        if (IsClosedDoorCell(nextCell))
        {
            // A locked door without the matching card is not opened. A stair trip may switch to an
            // elevator route free of closed doors; otherwise the bot waits for the key holder.
            if (IsLockedDoorBotCantOpen(bp, nextCell))
            {
                // If in stair navigation, try to route to an elevator instead
                if (bp.Phase == BotPhase.NavigatingToStair && bp.TargetFloor >= 0)
                {
                    var elevCell = FindElevatorCellForBot(bp);
                    if (elevCell.HasValue && elevCell.Value != bp.FinalTargetCell)
                    {
                        var elevPath = FindBotPath(currentCell, elevCell.Value);
                        // The elevator route is taken only if no cell on it is a closed door, so
                        // it cannot hit the same problem.
                        if (elevPath.Count >= 2 && !elevPath.Any(IsClosedDoorCell))
                        {
                            _traversableBotCells.Add(elevCell.Value);
                            bp.FinalTargetCell = elevCell.Value;
                            bp.CurrentTargetCell = elevCell.Value;
                            bp.Waypoints = new List<Point> { elevCell.Value };
                            bp.WaypointIndex = 0;
                            SetBotAction(bp);
                            return;
                        }
                    }
                }

                // Any other moving bot stops here; UpdateBotWaiting releases it when the doors
                // open or after 5 s.
                bp.Phase = BotPhase.WaitingForKeyHolder;
                SetBotAction(bp);
                return;
            }

            // Bot can open this door
            bp.PhaseAfterDoor = bp.Phase;
            // PhaseAfterDoor keeps the current phase, so stair or exit navigation resumes after
            // the door opens.
            bp.Phase = BotPhase.OpeningDoor;
            bp.DoorTarget = nextCell;
            bp.DoorInteractNextMs = _env.Now;
            SetBotAction(bp);
            return;
        }

        // A normal step: turn toward the next cell, or walk into it when already facing it.
        int targetQuadrant = GetQuadrantForStep(currentCell, nextCell);

        if (bp.Game.CurrentFacingQuadrant != targetQuadrant)
        {
            int diff = (targetQuadrant - bp.Game.CurrentFacingQuadrant + 4) % 4;
            SetBotAction(bp, diff == 3 ? Keys.A : Keys.D);
        }
        else
        {
            SetBotAction(bp, Keys.W);
        }
    }

    /// <summary>
    /// Once a card carrier exists and every other bot is armed, the carrier goes to the locked door
    /// and the rest wait for it. This happens at most once per Initialize.
    /// </summary>
    private void TryRedirectSquadToLockedDoor(long now)
    {
        // No locked doors or an earlier redirect means nothing to do.
        if (_squadReadyToAdvance || _lockedDoorCells.Count == 0) return;

        BotPlayerState? keyCarrier = null;
        // The first carrier found in dictionary order becomes the key holder.
        foreach (var b in _botPlayers.Values)
        {
            if (b.Game.Inventory.AllItems.OfType<Common.Items.AccessCardItem>().Any())
            {
                keyCarrier = b;
                break;
            }
        }

        if (keyCarrier == null) return;

        _keyHolderPlayerNumber = keyCarrier.PlayerNumber;

        foreach (var bp in _botPlayers.Values)
        {
            // Any unarmed non-carrier postpones the redirect, keeping the squad farming items
            // until everyone has a weapon.
            if (bp.PlayerNumber != keyCarrier.PlayerNumber && bp.Game.Inventory.Weapons.Count == 0) return;
        }

        // Set before the door lookup, so the redirect is not retried even when no door-adjacent
        // cell is found.
        _squadReadyToAdvance = true;
        var doorAdj = _env.GetLockedDoorAdjacentCells(keyCarrier.Game, _traversableBotCells);
        if (doorAdj.Count == 0) return;
        var targetDoorCell = doorAdj[0];

        foreach (var bp in _botPlayers.Values)
        {
            // Every bot is marked redirected, which stops UpdateBotForPlayer from calling this
            // method on their behalf.
            bp.RedirectedToLockedDoor = true;
            if (bp == keyCarrier)
            {
                bp.Waypoints = new List<Point> { targetDoorCell };
                bp.WaypointIndex = 0;
                bp.FinalTargetCell = targetDoorCell;
                bp.CurrentTargetCell = targetDoorCell;
            }
            else
            {
                bp.Phase = BotPhase.WaitingForKeyHolder;
            }
            // 2 s before the next target refresh in the waypoint loop.
            bp.TargetRefreshMs = now + 2000;
        }
    }

    /// <summary>
    /// Picks the floor's way onward in priority order: exit portal, then a reachable StairUp, then
    /// a reachable elevator, then StairDown for a key retriever. It sets the matching phase and
    /// target, and returns false if none applies.
    /// </summary>
    private bool TryNavigateToExitOrStair(BotPlayerState bp, long now)
    {
        // An exit portal is always taken, without checking reachability.
        var exitLoc = FindEntityCellOnFloor(bp.Game, "ExitPortal");
        if (exitLoc.HasValue)
        {
            _traversableBotCells.Add(exitLoc.Value);
            bp.Phase = BotPhase.SeekingExit;
            bp.FinalTargetCell = exitLoc.Value;
            bp.CurrentTargetCell = exitLoc.Value;
            bp.Waypoints = new List<Point> { exitLoc.Value };
            bp.WaypointIndex = 0;
            bp.TargetRefreshMs = now + 3000;
            return true;
        }

        var stairUpLoc = FindEntityCellOnFloor(bp.Game, "StairUp");
        // Stairs already marked failed are skipped until the failed list is cleared.
        if (stairUpLoc.HasValue && !bp.FailedStairTargets.Contains(stairUpLoc.Value))
        {
            _traversableBotCells.Add(stairUpLoc.Value);
            var currentPos = GetCellForGame(bp.Game);
            var path = FindBotPath(currentPos, stairUpLoc.Value);
            // A path through a closed door that this bot cannot unlock disqualifies the route.
            bool hasClosedDoorObstacle = path.Count >= 2 && path.Any(c => IsClosedDoorCell(c) && IsLockedDoorBotCantOpen(bp, c));
            if (!hasClosedDoorObstacle && path.Count >= 2)
            {
                bp.Phase = BotPhase.NavigatingToStair;
                bp.FloorWhenStartedStairNav = bp.Game.CurrentFloor;
                // StairUp is assumed to lead to the next higher floor number.
                bp.TargetFloor = bp.Game.CurrentFloor + 1;
                bp.FinalTargetCell = stairUpLoc.Value;
                bp.CurrentTargetCell = stairUpLoc.Value;
                bp.Waypoints = new List<Point> { stairUpLoc.Value };
                bp.WaypointIndex = 0;
                bp.TargetRefreshMs = now + 3000;
                bp.StairNavStartMs = 0;
                return true;
            }
        }

        // FindElevatorCellForBot uses TargetFloor if set; otherwise it needs an elevator reaching
        // above the current floor.
        var elevatorLoc = FindElevatorCellForBot(bp);
        if (elevatorLoc.HasValue && !bp.FailedStairTargets.Contains(elevatorLoc.Value))
        {
            _traversableBotCells.Add(elevatorLoc.Value);
            var currentPos = GetCellForGame(bp.Game);
            var path = FindBotPath(currentPos, elevatorLoc.Value);
            bool hasClosedDoorObstacle = path.Count >= 2 && path.Any(c => IsClosedDoorCell(c) && IsLockedDoorBotCantOpen(bp, c));
            if (!hasClosedDoorObstacle && path.Count >= 2)
            {
                bp.Phase = BotPhase.NavigatingToStair;
                bp.FloorWhenStartedStairNav = bp.Game.CurrentFloor;
                bp.TargetFloor = bp.Game.CurrentFloor + 1;
                bp.FinalTargetCell = elevatorLoc.Value;
                bp.CurrentTargetCell = elevatorLoc.Value;
                bp.Waypoints = new List<Point> { elevatorLoc.Value };
                bp.WaypointIndex = 0;
                bp.TargetRefreshMs = now + 3000;
                bp.StairNavStartMs = 0;
                return true;
            }
            // An elevator that cannot be reached is marked failed right away, so the next call
            // skips it.
            bp.FailedStairTargets.Add(elevatorLoc.Value);
            bp.LastFailedStairClearMs = _env.Now;
        }

        var stairDownLoc = FindEntityCellOnFloor(bp.Game, "StairDown");
        // Only a key retriever may head down when nothing leads up.
        if (stairDownLoc.HasValue && bp.IsKeyRetriever)
        {
            _traversableBotCells.Add(stairDownLoc.Value);
            bp.Phase = BotPhase.NavigatingToStair;
            bp.FloorWhenStartedStairNav = bp.Game.CurrentFloor;
            bp.TargetFloor = bp.Game.CurrentFloor - 1;
            bp.FinalTargetCell = stairDownLoc.Value;
            bp.CurrentTargetCell = stairDownLoc.Value;
            bp.Waypoints = new List<Point> { stairDownLoc.Value };
            bp.WaypointIndex = 0;
            bp.TargetRefreshMs = now + 3000;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Advances to the next waypoint, or marks the floor done when none remains; the waypoint list
    /// itself never shrinks.
    /// </summary>
    private void SkipToNextWaypointOrComplete(BotPlayerState bp)
    {
        if (bp.WaypointIndex < bp.Waypoints.Count - 1)
        {
            bp.WaypointIndex++;
            bp.FinalTargetCell = bp.Waypoints[bp.WaypointIndex];
            bp.CurrentTargetCell = bp.FinalTargetCell;
        }
        else
        {
            bp.FloorObjectivesComplete = true;
        }
    }

    /// <summary>
    /// Called on arrival at a new floor. It resets the bot's phase and failed-stair list and builds
    /// fresh navigation data, installing it into the shared grid only when no other live bot is on
    /// a different floor. It then advances a finished plan step, or builds reactive waypoints and
    /// retriever or exit targets.
    /// </summary>
    private void ResetBotForNewFloor(BotPlayerState bp, long now)
    {
        _env.Log($"[BOT P{bp.PlayerNumber}] Arrived on floor {bp.Game.CurrentFloor}");
        bp.Phase = BotPhase.Moving;
        bp.FloorObjectivesComplete = false;
        bp.RedirectedToLockedDoor = false;
        bp.FloorWhenStartedStairNav = -1;
        // Failed stairs belong to the old floor, so they are forgotten.
        bp.FailedStairTargets.Clear();

        // Build fresh navigation data for this floor
        var freshBounds = _env.CreateNavigationBounds(bp.Game);
        // The shared bounds field holds the fresh bounds only during the grid build and is then
        // restored; the shared grid changes only if the check below allows it.
        var savedBounds = _botNavigationBounds;
        _botNavigationBounds = freshBounds;
        var freshTraversable = _env.CreateTraversableCells(bp.Game, freshBounds);
        _botNavigationBounds = savedBounds;

        // Any other living, unfinished bot on a different floor still needs the shared grid for
        // that floor.
        bool otherBotInTransitFloor = _botPlayers.Values.Any(other =>
            other.PlayerNumber != bp.PlayerNumber
            && !other.Game.HasReachedExit && !other.Game.IsDead
            && other.Game.CurrentFloor != bp.Game.CurrentFloor);

        if (!otherBotInTransitFloor)
        {
            _botNavigationBounds = freshBounds;
            _traversableBotCells = freshTraversable;
            // With the whole squad on this floor, locked-door cells are recomputed for it.
            _lockedDoorCells = _env.GetLockedDoorAdjacentCells(bp.Game, _traversableBotCells);
        }

        // Plan-following mode: advance past completed transition/exit steps
        if (bp.FollowingPlan && _gameKnowledge?.SolutionPlan != null)
        {
            // Plan-following bots skip reactive waypoint building; the plan decides their next
            // target.
            var plan = _gameKnowledge.SolutionPlan;
            if (bp.PlanStepIndex < plan.Steps.Count)
            {
                var step = plan.Steps[bp.PlanStepIndex];
                // If we just arrived at the floor for a transition step, advance to next step
                if (step.Type == SolutionStepType.NavigateToTransition && step.NextFloor == bp.Game.CurrentFloor)
                {
                    // The plan's transition step is done, so the next step starts on the next
                    // frame.
                    AdvancePlanStep(bp, now);
                }
            }

            // Keep local navigation data for this floor
            if (otherBotInTransitFloor)
            {
                // With squad members on other floors, this bot keeps the fresh data privately;
                // Update and the navigation wrappers swap it in when this bot is updated.
                bp.LocalTraversable = freshTraversable;
                bp.LocalNavBounds = freshBounds;
            }
            else
            {
                bp.LocalTraversable = null;
                bp.LocalNavBounds = null;
            }
            return;
        }

        var oldTraversable = _traversableBotCells;
        var oldBounds = _botNavigationBounds;
        // The fresh grid is installed temporarily so the distance map and target choices below use
        // this floor's layout.
        _botNavigationBounds = freshBounds;
        _traversableBotCells = freshTraversable;

        var currentCell = GetCellForGame(bp.Game);
        var itemBoxCells = _env.GetItemBoxCellsForFloor(bp.Game.CurrentFloor);
        var enemyCells = _env.GetEnemyCellsForFloor(bp.Game, bp.Game.CurrentFloor);
        var distMap = BuildDistanceMap(currentCell);
        var sortedEnemies = enemyCells.Where(c => distMap.ContainsKey(c)).OrderBy(c => distMap[c]).ToList();
        var sortedItemBoxes = itemBoxCells.Where(c => distMap.ContainsKey(c)).OrderBy(c => distMap[c]).ToList();
        // Waypoints are reachable item boxes nearest first, then reachable enemies nearest first;
        // locked doors are not included here, unlike BuildSmartWaypoints.
        var newWaypoints = new List<Point>();
        newWaypoints.AddRange(sortedItemBoxes);
        newWaypoints.AddRange(sortedEnemies);
        if (newWaypoints.Count == 0)
        {
            // With no targets the bot stays on its own cell, which the waypoint loop soon marks
            // done.
            newWaypoints.Add(currentCell);
        }

        bp.Waypoints = newWaypoints;
        bp.WaypointIndex = 0;
        bp.FinalTargetCell = newWaypoints[0];
        bp.CurrentTargetCell = newWaypoints[0];
        bp.TargetRefreshMs = now + 1500;

        if (bp.IsKeyRetriever && !bp.KeyRetrievalComplete)
        {
            // A retriever that arrived carrying a card heads straight for a teleportal or StairUp.
            if (bp.Game.Inventory.AllItems.OfType<Common.Items.AccessCardItem>().Any())
            {
                bp.KeyRetrievalComplete = true;
                bp.FloorObjectivesComplete = true;
                var upTarget = FindEntityCellOnFloor(bp.Game, "Teleportal") ?? FindEntityCellOnFloor(bp.Game, "StairUp");
                if (upTarget.HasValue)
                {
                    _traversableBotCells.Add(upTarget.Value);
                    bp.Phase = BotPhase.NavigatingToStair;
                    bp.FloorWhenStartedStairNav = bp.Game.CurrentFloor;
                    bp.FinalTargetCell = upTarget.Value;
                    bp.CurrentTargetCell = upTarget.Value;
                    bp.Waypoints = new List<Point> { upTarget.Value };
                    bp.WaypointIndex = 0;
                    _env.Log($"[BOT P{bp.PlayerNumber}] Key retriever has key, heading back");
                }
            }
            else if (itemBoxCells.Count == 0)
            {
                var stairDownLoc = FindEntityCellOnFloor(bp.Game, "StairDown");
                // A strict < here (unlike the ≤ in UpdateBotForPlayer) lets a floor with no boxes
                // lead only to floors below the lowest recorded one. Example: LowestFloorVisited
                // MaxValue on floor 4 → descend, recording 3.
                if (stairDownLoc.HasValue && (bp.LowestFloorVisited == int.MaxValue || (bp.Game.CurrentFloor - 1) < bp.LowestFloorVisited))
                {
                    _traversableBotCells.Add(stairDownLoc.Value);
                    bp.LowestFloorVisited = bp.Game.CurrentFloor - 1;
                    bp.Phase = BotPhase.NavigatingToStair;
                    bp.FloorWhenStartedStairNav = bp.Game.CurrentFloor;
                    bp.TargetFloor = bp.Game.CurrentFloor - 1;
                    bp.FinalTargetCell = stairDownLoc.Value;
                    bp.CurrentTargetCell = stairDownLoc.Value;
                    bp.Waypoints = new List<Point> { stairDownLoc.Value };
                    bp.WaypointIndex = 0;
                }
            }
            else if (bp.Game.CurrentFloor < bp.LowestFloorVisited)
            {
                // A floor with boxes that is lower than any recorded floor becomes the new lowest.
                bp.LowestFloorVisited = bp.Game.CurrentFloor;
            }
        }
        else
        {
            if (bp.Game.Inventory.AllItems.OfType<Common.Items.AccessCardItem>().Any())
            {
                // A non-retriever carrying a card becomes the key holder, and door cells are
                // recomputed on this floor.
                _keyHolderPlayerNumber = bp.PlayerNumber;
                _lockedDoorCells = _env.GetLockedDoorAdjacentCells(bp.Game, _traversableBotCells);
            }

            // Armed bots, or bots on floors with no boxes, skip searching and go for the exit or a
            // stair.
            if (bp.Game.Inventory.Weapons.Count > 0 || itemBoxCells.Count == 0)
            {
                bp.FloorObjectivesComplete = true;
                TryNavigateToExitOrStair(bp, now);
            }
        }

        if (otherBotInTransitFloor)
        {
            bp.LocalTraversable = freshTraversable;
            bp.LocalNavBounds = freshBounds;
            // The shared references go back to their previous values; only this bot uses the fresh
            // data.
            _botNavigationBounds = oldBounds;
            _traversableBotCells = oldTraversable;
        }
        else
        {
            bp.LocalTraversable = null;
            bp.LocalNavBounds = null;
        }
    }

    /// <summary>
    /// Keys are given in player-one layout. The environment receives the previously held keys
    /// (already mapped) together with the new ones, and the mapped new set is stored for the next
    /// call. Calling with no keys releases everything.
    /// </summary>
    private void SetBotAction(BotPlayerState bp, params Keys[] keys)
    {
        _env.SetBotKeys(bp.Game, bp.PlayerNumber, bp.ControlledKeys, keys);
        bp.ControlledKeys.Clear();
        // Stores keys in the player's own layout, which is what the environment gets as the
        // previous set next time.
        bp.ControlledKeys.AddRange(keys.Select(k => MapKeyForPlayer(k, bp.PlayerNumber)));
    }

    /// <summary>
    /// Player 1 uses the keys as given; players 2–4 get fixed per-player substitutes for W, S, A, D
    /// and Space. Other keys and player numbers pass through unchanged.
    /// </summary>
    private static Keys MapKeyForPlayer(Keys key, int playerNumber)
    {
        return playerNumber switch
        {
            1 => key,
            2 => key switch
            {
                Keys.W => Keys.Up,
                Keys.S => Keys.Down,
                Keys.A => Keys.Left,
                Keys.D => Keys.Right,
                Keys.Space => Keys.NumPad0,
                _ => key
            },
            3 => key switch
            {
                Keys.W => Keys.I,
                Keys.S => Keys.K,
                Keys.A => Keys.J,
                Keys.D => Keys.L,
                Keys.Space => Keys.M,
                _ => key
            },
            4 => key switch
            {
                Keys.W => Keys.T,
                Keys.S => Keys.G,
                Keys.A => Keys.F,
                Keys.D => Keys.H,
                Keys.Space => Keys.Return,
                _ => key
            },
            _ => key
        };
    }

    /// <summary>
    /// Floor division keeps cells correct for negative coordinates. Example: with BlockSize 32, X
    /// 95 → cell 2 and X −1 → cell −1.
    /// </summary>
    private static Point GetCellForGame(Game game)
    {
        return new Point(
            (int)Math.Floor(game.PlayerPos.X / game.BlockSize),
            (int)Math.Floor(game.PlayerPos.Y / game.BlockSize));
    }

    private static int GetManhattanDistance(Point a, Point b)
    {
        return Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y);
    }

    /// <summary>
    /// Checks run in the order +Y, +X, −Y, so a diagonal step with a positive Y part returns 0.
    /// Example: (0,0)→(1,1) gives 0, and (0,0)→(−1,−1) gives 2.
    /// </summary>
    private static int GetQuadrantForStep(Point current, Point next)
    {
        if (next.Y > current.Y) return 0;
        if (next.X > current.X) return 1;
        if (next.Y < current.Y) return 2;
        return 3;
    }

    /// <summary>
    /// Door cells count as walkable even when closed, so paths may lead through doors and
    /// MoveBotTowardsCore decides whether to open them.
    /// </summary>
    private bool IsTraversableOrDoorCell(Point cell)
    {
        if (_traversableBotCells.Contains(cell)) return true;
        // Also check against the actual game doors directly
        foreach (var game in _env.Games.Values)
        {
            // The doors of every game are checked, not only the current bot's, so a door on any
            // player's floor at these coordinates qualifies.
            var doorVec = new Vector2(cell.X * game.BlockSize, cell.Y * game.BlockSize);
            if (game.Doors.ContainsKey(doorVec)) return true;
        }
        return false;
    }

    private bool IsTraversableCell(Point cell)
    {
        return _traversableBotCells.Contains(cell);
    }

    /// <summary>
    /// True if any game has a door at this cell whose Closing flag is set.
    /// </summary>
    private bool IsClosedDoorCell(Point cell)
    {
        foreach (var game in _env.Games.Values)
        {
            var doorVec = new Vector2(cell.X * game.BlockSize, cell.Y * game.BlockSize);
            if (game.Doors.TryGetValue(doorVec, out var door) && (bool)door.data["Closing"])
                return true;
        }
        return false;
    }

    /// <summary>
    /// True only for a closed door that requires a parseable access card level the bot does not
    /// hold. A missing door, an open door, a door with no requirement, or an unknown level name all
    /// give false.
    /// </summary>
    private bool IsLockedDoorBotCantOpen(BotPlayerState bp, Point cell)
    {
        var doorVec = new Vector2(cell.X * bp.Game.BlockSize, cell.Y * bp.Game.BlockSize);
        if (!bp.Game.Doors.TryGetValue(doorVec, out var door)) return false;
        if (!(bool)door.data["Closing"]) return false;
        string requiredCard = door.data.ContainsKey("RequiredAccessCard") ? (string)door.data["RequiredAccessCard"] : "";
        if (string.IsNullOrEmpty(requiredCard)) return false;
        if (!Enum.TryParse<Common.Items.AccessCardLevel>(requiredCard, true, out var level)) return false;
        // If bot has the required key, it can open the door
        return !bp.Game.Inventory.AllItems.OfType<Common.Items.AccessCardItem>().Any(c => c.AccessLevel == level);
    }

    /// <summary>
    /// Only bots on the same floor as excludePlayer count; excludePlayer must be a key in
    /// _botPlayers.
    /// </summary>
    private bool IsCellOccupiedByOtherBot(Point cell, int excludePlayer)
    {
        foreach (var (pNum, bs) in _botPlayers)
        {
            if (pNum == excludePlayer) continue;
            if (bs.Game.CurrentFloor != _botPlayers[excludePlayer].Game.CurrentFloor) continue;
            if (GetCellForGame(bs.Game) == cell) return true;
        }
        return false;
    }

    /// <summary>
    /// Live enemies on the game's current floor, mapped to cells by floor division.
    /// </summary>
    private bool IsCellBlockedByEnemy(Game game, Point cell)
    {
        if (game.EnemyManager == null) return false;
        foreach (var enemy in game.EnemyManager.Enemies)
        {
            if (!enemy.IsAlive) continue;
            if (enemy.CurrentFloor != game.CurrentFloor) continue;
            int ex = (int)Math.Floor(enemy.Position.X / game.BlockSize);
            int ey = (int)Math.Floor(enemy.Position.Y / game.BlockSize);
            if (ex == cell.X && ey == cell.Y) return true;
        }
        return false;
    }

    /// <summary>
    /// Uses truncating division, which matches floor division for non-negative positions.
    /// </summary>
    private bool IsElevatorCell(Game game, Point cell)
    {
        foreach (var elev in game.Elevators)
        {
            int ex = (int)(elev.Position.X / game.BlockSize);
            int ey = (int)(elev.Position.Y / game.BlockSize);
            if (ex == cell.X && ey == cell.Y) return true;
        }
        return false;
    }

    /// <summary>
    /// "Nearby" means a straight-line distance under 4 blocks in world units, counting only live
    /// enemies on the bot's floor.
    /// </summary>
    private bool IsEnemyNearby(BotPlayerState bp)
    {
        if (bp.Game.EnemyManager == null) return false;
        double radius = bp.Game.BlockSize * 4.0;
        foreach (var enemy in bp.Game.EnemyManager.Enemies)
        {
            if (!enemy.IsAlive) continue;
            if (enemy.CurrentFloor != bp.Game.CurrentFloor) continue;
            if (bp.Game.PlayerPos.Dist(enemy.Position) < radius)
                return true;
        }
        return false;
    }

    /// <summary>Determine whether an enemy is dangerously close.</summary>
    private bool IsEnemyVeryClose(BotPlayerState bp)
    {
        if (bp.Game.EnemyManager == null) return false;
        // 1.5 blocks: close enough that unarmed or searching bots dodge instead of continuing.
        double dangerRadius = bp.Game.BlockSize * 1.5;
        foreach (var enemy in bp.Game.EnemyManager.Enemies)
        {
            if (!enemy.IsAlive) continue;
            if (enemy.CurrentFloor != bp.Game.CurrentFloor) continue;
            if (bp.Game.PlayerPos.Dist(enemy.Position) < dangerRadius)
                return true;
        }
        return false;
    }

    /// <summary>Find the nearest enemy position to the player, or null.</summary>
    private Vector2 GetNearestEnemy(BotPlayerState bp)
    {
        if (bp.Game.EnemyManager == null) return null;
        Vector2 nearest = null;
        // Returns the enemy's position object itself, or null when no live enemy is on this floor.
        double minDist = double.MaxValue;
        foreach (var enemy in bp.Game.EnemyManager.Enemies)
        {
            if (!enemy.IsAlive) continue;
            if (enemy.CurrentFloor != bp.Game.CurrentFloor) continue;
            double dist = bp.Game.PlayerPos.Dist(enemy.Position);
            if (dist < minDist)
            {
                minDist = dist;
                nearest = enemy.Position;
            }
        }
        return nearest;
    }

    /// <summary>Find a traversable cell away from the nearest enemy for evasion.</summary>
    private Point? FindEvasionCell(BotPlayerState bp, Point currentCell)
    {
        if (bp.Game.EnemyManager == null) return null;
        var nearestEnemy = GetNearestEnemy(bp);
        if (nearestEnemy == null) return null;

        var enemyCell = new Point(
            (int)Math.Floor(nearestEnemy.X / bp.Game.BlockSize),
            (int)Math.Floor(nearestEnemy.Y / bp.Game.BlockSize));

        // Score each neighbor by distance from enemy (and closeness to final target)
        var neighbors = GetNearbyTraversableCells(currentCell, 1);
        // Neighbors are ranked by twice the distance from the enemy minus the distance to the
        // final target. Example: 3 from the enemy and 5 from the target scores 1, beating 2 from
        // the enemy and 1 from the target, which scores 3? No: 2×2−1 = 3 wins, so nearness to the
        // target still matters.
        var scored = neighbors
            .Where(c => GetManhattanDistance(c, currentCell) == 1)
            .OrderByDescending(c =>
            {
                int distFromEnemy = GetManhattanDistance(c, enemyCell);
                int distToTarget = GetManhattanDistance(c, bp.FinalTargetCell);
                return distFromEnemy * 2 - distToTarget; // prioritize escaping enemy
            })
            .ToList();

        return scored.Count > 0 ? scored[0] : (Point?)null;
    }

    /// <summary>
    /// Checks the four orthogonal neighbors in the order −Y, +X, +Y, −X and returns the first
    /// closed door whose required card level the bot holds; doors without a requirement are
    /// ignored.
    /// </summary>
    private Point? FindAdjacentLockedDoorForPlayer(BotPlayerState bp)
    {
        var currentCell = GetCellForGame(bp.Game);
        foreach (var dir in new[] { new Point(currentCell.X, currentCell.Y - 1), new Point(currentCell.X + 1, currentCell.Y), new Point(currentCell.X, currentCell.Y + 1), new Point(currentCell.X - 1, currentCell.Y) })
        {
            var doorVec = new Vector2(dir.X * bp.Game.BlockSize, dir.Y * bp.Game.BlockSize);
            if (bp.Game.Doors.TryGetValue(doorVec, out var door) && (bool)door.data["Closing"])
            {
                string requiredCard = door.data.ContainsKey("RequiredAccessCard") ? (string)door.data["RequiredAccessCard"] : "";
                if (!string.IsNullOrEmpty(requiredCard) && Enum.TryParse<Common.Items.AccessCardLevel>(requiredCard, true, out var level))
                {
                    if (bp.Game.Inventory.AllItems.OfType<Common.Items.AccessCardItem>().Any(c => c.AccessLevel == level))
                        return dir;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the cell of the first entity of that type in the game's current entity list, or
    /// null.
    /// </summary>
    private Point? FindEntityCellOnFloor(Game game, string entityType)
    {
        foreach (var entity in game.GameEntities)
        {
            if (entity.EntityType == entityType)
            {
                int cx = (int)(entity.Position.X / game.BlockSize);
                int cy = (int)(entity.Position.Y / game.BlockSize);
                return new Point(cx, cy);
            }
        }
        return null;
    }

    /// <summary>
    /// An elevator qualifies if it serves the current floor and either covers TargetFloor or, with
    /// no target, reaches above the current floor. Example: no target, floor 2: range 1–2 is
    /// skipped and range 1–3 is used.
    /// </summary>
    private Point? FindElevatorCellForBot(BotPlayerState bp)
    {
        foreach (var elev in bp.Game.Elevators)
        {
            int minF = (int)elev.data["MinFloor"];
            int maxF = (int)elev.data["MaxFloor"];
            bool connected = bp.TargetFloor >= 0
                ? (minF <= bp.TargetFloor && maxF >= bp.TargetFloor)
                : (minF <= bp.Game.CurrentFloor && maxF > bp.Game.CurrentFloor);
            if (!connected) continue;
            if (!(minF <= bp.Game.CurrentFloor && maxF >= bp.Game.CurrentFloor)) continue;
            int ecx = (int)(elev.Position.X / bp.Game.BlockSize);
            int ecy = (int)(elev.Position.Y / bp.Game.BlockSize);
            return new Point(ecx, ecy);
        }
        return null;
    }

    /// <summary>
    /// Returns the first PushBlock within 4 cells of the target that has a usable push or pull
    /// position; it does not check that moving it actually opens the path.
    /// </summary>
    private Point? FindPushBlockToReachTarget(BotPlayerState bp, Point fromCell, Point targetCell)
    {
        foreach (var kvp in bp.Game.Blocks)
        {
            if (kvp.Value.EntityType != "PushBlock") continue;
            int bx = (int)(kvp.Key.X / bp.Game.BlockSize);
            int by = (int)(kvp.Key.Y / bp.Game.BlockSize);
            var blockCell = new Point(bx, by);
            // Blocks farther than 4 Manhattan cells from the target are ignored.
            if (GetManhattanDistance(blockCell, targetCell) > 4) continue;

            var pushPos = FindPushPosition(bp, blockCell);
            if (pushPos.HasValue)
                return blockCell;
        }
        return null;
    }

    /// <summary>Find a traversable cell adjacent to the PushBlock from which we can push it away.
    /// Standing at blockCell - dir pushes the block toward blockCell + dir.</summary>
    private Point? FindPushPosition(BotPlayerState bp, Point blockCell)
    {
        // Collects push and pull candidates for each side, then picks one. As a side effect it
        // sets PushBlockDirection to 1 for push or −1 for pull.
        var dirs = new[] { new Point(0, -1), new Point(1, 0), new Point(0, 1), new Point(-1, 0) };
        var currentCell = GetCellForGame(bp.Game);
        var scored = new List<(Point cell, int dist, int direction)>();

        foreach (var dir in dirs)
        {
            // Approach from behind: player stands at blockCell - dir, pushes block toward blockCell + dir
            var pos1 = new Point(blockCell.X - dir.X, blockCell.Y - dir.Y);
            // The cell the block would be pushed into, on the far side from the player.
            var pushCell1 = new Point(blockCell.X + dir.X, blockCell.Y + dir.Y);
            if (IsTraversableCell(pos1))
            {
                // The cell the block moves into must be free (no tile, block or door)
                var pushCell1WorldPos = new Vector2(pushCell1.X * bp.Game.BlockSize, pushCell1.Y * bp.Game.BlockSize);
                // World-position lookups in the tile, block and door maps decide whether the
                // destination is free.
                bool pushCellFree = !(bp.Game.TileMap.ContainsKey(pushCell1WorldPos) ||
                                      bp.Game.Blocks.ContainsKey(pushCell1WorldPos) ||
                                      bp.Game.Doors.ContainsKey(pushCell1WorldPos));

                if (pushCellFree)
                {
                    var path = FindBotPath(currentCell, pos1);
                    // A count of 1 means the bot already stands there, and 0 means unreachable.
                    if (path.Count >= 1)
                    {
                        scored.Add((pos1, path.Count, 1));
                    }
                }
            }

            // Also try pulling: the cell behind the player must be free
            var pos2 = new Point(blockCell.X - dir.X, blockCell.Y - dir.Y);
            // Pulling drags the block back toward the player, so the cell behind the player must
            // be walkable and empty.
            var pushCell2 = new Point(pos2.X - dir.X, pos2.Y - dir.Y);
            if (IsTraversableCell(pos2) && IsTraversableCell(pushCell2))
            {
                var pushCell2WorldPos = new Vector2(pushCell2.X * bp.Game.BlockSize, pushCell2.Y * bp.Game.BlockSize);
                bool pushCellFree = !(bp.Game.TileMap.ContainsKey(pushCell2WorldPos) ||
                                      bp.Game.Blocks.ContainsKey(pushCell2WorldPos) ||
                                      bp.Game.Doors.ContainsKey(pushCell2WorldPos));
                if (pushCellFree)
                {
                    var path = FindBotPath(currentCell, pos2);
                    if (path.Count >= 1)
                    {
                        scored.Add((pos2, path.Count, -1));
                    }
                }
            }
        }

        if (scored.Count == 0) return null;

        // Pushes are preferred over pulls; ties are broken by the shorter path.
        var best = scored.OrderBy(p => p.direction == 1 ? 0 : 1).ThenBy(p => p.dist).First();
        bp.PushBlockDirection = best.direction;
        return best.cell;
    }

    /// <summary>
    /// Only doors with a RequiredAccessCard count. A floor with no such doors, or none still
    /// closed, returns true.
    /// </summary>
    private bool AreAllLockedDoorsOpen(Game game)
    {
        foreach (var kvp in game.Doors)
        {
            string requiredCard = kvp.Value.data.ContainsKey("RequiredAccessCard") ? (string)kvp.Value.data["RequiredAccessCard"] : "";
            if (!string.IsNullOrEmpty(requiredCard) && (bool)kvp.Value.data["Closing"])
                return false;
        }
        return true;
    }

    /// <summary>
    /// Returns walkable cells in the (2r+1)×(2r+1) square around the anchor, including the anchor
    /// itself.
    /// </summary>
    private List<Point> GetNearbyTraversableCells(Point anchor, int radius)
    {
        var result = new List<Point>();
        for (int dy = anchor.Y - radius; dy <= anchor.Y + radius; dy++)
        {
            for (int dx = anchor.X - radius; dx <= anchor.X + radius; dx++)
            {
                var cell = new Point(dx, dy);
                if (IsTraversableCell(cell))
                    result.Add(cell);
            }
        }
        return result;
    }

    /// <summary>
    /// Breadth-first search over walkable and door cells with four-way moves. It returns the
    /// shortest path including both endpoints, a single cell when start equals target, or an empty
    /// list when unreachable. Callers treat fewer than 2 cells as "no step".
    /// </summary>
    private List<Point> FindBotPath(Point start, Point target)
    {
        if (!IsTraversableOrDoorCell(start) || !IsTraversableOrDoorCell(target))
            return new List<Point>();

        var queue = new Queue<Point>();
        var cameFrom = new Dictionary<Point, Point?>();
        var directions = new[] { new Point(0, -1), new Point(1, 0), new Point(0, 1), new Point(-1, 0) };
        queue.Enqueue(start);
        cameFrom[start] = null;

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            // Stops as soon as the target is dequeued; every cell is enqueued at most once, so the
            // search ends even without a limit.
            if (current == target) break;

            foreach (var dir in directions)
            {
                var neighbor = new Point(current.X + dir.X, current.Y + dir.Y);
                if (!cameFrom.ContainsKey(neighbor) && IsTraversableOrDoorCell(neighbor))
                {
                    cameFrom[neighbor] = current;
                    queue.Enqueue(neighbor);
                }
            }
        }

        // An unreached target yields an empty list rather than a partial path.
        if (!cameFrom.ContainsKey(target))
            return new List<Point>();

        // Walks cameFrom links back from the target, then reverses them so the path starts at
        // start.
        var path = new List<Point>();
        Point? step = target;
        while (step.HasValue)
        {
            path.Add(step.Value);
            step = cameFrom[step.Value];
        }
        path.Reverse();
        return path;
    }

    /// <summary>
    /// Same search as FindBotPath, but every other bot's cell is blocked except the target. Returns
    /// null when unreachable.
    /// </summary>
    private List<Point>? FindAlternatePathAvoidingBots(BotPlayerState bp, Point start, Point target)
    {
        var occupiedCells = new HashSet<Point>();
        foreach (var (pNum, bs) in _botPlayers)
        {
            if (pNum == bp.PlayerNumber) continue;
            occupiedCells.Add(GetCellForGame(bs.Game));
        }

        if (!IsTraversableOrDoorCell(start) || !IsTraversableOrDoorCell(target)) return null;

        var queue = new Queue<Point>();
        var cameFrom = new Dictionary<Point, Point?>();
        var directions = new[] { new Point(0, -1), new Point(1, 0), new Point(0, 1), new Point(-1, 0) };
        queue.Enqueue(start);
        cameFrom[start] = null;

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            if (current == target) break;

            foreach (var dir in directions)
            {
                var neighbor = new Point(current.X + dir.X, current.Y + dir.Y);
                if (cameFrom.ContainsKey(neighbor)) continue;
                if (!IsTraversableOrDoorCell(neighbor)) continue;
                // Occupied cells block the search except for the target itself.
                if (neighbor != target && occupiedCells.Contains(neighbor)) continue;
                cameFrom[neighbor] = current;
                queue.Enqueue(neighbor);
            }
        }

        if (!cameFrom.ContainsKey(target)) return null;

        var path = new List<Point>();
        Point? step = target;
        while (step.HasValue)
        {
            path.Add(step.Value);
            step = cameFrom[step.Value];
        }
        path.Reverse();
        return path;
    }

    /// <summary>Find alternate path that avoids enemy cells. Targets are always allowed.</summary>
    private List<Point>? FindAlternatePathAvoidingEnemies(BotPlayerState bp, Point start, Point target)
    {
        // Collect enemy cells — avoid them unless they are the target
        var hostileCells = new HashSet<Point>();
        if (bp.Game.EnemyManager != null)
        {
            foreach (var enemy in bp.Game.EnemyManager.Enemies)
            {
                if (!enemy.IsAlive) continue;
                if (enemy.CurrentFloor != bp.Game.CurrentFloor) continue;
                int ex = (int)Math.Floor(enemy.Position.X / bp.Game.BlockSize);
                int ey = (int)Math.Floor(enemy.Position.Y / bp.Game.BlockSize);
                hostileCells.Add(new Point(ex, ey));
            }
        }

        // Returns null when no enemy is on this floor, so callers fall back to waiting.
        if (hostileCells.Count == 0) return null;

        if (!IsTraversableOrDoorCell(start) || !IsTraversableOrDoorCell(target)) return null;

        var queue = new Queue<Point>();
        var cameFrom = new Dictionary<Point, Point?>();
        var directions = new[] { new Point(0, -1), new Point(1, 0), new Point(0, 1), new Point(-1, 0) };
        queue.Enqueue(start);
        cameFrom[start] = null;

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            if (current == target) break;

            foreach (var dir in directions)
            {
                var neighbor = new Point(current.X + dir.X, current.Y + dir.Y);
                if (cameFrom.ContainsKey(neighbor)) continue;
                if (!IsTraversableOrDoorCell(neighbor)) continue;
                // Allow enemy cells only if it's the target
                if (hostileCells.Contains(neighbor) && neighbor != target) continue;
                cameFrom[neighbor] = current;
                queue.Enqueue(neighbor);
            }
        }

        if (!cameFrom.ContainsKey(target)) return null;

        var path = new List<Point>();
        Point? step = target;
        while (step.HasValue)
        {
            path.Add(step.Value);
            step = cameFrom[step.Value];
        }
        path.Reverse();
        return path;
    }

    /// <summary>
    /// BFS distances in steps from start to every reachable walkable or door cell. Example: start
    /// 0, its walkable neighbors 1, their new neighbors 2. Returns an empty map when start is not
    /// walkable.
    /// </summary>
    private Dictionary<Point, int> BuildDistanceMap(Point start)
    {
        var map = new Dictionary<Point, int>();
        if (!IsTraversableOrDoorCell(start)) return map;
        var queue = new Queue<Point>();
        var directions = new[] { new Point(0, -1), new Point(1, 0), new Point(0, 1), new Point(-1, 0) };
        queue.Enqueue(start);
        map[start] = 0;

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            int nextDist = map[current] + 1;
            foreach (var dir in directions)
            {
                var neighbor = new Point(current.X + dir.X, current.Y + dir.Y);
                if (IsTraversableOrDoorCell(neighbor) && !map.ContainsKey(neighbor))
                {
                    map[neighbor] = nextDist;
                    queue.Enqueue(neighbor);
                }
            }
        }
        return map;
    }

    /// <summary>Build a nearest-first waypoint list: itembox, locked doors, enemies.
    /// Exit portal and stair navigation are only used when all these targets are complete.</summary>
    private List<Point> BuildSmartWaypoints(Point startCell, List<Point> itemBoxCells, List<Point> enemyCells, Random rng)
    {
        // The random generator argument is not consulted here; ordering comes from BFS distance
        // alone.
        var result = new List<Point>();

        var distMap = BuildDistanceMap(startCell);
        // Targets missing from the distance map (unreachable) are dropped.
        var sortedItemBoxes = itemBoxCells.Where(c => distMap.ContainsKey(c)).OrderBy(c => distMap[c]).ToList();
        var sortedLockedDoors = _lockedDoorCells.Where(c => distMap.ContainsKey(c)).OrderBy(c => distMap[c]).ToList();
        var sortedEnemies = enemyCells.Where(c => distMap.ContainsKey(c)).OrderBy(c => distMap[c]).ToList();

        result.AddRange(sortedItemBoxes);
        result.AddRange(sortedLockedDoors);
        result.AddRange(sortedEnemies);

        // Exit portal and stair targets are NOT added here.
        // They are reached through TryNavigateToExitOrStair when all floor objectives are complete.
        if (result.Count == 0)
        {
            // Never returns an empty list, so callers can index element 0.
            result.Add(startCell);
        }
        return result;
    }

    // ---- Game knowledge / key retriever ----

    private BotGameKnowledge BuildGameKnowledge(Game refGame)
    {
        // Collects, per floor, stairs, exits, teleportals, elevators, card-locked doors, live
        // enemies and non-empty item boxes from ground-truth game data.
        var k = new BotGameKnowledge();
        // The current floor is added in case Floors lacks it.
        var floorSet = new HashSet<int>(refGame.Floors.Keys);
        floorSet.Add(refGame.CurrentFloor);
        k.AllFloors = floorSet.OrderBy(f => f).ToList();

        // Box states come from the static Game.ItemBoxes store, covering every floor, not just the
        // reference game's floor.
        var allBoxStates = Game.ItemBoxes.GetAllBoxStates();
        foreach (var (floor, bx, by, items) in allBoxStates)
        {
            // A floor listed with only empty boxes still gets an (empty) list.
            if (!k.ItemBoxesByFloor.ContainsKey(floor))
                k.ItemBoxesByFloor[floor] = new List<Point>();
            if (items.Count > 0)
                k.ItemBoxesByFloor[floor].Add(new Point(bx, by));
        }

        foreach (var floor in k.AllFloors)
        {
            List<Entity> entities;
            Dictionary<Vector2, Entity> doors;

            // The current floor's data is live in the game; other floors come from stored floor
            // data, and floors without any are skipped.
            if (floor == refGame.CurrentFloor)
            {
                entities = refGame.GameEntities;
                doors = refGame.Doors;
            }
            else
            {
                var fd = refGame.GetFloorData(floor);
                if (fd == null) continue;
                entities = fd.GameEntities;
                doors = fd.Doors;
            }

            foreach (var entity in entities)
            {
                int cx = (int)(entity.Position.X / refGame.BlockSize);
                int cy = (int)(entity.Position.Y / refGame.BlockSize);
                var cell = new Point(cx, cy);

                switch (entity.EntityType)
                {
                    // A single cell per floor for these types; a later entity of the same type
                    // overwrites an earlier one.
                    case "StairUp": k.StairUpByFloor[floor] = cell; break;
                    case "StairDown": k.StairDownByFloor[floor] = cell; break;
                    case "ExitPortal": k.ExitPortalByFloor[floor] = cell; break;
                    case "Teleportal": k.TeleportalByFloor[floor] = cell; break;
                    case "Elevator":
                        if (!k.ElevatorsByFloor.ContainsKey(floor))
                            k.ElevatorsByFloor[floor] = new List<Point>();
                        k.ElevatorsByFloor[floor].Add(cell);
                        break;
                }
            }

            foreach (var kvp in doors)
            {
                string requiredCard = kvp.Value.data.ContainsKey("RequiredAccessCard") ? (string)kvp.Value.data["RequiredAccessCard"] : "";
                // Only doors naming a required access card are recorded.
                if (string.IsNullOrEmpty(requiredCard)) continue;
                if (!k.LockedDoorsByFloor.ContainsKey(floor))
                    k.LockedDoorsByFloor[floor] = new List<Point>();
                k.LockedDoorsByFloor[floor].Add(new Point(
                    (int)(kvp.Key.X / refGame.BlockSize),
                    (int)(kvp.Key.Y / refGame.BlockSize)));
            }

            if (refGame.EnemyManager != null)
            {
                var enemies = refGame.EnemyManager.GetEnemiesOnFloor(floor);
                if (enemies.Count > 0)
                {
                    // Only floors with enemies get an entry, and only live enemies are listed.
                    k.EnemiesByFloor[floor] = enemies
                        .Where(e => e.IsAlive)
                        .Select(e => new Point(
                            (int)Math.Floor(e.Position.X / refGame.BlockSize),
                            (int)Math.Floor(e.Position.Y / refGame.BlockSize)))
                        .ToList();
                }
            }
        }

        return k;
    }

    /// <summary>
    /// In reactive mode, makes the first bot the key retriever when any lower-numbered floor still
    /// has a non-empty item box, and sends it to StairDown if one exists. It runs at most once.
    /// </summary>
    private void DesignateKeyRetriever()
    {
        if (_keyRetrieverDispatched) return;

        var firstBot = _botPlayers.Values.FirstOrDefault();
        if (firstBot == null) return;

        int currentFloor = firstBot.Game.CurrentFloor;

        // A floor counts as below when its number is lower than the current one.
        bool hasItemBelow = false;
        var allBoxStates = Game.ItemBoxes.GetAllBoxStates();
        foreach (var (floor, bx, by, items) in allBoxStates)
        {
            if (floor < currentFloor && items.Count > 0)
            {
                hasItemBelow = true;
                break;
            }
        }

        if (!hasItemBelow) return;

        // The same first bot whose floor was checked above becomes the retriever.
        var bp = _botPlayers.Values.First();
        bp.IsKeyRetriever = true;
        bp.Mission = BotMission.RetrieveKeycard;
        _keyRetrieverPlayerNumber = bp.PlayerNumber;
        _keyRetrieverDispatched = true;
        _env.Log($"[BOT] P{bp.PlayerNumber} designated as key retriever");

        var stairDown = FindEntityCellOnFloor(bp.Game, "StairDown");
        if (stairDown.HasValue)
        {
            _traversableBotCells.Add(stairDown.Value);
            bp.Phase = BotPhase.NavigatingToStair;
            bp.FloorWhenStartedStairNav = currentFloor;
            bp.TargetFloor = currentFloor - 1;
            bp.FinalTargetCell = stairDown.Value;
            bp.CurrentTargetCell = stairDown.Value;
            bp.Waypoints = new List<Point> { stairDown.Value };
            bp.WaypointIndex = 0;
            // A refresh time of 0 lets the next Update re-evaluate targets immediately.
            bp.TargetRefreshMs = 0;
        }
    }
}
