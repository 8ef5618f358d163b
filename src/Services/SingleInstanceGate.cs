using System.Security.Principal;
using System.Threading;

namespace ExpansorDeTexto.Services;

// Keeps a single copy of Abrevio running. A second launch signals the running
// instance (via a named event) to bring its window forward instead of opening
// a duplicate.
public sealed class SingleInstanceGate : IDisposable
{
    private readonly EventWaitHandle _show;
    private readonly Mutex _mutex;
    private readonly RegisteredWaitHandle? _wait;

    public bool IsPrimary { get; }

    public SingleInstanceGate(Action showWindow, string instanceName = "Abrevio")
    {
        // Scoping the names by user SID gives each Windows user on the machine their own single
        // instance.
        var user = WindowsIdentity.GetCurrent().User!.Value;
        var scope = $"Local\\{instanceName}-{user}";
        _show = new EventWaitHandle(false, EventResetMode.AutoReset, $"{scope}-Show");
        _mutex = new Mutex(false, $"{scope}-Instance");

        // An abandoned mutex means the previous owner exited without releasing it. The wait still
        // grants ownership, so this copy becomes primary.
        try { IsPrimary = _mutex.WaitOne(0); }
        catch (AbandonedMutexException) { IsPrimary = true; }

        if (IsPrimary)
        {
            // Runs on a thread-pool thread, so showWindow must marshal to the UI thread itself.
            _wait = ThreadPool.RegisterWaitForSingleObject(_show, (_, timedOut) =>
            {
                if (!timedOut) showWindow();
            }, null, Timeout.Infinite, executeOnlyOnce: false);
        }
        else
        {
            _show.Set();
        }
    }

    public void Dispose()
    {
        _wait?.Unregister(null);
        // Only the owner may release; releasing an unowned mutex throws.
        if (IsPrimary) _mutex.ReleaseMutex();
        _mutex.Dispose();
        _show.Dispose();
    }
}
