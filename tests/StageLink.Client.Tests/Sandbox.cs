using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using StageLink.Common.Protocol;

// The Control's classes share one data folder and the X clipboard: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StageLink.Client.Tests;

/// <summary>
/// Every test process gets its own data folder (Mono reads XDG_DATA_HOME at each lookup) and
/// sound output file before any Control class resolves them, so no real user's data is touched.
/// </summary>
internal static class Sandbox
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "sl-client-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string WaveOut = Path.Combine(Root, "waveout.raw");
    public const int TimeoutMs = 20000;

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("STAGELINK_WAVEOUT_FILE", WaveOut);
    }

    /// <summary>A loopback port free at this moment, with the next <paramref name="following"/> free too.</summary>
    public static int FreePort(int following = 0)
    {
        while (true)
        {
            var probes = new List<TcpListener>();
            try
            {
                var first = new TcpListener(IPAddress.Any, 0);
                first.Start();
                probes.Add(first);
                var port = ((IPEndPoint)first.LocalEndpoint).Port;
                for (var i = 1; i <= following; i++)
                {
                    var next = new TcpListener(IPAddress.Any, port + i);
                    next.Start();
                    probes.Add(next);
                }
                return port;
            }
            catch (SocketException)
            {
            }
            finally
            {
                probes.ForEach(p => p.Stop());
            }
        }
    }

    /// <summary>Accepts one connection within the timeout, reads time out too.</summary>
    public static TcpClient Accept(this TcpListener listener)
    {
        var accept = listener.AcceptTcpClientAsync();
        Assert.True(accept.Wait(TimeoutMs), "nobody connected");
        accept.Result.ReceiveTimeout = TimeoutMs;
        return accept.Result;
    }

    public static void Write(this Stream stream, MessageType type, byte[] payload, uint sequence = 0) => MessageFramer.WriteMessage(stream, type, sequence, payload);

    public static (MessageType Type, byte[] Payload) Read(this Stream stream)
    {
        Assert.True(MessageFramer.TryReadMessage(stream, out var type, out _, out var payload), "the connection closed");
        return (type, payload);
    }

    /// <summary>Runs the window's messages until the condition holds, failing after the timeout.</summary>
    public static void PumpUntil(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.ElapsedMilliseconds < TimeoutMs, "condition not reached in time");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>Waits (without a window) until the condition holds, failing after the timeout.</summary>
    public static void WaitUntil(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.ElapsedMilliseconds < TimeoutMs, "condition not reached in time");
            Thread.Sleep(20);
        }
    }

    /// <summary>A private field of a Control class, as the class itself holds it.</summary>
    public static T Field<T>(this object owner, string name)
        => (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    public static void SetField(this object owner, string name, object value)
        => owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(owner, value);

    public static object? Call(this object owner, string name, params object?[] args)
        => owner.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(owner, args);

    public static byte[] Jpeg(int width, int height)
    {
        using var bitmap = new Bitmap(width, height);
        using (var g = Graphics.FromImage(bitmap)) g.Clear(Color.OrangeRed);
        using var ms = new MemoryStream();
        bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
        return ms.ToArray();
    }
}
