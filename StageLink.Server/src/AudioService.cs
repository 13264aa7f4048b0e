/*
 * Captures system audio and streams it to the connected client through AudioServer. The capture
 * callback pushes each chunk into a bounded queue and releases a semaphore. A background worker
 * waits on that semaphore, takes one chunk at a time and sends it as a frame. After a start or a
 * new client connection, the worker first sends a format-info frame. Start only opens the network
 * server. StartActiveResources and StopActiveResources create and tear down the capture and the
 * worker under a lock, so repeated calls are ignored.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using StageLink.Common.Log;
using StageLink.Common.Protocol;
using StageLink.Server.Audio;
using StageLink.Server.Net;
using StageLink.Server.Security;

namespace StageLink.Server;

public sealed class AudioService : IDisposable
{
    /// <summary>
    /// This is the cap on queued chunks. When a 51st chunk arrives, the oldest chunk is dropped, so
    /// the queue keeps the newest 50.
    /// </summary>
    private const int MaxQueuedChunks = 50;

    private readonly object _resourceLock = new();
    private readonly object _queueLock = new();
    private readonly Queue<byte[]> _queue = new();
    private readonly SemaphoreSlim _signal = new(0);
    private readonly AudioServer _audioServer;

    private AudioCapture? _capture;
    private Thread? _workerThread;
    private bool _activeResourcesRunning;
    private volatile bool _running;
    /// <summary>
    /// Set on client connection and on start, from threads other than the worker. The worker reads
    /// and clears it to send format info before the next audio frame.
    /// </summary>
    private volatile bool _formatPending;

    public event EventHandler<string>? StatusChanged;
    public event EventHandler<string>? ClientConnected;
    public event EventHandler? ClientDisconnected;

    public AudioService(int port, PairingManager pairing)
    {
        _audioServer = new AudioServer(port, pairing);
        // A new client must learn the sample format before it receives audio, so a connection
        // re-arms the format frame.
        _audioServer.ClientConnected += (_, ep) =>
        {
            _formatPending = true;
            ClientConnected?.Invoke(this, ep);
        };
        _audioServer.ClientDisconnected += (_, _) => ClientDisconnected?.Invoke(this, EventArgs.Empty);
    }

    public void Start()
    {
        _audioServer.Start();
    }

    public void StartActiveResources()
    {
        lock (_resourceLock)
        {
            if (_activeResourcesRunning)
                return;

            _activeResourcesRunning = true;
            StatusChanged?.Invoke(this, "[AUDIO] START");
            _running = true;
            _formatPending = true;

            _capture = new AudioCapture();
            _capture.ChunkCaptured += OnChunkCaptured;
            _capture.CaptureStopped += (_, msg) => StatusChanged?.Invoke(this, msg);

            // The worker starts before capture, so chunks are drained as soon as they arrive. If
            // capture fails to start, the worker idles until StopActiveResources.
            _workerThread = new Thread(WorkerLoop)
            {
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal,
                Name = "StageLink-Audio"
            };
            _workerThread.Start();

            try
            {
                _capture.Start();
                StatusChanged?.Invoke(this, "[AUDIO] WASAPI START");
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke(this, $"[AUDIO] echec du demarrage : {ex.Message}");
            }
        }
    }

    public void StopActiveResources()
    {
        lock (_resourceLock)
        {
            if (!_activeResourcesRunning)
                return;

            _activeResourcesRunning = false;
            StatusChanged?.Invoke(this, "[AUDIO] STOP requested");
            _running = false;
            // This wakes the worker from its wait, so it sees _running as false without waiting
            // out the 200 ms timeout.
            try { _signal.Release(); } catch (SemaphoreFullException) { }

            // A null worker counts as joined. The join waits at most 2 seconds, and teardown
            // continues either way.
            var joined = _workerThread?.Join(TimeSpan.FromSeconds(2)) ?? true;
            StatusChanged?.Invoke(this, joined
                ? "[AUDIO] worker exited"
                : "[AUDIO] worker exited=FALSE (timeout 2s, thread probablement bloque)");
            _workerThread = null;

            if (_capture is not null)
            {
                _capture.ChunkCaptured -= OnChunkCaptured;
                _capture.Dispose();
                _capture = null;
            }

            // Leftover chunks are discarded, so a later start does not send stale audio.
            lock (_queueLock) _queue.Clear();
            StatusChanged?.Invoke(this, "[AUDIO] WASAPI STOPPED");
        }
    }

    public void DisconnectDevice(Guid deviceId)
    {
        _audioServer.DisconnectDevice(deviceId);
    }

    private void OnChunkCaptured(object? sender, byte[] chunk)
    {
        lock (_queueLock)
        {
            _queue.Enqueue(chunk);
            while (_queue.Count > MaxQueuedChunks)
                _queue.Dequeue();
        }

        // There is one release per chunk. After trimming, the count can exceed the queue length;
        // the worker then finds an empty queue and simply loops.
        try { _signal.Release(); } catch (SemaphoreFullException) { }
    }

    private void WorkerLoop()
    {
        while (_running)
        {
            // The 200 ms timeout makes the loop recheck _running even when no chunks arrive.
            if (!_signal.Wait(200))
                continue;

            byte[]? chunk = null;
            lock (_queueLock)
            {
                if (_queue.Count > 0) chunk = _queue.Dequeue();
            }
            if (chunk == null) continue;

            if (_formatPending)
            {
                _formatPending = false;
                var fmt = _capture!.WaveFormat;
                // Format info comes from the capture's wave format. IeeeFloat encoding marks the
                // samples as float; anything else is sent as not float.
                bool isFloat = fmt.Encoding == NAudio.Wave.WaveFormatEncoding.IeeeFloat;
                var info = new AudioFormatInfo(fmt.SampleRate, fmt.Channels, fmt.BitsPerSample, isFloat);
                _audioServer.SendFrame(MessageType.AudioFormatInfo, info.ToBytes());
            }

            _audioServer.SendFrame(MessageType.AudioFrame, chunk);
        }
    }

    public void Dispose()
    {
        // Capture and the worker are stopped before the server is disposed, so nothing sends
        // through a disposed server.
        StopActiveResources();
        _audioServer.Dispose();
    }
}
