// STAND-IN for the other host program (not in this repository) that shares a film library with
// the Control and runs its own file picker. Only that program sends the library and picker
// messages; this Host does not. Plain code, on 127.0.0.1 only, playing just that side:
// - control (video port + 1): approves every pairing hello with a fresh key; answers
//   FilePullListRequest with the listing of the library folder (opaque tokens, parent token,
//   Truncated past MaxEntries); answers FilePullRequest with FilePullStatus Started, then pushes
//   the files to the Control's FilePullListener (video port + 3), or with FilePullStatus Error
//   (unknown or vanished token, no files, too many);
// - video (video port): after VideoAuth, a VideoFormatInfo then a small JPEG every second, so
//   the Control shows its connected view (no audio channel: the Control does not need one);
// - the picker messages, on command (Command, one line each from standard input).
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using StageLink.Common.Protocol;

namespace StageLink.Stubs;

public sealed class RemoteHost : IDisposable
{
    /// <summary>The most files one pull may push.</summary>
    public const int MaxPullFiles = 256;
    private const int FrameWidth = 640;
    private const int FrameHeight = 360;
    private readonly string _root;
    private readonly int _videoPort;
    private readonly TcpListener _controlListener;
    private readonly TcpListener _videoListener;
    // Tokens handed out, both ways; the root's token is "".
    private readonly Dictionary<string, string> _pathByToken = new();
    private readonly Dictionary<string, string> _tokenByPath = new();
    private readonly object _sendLock = new();
    private NetworkStream? _control;
    private uint _sequence;
    private Guid _deviceId;
    private byte[] _key = [];
    private volatile bool _pickerActive;
    private volatile bool _stopped;

    public RemoteHost(string root, int videoPort)
    {
        _root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        _pathByToken[""] = _root;
        _tokenByPath[_root] = "";
        _videoPort = videoPort;
        _controlListener = new TcpListener(IPAddress.Loopback, videoPort + 1);
        _videoListener = new TcpListener(IPAddress.Loopback, videoPort);
    }

    public void Start()
    {
        _controlListener.Start();
        _videoListener.Start();
        Run(() => AcceptLoop(_controlListener, ServeControl));
        Run(() => AcceptLoop(_videoListener, ServeVideo));
        Log($"control on 127.0.0.1:{_videoPort + 1}, video on 127.0.0.1:{_videoPort}, library {_root}");
    }

    private static void Run(Action body) => new Thread(() => body()) { IsBackground = true }.Start();

    private void AcceptLoop(TcpListener listener, Action<NetworkStream> serve)
    {
        while (!_stopped)
        {
            TcpClient client;
            try { client = listener.AcceptTcpClient(); }
            catch (Exception) { return; }
            Run(() =>
            {
                using (client)
                {
                    try { serve(client.GetStream()); }
                    catch (Exception ex) when (ex is IOException or ObjectDisposedException) { }
                }
            });
        }
    }

    private void ServeControl(NetworkStream stream)
    {
        while (MessageFramer.TryReadMessage(stream, out var type, out _, out var payload))
        {
            if (type == MessageType.PairingHello)
            {
                var hello = PairingHello.FromBytes(payload);
                lock (_sendLock)
                {
                    _control = stream;
                    _deviceId = hello.DeviceId;
                    _key = new byte[32];
                    using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(_key);
                }
                Send(MessageType.PairingResult, new PairingResult(PairingStatus.Approved, _key, "").ToBytes());
                Log($"paired with \"{hello.DeviceName}\" (fresh key)");
            }
            else if (type == MessageType.FilePullListRequest)
                List(FilePullListRequest.FromBytes(payload).DirToken);
            else if (type == MessageType.FilePullRequest)
                Pull(FilePullRequest.FromBytes(payload).Tokens);
        }
        Log("control connection closed");
    }

    private void List(string token)
    {
        var dir = Resolve(token);
        if (dir is null || !Directory.Exists(dir))
        {
            SendError(FilePullErrorCode.InvalidOrExpiredToken, "unknown folder");
            return;
        }
        var entries = new DirectoryInfo(dir).EnumerateFileSystemInfos()
            .Take(FilePullListResponse.MaxEntries + 1)
            .Select(i => new FilePullEntry(i is DirectoryInfo, i is FileInfo f ? f.Length : 0, i.Name, TokenOf(i.FullName)))
            .ToList();
        var truncated = entries.Count > FilePullListResponse.MaxEntries;
        if (truncated) entries.RemoveAt(entries.Count - 1);
        var hasParent = dir != _root;
        var parentToken = hasParent ? TokenOf(Path.GetDirectoryName(dir)!) : "";
        Send(MessageType.FilePullListResponse, new FilePullListResponse(token, hasParent, parentToken, truncated, entries).ToBytes());
        Log($"listed {dir} ({entries.Count} entries{(truncated ? ", truncated" : "")})");
    }

