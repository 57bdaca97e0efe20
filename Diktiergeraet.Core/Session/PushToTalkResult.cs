namespace Diktiergeraet.Core.Session;

/// <summary>
/// The decision for one key edge: the command for the host, whether the key is
/// swallowed, and why a start was rejected.
/// </summary>
public readonly record struct PushToTalkResult(
    PushToTalkCommand Command,
    bool Swallow = false,
    StartRejection Rejection = StartRejection.None)
{
    /// <summary>
    /// The default value: no command, key not swallowed, no rejection.
    /// </summary>
    public static readonly PushToTalkResult Nothing;
}
