using Diktiergeraet.Contracts;
using Diktiergeraet.Core.Audio;
using Diktiergeraet.Core.Formatting;

namespace Diktiergeraet.Core.Pipeline;

/// <summary>
/// Der STT-Port (SPEC-009 §7.1). Nimmt WAV-Bytes und Hints, liefert den Rohtext.
/// </summary>
public interface ITranscriber
{
    /// <summary>
    /// Implementations receive the WAV bytes unparsed; validating the audio is left to each
    /// transcriber.
    /// </summary>
    Task<string> TranscribeAsync(ReadOnlyMemory<byte> wav, TranscriptionHints hints, CancellationToken cancellationToken);
}

/// <summary>
/// Der Formatierungs-Port (SPEC-009 §8.1). Die Methode kann werfen; der Aufrufer entscheidet
/// über den Fallback.
/// </summary>
public interface IFormatter
{
    /// <summary>
    /// Implementations may throw, including ProviderException; choosing a fallback stays with the
    /// caller.
    /// </summary>
    Task<FormatterOutput> FormatAsync(FormatterInput input, CancellationToken cancellationToken);
}

/// <summary>Die Anbieterhinweise (SPEC-009 §7.2); die Schlüsselwörter sind Daten, nie fest verdrahtet.</summary>
public sealed record TranscriptionHints(string Locale, string Prompt, IReadOnlyList<string> Keywords);

/// <summary>
/// Der Fehler eines Anbieters, mit der Fehlerart und optional dem HTTP-Statuscode.
/// </summary>
public sealed class ProviderException(ProviderFailure failure, string message, Exception? inner = null) : Exception(message, inner)
{
    public ProviderFailure Failure { get; } = failure;
    /// <summary>
    /// Init-only and optional, so failures without an HTTP response leave it null.
    /// </summary>
    public int? StatusCode { get; init; }
}
