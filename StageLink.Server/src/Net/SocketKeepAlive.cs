using System.Net.Sockets;

namespace StageLink.Server.Net;

/// <summary>
/// Shared TCP keep-alive tuning applied to accepted control and video
/// connections, so a dead peer is detected within a few seconds.
/// </summary>
internal static class SocketKeepAlive
{
    public static void Apply(TcpClient client)
    {
        try
        {
            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            // With these settings a silent peer is dropped after about 2 + 3 × 1 = 5 s of idle
            // time.
            client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 2); // idle time before the first probe: 2 s
            client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 1); // interval between probes: 1 s
            client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 3); // probes before giving up: 3
        }
        catch
        {
            // Best effort — never blocks a connection from being accepted.
        }
    }
}
