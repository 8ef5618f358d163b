/*
 * Measures what is left of a server-granted time window with a local tick counter instead of the
 * wall clock. Accept stores the expiry minus the server time, and the tick when the request began.
 * Remaining subtracts the elapsed ticks, and IsActive also requires that start to be under five
 * minutes old.
 */
namespace ExpansorDeTexto.Services;

public sealed class TrialSessionClock
{
    private readonly Func<long> _ticks;
    private long _started;
    private TimeSpan _remaining;
    private bool _accepted;
    private readonly object _sync = new();

    public TrialSessionClock(Func<long>? ticks = null) => _ticks = ticks ?? (() => Environment.TickCount64);

    public void Accept(DateTime serverUtc, DateTime expiresUtc, long requestStarted)
    {
        lock (_sync)
        {
            _started = requestStarted;
            _remaining = expiresUtc.ToUniversalTime() - serverUtc.ToUniversalTime();
            _accepted = true;
        }
    }

    public TimeSpan Remaining
    {
        get
        {
            lock (_sync)
                return _accepted
                    ? _remaining - TimeSpan.FromMilliseconds(Math.Max(0, _ticks() - _started))
                    : TimeSpan.Zero;
        }
    }

    public bool IsActive
    {
        get
        {
            // Remaining takes the same lock again, which the thread that already holds it is
            // allowed to do.
            lock (_sync)
                return _accepted && _ticks() >= _started && _ticks() - _started < 300_000 && Remaining > TimeSpan.Zero;
        }
    }

    public void Clear()
    {
        lock (_sync) _accepted = false;
    }
}
