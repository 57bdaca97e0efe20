namespace Diktiergeraet.Core.Client;

/// <summary>State of a pending recording.</summary>
public enum PendingState
{
    /// <summary>Waiting to be sent.</summary>
    Waiting,

    /// <summary>Being sent.</summary>
    Sending,

    /// <summary>Sign-in is required.</summary>
    NeedsSignIn,

    /// <summary>Sending is paused.</summary>
    Paused,

    /// <summary>The text is available.</summary>
    Ready,
}
