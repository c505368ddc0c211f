/*
 * Enumerations for game-wide choices and states: sprite animation states, game mode, graphics
 * preset, input device, the results of the main, local, network, new-game and pause menus, the
 * kind of play, and the player's actions. Every menu enum starts with None = 0, as do GameMode and
 * PlayType, so a field that was never assigned reads as no choice made.
 */
namespace Common
{
    public enum AnimationState
    {
        Idle = 0,
        WalkingForward = 1,
        WalkingBackward = 2,
        WalkingLeft = 3,
        WalkingRight = 4,
        Rotating = 5,
        FiringForward = 6,
    }

    public enum GameMode
    {
        None = 0,
        Campaign = 1,
        ShortGame = 2,
        OriginalGameLevels = 3,
    }

    /// <summary>
    /// Medium is 0, so a default-initialised preset is Medium.
    /// </summary>
    public enum GraphicsPresetMode
    {
        Medium = 0,
        High = 1,
    }

    public enum InputDeviceType
    {
        Keyboard = 0,
        Controller = 1,
    }

    public enum LocalGameChoice
    {
        None = 0,
        SingleScreen = 1,
        DualScreen = 2,
    }

    public enum LocalPlayChoice
    {
        None = 0,
        NewGame = 1,
        LoadGame = 2,
    }

    public enum MainMenuChoice
    {
        None = 0,
        LocalPlay = 1,
        NewGame = 2,
        LoadGame = 3,
        NetworkPlay = 4,
        Settings = 5,
        MapEditor = 6,
        Store = 7,
    }

    public enum NetworkLobbyResult
    {
        None = 0,
        StartNewGame = 1,
        LoadGame = 2,
        Cancelled = 3,
    }

    public enum NetworkMenuChoice
    {
        None = 0,
        NewGame = 1,
        ResumeGame = 2,
        Friends = 3,
        Notifications = 4,
        Back = 5,
        AcceptedInvite = 6,
    }

    public enum NewGameChoice
    {
        None = 0,
        LocalGame = 1,
        NetworkGame = 2,
    }

    public enum PauseMenuChoice
    {
        None = 0,
        Load = 1,
        Resume = 2,
        ExitGame = 3,
    }

    public enum PlayType
    {
        None = 0,
        Local = 1,
        Network = 2,
    }

    /// <summary>
    /// There is no None member, so a default PlayerAction is Forward.
    /// </summary>
    public enum PlayerAction
    {
        Forward = 0,
        Backward = 1,
        RotateLeft = 2,
        RotateRight = 3,
        Interact = 4,
    }
}
