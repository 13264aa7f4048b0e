using System.Net;
using System.Net.Sockets;
using StageLink.Common.Discovery;

namespace StageLink.Server.Discovery;

/// <summary>
/// Repond aux recherches du poste de controle : ecoute UDP sur <see cref="DiscoveryProtocol.Port"/>
/// et renvoie a l'emetteur de chaque requete valide le nom de ce poste et le port video.
/// </summary>
public sealed class DiscoveryResponder : IDisposable
{
    private readonly byte[] _response;
    private UdpClient? _udp;
    private volatile bool _disposed;

    /// <summary>Raised (on a background thread) with the sender of each valid request.</summary>
    public event EventHandler<IPEndPoint>? RequestReceived;

    public DiscoveryResponder(int videoPort, string machineName)
    {
        _response = System.Text.Encoding.UTF8.GetBytes(DiscoveryProtocol.BuildResponse(machineName, videoPort));
    }

    public void Start()
    {
        _udp = new UdpClient(new IPEndPoint(IPAddress.Any, DiscoveryProtocol.Port));
        _ = Task.Run(() => ReceiveLoopAsync(_udp));
    }

    private async Task ReceiveLoopAsync(UdpClient udp)
    {
        while (true)
        {
            UdpReceiveResult request;
            try
            {
                request = await udp.ReceiveAsync().ConfigureAwait(false);
            }
            catch
            {
                // Dispose ends the loop; an error such as an ICMP reply to an earlier answer does not.
                if (_disposed) return;
                continue;
            }

            if (System.Text.Encoding.UTF8.GetString(request.Buffer) != DiscoveryProtocol.RequestMagic) continue;
            try
            {
                await udp.SendAsync(_response, _response.Length, request.RemoteEndPoint).ConfigureAwait(false);
                RequestReceived?.Invoke(this, request.RemoteEndPoint);
            }
            catch
            {
            }
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _udp?.Dispose();
    }
}
