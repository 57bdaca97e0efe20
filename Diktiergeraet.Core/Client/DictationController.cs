using Diktiergeraet.Core.Audio;
using Diktiergeraet.Core.Session;
using Diktiergeraet.Contracts;

namespace Diktiergeraet.Core.Client;

/// <summary>
/// Orchestrates one dictation at a time (design section 8). UI-thread only: all state transitions
/// happen on the caller's context; awaited work resumes in that context via SynchronizationContext,
/// so no background task ever mutates UI-visible state directly.
///
/// Flow: <see cref="Toggle"/> starts recording and captures the target in parallel. A
/// second toggle (or <see cref="Confirm"/>) stops recording and starts processing: the WAV is
/// segmented if too long, sent to the backend with a client-generated
/// <c>client_session_id</c> (doubles as the idempotency key), formatted result is evaluated for
/// insertion. On success the text is inserted; on any failure it's shown in a local preview,
/// copyable, and the captured target is retained so <see cref="Retry"/> can re-evaluate the insert
/// decision after the user re-focuses.
/// </summary>
public sealed class DictationController
{
    private readonly IAudioRecorder _recorder;
    private readonly ITargetProbe _probe;
    private readonly ITextInserter _inserter;
    private readonly Func<IDictationBackend> _backend;
    private readonly DictationControllerOptions _options;
    private readonly Lock _gate = new();
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private CancellationTokenSource? _processing;
    private Recording? _retained;
    private ITimer? _retentionTimer;
    private Task<TargetSnapshot?> _target = Task.FromResult<TargetSnapshot?>(null);

    public DictationController(
        IAudioRecorder recorder,
        ITargetProbe probe,
        ITextInserter inserter,
        Func<IDictationBackend> backend,
        DictationControllerOptions? options = null)
    {
        _recorder = recorder;
        _probe = probe;
        _inserter = inserter;
        _backend = backend;
        _options = options ?? new DictationControllerOptions();
        _recorder.LimitReached += () => Notify(NoticeKind.Warning, "RECORDING_LIMIT",
            "Die maximale Aufnahmelänge ist erreicht. Bitte mit ✓ abschließen oder mit X verwerfen.");
    }

    public DictationStateMachine Machine { get; } = new();

    public PreviewContent? Preview { get; private set; }
    public Task Completion { get; private set; } = Task.CompletedTask;
    public string MicrophoneDetail { get; private set; } = "";

    /// <summary>
    /// The text of the most recent completed dictation — remembered even after a failed insert, so
    /// re-inserting still works when the failure isn't diagnosable from outside (design §3.14).
    /// Held in memory only; raised via <see cref="LastDictationChanged"/> so the tray and the
    /// dialog always read the same instance.
    /// </summary>
    public bool HasLastDictation { get { lock (_gate) return _lastDictation != null; } }
    public string? LastDictation { get { lock (_gate) return _lastDictation; } }

    public event Action<DictationNotice>? Notice;
    public event Action<PreviewContent?>? PreviewChanged;
    public event Action? LastDictationChanged;

    private string? _lastDictation;

    /// <summary>
    /// Raised when the processing text changes while the state stays Processing
    /// (chunks), so the indicator also listens here. Raised on the controller's context.
    /// </summary>
    public event Action? ProcessingTextChanged;

    /// <summary>
    /// How the backend is phrasing the running dictation, or the generic text to show while the
    /// phase is unknown (generic reading never claims an exact count).
    /// </summary>
    public string ProcessingText => Volatile.Read(ref _progress)?.Text ?? PhaseProgress.InitialText(_backend() is IDictationPhases);

    private PhaseProgress? _progress;

    /// <summary>
    /// At most one paste may be running at a time, across both the rejection fallback and the
    /// manual ⌥⌘V path (design §3.14) — the fixed Cmd+V injection and the clipboard guard would
    /// otherwise interleave.
    /// </summary>
    private int _reinserting;

    /// <summary>
    /// How often a 409 <c>DUPLICATE_REQUEST</c> is repeated before the error is treated as final
    /// (design §3.25), so a duplicate never surfaces as a failure the user meets at random.
    /// </summary>
    public const int MaxDuplicateRepeats = 5;

    private static readonly TimeSpan DefaultDuplicateDelay = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan MaxDuplicateDelay = TimeSpan.FromSeconds(30);

    /// <summary>One initial delay after the request starts, then a fixed cadence.</summary>
    public static readonly TimeSpan PhaseFirstQueryAfter = TimeSpan.FromMilliseconds(250);
    public static readonly TimeSpan PhaseQueryInterval = TimeSpan.FromMilliseconds(400);

    // ---- user actions --------------------------------------------------

