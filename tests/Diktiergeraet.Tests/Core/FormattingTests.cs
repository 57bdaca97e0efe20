/*
 * Tests the rule-based German formatter, its number-word parser, the safety validator, the context
 * classifier and the dictation pipeline. The Format helper builds a new RuleBasedFormatter for
 * each call with locale de-AT and the hint UNKNOWN, so no case sees state left by another. The
 * pipeline tests feed WAV segments built from constant PCM bytes through a mock transcriber and
 * either the mock formatter or a hand-written IFormatter. They check the text, warnings, reported
 * phases and metrics, including the fallback to the raw transcript when the formatter throws or
 * changes a number.
 */
using Diktiergeraet.Contracts;
using Diktiergeraet.Core.Audio;
using Diktiergeraet.Core.Formatting;
using Diktiergeraet.Core.Pipeline;

namespace Diktiergeraet.Tests.Core;

public class FormattingTests
{
    /// <summary>
    /// FormatterInput takes the transcript, hint, mode and locale in that order. The mode defaults
    /// to Auto, so the classifier picks the context unless a test forces another mode.
    /// </summary>
    private static FormatterOutput Format(string transcript, ModeOverride mode = ModeOverride.Auto, string hint = "UNKNOWN")
        => new RuleBasedFormatter().Format(new FormatterInput(transcript, hint, mode, "de-AT"));

    [Fact]
    public void BusinessLetterGetsSalutationBodyAndClosingLines()
    {
        // The input is one line without breaks, so every break in the expected text below comes
        // from the formatter.
        var output = Format("Sehr geehrte Frau Huber, anbei die Rechnung für den Auftrag. Mit freundlichen Grüßen Max Muster");

        Assert.Equal(DictationContext.BusinessEmail, output.Context);
        // The comma after the salutation ends the first paragraph, and the body keeps its
        // lower-case start. A blank line separates the body from the closing formula, and a single
        // newline puts the signature on its own line.
        Assert.Equal("Sehr geehrte Frau Huber,\n\nanbei die Rechnung für den Auftrag.\n\nMit freundlichen Grüßen\nMax Muster", output.FormattedText);
        // A result without problems carries the single code None, not an empty list.
        Assert.Equal([WarningCode.None], output.WarningCodes);
    }

    /// <summary>
    /// The ordinal words become 1., 2., 3. with capitalised items. The word before the first
    /// ordinal becomes a capitalised heading that ends in a colon.
    /// </summary>
    [Fact]
    public void SpokenListBecomesNumberedLines()
        => Assert.Equal("Einkaufsliste:\n1. Milch\n2. Brot\n3. Käse", Format("einkaufsliste erstens milch zweitens brot drittens käse").FormattedText);

    /// <summary>
    /// Number words directly before Uhr, Euro and Prozent become digits (drei becomes 3, zwanzig
    /// becomes 20, fünf becomes 5). The drei after halb stays a word even though Uhr follows it.
    /// </summary>
    [Fact]
    public void NumberWordsBeforeUnitsBecomeDigits()
        => Assert.Equal("Wir treffen uns um 3 Uhr, das kostet 20 Euro und 5 Prozent Rabatt, aber halb drei Uhr bleibt.",
            Format("wir treffen uns um drei Uhr, das kostet zwanzig Euro und fünf Prozent Rabatt, aber halb drei Uhr bleibt").FormattedText);

    [Fact]
    public void LongThoughtIsSplitIntoParagraphsAtTransitions()
    {
        // This input has four short sentences, and only the last one starts with a transition
        // phrase.
        var output = Format("ich war heute im büro. dann hatten wir eine lange besprechung. danach bin ich heimgefahren. das zweite thema ist der urlaub im sommer.");

        // The Auto mode classifies this four-sentence input as LongThought.
        Assert.Equal(DictationContext.LongThought, output.Context);
        // Only the first letter of each sentence is raised. Words inside a sentence keep their
        // lower case, and the break comes before the transition sentence.
        Assert.EndsWith("heimgefahren.\n\nDas zweite thema ist der urlaub im sommer.", output.FormattedText);
    }

