/*
 * Immutable records that carry admin API data: latency percentiles grouped by length class,
 * account and job counts, and invite details, plus request bodies for creating invites, changing
 * settings, blocking accounts and granting time.
 */
using System.Text.Json.Serialization;

namespace Diktiergeraet.Contracts;

/// <summary>
/// Both values are nullable, so a 50th or 95th percentile may carry no value.
/// </summary>
public sealed record LatencyPercentiles(long? P50Ms, long? P95Ms);

/// <summary>
/// Holds one percentile pair for each stage, alongside the Samples count for the class.
/// </summary>
public sealed record LatencyClassReport(
    LengthClass LengthClass,
    int Samples,
    LatencyPercentiles Queue,
    LatencyPercentiles Upload,
    LatencyPercentiles Transcription,
    LatencyPercentiles TranscriptionFirstByte,
    LatencyPercentiles Format,
    LatencyPercentiles Total);

public sealed record AdminLatency(
    DateTimeOffset Since,
    int MaxSamplesPerClass,
    IReadOnlyList<LatencyClassReport> Classes);

public sealed record AdminAccountCounts(int Total, int Verified, int Blocked);

public sealed record AdminJobCounts(long Jobs, long AudioSeconds);

public sealed record AdminInvite(
    string Code,
    string? OwnerAccountId,
    DateTimeOffset CreatedAt,
    DateTimeOffset ExpiresAt,
    int MaxUses,
    int Uses,
    bool Revoked);

public sealed record AdminInviteRequest(int MaxUses, int ValidDays);

/// <summary>Partial update: an omitted value stays unchanged.</summary>
public sealed record AdminSettingsRequest(int? FreeMinutes = null, RegistrationMode? Registration = null);

public sealed record AdminBlockRequest(bool Blocked);

/// <summary>
/// Seconds is a long, the same type as AudioSeconds in AdminJobCounts.
/// </summary>
public sealed record AdminGrantRequest(long Seconds);