    /// <summary>Hotkey press: idle → record; recording → confirm.</summary>
    public void Toggle()
    {
        switch (Machine.State)
        {
            case DictationState.Idle:
                Start();
                break;
            case DictationState.Recording:
                Confirm();
                break;
        }
    }

    public void Start()
    {
        // A paste may still be running after the window closed: recording into the same focused
        // window now would make that paste land where the wrong dictation was meant to appear.
        if (Machine.State != DictationState.Idle || Volatile.Read(ref _reinserting) != 0) return;
        // The probe starts before the state changes so capture runs in parallel with recording;
        // its task is only adopted once Start has fired.
        var target = _probe.CaptureAsync(null);
        if (!Machine.TryFire(DictationTrigger.Start)) return;
        var session = Machine.SessionId;
        // A failed capture counts as no known target, as for a probe that found nothing.
        _target = target.ContinueWith(t => t.IsCompletedSuccessfully ? t.Result : null, TaskScheduler.Default);
        try
        {
            _recorder.Start();
        }
        catch (AudioCaptureException ex)
        {
            // The session id is passed so the failure only applies to the session that was just
            // started.
            Machine.TryFire(DictationTrigger.ProcessingFailed, session);
            MicrophoneDetail = ex.Message;
            Notify(NoticeKind.Error, "MICROPHONE_ERROR",
                "Kein Mikrofonzugriff. Bitte erlaube die Aufnahme in den Einstellungen.",
                PreviewAction.OpenSettings);
            return;
        }
        // Fire-and-forget: the task swallows probe failures itself and acts only while this
        // session is still recording.
        _ = RejectUnsuitableTargetAsync(target, session);
    }

    /// <summary>
    /// Recording began before the target probe finished. A password box or a terminal that was not
    /// permitted is discovered afterwards, so dictation is cancelled the moment that becomes known
    /// rather than only at insert time (design §3.14). Nothing was ever sent, and the microphone
    /// is released immediately.
    /// </summary>
    private async Task RejectUnsuitableTargetAsync(Task<TargetSnapshot?> target, long session)
    {
        TargetSnapshot? snapshot;
        // A failed probe never cancels the recording; the insert decision later handles a missing
        // target.
        try { snapshot = await target; } catch (Exception ex) when (ex is not OutOfMemoryException) { return; }
        var password = snapshot is { IsPassword: true };
        // Privilege and location are judged at insert time; a sudo prompt opened mid-recording
        // should not cost the dictation, only the paste refuses it.
        var commandLine = snapshot is { IsTerminal: true, IsOwnWindow: false }
            && !_options.AllowDictationInTerminal();
        // The state check and the session-bound Cancel together ensure a rejection arriving after
        // Confirm or a newer start does nothing.
        if ((password || commandLine)
            && Machine.State == DictationState.Recording
            && Machine.TryFire(DictationTrigger.Cancel, session))
        {
            _recorder.Discard();
            if (password)
                Notify(NoticeKind.Warning, "PASSWORD_FIELD",
                    "Das ausgewählte Feld ist ein Passwortfeld. Dort wird nicht diktiert.");
            else
                Notify(NoticeKind.Warning,
                    QuickAccess.RejectionCode(StartRejection.CommandLine),
                    "In Kommandozeilen wird standardmäßig nicht diktiert. "
                    + "Das kannst du in den Einstellungen erlauben.");
        }
    }

    /// <summary>
    /// Stop recording and send to the Backend. Only acts while actually recording.
    /// </summary>
    public void Confirm()
    {
        if (!Machine.TryFire(DictationTrigger.Confirm)) return;
        var session = Machine.SessionId;
        var pcm = _recorder.Stop();
        // The threshold is in bytes of 16 kHz, 16-bit mono PCM: 2 bytes per sample, so 1.5 s of
        // minimum recording is 1.5 × 16000 × 2 = 48000 bytes.
        if (pcm.Length < _options.MinimumRecording.TotalSeconds * Wav.BytesPerSecond)
        {
            // Wipe what was actually spoken (even a few seconds of it) before the buffer is let go,
            // whichever way this recording ends (design §3.14).
            Array.Clear(pcm);
            if (Machine.TryFire(DictationTrigger.Cancel, session))
                Notify(NoticeKind.Info, "TOO_SHORT", "Die Aufnahme war zu kurz. Es wurde nichts eingefügt.");
            return;
        }
        // A silent microphone is refused before anything is sent (§3.12): a recording without any
        // signal means capture is broken, not that the user said nothing.
        if (AudioLevel.Peak(pcm) == 0)
        {
            Array.Clear(pcm);
            if (Machine.TryFire(DictationTrigger.Cancel, session))
            {
                MicrophoneDetail = "Das Mikrofon hat kein Signal geliefert.";
                Notify(NoticeKind.Error, "MICROPHONE_SILENT",
                    "Kein Mikrofonzugriff. Bitte erlaube die Aufnahme in den Einstellungen.",
                    PreviewAction.OpenSettings);
            }
            return;
        }
        Completion = ProcessAsync(session, new Recording(pcm) { RecordedAt = _options.TimeProvider.GetUtcNow() });
    }

