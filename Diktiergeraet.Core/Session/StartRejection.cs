namespace Diktiergeraet.Core.Session;

/// <summary>
/// Why a new push-to-talk take was not started.
/// </summary>
public enum StartRejection
{
    /// <summary>Nothing was rejected: the take is starting.</summary>
    None,

    /// <summary>Dictation is switched off.</summary>
    Disabled,

    /// <summary>No text field is focused.</summary>
    NoTextField,

    /// <summary>A password or other protected field is focused.</summary>
    SensitiveField,

    /// <summary>The microphone is not available.</summary>
    MicrophoneUnavailable,

    /// <summary>A take is already in progress.</summary>
    Busy,

    /// <summary>Sign-in is required.</summary>
    SignInRequired,

    /// <summary>A terminal is focused.</summary>
    CommandLine,
}
