/*
 * Derives what the quick-access panel shows and whether a dictation may start, from one
 * QuickAccessInput snapshot. Each method is a pure mapping, and the texts are shared so that
 * panel, hotkey and button show the same wording.
 */
namespace Diktiergeraet.Core.Session;

/// <summary>Soter auf dem Arbeitsplatz: das Quick-Access-Panel.</summary>
public static class QuickAccess
{
    /// <summary>
    /// Used both in RejectionMessage and in ClickMessage, so the two texts cannot drift apart.
    /// </summary>
    public const string NoTextFieldMessage = "Kein beschreibbares Textfeld aktiv.";
    public const string CommandLineMessage = "In Kommandozeilen wird standardmäßig nicht diktiert. Das kannst du in den Einstellungen erlauben.";
    public const string SignInMessage = "Bitte melde dich erneut an.";

    /// <summary>Was das Panel zu einem Zeitpunkt zeigt.</summary>
    public static QuickAccessState Evaluate(QuickAccessInput input)
    {
        // Checks run in a fixed order. For example, a disabled panel shows Aus even while a
        // recording is running, and a recording shows Aufnahme even without a text field.
        if (!input.Enabled)
        {
            return QuickAccessState.Aus;
        }
        if (input.Dictation is DictationState.Recording)
        {
            // Latched only changes the state during a recording. While processing it has no
            // effect.
            return input.Latched ? QuickAccessState.Eingerastet : QuickAccessState.Aufnahme;
        }
        if (input.Dictation is DictationState.Processing)
        {
            return QuickAccessState.Verarbeitung;
        }
        // Here any microphone status other than Available shows Fehler, while CanStart rejects
        // only Missing.
        if (input.Microphone != MicrophoneStatus.Available)
        {
            return QuickAccessState.Fehler;
        }
        // Every focus kind that is not Writable, Sensitive and CommandLine included, shows
        // KeinTextfeld. The finer reason only appears through CanStart.
        return input.Focus == FocusTargetKind.Writable ? QuickAccessState.Bereit : QuickAccessState.KeinTextfeld;
    }

    /// <summary>Sprechender Zustandstext.</summary>
    public static string Text(QuickAccessState state) => state switch
    {
        QuickAccessState.Aus => "Soter aus",
        QuickAccessState.KeinTextfeld => "Kein Textfeld ausgewählt",
        QuickAccessState.Bereit => "Soter bereit",
        QuickAccessState.Aufnahme => "Aufnahme läuft",
        QuickAccessState.Eingerastet => "Aufnahme eingerastet",
        QuickAccessState.Verarbeitung => "Wird verarbeitet …",
        QuickAccessState.Fehler => "Mikrofonzugriff fehlt",
        _ => throw new ArgumentOutOfRangeException(nameof(state))
    };

    /// <summary>
    /// Ob die Aufnahme starten darf; sonst der Grund der Ablehnung.
    /// </summary>
    public static StartRejection CanStart(QuickAccessInput input)
    {
        if (!input.Enabled)
        {
            return StartRejection.Disabled;
        }
        // Every state other than Idle counts as busy, including Recording and Processing.
        if (input.Dictation != DictationState.Idle)
        {
            return StartRejection.Busy;
        }
        // Vor dem Ziel prüfen: wer kein Mikrofon hat, braucht den Zielhinweis nicht.
        if (input.Microphone == MicrophoneStatus.Missing)
        {
            return StartRejection.MicrophoneUnavailable;
        }
        // Reached only when enabled, idle and a microphone is not Missing. The focus alone
        // decides, through the same mapping RejectionFor exposes.
        return RejectionFor(input.Focus);
    }

    /// <summary>Sprechender Hinweistext je Ablehnung (Hotkey und Knopf).</summary>
    public static string RejectionMessage(StartRejection rejection) => rejection switch
    {
        StartRejection.None => "",
        StartRejection.Disabled => "Soter aus. Einschalten über das Symbol im Infobereich.",
        StartRejection.NoTextField => NoTextFieldMessage,
        StartRejection.SensitiveField => "Das ausgewählte Feld ist ein Passwortfeld. Dort wird nicht diktiert.",
        StartRejection.MicrophoneUnavailable =>
            "Mikrofonzugriff fehlt. Bitte ein Mikrofon anschließen und in Windows den Mikrofonzugriff für Desktop-Apps erlauben.",
        StartRejection.Busy => "Das vorige Diktat ist noch nicht abgeschlossen.",
        StartRejection.SignInRequired => SignInMessage,
        StartRejection.CommandLine => CommandLineMessage,
        _ => throw new ArgumentOutOfRangeException(nameof(rejection))
    };

    /// <summary>Stabiler Kurzcode für den Log (keine Nutzertexte).</summary>
    public static string RejectionCode(StartRejection rejection) => rejection switch
    {
        StartRejection.Disabled => "DISABLED",
        StartRejection.NoTextField => "NO_TEXT_FIELD",
        StartRejection.SensitiveField => "PASSWORD_FIELD",
        StartRejection.MicrophoneUnavailable => "MICROPHONE_UNAVAILABLE",
        StartRejection.Busy => "BUSY",
        StartRejection.SignInRequired => "SIGN_IN_REQUIRED",
        StartRejection.CommandLine => "COMMAND_LINE",
        _ => "NONE"
    };

    /// <summary>Die Entscheidung für ein Ziel.</summary>
    public static StartRejection RejectionFor(FocusTargetKind focus)
    {
        // Any focus kind not listed, including unknown values, maps to NoTextField and does not
        // throw.
        return focus switch
        {
            FocusTargetKind.Writable => StartRejection.None,
            FocusTargetKind.Sensitive => StartRejection.SensitiveField,
            FocusTargetKind.CommandLine => StartRejection.CommandLine,
            _ => StartRejection.NoTextField
        };
    }

    /// <summary>Hinweis beim Klick auf den Pillknopf; leer bei gültigem Ziel.</summary>
    public static string ClickMessage(QuickAccessState state)
    {
        // An empty string means the click may proceed. The other states reuse the rejection or
        // status texts, so Verarbeitung shows "Wird verarbeitet …".
        return state switch
        {
            QuickAccessState.Bereit => "",
            QuickAccessState.Aus => RejectionMessage(StartRejection.Disabled),
            QuickAccessState.KeinTextfeld => NoTextFieldMessage,
            QuickAccessState.Aufnahme or QuickAccessState.Eingerastet =>
                "Aufnahme läuft – mit ✓ abschließen oder mit X verwerfen.",
            QuickAccessState.Verarbeitung => Text(QuickAccessState.Verarbeitung),
            QuickAccessState.Fehler => RejectionMessage(StartRejection.MicrophoneUnavailable),
            _ => throw new ArgumentOutOfRangeException(nameof(state))
        };
    }
}
