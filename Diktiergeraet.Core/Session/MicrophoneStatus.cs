namespace Diktiergeraet.Core.Session;

/// <summary>
/// Availability of the microphone.
/// </summary>
public enum MicrophoneStatus
{
    /// <summary>A working capture device is present.</summary>
    Available,

    /// <summary>Devices exist but capture did not work.</summary>
    Faulted,

    /// <summary>No capture device is present at all.</summary>
    Missing,
}
