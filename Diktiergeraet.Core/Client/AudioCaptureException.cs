namespace Diktiergeraet.Core.Client;

/// <summary>Thrown when the selected microphone cannot be opened (denied, busy, unplugged mid-session).</summary>
public sealed class AudioCaptureException(string message, Exception? inner = null) : Exception(message, inner);