    /// <summary>
    /// Abort: drop the buffer without sending anything, cancel an in-flight request, and clear the
    /// target cache. Triggered by Esc, the ✕ button, left-click-outside, deactivation, or an
    /// explicit new selection (design section 7).
    /// </summary>
    public void Cancel()
    {
        var recording = Machine.State == DictationState.Recording;
        if (!Machine.TryFire(DictationTrigger.Cancel)) return;
        if (recording) _recorder.Discard();
        CancelProcessing();
        // Cancel is the explicit removal: the retained recording and its on-disk copy are deleted.
        ClearRetained(keepStored: false);
        SetPreview(null);
    }

    /// <summary>
    /// Repeat processing of an already captured recording — kept after a connection problem or a
    /// recoverable error (design §3.13). The recording is processed again as it stands until its
    /// deadline. Does not mutate stored settings.
    /// </summary>
    public void Retry()
    {
        Recording? recording;
        lock (_gate) recording = _retained;
        if (recording == null) return;
        // A retry past its deadline is turned into the expiry path instead of being sent.
        if (recording.Deadline is { } deadline && deadline <= _options.TimeProvider.GetUtcNow())
        {
            ExpireRetained(recording);
            return;
        }
        if (!Machine.TryFire(DictationTrigger.Retry)) return;
        SetPreview(null);
        Completion = ProcessAsync(Machine.SessionId, recording);
    }

    public void ClosePreview()
    {
        // Giving the text up discards the retained recording; its on-disk copy is kept for a later start.
        if (Machine.TryFire(DictationTrigger.PreviewClosed))
        {
            ClearRetained(keepStored: true);
            SetPreview(null);
        }
    }

    /// <summary>
    /// Application exit (design §3.17). A recording still being processed or shown for retry is
    /// put into the pending store and handed over, so the next start picks it up; everything in
    /// memory is let go afterwards.
    /// </summary>
    public void Shutdown()
    {
        Recording? retained;
        lock (_gate) retained = _retained;
        // The recording is stored and then released, not removed, so the on-disk copy survives the
        // ClearRetained calls below for the next start.
        if (retained != null
            && Machine.State is DictationState.Processing or DictationState.Preview
            && Store(retained))
            Unstore(retained, keep: true);
        // Cancel, ClosePreview and ClearRetained each only act in the states they apply to, so
        // calling all three covers recording, processing and preview alike.
        Cancel();
        ClosePreview();
        ClearRetained(keepStored: false);
        DiscardLastDictation();
    }

    // ---- last dictation (design §3.14) ----------------------------------

    /// <summary>Drop the in-memory copy on the explicit ↺ row (design §3.14).</summary>
    public void DiscardLastDictation()
    {
        lock (_gate)
        {
            if (_lastDictation == null) return;
            _lastDictation = null;
        }
        LastDictationChanged?.Invoke();
    }

    /// <summary>
    /// Restore a text the user brought in from a preview they had dismissed (design §3.18) — the
    /// title has to follow that restore, or the dialog offers to drop a dictation that is not there.
    /// </summary>
    public void AdoptLastDictation(string text) { if (text.Length > 0) RememberLastDictation(text); }

