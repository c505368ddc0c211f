/*
 * Checks which start AppLauncher.ChooseStart picks for each kind of option. It then runs the local
 * flow: a three-player selection form whose result builds Form1 and its games, and a key from
 * player 2's chosen device that reaches only that player's game.
 */
using System.Reflection;
using Common;
using Common.Rendering;

namespace Common.Tests;

public class LauncherTests
{
    [Theory]
    [InlineData("--solve", AppLauncher.StartKind.Solve)]
    [InlineData("--mapeditor-view Level_01", AppLauncher.StartKind.MapEditorView)]
    [InlineData("--join", AppLauncher.StartKind.Network)]
    [InlineData("--dual-screen", AppLauncher.StartKind.Direct)]
    [InlineData("--bot", AppLauncher.StartKind.Direct)]
    [InlineData("--map Levels/Mine", AppLauncher.StartKind.Direct)]
    [InlineData("--window-size 320x200", AppLauncher.StartKind.Menus)]
    internal void DispatchPicksTheStartForEachKindOfOption(string args, AppLauncher.StartKind expected)
    {
        // Each case's text is split on spaces into separate arguments before parsing.
        Assert.Equal(expected, AppLauncher.ChooseStart(LaunchOptions.Parse(args.Split(' '))));
    }

    [Fact]
    public void LocalFlowCarriesThreePlayersCharactersAndDevicesIntoForm1()
    {
        // Any virtual clock left by another test is cleared, so the game runs on real time.
        GameEngineBase.VirtualTickCount = null;
        PlayerAvatarManager.Initialize();
        var bios = PlayerBioLoader.Load();

        PlayerSelectionResult selection;
        using (var select = new LocalPlayerSelectionForm(3))
        {
            var buttons = select.Controls.OfType<Button>().ToList();
            // Rows are character, device per player, then Start and Back: player 3 takes the next
            // character, and player 2 moves from the arrow keys past IJKL to the TFGH group.
            buttons[4].PerformClick();
            buttons[3].PerformClick();
            buttons[3].PerformClick();
            // The button after the three players' rows is Start, which fills Result.
            buttons[6].PerformClick();
            selection = select.Result!;
        }

        // The built games are registered under player numbers 1 to 3. Player 3 holds bios[3] after
        // its one character click, and player 1 carries its bio's starting weapon.
        using var form = AppLauncher.BuildLocalGameForm(new LaunchOptions(), GameMode.ShortGame, null, selection)!;
        var games = Enumerable.Range(1, 3).Select(n => (Game)Renderer3D.GameInstances[n]).ToList();

        Assert.Equal(3, Renderer3D.GameInstances.Count);
        Assert.Equal(bios[3].Name, games[2].PlayerBioProfile!.Name);
        Assert.Contains(games[0].Inventory.Weapons, w => w.Id == bios[0].StartingWeapon);

        // Player 2 now turns with H, which becomes its own Right.
        double start = games[1].PlayerAngle;
        var keyDown = typeof(Form1).GetMethod("Form1_KeyDown", BindingFlags.NonPublic | BindingFlags.Instance)!;
        keyDown.Invoke(form, new object[] { form, new KeyEventArgs(Keys.H) });
        Assert.Contains(Keys.Right, games[1].Pressedkeys);
        // Player 3's game gets nothing from H.
        Assert.Empty(games[2].Pressedkeys);
    }
}
