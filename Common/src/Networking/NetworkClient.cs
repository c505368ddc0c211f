using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Common.Protocol;

namespace Common.Networking;

/// <summary>
/// TCP client for the account, lobby and relay server (network.json, default port 7780).
/// Each request is one camelCase JSON ServerRequest per line and each reply one ServerResponse
/// per line, in request order. A response that carries a RelayPayload is a push from the
/// subscribed session, not a reply.
/// </summary>
public sealed class NetworkClient : IDisposable
{
    private TcpClient? _tcp;
    private StreamReader? _reader;
    private StreamWriter? _writer;
    private CancellationTokenSource? _cts;
    private string? _sessionId;
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly ConcurrentQueue<TaskCompletionSource<ServerResponse>> _pendingReplies = new();
    private readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>Raised with the payload of every relay message from the subscribed session.</summary>
    public event Action<string>? RelayReceived;

    /// <summary>Raised when the server closes or loses the connection.</summary>
    public event Action? Disconnected;

    public string? LoggedInUsername { get; private set; }

    /// <summary>
    /// Connects to the lobby server; a refused connection gives false.
    /// </summary>
    public async Task<bool> ConnectAsync(string host, int port)
    {
        try
        {
            _tcp = new TcpClient();
            await _tcp.ConnectAsync(host, port).ConfigureAwait(false);

            var stream = _tcp.GetStream();
            _reader = new StreamReader(stream, Encoding.UTF8, leaveOpen: true);
            _writer = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };

            _cts = new CancellationTokenSource();
            _ = Task.Run(() => ReceiveLoop(_cts.Token));

            return true;
        }
        catch
        {
            return false;
        }
    }

    public Task<ServerResponse> RegisterAsync(string username, string password) =>
        RequestAsync(new ServerRequest { Action = "register", Username = username, Password = password });

    public async Task<ServerResponse> LoginAsync(string username, string password)
    {
        var response = await RequestAsync(new ServerRequest { Action = "login", Username = username, Password = password }).ConfigureAwait(false);
        if (response.Success)
            LoggedInUsername = username;
        return response;
    }

    public Task<ServerResponse> GetFriendsAsync() =>
        RequestAsync(new ServerRequest { Action = "get_friends" });

    public Task<ServerResponse> AddFriendAsync(string username) =>
        RequestAsync(new ServerRequest { Action = "add_friend", TargetUsername = username });

    public Task<ServerResponse> RemoveFriendAsync(string username) =>
        RequestAsync(new ServerRequest { Action = "remove_friend", TargetUsername = username });

    public Task<ServerResponse> AcceptFriendAsync(string fromUsername) =>
        RequestAsync(new ServerRequest { Action = "accept_friend", TargetUsername = fromUsername });

    public Task<ServerResponse> DeclineFriendAsync(string fromUsername) =>
        RequestAsync(new ServerRequest { Action = "decline_friend", TargetUsername = fromUsername });

    /// <summary>Creates a session hosted by this user; the reply carries its SessionId.</summary>
    public Task<ServerResponse> CreateSessionAsync(List<string> invitedPlayers, string gameType, int maxPlayers) =>
        RequestAsync(new ServerRequest { Action = "create_session", InvitedPlayers = invitedPlayers, GameType = gameType, MaxPlayers = maxPlayers });

    public Task<ServerResponse> InvitePlayerAsync(string sessionId, string username) =>
        RequestAsync(new ServerRequest { Action = "invite_player", SessionId = sessionId, TargetUsername = username });

    public Task<ServerResponse> GetInvitesAsync() =>
        RequestAsync(new ServerRequest { Action = "get_invites" });

    public Task<ServerResponse> AcceptInviteAsync(string sessionId) =>
        RequestAsync(new ServerRequest { Action = "accept_invite", SessionId = sessionId });

    /// <summary>Lists this user's saved sessions that can be resumed.</summary>
    public Task<ServerResponse> GetSessionsAsync() =>
        RequestAsync(new ServerRequest { Action = "get_sessions" });

    public Task<ServerResponse> SaveGameAsync(string sessionId, string saveData, string levelName) =>
        RequestAsync(new ServerRequest { Action = "save_game", SessionId = sessionId, SaveData = saveData, LevelName = levelName });

    /// <summary>
    /// Subscribes this connection to the session's relay; later relays go to this session.
    /// </summary>
    public Task<ServerResponse> SubscribeSessionAsync(string sessionId)
    {
        _sessionId = sessionId;
        return RequestAsync(new ServerRequest { Action = "subscribe_session", SessionId = sessionId });
    }

    /// <summary>
    /// Sends a payload to the other subscribers of the session. The server does not reply.
    /// </summary>
    public Task SendRelayAsync(string payload) =>
        SendAsync(new ServerRequest { Action = "relay", SessionId = _sessionId, RelayPayload = payload }, null);

    /// <summary>Writes a line to the server's log, without waiting.</summary>
    public void SendDebugLog(string message)
    {
        _ = SendAsync(new ServerRequest { Action = "debug_log", LogMessage = message }, null);
    }

    private async Task<ServerResponse> RequestAsync(ServerRequest request)
    {
        var reply = new TaskCompletionSource<ServerResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
        await SendAsync(request, reply).ConfigureAwait(false);
        return await reply.Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Writes one request line. The reply slot is queued under the same lock as the write, so the
    /// queue keeps the order of the requests on the wire.
    /// </summary>
    private async Task SendAsync(ServerRequest request, TaskCompletionSource<ServerResponse>? reply)
    {
        string line = JsonSerializer.Serialize(request, _jsonOpts);
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try
        {
            var writer = _writer ?? throw new IOException("Not connected to the server.");
            if (reply != null)
                _pendingReplies.Enqueue(reply);
            await writer.WriteLineAsync(line).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    private async Task ReceiveLoop(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested && _reader != null)
            {
                var line = await _reader.ReadLineAsync(token).ConfigureAwait(false);
                if (line == null) break; // server disconnected

                var response = JsonSerializer.Deserialize<ServerResponse>(line, _jsonOpts);
                if (response == null) continue;

                if (response.RelayPayload != null)
                    RelayReceived?.Invoke(response.RelayPayload);
                else if (_pendingReplies.TryDequeue(out var reply))
                    reply.TrySetResult(response);
            }
        }
        catch (OperationCanceledException) { }
        catch { }

        // Under the send lock, so no request can queue a reply that would never come.
        await _sendLock.WaitAsync().ConfigureAwait(false);
        _writer = null;
        while (_pendingReplies.TryDequeue(out var reply))
            reply.TrySetException(new IOException("Connection to the server was lost."));
        _sendLock.Release();

        if (!token.IsCancellationRequested)
            Disconnected?.Invoke();
    }

    public void Dispose()
    {
        _cts?.Cancel();
        _writer?.Dispose();
        _reader?.Dispose();
        _tcp?.Dispose();
        _writer = null;
        _tcp = null;
    }
}
