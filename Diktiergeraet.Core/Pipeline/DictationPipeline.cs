/*
 * Checks incoming WAV segments, transcribes them one after another and turns the joined text into
 * a formatted dictation result, with timing figures for the measurement log. RunAsync first calls
 * ValidateSegments, which throws DictationRequestException with an error code before any service
 * is called. It then skips silent segments, sends the rest to the transcriber in order, and
 * returns early with an empty result when nothing usable was said. Otherwise FormatSafelyAsync
 * runs the formatter and then two checks, SafetyValidator and DialectGuard. Any failure there
 * falls back to the raw transcript with Low confidence.
 */
using System.Diagnostics;
using System.Globalization;
using Diktiergeraet.Contracts;
using Diktiergeraet.Core.Audio;
using Diktiergeraet.Core.Formatting;

namespace Diktiergeraet.Core.Pipeline;

/// <summary>Grenzwerte und Prompt-Version je Lauf.</summary>
public sealed record PipelineOptions
{
    /// <summary>
    /// Checked only after the segment count matches the metadata, so a mismatch reports
    /// INVALID_REQUEST even when the list is also too long.
    /// </summary>
    public int MaxSegments { get; init; } = 12;

    /// <summary>
    /// Compared in seconds: the default of 60 gives a limit of 3600 seconds over the summed WAV
    /// durations of all segments.
    /// </summary>
    public double MaxTotalMinutes { get; init; } = 60.0;

    /// <summary>
    /// Copied into every DictationResult, including the empty-transcript result and the fallback
    /// results.
    /// </summary>
    public string FormatPromptVersion { get; init; } = "1.0";

    /// <summary>
    /// Passed to the transcriber for every segment, together with the locale and Keywords, as one
    /// TranscriptionHints value.
    /// </summary>
    public string TranscriptionPrompt { get; init; } = "";

    public IReadOnlyList<string> Keywords { get; init; } = [];

    /// <summary>Obergrenze eines Segments in Byte, knapp unter 25 MByte.</summary>
    public const int MaxSegmentBytes = 25 * 1024 * 1024 - 1;
}

/// <summary>
/// Kennzahlen eines Laufs für den Messprotokolleintrag: Dauern, Segmentzahl,
/// Fallback und Verstoßcodes. Ohne Rohtext, ohne Audio.
/// </summary>
public sealed record PipelineMetrics(
    double AudioSeconds,
    int SegmentCount,
    int SilentSegments,
    long TranscribeMilliseconds,
    long FormatMilliseconds,
    bool Fallback,
    IReadOnlyList<string> Violations);

/// <summary>Das Ergebnis eines Pipelinelaufs samt Messwerten.</summary>
public sealed record PipelineOutcome(DictationResult Result, PipelineMetrics Metrics);

/// <summary>
/// Eingabefehler mit Fehlercode, zum Beispiel ein überlanges Segment.
/// </summary>
public sealed class DictationRequestException(string errorCode, string message) : Exception(message)
{
    public string ErrorCode { get; } = errorCode;
}

