using System.Runtime.InteropServices;
using Diktiergeraet.Core.Client;
using Diktiergeraet.Core.Session;
using Diktiergeraet.Windows.Native;
using static Diktiergeraet.Windows.Native.NativeMethods;

namespace Diktiergeraet.Windows.Insertion;

/// <summary>
/// Inserts text into the application the user dictated into.
///
/// The text is not copied into the user's clipboard: it lives on the clipboard
/// only while the target is reading it, excluded from clipboard history, cloud
/// sync and other monitors, and the user's previous contents — every format,
/// not just text — are put back exactly as before.
///
/// Typing into the target is used instead for short single-line text when
/// the user chose it or when the clipboard could not be backed up.
/// </summary>
internal sealed class ClipboardInserter : ITextInserter, IDisposable
{
    /// <summary>How long to wait for the modifiers of the dictation shortcut
    /// to be released before giving up.</summary>
    private static readonly TimeSpan ModifierTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Pause after the target read the text before the user's clipboard is
    /// put back, so the restore does not compete with a render request still
    /// in flight.
    /// </summary>
    private static readonly TimeSpan AfterConsume = TimeSpan.FromMilliseconds(150);

    /// <summary>Bound on waiting for the target to read the clipboard.</summary>
    private static readonly TimeSpan ConsumeTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// When the text was rendered for a window that could not be attributed
    /// to the target, the insertion counts as done once this long has passed
    /// since the paste was sent.
    /// </summary>
    private static readonly TimeSpan UnverifiedDelay = TimeSpan.FromMilliseconds(450);

    /// <summary>
    /// Its handle owns the clipboard during an offer, and the hook receives the render and destroy
    /// messages.
    /// </summary>
    private readonly MessageWindow _window;
    /// <summary>
    /// Read at each insertion, so a changed setting applies to the next one.
    /// </summary>
    private readonly Func<InsertMethod> _method;

    /// <summary>The text currently offered to other applications.</summary>
    private string? _offeredText;

    /// <summary>The user's clipboard, captured just before the insertion.</summary>
    private ClipboardBackup? _backup;

    /// <summary>Process of the window that was the focus target.</summary>
    private uint _targetProcess;

    private nint _targetWindow;

    /// <summary>True once the text was offered and Ctrl+V is being sent.</summary>
    private bool _sent;

    /// <summary>The target read the offered text after the paste was sent.</summary>
    private bool _consumedByTarget;

    /// <summary>The text was rendered, but not for the target after the paste.</summary>
    private bool _renderedForOther;

    /// <summary>Longest text that is typed rather than pasted.</summary>
    private const int MaxTypedLength = 1000;

    public ClipboardInserter(MessageWindow window, Func<InsertMethod> method)
    {
        _window = window;
        _method = method;
        _window.AddHook(WndProc);
    }

