namespace Common;

/// <summary>
/// Shared per-player snapshot kept in the <see cref="GameState"/> registry.
/// </summary>
public class PlayerState
{
    public int PlayerNumber { get; set; }
    public Vector2 Position { get; set; }
    public Angle Angle { get; set; }
    public int CurrentFloor { get; set; }
    public int CurrentFrameIndex { get; set; }
    public bool IsRotating { get; set; }
    public bool RotateLeft { get; set; }
    public bool LastRotateLeft { get; set; }
    public int CurrentFacingQuadrant { get; set; }
    public bool IsMoving { get; set; }
    public bool IsFiring { get; set; }
    public string CurrentSkyTexture { get; set; } = "OutdoorSkyDay";
    /// <summary>Tick count (ms) until which the player shows its damage flash.</summary>
    public long DamageFlashUntilMs { get; set; }

    public PlayerState(int playerNumber, Vector2 pos, Angle angle)
    {
        PlayerNumber = playerNumber;
        Position = pos;
        Angle = angle;
    }
}

/// <summary>
/// Runtime stats of a player; starts from the same defaults as <see cref="PlayerBioStats"/>.
/// </summary>
public class PlayerStats
{
    public int Strength { get; set; } = 10;
    public int Stamina { get; set; } = 10;
    public int MaxHealth { get; set; } = 100;
    public int CurrentHealth { get; set; } = 100;

    /// <summary>Carry limit grows with strength: 25 at the default strength of 10.</summary>
    public double MaxCarryWeight => Strength * 2.5;
}
