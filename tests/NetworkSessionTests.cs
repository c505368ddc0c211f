/*
 * Runs a three-player online lobby from start to game start against the stub lobby server. Three
 * accounts sign in, and alice creates a Campaign session that invites the other two, who both
 * accept before any NetworkSession connects. The host session starts first and must be player 1,
 * then the two clients join at once. Every session marks itself ready, the test polls until the
 * host may start, and the start must reach a client within five seconds.
 */
using Common.Networking;

namespace Common.Tests;

public class NetworkSessionTests
{
    [Fact]
    public async Task HostAndClientMeetInTheLobbyAndStart()
    {
        using var server = NetworkTests.StartServer();
        using var alice = await NetworkTests.SignIn(server, "alice");
        using var bob = await NetworkTests.SignIn(server, "bob");
        using var carol = await NetworkTests.SignIn(server, "carol");
        string sessionId = (await alice.CreateSessionAsync(new List<string> { "bob", "carol" }, "Campaign", 4)).SessionId!;
        Assert.True((await bob.AcceptInviteAsync(sessionId)).Success);
        Assert.True((await carol.AcceptInviteAsync(sessionId)).Success);

        using var host = new NetworkSession();
        using var guest = new NetworkSession();
        using var third = new NetworkSession();
        Assert.Equal(1, await host.StartHostAsync(alice, sessionId));
        // Two clients that wait for a welcome at once each get a number of their own.
        var joined = await Task.WhenAll(guest.StartClientAsync(bob, sessionId), third.StartClientAsync(carol, sessionId));
        // Order() sorts the numbers, so either client may get 2 or 3 as long as they differ.
        Assert.Equal(new[] { 2, 3 }, joined.Order());

        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        guest.StartGameReceived += () => started.TrySetResult();
        guest.SetLocalReady(true);
        third.SetLocalReady(true);
        host.SetLocalReady(true);
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!host.CanHostStartGame() && DateTime.UtcNow < deadline)
            await Task.Delay(20);
        Assert.True(host.CanHostStartGame());

        host.StartGame();
        await started.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }
}