/// <summary>
/// Die Diktierpipeline: Validierung, Transkription segmentweise nacheinander, Formatierung,
/// Sicherheitsprüfung, Bewertung.
/// </summary>
public sealed class DictationPipeline(ITranscriber transcriber, IFormatter formatter, PipelineOptions options)
{
    /// <summary>WAV-Eingang prüfen; liefert die gesamte Tondauer in Sekunden.</summary>
    public static double ValidateSegments(
        DictationMetadata metadata,
        IReadOnlyList<ReadOnlyMemory<byte>> segments,
        PipelineOptions options)
    {
        // An empty list is rejected even when the metadata also claims zero segments.
        if (segments.Count == 0 || segments.Count != metadata.SegmentCount)
        {
            throw new DictationRequestException("INVALID_REQUEST", "Die Anzahl der Audiosegmente passt nicht zu segment_count.");
        }
        if (segments.Count > options.MaxSegments)
        {
            throw new DictationRequestException("PAYLOAD_TOO_LARGE", "Zu viele Audiosegmente.");
        }

        double total = 0;
        foreach (ReadOnlyMemory<byte> segment in segments)
        {
            // The size check runs before parsing, and the limit is 26,214,399 bytes, so a segment
            // of exactly 25 MiB is rejected.
            if (segment.Length > PipelineOptions.MaxSegmentBytes)
            {
                throw new DictationRequestException("PAYLOAD_TOO_LARGE", "Ein Audiosegment überschreitet 25 MB.");
            }
            // Every segment must parse here, and RunAsync relies on this when it reads the header
            // again without checking.
            if (!Wav.TryParse(segment.Span, out WavInfo? info, out string reason) || info is null)
            {
                throw new DictationRequestException("INVALID_AUDIO", $"Ungültiges Audiosegment: {reason}");
            }
            total += info.DurationSeconds;
        }
        // Example: twelve segments of 310 seconds give 3720 seconds, which exceeds 3600 and
        // throws.
        if (total > options.MaxTotalMinutes * 60.0)
        {
            throw new DictationRequestException("PAYLOAD_TOO_LARGE", "Die Aufnahme ist insgesamt zu lang.");
        }
        return total;
    }

    /// <summary>Führt die ganze Pipeline für einen Lauf aus.</summary>
    public async Task<PipelineOutcome> RunAsync(
        DictationMetadata metadata,
        IReadOnlyList<ReadOnlyMemory<byte>> segments,
        CancellationToken cancellationToken,
        Action<string>? onPhase = null)
    {
        // Validation throws before onPhase is called, so a rejected request never reports
        // TRANSCRIBING.
        double audioSeconds = ValidateSegments(metadata, segments, options);

        onPhase?.Invoke("TRANSCRIBING");
        var hints = new TranscriptionHints(metadata.Locale, options.TranscriptionPrompt, options.Keywords);
        var parts = new List<string>();
        var silent = 0;
        // The stopwatch covers silence detection and every transcriber call, because the segments
        // are awaited one after another.
        var clock = Stopwatch.StartNew();

        foreach (ReadOnlyMemory<byte> segment in segments)
        {
            // Stille Segmente zählen für die Messung, gehen aber nicht an den Dienst.
            Wav.TryParse(segment.Span, out WavInfo? info, out _);
            // Only the data chunk is tested, so header bytes do not affect the silence decision.
            // ValidateSegments already ensured that info is not null.
            if (AudioLevel.IsSilent(segment.Span[info!.DataOffset..(info.DataOffset + info.DataLength)]))
            {
                silent++;
                continue;
            }
            // Awaiting inside the loop keeps the parts in segment order. A reply that is empty
            // after trimming adds nothing.
            string text = (await transcriber.TranscribeAsync(segment, hints, cancellationToken).ConfigureAwait(false)).Trim();
            if (text.Length > 0)
            {
                parts.Add(text);
            }
        }
        long transcribeMs = clock.ElapsedMilliseconds;

        // With parts "Hallo" and "Welt", raw becomes "Hallo Welt".
        string raw = string.Join(' ', parts);
        // In this case the result has High confidence, the format time is 0 and Fallback is false,
        // because no model output was judged.
        if (TextTokens.IsEmptyOrFiller(raw))
        {
            // Nichts verwertbar Gesagtes: keine Formatierung.
            var empty = new DictationResult("", "", DictationContext.Unknown, Confidence.High,
                [WarningCode.EmptyTranscript], options.FormatPromptVersion);
            return new PipelineOutcome(empty, new PipelineMetrics(audioSeconds, segments.Count, silent,
                transcribeMs, 0, false, []));
        }

        // Restarting makes the format time exclude transcription.
        clock.Restart();
        onPhase?.Invoke("FORMATTING");
        var input = new FormatterInput(raw, metadata.SourceAppHint, metadata.ModeOverride, metadata.Locale);
        (DictationResult result, bool fallback, IReadOnlyList<string> violations) = await FormatSafelyAsync(input, cancellationToken).ConfigureAwait(false);
        return new PipelineOutcome(result, new PipelineMetrics(audioSeconds, segments.Count, silent,
            transcribeMs, clock.ElapsedMilliseconds, fallback, violations));
    }

