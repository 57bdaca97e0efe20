namespace Diktiergeraet.Core.Session;

/// <summary>
/// Coarse classification of the focused element.
/// </summary>
public enum FocusTargetKind
{
    /// <summary>Nothing writable is focused.</summary>
    NotWritable,

    /// <summary>An editable text field or document.</summary>
    Writable,

    /// <summary>A password or secret field.</summary>
    Sensitive,

    /// <summary>A terminal or shell, which may execute inserted text as a command.</summary>
    CommandLine,
}
