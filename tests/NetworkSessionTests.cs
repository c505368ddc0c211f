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
        // A session must be created and the invite accepted before either side can join it.
        string sessionId = (await alice.CreateSessionAsync(new List<string> { "bob" }, "Campaign", 4)).SessionId!;
        Assert.True((await bob.AcceptInviteAsync(sessionId)).Success);

        using var host = new NetworkSession();
        using var guest = new NetworkSession();
        // The host takes player number 1 and the guest takes 2.
        Assert.Equal(1, await host.StartHostAsync(alice, sessionId));
        Assert.Equal(2, await guest.StartClientAsync(bob, sessionId));

        // Continuations run asynchronously, so completing this from the network event does not run
        // the test's code on that thread.
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Subscribed before StartGame, so the event cannot be missed.
        guest.StartGameReceived += () => started.TrySetResult();
        guest.SetLocalReady(true);
        host.SetLocalReady(true);
        var deadline = DateTime.UtcNow.AddSeconds(5);
        // Readiness crosses the network, so the host polls for up to 5 seconds.
        while (!host.CanHostStartGame() && DateTime.UtcNow < deadline)
            await Task.Delay(20);
        Assert.True(host.CanHostStartGame());

        host.StartGame();
        await started.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }
}
