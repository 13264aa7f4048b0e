using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace StageLink.Server.Audio;

/// <summary>
/// Captures the system's playback audio stream (post-mixer, pre-output) via
/// WASAPI loopback. All system sounds — media, notifications, calls — flow
/// through the loopback on the default render device.
/// </summary>
public sealed class AudioCapture : IDisposable
{
    private readonly WasapiLoopbackCapture _capture;
    private bool _disposed;

    public event EventHandler<byte[]>? ChunkCaptured;

    /// <summary>
    /// Raised (on the capture thread) when WASAPI reports the recording ended
    /// with an exception — e.g. the default render device was removed or its
    /// format changed. Stops also raised by a deliberate Dispose are suppressed.
    /// </summary>
    public event EventHandler<string>? CaptureStopped;

    /// <summary>
    /// Native format of the loopback stream (the default device's mix format).
    /// </summary>
    public WaveFormat WaveFormat => _capture.WaveFormat;

    public AudioCapture()
    {
        _capture = new WasapiLoopbackCapture();
        _capture.DataAvailable += OnDataAvailable;
        _capture.RecordingStopped += OnRecordingStopped;
    }

    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        if (e.BytesRecorded == 0)
            return;

        // WASAPI reuses its buffer between callbacks, so subscribers get a private copy sized to
        // the bytes actually recorded; empty callbacks raise nothing.
        var copy = new byte[e.BytesRecorded];
        Buffer.BlockCopy(e.Buffer, 0, copy, 0, e.BytesRecorded);
        ChunkCaptured?.Invoke(this, copy);
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
        // A stop without an exception is a normal stop and is never reported.
        if (e.Exception != null && !_disposed)
            CaptureStopped?.Invoke(this, e.Exception.Message);
    }

    public void Start() => _capture.StartRecording();

    public void Dispose()
    {
        // Set before stopping so the RecordingStopped raised by this deliberate stop is not
        // reported through CaptureStopped.
        _disposed = true;
        // Stopping may throw if the device is already gone; disposal continues regardless.
        try { _capture.StopRecording(); } catch { }
        _capture.DataAvailable -= OnDataAvailable;
        _capture.RecordingStopped -= OnRecordingStopped;
        _capture.Dispose();
    }
}
