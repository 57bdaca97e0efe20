namespace Diktiergeraet.Core.Client;

/// <summary>Tone of a short follow-up line above the bar.</summary>
public enum NoticeKind
{
    /// <summary>
    /// Info is the neutral tone for a follow-up line.
    /// </summary>
    Info,
    Warning,
    Error,
}
