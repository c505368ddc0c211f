/*
 * Holds the host-or-join choice, host address and port for networked play.
 */
namespace Common;

public sealed class NetworkSetupResult
{
    public bool IsHost { get; set; }
    public string HostAddress { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 7777;
}
