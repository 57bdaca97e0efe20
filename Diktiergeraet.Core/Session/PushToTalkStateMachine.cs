/*
 * A push-to-talk state machine that turns Control and Windows key events, from either side of the
 * keyboard, into commands such as Start, Finish, Discard, Latch and Rejected. KeyDown and KeyUp
 * update four modifier flags. They then pass each key to one of three handlers: OnComboChanged for
 * the modifiers, OnLatchKeyDown for the latch key, and OnOtherKeyDown for everything else. Each
 * handler switches on the current state. Resync, NotifyDictationStarted, NotifyDictationEnded and
 * Reset adjust the same state from outside events. Everything except the latch key setting runs
 * under one lock, and the start callback is always invoked inside it.
 */
namespace Diktiergeraet.Core.Session;

/// <summary>
/// Endlicher Automat des Push-to-talk (Abschnitt 7.2).
/// Die volle Kombination Ctrl+Win muss gehalten werden.
/// </summary>
public sealed class PushToTalkStateMachine
{
    /// <summary>Schwelle zwischen Tippen und Halten (250 ms).</summary>
    public static readonly TimeSpan DefaultTapThreshold = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Called each time a start is attempted. StartRejection.None allows the start; any other value
    /// is handed back inside the Rejected result.
    /// </summary>
    private readonly Func<StartRejection> _canStart;
    private readonly TimeProvider _time;
    private readonly TimeSpan _tapThreshold;
    private readonly Lock _gate = new();

    // Die Einrasttaste wird ohne Sperre gesetzt und gelesen; das Feld ist volatile,
    // damit der Hook-Thread stets den zuletzt gesetzten Wert sieht.
    private volatile LatchKey _latchKey;

    // Zustand.
    private PushToTalkState _state;
    /// <summary>
    /// Left and right keys have separate flags, so releasing one Control key while the other is
    /// still down keeps the combination intact.
    /// </summary>
    private bool _leftControl;
    private bool _rightControl;
    private bool _leftWindows;
    private bool _rightWindows;
    /// <summary>
    /// Holds the latch key that is currently down after it latched or was recorded. Its auto-repeat
    /// presses and its release are swallowed.
    /// </summary>
    private PushToTalkKey? _heldLatchKey;
    /// <summary>
    /// Used only in the latched state. While this is set, keys left over from the start are still
    /// down, and pressing the combination must not finish the recording until every Control and
    /// Windows key has been released once.
    /// </summary>
    private bool _releaseRequired;
    /// <summary>
    /// Marks a wait that was caused by a rejected start with the combination still held, which is
    /// what allows RetryStart. It is cleared once the combination breaks or a foreign key is
    /// pressed.
    /// </summary>
    private bool _rejectedHold;
    private long _pressedAt;

    public PushToTalkStateMachine(Func<StartRejection> canStart, TimeProvider? timeProvider = null, TimeSpan? tapThreshold = null)
    {
        _canStart = canStart;
        _time = timeProvider ?? TimeProvider.System;
        _tapThreshold = tapThreshold ?? DefaultTapThreshold;
    }

    public PushToTalkState State
    {
        get { lock (_gate) return _state; }
    }

    public LatchKey LatchKey
    {
        get => _latchKey;
        set => _latchKey = value;
    }

    private bool ControlDown => _leftControl || _rightControl;
    private bool WindowsDown => _leftWindows || _rightWindows;
    private bool Combo => ControlDown && WindowsDown;
    private bool AllReleased => !ControlDown && !WindowsDown;

    public PushToTalkResult KeyDown(PushToTalkKey key)
    {
        lock (_gate)
        {
            // The state of the combination before this key is passed on, so the handler can react
            // only to the edge from not held to held and back.
            if (IsComboKey(key))
            {
                var wasCombo = Combo;
                SetComboKey(key, true);
                return OnComboChanged(wasCombo);
            }
            // A key equal to _heldLatchKey still takes the latch path after LatchKey has been
            // changed, so its auto-repeat keeps being swallowed.
            return IsLatchKey(key) || key == _heldLatchKey ? OnLatchKeyDown(key) : OnOtherKeyDown();
        }
    }

    public PushToTalkResult KeyUp(PushToTalkKey key)
    {
        lock (_gate)
        {
            if (IsComboKey(key))
            {
                var wasCombo = Combo;
                SetComboKey(key, false);
                return OnComboChanged(wasCombo);
            }

            // The release of the held latch key is swallowed to match its swallowed press.
            if (key == _heldLatchKey)
            {
                _heldLatchKey = null;
                return new PushToTalkResult(PushToTalkCommand.None, Swallow: true, StartRejection.None);
            }

            return PushToTalkResult.Nothing;
        }
    }

