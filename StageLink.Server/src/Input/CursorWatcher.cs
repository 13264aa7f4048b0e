using System.Runtime.InteropServices;
using StageLink.Common.Protocol;

namespace StageLink.Server.Input;

/// <summary>
/// Surveille le curseur de ce poste (toutes les 30 ms) pendant une session : signale chaque
/// changement de forme (<see cref="CursorKind"/>) et chaque deplacement (pixels d'ecran).
/// Apres chaque Start, la forme et la position courantes sont signalees une premiere fois.
/// </summary>
internal sealed class CursorWatcher : IDisposable
{
    private const int PollIntervalMs = 30;
    private const uint CursorShowing = 0x00000001;

    private static readonly (int Id, CursorKind Kind)[] StandardCursors =
    [
        (32512, CursorKind.Arrow), (32513, CursorKind.IBeam), (32514, CursorKind.Wait), (32515, CursorKind.Cross),
        (32642, CursorKind.SizeNwse), (32643, CursorKind.SizeNesw), (32644, CursorKind.SizeWe), (32645, CursorKind.SizeNs),
        (32646, CursorKind.SizeAll), (32648, CursorKind.No), (32649, CursorKind.Hand), (32650, CursorKind.AppStarting),
        (32651, CursorKind.Help),
    ];

    [StructLayout(LayoutKind.Sequential)]
    private struct CursorInfo
    {
        public int Size;
        public uint Flags;
        public IntPtr Cursor;
        public int X;
        public int Y;
    }

    [DllImport("user32.dll")]
    private static extern bool GetCursorInfo(ref CursorInfo info);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr LoadCursorW(IntPtr instance, IntPtr cursorId);

    private readonly object _lock = new();
    private Timer? _timer;
    private Dictionary<IntPtr, CursorKind>? _kinds;
    private IntPtr _lastCursor;
    private (int X, int Y)? _lastPosition;

    public event EventHandler<CursorKind>? CursorChanged;
    public event EventHandler<(int, int)>? CursorMoved;

    public void Start()
    {
        lock (_lock)
        {
            if (_timer is not null) return;
            _lastCursor = IntPtr.Zero;
            _lastPosition = null;
            _timer = new Timer(_ => Poll(), null, 0, PollIntervalMs);
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    private void Poll()
    {
        // A tick still running when the next one fires is skipped rather than queued.
        if (!Monitor.TryEnter(_lock)) return;
        try
        {
            if (_timer is null) return;
            var info = new CursorInfo { Size = Marshal.SizeOf<CursorInfo>() };
            if (!GetCursorInfo(ref info)) return;

            if ((info.Flags & CursorShowing) != 0 && info.Cursor != _lastCursor)
            {
                _lastCursor = info.Cursor;
                if (_kinds is null)
                {
                    var kinds = new Dictionary<IntPtr, CursorKind>();
                    foreach (var (id, standard) in StandardCursors) kinds[LoadCursorW(IntPtr.Zero, (IntPtr)id)] = standard;
                    _kinds = kinds;
                }
                // An application's own cursor shows as the arrow.
                CursorChanged?.Invoke(this, _kinds.TryGetValue(info.Cursor, out var kind) ? kind : CursorKind.Arrow);
            }
            if (_lastPosition != (info.X, info.Y))
            {
                _lastPosition = (info.X, info.Y);
                CursorMoved?.Invoke(this, (info.X, info.Y));
            }
        }
        catch
        {
            // No cursor API (or a failing one): nothing to report.
        }
        finally
        {
            Monitor.Exit(_lock);
        }
    }

    public void Dispose() => Stop();
}
