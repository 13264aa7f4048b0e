/*
 * Runs a TCP server on which an Android client, after pairing, sends input and settings and
 * receives cursor updates. Each accepted connection gets its own receive loop. The loop hands
 * messages to the pairing handshake until an approval. After that the connection is registered in
 * `_activeClients` under its device id. Pings are then echoed and other messages dispatched to
 * `InputInjector` or raised as events. Events from the cursor watcher are broadcast to every
 * registered connection. Writes to a connection take a lock on its `TcpClient` object, so
 * broadcasts and ping replies from different threads never interleave frames.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using StageLink.Common.Geometry;
using StageLink.Common.Protocol;
using StageLink.Server.Input;
using StageLink.Server.Security;

namespace StageLink.Server.Net;

/// <summary>
/// Dedicated, low-latency TCP channel for mouse/keyboard events sent from the
/// Android client. Handles per-connection pairing (hello / code handshake)
/// before accepting any input. Runs off TCP_NODELAY so that movement frames are
/// not coalesced with, or delayed behind, other traffic.
/// </summary>
public sealed class ControlServer : IDisposable
{
    private readonly TcpListener _listener;
    private readonly PairingManager _pairing;
    /// <summary>
    /// Read by the accept loop on each pass and set only by `Dispose`.
    /// </summary>
    private bool _stopped;

    /// <summary>Last capture frame size received from the encoder — used to map screen pixels to stream-normalized coordinates.</summary>
    private int _capturedWidth;

    /// <summary>
    /// Width and height are written and read together under `_capturedSizeLock`, so a reader never
    /// pairs the width from one `SetCapturedSize` call with the height from another.
    /// </summary>
    private int _capturedHeight;

    /// <summary>
    /// Holds only connections whose pairing was approved. A device that connects again under the
    /// same id replaces its earlier entry.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TcpClient> _activeClients = new();
    private readonly CursorWatcher _cursorWatcher = new();
    private readonly object _capturedSizeLock = new();

    public ControlServer(int port, PairingManager pairing)
    {
        _listener = new TcpListener(IPAddress.Any, port);
        _pairing = pairing;
        // Cursor shape and position changes go to every paired client, normalized against the last
        // captured size.
        _cursorWatcher.CursorChanged += (_, kind) => BroadcastCursorShape(kind);
        _cursorWatcher.CursorMoved += (_, pos) => OnCursorMoved(pos.Item1, pos.Item2);
    }

    public event EventHandler<string>? ClientConnected;
    public event EventHandler<string>? ClientAuthorized;
    public event EventHandler? ClientDisconnected;
    public event EventHandler<SettingsChangeInput>? SettingsChanged;

    public event EventHandler<byte[]>? ClipboardTextReceived;
    public void SetCapturedSize(int width, int height)
    {
        lock (_capturedSizeLock) { _capturedWidth = width; _capturedHeight = height; }
    }

    private void OnCursorMoved(int screenX, int screenY)
    {
        int width, height;
        // Snapshots the size under the lock, so the normalization itself runs without holding it.
        lock (_capturedSizeLock) { width = _capturedWidth; height = _capturedHeight; }
        var normalized = CursorNormalization.ToNormalized(screenX, screenY, 0, 0, width, height);
        // When normalization yields no value, nothing is broadcast.
        if (normalized.HasValue)
        {
            BroadcastCursorPosition(normalized.Value.Item1, normalized.Value.Item2);
        }
    }

    private void BroadcastCursorShape(CursorKind kind)
    {
        // The shape travels as a single byte holding the enum value.
        var payload = new[] { (byte)kind };
        foreach (var client in _activeClients.Values)
        {
            try
            {
                // Locking the client object serializes this write with ping replies and other
                // broadcasts to the same connection.
                lock (client)
                {
                    MessageFramer.WriteMessage(client.GetStream(), MessageType.CursorShape, 0u, payload);
                }
            }
            catch
            {
                // Skip disconnected clients.
            }
        }
    }

    private void BroadcastCursorPosition(float normX, float normY)
    {
        var input = new CursorPositionInput(normX, normY);
        var payload = input.ToBytes();
        foreach (var client in _activeClients.Values)
        {
            try
            {
                lock (client)
                {
                    MessageFramer.WriteMessage(client.GetStream(), MessageType.CursorPosition, 0u, payload);
                }
            }
            catch
            {
                // Skip disconnected clients.
            }
        }
    }

    /// <summary>Returns the list of connected devices with their DeviceId and IP address.</summary>
    public IEnumerable<(Guid deviceId, IPAddress? remoteIp)> GetActiveDevices()
    {
        foreach (var kvp in _activeClients)
        {
            // The `?.` chain yields a null address when the socket is gone or the endpoint is not
            // an IP endpoint.
            var remoteIp = (kvp.Value.Client?.RemoteEndPoint as IPEndPoint)?.Address;
            yield return (kvp.Key, remoteIp);
        }
    }

    /// <summary>Sends a Text message to a specific device identified by its DeviceId.</summary>
    public void SendTextToDevice(Guid deviceId, byte[] textBytes)
    {
        // An unknown or unpaired device id is silently ignored.
        if (!_activeClients.TryGetValue(deviceId, out var client))
        {
            return;
        }

        try
        {
            lock (client)
            {
                MessageFramer.WriteMessage(client.GetStream(), MessageType.ClipboardTextSync, 0u, textBytes);
            }
        }
        catch
        {
            // Skip if send fails (client disconnected).
        }
    }

    /// <summary>Force-disconnects a specific device.</summary>
    public void DisconnectDevice(Guid deviceId)
    {
        // `TryRemove` lets only one caller obtain and dispose a given connection.
        if (_activeClients.TryRemove(deviceId, out var client))
        {
            // On Linux only a shutdown wakes a read blocked on the socket and ends the connection.
            try { client.Client.Shutdown(SocketShutdown.Both); } catch { }
            // Disposing ends that connection's receive loop. Its `finally` block then raises
            // `ClientDisconnected`; its own removal finds nothing left to remove.
            client.Dispose();
        }
    }

    /// <summary>Starts the cursor watcher to detect system cursor shape changes.</summary>
    public void StartCursorWatcher()
    {
        _cursorWatcher.Start();
    }

    /// <summary>Stops the cursor watcher.</summary>
    public void StopCursorWatcher()
    {
        _cursorWatcher.Stop();
    }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stopped)
        {
            TcpClient client;
            try
            {
                // A disposed listener ends the loop. Any other accept error is skipped and the
                // loop waits for the next client.
                client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch
            {
                continue;
            }

            // Disables Nagle so small input and cursor frames go out at once.
            client.NoDelay = true;
            SocketKeepAlive.Apply(client);
            ClientConnected?.Invoke(this, client.Client.RemoteEndPoint?.ToString() ?? "?");
            // Each connection reads on its own task, so the accept loop is free again at once.
            _ = Task.Run(() => ReceiveLoop(client));
        }
    }

    private void ReceiveLoop(TcpClient client)
    {
        // Stays null until pairing is approved. `finally` uses this to deregister and announce
        // only paired connections.
        Guid? deviceId = null;
        try
        {
            using var stream = client.GetStream();
            var authorized = false;
            MessageType type;
            uint sequenceNumber;
            byte[] payload;
            while (true)
            {
                try
                {
                    // A false result or a read exception ends the connection.
                    if (!MessageFramer.TryReadMessage(stream, out type, out sequenceNumber, out payload))
                    {
                        break;
                    }
                }
                catch
                {
                    break;
                }

                try
                {
                    // Before approval every message goes to the handshake. A hello may be followed
                    // by a code submission over several messages. Non-pairing types are dropped
                    // without reply.
                    if (!authorized)
                    {
                        if (HandlePairingMessage(stream, type, payload, out var id))
                        {
                            authorized = true;
                            deviceId = id;
                            // The indexer overwrites any earlier connection registered for the
                            // same device.
                            _activeClients[id] = client;
                            ClientAuthorized?.Invoke(this, client.Client.RemoteEndPoint?.ToString() ?? "?");
                        }
                        continue;
                    }
                    if (type == MessageType.Ping)
                    {
                        lock (client)
                        {
                            // The pong echoes the ping payload unchanged.
                            MessageFramer.WriteMessage(stream, MessageType.Pong, 0u, payload);
                        }
                        continue;
                    }
                    // An exception while decoding or injecting is caught below and only that one
                    // message is lost.
                    Dispatch(type, payload);
                }
                catch
                {
                    // Ignore a single malformed event; keep the connection alive.
                }
            }
        }
        finally
        {
            client.Dispose();
            if (deviceId.HasValue)
            {
                // Removes the entry only if it still maps to this client. A newer connection from
                // the same device that has since replaced it stays registered.
                _activeClients.TryRemove(new KeyValuePair<Guid, TcpClient>(deviceId.Value, client));
                // Raised only for connections that had completed pairing.
                ClientDisconnected?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    private bool HandlePairingMessage(NetworkStream stream, MessageType type, byte[] payload, out Guid deviceId)
    {
        PairingResult result;
        switch (type)
        {
            case MessageType.PairingHello:
            {
                // The device id is taken from the client's own payload.
                var hello = PairingHello.FromBytes(payload);
                deviceId = hello.DeviceId;
                result = _pairing.HandleHello(hello);
                break;
            }
            case MessageType.PairingCodeSubmit:
            {
                var submit = PairingCodeSubmit.FromBytes(payload);
                deviceId = submit.DeviceId;
                result = _pairing.HandleCodeSubmit(submit);
                break;
            }
            default:
                // Other message types get no pairing reply and do not authorize the connection.
                deviceId = default;
                return false;
        }

        // A result is always sent for hello and code submissions, whatever the status. Only
        // `Approved` lets the caller mark the connection authorized.
        MessageFramer.WriteMessage(stream, MessageType.PairingResult, 0, result.ToBytes());
        return result.Status == PairingStatus.Approved;
    }

    private void Dispatch(MessageType type, byte[] payload)
    {
        // Message types not listed here are ignored.
        switch (type)
        {
            case MessageType.InputMouseMove:
                var move = MouseMoveInput.FromBytes(payload);
                // Position arrives as normalized coordinates rather than screen pixels.
                InputInjector.MoveTo(move.NormX, move.NormY);
                break;
            case MessageType.InputMouseButton:
                var button = MouseButtonInput.FromBytes(payload);
                InputInjector.MouseButton(button.Button, button.IsDown, button.NormX, button.NormY);
                break;
            case MessageType.InputMouseWheel:
                var wheel = MouseWheelInput.FromBytes(payload);
                InputInjector.MouseWheel(wheel.Delta);
                break;
            case MessageType.InputKey:
                var key = KeyInput.FromBytes(payload);
                InputInjector.Key(key.VirtualKeyCode, key.IsDown);
                break;
            case MessageType.InputText:
                var text = TextInput.FromBytes(payload);
                InputInjector.Text(text.Text);
                break;
            case MessageType.SettingsChange:
                var settings = SettingsChangeInput.FromBytes(payload);
                // Applying settings is left to the event's subscribers.
                SettingsChanged?.Invoke(this, settings);
                break;
            case MessageType.ClipboardTextSync:
                // Raw UTF-8 bytes from the phone clipboard — delivered verbatim so that
                // characters outside the BMP (emoji, etc.) survive intact.
                ClipboardTextReceived?.Invoke(this, payload);
                break;
        }
    }

    public void Dispose()
    {
        // Set before stopping the listener so the accept loop exits, either on this flag or on the
        // resulting `ObjectDisposedException`.
        _stopped = true;
        _listener.Stop();
        // The paired connections are cut too, so no input arrives after the server is gone.
        foreach (var deviceId in _activeClients.Keys) DisconnectDevice(deviceId);
        // Disposing the watcher stops further cursor broadcasts.
        _cursorWatcher.Dispose();
    }
}