    /// <summary>
    /// Insert the remembered dictation into the focused target (design §3.14), guarded by the same
    /// decision path as a fresh dictation: only while idle or showing a preview, and only a target
    /// that still passes <see cref="InsertionGuard"/> receives it.
    /// </summary>
    public async Task<ReinsertOutcome> ReinsertLastAsync()
    {
        var text = LastDictation;
        if (text is null) { Notify(NoticeKind.Info, "LAST_DICTATION_EMPTY", "Es gibt kein letztes Diktat."); return new(ReinsertResult.Nothing, InsertBlockReason.None); }
        var state = Machine.State;
        if ((state is not DictationState.Idle and not DictationState.Preview)
            || Interlocked.Exchange(ref _reinserting, 1) != 0)
        {
            Notify(NoticeKind.Info, QuickAccess.RejectionCode(StartRejection.Busy),
                QuickAccess.RejectionMessage(StartRejection.Busy));
            return new(ReinsertResult.Busy, InsertBlockReason.None);
        }
        try
        {
            var reason = InsertBlockReason.InsertFailed;
            try
            {
                var captured = await _probe.CaptureAsync(null);
                var terminalAllowed = _options.AllowDictationInTerminal();
                // Same terminal relaxation as DecideAsync, so the manual path judges a permitted
                // terminal like a text field.
                if (captured is { IsTerminal: true } && terminalAllowed && _options.AllowMultilineInTerminal())
                    captured = captured with { IsTerminal = false };
                // The fresh capture is passed as both original and current target, because a
                // re-insert has no earlier capture to compare against.
                var verdict = InsertionGuard.Decide(captured, captured,
                    captured != null && _probe.WindowExists(captured), text, terminalAllowed);
                if (verdict.Decision != InsertDecision.Insert)
                {
                    Notify(NoticeKind.Warning, "LAST_DICTATION_BLOCKED",
                        "Bitte wähle ein Textfeld aus oder kopiere das letzte Diktat.", PreviewAction.Copy);
                    return new(ReinsertResult.Blocked, verdict.Reason);
                }
                var outcome = await _inserter.InsertAsync(captured!, text, CancellationToken.None);
                if (outcome.Success)
                {
                    // Only a preview showing exactly this text is dismissed (design §3.18).
                    if (Preview is { } current && current.Text == text) ClosePreview();
                    Notify(NoticeKind.Info, "LAST_DICTATION_INSERTED", "Letztes Diktat eingefügt.");
                    return new(ReinsertResult.Inserted, InsertBlockReason.None);
                }
                reason = outcome.Reason;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Probe or paste failed; the text is still offered for manual insertion or copying.
            }
            Notify(NoticeKind.Warning, "LAST_DICTATION_FAILED",
                "Einfügen fehlgeschlagen. Du kannst das letzte Diktat kopieren.", PreviewAction.Copy);
            return new(ReinsertResult.Failed, reason);
        }
        finally
        {
            Volatile.Write(ref _reinserting, 0);
        }
    }

    // ---- processing pipeline -------------------------------------------

