using System.Linq;
using System.Security.Cryptography;
using System.Text;
 
namespace Diktiergeraet.Core.Client;
 
/// <summary>Die Warteschlange: Aufnahmen, die gerade nicht verarbeitet werden konnten. Sie werden später gesendet;
/// eine Aufnahme, die länger als die Aufbewahrungsfrist aussteht, wird verworfen — sie ist dann <b>verfallen</b>,
/// und die Vorschau nennt das so.</summary>
public sealed class PendingQueue : IPendingRecordings, IDisposable
{
    private sealed class Entry(PendingMeta meta)
    {
        public PendingMeta Meta { get; set; } = meta;
        /// <summary>
        /// A stored recording that already has its text starts as Ready, one flagged for sign-in
        /// stays parked, everything else waits to be sent.
        /// </summary>
        public PendingState State { get; set; } = meta.Done ? PendingState.Ready
            : meta.NeedsSignIn ? PendingState.NeedsSignIn : PendingState.Waiting;
        public bool Held { get; set; }
        public string? Text { get; set; }
        /// <summary>
        /// Set only while a send is running; Cancel and Dispose reach the running request through
        /// this source.
        /// </summary>
        public CancellationTokenSource? Sending { get; set; }
    }
 
    private readonly PendingRecordingStore _store;
    private readonly Func<IDictationBackend?> _backend;
    private readonly PendingQueueOptions _options;
    private readonly Lock _gate = new();
    /// <summary>
    /// Keyed by ClientSessionId, so the same recording is never queued twice.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = [];
    private ITimer? _timer;
    private DateTimeOffset? _nextAttempt;
    private int _failures;
    private bool _pumping;
    /// <summary>
    /// Set when Kick arrives during a run, so one more pass follows once the current one ends.
    /// </summary>
    private bool _again;
    private bool _disposed;

    /// <summary>Für Tests: wann der aktuelle Durchgang zu Ende ist. Im Betrieb unbeobachtet.</summary>
    public Task Completion { get; private set; } = Task.CompletedTask;
 
    public PendingQueue(
        PendingRecordingStore store,
        Func<IDictationBackend?> backend,
        PendingQueueOptions? options = null)
    {
        _store = store;
        _backend = backend;
        _options = options ?? new PendingQueueOptions();
    }
 
    public event Action? Changed;

    public event Action<PendingInfo>? Completed;

    public event Action<PendingInfo, PendingDropReason>? Dropped;
 
    public int Count { get { lock (_gate) return _entries.Count; } }
 
    public IReadOnlyList<PendingInfo> Snapshot()
    {
        lock (_gate)
            return [.. _entries.Values.OrderBy(e => e.Meta.RecordedAt).Select(Info)];
    }
 
    /// <summary>Beim Start: den Bestand lesen. Eine fertige Aufnahme, deren Text sich nicht laden lässt, wird
    /// gelöscht.</summary>
    public void Load()
    {
        var metas = _store.List();
        var recovered = new List<PendingInfo>();
        lock (_gate)
            foreach (var meta in metas)
            {
                var entry = new Entry(meta);
                if (meta.Done)
                {
                    entry.Text = _store.LoadText(meta);
                    // Finished recording whose text cannot be read: delete it from the store
                    // rather than offer an empty paste.
                    if (entry.Text is null) { _store.Delete(meta.ClientSessionId); continue; }
                }
                // A duplicate id keeps the first entry and is not reported as recovered.
                if (_entries.TryAdd(meta.ClientSessionId, entry) && meta.Done)
                    recovered.Add(Info(entry));
            }
        Changed?.Invoke();
        Kick();
        foreach (var info in recovered)
            if (TextOf(info.Id) is not null) Completed?.Invoke(info);
    }
 