    public async Task<InsertOutcome> InsertAsync(TargetSnapshot target, string text, CancellationToken cancellationToken)
    {
        // Held modifiers from the dictation shortcut would otherwise combine with the pasted
        // Ctrl+V or the typed characters.
        if (!await WaitForModifiersReleasedAsync(cancellationToken))
            return new InsertOutcome(false, InsertBlockReason.InsertFailed);

        // Checked before the clipboard is touched, so a moved focus costs nothing.
        if (GetForegroundWindow() != target.WindowHandle)
            return new InsertOutcome(false, InsertBlockReason.TargetChanged);

        // Line breaks and tabs are control characters, so multi-line text is never typed.
        var typable = IsTypable(text) && target.IsTextInput && !target.IsReadOnly;

        // The user chose typing over the clipboard.
        if (typable && _method() == InsertMethod.TypeSingleLine)
            return await TypeAsync(target, text, cancellationToken);

        // Taken before Offer empties the clipboard. The user's contents are never replaced without
        // a backup.
        var backup = ClipboardBackup.TryCapture(_window.Handle);
        if (backup is null)
            return typable ? await TypeAsync(target, text, cancellationToken) : new InsertOutcome(false, InsertBlockReason.ClipboardUnavailable);

        // Per-insertion state. WndProc reads and sets these while the offer is live.
        _backup = backup;
        _targetProcess = target.ProcessId;
        _targetWindow = target.WindowHandle;
        _sent = false;
        _consumedByTarget = false;
        _renderedForOther = false;

        // From here on, every exit, success or failure, puts the user's clipboard back.
        try
        {
            if (!Offer(text))
                return new InsertOutcome(false, InsertBlockReason.ClipboardUnavailable);

            // A little room for clipboard monitors (history, cloud sync, paste
            // managers) to notice the offer; moving the focus meanwhile cancels.
            await Task.Delay(MonitorSettle, cancellationToken);

            if (GetForegroundWindow() != target.WindowHandle)
                return new InsertOutcome(false, InsertBlockReason.TargetChanged);

            // Now that the shortcut has ended, a modifier still physically
            // down can only belong to the user: a key held while Ctrl is
            // pressed turns the paste into something else.
            if (AnyModifierDown())
                return new InsertOutcome(false, InsertBlockReason.InsertFailed);

            // Another process took the clipboard meanwhile: pasting now would
            // insert its contents instead of the dictated text.
            if (GetClipboardOwner() != _window.Handle)
                return new InsertOutcome(false, InsertBlockReason.ClipboardUnavailable);

            // Set before the keys go out, so a render caused by the paste counts as the target's.
            // Renders before this count as other.
            _sent = true;
            // Both ConsumeTimeout and UnverifiedDelay are measured from here.
            var sentAt = System.Diagnostics.Stopwatch.StartNew();

            // SendInput reports fewer than four events when the input was blocked.
            if (!SendPaste())
                return new InsertOutcome(false, InsertBlockReason.InsertFailed);

            // Polls every 15 ms for at most 3 s, about 200 rounds.
            while (sentAt.Elapsed < ConsumeTimeout)
            {
                // The paste message is queued after the read: honoring it
                // before would replace the clipboard while it is being read.
                if (_consumedByTarget)
                {
                    // Gives the target 150 ms to finish the paste before the clipboard is
                    // replaced.
                    await Task.Delay(AfterConsume, cancellationToken);
                    return new InsertOutcome(true, InsertBlockReason.None);
                }

                // Unverified success. A render at 100 ms succeeds at the 450 ms mark; one at 600
                // ms succeeds on the next poll.
                if (_renderedForOther && sentAt.Elapsed >= UnverifiedDelay)
                    return new InsertOutcome(true, InsertBlockReason.None);

                await Task.Delay(15, cancellationToken);
            }

            // No read within 3 s counts as a failure, and the finally restores the clipboard.
            return new InsertOutcome(false, InsertBlockReason.InsertFailed);
        }
        finally
        {
            RestoreClipboard();
        }
    }

    /// <summary>
    /// Replaces the clipboard with delayed rendering: the format is announced
    /// but carries no data until something actually requests it.
    /// The text is rendered when the target requests it on Ctrl+V. Returns
    /// false when the clipboard could not be taken over.
    /// </summary>
    private bool Offer(string text)
    {
        // Opening with this window makes it the owner after EmptyClipboard. Delayed rendering
        // needs that, since only the owner receives WM_RENDERFORMAT.
        if (!ClipboardAccess.Open(_window.Handle))
            return false;

        try
        {
            if (!EmptyClipboard())
                return false;

            // Set before the format is announced so that any render request finds the text.
            _offeredText = text;
            SetClipboardData(CF_UNICODETEXT, 0);

            // Four zero bytes = DWORD 0: exclude from clipboard history,
            // cloud sync and other programs monitoring the clipboard.
            var excluded = new byte[] { 0, 0, 0, 0 };
            ClipboardAccess.SetBytes(ClipboardAccess.ExcludeFromMonitors, excluded);
            ClipboardAccess.SetBytes(ClipboardAccess.CanIncludeInHistory, excluded);
            ClipboardAccess.SetBytes(ClipboardAccess.CanUploadToCloud, excluded);
            return true;
        }
        finally
        {
            // The clipboard must be closed before the target can open it to paste.
            CloseClipboard();
        }
    }

    /// <summary>Puts back what the user had copied; clears the offer.</summary>
    private void RestoreClipboard()
    {
        // State is cleared first. A render request during the restore then finds no text, and a
        // second call, as from Dispose, finds no backup and returns.
        var backup = _backup;
        _backup = null;
        _offeredText = null;
        _sent = false;

        if (backup is null)
            return;

        // The capture is cleared whether or not the restore succeeded.
        backup.Restore(_window.Handle);
        backup.Clear();
    }

    private nint WndProc(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        switch (message)
        {
            // Sent while the requesting program holds the clipboard open, so the text is set here
            // without opening it.
            case WM_RENDERFORMAT:
                // Only text is announced. After RestoreClipboard the text is null and the request
                // goes unanswered.
                if ((uint)wParam == CF_UNICODETEXT && _offeredText is { } text)
                {
                    // Rendered for every requester; who asked decides only how the read is
                    // counted.
                    ClipboardAccess.SetText(text);

                    // Only a read by the target after the paste counts as the
                    // insertion; any other render is noted separately.
                    if (_sent && IsTarget(GetOpenClipboardWindow()))
                        _consumedByTarget = true;
                    else
                        _renderedForOther = true;

                    handled = true;
                }
                break;

            case WM_DESTROYCLIPBOARD:
                // The offer is being dropped, by another program or by this one's own Offer or
                // restore, which still hold the clipboard open: forgetting the text is enough for
                // it not to be pasted later.
                _offeredText = null;
                handled = true;
                break;
        }

        return 0;
    }

