// Stand-in for NAudio's WaveOutEvent (playback on the default waveOut device; winmm does not exist
// here). While playing it reads its IWaveProvider in real time, keeping DesiredLatency
// milliseconds read ahead as a device's queued buffers do, and appends the bytes read to the file
// named by the environment variable STAGELINK_WAVEOUT_FILE (discarded without it). With Volume 0
// it writes zeros in their place; any other volume writes the bytes as read.
namespace NAudio.Wave;

public sealed class WaveOutEvent : IDisposable
{
    private IWaveProvider? _source;
    private RealTimePump? _pump;
    private Stream? _output;

    public int DesiredLatency { get; set; } = 300;
    public float Volume { get; set; } = 1f;

    public void Init(IWaveProvider waveProvider) => _source = waveProvider;

    public void Play()
    {
        if (_pump != null)
        {
            return;
        }

        string? path = Environment.GetEnvironmentVariable("STAGELINK_WAVEOUT_FILE");
        _output = string.IsNullOrEmpty(path) ? Stream.Null : new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        WaveFormat format = _source!.WaveFormat;
        _pump = new RealTimePump(format, (int) ((long) format.AverageBytesPerSecond * DesiredLatency / 1000), OnBytesDue, null);
        _pump.Start();
    }

    public void Stop()
    {
        _pump?.Stop();
        _pump = null;
        _output?.Dispose();
        _output = null;
    }

    public void Dispose() => Stop();

    private void OnBytesDue(int count)
    {
        var buffer = new byte[count];
        int read = _source!.Read(buffer, 0, count);
        if (Volume == 0f)
        {
            Array.Clear(buffer, 0, read);
        }

        _output!.Write(buffer, 0, read);
        _output.Flush();
    }
}
