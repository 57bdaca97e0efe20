namespace Diktiergeraet.Contracts;

/// <summary>The multipart part <c>metadata</c> of one dictation upload.</summary>
public sealed record DictationMetadata(
    string ClientSessionId,
    Platform Platform,
    string SourceAppHint,
    ModeOverride ModeOverride,
    string Locale,
    int SegmentCount);
