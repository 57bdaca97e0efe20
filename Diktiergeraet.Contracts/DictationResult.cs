namespace Diktiergeraet.Contracts;

using System.Text.Json.Serialization;

/// <summary>Server response for one dictation: formatted text,
/// raw transcript, context, confidence and warning codes.</summary>
public sealed record DictationResult(
    string FormattedText,
    string RawTranscript,
    DictationContext Context,
    Confidence Confidence,
    IReadOnlyList<WarningCode> WarningCodes,
    [property: JsonPropertyName("format_prompt_version")] string FormatPromptVersion);
