using System.Diagnostics;
using System.Drawing.Imaging;

namespace StageLink.Server.Capture;

/// <summary>
/// Capture de l'ecran principal par GDI+ (Graphics.CopyFromScreen) au rythme cible, sur un
/// thread dedie. Chaque image est remise par <see cref="FrameCaptured"/>, dont l'abonne possede
/// alors la reference.
/// </summary>
public sealed class MonitorCapture : IDisposable
{
    private readonly Action<string> _log;
    private readonly object _lock = new();
    private volatile int _fps;
    private Thread? _thread;
    private volatile bool _running;

    public event EventHandler<CapturedFrame>? FrameCaptured;

    public MonitorCapture(int fps, Action<string> log)
    {
        // Clamped to at least 1, since the loop divides one second by it.
        _fps = Math.Max(1, fps);
        _log = log;
    }

    public void SetTargetFps(int fps) => _fps = Math.Max(1, fps);

    public void Start()
    {
        lock (_lock)
        {
            // A second Start while running does nothing.
            if (_thread is not null) return;
            _running = true;
            _thread = new Thread(CaptureLoop) { IsBackground = true, Name = "StageLink-Capture" };
            _thread.Start();
        }
        _log($"capture demarree (ecran principal, GDI, {_fps} fps)");
    }

    public void Stop()
    {
        Thread? thread;
        lock (_lock)
        {
            thread = _thread;
            // Clearing the thread under the lock lets a later Start create a new one.
            _thread = null;
            _running = false;
        }
        // Waits at most two seconds, so a copy still in progress may finish after Stop returns.
        thread?.Join(TimeSpan.FromSeconds(2));
    }

    private void CaptureLoop()
    {
        var clock = Stopwatch.StartNew();
        var previous = TimeSpan.Zero;
        var next = TimeSpan.Zero;
        while (_running)
        {
            // Read on every tick, so SetTargetFps applies from the next frame.
            var period = TimeSpan.FromSeconds(1.0 / _fps);
            var wait = next - clock.Elapsed;
            if (wait > TimeSpan.Zero) Thread.Sleep(wait);
            var start = clock.Elapsed;
            // A copy that overran the period makes the loop skip the ticks it missed.
            var skipped = next > TimeSpan.Zero ? Math.Max(0, (int)((start - next).Ticks / period.Ticks)) : 0;
            // At 30 fps the period is 33.3 ms, and a copy starting 70 ms past its slot counts 2
            // skipped ticks. The next slot is measured from this start, not from the missed one.
            next = start + period;

            Bitmap? bitmap = null;
            try
            {
                var bounds = Screen.PrimaryScreen.Bounds;
                bitmap = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
                }
            }
            catch (Exception ex)
            {
                bitmap?.Dispose();
                _log($"echec de capture : {ex.Message}");
                // A failed copy yields no frame and leaves previous unchanged, so the next frame's
                // delta spans the gap.
                continue;
            }

            var captured = clock.Elapsed;
            var frame = new CapturedFrame(bitmap, DateTime.UtcNow, (captured - start).TotalMilliseconds,
                previous == TimeSpan.Zero ? 0 : (start - previous).TotalMilliseconds, skipped);
            previous = start;
            // With no subscriber the frame is released here; otherwise releasing it falls to the
            // handler.
            if (FrameCaptured is { } handler) handler(this, frame);
            else frame.Dispose();
        }
    }

    public void Dispose() => Stop();
}
