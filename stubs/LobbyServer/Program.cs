// Stand-in for the game's lobby and relay server, for local play and tests.
// Usage: LobbyServer [--port N]   (default 7780, listens on 127.0.0.1)

int port = 7780;
int portIndex = Array.IndexOf(args, "--port");
if (portIndex >= 0 && portIndex + 1 < args.Length)
    port = int.Parse(args[portIndex + 1]);

using var server = new LobbyServer.Server(port);
server.Start();
Console.WriteLine($"Lobby server listening on 127.0.0.1:{server.Port}");
await Task.Delay(Timeout.Infinite);
