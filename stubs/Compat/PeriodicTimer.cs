// net48 stand-in for System.Threading.PeriodicTimer (.NET 6).
using System.Threading.Tasks;

namespace System.Threading;

/// <summary>
/// A timer whose ticks are awaited one at a time. A tick that fires while nobody waits is kept (at most one),
/// so the next wait completes at once; after <see cref="Dispose"/> every wait returns false.
/// </summary>
public sealed class PeriodicTimer : IDisposable
{
    private readonly Timer _timer;
    private readonly object _gate = new();
    private TaskCompletionSource<bool>? _waiter;
    private CancellationTokenRegistration _registration;
    private bool _signaled;
    private bool _stopped;

    public PeriodicTimer(TimeSpan period)
    {
        var ms = (long)period.TotalMilliseconds;
        if (ms != -1 && (ms < 1 || ms > uint.MaxValue - 1)) throw new ArgumentOutOfRangeException(nameof(period));
        _timer = new Timer(static s => ((PeriodicTimer)s!).Signal(stopping: false), this, period, period);
    }

    /// <summary>Waits for the next tick; true on a tick, false once the timer is disposed.</summary>
    public ValueTask<bool> WaitForNextTickAsync(CancellationToken cancellationToken = default)
    {
        lock (_gate)
        {
            if (_waiter is not null) throw new InvalidOperationException("Operation is not valid due to the current state of the object.");
            if (cancellationToken.IsCancellationRequested) return new ValueTask<bool>(Task.FromCanceled<bool>(cancellationToken));
            if (_signaled || _stopped)
            {
                _signaled = false;
                return new ValueTask<bool>(!_stopped);
            }
            var waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _waiter = waiter;
            if (cancellationToken.CanBeCanceled)
                _registration = cancellationToken.Register(() => Cancel(waiter, cancellationToken));
            return new ValueTask<bool>(waiter.Task);
        }
    }

    /// <summary>Stops the timer; a pending or later wait returns false.</summary>
    public void Dispose()
    {
        _timer.Dispose();
        Signal(stopping: true);
    }

    private void Signal(bool stopping)
    {
        TaskCompletionSource<bool>? waiter;
        CancellationTokenRegistration registration;
        bool ticked;
        lock (_gate)
        {
            if (stopping) _stopped = true;
            ticked = !_stopped;
            waiter = _waiter;
            registration = _registration;
            _waiter = null;
            _registration = default;
            if (waiter is null) { _signaled = true; return; }
        }
        registration.Dispose();
        waiter.TrySetResult(ticked);
    }

    private void Cancel(TaskCompletionSource<bool> waiter, CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(_waiter, waiter)) return;
            _waiter = null;
            _registration = default;
        }
        waiter.TrySetCanceled(cancellationToken);
    }
}
