// Part of the stand-ins for the two Windows sound devices (WasapiLoopbackCapture, WaveOutEvent):
// the device clock. A background thread that, about every 10 ms, hands on how many bytes of a
// format real time has made due since Start (plus a lead, in whole blocks), then runs an end
// action on that thread once stopped.
using System.Diagnostics;

namespace NAudio.Wave;

internal sealed class RealTimePump(WaveFormat format, int leadBytes, Action<int> onBytesDue, Action? onStopped)
{
    private Thread? _thread;
    private volatile bool _running;

    public void Start()
    {
        if (_thread != null)
        {
            return;
        }

        _running = true;
        _thread = new Thread(Run) { IsBackground = true, Name = "stand-in sound device" };
        _thread.Start();
    }

    /// <summary>Waits for the thread to end, unless called from it (from a handler it runs).</summary>
    public void Stop()
    {
        _running = false;
        if (_thread != null && _thread != Thread.CurrentThread)
        {
            _thread.Join();
        }

        _thread = null;
    }

    private void Run()
    {
        var clock = Stopwatch.StartNew();
        long handedOn = 0;
        while (_running)
        {
            Thread.Sleep(10);
            long due = (long) (clock.Elapsed.TotalSeconds * format.AverageBytesPerSecond) + leadBytes;
            due -= due % format.BlockAlign;
            if (due > handedOn)
            {
                onBytesDue((int) (due - handedOn));
                handedOn = due;
            }
        }

        onStopped?.Invoke();
    }
}
