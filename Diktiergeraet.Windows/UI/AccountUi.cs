using System.Diagnostics;
using System.Globalization;

namespace Diktiergeraet.Windows.UI;

/// <summary>
/// The small rules the account windows share: where their clock runs, what they call a
/// failed call that is not the service's fault, and the services' own wording for the
/// steps in between. Everything here is pure except the two browser openers and the
/// calls method, so the windows stay code-behind with no presentation logic.
/// </summary>
internal static class AccountUi
{
    /// <summary>
    /// Everything a terminal shows when the service does not answer, in one place: the
    /// Client enforces a deadline (FAILURE_ON_PC: unangenehme Momente – hängende Aufrufe)
    /// and the windows lock their own actions while a call is in flight, so this is what
    /// follows when that deadline passes. Naming the connection would be wrong — a call
    /// that reaches the service and is declared can still fail to deliver its mail.
    /// </summary>
    public const string TimeoutMessage = "Der Dienst hat nicht rechtzeitig geantwortet. Bitte versuche es noch einmal.";

    /// <summary>
    /// What both confirmation windows show before the printed documents exist. The same
    /// placeholder is used for data-protection notice and terms until those texts are
    /// approved.
    /// </summary>
    public const string LegalPending = "Dieser Text ist in Vorbereitung.";

    /// <summary>
    /// The marked placeholder for a checkbox whose processing arrangement does not
    /// exist yet. The Beta is free and runs no ordering step at all.
    /// </summary>
    public const string ComingSoon = "Demnächst verfügbar";

    /// <summary>The Windows page that holds the app's microphone consent.</summary>
    public const string MicrophonePrivacySettings = "ms-settings:privacy-microphone";

    /// <summary>
    /// What the account windows tell the user about where a recording goes and how long
    /// anything of it stays on this PC.
    /// </summary>
    public const string ProcessingNotice = "Zum Erkennen und Aufbereiten werden deine Aufnahme und der erkannte Text an den Dienst und von dort an OpenAI übertragen. Ein Verlauf deiner Diktate wird nicht gespeichert. Kann eine Aufnahme nicht gleich verarbeitet werden, bleibt sie verschlüsselt auf diesem PC, bis sie verarbeitet ist, und ihr fertiger Text, bis du ihn übernommen hast – beides höchstens 24 Stunden ab der Aufnahme; gelöscht wird dann, sobald Soter läuft.";

    public static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-AT");

    /// <summary>
    /// How long a screen waits for the service before it says so. FAILURE_ON_PC: Anti-
    /// Pattern "lange ohne Fortschrittsanzeige warten" (UX_PRINCIPLES §16) and "hängende
    /// Aufrufe" – the period sits inside the 25–45 Sekunden that §16.3 allows for an LLM
    /// pass, with the margin a mail service that answers late needs. It resets per call,
    /// so a slow banking step is judged on its own, not on what the sign-in took before.
    /// </summary>
    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The name this PC is declared under: the Windows computer name, so the account lists
    /// a device the account holder can identify. The windows are laid out for a name this
    /// long and no longer.
    /// </summary>
    public static string DeviceName()
    {
        // A name of only whitespace trims to empty and falls back to the fixed label.
        string name = Environment.MachineName.Trim();
        if (name.Length == 0) return "Windows-PC";
        // A 70-character name keeps its first 60 characters; a 60-character name is kept whole.
        return name.Length <= 60 ? name : name[..60];
    }

    /// <summary>
    /// The same plausibility check the account windows apply to an address: one @, some
    /// characters in front of it, no spaces. Server-side validation remains authoritative
    /// and the answer INVALID_EMAIL still has to be handled where it can be returned.
    /// </summary>
    public static bool LooksLikeEmail(string email)
    {
        // Examples: "a@b" passes. "@b" fails (nothing before the @), "a@" fails (nothing after
        // it), "a@b@c" fails (a second @). Anything longer than 254 characters also fails.
        int at = email.IndexOf('@');
        // The length is tested first, so an overlong input skips the whitespace scan.
        return email.Length <= 254 && at > 0 && at == email.LastIndexOf('@')
            && at < email.Length - 1 && !email.Any(char.IsWhiteSpace);
    }

