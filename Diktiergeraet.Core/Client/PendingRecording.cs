using Diktiergeraet.Contracts;

namespace Diktiergeraet.Core.Client;

/// <summary>
/// Unencrypted metadata of a pending dictation (ADR 0003). Serialized snake_case and then protected as
/// one file, like the option and credential files of its account directory.
/// </summary>
public sealed record PendingMeta(
    string ClientSessionId,
    DateTimeOffset RecordedAt,
    long PcmBytes,
    string PcmSha256,
    string? SourceAppHint,
    ModeOverride ModeOverride,
    string? Locale,
    int Attempts,
    bool NeedsSignIn,
    string Owner,
    bool Done);

/// <summary>The preview's presentation of a pending recording.</summary>
public sealed record PendingInfo(
    string Id,
    DateTimeOffset RecordedAt,
    TimeSpan Duration,
    PendingState State,
    int Attempts,
    DateTimeOffset ExpiresAt,
    bool Held);
