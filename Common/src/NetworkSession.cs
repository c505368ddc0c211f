/*
 * Coordinates a multiplayer session of up to four players over a relay connection supplied by a
 * NetworkClient, in either a host or a client role. The host takes player 1 and hands out numbers
 * 2–4 in answer to join_request messages. It also keeps the authoritative lobby ready table and
 * forwards some client messages to the others. A client repeats join_request until a welcome
 * carrying its own joinId arrives. Every outgoing message is a NetworkEnvelope serialized to
 * camelCase JSON by SendEnvelope, and every incoming payload passes through OnRelayReceived, which
 * drops the peer's own echoes and turns each message type into a public event. StartHostAsync or
 * StartClientAsync must run before anything is sent, and after Stop all sends do nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Common.Protocol;
using Common.Networking;

namespace Common;

public sealed class NetworkSession : IDisposable
{
    /// <summary>
    /// Upper bound on player numbers: a join that would need a higher number is ignored, and
    /// CanHostStartGame clamps its minimum to this value.
    /// </summary>
    private const int MaxPlayers = 4;
    /// <summary>
    /// Guards lobbyReadyStates and joinedPlayers, which are changed both from relay callbacks and
    /// from caller threads.
    /// </summary>
    private readonly object lobbyLock = new();
    /// <summary>
    /// Used for every serialize and deserialize call, so senders and receivers agree on camelCase
    /// property names.
    /// </summary>
    private readonly JsonSerializerOptions jsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>
    /// Null until a Start method runs and again after Stop; while it is null, SendEnvelope drops
    /// messages without error.
    /// </summary>
    private NetworkClient? _client;
    private bool isHost;
    /// <summary>
    /// Set only while StartClientAsync waits for its welcome; OnRelayReceived passes it every raw
    /// payload before normal handling.
    /// </summary>
    private Action<string>? _welcomeHandler;
    /// <summary>
    /// Next number the host assigns. It starts at 2 because the host is 1 and only ever increases
    /// within a session, so a number is not handed out twice.
    /// </summary>
    private int nextPlayerNumber = 2;
    /// <summary>
    /// Player number mapped to ready flag. On the host this is the authoritative table; on a client
    /// each lobby message replaces it completely.
    /// </summary>
    private readonly Dictionary<int, bool> lobbyReadyStates = [];
    /// <summary>
    /// Host-side map from a client's joinId to the number it was given, so repeated join_requests
    /// get the same answer instead of a new slot.
    /// </summary>
    private readonly Dictionary<string, int> joinedPlayers = [];

    public int LocalPlayerNumber { get; private set; }
    public bool IsHost => isHost;

    public event Action<PlayerNetworkState>? PlayerStateReceived;
    public event Action<IReadOnlyList<LobbyPlayerInfo>>? LobbyStateChanged;
    public event Action? StartGameReceived;
    public event Action<int, string>? CharacterPickReceived;
    public event Action<int>? PauseReceived;
    public event Action? UnpauseReceived;
    public event Action<int>? PauseSelectionReceived;
    public event Action<int, int>? WorldMapCrosshairReceived;
    public event Action<int>? WorldMapLevelSelectedReceived;
    public event Action? WorldMapCancelledReceived;
    public event Action<WorldEventState>? WorldEventReceived;
    public event Action<List<EnemySyncState>>? EnemyStatesReceived;
    public event Action<HealthSyncState>? HealthSyncReceived;
    public event Action? SaveRequested;
    public event Action<int>? PlayerDisconnected;

    /// <summary>
    /// Resets state for the host role, attaches to the client's relay and disconnect events and
    /// subscribes to the session. It then publishes a one-entry lobby (player 1, not ready) and
    /// returns 1.
    /// </summary>
    public async Task<int> StartHostAsync(NetworkClient client, string sessionId)
    {
        // Stop runs first to detach handlers left from a previous session; otherwise those events
        // would fire twice.
        Stop();
        _client = client;
        isHost = true;
        LocalPlayerNumber = 1;
        nextPlayerNumber = 2;
        lock (lobbyLock)
        {
            lobbyReadyStates.Clear();
            lobbyReadyStates[LocalPlayerNumber] = false;
            joinedPlayers.Clear();
        }

        // Handlers are attached before subscribing, so messages that arrive as soon as the
        // subscription is active reach OnRelayReceived.
        _client.RelayReceived += OnRelayReceived;
        _client.Disconnected += OnServerDisconnected;
        _client.SendDebugLog("NetworkSession.StartHostAsync: subscribing to relay");
        // Success is only logged here; a failed subscription does not stop the host from
        // continuing.
        var subscribe = await _client.SubscribeSessionAsync(sessionId).ConfigureAwait(false);
        _client.SendDebugLog($"NetworkSession.StartHostAsync: subscribed success={subscribe.Success}");
        NetworkLogger.Log($"[NET] StartHost: subscribed to session relay, success={subscribe.Success}");
        NetworkLogger.Log($"[NET] StartHost: localPlayer={LocalPlayerNumber}");
        // Sends the initial lobby so the UI and any clients already subscribed see player 1.
        PublishLobbySnapshot();
        return LocalPlayerNumber;
    }

    /// <summary>
    /// Joins an existing session: it subscribes, then sends a join_request each second carrying a
    /// fresh joinId. It completes when a welcome echoing that joinId arrives and returns the
    /// assigned number, or throws InvalidOperationException after 10 seconds.
    /// </summary>
    public async Task<int> StartClientAsync(NetworkClient client, string sessionId)
    {
        Stop();
        _client = client;
        isHost = false;

        _client.RelayReceived += OnRelayReceived;
        _client.Disconnected += OnServerDisconnected;

        // Subscribe first, then start handshake
        _client.SendDebugLog("NetworkSession.StartClientAsync: subscribing to relay");
        var subscribe = await _client.SubscribeSessionAsync(sessionId).ConfigureAwait(false);
        _client.SendDebugLog($"NetworkSession.StartClientAsync: subscribed success={subscribe.Success}");
        NetworkLogger.Log($"[NET] StartClient: subscribed to session relay, success={subscribe.Success}");
        Console.Error.WriteLine($"[NET] StartClient: subscribe returned, success={subscribe.Success}, setting up welcome handler...");

        // RunContinuationsAsynchronously keeps the awaiting code from resuming inline on the relay
        // callback thread that calls TrySetResult.
        var welcomeTcs = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Unique per call. The host keys its assignment on it and echoes it in the welcome, which
        // lets this client tell its own welcome from those sent to other joiners.
        var joinId = Guid.NewGuid().ToString("N");
        _welcomeHandler = payload =>
        {
            NetworkLogger.Log($"[NET] StartClient: _welcomeHandler invoked, payload length={payload?.Length}");
            _client!.SendDebugLog($"NetworkSession.StartClientAsync: welcomeHandler invoked, len={payload?.Length}");
            Console.Error.WriteLine($"[NET] StartClient: welcomeHandler invoked, len={payload?.Length}");
            var message = Deserialize(payload);
            // Welcomes meant for other joining clients carry a different JoinId and take the else
            // branch, as does all non-welcome traffic.
            if (message is not null && string.Equals(message.Type, "welcome", StringComparison.OrdinalIgnoreCase) && message.JoinId == joinId)
            {
                LocalPlayerNumber = message.PlayerNumber;
                NetworkLogger.Log($"[NET] StartClient: welcome received, assigned player={message.PlayerNumber}");
                _client.SendDebugLog($"NetworkSession.StartClientAsync: welcome! player={message.PlayerNumber}");
                Console.Error.WriteLine($"[NET] StartClient: welcome received, player={message.PlayerNumber}");
                // TrySetResult tolerates the repeated welcomes the host sends in answer to
                // repeated join_requests.
                welcomeTcs.TrySetResult(message.PlayerNumber);
            }
            else
            {
                _client.SendDebugLog($"NetworkSession.StartClientAsync: welcomeHandler got non-welcome type={message?.Type}");
                Console.Error.WriteLine($"[NET] StartClient: welcomeHandler got type={message?.Type} (not welcome)");
            }
        };

        _client.SendDebugLog("NetworkSession.StartClientAsync: welcomeHandler set, starting join_request loop");
        Console.Error.WriteLine("[NET] StartClient: welcomeHandler set, starting join_request loop");

        // Bounds the retry loop to the same 10 seconds as the wait below, so the loop ends even if
        // nothing else cancels it.
        var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var joinAttempt = 0;
        // Fire-and-forget loop that runs while the method awaits the welcome. A failed send is
        // logged and retried on the next tick instead of ending the join.
        _ = Task.Run(async () =>
        {
            Console.Error.WriteLine("[NET] StartClient: join_request Task.Run started");
            while (!cts.IsCancellationRequested && !welcomeTcs.Task.IsCompleted)
            {
                var attempt = ++joinAttempt;
                try
                {
                    _client.SendDebugLog($"NetworkSession.StartClientAsync: sending join_request attempt={attempt}");
                    Console.Error.WriteLine($"[NET] StartClient: sending join_request attempt={attempt}");
                    // Sent straight through the client rather than through SendEnvelope, which
                    // would replace PlayerNumber 0 with LocalPlayerNumber; 0 marks the sender as
                    // not yet assigned.
                    await _client.SendRelayAsync(JsonSerializer.Serialize(new NetworkEnvelope
                    {
                        Type = "join_request",
                        PlayerNumber = 0,
                        JoinId = joinId
                    }, jsonOptions)).ConfigureAwait(false);
                    _client.SendDebugLog($"NetworkSession.StartClientAsync: join_request sent OK attempt={attempt}");
                    Console.Error.WriteLine($"[NET] StartClient: join_request sent OK attempt={attempt}");
                }
                catch (Exception ex)
                {
                    NetworkLogger.Log($"[NET] join_request send failed attempt={attempt}: {ex.Message}");
                    _client.SendDebugLog($"NetworkSession.StartClientAsync: join_request FAILED attempt={attempt}: {ex.Message}");
                    Console.Error.WriteLine($"[NET] StartClient: join_request FAILED attempt={attempt}: {ex}");
                }

                try
                {
                    // Cancelling the token makes the delay throw and the loop break at once. For
                    // example, a welcome at 2.3 seconds ends the loop after 3 attempts.
                    await Task.Delay(1000, cts.Token).ConfigureAwait(false);
                }
                catch
                {
                    break;
                }
            }
            NetworkLogger.Log($"[NET] StartClient: join_request loop exited, attempts={joinAttempt}, welcomed={welcomeTcs.Task.IsCompleted}");
            Console.Error.WriteLine($"[NET] StartClient: join_request loop exited, attempts={joinAttempt}, welcomed={welcomeTcs.Task.IsCompleted}");
        });

        var timeout = Task.Delay(TimeSpan.FromSeconds(10));
        Console.Error.WriteLine("[NET] StartClient: awaiting welcome or timeout (10s)...");
        // Both the welcome wait and the retry loop run on 10-second timers, so a late welcome
        // races the timeout.
        var completed = await Task.WhenAny(welcomeTcs.Task, timeout).ConfigureAwait(false);
        // Stops the retry loop whichever task finished first.
        cts.Cancel();
        // Cleared before returning so later relay traffic no longer passes through the welcome
        // handler.
        _welcomeHandler = null;

        if (completed == timeout)
        {
            _client.SendDebugLog($"NetworkSession.StartClientAsync: TIMEOUT after {joinAttempt} attempts");
            Console.Error.WriteLine($"[NET] StartClient: TIMEOUT after {joinAttempt} attempts");
            throw new InvalidOperationException("Timeout waiting for host to assign player number.");
        }
        _client.SendDebugLog($"NetworkSession.StartClientAsync: got welcome, player={LocalPlayerNumber}");
        Console.Error.WriteLine($"[NET] StartClient: SUCCESS, player={LocalPlayerNumber}");
        NetworkLogger.Log($"[NET] StartClient: assigned player number {LocalPlayerNumber}");

        return LocalPlayerNumber;
    }

    /// <summary>
    /// Returns a new list sorted by player number and built under the lock, so callers can
    /// enumerate it while relay messages change the table.
    /// </summary>
    public IReadOnlyList<LobbyPlayerInfo> GetLobbyPlayers()
    {
        lock (lobbyLock)
        {
            return lobbyReadyStates
                .OrderBy(p => p.Key)
                .Select(p => new LobbyPlayerInfo
                {
                    PlayerNumber = p.Key,
                    IsReady = p.Value
                })
                .ToList();
        }
    }

    /// <summary>
    /// The host writes its own entry and broadcasts the whole table. A client does not touch its
    /// own table; it sends a ready message that the host applies and answers with a fresh lobby
    /// snapshot.
    /// </summary>
    public void SetLocalReady(bool isReady)
    {
        if (isHost)
        {
            lock (lobbyLock)
            {
                lobbyReadyStates[LocalPlayerNumber] = isReady;
            }
            PublishLobbySnapshot();
            return;
        }

        SendEnvelope(new NetworkEnvelope
        {
            Type = "ready",
            PlayerNumber = LocalPlayerNumber,
            Ready = isReady
        });
    }

    /// <summary>
    /// Announces the local player's character choice; on the host the pick is also applied locally
    /// through CharacterPickReceived.
    /// </summary>
    public void SendCharacterPick(string characterFolder)
    {
        var envelope = new NetworkEnvelope
        {
            Type = "character_pick",
            PlayerNumber = LocalPlayerNumber,
            CharacterFolder = characterFolder
        };

        if (isHost)
        {
            // Apply locally then broadcast — don't rely solely on relay echo
            CharacterPickReceived?.Invoke(LocalPlayerNumber, characterFolder);
            SendEnvelope(envelope);
        }
        else
        {
            // A client's pick reaches the other clients because the host forwards it. The copy
            // that comes back carries this client's own number and is filtered out, so no event
            // fires locally on a client.
            SendEnvelope(envelope);
        }
    }

    /// <summary>
    /// Only the host can start. It needs at least the clamped minimum number of lobby entries, and
    /// every entry, the host's included, must be ready.
    /// </summary>
    public bool CanHostStartGame(int minimumPlayers = 2)
    {
        if (!isHost)
        {
            return false;
        }

        lock (lobbyLock)
        {
            // For example, minimumPlayers 1 becomes 2, 3 stays 3 and 9 becomes 4. With the lobby
            // {1: ready, 2: ready} and the default minimum, the result is true; with {1: ready, 2:
            // not ready} it is false.
            var effectiveMin = Math.Clamp(minimumPlayers, 2, MaxPlayers);
            return lobbyReadyStates.Count >= effectiveMin && lobbyReadyStates.Values.All(v => v);
        }
    }

    /// <summary>
    /// Broadcasts start and then raises StartGameReceived locally, because the host's own start
    /// message comes back with number 1 and is filtered out.
    /// </summary>
    public void StartGame()
    {
        if (!isHost)
        {
            return;
        }

        SendEnvelope(new NetworkEnvelope
        {
            Type = "start",
            PlayerNumber = LocalPlayerNumber
        });
        StartGameReceived?.Invoke();
    }

    /// <summary>
    /// Overwrites PlayerNumber on the caller's state object; receivers stamp the envelope's number
    /// onto the state anyway.
    /// </summary>
    public void SendLocalState(PlayerNetworkState state)
    {
        state.PlayerNumber = LocalPlayerNumber;
        SendEnvelope(new NetworkEnvelope
        {
            Type = "state",
            PlayerNumber = LocalPlayerNumber,
            State = state
        });
    }

    /// <summary>
    /// Pause, unpause and pause selection all follow one pattern: the host applies them locally and
    /// broadcasts, a client only sends, and the host forwards a client's message to the rest.
    /// </summary>
    public void SendPause()
    {
        var envelope = new NetworkEnvelope
        {
            Type = "pause",
            PlayerNumber = LocalPlayerNumber
        };
        if (isHost)
        {
            // Apply locally then broadcast
            PauseReceived?.Invoke(LocalPlayerNumber);
            SendEnvelope(envelope);
        }
        else
        {
            SendEnvelope(envelope);
        }
    }

    /// <summary>
    /// Same pattern as SendPause; UnpauseReceived carries no player number.
    /// </summary>
    public void SendUnpause()
    {
        var envelope = new NetworkEnvelope
        {
            Type = "unpause",
            PlayerNumber = LocalPlayerNumber
        };
        if (isHost)
        {
            // Apply locally then broadcast
            UnpauseReceived?.Invoke();
            SendEnvelope(envelope);
        }
        else
        {
            SendEnvelope(envelope);
        }
    }

    /// <summary>
    /// Same pattern as SendPause, carrying the selected menu index.
    /// </summary>
    public void SendPauseSelection(int selectedIndex)
    {
        var envelope = new NetworkEnvelope
        {
            Type = "pause_select",
            PlayerNumber = LocalPlayerNumber,
            PauseSelectedIndex = selectedIndex
        };
        if (isHost)
        {
            // Apply locally then broadcast
            PauseSelectionReceived?.Invoke(selectedIndex);
            SendEnvelope(envelope);
        }
        else
        {
            SendEnvelope(envelope);
        }
    }

    /// <summary>
    /// Both branches send the same envelope. Unlike pause messages, the host does not forward
    /// world-map messages it receives from clients.
    /// </summary>
    public void SendWorldMapCrosshair(int x, int y)
    {
        var envelope = new NetworkEnvelope
        {
            Type = "worldmap_crosshair",
            PlayerNumber = LocalPlayerNumber,
            WorldMapCrosshairX = x,
            WorldMapCrosshairY = y
        };
        if (isHost)
        {
            // Host sends directly — no self-application needed (host already moved its own crosshair)
            SendEnvelope(envelope);
        }
        else
        {
            SendEnvelope(envelope);
        }
    }

    /// <summary>
    /// Broadcasts the chosen level index; receivers raise WorldMapLevelSelectedReceived, and the
    /// host does not forward it.
    /// </summary>
    public void SendWorldMapLevelSelected(int levelIndex)
    {
        var envelope = new NetworkEnvelope
        {
            Type = "worldmap_level",
            PlayerNumber = LocalPlayerNumber,
            WorldMapSelectedLevel = levelIndex
        };
        if (isHost)
        {
            // Host already handled level select locally — just broadcast
            SendEnvelope(envelope);
        }
        else
        {
            SendEnvelope(envelope);
        }
    }

    /// <summary>
    /// Broadcasts a cancel; receivers raise WorldMapCancelledReceived with no arguments.
    /// </summary>
    public void SendWorldMapCancelled()
    {
        var envelope = new NetworkEnvelope
        {
            Type = "worldmap_cancel",
            PlayerNumber = LocalPlayerNumber,
            WorldMapCancelled = true
        };
        if (isHost)
        {
            // Host already handled cancel locally — just broadcast
            SendEnvelope(envelope);
        }
        else
        {
            SendEnvelope(envelope);
        }
    }

    /// <summary>
    /// Any role may send a world event; there is no host check, and the host does not forward one
    /// it receives.
    /// </summary>
    public void SendWorldEvent(WorldEventState worldEvent)
    {
        SendEnvelope(new NetworkEnvelope
        {
            Type = "world_event",
            PlayerNumber = LocalPlayerNumber,
            WorldEvent = worldEvent
        });
    }

    /// <summary>
    /// On a client this does nothing; receivers pass the list to EnemyStatesReceived as it arrives.
    /// </summary>
    public void SendEnemyStates(List<EnemySyncState> states)
    {
        if (!isHost) return; // Only host sends enemy states
        SendEnvelope(new NetworkEnvelope
        {
            Type = "enemy_sync",
            PlayerNumber = LocalPlayerNumber,
            EnemyStates = states
        });
    }

    /// <summary>
    /// playerNumber inside HealthSync names whose health changed, while the envelope carries the
    /// host's number. Receivers filter on the envelope's number, so the host never handles its own
    /// health_sync.
    /// </summary>
    public void SendHealthSync(int playerNumber, int currentHealth)
    {
        if (!isHost) return; // Only host sends health sync
        SendEnvelope(new NetworkEnvelope
        {
            Type = "health_sync",
            PlayerNumber = LocalPlayerNumber,
            HealthSync = new HealthSyncState { PlayerNumber = playerNumber, CurrentHealth = currentHealth }
        });
    }

    /// <summary>
    /// A save always runs on the host. A client asks for it with save_request, which only the host
    /// acts on.
    /// </summary>
    public void SendSaveRequest()
    {
        if (isHost)
        {
            // Host executes save directly
            SaveRequested?.Invoke();
        }
        else
        {
            SendEnvelope(new NetworkEnvelope
            {
                Type = "save_request",
                PlayerNumber = LocalPlayerNumber
            });
        }
    }

    /// <summary>
    /// Detaches the handlers and drops the client, so later sends do nothing, and clears the ready
    /// table. joinedPlayers, nextPlayerNumber and LocalPlayerNumber are left as they are;
    /// StartHostAsync resets those it relies on.
    /// </summary>
    public void Stop()
    {
        NetworkLogger.Log($"[NET] Stop: isHost={isHost}, localPlayer={LocalPlayerNumber}");
        if (_client is not null)
        {
            _client.RelayReceived -= OnRelayReceived;
            _client.Disconnected -= OnServerDisconnected;
            _client = null;
        }

        lock (lobbyLock)
        {
            lobbyReadyStates.Clear();
        }
    }

    /// <summary>
    /// Dispose only calls Stop; it does not dispose the NetworkClient passed in.
    /// </summary>
    public void Dispose()
    {
        Stop();
    }

    /// <summary>
    /// Single entry point for inbound relay traffic. Payloads are handed to the welcome handler
    /// first, then deserialized. join_requests are handled by the host, the peer's own echoes are
    /// dropped, and every other message is sent by type to the matching event.
    /// </summary>
    private void OnRelayReceived(string payload)
    {
        NetworkLogger.Log($"[NET] OnRelayReceived: len={payload?.Length} isHost={isHost}");
        // Always notify the welcome handler first (the caller may be awaiting welcome).
        _welcomeHandler?.Invoke(payload);

        // A malformed payload makes Deserialize log the error and return null, and the message is
        // dropped.
        var message = Deserialize(payload);
        if (message is null)
        {
            return;
        }

        NetworkLogger.Log($"[NET] OnRelayReceived: type={message.Type} playerNumber={message.PlayerNumber} localPlayer={LocalPlayerNumber}");

        // join_request is checked before the self-echo filter below, since its PlayerNumber is 0.
        if (isHost && string.Equals(message.Type, "join_request", StringComparison.OrdinalIgnoreCase))
        {
            // Guard: a client repeats its join_request until welcomed, so one already assigned a
            // player gets the same welcome again
            lock (lobbyLock)
            {
                // A request without a JoinId is keyed as the empty string, so all such requests
                // share one entry.
                if (joinedPlayers.TryGetValue(message.JoinId ?? "", out var lastAssigned))
                {
                    NetworkLogger.Log($"[NET] Host: duplicate join_request, re-sending welcome for player {lastAssigned}");
                    SendEnvelope(new NetworkEnvelope
                    {
                        Type = "welcome",
                        PlayerNumber = lastAssigned,
                        JoinId = message.JoinId
                    });
                    PublishLobbySnapshot();
                    return;
                }
            }

            // For example, once 2, 3 and 4 have been given out, nextPlayerNumber is 5 and the
            // request is ignored with no reply, so that client times out.
            if (nextPlayerNumber > MaxPlayers)
            {
                NetworkLogger.Log("[NET] Host: rejected join, max players reached");
                return;
            }

            var assignedPlayerNumber = nextPlayerNumber++;
            NetworkLogger.Log($"[NET] Host: client joined, assigned player {assignedPlayerNumber}");
            lock (lobbyLock)
            {
                lobbyReadyStates[assignedPlayerNumber] = false;
                // Recording the joinId sends the client's later retries to the duplicate branch
                // above.
                joinedPlayers[message.JoinId ?? ""] = assignedPlayerNumber;
            }

            // Send welcome to the new player
            SendEnvelope(new NetworkEnvelope
            {
                Type = "welcome",
                PlayerNumber = assignedPlayerNumber,
                JoinId = message.JoinId
            });
            PublishLobbySnapshot();
            return;
        }

        // Drops messages this peer sent that come back through the relay. The host's lobby
        // snapshots carry number 1 (filled in by SendEnvelope), so the host ignores them while
        // clients apply them.
        if (message.PlayerNumber == LocalPlayerNumber)
        {
            return;
        }

        // Types are matched case-insensitively; unknown types, welcome included, fall through and
        // are ignored.
        switch (message.Type?.ToLowerInvariant())
        {
            case "state":
                if (message.State is null)
                {
                    break;
                }

                // The envelope's number wins over whatever the state object carried.
                message.State.PlayerNumber = message.PlayerNumber;
                PlayerStateReceived?.Invoke(message.State);
                break;

            case "lobby":
                if (message.LobbyPlayers is null)
                {
                    break;
                }

                NetworkLogger.Log($"[NET] Received lobby update ({message.LobbyPlayers.Count} players)");
                lock (lobbyLock)
                {
                    // Clearing and refilling makes a client's table match the host's list exactly,
                    // dropping any player no longer listed.
                    lobbyReadyStates.Clear();
                    foreach (var player in message.LobbyPlayers)
                    {
                        lobbyReadyStates[player.PlayerNumber] = player.IsReady;
                    }
                }
                LobbyStateChanged?.Invoke(GetLobbyPlayers());
                break;

            case "ready":
                // Only the host applies ready changes; a client waits for the host's next lobby
                // snapshot.
                if (!isHost || message.Ready is null)
                {
                    break;
                }

                NetworkLogger.Log($"[NET] Host: player {message.PlayerNumber} ready={message.Ready.Value}");
                lock (lobbyLock)
                {
                    lobbyReadyStates[message.PlayerNumber] = message.Ready.Value;
                }
                PublishLobbySnapshot();
                break;

            case "start":
                NetworkLogger.Log("[NET] Received start game");
                _client?.SendDebugLog($"NetworkSession: received 'start' message");
                StartGameReceived?.Invoke();
                break;

            case "character_pick":
                if (message.CharacterFolder is null) break;
                NetworkLogger.Log($"[NET] Player {message.PlayerNumber} picked character '{message.CharacterFolder}'");
                CharacterPickReceived?.Invoke(message.PlayerNumber, message.CharacterFolder);
                if (isHost)
                {
                    // The host forwards the envelope unchanged with the sender's number, so the
                    // other clients receive it and the sender filters it out.
                    SendEnvelope(message);
                }
                break;

            case "pause":
                PauseReceived?.Invoke(message.PlayerNumber);
                if (isHost)
                {
                    SendEnvelope(message);
                }
                break;

            case "unpause":
                UnpauseReceived?.Invoke();
                if (isHost)
                {
                    SendEnvelope(message);
                }
                break;

            case "pause_select":
                PauseSelectionReceived?.Invoke(message.PauseSelectedIndex);
                if (isHost)
                {
                    SendEnvelope(message);
                }
                break;

            // World-map messages are applied but not forwarded by the host.
            case "worldmap_crosshair":
                WorldMapCrosshairReceived?.Invoke(message.WorldMapCrosshairX, message.WorldMapCrosshairY);
                break;

            case "worldmap_level":
                NetworkLogger.Log($"[NET] Worldmap level selected={message.WorldMapSelectedLevel}");
                WorldMapLevelSelectedReceived?.Invoke(message.WorldMapSelectedLevel);
                break;

            case "worldmap_cancel":
                WorldMapCancelledReceived?.Invoke();
                break;

            case "world_event":
                if (message.WorldEvent is null) break;
                WorldEventReceived?.Invoke(message.WorldEvent);
                break;

            case "enemy_sync":
                if (message.EnemyStates is null) break;
                EnemyStatesReceived?.Invoke(message.EnemyStates);
                break;

            case "health_sync":
                if (message.HealthSync is null) break;
                HealthSyncReceived?.Invoke(message.HealthSync);
                break;

            case "save_request":
                if (!isHost) break;
                SaveRequested?.Invoke();
                break;

            // The ready table is not changed here, so the host republishes the same lobby.
            case "player_left":
                NetworkLogger.Log($"[NET] Player left session (username in payload)");
                if (isHost)
                {
                    PublishLobbySnapshot();
                }
                // PlayerDisconnected gets 0 here, as on a lost server connection, so the argument
                // does not say which player left.
                PlayerDisconnected?.Invoke(0);
                break;
        }
    }

    /// <summary>
    /// Raised when the client reports its server connection dropped; handlers get 0 as the player
    /// number.
    /// </summary>
    private void OnServerDisconnected()
    {
        NetworkLogger.Log("[NET] Server connection lost");
        PlayerDisconnected?.Invoke(0);
    }

    /// <summary>
    /// Builds the snapshot under the lock, then raises the event and sends the message outside it,
    /// so handlers and serialization run on a private copy.
    /// </summary>
    private void PublishLobbySnapshot()
    {
        List<LobbyPlayerInfo> snapshot;
        lock (lobbyLock)
        {
            snapshot = lobbyReadyStates
                .OrderBy(p => p.Key)
                .Select(p => new LobbyPlayerInfo
                {
                    PlayerNumber = p.Key,
                    IsReady = p.Value
                })
                .ToList();
        }

        // The same list instance goes to the event and into the outgoing envelope.
        LobbyStateChanged?.Invoke(snapshot);
        SendEnvelope(new NetworkEnvelope
        {
            Type = "lobby",
            LobbyPlayers = snapshot
        });
    }

    /// <summary>
    /// Central send path: it does nothing without a client and fills in the sender's number before
    /// serializing.
    /// </summary>
    private void SendEnvelope(NetworkEnvelope envelope)
    {
        if (_client is null)
        {
            return;
        }

        // Envelopes built without a number, such as lobby snapshots, get the local one; on the
        // host that is 1.
        if (envelope.PlayerNumber == 0)
        {
            envelope.PlayerNumber = LocalPlayerNumber;
        }

        var payload = JsonSerializer.Serialize(envelope, jsonOptions);
        NetworkLogger.Log($"[NET] SendRelay: type={envelope.Type} player={envelope.PlayerNumber}");

        // The returned task is not awaited, so the method returns before the payload goes out, and
        // send errors don't reach the caller.
        _client.SendRelayAsync(payload);
    }

    /// <summary>
    /// Returns null rather than throwing on bad input, including a null payload or JSON that
    /// doesn't match NetworkEnvelope; the JSON literal null also yields null.
    /// </summary>
    private NetworkEnvelope? Deserialize(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<NetworkEnvelope>(json, jsonOptions);
        }
        catch (Exception exception)
        {
            NetworkLogger.Log($"[NET] Deserialize failed: {exception.Message}");
            return null;
        }
    }
}
