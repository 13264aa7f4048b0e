using System.Collections.Concurrent;
using StageLink.Server.Diagnostics;

namespace StageLink.Server;

/// <summary>
/// Coordonne le cycle de vie des canaux connectes : la session reste active tant qu'AU MOINS
/// UN canal est connecte. Les evenements sont emis sur un thread de notification dedie.
/// </summary>
public sealed class SessionCoordinator
{
    private bool _active;
    private readonly Thread _notifierThread;

    /// <summary>
    /// Premier canal connecte.
    /// </summary>
    public event EventHandler? SessionStarted;

    /// <summary>
    /// Dernier canal connecte vient de se deconnecter.
    /// </summary>
    public event EventHandler? SessionEnded;

    private readonly object _lock = new();
    private readonly HashSet<string> _connectedChannels = [];
    private readonly BlockingCollection<Action> _notifications = new();

    public SessionCoordinator()
    {
        _notifierThread = new Thread(NotifierLoop)
        {
            IsBackground = true,
            Name = "StageLink-SessionNotifier",
        };
        _notifierThread.Start();
    }

    private void NotifierLoop()
    {
        // Runs for the life of the process; notifications are delivered strictly in the order they
        // were queued.
        foreach (Action notification in _notifications.GetConsumingEnumerable())
        {
            notification();
        }
    }

    public bool IsActive { get { lock (_lock) return _active; } }

    public void ChannelConnected(string channel)
    {
        bool start;
        // The channel set dedups by name, so a repeated connect of the same channel neither
        // double-counts nor raises a second SessionStarted.
        lock (_lock)
        {
            _connectedChannels.Add(channel); start = !_active; _active = true;
            if (start)
            {
                // Queued under the lock, so starts and ends keep the order of the state changes.
                // Handlers run on the notifier thread outside the lock, so a slow or re-entrant
                // handler cannot block or deadlock the connect path.
                _notifications.Add(() => SessionStarted?.Invoke(this, EventArgs.Empty));
            }
        }
    }

    public void ChannelDisconnected(string channel)
    {
        bool end;
        lock (_lock)
        {
            _connectedChannels.Remove(channel);
            // Removing an unknown channel is harmless; the session ends only when the set becomes
            // empty while active, so SessionEnded fires once per start.
            end = _active && _connectedChannels.Count == 0;
            if (end)
            {
                _active = false;
                _notifications.Add(() => SessionEnded?.Invoke(this, EventArgs.Empty));
            }
        }
    }
}
