using System.Text.Json.Serialization;

namespace Diktiergeraet.Contracts;

/// <summary>
/// Usage is nullable, so a missing declaration is represented as null rather than a default
/// UsageKind value.
/// </summary>
public sealed record UsageDeclaration(UsageKind? Usage);

/// <summary>
/// DSGVO Art. 15 machine-readable export for the current account, derived from
/// server-side profile/device/job metadata. This deliberately excludes transcript
/// prose, source audio and worker secrets.
/// </summary>
public sealed record AccountExportV2(
    DateTimeOffset ExportedAt,
    AccountInfo Account,
    UsageDeclaration UsageDeclaration,
    MarketingConsent MarketingConsent,
    IReadOnlyList<AccountDeviceInfo> Devices,
    IReadOnlyList<UsageDay> UsageByDay,
    InviteInfo Invite);