    /// <summary>Nimmt eine Aufnahme in die Warteschlange. Vorgehalten: sie wird erst gesendet, wenn sie freigegeben
    /// ist.</summary>
    public PendingHoldResult Hold(PendingCapture capture)
    {
        var id = capture.Metadata.ClientSessionId;
        if (!PendingRecordingStore.IsValidId(id) || capture.Pcm.Length == 0) return PendingHoldResult.Failed;

        PendingMeta meta;
        lock (_gate)
        {
            if (_disposed) return PendingHoldResult.Failed;
            if (_entries.TryGetValue(id, out var existing))
            {
                // Holding an id that is already queued only marks it held again; the recording is
                // not saved a second time.
                existing.Held = true;
                return PendingHoldResult.Stored;
            }
            // Belegung ist nur, was hier noch aussteht: eine schon abliegende Aufnahme zählt nicht gegen die Obergrenze,
            // sonst würde sie neue Diktate sperren, obwohl nichts in die Leitung geht.
            var pending = _entries.Values.Where(e => !e.Meta.Done).Sum(e => e.Meta.PcmBytes);
            // Both limits are checked before writing to disk; the lock is then released during the
            // save, so the limits can be slightly exceeded by concurrent holds.
            if (_entries.Count >= _options.MaxCount || pending + capture.Pcm.Length > _options.MaxBytes)
                return PendingHoldResult.Full;
        }

        meta = new PendingMeta(
            ClientSessionId: id,
            RecordedAt: capture.RecordedAt,
            PcmBytes: capture.Pcm.Length,
            PcmSha256: PendingRecordingStore.Fingerprint(capture.Pcm),
            SourceAppHint: capture.Metadata.SourceAppHint,
            ModeOverride: capture.Metadata.ModeOverride,
            Locale: capture.Metadata.Locale,
            Attempts: 0,
            Done: false,
            Owner: OwnerTag(_options.Owner()),
            NeedsSignIn: false);

        // The entry is only created once the recording is on disk, so memory never lists a
        // recording that could not be stored.
        if (!_store.TrySave(meta, capture.Pcm)) return PendingHoldResult.Failed;

        lock (_gate)
            _entries[id] = new Entry(meta) { Held = true };   // nicht in die Leitung, bis sie freigegeben ist
        Changed?.Invoke();
        // A held entry is not sent, but it still needs a timer so it can expire.
        ScheduleTimer();
        return PendingHoldResult.Stored;
    }
 
    /// <summary>Gibt eine vorgehaltene Aufnahme frei.</summary>
    public void Release(string clientSessionId)
    {
        lock (_gate)
        {
            if (!_entries.TryGetValue(clientSessionId, out var entry) || !entry.Held) return;
            entry.Held = false;
        }
        Changed?.Invoke();
        // force false: a release during a running retry pause does not cut the pause short.
        Kick(force: false);
    }
 
    /// <summary>Das Einfügen gibt diesen Text her; die Aufnahme dahinter wird nicht noch einmal angeboten.</summary>
    public void Taken(string text)
    {
        List<string> taken;
        lock (_gate)
            taken = [.. _entries.Values
                .Where(e => e.State == PendingState.Ready && e.Text == text)
                .Select(e => e.Meta.ClientSessionId)];
        taken.ForEach(Remove);
    }
 
    public void Remove(string clientSessionId)
    {
        Entry? entry;
        lock (_gate)
        {
            if (!_entries.Remove(clientSessionId, out entry)) return;
            // Clearing the text means a send that is still finishing cannot publish it.
            entry.Text = null;
        }
        Cancel(entry);
        _store.Delete(clientSessionId);
        Changed?.Invoke();
    }
 
    /// <summary>Konto gewechselt oder abgemeldet: der Bestand fremder Konten ist sofort unbrauchbar.</summary>
    public void RemoveAll()
    {
        List<Entry> all;
        lock (_gate)
        {
            all = [.. _entries.Values];
            _entries.Clear();
            // Another account starts with no retry pause carried over.
            _failures = 0;
            _nextAttempt = null;
        }
        foreach (var entry in all)
        {
            entry.Text = null;
            Cancel(entry);
        }
        _store.DeleteAll();
        Changed?.Invoke();
    }
 