    private void Pull(IReadOnlyList<string> tokens)
    {
        // A folder brings its files, named from the folder down.
        var files = new List<(string Path, string Name)>();
        foreach (var token in tokens)
        {
            var path = Resolve(token);
            if (path is not null && File.Exists(path))
                files.Add((path, Path.GetFileName(path)));
            else if (path is not null && Directory.Exists(path))
            {
                var above = Path.GetDirectoryName(path)!.Length + 1;
                files.AddRange(Directory.GetFiles(path, "*", SearchOption.AllDirectories).Select(f => (f, f.Substring(above).Replace('\\', '/'))));
            }
            else
            {
                SendError(FilePullErrorCode.InvalidOrExpiredToken, "unknown entry");
                return;
            }
        }
        if (files.Count == 0)
            SendError(FilePullErrorCode.NoFiles, "no files");
        else if (files.Count > MaxPullFiles)
            SendError(FilePullErrorCode.TooManyFiles, $"{files.Count} files > {MaxPullFiles}");
        else
        {
            Send(MessageType.FilePullStatus, new FilePullStatus(FilePullStatusKind.Started, files.Count, 0, "").ToBytes());
            var (id, key) = (_deviceId, _key);
            Run(() => Push(files, id, key));
        }
    }

    /// <summary>One connection a file: auth, offer, the raw bytes, then the Control's result.</summary>
    private void Push(List<(string Path, string Name)> files, Guid deviceId, byte[] key)
    {
        for (var i = 0; i < files.Count; i++)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, _videoPort + 3);
                var stream = client.GetStream();
                using var file = File.OpenRead(files[i].Path);
                MessageFramer.WriteMessage(stream, MessageType.FileTransferAuth, 0, new FileTransferAuth(deviceId, key).ToBytes());
                MessageFramer.WriteMessage(stream, MessageType.FileTransferOffer, 1, new FileTransferOffer(files[i].Name, file.Length, files.Count - 1 - i).ToBytes());
                file.CopyTo(stream);
                var answered = MessageFramer.TryReadMessage(stream, out var type, out _, out var payload) && type == MessageType.FileTransferResult;
                var result = answered ? FileTransferResult.FromBytes(payload) : new FileTransferResult(false, "no answer");
                Log($"pushed {files[i].Name}: {(result.Accepted ? "accepted" : "refused, " + result.Message)}");
            }
            catch (Exception ex) when (ex is IOException or SocketException)
            {
                Log($"push of {files[i].Name} failed: {ex.Message}");
            }
        }
    }

    private void ServeVideo(NetworkStream stream)
    {
        if (!MessageFramer.TryReadMessage(stream, out var type, out _, out _) || type != MessageType.VideoAuth) return;
        MessageFramer.WriteMessage(stream, MessageType.VideoFormatInfo, 0, new VideoFormatInfo(FrameWidth, FrameHeight).ToBytes());
        for (uint sequence = 1; !_stopped; sequence++)
        {
            MessageFramer.WriteMessage(stream, MessageType.VideoFrameJpeg, sequence, Frame());
            Thread.Sleep(1000);
        }
    }

    private byte[] Frame()
    {
        using var bitmap = new Bitmap(FrameWidth, FrameHeight);
        using (var g = Graphics.FromImage(bitmap))
        using (var font = new Font(FontFamily.GenericSansSerif, 16))
        {
            g.Clear(Color.FromArgb(40, 44, 52));
            var text = $"RemoteHost (stand-in)\n{_root}\npicker {(_pickerActive ? "active" : "inactive")}";
            g.DrawString(text, font, Brushes.White, 24, 24);
        }
        using var ms = new MemoryStream();
        bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
        return ms.ToArray();
    }

    /// <summary>One picker message: active, inactive, dragbegin X Y, dragend or reject.</summary>
    public void Command(string line)
    {
        var words = line.Split([' '], StringSplitOptions.RemoveEmptyEntries);
        switch (words.FirstOrDefault())
        {
            case "active":
                _pickerActive = true;
                Send(MessageType.FilePickerCustomActive, []);
                break;
            case "inactive":
                _pickerActive = false;
                Send(MessageType.FilePickerCustomInactive, []);
                break;
            case "dragbegin" when words.Length == 3:
                var origin = new FileSelectionDragBeginPayload(
                    float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture));
                Send(MessageType.FileSelectionDragBegin, origin.ToBytes());
                break;
            case "dragend":
                Send(MessageType.FileSelectionDragEnd, []);
                break;
            case "reject":
                Send(MessageType.FileSelectionDragReject, []);
                break;
            default:
                Log("commands: active, inactive, dragbegin X Y, dragend, reject");
                return;
        }
        Log("sent " + line.Trim());
    }

    private string? Resolve(string token)
    {
        lock (_pathByToken) return _pathByToken.TryGetValue(token, out var path) ? path : null;
    }

    private string TokenOf(string path)
    {
        lock (_pathByToken)
        {
            if (_tokenByPath.TryGetValue(path, out var token)) return token;
            token = Guid.NewGuid().ToString("N");
            _tokenByPath[path] = token;
            _pathByToken[token] = path;
            return token;
        }
    }

    private void SendError(FilePullErrorCode code, string message)
    {
        Send(MessageType.FilePullStatus, new FilePullStatus(FilePullStatusKind.Error, 0, code, message).ToBytes());
        Log($"error {code}: {message}");
    }

    private void Send(MessageType type, byte[] payload)
    {
        lock (_sendLock)
        {
            try
            {
                if (_control is null) Log("no Control paired yet");
                else MessageFramer.WriteMessage(_control, type, _sequence++, payload);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException)
            {
                Log("the Control is gone: " + ex.Message);
            }
        }
    }

    private static void Log(string line) => Console.WriteLine("[RemoteHost] " + line);

    public void Dispose()
    {
        _stopped = true;
        lock (_sendLock) _control?.Close();
        _controlListener.Stop();
        _videoListener.Stop();
    }
}
