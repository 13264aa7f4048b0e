/*
 * Keeps a TCP link to a remote audio endpoint open until told to stop, and passes each framed
 * message it receives to subscribers. Connect stores the target and credentials, then starts
 * ConnectLoopAsync on the thread pool. Each attempt connects, sends an AudioAuth frame and runs
 * ReceiveLoop until the stream ends or fails, then waits and retries. Disconnect clears
 * _wantConnected, cancels the token and disposes the current socket, which ends both loops.
 * _client is shared under _clientLock so that Disconnect can reach the socket the loop is using.
 */
using System.Net.Sockets;
using StageLink.Common.Protocol;

namespace StageLink.Client.Net;

/// <summary>
/// Canal audio distant : connexion TCP dédiée, authentifiée, avec reconnexion automatique ;
/// les messages reçus sont relayés par l'événement MessageReceived.
/// </summary>
public sealed class AudioClient : IDisposable
{
  /// <summary>
  /// Raised on the background receive thread, once per decoded message, stamped with the UTC time
  /// of receipt.
  /// </summary>
  public event EventHandler<ReceivedMessageInfo>? MessageReceived;

  private CancellationTokenSource? _cts;
  private string _host = string.Empty;
  private int _port;
  private Guid _deviceId;
  private byte[] _key = Array.Empty<byte>();
  private bool _wantConnected;
  private TcpClient? _client;
  private readonly object _clientLock = new();

  public void Connect(string host, int port, Guid deviceId, byte[] key)
  {
    _host = host;
    _port = port;
    _deviceId = deviceId;
    _key = key;
    _wantConnected = true;
    _cts = new CancellationTokenSource();
    Task.Run(() => ConnectLoopAsync(_cts.Token));
  }

  public void Disconnect()
  {
    _wantConnected = false;
    _cts?.Cancel();
    lock (_clientLock)
    {
      _client?.Dispose();
      _client = null;
    }
  }

  private async Task ConnectLoopAsync(CancellationToken token)
  {
    var delay = TimeSpan.FromSeconds(1);
    TimeSpan maxDelay = TimeSpan.FromSeconds(10);

    // Both checks are needed: the flag stops the loop after a failed attempt, and the token stops
    // it during awaits.
    while (_wantConnected && !token.IsCancellationRequested)
    {
      TcpClient? client = null;

      try
      {
        client = new TcpClient();
        lock (_clientLock)
        {
          // Published before ConnectAsync so that Disconnect can dispose a socket that is still
          // connecting.
          _client = client;
        }

        await client.ConnectAsync(_host, _port, token).ConfigureAwait(false);
        client.NoDelay = true;
        client.Client.ReceiveBufferSize = 65536;

        NetworkStream stream = client.GetStream();
        var auth = new AudioAuth(_deviceId, _key);
        MessageFramer.WriteMessage(stream, MessageType.AudioAuth, 0, auth.ToBytes());

        // The backoff goes back to one second only after the connection and the auth frame have
        // succeeded.
        delay = TimeSpan.FromSeconds(1);
        ReceiveLoop(stream, token);
      }
      catch (OperationCanceledException)
      {
        break;
      }
      catch
      {
        // Toute autre erreur (ex : ObjectDisposedException si Disconnect() dispose
        // le client) : nouvelle tentative après le délai de reconnexion.
      }
      finally
      {
        lock (_clientLock)
        {
          // Clears the shared field only if no newer client has replaced it.
          if (ReferenceEquals(_client, client))
          {
            _client = null;
          }
        }
        client?.Dispose();
      }

      if (!_wantConnected)
      {
        return;
      }

      try
      {
        await Task.Delay(delay, token).ConfigureAwait(false);
      }
      catch (OperationCanceledException)
      {
        break;
      }

      // Doubles the wait up to a ten-second cap, giving 1, 2, 4, 8, 10, 10 seconds.
      delay = TimeSpan.FromSeconds(Math.Min(delay.TotalSeconds * 2, maxDelay.TotalSeconds));
    }
  }

  private void ReceiveLoop(NetworkStream stream, CancellationToken token)
  {
    while (!token.IsCancellationRequested)
    {
      // A false result ends this connection, and the outer loop then reconnects.
      if (!MessageFramer.TryReadMessage(stream, out MessageType messageType, out uint sequence, out byte[] payload))
      {
        return;
      }

      MessageReceived?.Invoke(this, new ReceivedMessageInfo(messageType, sequence, payload, DateTime.UtcNow));
    }
  }

  public void Dispose()
  {
    // Disconnect also closes the live socket, which unblocks the read in ReceiveLoop.
    Disconnect();
    _cts?.Dispose();
  }
}
