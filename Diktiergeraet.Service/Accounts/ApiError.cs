/*
 * Defines the refusal responses the account endpoints return, plus a helper for random prefixed
 * identifiers. Each refusal carries an HTTP status, a stable protocol code, a German user message
 * and, for rate limits, a retry delay. Fixed refusals are shared static instances, and variable
 * ones come from the two factory methods.
 */
using System.Text.Json;
using Diktiergeraet.Service.Security;
using Microsoft.AspNetCore.Http;

namespace Diktiergeraet.Service.Accounts;

/// <summary>
/// A refused request: status plus the stable error body from
/// docs/PROTOCOL.md (code / message). Codes are part of the
/// protocol; clients read them, never the message text.
/// </summary>
internal sealed record ApiFailure(int Status, string Code, string Message, int? RetryAfterSeconds = null)
{
    public static ApiFailure Invalid(string message) =>
        new(StatusCodes.Status400BadRequest, "INVALID_REQUEST", message);

    /// <summary>
    /// The only factory that fills RetryAfterSeconds; every other refusal leaves it null.
    /// </summary>
    public static ApiFailure RateLimited(int retryAfterSeconds,
        string message = "Zu viele Anfragen. Bitte kurz warten.") =>
        new(StatusCodes.Status429TooManyRequests, "RATE_LIMITED", message, retryAfterSeconds);

    public static ApiFailure CodeInvalid { get; } =
        new(StatusCodes.Status400BadRequest, "CODE_INVALID",
            "Der Code ist falsch oder abgelaufen. Bitte fordere einen neuen an.");

    public static ApiFailure Blocked { get; } =
        new(StatusCodes.Status403Forbidden, "ACCOUNT_BLOCKED", "Dieses Konto ist gesperrt.");

    public static ApiFailure Unauthorized { get; } =
        new(StatusCodes.Status401Unauthorized, "UNAUTHORIZED",
            "Bitte melde dich erneut an.");

    public static ApiFailure InviteInvalid { get; } =
        new(StatusCodes.Status403Forbidden, "INVITE_INVALID",
            "Dieser Einladungscode ist nicht gültig oder abgelaufen.");

    public static ApiFailure MailUnavailable { get; } =
        new(StatusCodes.Status503ServiceUnavailable, "MAIL_UNAVAILABLE",
            "Im Moment kann kein Bestätigungscode verschickt werden. " +
            "Bitte versuche es später noch einmal.");

    /// <summary>
    /// Shares the REGISTRATION_CLOSED code with NoMoreAccountsToday, so a client reading only the
    /// code cannot tell a refused address from the daily limit.
    /// </summary>
    public static ApiFailure EmailNotAccepted { get; } =
        new(StatusCodes.Status403Forbidden, "REGISTRATION_CLOSED",
            "Mit dieser E-Mail-Adresse kann kein Konto angelegt werden. " +
            "Bitte verwende eine dauerhafte Adresse – Wegwerf-Adressen nimmt Lorrenia nicht an.");

    public static ApiFailure NoMoreAccountsToday { get; } =
        new(StatusCodes.Status403Forbidden, "REGISTRATION_CLOSED",
            "Heute können keine weiteren Konten angelegt werden. " +
            "Bitte versuche es morgen noch einmal.");
}

/// <summary>Prefixed random identifiers.</summary>
internal static class Ids
{
    /// <summary>
    /// The prefix is followed by 16 bytes (128 bits) from the cryptographic random generator,
    /// encoded by Tokens.Base64Url.
    /// </summary>
    public static string New(string prefix) =>
        prefix + Tokens.Base64Url(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
}
