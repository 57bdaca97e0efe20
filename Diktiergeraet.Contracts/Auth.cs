using System.Text.Json.Serialization;

namespace Diktiergeraet.Contracts;

/// <summary>
/// The <c>{ data: { email } }</c> wrapper of <c>POST /api/v1/auth/magic-link</c>
/// (CONTRACT.md §2.6), shared by both register and login.
/// </summary>
public sealed record AuthEmailRequest(string Email);

/// <summary>
/// The ack of <c>POST /api/v1/auth/magic-link</c> (CONTRACT.md §2.6): 204 No Content
/// plus the optional body <c>retryAfterSeconds</c> (present on 429 throttling).
/// </summary>
public sealed record MagicLinkAck(int? RetryAfterSeconds = null);

/// <summary>
/// The body of <c>POST /api/v1/accounts/verify</c> and of the email-change verify: the
/// challenge and the code the user received by email.
/// </summary>
public sealed record VerifyRequest(string ChallengeId, string Code);

/// <summary>The answer to register and login: the challenge the emailed code belongs to.</summary>
public sealed record ChallengeResponse(string ChallengeId, DateTimeOffset ExpiresAt, int ResendAfterSeconds);

public sealed record RegisterRequest(
    string Name,
    string Email,
    UsageKind Usage,
    Platform Platform,
    string DeviceName,
    string InviteCode,
    bool MarketingOptIn);

public sealed record LoginRequest(string Email, Platform Platform, string DeviceName);

/// <summary>The unauthenticated <c>GET /api/v1/config</c>: what sign-in shows before an account exists.</summary>
public sealed record PublicConfigResponse(
    string ServiceVersion,
    RegistrationMode Registration,
    int FreeMinutes,
    string? PrivacyUrl,
    string? ImprintUrl,
    string? TermsUrl,
    bool InvitesAvailable);

/// <summary>
/// The <c>{ data: SessionOpen }</c> wrapper of <c>POST /api/v1/auth/verify</c> success
/// (CONTRACT.md §2.3) — the session token, its expiry, the device id and the account.
/// </summary>
public sealed record VerifyResponse(
    string SessionToken,
    DateTimeOffset SessionExpiresAt,
    string DeviceId,
    AccountInfo Account);

/// <summary>
/// The <c>{ data: { sessionToken, sessionExpiresAt } }</c> wrapper of
/// <c>POST /api/v1/auth/session/refresh</c> (CONTRACT.md §2.4) — only the new session
/// (refresh has no magic-link round, so no account).
/// </summary>
public sealed record SessionRefreshResponse(
    string SessionToken,
    DateTimeOffset SessionExpiresAt);