    /// <summary>Der fertige Text einer Aufnahme, damit «Erneut versuchen» und «Einfügen» ihn nicht ein zweites Mal holen.</summary>
    public string? TextOf(string clientSessionId)
    {
        lock (_gate) return _entries.TryGetValue(clientSessionId, out var entry)
            && entry.State == PendingState.Ready && !Unusable(entry) ? entry.Text : null;
    }
 
    public void RetryNow(string clientSessionId)
    {
        lock (_gate)
            if (_entries.TryGetValue(clientSessionId, out var entry) && entry.State is PendingState.Paused or PendingState.NeedsSignIn && !entry.Held)
                entry.State = PendingState.Waiting;
        Kick();
    }
 
    /// <summary>Die Anmeldung ist wiederhergestellt: wartende Aufnahmen kommen an die Reihe.</summary>
    public void SignedIn()
    {
        List<PendingMeta> flagged = [];
        lock (_gate)
            foreach (var entry in _entries.Values.Where(e => e.State == PendingState.NeedsSignIn))
            {
                entry.State = PendingState.Waiting;
                entry.Meta = entry.Meta with { NeedsSignIn = false };
                flagged.Add(entry.Meta);
            }
        // Store updates run outside the lock because they touch the disk.
        foreach (var meta in flagged) _store.TryUpdate(meta);
        Kick();
    }
 
    /// <summary>Die Verarbeitung anstoßen: beim Start, nach der Anmeldung, von Hand, und — zeitgesteuert — wenn eine
    /// Pause abgelaufen ist. Läuft schon ein Durchgang, folgt nach seinem Ende ein weiterer.</summary>
    public void Kick(bool force = true)
    {
        lock (_gate)
        {
            // A timer-driven or released kick is ignored while the retry pause is still running;
            // an explicit kick (force) ignores the pause.
            if (_disposed || (!force && _nextAttempt > _options.TimeProvider.GetUtcNow())) return;
            if (_pumping) { _again = true; return; }
            _pumping = true;
            // Only one pump runs at a time; _pumping is reset in PumpAsync's finally block.
            Completion = Task.Run(PumpAsync);
        }
    }
 
    public void Dispose()
    {
        List<Entry> all;
        lock (_gate)
        {
            _disposed = true;
            // Any further Kick returns early because _disposed is set, so the timer does not come
            // back.
            _timer?.Dispose();
            _timer = null;
            all = [.. _entries.Values];
        }
        foreach (var entry in all)
        {
            entry.Text = null;
            Cancel(entry);
        }
    }
 
    private async Task PumpAsync()
    {
        try
        {
            while (true)
            {
                // Expiry and owner are checked before every send, so nothing stale goes out while
                // the loop is running.
                PurgeExpired();
                DropForeign();
                Entry? entry;
                lock (_gate)
                {
                    entry = _disposed ? null : _entries.Values
                        .Where(e => e.State == PendingState.Waiting && !e.Held)
                        .OrderBy(e => e.Meta.RecordedAt).FirstOrDefault();
                    if (entry is null) { _nextAttempt = null; break; }
                    // If sending is not possible right now, the loop waits for the first retry
                    // delay and the entry stays Waiting.
                    if (!_options.CanSend()) { _nextAttempt = _options.TimeProvider.GetUtcNow() + _options.RetryDelays[0]; break; }
                    entry.State = PendingState.Sending;
                    entry.Sending = new CancellationTokenSource();
                }
                Changed?.Invoke();
                // A false result ends the pass; OnFailure has already set _nextAttempt for the
                // next one.
                if (!await SendAsync(entry)) break;
            }
        }
        finally
        {
            bool again;
            lock (_gate) { _pumping = false; again = _again; _again = false; }
            // Runs on every exit, so the queue is never left without a timer while entries remain.
            ScheduleTimer();                          // die nächste Pause, falls noch etwas aussteht
            if (again) Kick(force: false);
        }
    }
 