    [Fact]
    public void FormatterBranches()
    {
        // A self-correction keeps only the corrected value; an unresolved "nein" asks for a meaning check.
        Assert.Equal("Wir treffen uns am Dienstag.", Format("wir treffen uns am Montag, nein, Dienstag").FormattedText);
        // Words between the corrected word and "nein" stay in their place before a following clause.
        Assert.Equal("Ich komme am Dienstag zu dir, wenn es passt.", Format("ich komme am Montag zu dir, nein, nicht Montag, Dienstag, wenn es passt").FormattedText);
        // Here no corrected word follows "nein", so the text cannot be resolved.
        var unresolved = Format("ich komme heute nein morgen vielleicht");
        // Single() also asserts that MeaningCheck is the only warning on the result.
        Assert.Equal((Confidence.Medium, WarningCode.MeaningCheck), (unresolved.Confidence, unresolved.WarningCodes.Single()));
        // Literal mode only capitalises and punctuates; filler alone is an empty transcript.
        Assert.Equal("Erstens milch zweitens brot.", Format("erstens milch zweitens brot", ModeOverride.Literal).FormattedText);
        // Filler words alone leave nothing to format.
        var empty = Format("äh ähm");
        // The result has an empty text, the Unknown context and exactly one warning,
        // EmptyTranscript.
        Assert.Equal(("", DictationContext.Unknown, WarningCode.EmptyTranscript), (empty.FormattedText, empty.Context, empty.WarningCodes.Single()));
    }

    [Fact]
    public void GermanNumberWordsParse()
    {
        // Compound words are parsed piece by piece: drei-hundert-einundzwanzig gives 3 × 100 + 21
        // = 321.
        Assert.True(GermanNumbers.TryParseWord("dreihunderteinundzwanzig", out var a));
        // zwei-tausend-vierzig gives 2 × 1000 + 40 = 2040.
        Assert.True(GermanNumbers.TryParseWord("zweitausendvierzig", out var b));
        Assert.Equal((321L, 2040L), (a, b));
        // A word with no number parts returns false.
        Assert.False(GermanNumbers.TryParseWord("hallo", out _));
        // ExtractValues keeps the decimal comma in "18,30", drops the thousands dot so "2.500"
        // becomes "2500", and turns the word drei into "3". Order() sorts the strings ordinally,
        // so "18,30" comes before "2500" and "2500" before "3".
        Assert.Equal(["18,30", "2500", "3"], GermanNumbers.ExtractValues("drei Äpfel um 18,30 für 2.500").Order());
    }

    /// <summary>
    /// The validator's codes are sorted and joined with commas, so an empty string means nothing
    /// was flagged. Turning drei into 3 keeps the value and is not flagged. Turning it into 4 is
    /// reported both as an added number and as a lost number.
    /// </summary>
    [Theory]
    [InlineData("wir treffen uns um drei Uhr", "Wir treffen uns um 3 Uhr.", "")]
    [InlineData("wir treffen uns um drei Uhr", "Wir treffen uns um 4 Uhr.", "NUMBER_ADDED,NUMBER_LOST")]
    [InlineData("ich komme heute nicht", "Ich komme heute.", "NEGATION_LOST")]
    [InlineData("am Montag um zehn", "Am Dienstag um zehn.", "DATE_ADDED,DATE_LOST")]
    public void SafetyValidatorFlagsChangedMeaning(string transcript, string formatted, string expected)
        => Assert.Equal(expected, string.Join(",", SafetyValidator.Validate(transcript, formatted).Order()));

    /// <summary>
    /// The Business override forces BusinessEmail even for a two-word reply that Auto classifies as
    /// ShortReply. Filler alone gives Unknown.
    /// </summary>
    [Theory]
    [InlineData("Sehr geehrter Herr Maier, ich bitte um Rückmeldung zum Angebot.", ModeOverride.Auto, DictationContext.BusinessEmail)]
    [InlineData("heast i hob ka zeit, geh ma morgen oder", ModeOverride.Auto, DictationContext.PrivateChat)]
    [InlineData("git commit im repo und dann npm install ausführen", ModeOverride.Auto, DictationContext.TechTask)]
    [InlineData("ja passt", ModeOverride.Auto, DictationContext.ShortReply)]
    [InlineData("ja passt", ModeOverride.Business, DictationContext.BusinessEmail)]
    [InlineData("äh", ModeOverride.Auto, DictationContext.Unknown)]
    public void ContextClassifierPicksTheContext(string text, ModeOverride mode, DictationContext expected)
        => Assert.Equal(expected, ContextClassifier.Classify(text, "UNKNOWN", mode));

    /// <summary>
    /// segments is the declared segment count. The pipeline compares it with the number of audio
    /// parts it receives, which the mismatch case at the end uses.
    /// </summary>
    private static DictationMetadata Metadata(int segments) => new("s1", Platform.Windows, "UNKNOWN", ModeOverride.Auto, "de-AT", segments);

    /// <summary>
    /// The PCM buffer is a non-zero constant, unlike the zeroed buffer in the fallback test that
    /// the pipeline counts as silent.
    /// </summary>
    private static ReadOnlyMemory<byte> Speech() => Wav.FromPcm(Enumerable.Repeat((byte)40, 32_000).ToArray());

