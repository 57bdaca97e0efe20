namespace Diktiergeraet.Core.Session;

/// <summary>
/// Why an insert must not be carried out.
/// </summary>
public enum InsertBlockReason
{
    /// <summary>Not blocked.</summary>
    None,

    /// <summary>No target was captured.</summary>
    NoTarget,

    /// <summary>The captured target is gone.</summary>
    TargetGone,

    /// <summary>The focused target changed since capture.</summary>
    TargetChanged,

    /// <summary>A password field.</summary>
    PasswordField,

    /// <summary>The text is empty.</summary>
    EmptyText,

    /// <summary>Focus is on something that is not an editable text field.</summary>
    NotEditable,

    /// <summary>The target is read-only.</summary>
    ReadOnlyTarget,

    /// <summary>Terminal or shell: inserted text could run as a command.</summary>
    CommandLine,

    /// <summary>The target could not be judged.</summary>
    TargetUncertain,

    /// <summary>Multi-line text in a terminal.</summary>
    MultilineInTerminal,

    /// <summary>Inserting the text failed.</summary>
    InsertFailed,

    /// <summary>The clipboard is not available.</summary>
    ClipboardUnavailable,
}