    /// <summary>
    /// Übernimmt einen gemeldeten Tastenstand und stellt verlorene Druck- und
    /// Loslassereignisse nach.
    /// null bedeutet: der Stand ist (noch) unbekannt, die Taste wird nicht nachgestellt.
    /// </summary>
    public PushToTalkResult Resync(bool? controlDown, bool? windowsDown)
    {
        lock (_gate)
        {
            var wasCombo = Combo;
            var changed = false;
            var markedHeld = false;

            // Reported releases are applied first, and each one clears both sides of that
            // modifier.
            if (controlDown is false && ControlDown)
            {
                _rightControl = _leftControl = false;
                changed = true;
            }
            if (windowsDown is false && WindowsDown)
            {
                _rightWindows = _leftWindows = false;
                changed = true;
            }

            // A reported press sets only the left flag, and only when neither side is known to be
            // down. It never counts as a fresh press.
            if (controlDown == true && !ControlDown)
            {
                _leftControl = true;
                markedHeld = true;
            }
            if (windowsDown == true && !WindowsDown)
            {
                _leftWindows = true;
                markedHeld = true;
            }

            // Keys found already held must not start a recording. In Bereit the machine waits for
            // their release instead. In the latched state they must be released before the
            // combination can finish the session.
            if (markedHeld)
            {
                if (_state == PushToTalkState.Bereit)
                    _state = PushToTalkState.WarteAufLoslassen;
                else if (_state == PushToTalkState.AufnahmeEingerastet)
                    _releaseRequired = true;
            }

            // Only releases reach OnComboChanged. For example, in AufnahmeGedrueckt, Resync(false,
            // null) clears both Control flags, the combination breaks, and the hold time decides
            // between Discard and Finish.
            return changed ? OnComboChanged(wasCombo || markedHeld) : PushToTalkResult.Nothing;
        }
    }

    /// <summary>
    /// Kombination noch gehalten, Start aber abgelehnt: ein späterer Versuch über
    /// <see cref="RetryStart"/> ist möglich.
    /// </summary>
    public bool IsRejectedHold
    {
        get
        {
            lock (_gate)
                return _state == PushToTalkState.WarteAufLoslassen && _rejectedHold && Combo;
        }
    }

    /// <summary>
    /// Nachfassung: startet eine abgelehnte, noch gehaltene Kombination, sobald der Start
    /// erlaubt ist. Sonst ergibt sich nichts.
    /// </summary>
    public PushToTalkResult RetryStart()
    {
        lock (_gate)
        {
            // A retry happens only while the rejected combination is still held and the callback
            // now returns StartRejection.None.
            if (_state != PushToTalkState.WarteAufLoslassen || !_rejectedHold
                || !Combo || _canStart() != StartRejection.None)
                return PushToTalkResult.Nothing;

            _rejectedHold = false;
            _state = PushToTalkState.AufnahmeGedrueckt;
            // The tap threshold is measured from the retry, not from the original press.
            _pressedAt = _time.GetTimestamp();
            return new PushToTalkResult(PushToTalkCommand.Start, Swallow: false);
        }
    }

    /// <summary>Eine Diktatsitzung wurde anderweitig gestartet: sie gilt als eingerastet.</summary>
    public void NotifyDictationStarted()
    {
        lock (_gate)
        {
            // An ongoing recording keeps its state, including _releaseRequired.
            if (_state is PushToTalkState.AufnahmeGedrueckt or PushToTalkState.AufnahmeEingerastet)
                return;
            _state = PushToTalkState.AufnahmeEingerastet;
            // Keys that are still down when an outside start happens must be released before the
            // combination can end the session.
            _releaseRequired = !AllReleased;
            _rejectedHold = false;
        }
    }

    /// <summary>Die Diktatsitzung ist vorbei: eine laufende Aufnahme endet; sind noch
    /// Tasten gedrückt, wird auf das Loslassen gewartet.</summary>
    public void NotifyDictationEnded()
    {
        lock (_gate)
        {
            if (_state is PushToTalkState.AufnahmeGedrueckt or PushToTalkState.AufnahmeEingerastet)
            {
                _releaseRequired = false;
                // Keys still held after the end wait for release, so they cannot immediately start
                // a new recording.
                _state = AllReleased ? PushToTalkState.Bereit : PushToTalkState.WarteAufLoslassen;
            }
        }
    }

    /// <summary>Reset (z.B. bei Sperrbildschirm): alles verwerfen, gehaltene Aufnahme abbrechen.</summary>
    public PushToTalkResult Reset()
    {
        lock (_gate)
        {
            var wasRecording = _state is PushToTalkState.AufnahmeGedrueckt or PushToTalkState.AufnahmeEingerastet;
            _rightControl = _leftControl = _rightWindows = _leftWindows = false;
            _heldLatchKey = null;
            _rejectedHold = false;
            _releaseRequired = false;
            _state = PushToTalkState.Bereit;
            // Discard is returned only if a recording was running; the caller must throw it away.
            return wasRecording
                ? new PushToTalkResult(PushToTalkCommand.Discard, Swallow: false)
                : PushToTalkResult.Nothing;
        }
    }

    /// <summary>
    /// Every key whose value, read as unsigned, is at most RightWindows counts as a combination
    /// key. SetComboKey ignores any of those that is not one of the four named keys.
    /// </summary>
    private static bool IsComboKey(PushToTalkKey key) => (uint)key <= (uint)PushToTalkKey.RightWindows;

