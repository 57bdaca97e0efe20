/*
 * Shared client-server contract types for dictation: enums and records for results, devices,
 * pairing and format previews, plus string constants for error codes, HTTP headers, operating
 * states and processing phases. OperatingStates turns an HTTP status with an optional error code,
 * or a result's warnings, into a client-facing state, and Message turns that state into German
 * user text. DictationPhases builds the per-session phase path and maps server phase names to
 * display text. DeviceAuthHeaders names the authentication headers and joins the request fields
 * that a device signs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Diktiergeraet.Contracts;

public enum WarningCode
{
    EmptyTranscript,
    LowConfidence,
    MeaningCheck,
    ModelFallback,
    AudioUnclear,
    TargetNotFound,
    None
}

public enum DictationContext
{
    PrivateChat,
    BusinessEmail,
    TechTask,
    LongThought,
    ShortReply,
    Unknown
}

public enum Confidence { High, Medium, Low }
public enum LengthClass { Short, Medium, Long }
public enum UsageKind { Private, Business, Both, Unknown }
public enum RegistrationMode { Open, Invite, Closed }

public sealed record PairingCompleteResponse(
    string DeviceId,
    string Token,
    DateTimeOffset TokenExpiresAt);

public sealed record DeviceInfo(
    string DeviceId,
    string DeviceName,
    DateTimeOffset PairedAt,
    DateTimeOffset ExpiresAt,
    DateTimeOffset? LastSeenAt,
    bool Revoked);

public enum ModeOverride { Auto, Private, Business, Technical, Literal }

public enum Platform { Windows, Android }

public sealed record FormatPreviewRequest(
    string Transcript,
    string SourceAppHint,
    ModeOverride ModeOverride,
    string Locale);

public static class OperatingStates
{
    public const string Offline = "OFFLINE";
    public const string ServerUnreachable = "SERVER_UNREACHABLE";
    public const string ServerOverloaded = "SERVER_OVERLOADED";
    public const string ProviderRateLimit = "PROVIDER_RATE_LIMIT";
    public const string Timeout = "TIMEOUT";
    public const string AuthExpired = "AUTH_EXPIRED";
    public const string QuotaExhausted = "QUOTA_EXHAUSTED";
    public const string InsertTargetLost = "INSERT_TARGET_LOST";
    public const string RecordingEmpty = "RECORDING_EMPTY";

    /// <summary>
    /// Message returns null for any string that is not one of the nine state constants, so callers
    /// must handle an unmapped state.
    /// </summary>
    public static string? Message(string state) => state switch
    {
        Offline => "Keine Internetverbindung. Bitte überprüfe deine Verbindung.",
        ServerUnreachable => "Server derzeit nicht erreichbar. Bitte später erneut versuchen.",
        ServerOverloaded => "Server überlastet. Bitte versuche es gleich noch einmal.",
        ProviderRateLimit => "Spracherkennung gerade ausgelastet. Bitte erneut versuchen.",
        Timeout => "Die Verarbeitung dauert zu lange. Bitte erneut versuchen.",
        AuthExpired => "Bitte melde dich erneut an.",
        QuotaExhausted => "Dein Minutenguthaben ist aufgebraucht.",
        InsertTargetLost => "Das ursprüngliche Textfeld ist nicht mehr verfügbar. Du kannst den Text kopieren.",
        RecordingEmpty => "Keine Sprache erkannt. Bitte versuche es erneut.",
        _ => null
    };

    /// <summary>
    /// Arms are tried in order, so a recognised error code wins over the status. For example, (401,
    /// "UPSTREAM_TIMEOUT") yields TIMEOUT, not AUTH_EXPIRED. Any other 401 yields AUTH_EXPIRED. A
    /// 502, 503 or 504 maps only when errorCode is null, so (503, "INTERNAL_ERROR") yields null.
    /// </summary>
    public static string? FromResponse(int httpStatus, string? errorCode) => (httpStatus, errorCode) switch
    {
        (_, ErrorCodes.ServerOverloaded) => ServerOverloaded,
        (_, ErrorCodes.SpeechServiceBusy) => ProviderRateLimit,
        (_, ErrorCodes.UpstreamTimeout) => Timeout,
        (_, ErrorCodes.QuotaExhausted or ErrorCodes.QuotaInsufficient) => QuotaExhausted,
        (401, _) => AuthExpired,
        (502, null) or (503, null) => ServerUnreachable,
        (504, null) => Timeout,
        _ => null
    };

    /// <summary>
    /// Only the EmptyTranscript warning produces a state. Every other warning combination yields
    /// null.
    /// </summary>
    public static string? FromResult(DictationResult result) =>
        result.WarningCodes.Contains(WarningCode.EmptyTranscript) ? RecordingEmpty : null;

    /// <summary>
    /// Lists each of the nine state constants exactly once, in declaration order.
    /// </summary>
    public static IReadOnlyList<string> All { get; } =
    [
        Offline, ServerUnreachable, ServerOverloaded, ProviderRateLimit, Timeout,
        AuthExpired, QuotaExhausted, InsertTargetLost, RecordingEmpty
    ];
}

public static class DictationPhases
{
    public const string Transcribing = "TRANSCRIBING";
    public const string Formatting = "FORMATTING";
    public const string Unknown = "UNKNOWN";
    public const string UploadingText = "Übertrage …";
    public const string TranscribingText = "Erkenne Sprache …";
    public const string FormattingText = "Formatiere Text …";
    public const string InsertingText = "Füge ein …";
    public const string GenericText = "Wird verarbeitet …";
    public const int MaxSessionIdLength = 100;
    public const int RequestsPerMinute = 300;

    /// <summary>
    /// The session id is escaped so that slashes or spaces stay inside one path segment. For
    /// example, "a b/c" becomes /api/v1/dictations/a%20b%2Fc/phase.
    /// </summary>
    public static string Path(string clientSessionId) =>
        $"/api/v1/dictations/{Uri.EscapeDataString(clientSessionId)}/phase";

    /// <summary>
    /// Only TRANSCRIBING and FORMATTING get display text. UNKNOWN and any other value return null.
    /// The upload, insert and generic texts are not reachable through this mapping.
    /// </summary>
    public static string? Text(string phase) => phase switch
    {
        Transcribing => TranscribingText,
        Formatting => FormattingText,
        _ => null
    };
}

public sealed record DictationPhaseResponse(string Phase);

public static class QuotaHeaders
{
    public const string GrantedSeconds = "X-Quota-Granted-Seconds";
    public const string RemainingSeconds = "X-Quota-Remaining-Seconds";
    public const string WarningMinutes = "X-Quota-Warning-Minutes";
    public const string AppVersion = "X-App-Version";
}

public static class ErrorCodes
{
    public const string InvalidRequest = "INVALID_REQUEST";
    public const string InvalidAudio = "INVALID_AUDIO";
    public const string Unauthorized = "UNAUTHORIZED";
    public const string Forbidden = "FORBIDDEN";
    public const string PayloadTooLarge = "PAYLOAD_TOO_LARGE";
    public const string RateLimited = "RATE_LIMITED";
    public const string BudgetExceeded = "BUDGET_EXCEEDED";
    public const string UpstreamUnavailable = "UPSTREAM_UNAVAILABLE";
    public const string UpstreamAuth = "UPSTREAM_AUTH";
    public const string UpstreamTimeout = "UPSTREAM_TIMEOUT";
    public const string PairingFailed = "PAIRING_FAILED";
    public const string NotFound = "NOT_FOUND";
    public const string InternalError = "INTERNAL_ERROR";
    /// <summary>Server-side load shedding; retry shortly.</summary>
    public const string ServerOverloaded = "SERVER_OVERLOADED";
    /// <summary>Speech-to-text upstream rate-limited/unavailable; retry shortly.</summary>
    public const string SpeechServiceBusy = "SPEECH_SERVICE_BUSY";
    /// <summary>Minute quota exhausted.</summary>
    public const string QuotaExhausted = "QUOTA_EXHAUSTED";
    /// <summary>
    /// FromResponse maps this code to the same QUOTA_EXHAUSTED state as QuotaExhausted.
    /// </summary>
    public const string QuotaInsufficient = "QUOTA_INSUFFICIENT";
    public const string DuplicateRequest = "DUPLICATE_REQUEST";

    /// <summary>
    /// Pairing code invalid or expired.
    /// </summary>
    public const string CodeInvalid = "CODE_INVALID";

    public const string AccountBlocked = "ACCOUNT_BLOCKED";
    public const string InviteRequired = "INVITE_REQUIRED";
    public const string InviteInvalid = "INVITE_INVALID";
    public const string RegistrationClosed = "REGISTRATION_CLOSED";
    public const string EmailInUse = "EMAIL_IN_USE";
    public const string MailUnavailable = "MAIL_UNAVAILABLE";
}

/// <summary>
/// Header names under which the device id, timestamp, nonce and signature are sent.
/// </summary>
public static class DeviceAuthHeaders
{
    public const string DeviceId = "X-Device-Id";
    public const string Timestamp = "X-Timestamp";
    public const string Nonce = "X-Nonce";
    public const string Signature = "X-Signature";

    /// <summary>
    /// Fields are joined with '\n' in a fixed order, and only the method is upper-cased. As a
    /// result, "post" and "POST" produce the same string, while the path and the other fields are
    /// used verbatim. For example, ("d1", "100", "n1", "post", "/api/x") gives
    /// "d1\n100\nn1\nPOST\n/api/x".
    /// </summary>
    public static string BuildSigningString(
        string deviceId,
        string timestamp,
        string nonce,
        string method,
        string path) =>
        string.Join('\n', deviceId, timestamp, nonce, method.ToUpperInvariant(), path);
}