    private async Task ProcessAsync(long session, Recording recording)
    {
        var pcm = recording.Pcm;
        var time = _options.TimeProvider;
        var cancellation = new CancellationTokenSource();
        // The attempt is registered before anything is awaited, so Cancel reaches its request and
        // a failure keeps the recording for Retry.
        lock (_gate) { _processing = cancellation; _retained = recording; _retentionTimer?.Dispose(); _retentionTimer = null; }
        // Only a slow request gets the calming note (design §7) — the whole point is that quick
        // tasks never flash a state the user has to parse. The timer dies with the request, on
        // success and on failure alike, so it can neither linger nor fire for a dictation that
        // already finished.
        var slowHint = time.CreateTimer(_ => Post(() =>
        {
            if (Machine.State == DictationState.Processing && Machine.SessionId == session)
                Notify(NoticeKind.Info, "PROCESSING_SLOW", "Die Verarbeitung dauert gerade länger …");
        }), null, _options.SlowProcessingAfter, Timeout.InfiniteTimeSpan);
        var watching = new CancellationTokenSource();
        PhaseProgress? progress = null;
        DictationResult result;
        try
        {
            var backend = _backend();
            if (backend == null)
                throw new BackendException("BACKEND_UNREACHABLE",
                    "Das Backend läuft nicht. Bitte die Einstellungen öffnen und den Status prüfen.");
            progress = new(backend is IDictationPhases);
            Volatile.Write(ref _progress, progress);
            var target = await _target;
            // Every segment is wrapped as its own WAV before sending; the segment count goes into
            // the metadata.
            var segments = WavSegmenter.Split(pcm, WavSegmenter.DefaultTargetSeconds, WavSegmenter.DefaultSearchSeconds).Select(s => Wav.FromPcm(s.Span)).ToList();
            var metadata = new DictationMetadata(
                recording.ClientSessionId,
                Platform.Windows,
                _probe.SourceAppHint(target),
                _options.Mode(),
                _options.Locale,
                segments.Count);
            // Reserved before the upload starts, under the same client_session_id the
            // transcription will send (design §3.16).
            if (recording.Sent == null) recording.Sent = metadata;
            // Deliberately not awaited; the watch ends when the finally block cancels its token.
            if (backend is IDictationPhases phaseBackend) WatchPhaseAsync(phaseBackend, recording.ClientSessionId, session, progress, watching.Token);
            // 2 s and 30 s capped per attempt (design §3.25); the backend's Retry-After, when it
            // sends one, still wins over the local default.
            var repeat = 0;
            while (true)
            {
                try
                {
                    result = await backend.DictateAsync(metadata, segments, cancellation.Token);
                    break;
                }
                catch (BackendException duplicate)
                when (duplicate.ErrorCode == "DUPLICATE_REQUEST" && repeat < MaxDuplicateRepeats)
                {
                    // A Retry-After of zero or less falls back to the 2 s default, and any wait is
                    // capped at 30 s; after 5 repeats the exception goes to the general handler.
                    var wait = duplicate.RetryAfter is { } hint && hint > TimeSpan.Zero
                        ? hint : DefaultDuplicateDelay;
                    await Task.Delay(wait < MaxDuplicateDelay ? wait : MaxDuplicateDelay, time,
                        cancellation.Token);
                    repeat++;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled attempt leaves state and preview alone; Cancel already moved the machine
            // and cleared the retained recording.
            return;
        }
        catch (BackendException ex)
        {
            // The failure is shown only if this session is still the one processing; a late
            // failure from a superseded or cancelled session is dropped.
            if (Machine.TryFire(DictationTrigger.ProcessingFailed, session)) ShowFailure(recording, ex);
            return;
        }
        finally
        {
            slowHint.Dispose();
            watching.Cancel();
            watching.Dispose();
            // The progress object belongs to this recording's processing attempt and must not be
            // left behind by a Backend that never answered the query. Unconditional, even when this
            // disposal belongs to a superseded cancellation: otherwise a cancelled dictation whose
            // request ignores the token keeps — and keeps returning — another session's phase.
            Interlocked.CompareExchange(ref _progress, null, progress);
            // Only the slot this attempt registered is cleared; a Cancel followed by a new attempt
            // may already have replaced it, and that newer source must stay reachable for
            // CancelProcessing.
            lock (_gate) if (_processing == cancellation) _processing = null;
            cancellation.Dispose();
        }

        // The backend path has succeeded: the raw recording is no longer needed, on either channel.
        ClearRetained(recording);

        // An empty result after preparation counts as no speech and cancels instead of pasting.
        var text = InsertionGuard.PrepareTextForPaste(result.FormattedText);
        if (text.Length == 0)
        {
            if (Machine.TryFire(DictationTrigger.Cancel, session))
            {
                Notify(NoticeKind.Info, "NO_SPEECH", "Keine Sprache erkannt. Bitte versuche es erneut.");
            }
            return;
        }
        // Remembering happens only after the transition succeeds, so a result that arrives after
        // Cancel is neither stored nor inserted.
        if (!Machine.TryFire(DictationTrigger.ResultReady, session)) return;
        RememberLastDictation(text);
        var captured = await _target;
        // Nothing has been pasted or reached the clipboard at this point — the decision is last,
        // which is what makes its worst case (the clipboard could not be guarded) harmless.
        var reason = InsertBlockReason.InsertFailed;
        var detail = "";
        try
        {
            // Any exception from the decision or the paste falls to the catch below and ends in a
            // copyable preview.
            var verdict = await DecideAsync(captured, text);
            reason = verdict.Reason;
            detail = verdict.Detail;
            if (verdict.Decision == InsertDecision.Insert)
            {
                var outcome = await _inserter.InsertAsync(captured, text, CancellationToken.None);
                if (outcome.Success)
                {
                    Machine.TryFire(DictationTrigger.Inserted, session);
                    NotifyWarnings(result);
                    return;
                }
                reason = outcome.Reason;
                detail = "";
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Probing or pasting failed after panels were closed — degrade to Preview
            // rather than leaving the user with no dictation or no panels.
            reason = InsertBlockReason.InsertFailed;
            detail = ex.GetType().Name;
        }
        // The preview opens only if this session can still move to InsertBlocked.
        if (Machine.TryFire(DictationTrigger.InsertBlocked, session))
            SetPreview(new PreviewContent(text, MessageFor(reason), false, reason.ToString(), detail, PreviewAction.Copy));
    }

    /// <summary>
    /// A failure other than a finished answer (design §3.13–§3.14): recoverable errors keep the
    /// recording — the retained copy and, given a store, the on-disk copy — so Retry can repeat it
    /// instead of demanding the microphone again; anything else, and an expired retry, discards.
    /// </summary>
    private void ShowFailure(Recording recording, BackendException ex)
    {
        var presentation = DictationMessages.ForBackendError(ex.ErrorCode, ex.Message,
            _options.AccountMode(), ex.StatusCode, _options.NetworkAvailable());
        // A silent repeat becomes a visible retry offer here, with the recording kept.
        if (presentation.RepeatSilently) // a routing race fixed within a fraction of a second
            presentation = new ErrorPresentation(
                "Die Verarbeitung hat nicht funktioniert. Bitte erneut versuchen.",
                PreviewAction.Retry, CanRetry: true);
        if (!presentation.KeepRecording)
        {
            ClearRetained(recording);
            SetPreview(new PreviewContent(
                "",
                presentation.Message,
                false,
                ex.ErrorCode,
                "",
                presentation.Action));
            return;
        }
        var now = _options.TimeProvider.GetUtcNow();
        // The deadline is set only on the first failure, so repeated retries never extend the
        // retention window.
        var deadline = recording.Deadline ??= now + _options.RetryRetention;
        var remaining = deadline - now;
        // A retry that failed after its deadline is not given a new window.
        if (remaining <= TimeSpan.Zero)
        {
            var stored = recording.Stored;
            ClearRetained(recording, keepStored: true);
            SetPreview(stored
                ? new PreviewContent("",
                    "Die Aufnahme ist gespeichert. Soter verarbeitet sie automatisch, sobald es wieder geht.",
                    false, "RECORDING_QUEUED", "", PreviewAction.None, Stored: true)
                : new PreviewContent("",
                    "Die Aufnahme wurde nach 10 Minuten gelöscht. Bitte diktiere noch einmal.",
                    false, "RECORDING_EXPIRED", "", PreviewAction.None));
            return;
        }
        // Recovery is technically limited, not just wished-for: past the window the working
        // memory is let go and the offer to retry is removed (design §3.13). With a store the
        // recording survives onto disk instead and this becomes a queued hand-off (design §3.16).
        var expiry = _options.TimeProvider.CreateTimer(_ => Post(() => ExpireRetained(recording)),
            null, remaining, Timeout.InfiniteTimeSpan);
        lock (_gate) { _retentionTimer?.Dispose(); _retentionTimer = expiry; }
        // Store returns true for an already stored recording, so a renewed window does not write a
        // second file.
        SetPreview(new PreviewContent("", presentation.Message, true, ex.ErrorCode, "",
            presentation.Action, Stored: Store(recording)));
    }

    /// <summary>
    /// Park the recording on disk with its send metadata (design §3.16). Without configured
    /// storage there is nothing to save to and the in-memory window remains the only one.
    /// </summary>
    private bool Store(Recording recording)
    {
        var pending = _options.Pending;
        if (pending == null) return false;
        // Returning early keeps a single store entry per client_session_id.
        if (recording.Stored) return true; // a renewed window, not a renewed file
        // The matching wait endpoint is needed before any transcription produced the metadata, so
        // it is reconstructed from the same capture — the target is normally already known.
        var metadata = recording.Sent ?? new DictationMetadata(
            recording.ClientSessionId, Platform.Windows,
            _probe.SourceAppHint(_target.IsCompletedSuccessfully ? _target.Result : null),
            _options.Mode(), _options.Locale,
            WavSegmenter.Split(recording.Pcm, WavSegmenter.DefaultTargetSeconds, WavSegmenter.DefaultSearchSeconds).Count);
        recording.Sent = metadata;
        var hold = pending.Hold(new PendingCapture(metadata, recording.Pcm, recording.RecordedAt));
        if (hold == PendingHoldResult.Full)
            // A full store is never an error dialog: the recording stays in working memory for the
            // normal window, just not for an app restart (design §3.16).
            Notify(NoticeKind.Warning, "PENDING_FULL",
                "Der Speicher für ausstehende Aufnahmen ist voll. Diese Aufnahme bleibt nur 10 Minuten im Arbeitsspeicher.");
        // Only a Stored result marks the recording; Full and any other result leave it in memory
        // only.
        return recording.Stored = hold == PendingHoldResult.Stored;
    }

    /// <summary>
    /// Take the recording out of the pending store: with <paramref name="keep"/> the file is
    /// released for the next app start, otherwise it is removed. A recording not in the store is
    /// left alone.
    /// </summary>
    private void Unstore(Recording recording, bool keep)
    {
        if (!recording.Stored || _options.Pending is not { } pending) return;
        recording.Stored = false;
        if (keep) pending.Release(recording.ClientSessionId);
        else pending.Remove(recording.ClientSessionId);
    }

    /// <summary>
    /// The retention window of a failed dictation lapsed while the preview was open (design
    /// §3.13): the buffer is let go and the offer to retry disappears. A retry already running
    /// keeps the recording — it is about to be sent — and the timer is ignored then.
    /// </summary>
    private void ExpireRetained(Recording recording)
    {
        lock (_gate)
        {
            // A recording replaced by a newer one, or one being sent again, is not expired.
            if (!ReferenceEquals(_retained, recording) || _processing != null) return;
        }
        var stored = recording.Stored;
        ClearRetained(recording, keepStored: true);
        if (Machine.State == DictationState.Preview
            && Preview is { CanRetry: true } current)
            SetPreview(current with
            {
                Message = stored
                    ? "Die Aufnahme ist gespeichert. Soter verarbeitet sie automatisch, sobald es wieder geht."
                    : "Die Aufnahme wurde nach 10 Minuten gelöscht. Bitte diktiere noch einmal.",
                CanRetry = false,
                Code = stored ? "RECORDING_QUEUED" : "RECORDING_EXPIRED",
                Action = PreviewAction.None,
            });
    }

    /// <summary>
    /// Ask an optional-interface Backend what it is doing and raise the indicator's text when that
    /// changes. Every failure keeps the generic reading, and the watch stops with the request it
    /// belongs to.
    /// </summary>
    private async Task WatchPhaseAsync(IDictationPhases phases, string clientSessionId,
        long session, PhaseProgress progress, CancellationToken cancellationToken)
    {
        var time = _options.TimeProvider;
        // The upload has just left the machine, so the first question waits instead of racing it.
        try
        {
        // Delays and queries use the supplied TimeProvider so tests can drive the cadence.
        await Task.Delay(PhaseFirstQueryAfter, time, cancellationToken).ConfigureAwait(false);
        while (!cancellationToken.IsCancellationRequested)
        {
            var changed = false;
            try
            {
                var phase = await phases.GetPhaseAsync(clientSessionId, cancellationToken)
                    .ConfigureAwait(false);
                // A null phase ends the watch for this request; if the missing route changes the
                // text, it is announced once.
                if (phase == null) // nothing running (backend restart, route not visible, or done)
                {
                    if (progress.RouteMissing()) AnnounceProcessingText(session);
                    return;
                }
                changed = progress.Report(phase);
            }
            catch (BackendException)
            {
                // An unreachable backend degrades the sentence, never the dictation; the result
                // request discovers what actually went wrong.
            }
            if (changed) AnnounceProcessingText(session);
            await Task.Delay(PhaseQueryInterval, time, cancellationToken).ConfigureAwait(false);
        }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>Raise the processing-text event for this session's request; quietly ignore late ones.</summary>
    private void AnnounceProcessingText(long session)
    {
        Post(() =>
        {
            if (Machine.State == DictationState.Processing && Machine.SessionId == session)
                ProcessingTextChanged?.Invoke();
        });
    }

    /// <summary>Continue on the controller's context when one exists, inline otherwise.</summary>
    private void Post(Action action)
    {
        // Without a captured context, actions run inline on the timer or task thread.
        if (_context == null) { action(); return; }
        _context.Post(_ => action(), null);
    }

    private async Task<InsertVerdict> DecideAsync(TargetSnapshot? captured, string text)
    {
        // A terminal this user is allowed to dictate into, with multiline text allowed too, is
        // judged like an ordinary text field (design §3.14).
        var terminalAllowed = _options.AllowDictationInTerminal();
        if (captured is { IsTerminal: true } && terminalAllowed && _options.AllowMultilineInTerminal())
            captured = captured with { IsTerminal = false };
        var target = await _probe.CaptureAsync(captured);
        var exists = captured != null && _probe.WindowExists(captured);
        var verdict = InsertionGuard.Decide(captured, target, exists, text, terminalAllowed);
        // Only a moved target gets the refocus path; every other verdict is final.
        if (verdict.Decision != InsertDecision.RefocusThenInsert) return verdict;

        // The target moved between start and result (panels closed, the paste itself steals focus).
        // Re-focus the original window when permitted; paste automatically only when the post-paste
        // re-probe again matches the captured identity (design section 3.14).
        if (!_options.RefocusOriginalTarget())
            return new(InsertDecision.Preview, InsertBlockReason.TargetChanged, "other-window");
        // Captured cannot be null here, since Decide only asks for a refocus with a captured
        // target.
        if (!await _probe.TryRefocusAsync(captured!))
            return new(InsertDecision.Preview, InsertBlockReason.TargetChanged, "refocus-failed");

        target = await _probe.CaptureAsync(captured);
        // Asking for a second refocus means the target still differs, so this case is turned into
        // a preview instead of a loop.
        verdict = InsertionGuard.Decide(captured, target, _probe.WindowExists(captured!), text, terminalAllowed);
        // Refocus succeeded but the re-probe still doesn't match — paste stays blocked.
        return verdict.Decision == InsertDecision.RefocusThenInsert
            ? new(InsertDecision.Preview, InsertBlockReason.TargetChanged, "refocus-lost")
            : verdict;
    }

    /// <summary>Human text for a block reason, including the capabilities it actually requires.</summary>
    public static string MessageFor(InsertBlockReason reason) => reason switch
    {
        InsertBlockReason.NoTarget or InsertBlockReason.NotEditable =>
            "Kein beschreibbares Textfeld aktiv. Du kannst den Text kopieren.",
        InsertBlockReason.TargetGone or InsertBlockReason.TargetChanged =>
            "Das ursprüngliche Textfeld ist nicht mehr verfügbar. Du kannst den Text kopieren.",
        InsertBlockReason.PasswordField =>
            "Das Ziel ist ein Passwortfeld. Dort wird nichts eingefügt.",
        InsertBlockReason.ReadOnlyTarget =>
            "Dieser Inhalt ist nur lesbar und wird nicht überschrieben. Du kannst den Text kopieren.",
        InsertBlockReason.CommandLine =>
            "In Kommandozeilen wird standardmäßig nicht diktiert – das lässt sich in den Einstellungen erlauben. Du kannst den Text kopieren.",
        InsertBlockReason.TargetUncertain =>
            "Die Art des Zielfelds war nicht sicher erkennbar. Der Text wurde vorsichtshalber nicht eingefügt.",
        InsertBlockReason.MultilineInTerminal =>
            "Mehrzeiliger Text wird nicht in eine Kommandozeile eingefügt, weil Zeilenumbrüche dort Befehle auslösen können.",
        InsertBlockReason.ClipboardUnavailable =>
            "Die Zwischenablage ließ sich nicht sicher zwischenspeichern und blieb deshalb unangetastet. "
            + "Der Text wurde nicht eingefügt.",
        _ => "Einfügen fehlgeschlagen. Du kannst den Text kopieren.",
    };

    // ---- helpers ---------------------------------------------------------

    private void NotifyWarnings(DictationResult result)
    {
        if (result.WarningCodes.Contains(WarningCode.ModelFallback))
        {
            Notify(NoticeKind.Warning, "FORMAT_FALLBACK",
                "Die Formatierung war nicht sicher möglich. Eingefügt wurde der erkannte Wortlaut – bitte kurz prüfen.");
        }
        else if (result.WarningCodes.Contains(WarningCode.LowConfidence)
            || result.WarningCodes.Contains(WarningCode.AudioUnclear))
        {
            Notify(NoticeKind.Info, "LOW_CONFIDENCE",
                "Eine Stelle war unsicher zu verstehen – bitte kurz prüfen.");
        }
    }

    private void CancelProcessing()
    {
        CancellationTokenSource? previous;
        lock (_gate) { previous = _processing; _processing = null; }
        // The source may be disposed by a finished attempt between taking it and cancelling it;
        // that race is ignored.
        try { previous?.Cancel(); } catch (ObjectDisposedException) { /* request just completed */ }
    }

    private void ClearRetained(Recording? only = null, bool keepStored = false)
    {
        Recording? cleared;
        lock (_gate)
        {
            cleared = _retained;
            // A different retained recording is left untouched; only the given one is wiped and
            // removed from the store.
            if (only != null && !ReferenceEquals(cleared, only)) { cleared = null; goto Wipe; }
            _retained = null;
            _retentionTimer?.Dispose();
            _retentionTimer = null;
        }
    Wipe:
        if (only != null)
        {
            // The PCM buffer is zeroed before release, so the audio does not stay readable in
            // memory.
            Array.Clear(only.Pcm);
            Unstore(only, keepStored);
        }
        if (cleared != null)
        {
            Array.Clear(cleared.Pcm);
            Unstore(cleared, keepStored);
        }
    }

    private void RememberLastDictation(string text)
    {
        lock (_gate) _lastDictation = text;
        LastDictationChanged?.Invoke();
    }

    private void SetPreview(PreviewContent? preview)
    {
        Preview = preview;
        PreviewChanged?.Invoke(preview);
    }

    private void Notify(NoticeKind kind, string code, string message,
        PreviewAction action = PreviewAction.None) => Notice?.Invoke(new DictationNotice(kind, message, code, action));

    /// <summary>One processing attempt per client dictation, its state, its send metadata.</summary>
    private sealed class Recording(byte[] pcm)
    {
        public byte[] Pcm { get; } = pcm;
        /// <summary>
        /// A fresh id per recording; it is reused for every retry and for the pending-store key,
        /// which makes it the idempotency key.
        /// </summary>
        public string ClientSessionId { get; } = Guid.NewGuid().ToString("N");
        public DateTimeOffset? Deadline { get; set; }
        /// <summary>When the speech was heard — preserved into the pending store (design §3.16).</summary>
        public DateTimeOffset RecordedAt { get; init; }
        /// <summary>The exact metadata the backend received, for a later hand-off by this client.</summary>
        public DictationMetadata? Sent { get; set; }
        /// <summary>Held in the pending store; cleared by <see cref="Unstore"/>.</summary>
        public bool Stored { get; set; }
    }
}
