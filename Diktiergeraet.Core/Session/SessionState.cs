namespace Diktiergeraet.Core.Session;

/// <summary>The foreground target window and its focused element at one moment.</summary>
public sealed record TargetSnapshot(
    nint WindowHandle,
    nint FocusHandle,
    uint ProcessId,
    string ProcessName,
    bool IsPassword,
    bool HasSelection,
    bool IsOwnWindow,
    string FocusElementId = "",
    bool IsUncertain = false,
    bool IsTerminal = false,
    string FocusElementKind = "",
    bool IsTextInput = true,
    bool IsReadOnly = false)
{
    /// <summary>
    /// A zero window handle marks a snapshot with no foreground target; the policy treats it as no
    /// target or as a lost window.
    /// </summary>
    public bool IsValid => WindowHandle != nint.Zero;
}

public sealed record InsertVerdict(
    InsertDecision Decision,
    InsertBlockReason Reason,
    string Detail = "");

public static class InsertionGuard
{
    /// <summary>
    /// Pure policy: should this transcript be pasted, and how? Any uncertainty
    /// (target gone, changed, unknown, password) downgrades the action to preview.
    /// <paramref name="terminalAllowed"/> is the command-line opt-in: false keeps a
    /// terminal target a blocked preview, true lets it be inserted.
    /// </summary>
    public static InsertVerdict Decide(
        TargetSnapshot captured,
        TargetSnapshot current,
        bool targetWindowExists,
        string text,
        bool terminalAllowed = true)
    {
        // Null or empty text is checked first, so no other reason is reported for an empty
        // transcript.
        if (string.IsNullOrEmpty(text))
        {
            return new InsertVerdict(InsertDecision.Preview, InsertBlockReason.EmptyText);
        }

        if (captured is null || !captured.IsValid || captured.IsOwnWindow)
        {
            return new InsertVerdict(InsertDecision.Preview, InsertBlockReason.NoTarget);
        }

        // The captured password flag blocks even when the current snapshot is missing, before any
        // refocus.
        if (captured.IsPassword)
        {
            return new InsertVerdict(InsertDecision.Preview, InsertBlockReason.PasswordField);
        }

        if (!targetWindowExists)
        {
            return new InsertVerdict(InsertDecision.Preview, InsertBlockReason.TargetGone);
        }

        // A terminal target stays a preview unless the command-line mode allows it.
        if (captured.IsTerminal && !terminalAllowed)
        {
            return new InsertVerdict(InsertDecision.Preview, InsertBlockReason.CommandLine);
        }

        // Never several lines into a shell command line: each CR / LF acts as
        // Enter/Return and would execute one command per line.
        if (captured.IsTerminal && text.AsSpan().IndexOfAny(new[] { '\r', '\n' }) >= 0)
        {
            return new InsertVerdict(InsertDecision.Preview, InsertBlockReason.MultilineInTerminal);
        }

        // A missing or different current window is not a block: the captured window still exists,
        // so the host refocuses it before pasting.
        if (current is null || !current.IsValid || current.WindowHandle != captured.WindowHandle)
        {
            return new InsertVerdict(InsertDecision.RefocusThenInsert, InsertBlockReason.None);
        }

        // A changed focus handle means the target is unsafe to write to; never guess.
        if (current.FocusHandle != captured.FocusHandle)
        {
            return new InsertVerdict(
                InsertDecision.Preview,
                InsertBlockReason.TargetChanged,
                $"focus-handle {captured.FocusHandle:X}->{current.FocusHandle:X}, element {captured.FocusElementId}->{current.FocusElementId}, uncertain {captured.IsUncertain}->{current.IsUncertain}");
        }

        if (current.IsPassword)
        {
            return new InsertVerdict(InsertDecision.Preview, InsertBlockReason.PasswordField);
        }

        if (current.IsUncertain)
        {
            return new InsertVerdict(InsertDecision.Preview, InsertBlockReason.TargetUncertain);
        }

        // Same window and same raw focus HWND are not enough: one HWND may host
        // several widgets, so a differing element identity is a target change.
        if (captured.FocusElementId.Length > 0 && current.FocusElementId.Length > 0 && captured.FocusElementId != current.FocusElementId)
        {
            return new InsertVerdict(
                InsertDecision.Preview,
                InsertBlockReason.TargetChanged,
                $"element {captured.FocusElementId} ({captured.FocusElementKind}) -> {current.FocusElementId} ({current.FocusElementKind})");
        }

        // The focused control may be read-only even though it looks editable.
        if (current.IsReadOnly)
        {
            return new InsertVerdict(InsertDecision.Preview, InsertBlockReason.ReadOnlyTarget, current.FocusElementKind);
        }

        // The focused element does not accept text input.
        if (!current.IsTextInput)
        {
            return new InsertVerdict(InsertDecision.Preview, InsertBlockReason.NotEditable, current.FocusElementKind);
        }

        // Reached only when window and focus handle match and the current element is certain,
        // writable and accepts text.
        return new InsertVerdict(InsertDecision.Insert, InsertBlockReason.None);
    }

    /// <summary>
    /// Normalise dictated text for pasting: CRLF/CR to LF, drop trailing newlines
    /// and spaces, then use CRLF line breaks.
    /// </summary>
    public static string PrepareTextForPaste(string text)
    {
        // Example: "a\r\nb\r \n" becomes "a\nb\n \n", is trimmed to "a\nb", then becomes "a\r\nb".
        // Trimming must precede the CRLF step, because TrimEnd would leave a trailing '\r' behind.
        return text
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .TrimEnd('\n', ' ')
            .Replace("\n", "\r\n");
    }
}
