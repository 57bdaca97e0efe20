namespace Diktiergeraet.Core.Session;

/// <summary>
/// Events that drive a dictation session.
/// </summary>
public enum DictationTrigger
{
    /// <summary>
    /// Start is the trigger that begins a new session.
    /// </summary>
    Start,
    Confirm,
    Cancel,
    ResultReady,
    ProcessingFailed,
    Inserted,
    InsertBlocked,
    Retry,
    PreviewClosed,
}