    [Fact]
    public async Task PipelineTranscribesFormatsAndReportsPhases()
    {
        // RunAsync reports each phase name through the callback given as its last argument.
        var phases = new List<string>();
        // The MockFormatter numbers the spoken list. No word comes before the first ordinal, so
        // the result has no heading line.
        var pipeline = new DictationPipeline(new MockTranscriber("erstens milch zweitens brot"), new MockFormatter(), new PipelineOptions());

        var outcome = await pipeline.RunAsync(Metadata(1), [Speech()], CancellationToken.None, phases.Add);

        Assert.Equal("1. Milch\n2. Brot", outcome.Result.FormattedText);
        Assert.Equal([WarningCode.None], outcome.Result.WarningCodes);
        Assert.Equal(["TRANSCRIBING", "FORMATTING"], phases);
    }

    /// <summary>
    /// The ProviderException is thrown directly from FormatAsync rather than returned as a faulted
    /// task. The pipeline records it as a violation that combines the failure kind with status 503.
    /// </summary>
    private sealed class FailingFormatter : IFormatter
    {
        public Task<FormatterOutput> FormatAsync(FormatterInput input, CancellationToken cancellationToken)
            => throw new ProviderException(ProviderFailure.Timeout, "langsam") { StatusCode = 503 };
    }

    /// <summary>
    /// The number in this text is 4, but the transcript says drei, and the formatter still reports
    /// High confidence and no warnings. Only the pipeline's own check can catch the change.
    /// </summary>
    private sealed class InventingFormatter : IFormatter
    {
        public Task<FormatterOutput> FormatAsync(FormatterInput input, CancellationToken cancellationToken)
            => Task.FromResult(new FormatterOutput("Wir treffen uns um 4 Uhr.", DictationContext.ShortReply, Confidence.High, [WarningCode.None]));
    }

    [Fact]
    public async Task PipelineFallsBackToTheTranscriptAndRejectsBadInput()
    {
        // A zeroed PCM buffer is counted as a silent segment, so the result maps to the
        // RecordingEmpty state.
        var silent = Wav.FromPcm(new byte[32_000]);
        var empty = await new DictationPipeline(new MockTranscriber("x"), new MockFormatter(), new PipelineOptions())
            .RunAsync(Metadata(1), [silent], CancellationToken.None);
        Assert.Equal(OperatingStates.RecordingEmpty, OperatingStates.FromResult(empty.Result));
        Assert.Equal(1, empty.Metrics.SilentSegments);

        var failed = await new DictationPipeline(new MockTranscriber("wir treffen uns um drei Uhr"), new FailingFormatter(), new PipelineOptions())
            .RunAsync(Metadata(1), [Speech()], CancellationToken.None);
        Assert.Contains(WarningCode.ModelFallback, failed.Result.WarningCodes);
        Assert.Equal(["FORMATTER_TIMEOUT_HTTP503"], failed.Metrics.Violations);
        // The fallback is the raw transcript, so the number word stays unconverted.
        Assert.Contains("drei", failed.Result.FormattedText);

        var invented = await new DictationPipeline(new MockTranscriber("wir treffen uns um drei Uhr"), new InventingFormatter(), new PipelineOptions())
            .RunAsync(Metadata(1), [Speech()], CancellationToken.None);
        // The pipeline throws away the changed number and falls back to the transcript. It adds
        // ModelFallback and then MeaningCheck, in that order, and lowers the confidence to Low.
        Assert.Equal([WarningCode.ModelFallback, WarningCode.MeaningCheck], invented.Result.WarningCodes);
        Assert.Equal(Confidence.Low, invented.Result.Confidence);

        // The metadata declares two segments but only one part is passed, so the request is
        // refused as invalid.
        var mismatch = await Assert.ThrowsAsync<DictationRequestException>(() =>
            new DictationPipeline(new MockTranscriber("x"), new MockFormatter(), new PipelineOptions()).RunAsync(Metadata(2), [Speech()], CancellationToken.None));
        Assert.Equal(ErrorCodes.InvalidRequest, mismatch.ErrorCode);
        // ValidateSegments is static and is called here without a run. Ten bytes cannot hold valid
        // audio, so the call fails with InvalidAudio rather than InvalidRequest.
        var broken = Assert.Throws<DictationRequestException>(() => DictationPipeline.ValidateSegments(Metadata(1), [new byte[10]], new PipelineOptions()));
        Assert.Equal(ErrorCodes.InvalidAudio, broken.ErrorCode);
    }
}
