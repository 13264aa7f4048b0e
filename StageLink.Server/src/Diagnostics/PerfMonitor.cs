using System.Diagnostics;

namespace StageLink.Server.Diagnostics;

/// <summary>Mesure du process toutes les secondes : CPU (% de toute la machine), memoire (Mo)
/// et images capturees par seconde.</summary>
public sealed record PerfSnapshot(double CpuPercent = 0, double MemoryMb = 0, double CapturedFps = 0);

public sealed class PerfMonitor : IDisposable
{
    private readonly Timer _timer;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private TimeSpan _lastCpu;
    private TimeSpan _lastAt;
    private int _framesSinceLast;

    public event EventHandler<PerfSnapshot>? Sampled;

    public PerfMonitor()
    {
        // The baseline CPU time is taken at construction, which matches _lastAt of zero on the
        // stopwatch just started.
        using (var process = Process.GetCurrentProcess()) _lastCpu = process.TotalProcessorTime;
        _timer = new Timer(_ => Sample(), null, 1000, 1000);
    }

    public void NotifyFrameCaptured() => Interlocked.Increment(ref _framesSinceLast);

    private void Sample()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            var cpu = process.TotalProcessorTime;
            var now = _clock.Elapsed;
            var seconds = (now - _lastAt).TotalSeconds;
            if (seconds <= 0) return;
            // For example, 0.5 s of CPU over 1 s on 4 cores gives 0.5 / 1 / 4 × 100 = 12.5%.
            var cpuPercent = (cpu - _lastCpu).TotalSeconds / seconds / Environment.ProcessorCount * 100;
            // Swapping the counter to zero keeps the frames the capture thread counts during the
            // sample.
            var fps = Interlocked.Exchange(ref _framesSinceLast, 0) / seconds;
            _lastCpu = cpu;
            _lastAt = now;
            Sampled?.Invoke(this, new PerfSnapshot(cpuPercent, process.WorkingSet64 / 1024.0 / 1024.0, fps));
        }
        catch
        {
        }
    }

    public void Dispose() => _timer.Dispose();
}
