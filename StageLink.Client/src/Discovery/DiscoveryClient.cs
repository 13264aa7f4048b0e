using StageLink.Common.Discovery;
using StageLink.Client.Core;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
namespace StageLink.Client.Discovery;

/// <summary>
/// Finds StageLink servers over UDP by per-adapter directed broadcasts plus unicast sweeps of small
/// subnets; results are keyed by "ip:tcpPort", so repeated replies overwrite rather than duplicate.
/// </summary>
public static class DiscoveryClient
{
    private readonly record struct LanCandidate(IPAddress LocalAddress, IPAddress Mask, IPAddress DirectedBroadcast, bool IsPreferredType, bool IsApipa);

    /// <summary>
    /// Broadcast salvos at 0, 250 and 600 ms; each delay is waited before its salvo, not
    /// cumulative, so later salvos only help if timeout is long enough to reach them.
    /// </summary>
    private static readonly int[] SalvoDelaysMs = [0, 250, 600];

    // Guard de seguridad: evita barridos /0-/21 gigantescos (códigos de interfaz extraños o VPN).
    // Redes más anchas no son un caso realista de LAN doméstica/co-trabajo.
    private const int MaxSweepPrefixLength = 22;

    /// <summary>
    /// Descubre servidores StageLink por UDP de varias maneras a la vez:
    ///
    /// 1. Un socket en 0.0.0.0 que escucha respuestas y lanza el barrido unicast.
    /// 2. Un socket propio enlazado a la IP real de CADA interfaz (no a la dirección de
    ///    broadcast) que envía al mismo tiempo que el socket general. Esto evita que el
    ///    sistema operativo elija una interfaz distinta para el tráfico broadcast y las
    ///    respuestas del servidor no lleguen nunca al socket general (problema clásico en
    ///    PCs Windows con varios adaptadores, especialmente Wi-Fi + VMware o VPN).
    /// 3. Un barrido (sweep) de unicast sobre cada subred IPv4 LAN, para que el
    ///    descubrimiento siga funcionando en redes donde el tráfico broadcast/multicast
    ///    está bloqueado pero los paquetes unicast sí pasan.
    /// </summary>
    public static async Task<List<DiscoveredServer>> DiscoverAsync(TimeSpan timeout)
    {
        // Concurrent because every receive loop writes into it at the same time.
        ConcurrentDictionary<string, DiscoveredServer> found = new();
        byte[] request = Encoding.UTF8.GetBytes(DiscoveryProtocol.RequestMagic);

        // Socket principal en "any" (construye el paquete el SO).
        UdpClient? generalSocket = null;
        try
        {
            generalSocket = new UdpClient();
            // Binding to port 0 lets the OS pick an ephemeral port; replies come back to that
            // port, so the same socket must both send the sweep and listen.
            generalSocket.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
        }
        catch
        {
            // If the general socket fails, discovery still runs with the per-interface sockets
            // alone, but no unicast sweep is sent.
            generalSocket?.Dispose();
            generalSocket = null;
        }

        // Una tanda de paquetes dirigida a cada LAN física real.
        // El socket de cada interfaz se enlaza explícitamente a la IP de esa interfaz, para
        // forzar la ruta. Si no se hace así en Windows, el tráfico puede salir por la
        // interfaz equivocada y perderse.
        var lanInterfaces = EnumerateLanInterfaces();
        var interfaceSockets = new List<(UdpClient Socket, IPAddress Directed)>();
        foreach (var iface in lanInterfaces)
        {
            UdpClient? socket = null;
            try
            {
                socket = new UdpClient();
                socket.EnableBroadcast = true;
                // Binding to the interface address rather than Any pins the outgoing route to this
                // adapter.
                socket.Client.Bind(new IPEndPoint(iface.LocalAddress, 0));
                interfaceSockets.Add((socket, iface.DirectedBroadcast));
            }
            catch
            {
                // adaptador no utilizable, se omite
                socket?.Dispose();
            }
        }

        // With no socket at all this returns an empty list immediately instead of waiting out the
        // timeout.
        if (generalSocket is null && interfaceSockets.Count == 0)
        {
            // Nada que enviar ni escuchar: devolvemos lo que ya hubiera.
            return found.Values.ToList();
        }

        try
        {
            using CancellationTokenSource cts = new(timeout);
            var receiveTasks = new List<Task>();
            if (generalSocket is not null)
            {
                receiveTasks.Add(ReceiveLoopAsync(generalSocket, found, cts.Token));
            }

            receiveTasks.AddRange(interfaceSockets.Select(entry =>
                ReceiveLoopAsync(entry.Socket, found, cts.Token)));

            var sendTask = SendAllAsync(generalSocket, interfaceSockets, lanInterfaces, request,
                                        cts.Token);

            try
            {
                // Receive loops only stop on cancellation, so this normally returns only after the
                // full timeout, even when servers answered early.
                await Task.WhenAll(receiveTasks.Append(sendTask)).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Tiempo agotado: normal, siempre terminamos esperando el timeout.
            }
            catch { /* socket cerrado o error de red; no es un fallo del descubrimiento */ }
        }
        finally
        {
            // Disposing here also ends any ReceiveAsync still pending after its loop gave up
            // waiting.
            generalSocket?.Dispose();
            foreach (var entry in interfaceSockets)
            {
                entry.Socket.Dispose();
            }
        }

        return found.Values.ToList();
    }

