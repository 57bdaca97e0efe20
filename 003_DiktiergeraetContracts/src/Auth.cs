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
/// The <c>{ data: { verificationToken } }</c> wrapper of <c>POST /api/v1/auth/verify</c>
/// (CONTRACT.md §2.4 / §2.7) — the one-time token from the magic-link email.
/// </summary>
public sealed record VerifyRequest(string VerificationToken);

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
