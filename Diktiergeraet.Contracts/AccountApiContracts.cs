using System;
using System.Collections.Generic;

namespace Diktiergeraet.Contracts;

/// <summary>Body of a self-service account deletion request. The caller must
/// repeat their email address as confirmation.</summary>
public sealed record DeleteAccountRequest(string ConfirmEmail);

/// <summary>One device bound to the account. <paramref name="Current"/> marks
/// the row for the device that made the request.</summary>
public sealed record AccountDeviceInfo(
    string DeviceId,
    string DeviceName,
    Platform Platform,
    DateTimeOffset CreatedAt,
    DateTimeOffset LastSeenAt,
    bool Current
);

/// <summary>Transcription jobs and billable audio for one calendar day.
/// <paramref name="Day"/> is <c>yyyy-MM-dd</c>.</summary>
public sealed record UsageDay(string Day, int Jobs, long AudioSeconds);

/// <summary>The active invite, if any. When there is none,
/// <paramref name="Available"/> is false and the nullable fields stay null.</summary>
public sealed record InviteInfo(
    bool Available,
    string? Url,
    string? Code,
    DateTimeOffset? ExpiresAt,
    int? RemainingUses,
    string? Message
);

/// <summary>A portable copy of everything the account holds about itself,
/// stamped with the time of export.</summary>
public sealed record AccountExport(
    DateTimeOffset ExportedAt,
    AccountInfo Account,
    IReadOnlyList<AccountDeviceInfo> Devices,
    IReadOnlyList<UsageDay> UsageByDay,
    InviteInfo Invite
);

/// <summary>The tenant's current marketing-consent standing.
/// <paramref name="GrantedAt"/> and <paramref name="RevokedAt"/> are null until
/// the respective events happen at least once.</summary>
public sealed record MarketingConsent(
    bool Granted,
    DateTimeOffset? GrantedAt,
    DateTimeOffset? RevokedAt
);

/// <summary>Body of a marketing-consent change: a request to grant or revoke
/// only.</summary>
public sealed record MarketingConsentRequest(bool Granted);
