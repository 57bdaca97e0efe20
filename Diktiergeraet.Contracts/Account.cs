using System.Text.Json.Serialization;

namespace Diktiergeraet.Contracts;

/// <summary>
/// The <c>quota</c> object inside <c>AccountInfo</c> (CONTRACT.md §2.4 Body) — the
/// content-accurate allowance (never project internals or plan/tier logic).
/// </summary>
public sealed record QuotaInfo(
    string Plan,
    long GrantedSeconds,
    long UsedSeconds,
    long RemainingSeconds,
    DateTimeOffset? PeriodStart,
    DateTimeOffset? PeriodEnd,
    int? WarningMinutes,
    bool Exhausted,
    DateTimeOffset UpdatedAt);

/// <summary>
/// The account object on <c>verify</c> and in <c>GET /me</c> (CONTRACT.md §2.4 Body):
/// profile fields are client-visible, the <c>Quota</c> sub-object (optional) is
/// server-computed and read-only.
/// </summary>
public sealed record AccountInfo(
    string AccountId,
    string Name,
    string Email,
    UsageKind Usage,
    bool MarketingOptIn,
    bool AnalyticsOptIn,
    DateTimeOffset CreatedAt,
    QuotaInfo? Quota);

/// <summary>
/// The partial <c>PATCH /api/v1/account</c> request (CONTRACT.md §2.6): a partial
/// object, omitted fields left unchanged (<c>email</c> changes go through the
/// magic-link round instead).
/// </summary>
public sealed record AccountPatchRequest(
    string? Name = null,
    UsageKind? Usage = null,
    bool? MarketingOptIn = null,
    bool? AnalyticsOptIn = null);

/// <summary>
/// The <c>POST /api/v1/account/email-change</c> request (CONTRACT.md §2.6): starts the
/// email-change round — the server emails a verification link; the email changes on
/// its arrival.
/// </summary>
public sealed record EmailChangeRequest(string Email);