    /// <summary>
    /// Lanza las salvas de mensajes de descubrimiento (inmediata y un par de
    /// repeticiones más a lo largo del tiempo) mientras se reciben respuestas.
    /// </summary>
    private static async Task SendAllAsync(
        UdpClient? generalSocket,
        List<(UdpClient Socket, IPAddress Directed)> interfaceSockets,
        List<LanCandidate> lanInterfaces,
        byte[] request,
        CancellationToken token)
    {
        // En paralelo con las salvas generales, un barrido unicast por cada subred LAN.
        Task sweepTask = generalSocket is not null
            ? Task.WhenAll(EnumerateLocalSubnetHosts(lanInterfaces).Select(
                host => TrySendAsync(generalSocket, request, new IPEndPoint(host, DiscoveryProtocol.Port))))
            : Task.CompletedTask;

        foreach (int delayMs in SalvoDelaysMs)
        {
            // Cancellation stops further salvos, but a salvo already started still completes.
            if (token.IsCancellationRequested) break;
            if (delayMs > 0)
            {
                try { await Task.Delay(delayMs, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }

            // Each per-interface socket sends only to the directed broadcast of its own adapter.
            await Task.WhenAll(interfaceSockets.Select(
                entry => TrySendAsync(entry.Socket, request, new IPEndPoint(entry.Directed, DiscoveryProtocol.Port)))).ConfigureAwait(false);
        }

        // Awaited last so the sweep, started before the salvos, runs concurrently with them.
        await sweepTask.ConfigureAwait(false);
    }

    private static async Task ReceiveLoopAsync(
        UdpClient socket,
        ConcurrentDictionary<string, DiscoveredServer> found,
        CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            Task<UdpReceiveResult> receiveTask;
            Task completed;
            try
            {
                receiveTask = socket.ReceiveAsync();
                // WhenAny with an infinite delay lets cancellation end the wait; the raw
                // ReceiveAsync call takes no token.
                completed = await Task.WhenAny(receiveTask, Task.Delay(Timeout.Infinite, token))
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch
            {
                // Any socket error ends this socket's loop only; the other loops keep receiving.
                break;
            }

            if (completed != receiveTask)
            {
                // El tiempo de descubrimiento ha terminado. No esperamos el Receive pendiente.
                break;
            }

            UdpReceiveResult result;
            try
            {
                result = receiveTask.Result;
            }
            catch
            {
                break;
            }

            // Datagrams that do not parse as a response, including stray traffic, are ignored.
            if (DiscoveryProtocol.TryParseResponse(Encoding.UTF8.GetString(result.Buffer),
                                                   out string name,
                                                   out int tcpPort))
            {
                IPAddress ip = result.RemoteEndPoint.Address;
                // The address comes from the packet source, not the payload, so the entry is
                // whatever address the reply arrived from.
                found[$"{ip}:{tcpPort}"] = new DiscoveredServer(name, ip, tcpPort);
            }
        }
    }

    private static async Task TrySendAsync(UdpClient udp, byte[] request, IPEndPoint destination)
    {
        try
        {
            await udp.SendAsync(request, request.Length, destination).ConfigureAwait(false);
        }
        catch { /* red caída o destino inalcanzable, se ignora el error */ }
    }

    private static List<LanCandidate> EnumerateLanInterfaces()
    {
        var candidates = CollectLanCandidates();

        // Preference order: non-APIPA Ethernet/Wi-Fi, then any non-APIPA, then everything
        // including APIPA so that link-local-only networks still get probed.
        var preferred = candidates
            .Where(c => c.IsPreferredType && !c.IsApipa)
            .ToList();
        if (preferred.Count > 0)
        {
            return preferred;
        }

        // Alternativa: cualquier subred real que no sea APIPA (169.254/16),
        // por si la LAN física se expone como un tipo no estándar.
        var nonApipa = candidates.Where(c => !c.IsApipa).ToList();
        return nonApipa.Count > 0 ? nonApipa : candidates;
    }

    private static List<LanCandidate> CollectLanCandidates()
    {
        var result = new List<LanCandidate>();

        foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;

            bool preferredType = ni.NetworkInterfaceType is NetworkInterfaceType.Ethernet
                or NetworkInterfaceType.Wireless80211;

            foreach (UnicastIPAddressInformation unicast in ni.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;

                // IPv4Mask puede ser nulo en algunas plataformas.
                var maskAddress = unicast.IPv4Mask;
                if (maskAddress is null) continue;

                uint mask = BinaryPrimitives.ReadUInt32BigEndian(maskAddress.GetAddressBytes());
                if (mask == 0) continue;

                uint localAddr = BinaryPrimitives.ReadUInt32BigEndian(unicast.Address.GetAddressBytes());
                if (localAddr == 0) continue;
                if ((localAddr & 0xFF000000) == 0x7F000000) continue;      // loopback 127.0.0.0/8

                bool isApipa = (localAddr & 0xFFFF0000u) == 0xA9FE0000u;   // 169.254.0.0/16 (APIPA)

                uint directedBroadcast = localAddr | ~mask;
                byte[] broadcastBytes = new byte[4];
                BinaryPrimitives.WriteUInt32BigEndian(broadcastBytes, directedBroadcast);
                var directedBroadcastAddress = new IPAddress(broadcastBytes);

                result.Add(new LanCandidate(unicast.Address, maskAddress, directedBroadcastAddress, preferredType, isApipa));
            }
        }

        return result;
    }

    /// <summary>
    /// Enumera cada host real de las subredes LAN (excluyendo la dirección de red y la de
    /// broadcast de cada uno). Se omiten subredes tan grandes que barrerlas enteras sería
    /// absurdo (ejemplo: un adaptador virtual o una red corporativa con /8).
    /// El barrido está limitado por lo tanto a como mucho la capacidad /22 (1 022 hosts).
    /// </summary>
    private static IEnumerable<IPAddress> EnumerateLocalSubnetHosts(List<LanCandidate> lanInterfaces)
    {
        foreach (var iface in lanInterfaces)
        {
            uint mask = BinaryPrimitives.ReadUInt32BigEndian(iface.Mask.GetAddressBytes());
            // The popcount equals the prefix length only for a contiguous mask, as subnet masks
            // normally are.
            int prefix = BitOperations.PopCount(mask);

            // Prefijo menor de 22 (bastantes /0-/15 y cualquier otra subred gigante) se omite:
            // /15 son 131 070 hosts — ya es ridículo para un barrido.
            if (prefix is < MaxSweepPrefixLength or >= 31)
            {
                continue;
            }

            uint localAddr = BinaryPrimitives.ReadUInt32BigEndian(iface.LocalAddress.GetAddressBytes());
            uint network = localAddr & mask;
            // For /24, ~mask is 255, so i runs 1..254 and skips .0 and .255.
            uint hostCount = ~mask; // último índice de host (máscara invertida)

            // Recorre direcciones de host de la subred, excluyendo dirección de red (todo 0s dentro
            // de la parte de host) y dirección de broadcast (todo 1s dentro de la parte de host).
            for (uint i = 1; i < hostCount; i++)
            {
                uint ip = network | i;
                byte[] bytes = new byte[4];
                BinaryPrimitives.WriteUInt32BigEndian(bytes, ip);
                // Lazy: every host of all subnets yields a send task, and they are created at once
                // by Select before WhenAll.
                yield return new IPAddress(bytes);
            }
        }
    }
}
