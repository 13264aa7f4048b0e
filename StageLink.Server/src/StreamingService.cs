using System.Diagnostics;
using StageLink.Common.Protocol;
using StageLink.Server.Capture;
using StageLink.Server.Diagnostics;
using StageLink.Server.Encoding;
using StageLink.Server.Net;
using StageLink.Server.Security;

namespace StageLink.Server;

/// <summary>
/// Coordonne capture, encodage et envoi. La capture est indépendante de l'encodage :
/// un worker dédié traite toujours la trame la plus récente then abandonne les anciennes
/// (si l'encodeur/réseau prend du retard, on saute des trames au lieu de faire
/// grossir une file d'attente de latence).
/// </summary>
public sealed class StreamingService : IDisposable
{
    private readonly MonitorCapture _capture;
    private readonly VideoServer _videoServer;
    private readonly PerfMonitor _perf;
    private readonly AdaptiveBitrateController _adaptive;
    /// <summary>
    /// Réglages courants (publiés par le niveau adaptatif, lus par le worker d'encodage). Le
    /// contrôleur adaptatif peut reduire ces valeurs.
    /// </summary>
    private volatile int _fps;
    private volatile int _bitrate;
    /// <summary>
    /// Thread d'encodage/envoi, cree par <see cref="StartActiveResources"/> et arrete par
    /// <see cref="StopActiveResources"/>.
    /// </summary>
    private Thread? _workerThread;
    /// <summary>
    /// Garde (<see cref="_resourceLock"/>) pour <see cref="StartActiveResources"/>/<see
    /// cref="StopActiveResources"/>.
    /// </summary>
    private bool _activeResourcesRunning;
    /// <summary>
    /// Derniere trame capturee en attente du worker : une seule peut rester en attente a la
    /// fois, une trame plus recente remplace l'ancienne.
    /// </summary>
    private CapturedFrame? _pendingFrame;

    private IFrameEncoder? _encoder;
    private volatile bool _running;
    /// <summary>Posé par OnClientConnected ou par un changement de réglages : le worker recrée
    /// l'encodeur dès la prochaine trame capturée.</summary>
    private volatile bool _resetEncoderRequested;
    /// <summary>
    /// Résolution RÉELLE de la capture (telle que MonitorCapture la rapporte). C'est ce qu'on
    /// annonce au receveur.
    /// </summary>
    private int? _knownWidth;
    private int? _knownHeight;
    private long _framesSent;
    private long _bytesSent;
    /// <summary>Trames capturées mais remplacées (jamais encodées) depuis la dernière trame
    /// journalisée — voir OnFrameCaptured.</summary>
    private int _framesDroppedSincePrevious;
    /// <summary>Dernière trame fraîche traitée par le worker — base du renvoi keepalive
    /// quand aucune nouvelle trame n'arrive.</summary>
    private CapturedFrame? _lastFrame;
    private double _lastSendMs;
    private readonly ServerLogger _logger = new();
    private PerfSnapshot _lastPerf = new();
    private readonly object _resourceLock = new();
    private readonly object _lastFrameLock = new();
    /// <summary>Moment du dernier envoi (base de l'intervalle keepalive).</summary>
    private DateTime _lastSentAt = DateTime.MinValue;
    /// <summary>
    /// Maximum count 1 makes several captures collapse into one wake-up, matching the single
    /// pending-frame slot.
    /// </summary>
    private readonly SemaphoreSlim _frameSignal = new(0, 1);
    private readonly object _pendingLock = new();

    public event EventHandler<string>? StatusChanged;
    public event EventHandler<string>? ClientConnected;
    public event EventHandler? ClientDisconnected;
    /// <summary>Chemin du journal du serveur.</summary>
    public string LogFilePath => _logger.FilePath;
    /// <summary>Stats périodiques du compteur de perf (CPU/mémoire du process, FPS capturé
    /// via MonitorCapture) — voir Diagnostics/PerfMonitor.cs.</summary>
    public event EventHandler<PerfSnapshot>? PerfSampled;
    public event EventHandler<(int Width, int Height)>? CaptureSizeChanged;

    public StreamingService(int port, string buildTag, PairingManager pairing, int fps = 15, int bitrate = 4_000_000)
    {
        _buildTag = buildTag;
        _fps = fps;
        _bitrate = bitrate;
        _adaptive = new AdaptiveBitrateController(fps, bitrate);
        _capture = new MonitorCapture(fps, msg => _logger.LogEvent(msg));
        _videoServer = new VideoServer(port, pairing);
        _perf = new PerfMonitor();
        _perf.Sampled += (_, snap) =>
        {
            // Stored without a lock; the worker only reads the latest reference when logging.
            _lastPerf = snap;
            PerfSampled?.Invoke(this, snap);
        };

        _videoServer.ClientConnected += (_, ep) =>
        {
            ClientConnected?.Invoke(this, ep);
            _logger.LogEvent($"client video connecte: {ep}");
            // The format is resent to the new receiver before the encoder is rebuilt, so it knows
            // the resolution before the next keyframe stream.
            OnClientConnected();
        };
        _videoServer.ClientDisconnected += (_, __) =>
        {
            ClientDisconnected?.Invoke(this, EventArgs.Empty);
            _logger.LogEvent("client video deconnecte");
        };
        _capture.FrameCaptured += OnFrameCaptured;
    }