    /// <summary>
    /// Whether the application currently holding the clipboard open is the one
    /// the text was inserted into. Hidden listener windows render formats too,
    /// but they are not the target and must not trigger the restore.
    /// </summary>
    private bool IsTarget(nint opener)
    {
        if (opener == 0)
            return true; // a clipboard opened without a window is attributed to the target

        var process = ProcessOf(opener);

        // Matches either the process recorded in the snapshot or the one that now owns the target
        // window.
        return process == _targetProcess || process == ProcessOf(_targetWindow);
    }

    private static bool SendPaste()
    {
        // Ctrl goes down before V and up after it, so the target sees V with Ctrl held.
        var inputs = new[]
        {
            KeyInput(VK_CONTROL, release: false),
            KeyInput(VK_V, release: false),
            KeyInput(VK_V, release: true),
            KeyInput(VK_CONTROL, release: true),
        };

        // A partial insertion counts as failure.
        return SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>()) == inputs.Length;
    }

    /// <summary>
    /// Delivers the text as Unicode key events.
    /// </summary>
    /// <remarks>
    /// Checks the focus before each character rather than once up front:
    /// synthetic input is delivered asynchronously and can stay queued long
    /// after its send call returns. Not transactional — characters already
    /// delivered after the check remain where they are.
    /// </remarks>
    private static async Task<InsertOutcome> TypeAsync(TargetSnapshot target, string text, CancellationToken cancellationToken)
    {
        var offset = 0;
        while (offset < text.Length)
        {
            // Before the first character, a focus change is reported as TargetChanged. Later, the
            // typed part stays and InsertFailed is reported.
            if (GetForegroundWindow() != target.WindowHandle)
                return new InsertOutcome(false, offset == 0 ? InsertBlockReason.TargetChanged : InsertBlockReason.InsertFailed);

            // A surrogate pair goes out in one call, so a focus check never splits it, and an
            // emoji gives 2 units and 4 events. A lone high surrogate at the end goes alone.
            var length = char.IsHighSurrogate(text[offset]) && offset + 1 < text.Length ? 2 : 1;
            var inputs = new INPUT[length * 2];
            for (var i = 0; i < length; i++)
            {
                inputs[2 * i] = UnicodeInput(text[offset + i], release: false);
                inputs[2 * i + 1] = UnicodeInput(text[offset + i], release: true);
            }

            if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>()) != inputs.Length)
                return new InsertOutcome(false, InsertBlockReason.InsertFailed);

            offset += length;
            // At 40 ms per step, 1,000 characters take at least 40 s.
            await Task.Delay(TypePause, cancellationToken);
        }

        return new InsertOutcome(true, InsertBlockReason.None);
    }

    /// <summary>Only text up to <see cref="MaxTypedLength"/> characters and
    /// without control characters is typed; control characters as key events
    /// would act as shortcuts and commands in the target.</summary>
    private static bool IsTypable(string text) =>
        text.Length <= MaxTypedLength && !text.Any(char.IsControl);

    /// <summary>
    /// Pause after the offer so that clipboard monitors can settle before
    /// the paste is sent.
    /// </summary>
    private static readonly TimeSpan MonitorSettle = TimeSpan.FromMilliseconds(120);

    private static bool AnyModifierDown() =>
        IsKeyDown(VK_SHIFT) || IsKeyDown(VK_CONTROL) || IsKeyDown(VK_MENU) ||
        IsKeyDown(VK_LWIN) || IsKeyDown(VK_RWIN);

    /// <summary>
    /// Polls every 20 ms and gives up after 2 s, about 100 polls.
    /// </summary>
    private static async Task<bool> WaitForModifiersReleasedAsync(CancellationToken cancellationToken)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();

        while (AnyModifierDown())
        {
            if (watch.Elapsed > ModifierTimeout)
                return false;

            await Task.Delay(20, cancellationToken);
        }

        return true;
    }

    /// <summary>
    /// Pause between characters: short enough for prose, slow enough for
    /// applications that drop synthetic input bursts.
    /// </summary>
    private static readonly TimeSpan TypePause = TimeSpan.FromMilliseconds(40);

    /// <summary>
    /// Restores the user's clipboard if an insertion still holds it; otherwise does nothing.
    /// </summary>
    public void Dispose()
    {
        RestoreClipboard();
    }
}