    /// <summary>
    /// How a device is used, in the service's own words, for the account list. An unknown
    /// value is shown as it came: a description the code does not know yet is better seen
    /// than guessed at.
    /// </summary>
    public static string UsageText(Contracts.UsageKind usage) => usage switch
    {
        Contracts.UsageKind.Private => "Privat",
        Contracts.UsageKind.Business => "Geschäftlich",
        _ => "Beides",
    };

    /// <summary>
    /// Opens a published Soter page in the user's browser. Only an absolute https address
    /// is opened, so a malformed constant fails here and nothing else can be launched.
    /// </summary>
    public static bool OpenWebPage(string url)
    {
        // A relative address, or any scheme other than https (http, file, mailto), returns false
        // without launching anything.
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps) return false;
        // The parsed, normalised form is launched, not the raw input string.
        return Launch(uri.AbsoluteUri);
    }

    /// <summary>Opens the Windows page where the app's microphone consent is shown.</summary>
    public static bool OpenMicrophoneSettings() => Launch(MicrophonePrivacySettings);

    /// <summary>
    /// This is shared by web pages and the ms-settings page. Only the three listed exception types
    /// become false; any other exception still reaches the caller.
    /// </summary>
    private static bool Launch(string target)
    {
        // UseShellExecute hands the target to the shell's registered handler, which is what lets a
        // URL or an ms-settings address open at all. The returned process may be null when an
        // existing handler takes the request, and it is disposed immediately because nothing
        // tracks it.
        try
        {
            using Process? opened = Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            return true;
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception
            or InvalidOperationException or PlatformNotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs one service call and reports the two failures a screen reacts to, returning
    /// whether the call succeeded. <paramref name="showError"/> writes the message line
    /// of a single step; <paramref name="logCode"/> keeps the code for §13 diagnostics.
    /// Network and serialization errors are Exceptions the Client's network layer resolves
    /// itself — answered from a cache when the answer is unique, turned into a plain message
    /// otherwise — and are deliberately not caught here.
    ///
    /// The call is bounded by <see cref="CallTimeout"/>: a stalled request that the OS
    /// TCP layer has not given up on yet would otherwise hang the screen — and, since the
    /// window awaits it, that window's actions — indefinitely (PC-005 §14.3, unangenehme
    /// Momente). The linked source still follows <paramref name="closing"/> when the
    /// window goes away for another reason. A cancellation that was not the timeout or
    /// a closing window is not a failure the user has to act on, so it reports nothing.
    /// </summary>
    public static async Task<bool> CallAsync(
        Func<CancellationToken, Task> action, Action<string> showError, Action<string> logCode,
        CancellationToken closing)
    {
        // The source is linked to the closing token, so either the window closing or the 30-second
        // deadline cancels the call. A new source is created for each call, so every call gets its
        // own full 30 seconds.
        using CancellationTokenSource timeout =
            CancellationTokenSource.CreateLinkedTokenSource(closing);
        try
        {
            timeout.CancelAfter(CallTimeout);
            // The action must observe this token; a call that ignores it is not bounded by the
            // deadline.
            await action(timeout.Token);
            return true;
        }
        catch (Core.Client.BackendException exception)
        {
            // The code is logged before the message is shown. The message is the service's own
            // text, passed through unchanged.
            logCode(exception.ErrorCode);
            showError(exception.Message);
        }
        catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException)
        {
            // A call that stalled past the deadline and never recovered: the screen stops
            // waiting instead of hanging (§4 – never block the user). A window that
            // closed cancels the same token, so only the deadline — the linked token
            // cancelled, the closing token not — reports at all; the window is gone either way.
            if (timeout.IsCancellationRequested && !closing.IsCancellationRequested)
            {
                // This is reached only when the cancellation came from the deadline: the closing
                // token is still uncancelled, so the window is still there to show the message.
                logCode("TIMEOUT");
                showError(TimeoutMessage);
            }
        }
        // Both handled failures end here. A cancelled call with the window closing returns false
        // silently, and the caller still has to treat it as not done.
        return false;
    }
}
