/*
 * Tests NetworkClient's accounts, friends, invites and relay against an in-process stub lobby
 * server, reached through the LobbyStub extern alias. StartServer binds port 0 so the system picks
 * a free port, which Connect reads back from server.Port. SignIn registers and logs in with a
 * password built from the name, and the other test classes reuse these three helpers. The first
 * test covers registration, login, the remembered session file and a friend request; the second
 * covers invites, session subscription and relay delivery.
 */
extern alias LobbyStub;

using Common.Networking;
using Common.Protocol;

namespace Common.Tests;

public class NetworkTests
{
    internal static LobbyStub::LobbyServer.Server StartServer()
    {
        var server = new LobbyStub::LobbyServer.Server(0);
        server.Start();
        return server;
    }

    internal static async Task<NetworkClient> Connect(LobbyStub::LobbyServer.Server server)
    {
        var client = new NetworkClient();
        Assert.True(await client.ConnectAsync("127.0.0.1", server.Port));
        return client;
    }

    internal static async Task<NetworkClient> SignIn(LobbyStub::LobbyServer.Server server, string name)
    {
        var client = await Connect(server);
        // A second SignIn with the same name fails here, since registering a taken name is
        // rejected, as the next test checks.
        Assert.True((await client.RegisterAsync(name, name + "-pw")).Success);
        Assert.True((await client.LoginAsync(name, name + "-pw")).Success);
        return client;
    }

    [Fact]
    public async Task RegisterLoginAndAcceptAFriendRequest()
    {
        using var server = StartServer();
        using var alice = await Connect(server);
        Assert.True((await alice.RegisterAsync("alice", "secret")).Success);
        Assert.False((await alice.RegisterAsync("alice", "other")).Success);
        // A failed login leaves the client with no logged-in user.
        Assert.False((await alice.LoginAsync("alice", "wrong")).Success);
        Assert.Null(alice.LoggedInUsername);
        Assert.True((await alice.LoginAsync("alice", "secret")).Success);
        Assert.Equal("alice", alice.LoggedInUsername);
        // The remembered login holds the password, so only its user may read the file.
        ClientSession.Save("alice", "secret");
        string sessionFile = Path.Combine(Common.Platform.PlatformInfo.GetWritableDataPath(), "ClientData", "session.json");
        // Windows has no Unix file modes, so the permission check only runs elsewhere.
        if (!OperatingSystem.IsWindows())
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(sessionFile));
        Assert.Equal("secret", ClientSession.Load()!.Password);
        ClientSession.Clear();

        using var bob = await SignIn(server, "bob");
        Assert.True((await alice.AddFriendAsync("bob")).Success);
        Assert.Equal(new[] { "alice" }, (await bob.GetFriendsAsync()).IncomingFriendRequests);
        Assert.True((await bob.AcceptFriendAsync("alice")).Success);

        var friends = await alice.GetFriendsAsync();
        Assert.Equal(new[] { "bob" }, friends.Friends);
        // Bob's connection is still open, so alice sees him online.
        Assert.Equal(new[] { true }, friends.FriendsOnline);
        Assert.Empty((await bob.GetFriendsAsync()).IncomingFriendRequests!);
    }

    [Fact]
    public async Task InvitedPlayerJoinsAndRelayReachesOnlyTheOthers()
    {
        using var server = StartServer();
        using var alice = await SignIn(server, "alice");
        using var bob = await SignIn(server, "bob");

        var created = await alice.CreateSessionAsync(new List<string> { "bob" }, "Campaign", 4);
        Assert.True(created.Success);
        string sessionId = created.SessionId!;

        var invites = await bob.GetInvitesAsync();
        var invite = Assert.Single(invites.Sessions!);
        Assert.Equal(sessionId, invite.SessionId);
        Assert.Equal("alice", invite.HostUsername);
        var accepted = await bob.AcceptInviteAsync(sessionId);
        Assert.True(accepted.Success);
        Assert.Equal("Campaign", accepted.GameType);
        // Accepting uses up the invite, so bob's list is empty again.
        Assert.Empty((await bob.GetInvitesAsync()).Sessions!);

        var aliceGot = new List<string>();
        var bobGot = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Alice collects anything relayed back to her; a relay goes only to the other subscribers,
        // so this list must stay empty.
        alice.RelayReceived += p => { lock (aliceGot) aliceGot.Add(p); };
        bob.RelayReceived += p => bobGot.TrySetResult(p);
        // Both clients subscribe before alice sends, so bob is subscribed when the relay arrives.
        Assert.True((await alice.SubscribeSessionAsync(sessionId)).Success);
        Assert.True((await bob.SubscribeSessionAsync(sessionId)).Success);

        await alice.SendRelayAsync("{\"type\":\"lobby\"}");
        Assert.Equal("{\"type\":\"lobby\"}", await bobGot.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        // The server answers alice's lines in order, so an echo would have arrived before this reply.
        Assert.True((await alice.GetFriendsAsync()).Success);
        lock (aliceGot) Assert.Empty(aliceGot);
    }
}
