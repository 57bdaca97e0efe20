using System.Collections.Concurrent;
using Diktiergeraet.Service.Security;

namespace Diktiergeraet.Service.Http;

/// <summary>
/// Welche Stufe ein laufendes Diktat gerade erreicht hat. Unbekannte oder beendete
/// Diktate melden „UNKNOWN".
/// </summary>
/// <remarks>
/// Die Sitzungsnummer stammt vom Client; der Schlüssel enthält daher auch Art und
/// Kennung des Aufrufers, damit jedes Konto nur die eigenen Einträge sieht.
/// </remarks>
internal sealed class PhaseBoard
{
    /// <summary>
    /// The key includes caller kind and id, so two accounts using the same client session id never
    /// see or overwrite each other's entry.
    /// </summary>
    readonly ConcurrentDictionary<(CallerKind Kind, string Id, string SessionId), Entry> _running = new();

    public int Count => _running.Count;

    /// <summary>
    /// Begin does not register anything; the entry becomes visible on its first Enter.
    /// </summary>
    public Entry Begin(Caller caller, string clientSessionId) =>
        new(this, (caller.Kind, caller.Id, clientSessionId));

    public string Phase(Caller caller, string clientSessionId) =>
        _running.TryGetValue((caller.Kind, caller.Id, clientSessionId), out var entry) ? entry.Phase : "UNKNOWN";

    internal sealed class Entry : IDisposable
    {
        readonly PhaseBoard _board;
        readonly (CallerKind Kind, string Id, string SessionId) _key;
        volatile string _phase = "UNKNOWN";

        public Entry(PhaseBoard board, (CallerKind Kind, string Id, string SessionId) key)
        {
            _board = board;
            _key = key;
        }

        public string Phase => _phase;

        public void Enter(string phase)
        {
            _phase = phase;
            // Re-adds on every phase change, so a phase set after Dispose would register the entry
            // again.
            _board._running[_key] = this;
        }

        /// <summary>
        /// Removes only if this same entry is still stored, so disposing an older entry for a
        /// reused key doesn't delete a newer one.
        /// </summary>
        public void Dispose() => _board._running.TryRemove(new KeyValuePair<(CallerKind, string, string), Entry>(_key, this));
    }
}
