using System.Reflection;
using System.Runtime.CompilerServices;

// Both programs share one data folder root, the fixed ports and the X clipboard: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StageLink.Integration.Tests;

/// <summary>
/// The test process gets its own data folders (Host and Control each keep theirs under
/// XDG_DATA_HOME), temp folder, input log, loopback sound and sound output before any class of the
/// two programs resolves them, so no real user's data is read or written.
/// </summary>
internal static class Sandbox
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "sl-integration-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string InputLog = Path.Combine(Root, "input.log");
    public static readonly string WaveOut = Path.Combine(Root, "waveout.raw");
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    /// <summary>What the Host's speakers play (its loopback capture): 30 s of 16-bit mono at 8000 Hz, a ramp.</summary>
    public static readonly byte[] Sound = Enumerable.Range(0, 480_000).Select(i => (byte)(i * 7)).ToArray();

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        AppDomain.CurrentDomain.DomainUnload += (_, _) =>
        {
            try { Directory.Delete(Root, recursive: true); } catch { }
        };
        var wav = Path.Combine(Root, "loopback.wav");
        using (var w = new BinaryWriter(File.Create(wav)))
        {
            w.Write("RIFF"u8.ToArray()); w.Write(36 + Sound.Length); w.Write("WAVEfmt "u8.ToArray());
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8.ToArray()); w.Write(Sound.Length); w.Write(Sound);
        }
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("TMPDIR", Path.Combine(Root, "tmp"));
        Directory.CreateDirectory(Path.Combine(Root, "tmp"));
        Environment.SetEnvironmentVariable("STAGELINK_INPUT_LOG", InputLog);
        Environment.SetEnvironmentVariable("STAGELINK_LOOPBACK_WAV", wav);
        Environment.SetEnvironmentVariable("STAGELINK_WAVEOUT_FILE", WaveOut);
        // Each program reads each connection on a pool thread; both run in this one process.
        ThreadPool.SetMinThreads(64, 64);
        // Windows Forms first starts on the window thread: Mono's X11 layer answers clipboard
        // requests on the thread that started it, which must keep a message loop.
        _ = Desk.Shared;
    }

    /// <summary>A loopback port free at this moment, for the classes that take one.</summary>
    public static int FreePort()
    {
        var probe = new TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>Polls a condition (for effects that raise no event) until true or the timeout.</summary>
    public static void Eventually(Func<bool> condition, string what)
    {
        var end = DateTime.UtcNow + Timeout;
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, what + ": not reached in time");
            Thread.Sleep(50);
        }
    }

    public static T Take<T>(this System.Collections.Concurrent.BlockingCollection<T> events, string what)
    {
        Assert.True(events.TryTake(out var item, Timeout), "no " + what);
        return item;
    }

    /// <summary>A private field of one of the programs' classes, as the class itself holds it.</summary>
    public static T Field<T>(this object owner, string name)
        => (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    public static object? Call(this object owner, string name, params object?[] args)
        => owner.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(owner, args);

    public static string[] InputLines() => File.Exists(InputLog) ? File.ReadAllLines(InputLog) : [];

    public static byte[] ReadShared(string path)
    {
        if (!File.Exists(path)) return [];
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var ms = new MemoryStream();
        file.CopyTo(ms);
        return ms.ToArray();
    }
}
