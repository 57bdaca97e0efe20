namespace Diktiergeraet.Core.Pipeline;

/// <summary>
/// Produces a verbatim transcript of one WAV recording.
/// </summary>
public interface ITranscriber
{
    /// <summary>
    /// The input is a whole WAV container, not raw PCM.
    /// </summary>
    Task<string> TranscribeAsync(ReadOnlyMemory<byte> wav, TranscriptionHints hints, CancellationToken cancellationToken);
}
