namespace Diktiergeraet.Core.Session;

/// <summary>
/// What a key event means for the recording.
/// </summary>
public enum PushToTalkCommand
{
    /// <summary>Nothing to do.</summary>
    None,

    /// <summary>Start a recording.</summary>
    Start,

    /// <summary>Latch the recording.</summary>
    Latch,

    /// <summary>Finish and send.</summary>
    Finish,

    /// <summary>Drop the take, send nothing.</summary>
    Discard,

    /// <summary>The key event was rejected.</summary>
    Rejected,
}
