namespace StageLink.Server.Encoding;

/// <summary>
/// Niveau adaptatif sous le plafond choisi par l'utilisateur : trois envois de suite plus lents
/// que l'intervalle d'une image font descendre d'un niveau (debit et fps reduits), 150 envois
/// a temps de suite font remonter d'un niveau.
/// </summary>
public sealed class AdaptiveBitrateController
{
    private static readonly double[] Levels = [1.0, 0.75, 0.5, 0.35, 0.25];
    private const int SlowSendsToStepDown = 3;
    private const int TimelySendsToStepUp = 150;
    /// <summary>The adaptive level never takes the rate below this (or below a lower ceiling).</summary>
    private const int MinFps = 5;

    private readonly object _lock = new();
    private int _ceilingFps;
    private int _ceilingBitrate;
    private int _level;
    private int _slowInARow;
    private int _timelyInARow;

    public AdaptiveBitrateController(int fps, int bitrateBps)
    {
        _ceilingFps = fps;
        _ceilingBitrate = bitrateBps;
    }

    public double LevelMultiplier { get { lock (_lock) return Levels[_level]; } }

    public int CurrentFps
    {
        get { lock (_lock) return Math.Max(Math.Min(MinFps, _ceilingFps), (int)Math.Round(_ceilingFps * Levels[_level])); }
    }

    public int CurrentBitrateBps { get { lock (_lock) return (int)(_ceilingBitrate * Levels[_level]); } }

    /// <summary>Sets the user's ceiling; the current level applies under it.</summary>
    public void UpdateCeiling(int fps, int bitrateBps)
    {
        lock (_lock)
        {
            _ceilingFps = fps;
            _ceilingBitrate = bitrateBps;
        }
    }

    /// <summary>Counts one send against the frame interval; true when the level changed.</summary>
    public bool RecordSendDuration(TimeSpan sendDuration, TimeSpan frameInterval)
    {
        lock (_lock)
        {
            if (sendDuration > frameInterval)
            {
                _timelyInARow = 0;
                if (++_slowInARow < SlowSendsToStepDown || _level == Levels.Length - 1) return false;
                _level++;
            }
            else
            {
                _slowInARow = 0;
                if (++_timelyInARow < TimelySendsToStepUp || _level == 0) return false;
                _level--;
            }
            _slowInARow = 0;
            _timelyInARow = 0;
            return true;
        }
    }
}
