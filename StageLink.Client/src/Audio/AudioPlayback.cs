/*
 * Plays raw audio chunks through NAudio. Configure builds a one-second buffer and a started output
 * device for a format, AddChunk feeds bytes into that buffer, and Stop tears both down. Mute maps
 * to volume 0 and is reapplied on each Configure.
 */
using NAudio.Wave;

namespace StageLink.Client.Audio;

public sealed class AudioPlayback : IDisposable
{
    private WaveOutEvent? _output;
    private BufferedWaveProvider? _buffer;
    private bool _muted;

    public bool Muted
    {
        get => _muted;
        set
        {
            _muted = value;
            if (_output != null)
            {
                _output.Volume = value ? 0f : 1f;
            }
        }
    }

    public void Configure(WaveFormat format)
    {
        Stop();

        // When the buffer is full, incoming samples are dropped instead of throwing.
        _buffer = new BufferedWaveProvider(format)
        {
            BufferDuration = TimeSpan.FromSeconds(1),
            DiscardOnBufferOverflow = true
        };

        _output = new WaveOutEvent { DesiredLatency = 150 };
        _output.Init(_buffer);
        _output.Volume = _muted ? 0f : 1f;
        _output.Play();
    }

    public void AddChunk(byte[] data)
    {
        // Chunks that arrive before Configure or after Stop are dropped.
        if (_buffer == null)
        {
            return;
        }
        try
        {
            _buffer.AddSamples(data, 0, data.Length);
        }
        catch
        {
            // Format incoherent : chunk ignore.
        }
    }

    public void Stop()
    {
        _output?.Stop();
        _output?.Dispose();
        _output = null;
        _buffer = null;
    }

    public void Dispose() => Stop();
}