    /// <summary>
    /// Formatiert mit Fallback auf den Rohtext und liefert den Verstoßgrund für die Messung mit.
    /// </summary>
    public async Task<(DictationResult Result, bool Fallback, IReadOnlyList<string> Violations)> FormatSafelyAsync(
        FormatterInput input,
        CancellationToken cancellationToken)
    {
        FormatterOutput output;
        try
        {
            // Only ProviderException is turned into a fallback; any other exception, cancellation
            // included, reaches the caller.
            output = await formatter.FormatAsync(input, cancellationToken).ConfigureAwait(false);
        }
        catch (ProviderException exception)
        {
            // The code is built from the failure name in upper case plus an optional status. If
            // Failure prints as Timeout and StatusCode is 503, the code is
            // FORMATTER_TIMEOUT_HTTP503; without a status it is FORMATTER_TIMEOUT.
            string code = $"FORMATTER_{exception.Failure.ToString().ToUpperInvariant()}"
                + (exception.StatusCode is { } status ? $"_HTTP{status.ToString(CultureInfo.InvariantCulture)}" : "");
            return (Fallback(input, WarningCode.ModelFallback), true, [code]);
        }

        // Line endings are normalised and whitespace trimmed before the empty check, so both
        // validators see the same text that is returned.
        string formatted = output.FormattedText.Replace("\r\n", "\n").Trim();
        if (formatted.Length == 0)
        {
            return (Fallback(input, WarningCode.ModelFallback), true, ["FORMATTER_EMPTY"]);
        }

        // Zwei Prüfungen: die Inhaltsgrenzen und die Dialekterhaltung.
        // Was eine von beiden beanstandet, kehrt als Rohtext zurück.
        IReadOnlyList<string> violations = SafetyValidator.Validate(input.Transcript, formatted);
        // The safety check runs first. When it reports anything, the dialect check is not run and
        // only the safety violations are returned.
        if (violations.Count > 0)
        {
            // A safety violation adds MeaningCheck as well; dialect and formatter failures carry
            // only ModelFallback.
            return (Fallback(input, WarningCode.ModelFallback, WarningCode.MeaningCheck), true, violations);
        }
        // DialectGuard.Protects(input) supplies the setting that is passed into the check.
        IReadOnlyList<string> dialectViolations = DialectGuard.Check(input.Transcript, formatted, DialectGuard.Protects(input));
        if (dialectViolations.Count > 0)
        {
            return (Fallback(input, WarningCode.ModelFallback), true, dialectViolations);
        }

        // Incoming empty or OK markers are discarded so that None appears only when no
        // other warning remains.
        var warnings = output.WarningCodes
            .Where(w => w is not WarningCode.EmptyTranscript and not WarningCode.None)
            .Distinct()
            .ToList();
        // Example: warnings [None, LowConfidence, LowConfidence] with Low confidence are filtered
        // to [LowConfidence], and nothing is added.
        if (output.Confidence == Confidence.Low && !warnings.Contains(WarningCode.LowConfidence))
        {
            warnings.Add(WarningCode.LowConfidence);
        }
        // Example: no incoming warnings and High confidence give exactly [None].
        if (warnings.Count == 0)
        {
            warnings.Add(WarningCode.None);
        }

        var result = new DictationResult(formatted, input.Transcript, output.Context, output.Confidence,
            warnings, options.FormatPromptVersion);
        return (result, false, []);
    }

    /// <summary>
    /// The raw transcript becomes both the formatted and the raw text, and the context is
    /// classified locally. Confidence is always Low.
    /// </summary>
    private DictationResult Fallback(FormatterInput input, params WarningCode[] warnings)
    {
        return new DictationResult(input.Transcript, input.Transcript,
            ContextClassifier.Classify(input.Transcript, input.SourceAppHint, input.ModeOverride),
            Confidence.Low, warnings, options.FormatPromptVersion);
    }
}
