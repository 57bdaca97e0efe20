namespace Diktiergeraet.Core.Session;

/// <summary>
/// The key-driven dictation state.
/// </summary>
public enum PushToTalkState
{
    /// <summary>Ready.</summary>
    Bereit,

    /// <summary>Recording while a capture key is held.</summary>
    AufnahmeGedrueckt,

    /// <summary>Recording latched.</summary>
    AufnahmeEingerastet,

    /// <summary>Waiting for the capture keys to be released.</summary>
    WarteAufLoslassen,
}