    private readonly string _buildTag;
    /// <summary>Demarre seulement l'ecoute TCP : capture, encodage et envoi video restent en
    /// sommeil jusqu'a <see cref="StartActiveResources"/>.</summary>
    public void Start()
    {
        _logger.LogEvent($"[SESSION] service demarre en veille ({_buildTag}, fps={_fps}, bitrate={_bitrate / 1_000_000.0:0.0}Mbit/s)");
        StartupLog.Mark("StreamingService.Start: avant MediaFoundationRuntime.EnsureStarted()");
        MediaFoundationRuntime.EnsureStarted();
        StartupLog.Mark("StreamingService.Start: apres MediaFoundationRuntime.EnsureStarted()");
        _videoServer.Start();
        StartupLog.Mark("StreamingService.Start: _videoServer.Start() fait (listener seul, capture en veille tant qu'aucun client)");
    }

    public void StartActiveResources()
    {
        lock (_resourceLock)
        {
            if (_activeResourcesRunning)
                return;

            _activeResourcesRunning = true;
            _logger.LogEvent("[STREAM] START");
            _running = true;
            _workerThread = new Thread(WorkerLoop)
            {
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal,
                Name = "StageLink-Encode",
            };
            // The worker is started before capture so the first captured frame already has a
            // consumer waiting.
            _workerThread.Start();

            try
            {
                _capture.Start();
            }
            catch (Exception ex)
            {
                // A capture start failure is reported but the resources stay marked running, so a
                // later Stop still tears down the worker.
                StatusChanged?.Invoke(this, $"echec du demarrage de la capture : {ex.Message}");
                _logger.LogEvent($"[STREAM] echec demarrage capture : {ex.Message}");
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
            _logger.LogEvent("[STREAM] STOP requested");
            _running = false;
            try
            {
                // Wakes the worker immediately instead of waiting out its 15 ms poll; an
                // already-signalled semaphore throws and is ignored.
                _frameSignal.Release();
            }
            catch (SemaphoreFullException)
            {
            }
            // Bounded wait: if the worker is stuck in an encode or send, teardown continues after
            // 2 seconds and the encoder is disposed anyway.
            bool joined = _workerThread?.Join(TimeSpan.FromSeconds(2)) ?? true;
            _logger.LogEvent(joined ? "[STREAM] worker exited" : "[STREAM] worker exited=FALSE (timeout 2s, thread probablement bloque)");
            _workerThread = null;
            _capture.Stop();
            _encoder?.Dispose();
            _encoder = null;
            // Clearing the known size stops a later client from being told a stale resolution
            // before a new frame arrives.
            _knownWidth = null;
            _knownHeight = null;
            _pendingFrame?.Dispose();
            _pendingFrame = null;
            lock (_lastFrameLock)
            {
                _lastFrame?.Dispose();
                _lastFrame = null;
            }
        }
    }
    /// <summary>Deconnecte un ordinateur final utilisant le port video specifique.</summary>
    public void DisconnectDevice(Guid deviceId)
    {
        _videoServer.DisconnectDevice(deviceId);
    }

    /// <summary>Deconnecte le client video actuellement connecte.</summary>
    public void DisconnectAllVideoClients()
    {
        _videoServer.DisconnectCurrentClient();
    }
    /// <summary>Taille du tampon d'envoi du socket video.</summary>
    public void SetSendBufferSize(int bytes)
    {
        _videoServer.SetSendBufferSize(bytes);
    }

    private void OnClientConnected()
    {
        // Le même receveur ou la nouvelle source peuvent avoir une autre
        // résolution que la session précédente — on recrée l'encodeur à la prochaine trame et
        // on annonce la résolution déjà connue.
        _resetEncoderRequested = true;
        if (_knownWidth is int w && _knownHeight is int h)
            SendFormatInfo(w, h);
    }

    private void SendFormatInfo(int width, int height)
    {
        var info = new VideoFormatInfo(width, height);
        _videoServer.SendFrame(MessageType.VideoFormatInfo, info.ToBytes());
        CaptureSizeChanged?.Invoke(this, (width, height));
    }

    /// <summary>Met à jour le plafond fps/bitrate : le niveau adaptatif courant est réappliqué
    /// et l'encodeur recréé à la prochaine trame.</summary>
    public void UpdateSettings(int fps, int bitrateBps)
    {
        // Values outside 1-30 fps and 0.25-20 Mbit/s are clamped; the adaptive level may then
        // lower them further.
        int newFps = Math.Clamp(fps, 1, 30);
        int newBitrate = Math.Clamp(bitrateBps, 250_000, 20_000_000);
        _adaptive.UpdateCeiling(newFps, newBitrate);
        ApplyCurrentAdaptiveLevel("plafond utilisateur change");
    }

    private void ApplyCurrentAdaptiveLevel(string reason)
    {
        _fps = _adaptive.CurrentFps;
        _bitrate = _adaptive.CurrentBitrateBps;
        _capture.SetTargetFps(_fps);
        // The worker, not this caller, disposes and recreates the encoder, so the encoder is only
        // ever touched from one thread.
        _resetEncoderRequested = true;
        StatusChanged?.Invoke(this, $"reglages mis a jour ({_fps} fps, {_bitrate / 1_000_000.0:0.0} Mbit/s, {reason}) - recreation de l'encodeur...");
        _logger.LogEvent($"reglages changes: fps={_fps} bitrate={_bitrate} ({reason}, niveau={_adaptive.LevelMultiplier:P0})");
    }

    private void OnFrameCaptured(object? sender, CapturedFrame frame)
    {
        _perf.NotifyFrameCaptured();

        // Seule la trame la plus recente est gardee : l'ancienne est liberee et comptee comme sautee.
        CapturedFrame? old;
        // Swap under lock so capture and worker never both own the same pending frame; the
        // replaced one is released here and counted as dropped.
        lock (_pendingLock) { old = _pendingFrame; _pendingFrame = frame; }
        if (old != null)
        {
            old.Dispose();
            Interlocked.Increment(ref _framesDroppedSincePrevious);
        }
        // The count check avoids most exceptions; the race where both threads release is still
        // caught.
        if (_frameSignal.CurrentCount == 0)
        {
            try { _frameSignal.Release(); } catch (SemaphoreFullException) { }
        }
    }

    private void WorkerLoop()
    {
        while (_running)
        {
            // A false result still proceeds, letting the keepalive path run roughly every 15 ms
            // when capture is idle.
            bool hasNewFrame = _frameSignal.Wait(15); // courte pour que l'arrêt soit réactif
            CapturedFrame? frame = null;
            bool isKeepalive = false;

            if (hasNewFrame)
            {
                lock (_pendingLock) { frame = _pendingFrame; _pendingFrame = null; }
            }
            if (frame == null)
            {
                if (!_running)
                {
                    continue;
                }
                // The interval is 1.5 frame periods with a 25 ms floor; at 15 fps that is 100 ms,
                // at 30 fps 50 ms.
                var keepaliveInterval = TimeSpan.FromMilliseconds(Math.Max(25, 1500.0 / _fps));
                if (DateTime.UtcNow - _lastSentAt < keepaliveInterval)
                {
                    continue;
                }
                // Keepalive: aucune trame fraîche n'a pu être reçue avant l'intervalle cible. Le
                // worker relance alors encoder/envoyer la derniere copie afin que le receveur
                // voie un flux continu.
                lock (_lastFrameLock)
                {
                    frame = _lastFrame;
                    if (frame == null)
                    {
                        continue;
                    }
                    // AddRef under the lock keeps the cached frame alive while it is encoded, even
                    // if a fresh frame replaces the cache meanwhile; the finally releases that
                    // reference.
                    frame.AddRef();
                }
                isKeepalive = true;
            }

            try
            {
                ProcessFrame(frame, isKeepalive);
            }
            finally
            {
                frame.Dispose();
            }
        }
    }

    /// <summary>
    /// Traite une frame (trame fraiche de la capture, OU son keepalive - isKeepalive==true,
    /// copie de la derniere frame deja traitee) de bout en bout : recreation eventuelle de l'encodeur,
    /// encodage, envoi TCP, ajustement adaptatif, journal et cache de la derniere frame.
    /// </summary>
    private void ProcessFrame(CapturedFrame frame, bool isKeepalive)
    {
        if (_resetEncoderRequested)
        {
            // The flag is cleared before recreating, so a request made during encoding survives
            // for the following frame.
            _resetEncoderRequested = false;
            _encoder?.Dispose();
            _encoder = null;
        }

        if (_encoder == null)
        {
            _encoder = CreateEncoder(frame.Width, frame.Height);
            _knownWidth = frame.Width;
            _knownHeight = frame.Height;
            // The format is announced whenever an encoder is created, so a resolution change
            // reaches the receiver before the first frame in the new size.
            SendFormatInfo(frame.Width, frame.Height);
        }

        var encoded = _encoder.EncodeFrame(frame);

        if (encoded != null)
        {
            var sendSw = Stopwatch.StartNew();
            // A null sequence leaves the frame out of the per-frame log and sends no timestamp
            // message.
            uint? wireSequence = _videoServer.SendFrame(_encoder.OutputType, encoded);
            double sendMs = sendSw.Elapsed.TotalMilliseconds;
            _lastSendMs = sendMs;
            Interlocked.Increment(ref _framesSent);
            Interlocked.Add(ref _bytesSent, encoded.Length);
            _lastSentAt = DateTime.UtcNow;
            // Un envoi TCP plus lent que l'intervalle cible fait baisser le niveau adaptatif.
            if (_adaptive.RecordSendDuration(sendSw.Elapsed, TimeSpan.FromSeconds(1.0 / _fps)))
            {
                ApplyCurrentAdaptiveLevel("ajustement auto");
            }
            if (wireSequence is uint sequence)
            {
                double encodeConvertMs = (_encoder as H264StreamEncoder)?.LastConvertMs ?? 0;
                double encodeMfMs = (_encoder as H264StreamEncoder)?.LastMfMs ?? 0;
                // Exchange reads and resets the drop counter atomically so drops between two
                // logged frames are reported once.
                int dropped = Interlocked.Exchange(ref _framesDroppedSincePrevious, 0);
                _logger.LogFrame(sequence, encoded.Length, encodeConvertMs, encodeMfMs, sendMs, _adaptive.LevelMultiplier,
                    frame.CaptureMs, frame.CaptureDeltaMs, frame.ThrottleDropped, dropped,
                    _lastPerf.CpuPercent, _lastPerf.MemoryMb, _lastPerf.CapturedFps, isKeepalive ? "keepalive" : "");
                _videoServer.SendFrame(MessageType.FrameTimestamp, BitConverter.GetBytes(frame.Timestamp.Ticks));
            }
        }

        // Keepalives never replace the cache, so repeated keepalives keep resending the last fresh
        // frame.
        if (!isKeepalive)
        {
            lock (_lastFrameLock)
            {
                _lastFrame?.Dispose();
                // The cache holds its own reference, independent of the one released by the
                // worker's finally.
                frame.AddRef();
                _lastFrame = frame;
            }
        }
    }

    private IFrameEncoder CreateEncoder(int width, int height)
    {
        var h264 = H264StreamEncoder.TryCreate(width, height, _fps, _bitrate);
        if (h264 != null)
        {
            string label = $"H.264 {(h264.IsHardware ? "MATERIEL" : "logiciel")} ({h264.EncoderName}){(h264.LowLatencyModeApplied ? " [low-latency OK]" : " [low-latency ECHEC]")}";
            StatusChanged?.Invoke(this, label);
            _logger.LogEvent($"encodeur choisi: {label}");
            return h264;
        }

        StatusChanged?.Invoke(this, "JPEG (secours - aucun encodeur H.264 disponible)");
        _logger.LogEvent("encodeur choisi: JPEG (secours - aucun encodeur H.264 disponible)");
        // JPEG is used only when no H.264 encoder can be created for this size and rate.
        return new JpegFrameEncoder();
    }

    /// <summary>
    /// Instatané des stats pour l'UI (lecture seule, jamais bloquante, jamais oblige d'encoder une trame à la demande).
    /// </summary>
    public StreamingStats GetStats()
    {
        long sent = Interlocked.Read(in _framesSent);
        long bytes = Interlocked.Read(in _bytesSent);
        // Zero frames gives an average of 0 instead of dividing by zero.
        double avgKb = sent > 0 ? (bytes / 1024.0) / sent : 0;
        string label = _encoder switch
        {
            H264StreamEncoder h => h.IsHardware ? "H.264 materiel" : "H.264 logiciel",
            JpegFrameEncoder => "JPEG",
            _ => "(pas encore choisi)",
        };
        double lastEncodeMfMs = (_encoder as H264StreamEncoder)?.LastMfMs ?? 0;
        double encodeConvert = (_encoder as H264StreamEncoder)?.LastConvertMs ?? 0;
        return new StreamingStats(label, sent, bytes, avgKb, lastEncodeMfMs, encodeConvert, _lastSendMs);
    }

    public void Dispose()
    {
        _logger.LogEvent($"[SESSION] arret du service");
        // Active resources stop first so the worker no longer uses the capture, server or Media
        // Foundation being disposed after it.
        StopActiveResources();
        _capture.FrameCaptured -= OnFrameCaptured;
        _capture.Dispose();
        _videoServer.Dispose();
        _perf.Dispose();
        _logger.Dispose();
        MediaFoundationRuntime.Shutdown();
    }
}

public sealed record StreamingStats(
    string EncoderLabel,
    long FramesSent,
    long BytesSent,
    double AverageFrameKb,
    double LastEncodeMfMs,
    double LastEncodeConvertMs,
    double LastSendMs);
