using System.Reflection;
using System.Windows.Forms;
using Common;

namespace Common.Tests;

/// <summary>
/// Form1 as the start builds it for a local game (constructor with games that Game.Init loaded),
/// driven through its own key handler and game step, without opening the SDL window.
/// </summary>
public class Form1Tests
{
    private static Dictionary<int, Game> LoadGames(int count)
    {
        // The level tests and the solver run the game on a virtual clock; Form1 runs on real time.
        GameEngineBase.VirtualTickCount = null;
        Common.Rendering.Renderer3D.ClearAllGameState();
        Assert.True(Common.SaveSystem.CampaignLevelResolver.LoadDemoLevelMaps());
        var games = new Dictionary<int, Game>();
        for (int n = 1; n <= count; n++)
        {
            var game = new Game { PlayerNumber = n };
            game.Init();
            games[n] = game;
            Common.Rendering.Renderer3D.GameInstances[n] = game;
        }
        return games;
    }

    private static void Key(Form1 form, Keys key, bool down = true)
    {
        var handler = typeof(Form1).GetMethod(down ? "Form1_KeyDown" : "Form1_KeyUp", BindingFlags.NonPublic | BindingFlags.Instance)!;
        handler.Invoke(form, new object[] { form, new KeyEventArgs(key) });
    }

    /// <summary>
    /// Runs the game step until the condition holds or three seconds pass.
    /// </summary>
    private static void StepUntil(Form1 form, Func<bool> done)
    {
        var until = Environment.TickCount64 + 3000;
        while (!done() && Environment.TickCount64 < until)
        {
            form.UpdateGameStep();
            Thread.Sleep(5);
        }
    }

    [Fact]
    public void PlayerKeyTurnsOnlyThatPlayersGame()
    {
        var games = LoadGames(2);
        using var form = new Form1(isLocalMode: true, sharedGames: games);
        double start1 = games[1].PlayerAngle, start2 = games[2].PlayerAngle;

        Key(form, Keys.D); // player 1 (WASD): turn right
        StepUntil(form, () => !games[1].IsRotating && Math.Abs(games[1].PlayerAngle - start1) > 1);
        Key(form, Keys.D, down: false);

        double turned = ((double)games[1].PlayerAngle - start1 + 360) % 360;
        Assert.Equal(90, turned, 0);
        Assert.Equal(start2, (double)games[2].PlayerAngle);
        Assert.Empty(games[2].Pressedkeys);
    }

    [Fact]
    public void ReachingTheExitCompletesTheLevel()
    {
        var games = LoadGames(1);
        var game = games[1];
        using var form = new Form1(isLocalMode: true, sharedGames: games);
        var exit = game.GameEntities.FirstOrDefault(e => e.EntityType == "ExitPortal");
        if (exit == null)
        {
            var floor = game.Floors.First(f => f.Value.GameEntities.Any(e => e.EntityType == "ExitPortal"));
            game.SwitchToFloor(floor.Key);
            exit = game.GameEntities.First(e => e.EntityType == "ExitPortal");
        }
        Assert.False(form.LevelCompleted);

        game.PlayerPos = new Vector2(exit.Position.X, exit.Position.Y);
        StepUntil(form, () => form.LevelCompleted);

        Assert.True(game.HasReachedExit);
        Assert.True(form.LevelCompleted);
    }

    [Fact]
    public void PauseKeyOpensTheMenuAndResumeClosesIt()
    {
        var games = LoadGames(1);
        using var form = new Form1(isLocalMode: true, sharedGames: games);

        Key(form, Keys.F12);
        Key(form, Keys.D); // the open menu takes the key
        Assert.DoesNotContain(Keys.D, games[1].Pressedkeys);
        Key(form, Keys.D, down: false);

        Key(form, Keys.Return); // "Resume" is the first, selected entry
        Key(form, Keys.D);
        Assert.Contains(Keys.D, games[1].Pressedkeys);
        Key(form, Keys.D, down: false);

        // Escape closes the load screen opened from the menu, with or without saves.
        Key(form, Keys.F12);
        Key(form, Keys.Down);
        Key(form, Keys.Return); // "Load Game"
        Key(form, Keys.Escape);
        Key(form, Keys.D);
        Assert.Contains(Keys.D, games[1].Pressedkeys);
    }

    [Fact]
    public async Task NetworkHostResumesItsOwnPause()
    {
        using var server = NetworkTests.StartServer();
        using var alice = await NetworkTests.SignIn(server, "alice");
        string sessionId = (await alice.CreateSessionAsync(new List<string>(), "ShortGame", 4)).SessionId!;
        using var host = new NetworkSession();
        await host.StartHostAsync(alice, sessionId);
        var games = LoadGames(1);
        using var form = new Form1(assignedPlayers: new[] { 1 }, sharedGames: games,
            inputAssignments: AppLauncher.KeyboardAssignments(1), networkSession: host, accountClient: alice, networkSessionId: sessionId);

        Key(form, Keys.F12);
        Key(form, Keys.Return); // "Resume"
        Key(form, Keys.D);

        Assert.Contains(Keys.D, games[1].Pressedkeys);
    }
}
