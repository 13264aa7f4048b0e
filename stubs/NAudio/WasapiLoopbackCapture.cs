// Stand-in for NAudio's WasapiLoopbackCapture (WASAPI loopback capture of what the default
// speakers play; WASAPI does not exist here). StartRecording raises DataAvailable in real time,
// in chunks of about 10 ms, with the PCM of the WAV file named by the environment variable
// STAGELINK_LOOPBACK_WAV (read with NAudio.Core's WaveFileReader, in that file's WaveFormat),
// played once: when the file ends it goes on with silence. Without the variable it delivers
// silence as 48000 Hz IEEE float stereo, a usual loopback mix format. StopRecording ends the
// chunks and raises RecordingStopped (with no exception) on the capture thread.
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

public sealed class WasapiLoopbackCapture : IDisposable
{
    private readonly WaveFileReader? _file;
    private readonly RealTimePump _pump;

    public WasapiLoopbackCapture()
    {
        string? path = Environment.GetEnvironmentVariable("STAGELINK_LOOPBACK_WAV");
        _file = string.IsNullOrEmpty(path) ? null : new WaveFileReader(path);
        WaveFormat = _file?.WaveFormat ?? WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
        _pump = new RealTimePump(WaveFormat, 0, OnBytesDue,
            () => RecordingStopped?.Invoke(this, new StoppedEventArgs(null)));
    }

    public WaveFormat WaveFormat { get; }

    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording() => _pump.Start();

    public void StopRecording() => _pump.Stop();

    public void Dispose()
    {
        StopRecording();
        _file?.Dispose();
    }

    private void OnBytesDue(int count)
    {
        // What the file no longer fills stays zero: silence.
        var buffer = new byte[count];
        int filled = 0;
        int read;
        while (_file != null && filled < count && (read = _file.Read(buffer, filled, count - filled)) > 0)
        {
            filled += read;
        }

        DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, count));
    }
}