    /// <summary>
    /// Space and Shift match only when they are the configured latch key. Any other LatchKey value
    /// matches neither.
    /// </summary>
    private bool IsLatchKey(PushToTalkKey key) =>
        key == PushToTalkKey.Space && _latchKey == LatchKey.Space
        || key == PushToTalkKey.Shift && _latchKey == LatchKey.Shift;

    private void SetComboKey(PushToTalkKey key, bool down)
    {
        switch (key)
        {
            case PushToTalkKey.LeftControl: _leftControl = down; break;
            case PushToTalkKey.RightControl: _rightControl = down; break;
            case PushToTalkKey.LeftWindows: _leftWindows = down; break;
            case PushToTalkKey.RightWindows: _rightWindows = down; break;
        }
    }

    private PushToTalkResult OnComboChanged(bool wasCombo)
    {
        switch (_state)
        {
            case PushToTalkState.Bereit:
                // Only the edge into a full combination starts a recording. A combination that is
                // already held never starts again.
                if (!wasCombo && Combo)
                {
                    var rejection = _canStart();
                    if (rejection == StartRejection.None)
                    {
                        _state = PushToTalkState.AufnahmeGedrueckt;
                        _pressedAt = _time.GetTimestamp();
                        return new PushToTalkResult(PushToTalkCommand.Start, Swallow: false);
                    }
                    // After a rejection, a full release returns to Bereit, so the next complete
                    // press is asked again.
                    _state = PushToTalkState.WarteAufLoslassen;
                    _rejectedHold = true;
                    return new PushToTalkResult(PushToTalkCommand.Rejected, Swallow: false, Rejection: rejection);
                }
                break;

            case PushToTalkState.AufnahmeGedrueckt:
                if (!Combo)
                {
                    // With a 250 ms threshold, a hold of 180 ms gives Discard and a hold of 400
                    // ms gives Finish.
                    var elapsed = _time.GetElapsedTime(_pressedAt);
                    // Keys still down after the combination breaks lead to WarteAufLoslassen,
                    // which blocks a restart until everything is up.
                    _state = AllReleased ? PushToTalkState.Bereit : PushToTalkState.WarteAufLoslassen;
                    return new PushToTalkResult(
                        elapsed < _tapThreshold ? PushToTalkCommand.Discard : PushToTalkCommand.Finish,
                        Swallow: false);
                }
                break;

            case PushToTalkState.AufnahmeEingerastet:
                // For example: with Ctrl+Win held, pressing Space latches with release required.
                // Releasing all keys clears the flag. Pressing Ctrl+Win again then returns Finish
                // and waits for release.
                if (_releaseRequired)
                {
                    if (AllReleased)
                        _releaseRequired = false;
                }
                else if (!wasCombo && Combo)
                {
                    _state = PushToTalkState.WarteAufLoslassen;
                    return new PushToTalkResult(PushToTalkCommand.Finish, Swallow: false);
                }
                break;

            case PushToTalkState.WarteAufLoslassen:
                // Breaking the combination ends the chance of a retry, even before every key is
                // up.
                if (!Combo)
                    _rejectedHold = false;
                if (AllReleased)
                    _state = PushToTalkState.Bereit;
                break;
        }
        return PushToTalkResult.Nothing;
    }

    private PushToTalkResult OnLatchKeyDown(PushToTalkKey key)
    {
        // Auto-repeat of the held latch key is swallowed without any other effect.
        if (key == _heldLatchKey)
            return new PushToTalkResult(PushToTalkCommand.None, Swallow: true);

        switch (_state)
        {
            case PushToTalkState.AufnahmeGedrueckt:
                _state = PushToTalkState.AufnahmeEingerastet;
                _heldLatchKey = key;
                _releaseRequired = true;
                return new PushToTalkResult(PushToTalkCommand.Latch, Swallow: true);

            // A latch key pressed while leftover keys are still down is swallowed and remembered
            // as held, but produces no second Latch.
            case PushToTalkState.AufnahmeEingerastet when _releaseRequired:
                _heldLatchKey = key;
                return new PushToTalkResult(PushToTalkCommand.None, Swallow: true);
        }

        // In every other state the latch key behaves like a foreign key.
        return OnOtherKeyDown();
    }

    /// <summary>Eine fremde Taste bricht die Kombination ab.</summary>
    private PushToTalkResult OnOtherKeyDown()
    {
        switch (_state)
        {
            case PushToTalkState.Bereit:
                // A foreign key pressed while a modifier is down blocks any start until all are
                // released. For example, Ctrl, then C, then Win starts nothing.
                if (!AllReleased)
                    _state = PushToTalkState.WarteAufLoslassen;
                break;
            case PushToTalkState.AufnahmeGedrueckt:
                _state = PushToTalkState.WarteAufLoslassen;
                // A foreign key during a held recording discards it, whatever the hold time.
                return new PushToTalkResult(PushToTalkCommand.Discard, Swallow: false);
            case PushToTalkState.WarteAufLoslassen:
                // A foreign key during a rejected hold prevents a later RetryStart from starting
                // it.
                _rejectedHold = false;
                break;
        }
        return PushToTalkResult.Nothing;
    }
}
