namespace ExpansorDeTexto.Services;

public sealed class LicenseClock
{
    private readonly Func<long> _ticks;
    private DateTime _restored = DateTime.MinValue;
    private DateTime _serverUtc;
    private long _started;
    private bool _accepted;
    private readonly object _sync = new();

    public LicenseClock(Func<long>? ticks = null) => _ticks = ticks ?? (() => Environment.TickCount64);

    /// <summary>
    /// Takes the latest time this license was seen, observed or validated, from an earlier run.
    /// </summary>
    public void Restore(DateTime lastSeenUtc)
    {
        lock (_sync) _restored = lastSeenUtc;
    }

    /// <summary>
    /// From here on the time is the server's, moved forward by the tick counter from requestStarted,
    /// so local wall-clock changes no longer count.
    /// </summary>
    public void Accept(DateTime serverUtc, long requestStarted)
    {
        lock (_sync)
        {
            _serverUtc = serverUtc;
            _started = requestStarted;
            _accepted = true;
        }
    }

    /// <summary>
    /// Before any server time, the system clock, but never earlier than the restored time.
    /// </summary>
    public DateTime UtcNow
    {
        get
        {
            lock (_sync)
            {
                if (_accepted) return _serverUtc + TimeSpan.FromMilliseconds(Math.Max(0, _ticks() - _started));
                var now = DateTime.UtcNow;
                return now < _restored ? _restored : now;
            }
        }
    }

    /// <summary>
    /// True while no server time was accepted in this run and the system clock reads earlier than
    /// the restored time, as after a clock wound back.
    /// </summary>
    public bool RequiresOnlineCheck
    {
        get
        {
            lock (_sync) return !_accepted && DateTime.UtcNow < _restored;
        }
    }
}
