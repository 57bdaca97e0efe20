using Diktiergeraet.Core.Audio;

namespace Diktiergeraet.Core.Pipeline;

/// <summary>
/// Der Schein-STT für Tests, Benches und den <c>OfflineE2E</c>-Mock-Modus (SPEC-009 §7.4,
/// SPEC-010): aus einem skriptierten Transkript, fertig. Kein <c>Thread.Sleep</c>; eine
/// Verzögerung wartet mit <c>Task.Delay</c>. Ist die Eingabe kein gültiges WAV, wirft der Schein-Anbieter
/// die übliche <see cref="ProviderException"/> — so kommt auch der PORT_ERROR-Weg ohne Netz.
/// </summary>
public sealed class MockTranscriber(string scriptedTranscript, TimeSpan delay = default) : ITranscriber
{
    public const string DefaultTranscript = "das ist ein Testdiktat vom Mock-Anbieter ohne echte Spracherkennung";
    private string _scriptedTranscript = scriptedTranscript;
    private TimeSpan _delay = delay;

    public async Task<string> TranscribeAsync(ReadOnlyMemory<byte> wav, TranscriptionHints hints, CancellationToken cancellationToken)
    {
        // Checked before parsing so a cancelled call throws even for invalid audio.
        cancellationToken.ThrowIfCancellationRequested();
        // A failed parse surfaces as a provider error rather than an argument error, so callers
        // exercise the same error path as with a real provider.
        if (!Wav.TryParse(wav.Span, out var info, out _) || info is null)
        {
            throw new ProviderException(ProviderFailure.InvalidOutput, "Mock-Anbieter: ungültiges Audio.");
        }

        // Zero or negative delays skip waiting entirely; a positive delay stays cancellable
        // through the token.
        if (_delay > TimeSpan.Zero)
        {
            await Task.Delay(_delay, cancellationToken);
        }

        // The same scripted text is returned for every valid input, independent of hints and audio
        // content.
        return _scriptedTranscript;
    }
}
