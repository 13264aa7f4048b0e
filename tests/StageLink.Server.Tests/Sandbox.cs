using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using StageLink.Common.Protocol;
using StageLink.Server.Security;

// The Host's classes share one data folder, one demo state and the X clipboard: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StageLink.Server.Tests;

/// <summary>
/// Every test process gets its own data folder (Mono reads XDG_DATA_HOME at each lookup) and input
/// log before any Host class resolves them, so no real user's data is read or written.
/// </summary>
internal static class Sandbox
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "sl-server-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string InputLog = Path.Combine(Root, "input.log");
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        AppDomain.CurrentDomain.DomainUnload += (_, _) =>
        {
            try { Directory.Delete(Root, recursive: true); } catch { }
        };
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("STAGELINK_INPUT_LOG", InputLog);
        // The Host reads each connection on a pool thread; the tests open many in one process.
        ThreadPool.SetMinThreads(64, 64);
        // Windows Forms first starts on the window thread: Mono's X11 layer answers clipboard
        // requests on the thread that started it, which must keep a message loop.
        _ = UiThread.Shared;
    }

    public static string DataDirectory => Path.Combine(Root, "data", "Maestro", "StageLink", "Server");

    /// <summary>A loopback port free at this moment, for the classes that take one.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Authorizes a new device in the pairing store, as a completed pairing leaves it.</summary>
    public static (Guid Id, byte[] Key) Pair(PairingManager pairing)
    {
        var id = Guid.NewGuid();
        var key = new byte[32];
        new Random().NextBytes(key);
        pairing.Store.Authorize(id, key, "test-" + id.ToString()[..4]);
        return (id, key);
    }

    public static void Write(this Stream stream, MessageType type, byte[] payload) => MessageFramer.WriteMessage(stream, type, 0, payload);

    public static (MessageType Type, byte[] Payload) Read(this Stream stream)
    {
        Assert.True(MessageFramer.TryReadMessage(stream, out var type, out _, out var payload), "the Host closed the connection");
        return (type, payload);
    }

    /// <summary>Reads until a message of that type, skipping the others.</summary>
    public static byte[] ReadUntil(this Stream stream, MessageType type)
    {
        var skipped = new List<MessageType>();
        try
        {
            while (true)
            {
                var (t, p) = stream.Read();
                if (t == type) return p;
                skipped.Add(t);
            }
        }
        catch (IOException e)
        {
            throw new IOException($"no {type} (after {string.Join(", ", skipped)})", e);
        }
    }

    public static TcpClient Connect(int port)
    {
        var client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        client.ReceiveTimeout = (int)Timeout.TotalMilliseconds;
        return client;
    }

    /// <summary>True once the connection ends (EOF or reset) within the timeout.</summary>
    public static bool Closes(this TcpClient client)
    {
        try
        {
            var stream = client.GetStream();
            var buffer = new byte[4096];
            while (stream.Read(buffer, 0, buffer.Length) > 0) { }
            return true;
        }
        catch (IOException e) when (e.InnerException is SocketException { SocketErrorCode: not SocketError.WouldBlock and not SocketError.TimedOut })
        {
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>Polls a condition (for effects that raise no event) until true or the timeout.</summary>
    public static bool Eventually(Func<bool> condition)
    {
        var end = DateTime.UtcNow + Timeout;
        while (!condition())
        {
            if (DateTime.UtcNow > end) return false;
            Thread.Sleep(50);
        }
        return true;
    }

    public static string[] InputLines() => File.Exists(InputLog) ? File.ReadAllLines(InputLog) : [];
}
