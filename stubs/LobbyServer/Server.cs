// Stand-in for the game's lobby and relay server (the real one is external and not rebuilt here).
// It keeps accounts, friends and sessions in memory and speaks the framing of
// Common.Networking.NetworkClient: one camelCase JSON ServerRequest or ServerResponse per line
// over TCP, replies in request order, and relay pushes as responses whose relayPayload is set.

using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Common.Protocol;

namespace LobbyServer;

public sealed class Server : IDisposable
{
    private sealed class Connection
    {
        public required TcpClient Tcp { get; init; }
        public Channel<string> Outgoing { get; } = Channel.CreateUnbounded<string>();
        public string? Username { get; set; }
        public Session? Subscribed { get; set; }
    }

    private sealed class Session
    {
        public required GameSessionInfo Info { get; init; }
        public List<string> Pending { get; } = new();
        public string? SaveData { get; set; }
        public List<Connection> Subscribers { get; } = new();
    }

    private static readonly StringComparer Names = StringComparer.OrdinalIgnoreCase;

    private readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _lock = new();
    private readonly Dictionary<string, string> _passwords = new(Names);
    private readonly Dictionary<string, HashSet<string>> _friends = new(Names);
    private readonly Dictionary<string, HashSet<string>> _friendRequests = new(Names); // target -> senders
    private readonly Dictionary<string, Session> _sessions = new();
    private readonly List<Connection> _connections = new();

    /// <summary>Port 0 picks a free port; Port then tells which.</summary>
    public Server(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(AcceptLoop);
    }

    private async Task AcceptLoop()
    {
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var tcp = await _listener.AcceptTcpClientAsync(_cts.Token);
                var connection = new Connection { Tcp = tcp };
                lock (_lock) _connections.Add(connection);
                _ = Task.Run(() => ServeAsync(connection));
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
    }

