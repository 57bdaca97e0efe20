using Diktiergeraet.Contracts;

namespace Diktiergeraet.Core.Client;

/// <summary>
/// How a failed dictation is shown: the text, the button, and whether the recording is kept so
/// it can be sent again.
/// </summary>
public sealed record ErrorPresentation(
    string Message,
    PreviewAction Action = PreviewAction.None,
    bool CanRetry = false,
    bool RepeatSilently = false)
{
    /// <summary>A retry offer needs the recording, so whatever can be retried is kept.</summary>
    public bool KeepRecording => CanRetry;
}

/// <summary>The user texts for backend failures, preview buttons and dropped pending recordings.</summary>
public static class DictationMessages
{
    /// <summary>
    /// Maps a failure onto the operating states of the contract: quota → account, expired
    /// sign-in → sign in, transient states → retry with the recording kept. A rejected request
    /// (4xx) is final; "later" (409, 429), no answer at all or a server fault (5xx) can be repeated.
    /// </summary>
    public static ErrorPresentation ForBackendError(string errorCode, string message, bool accountMode,
        int? statusCode, bool networkAvailable)
    {
        var state = statusCode is null && !networkAvailable
            ? OperatingStates.Offline
            : OperatingStates.FromResponse(statusCode ?? 0, errorCode);
        if (state is null && statusCode is null && accountMode)
            state = errorCode == BackendException.Timeout ? OperatingStates.Timeout : OperatingStates.ServerUnreachable;
        var text = state is null ? message : OperatingStates.Message(state) ?? message;
        return state switch
        {
            OperatingStates.QuotaExhausted => new(text, PreviewAction.ViewAccount),
            OperatingStates.AuthExpired => accountMode
                ? new(text, PreviewAction.SignIn, CanRetry: true)
                : new(message, PreviewAction.OpenSettings, CanRetry: true),
            null when errorCode == ErrorCodes.UpstreamAuth => new(text, PreviewAction.OpenSettings, CanRetry: true),
            null when statusCode is >= 400 and < 500 and not (409 or 429) => new(text),
            _ => new(text, PreviewAction.Retry, CanRetry: true),
        };
    }

    public static string ActionLabel(PreviewAction action) => action switch
    {
        PreviewAction.Retry => "Erneut versuchen",
        PreviewAction.SignIn => "Anmelden",
        PreviewAction.ViewAccount => "Konto öffnen",
        PreviewAction.OpenSettings => "Einstellungen öffnen",
        PreviewAction.Copy => "Kopieren",
        _ => "",
    };

    public static string ForPendingDrop(PendingDropReason reason) => reason switch
    {
        PendingDropReason.Expired => "Eine ausstehende Aufnahme war älter als 24 Stunden und wurde gelöscht.",
        PendingDropReason.Rejected => "Eine ausstehende Aufnahme wurde vom Dienst abgelehnt und gelöscht.",
        PendingDropReason.QuotaUsedUp => "Dein Minutenguthaben ist aufgebraucht. Eine ausstehende Aufnahme wurde gelöscht.",
        PendingDropReason.NoSpeech => "In einer ausstehenden Aufnahme wurde keine Sprache erkannt.",
        PendingDropReason.ForeignAccount => "Eine ausstehende Aufnahme gehörte zu einem anderen Konto und wurde gelöscht.",
        _ => "Eine ausstehende Aufnahme war nicht lesbar und wurde gelöscht.",
    };
}
