using System.Collections.Concurrent;

namespace Diktiergeraet.Service.Security;

/// <summary>Zählt Anfragen, damit niemand die Warteschlange zumüllt.</summary>
public sealed class RequestLimiter
{
    private readonly TimeProvider _time;
    private readonly ConcurrentDictionary<string, (long window, int count)> _counters = new(StringComparer.Ordinal);

    public RequestLimiter(TimeProvider time)
    {
        _time = time;
    }

    /// <summary>Prüft ein Kontingent, ohne es zu verbrauchen.</summary>
    public bool IsExhausted(string key, int limit, TimeSpan window)
    {
        // Fixed windows: with a 60-second window, second 125 falls into window 2. A window shorter
        // than one second would divide by zero.
        var stamp = _time.GetUtcNow().ToUnixTimeSeconds() / (long)window.TotalSeconds;
        return _counters.TryGetValue(key, out var current) && current.window == stamp
                                                           && current.count >= limit;
    }

    /// <summary>Bucht eine Anfrage auf ein Kontingent. Gibt false, wenn das Kontingent überschritten ist.</summary>
    public bool TryAcquire(string key, int limit, TimeSpan window)
    {
        var current = _time.GetUtcNow().ToUnixTimeSeconds() / (long)window.TotalSeconds;
        // Zähler aus vergangenen Fenstern wegräumen, sobald es zu viele werden.
        if (_counters.Count > 10_000)
            foreach (var stale in _counters.Where(e => e.Value.window < current))
                _counters.TryRemove(stale);
        // A counter from an older window restarts at 1. Rejected calls still increment the count,
        // so a flooding key stays blocked until the window changes.
        return _counters.AddOrUpdate(key, _ => (current, 1),
                   (_, existing) => existing.window == current ? (current, existing.count + 1) : (current, 1))
           .count <= limit;
    }

    /// <summary>Sekunden bis zum Rücksetzen des Zählfensters.</summary>
    public int SecondsUntilReset(TimeSpan window)
    {
        var seconds = (long)window.TotalSeconds;
        // Example: window 60, now at second 125 gives 60 - 5 = 55. The result is at least 1.
        return (int)Math.Max(1, seconds - _time.GetUtcNow().ToUnixTimeSeconds() % seconds);
    }
}
