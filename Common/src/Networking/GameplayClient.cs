using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Common.Protocol;

namespace Common.Networking;

/// <summary>
/// TCP client for real-time gameplay communication with the server.
/// Connects to the server's gameplay port (default 7777).
/// </summary>
public sealed class GameplayClient : IDisposable
{
    private TcpClient? _tcp;
    private StreamReader? _reader;
    private StreamWriter? _writer;
    private CancellationTokenSource? _cts;
    private readonly JsonSerializerOptions _jsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>Raised when a world update is received from the server.</summary>
    public event Action<WorldUpdate>? OnWorldUpdate;

    public bool IsConnected => _tcp?.Connected ?? false;

    /// <summary>
    /// Connects to the gameplay server.
    /// </summary>
    public async Task<bool> ConnectAsync(string host, int port)
    {
        try
        {
            _tcp = new TcpClient();
            await _tcp.ConnectAsync(host, port).ConfigureAwait(false);

            var stream = _tcp.GetStream();
            _reader = new StreamReader(stream, Encoding.UTF8, leaveOpen: true);
            _writer = new StreamWriter(stream, Encoding.UTF8, leaveOpen: true) { AutoFlush = true };

            _cts = new CancellationTokenSource();
            _ = Task.Run(() => ReceiveLoop(_cts.Token));

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Sends a game command to the server.
    /// </summary>
    public async Task SendCommandAsync(GameCommand command)
    {
        if (_writer == null) return;
        var json = JsonSerializer.Serialize(command, _jsonOpts);
        await _writer.WriteLineAsync(json).ConfigureAwait(false);
    }

    private async Task ReceiveLoop(CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested && _reader != null)
            {
                var line = await _reader.ReadLineAsync(token);
                if (line == null) break; // server disconnected

                var update = JsonSerializer.Deserialize<WorldUpdate>(line, _jsonOpts);
                if (update != null)
                    OnWorldUpdate?.Invoke(update);
            }
        }
        catch (OperationCanceledException) { }
        catch { }
    }

    public void Disconnect()
    {
        _cts?.Cancel();
        _writer?.Dispose();
        _reader?.Dispose();
        _tcp?.Dispose();
        _tcp = null;
    }

    public void Dispose()
    {
        Disconnect();
    }
}
