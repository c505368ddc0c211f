using Common;

namespace Common.Enemies;

/// <summary>
/// Runtime instance of an enemy on the current map.
/// Mutable — tracks health, position, AI state, animation state.
/// </summary>
public class EnemyInstance
{
    public string DefinitionId { get; set; } = "";
    /// <summary>
    /// Set in the only constructor, so it is non-null for any instance built through it.
    /// </summary>
    public EnemyDefinition Definition { get; set; }

    public Vector2 Position { get; set; }
    public Angle Angle { get; set; } = new(0);

    /// <summary>
    /// The specific texture file path for the current direction + frame.
    /// Updated by the renderer on each tick.
    /// </summary>
    public string CurrentTexture { get; set; } = "";

    public int CurrentFloor { get; set; }
    public int CurrentHealth { get; set; }

    /// <summary>
    /// The ambush group ID that spawned this enemy (empty if placed by map brain or player).
    /// </summary>
    public string? AmbushGroupId { get; set; }

    /// <summary>
    /// If true, this enemy was placed by the player — no AI, just faces player.
    /// </summary>
    public bool IsPlayerPlaced { get; set; }

    /// <summary>
    /// Player number (1-4) of the miner who placed this enemy.
    /// Only set when IsPlayerPlaced is true.
    /// </summary>
    public int PlacedByPlayerNumber { get; set; } = -1;

    /// <summary>
    /// Timestamp when placed (for sentry activation delay).
    /// </summary>
    public long PlacedTimeMs { get; set; }

    /// <summary>
    /// For ambush enemies: true until ambush fires.
    /// Dormant enemies are invisible and skip AI.
    /// </summary>
    public bool IsDormant { get; set; }

    // === State queries ===

    public bool IsAlive => CurrentHealth > 0 && !IsDormant;
    /// <summary>
    /// Not the negation of IsAlive: a dormant enemy with health is neither alive nor destroyed.
    /// </summary>
    public bool IsDestroyed => CurrentHealth <= 0;

    /// <summary>
    /// Whether this player-placed sentry is active (10-second startup delay).
    /// </summary>
    public bool IsSentryActive => !IsPlayerPlaced || (Environment.TickCount64 - PlacedTimeMs >= SentryActivationDelayMs);

    // === AI state (transient, not saved) ===

    public EnemyAIState AIState { get; set; }

    /// <summary>
    /// Where the enemy is currently moving toward (if in Chase state).
    /// </summary>
    public Vector2 TargetPosition { get; set; }

    /// <summary>
    /// What player number this enemy is targeting (null if none).
    /// </summary>
    public int? TargetPlayerNumber { get; set; }

    /// <summary>
    /// Timestamp of last movement step (for speed control).
    /// </summary>
    public long LastMoveTimeMs { get; set; }

    /// <summary>
    /// Timestamp of last attack.
    /// </summary>
    public long LastAttackTimeMs { get; set; }

    /// <summary>
    /// Timestamp when the enemy entered its current AI state.
    /// Used to apply a BlockSize-scaled delay before re-evaluating movement,
    /// which gives the client time to render the enemy's position from the previous tick.
    /// </summary>
    public long LastStateChangeMs { get; set; }

    /// <summary>
    /// Which quadrant the enemy is currently oriented toward (for animation).
    /// 0=North, 1=East, 2=South, 3=West
    /// </summary>
    public int CurrentFacingQuadrant { get; set; } = 0;

    // === Animation state (transient, computed from position/state) ===

    /// <summary>
    /// True when the enemy is moving toward a target (Chase state with positional change).
    /// </summary>
    public bool IsMoving { get; set; }

    /// <summary>
    /// True when the enemy is in the brief attack pose.
    /// </summary>
    public bool IsAttacking { get; set; }

    /// <summary>
    /// Timestamp when the current attack animation started (0 = not attacking).
    /// </summary>
    public long AttackPoseStartMs { get; set; }

    /// <summary>
    /// Constant: duration of the attack pose in milliseconds.
    /// </summary>
    public const long AttackPoseDurationMs = 300;

    /// <summary>
    /// Timestamp until which the enemy is flashing red (damage indicator).
    /// 0 = not flashing.
    /// </summary>
    public long DamageFlashUntilMs { get; set; }

