using System.Windows.Forms;

namespace Common;

/// <summary>
/// The keys one player's game reads for each <see cref="PlayerAction"/>.
/// </summary>
public class PlayerControlScheme
{
    private readonly Dictionary<PlayerAction, Keys> _bindings;

    public PlayerControlScheme(Keys forward, Keys backward, Keys rotateLeft, Keys rotateRight, Keys interact)
    {
        _bindings = new Dictionary<PlayerAction, Keys>
        {
            [PlayerAction.Forward] = forward,
            [PlayerAction.Backward] = backward,
            [PlayerAction.RotateLeft] = rotateLeft,
            [PlayerAction.RotateRight] = rotateRight,
            [PlayerAction.Interact] = interact,
        };
    }

    public bool MatchesAction(Keys key, PlayerAction action) => _bindings[action] == key;

    public bool IsActionPressed(List<Keys> pressedKeys, PlayerAction action) => pressedKeys.Contains(_bindings[action]);
}

/// <summary>
/// The four keyboard groups: P1 WASD+Space, P2 arrows+NumPad0, P3 IJKL+M, P4 TFGH+Enter.
/// </summary>
public static class PlayerControlSchemes
{
    /// <summary>Any number other than 2 to 4 gets player 1's keys.</summary>
    public static PlayerControlScheme GetForPlayer(int playerNumber) => playerNumber switch
    {
        2 => new PlayerControlScheme(Keys.Up, Keys.Down, Keys.Left, Keys.Right, Keys.NumPad0),
        3 => new PlayerControlScheme(Keys.I, Keys.K, Keys.J, Keys.L, Keys.M),
        4 => new PlayerControlScheme(Keys.T, Keys.G, Keys.F, Keys.H, Keys.Return),
        _ => new PlayerControlScheme(Keys.W, Keys.S, Keys.A, Keys.D, Keys.Space),
    };
}