    private async Task ServeAsync(Connection connection)
    {
        var stream = connection.Tcp.GetStream();
        var writeTask = WriteLoop(connection, stream);
        try
        {
            using var reader = new StreamReader(stream, Encoding.UTF8, leaveOpen: true);
            while (true)
            {
                var line = await reader.ReadLineAsync(_cts.Token);
                if (line == null) break;
                if (line.Length == 0) continue;

                var request = JsonSerializer.Deserialize<ServerRequest>(line, _jsonOpts);
                if (request == null) continue;
                lock (_lock)
                {
                    var response = Handle(connection, request);
                    if (response != null)
                        connection.Outgoing.Writer.TryWrite(JsonSerializer.Serialize(response, _jsonOpts));
                }
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or JsonException or ObjectDisposedException)
        {
            if (ex is JsonException) Console.WriteLine($"[LOBBY] bad request line: {ex.Message}");
        }

        lock (_lock)
        {
            _connections.Remove(connection);
            if (connection.Subscribed != null)
                Unsubscribe(connection, connection.Subscribed);
        }
        connection.Outgoing.Writer.TryComplete();
        await writeTask;
        connection.Tcp.Dispose();
    }

    /// <summary>
    /// Each connection has its own queue and writer, so a slow client never holds up the relay to
    /// the others.
    /// </summary>
    private static async Task WriteLoop(Connection connection, NetworkStream stream)
    {
        try
        {
            using var writer = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
            await foreach (var line in connection.Outgoing.Reader.ReadAllAsync())
                await writer.WriteLineAsync(line);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
    }

    /// <summary>Runs under _lock. Returns null for the actions that get no reply.</summary>
    private ServerResponse? Handle(Connection connection, ServerRequest request)
    {
        switch (request.Action)
        {
            case "register":
                return Register(request.Username, request.Password);
            case "login":
                return Login(connection, request.Username, request.Password);
            case "debug_log":
                Console.WriteLine($"[LOBBY] log from {connection.Username ?? "(not logged in)"}: {request.LogMessage}");
                return null;
        }

        string? user = connection.Username;
        if (user == null)
        {
            return request.Action == "relay" ? null : Fail("Not logged in.");
        }

        switch (request.Action)
        {
            case "get_friends": return GetFriends(user);
            case "add_friend": return AddFriend(user, request.TargetUsername);
            case "remove_friend": return RemoveFriend(user, request.TargetUsername);
            case "accept_friend": return AnswerFriendRequest(user, request.TargetUsername, accept: true);
            case "decline_friend": return AnswerFriendRequest(user, request.TargetUsername, accept: false);
            case "create_session": return CreateSession(user, request);
            case "invite_player": return InvitePlayer(user, request.SessionId, request.TargetUsername);
            case "get_invites": return GetInvites(user);
            case "accept_invite": return AcceptInvite(user, request.SessionId);
            case "get_sessions": return GetSessions(user);
            case "save_game": return SaveGame(user, request);
            case "subscribe_session": return Subscribe(connection, user, request.SessionId);
            case "relay":
                Relay(connection, request.SessionId, request.RelayPayload);
                return null;
            default:
                return Fail($"Unknown action '{request.Action}'.");
        }
    }

    private ServerResponse Register(string? username, string? password)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
            return Fail("Username and password are required.");
        if (_passwords.ContainsKey(username))
            return Fail("Username already taken.");
        _passwords[username] = password;
        _friends[username] = new HashSet<string>(Names);
        _friendRequests[username] = new HashSet<string>(Names);
        Console.WriteLine($"[LOBBY] registered {username}");
        return Ok("Registered.");
    }

    private ServerResponse Login(Connection connection, string? username, string? password)
    {
        if (username == null || !_passwords.TryGetValue(username, out var stored) || stored != password)
            return Fail("Invalid username or password.");
        connection.Username = AccountName(username);
        Console.WriteLine($"[LOBBY] {connection.Username} logged in");
        return Ok("Logged in.");
    }

    private ServerResponse GetFriends(string user)
    {
        var friends = _friends[user].Order(Names).ToList();
        return new ServerResponse
        {
            Success = true,
            Friends = friends,
            FriendsOnline = friends.Select(IsOnline).ToList(),
            IncomingFriendRequests = _friendRequests[user].Order(Names).ToList()
        };
    }

    private ServerResponse AddFriend(string user, string? target)
    {
        if (target == null || !_passwords.ContainsKey(target))
            return Fail("No such user.");
        target = AccountName(target);
        if (Names.Equals(user, target))
            return Fail("You cannot add yourself.");
        if (_friends[user].Contains(target))
            return Fail($"{target} is already your friend.");
        if (!_friendRequests[target].Add(user))
            return Fail($"Friend request to {target} already sent.");
        return Ok($"Friend request sent to {target}.");
    }

    private ServerResponse RemoveFriend(string user, string? target)
    {
        if (target == null || !_friends[user].Remove(target))
            return Fail("Not in your friends list.");
        _friends[target].Remove(user);
        return Ok($"Removed {target}.");
    }

    private ServerResponse AnswerFriendRequest(string user, string? from, bool accept)
    {
        if (from == null || !_friendRequests[user].Remove(from))
            return Fail("No friend request from that user.");
        from = AccountName(from);
        if (!accept)
            return Ok($"Declined {from}.");
        _friends[user].Add(from);
        _friends[from].Add(user);
        _friendRequests[from].Remove(user);
        return Ok($"{from} is now your friend.");
    }

    private ServerResponse CreateSession(string user, ServerRequest request)
    {
        var now = DateTime.UtcNow;
        var session = new Session
        {
            Info = new GameSessionInfo
            {
                SessionId = Guid.NewGuid().ToString("N")[..12],
                HostUsername = user,
                Players = new List<string> { user },
                GameType = request.GameType ?? "Campaign",
                MaxPlayers = request.MaxPlayers is > 0 ? request.MaxPlayers.Value : 4,
                CreatedUtc = now,
                LastActivityUtc = now
            }
        };
        foreach (var invited in request.InvitedPlayers ?? new List<string>())
        {
            if (_passwords.ContainsKey(invited) && !Names.Equals(invited, user) && !session.Pending.Contains(invited, Names))
                session.Pending.Add(AccountName(invited));
        }
        _sessions[session.Info.SessionId] = session;
        Console.WriteLine($"[LOBBY] {user} created session {session.Info.SessionId}, invited: {string.Join(", ", session.Pending)}");
        return SessionResponse(session);
    }

    private ServerResponse InvitePlayer(string user, string? sessionId, string? target)
    {
        if (!TryGetPlayerSession(user, sessionId, out var session))
            return Fail("No such session.");
        if (target == null || !_passwords.ContainsKey(target))
            return Fail("No such user.");
        target = AccountName(target);
        if (session.Info.Players.Contains(target, Names))
            return Fail($"{target} is already in the session.");
        if (!session.Pending.Contains(target, Names))
            session.Pending.Add(target);
        return Ok($"Invited {target}.");
    }

    private ServerResponse GetInvites(string user)
    {
        return new ServerResponse
        {
            Success = true,
            Sessions = _sessions.Values
                .Where(s => s.Pending.Contains(user, Names))
                .OrderByDescending(s => s.Info.CreatedUtc)
                .Select(s => s.Info)
                .ToList()
        };
    }

    private ServerResponse AcceptInvite(string user, string? sessionId)
    {
        if (sessionId == null || !_sessions.TryGetValue(sessionId, out var session))
            return Fail("No such session.");
        if (!session.Info.Players.Contains(user, Names))
        {
            if (!session.Pending.Contains(user, Names))
                return Fail("You are not invited to this session.");
            if (session.Info.Players.Count >= session.Info.MaxPlayers)
                return Fail("The session is full.");
            session.Pending.RemoveAll(p => Names.Equals(p, user));
            session.Info.Players.Add(user);
            session.Info.LastActivityUtc = DateTime.UtcNow;
        }
        return SessionResponse(session);
    }

    /// <summary>The sessions this user plays in that have a save to resume.</summary>
    private ServerResponse GetSessions(string user)
    {
        return new ServerResponse
        {
            Success = true,
            Sessions = _sessions.Values
                .Where(s => s.SaveData != null && s.Info.Players.Contains(user, Names))
                .OrderByDescending(s => s.Info.LastActivityUtc)
                .Select(s => s.Info)
                .ToList()
        };
    }

    private ServerResponse SaveGame(string user, ServerRequest request)
    {
        if (!TryGetPlayerSession(user, request.SessionId, out var session))
            return Fail("No such session.");
        session.SaveData = request.SaveData ?? "";
        session.Info.LevelName = request.LevelName ?? "";
        session.Info.LastActivityUtc = DateTime.UtcNow;
        return Ok("Saved.");
    }

    private ServerResponse Subscribe(Connection connection, string user, string? sessionId)
    {
        if (!TryGetPlayerSession(user, sessionId, out var session))
            return Fail("No such session.");
        if (connection.Subscribed != null && connection.Subscribed != session)
            Unsubscribe(connection, connection.Subscribed);
        if (!session.Subscribers.Contains(connection))
            session.Subscribers.Add(connection);
        connection.Subscribed = session;
        return Ok("Subscribed.");
    }

    /// <summary>Pushes the payload to every other subscriber of the session, never back to the sender.</summary>
    private void Relay(Connection sender, string? sessionId, string? payload)
    {
        var session = sender.Subscribed;
        if (session == null || payload == null || (sessionId != null && sessionId != session.Info.SessionId))
            return;
        Push(session, sender, payload);
    }

    private void Unsubscribe(Connection connection, Session session)
    {
        session.Subscribers.Remove(connection);
        connection.Subscribed = null;
        string left = JsonSerializer.Serialize(new { type = "player_left", playerNumber = 0, username = connection.Username });
        Push(session, connection, left);
    }

    private void Push(Session session, Connection sender, string payload)
    {
        string line = JsonSerializer.Serialize(new ServerResponse { Success = true, RelayPayload = payload }, _jsonOpts);
        foreach (var subscriber in session.Subscribers)
        {
            if (subscriber != sender)
                subscriber.Outgoing.Writer.TryWrite(line);
        }
    }

    private bool TryGetPlayerSession(string user, string? sessionId, out Session session)
    {
        session = null!;
        return sessionId != null
            && _sessions.TryGetValue(sessionId, out session!)
            && session.Info.Players.Contains(user, Names);
    }

    private bool IsOnline(string user) => _connections.Any(c => Names.Equals(c.Username, user));

    /// <summary>The name as it was registered, whatever the case it was typed in.</summary>
    private string AccountName(string name) => _passwords.Keys.First(k => Names.Equals(k, name));

    private static ServerResponse SessionResponse(Session session) => new()
    {
        Success = true,
        SessionId = session.Info.SessionId,
        GameType = session.Info.GameType,
        MaxPlayers = session.Info.MaxPlayers,
        JoinedPlayers = session.Info.Players.ToList(),
        PendingPlayers = session.Pending.ToList()
    };

    private static ServerResponse Ok(string message) => new() { Success = true, Message = message };

    private static ServerResponse Fail(string message) => new() { Success = false, Message = message };

    public void Dispose()
    {
        _cts.Cancel();
        _listener.Stop();
        lock (_lock)
        {
            foreach (var connection in _connections)
                connection.Tcp.Dispose();
        }
    }
}