    /// <summary>
    /// Constant: duration of the red damage flash in milliseconds.
    /// </summary>
    public const long DamageFlashDurationMs = 150;

    /// <summary>
    /// Whether the enemy is currently in damage flash.
    /// </summary>
    public bool IsDamageFlashing => Environment.TickCount64 < DamageFlashUntilMs;

    /// <summary>
    /// Constant: sentry activation delay in milliseconds (10 seconds).
    /// </summary>
    public const long SentryActivationDelayMs = 10000;

    /// <summary>
    /// True when enemy has moved to target position but hasn't rotated yet.
    /// </summary>
    public bool Moving { get; set; }

    /// <summary>
    /// The source position when a move starts (for interpolation).
    /// </summary>
    public Vector2 MoveStart { get; set; }

    /// <summary>
    /// The target position to animate toward.
    /// </summary>
    public Vector2 MoveTarget { get; set; }

    /// <summary>
    /// Timestamp when the move animation began.
    /// </summary>
    public long MoveStartTimeMs { get; set; }

    /// <summary>
    /// True when the enemy is rotating to face its movement target.
    /// </summary>
    public bool Rotating { get; set; }

    /// <summary>
    /// The source angle in degrees when rotation begins.
    /// </summary>
    public double RotationStartDeg { get; set; }

    /// <summary>
    /// The target angle in degrees to face.
    /// </summary>
    public double RotationTargetDeg { get; set; }

    /// <summary>
    /// Timestamp when the rotation animation began.
    /// </summary>
    public long RotationStartTimeMs { get; set; }

    /// <summary>
    /// The destination cell for the current move (for rotation-to-move timing).
    /// </summary>
    public Vector2 PendingMoveTarget { get; set; }

    /// <summary>
    /// Calculate rotation animation duration in ms.
    /// 90° turn at speed=1.0 = 200ms; scales inversely with speed.
    /// </summary>
    public double GetRotationDurationMs()
    {
        // Guards the division below against zero or negative speed.
        if (Definition.Speed <= 0.01) return 2000.0;
        // Speed 0.5 gives 400 ms, speed 2.0 gives 100 ms.
        return 200.0 / Definition.Speed;
    }

    /// <summary>
    /// Health starts full from the definition; AI, animation and dormancy fields keep their
    /// defaults.
    /// </summary>
    public EnemyInstance(EnemyDefinition definition, Vector2 position, int floor)
    {
        DefinitionId = definition.Id;
        Definition = definition;
        Position = position;
        CurrentFloor = floor;
        CurrentHealth = definition.Health;
    }

    /// <summary>
    /// Calculate detection range in tiles based on intelligence (0.0-1.0).
    /// Low int (0.0) = 3 tiles, high int (1.0) = 10 tiles.
    /// Multiply by BlockSize to get pixel range.
    /// </summary>
    public double GetDetectionRange(double blockSize)
    {
        // Intelligence 0.4 with blockSize 64 gives (3 + 2.8) * 64 = 371.2.
        return (3.0 + (Definition.Intelligence * 7.0)) * blockSize;
    }

    /// <summary>
    /// Calculate reaction delay in ms based on intelligence (0.0-1.0).
    /// Low int (0.0) = 2000ms delay, high int (1.0) = 200ms delay.
    /// </summary>
    public double GetReactionDelayMs()
    {
        // Intelligence 0.4 gives 1280 ms. Values above 1.0 are not clamped and go below 200 ms.
        return 2000.0 - (Definition.Intelligence * 1800.0);
    }

    /// <summary>
    /// Calculate movement speed delay in ms between moves.
    /// Speed 0.0 = 2500ms per move (very slow), Speed 1.0 = 250ms per move (fast).
    /// </summary>
    public double GetMoveDurationMs()
    {
        // Speed 0.8 gives 312.5 ms per move; the guard keeps the division from blowing up near
        // zero.
        if (Definition.Speed <= 0.01) return 2500.0;
        return 250.0 / Definition.Speed;
    }

    /// <summary>
    /// Whether this enemy can attack a target at the given distance.
    /// </summary>
    public bool CanAttack(double distanceTiles)
    {
        // Distance is in tiles while AttackRange comes from the definition; the range boundary
        // itself counts as in reach.
        return distanceTiles <= Definition.AttackRange;
    }
}
