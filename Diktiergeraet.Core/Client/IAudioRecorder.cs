namespace Diktiergeraet.Core.Client;

/// <summary>
/// Records one dictation at a time as raw 16 kHz 16 bit mono PCM.
/// </summary>
public interface IAudioRecorder
{
    /// <summary>Current input level between 0 and 1 while recording.</summary>
    event Action<double> Level;

    /// <summary>Raised when the recording limit is reached.</summary>
    event Action LimitReached;

    /// <summary>Opens the microphone and starts a new take.</summary>
    void Start();

    /// <summary>Stops the take and returns the complete raw PCM.</summary>
    byte[] Stop();

    /// <summary>Stops and releases the microphone without keeping any audio.</summary>
    void Discard();
}
