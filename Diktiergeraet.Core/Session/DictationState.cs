namespace Diktiergeraet.Core.Session;

/// <summary>Stages of one dictation session.</summary>
public enum DictationState
{
    /// <summary>
    /// Idle is the stage where no dictation session is active.
    /// </summary>
    Idle,
    Recording,
    Processing,
    Inserting,
    Preview,
}
