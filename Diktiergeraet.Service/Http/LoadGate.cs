/*
 * Caps concurrent jobs with a semaphore and queues a bounded number of waiters. EnterAsync first
 * tries a slot without waiting. Otherwise it takes a queue place or is rejected, then waits up to
 * the configured timeout. Rejections are counted per UTC day. Callers must dispose the returned
 * slot to free it.
 */
namespace Diktiergeraet.Service.Http;

/// <summary>
/// Begrenzt die gleichzeitig laufenden Aufträge. Weitere warten in einer begrenzten
/// Warteschlange; ist sie voll oder läuft die Wartezeit ab, wird der Auftrag
/// abgewiesen und die Abweisung je Tag (UTC) gezählt.
/// </summary>
internal sealed class LoadGate(ServiceSettings settings, TimeProvider time)
{
    public const int RetryAfterSeconds = 5;

    readonly SemaphoreSlim _slots = new(settings.MaxConcurrentJobs, settings.MaxConcurrentJobs);
    readonly Lock _rejectedGate = new();
    int _running;
    int _queued;

    long _rejected;
    DateOnly _rejectedDay;

    public int Running => Volatile.Read(in _running);
    public int Queued => Volatile.Read(in _queued);
    public long RejectedToday
    {
        get
        {
            using var _ = _rejectedGate.EnterScope();
            // After the day changes, this reports 0 without resetting anything; the reset happens
            // in CountRejection.
            return _rejectedDay == Today() ? _rejected : 0;
        }
    }
    public int MaxConcurrent => settings.MaxConcurrentJobs;
    public int MaxQueued => settings.MaxQueuedJobs;

    /// <returns><c>null</c>, wenn der Auftrag abgewiesen wurde.</returns>
    public async Task<IDisposable?> EnterAsync(CancellationToken cancellationToken)
    {
        if (_slots.Wait(0)) return new Slot(this);

        // Incrementing before the check means two concurrent callers cannot both take the last
        // place. With MaxQueuedJobs 2, the third waiter sees 3 and is undone and rejected.
        if (Interlocked.Increment(ref _queued) > settings.MaxQueuedJobs)
        {
            Interlocked.Decrement(ref _queued);
            CountRejection();
            return null;
        }

        bool acquired;
        try
        {
            acquired = await _slots.WaitAsync(TimeSpan.FromSeconds(settings.QueueWaitSeconds), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // This runs even if cancellation throws, so the queue count never leaks; a cancelled
            // wait is not counted as a rejection.
            Interlocked.Decrement(ref _queued);
        }

        if (!acquired)
        {
            CountRejection();
            return null;
        }
        return new Slot(this);
    }

    DateOnly Today() => DateOnly.FromDateTime(time.GetUtcNow().UtcDateTime);

    void CountRejection()
    {
        using var _ = _rejectedGate.EnterScope();
        var today = Today();
        if (_rejectedDay != today)
        {
            _rejectedDay = today;
            _rejected = 0;
        }
        _rejected++;
    }

    sealed class Slot : IDisposable
    {
        LoadGate? _owner;

        public Slot(LoadGate owner)
        {
            _owner = owner;
            Interlocked.Increment(ref owner._running);
        }

        public void Dispose()
        {
            // Exchange makes Dispose idempotent, so a second call cannot release the semaphore
            // twice.
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner is null) return;
            Interlocked.Decrement(ref owner._running);
            owner._slots.Release();
        }
    }
}
