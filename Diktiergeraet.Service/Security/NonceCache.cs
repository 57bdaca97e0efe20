using System.Collections.Concurrent;

namespace Diktiergeraet.Service.Security;

/// <summary>Merkt sich für eine kurze Zeit, welche Anfragen bereits vorbeigekommen sind.</summary>
/// <remarks>Ein Gerät erfindet für jede Anfrage einen neuen Wert und trägt ihn in die Unterschrift ein.</remarks>
public sealed class NonceCache
{
    /// <summary>Wie lange ein bereits verwendeter Wert als verbraucht gilt.</summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(RequestAuthenticator.MaxClockSkewSeconds * 2 + 60);

    /// <summary>Obergrenze, bevor alte Werte weggeräumt werden.</summary>
    private const int MaxEntries = 50_000;

    /// <summary>
    /// The key is device id plus nonce, so the same nonce from two devices does not collide; the
    /// value is the expiry time.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _seen = new(StringComparer.Ordinal);

    /// <summary>Merkt einen Wert. Gibt false, wenn er schon bekannt ist oder kein Platz mehr frei ist.</summary>
    public bool TryRegister(string deviceId, string nonce, DateTimeOffset now)
    {
        // Abgelaufene Werte wegräumen. Ohne die Grenze könnte jemand beliebig viele Werte festhalten.
        if (_seen.Count >= MaxEntries / 2)
            foreach (var entry in _seen.Where(e => e.Value <= now))
                _seen.TryRemove(entry);
        // At 25,000 entries expired ones are pruned; at 50,000 registration fails, so new device
        // requests are refused until entries expire.
        if (_seen.Count >= MaxEntries) return false;
        // The lifetime is 300*2+60 = 660 seconds, longer than the full accepted skew window of 600
        // seconds, so a nonce cannot expire while its timestamp would still pass.
        return _seen.TryAdd(deviceId + "\n" + nonce, now + Lifetime);
    }
}