    /// <summary>Eine Aufnahme schicken. Rückgabe: die Schleife darf mit der nächsten Aufnahme weitermachen.</summary>
    private async Task<bool> SendAsync(Entry entry)
    {
        var meta = entry.Meta;
        var time = _options.TimeProvider;
        var cancellation = entry.Sending!.Token;
        byte[]? pcm = null;
        Diktiergeraet.Contracts.DictationResult outcome;
        try
        {
            pcm = _store.LoadPcm(meta);
            if (pcm is null) { Drop(entry, PendingDropReason.Unreadable); return true; }
 
            var backend = _backend() ?? throw new BackendException("BACKEND_UNREACHABLE", "Das Backend läuft nicht.", null, null);
            // The recording is split into segments, and each segment is wrapped as WAV before
            // sending.
            var segments = Diktiergeraet.Core.Audio.WavSegmenter.Split(pcm, Diktiergeraet.Core.Audio.WavSegmenter.DefaultTargetSeconds, Diktiergeraet.Core.Audio.WavSegmenter.DefaultSearchSeconds).Select(s => Diktiergeraet.Core.Audio.Wav.FromPcm(s.Span)).ToList();
            var metadata = new Diktiergeraet.Contracts.DictationMetadata(meta.ClientSessionId, Diktiergeraet.Contracts.Platform.Windows,
                meta.SourceAppHint ?? "UNKNOWN", meta.ModeOverride, meta.Locale ?? "de-AT", segments.Count);
            // The service reports the same session as still in progress: wait at most 30 s (2 s
            // when no RetryAfter is given), up to five more times, then handle it as a failure.
            for (var repeat = 0; ; repeat++)
            {
                try { outcome = await backend.DictateAsync(metadata, segments, cancellation); break; }
                catch (BackendException e) when (e.ErrorCode == "DUPLICATE_REQUEST" && repeat < DictationController.MaxDuplicateRepeats)
                {
                    var wait = e.RetryAfter is { } s && s > TimeSpan.Zero ? s : TimeSpan.FromSeconds(2);
                    await Task.Delay(wait < TimeSpan.FromSeconds(30) ? wait : TimeSpan.FromSeconds(30), time, cancellation);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled send returns to Waiting unless Remove or Drop already took the entry
            // away.
            lock (_gate) if (entry.State == PendingState.Sending) entry.State = PendingState.Waiting;
            return !_disposed;                        // beendet die Schleife, sonst schickt die Warteschlange weiter
        }
        catch (BackendException e)
        {
            return OnFailure(entry, e);
        }
        finally
        {
            // The audio buffer is cleared as soon as it is no longer needed.
            if (pcm is not null) Array.Clear(pcm);
            lock (_gate) { entry.Sending?.Dispose(); entry.Sending = null; }
        }
 
        var text = Diktiergeraet.Core.Session.InsertionGuard.PrepareTextForPaste(outcome.FormattedText);
        // A result that is empty after preparing it for paste means no speech was found; the
        // recording is dropped, not retried.
        if (text.Length == 0) { Drop(entry, PendingDropReason.NoSpeech); return true; }
 
        // The text is saved outside the lock; resolved stays null if saving failed, and the old
        // metadata is kept.
        var resolved = _store.TryFinish(entry.Meta, text);
        PendingInfo done;
        lock (_gate)
        {
            _failures = 0;
            // Removed during the send: delete the file TryFinish just wrote, so no text stays
            // behind without an entry.
            if (!_entries.ContainsKey(meta.ClientSessionId)) { _store.Delete(meta.ClientSessionId); return true; }   // mitten im Lauf entfernt
            if (resolved is not null) entry.Meta = resolved;
            entry.Text = text;
            entry.State = PendingState.Ready;
            done = Info(entry);
        }
        Completed?.Invoke(done);
        Changed?.Invoke();
        return true;
    }
 
    /// <summary>Ein Fehler, der nicht an der Anmeldung hängt, verbraucht einen Anlauf. Rückgabe: die Schleife darf weiter.</summary>
    private bool OnFailure(Entry entry, BackendException ex)
    {
        var presentation = DictationMessages.ForBackendError(ex.ErrorCode, ex.Message, _options.AccountMode(), ex.StatusCode, _options.NetworkAvailable());
        // A quota problem cannot be fixed by retrying.
        if (presentation.Action == PreviewAction.ViewAccount)
        {
            Drop(entry, PendingDropReason.QuotaUsedUp);
            return true;
        }
        if (ex.ErrorCode is "INVALID_AUDIO" or "PAYLOAD_TOO_LARGE" or "INVALID_REQUEST")
        { Drop(entry, PendingDropReason.Rejected); return true; }     // eine abgelehnte Aufnahme bleibt, was sie war

        List<PendingMeta> updated = [];
        lock (_gate)
        {
            _failures++;
            // Deleted while the send ran: the pass ends and no state is written back.
            if (!_entries.ContainsKey(entry.Meta.ClientSessionId)) return false;   // mitten im Lauf gelöscht
            if (presentation.Action == PreviewAction.SignIn)
                foreach (var other in _entries.Values.Where(e => e == entry || (e.State == PendingState.Waiting && !e.Held)))
                {
                    other.State = PendingState.NeedsSignIn;
                    other.Meta = other.Meta with { NeedsSignIn = true };
                    updated.Add(other.Meta);
                }
            else
            {
                // Without a status code there was no answer (for example, no network), and no
                // attempt is used up.
                if (ex.StatusCode is > 0)               // es kam eine Antwort: ein ehrlicher Anlauf verbraucht sich
                {
                    entry.Meta = entry.Meta with { Attempts = entry.Meta.Attempts + 1 };
                    updated.Add(entry.Meta);
                }
                entry.State = entry.Meta.Attempts >= _options.MaxAutoAttempts ? PendingState.Paused : PendingState.Waiting;
            }
            var delays = _options.RetryDelays;
            // _failures counts failures in a row across recordings; the delay grows with each one,
            // e.g. the third failure uses delays[2], and from there on the last delay.
            _nextAttempt = _options.TimeProvider.GetUtcNow() + delays[Math.Min(_failures, delays.Count) - 1];
        }
        foreach (var meta in updated) _store.TryUpdate(meta);
        Changed?.Invoke();
        return false;
    }
 
    private void Drop(Entry entry, PendingDropReason reason)
    {
        PendingInfo info;
        lock (_gate)
        {
            info = Info(entry);
            // Dropping an entry that was already removed does nothing and raises no event.
            if (!_entries.Remove(entry.Meta.ClientSessionId)) return;
            entry.Text = null;
        }
        _store.Delete(entry.Meta.ClientSessionId);
        Dropped?.Invoke(info, reason);
        Changed?.Invoke();
    }
 
    /// <summary>Entfernt Aufnahmen eines anderen Kontos. Eine Aufnahme, die gerade gesendet wird, ist davon
    /// ausgenommen.</summary>
    private void DropForeign()
    {
        var current = OwnerTag(_options.Owner());
        // With no account signed in, no recording counts as foreign.
        if (current.Length == 0) return;
        List<Entry> foreign;
        lock (_gate)
            foreign = [.. _entries.Values.Where(e => e.State != PendingState.Sending && e.Meta.Owner.Length > 0 && e.Meta.Owner != current)];
        foreach (var entry in foreign) Drop(entry, PendingDropReason.ForeignAccount);
    }
 
    /// <summary>Eine verfallene Aufnahme oder eine, die ein anderes Konto aufgenommen hat, kommt auf keinem Weg wieder
    /// hoch. Auch eine mitten im Lauf (<see cref="PendingState.Sending"/>).</summary>
    private bool Unusable(Entry entry)
    {
        if (entry.Meta.RecordedAt + _options.Retention <= _options.TimeProvider.GetUtcNow()) return true;
        var current = OwnerTag(_options.Owner());
        return current.Length > 0 && entry.Meta.Owner.Length > 0 && entry.Meta.Owner != current;
    }
 
    /// <summary>Der Eigner zum Konto. Nie die Konto-Nummer selbst: sie läge auf der Platte, solange die Aufnahme aussteht.</summary>
    private static string OwnerTag(string accountId) => accountId.Length == 0 ? "" : Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("konto|" + accountId)));
 
