namespace Diktiergeraet.Core.Session;

/// <summary>
/// Which key latches a push-to-talk recording.
/// </summary>
public enum LatchKey
{
    /// <summary>Space latches the take.</summary>
    Space,

    /// <summary>Shift latches the take.</summary>
    Shift,

    /// <summary>Nothing latches.</summary>
    None,
}