    /// <summary>Verfallene Aufnahmen verwerfen; ein Aufnahmezeitpunkt in der Zukunft wird auf jetzt gesetzt.</summary>
    private void PurgeExpired()
    {
        var now = _options.TimeProvider.GetUtcNow();
        List<Entry> expired = [];
        List<PendingMeta> rejuvenated = [];
        lock (_gate)
            foreach (var entry in _entries.Values)
            {
                // A recording time more than five minutes in the future would otherwise hold off
                // expiry indefinitely; it is reset to now and only expires from then on.
                if (entry.Meta.RecordedAt > now + TimeSpan.FromMinutes(5))
                {
                    entry.Meta = entry.Meta with { RecordedAt = now };
                    rejuvenated.Add(entry.Meta);
                    continue;
                }
                // A recording that is being sent is not expired mid-send; the next pass checks it.
                if (entry.State != PendingState.Sending && entry.Meta.RecordedAt + _options.Retention <= now)
                    expired.Add(entry);
            }
        foreach (var meta in rejuvenated) _store.TryUpdate(meta);
        foreach (var entry in expired) Drop(entry, PendingDropReason.Expired);
    }
 
    /// <summary>Die Pause bis zur nächsten Aktion: der nächste Anlauf oder der Ablauf. Ein Timer wird fällig, ohne dass
    /// ihn jemand anstößt (§6.23).</summary>
    private void ScheduleTimer()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
            if (_disposed || _entries.Count == 0) return;
            // The earliest expiry always sets a deadline, even when nothing can be sent.
            var due = _entries.Values.Min(e => e.Meta.RecordedAt) + _options.Retention;
            if (_nextAttempt is { } attempt && attempt < due && _entries.Values.Any(e => e.State == PendingState.Waiting && !e.Held))
                due = attempt;
            var wait = due - _options.TimeProvider.GetUtcNow();
            // The timer's kick keeps the retry pause; an expiry due within it is still dropped, and
            // the next timer set.
            _timer = _options.TimeProvider.CreateTimer(_ => { PurgeExpired(); Kick(force: false); ScheduleTimer(); }, null,
                wait > TimeSpan.Zero ? wait : TimeSpan.FromSeconds(1), Timeout.InfiniteTimeSpan);
        }
    }
 
    /// <summary>Bricht ein laufendes Senden ab; eine schon entsorgte Quelle wird übergangen.</summary>
    private void Cancel(Entry entry)
    {
        // Runs under the lock because SendAsync's finally block disposes and clears this source
        // under the same lock.
        lock (_gate) try { entry.Sending?.Cancel(); } catch (ObjectDisposedException) { }
    }
 
    private PendingInfo Info(Entry entry) => new(
        entry.Meta.ClientSessionId,
        entry.Meta.RecordedAt,
        TimeSpan.FromSeconds(entry.Meta.PcmBytes / (double)Diktiergeraet.Core.Audio.Wav.BytesPerSecond),
        entry.State,
        entry.Meta.Attempts,
        entry.Meta.RecordedAt + _options.Retention,
        entry.Held);
}
