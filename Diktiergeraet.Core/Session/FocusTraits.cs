namespace Diktiergeraet.Core.Session;

/// <summary>
/// Zusammengeführte Merkmale des fokussierten Elements.
///
/// Dieses Modul setzt fest, wie die gesammelten Eigenschaften in die
/// StartFlowPolicy hineingehen.
/// </summary>
/// <param name="IsNonTextControl">Das Element ist nach seiner Steuerelementart kein
/// Textziel; Caret und kompatible Anwendung zählen dann nicht.</param>
public readonly record struct FocusTraits(
    bool IsOwnWindow = false,
    bool IsUncertain = false,
    bool IsPassword = false,
    bool IsTextInput = false,
    bool IsEnabled = true,
    bool IsReadOnly = false,
    bool IsEditWindow = false,
    bool HasCaret = false,
    bool IsTerminal = false,
    bool TerminalAllowed = false,
    bool IsCompatibleApp = false,
    bool IsNonTextControl = false)
{
    // Steuerelemente nach der UI-Automation-Steuerelementsart, die weder Text haben
    // noch je haben koennen.
    private static readonly HashSet<string> NonTextControlTypes = new(StringComparer.Ordinal)
    {
        "Button", "CheckBox", "RadioButton", "SplitButton", "Hyperlink", "Image",
        "Menu", "MenuBar", "MenuItem", "List", "ListItem", "Tree", "TreeItem",
        "Tab", "TabItem", "ToolBar", "ToolTip", "ScrollBar", "Slider",
        "ProgressBar", "StatusBar", "TitleBar", "Header", "HeaderItem",
        "Separator", "Thumb", "Calendar",
    };

    /// <summary>Sind die Eigenschaften nach der Steuerelementsart ein Steuerelement, das kein Text trägt?</summary>
    public static bool IsNonTextControlType(string controlTypeName)
        => NonTextControlTypes.Contains(controlTypeName);

    /// <summary>
    /// Welches Zielmerkmal im Tooltip-Text erscheint (§8.3). Ein Passwort-Feld hat
    /// Vorrang vor dem eigenen Fenster; das eigene Fenster ist kein beschreibbares Ziel.
    /// </summary>
    public FocusTargetKind Classify()
    {
        // The order sets precedence: password beats own window, which beats the terminal rule,
        // which beats the uncertain, disabled and read-only checks.
        if (IsPassword)
            return FocusTargetKind.Sensitive;
        if (IsOwnWindow)
            return FocusTargetKind.NotWritable;
        // A terminal is rejected here only when terminals are not allowed; an allowed terminal
        // goes on to the checks below.
        if (IsTerminal && !TerminalAllowed)
            return FocusTargetKind.CommandLine;
        // These blocks come before any accepting path, so an uncertain, disabled or read-only
        // element is never Writable even with a caret.
        if (IsUncertain || !IsEnabled || IsReadOnly)
            return FocusTargetKind.NotWritable;
        return AcceptsText ? FocusTargetKind.Writable : FocusTargetKind.NotWritable;
    }

    /// <summary>Akzeptanzpfade der StartFlowPolicy, Reihenfolge wie dort.</summary>
    public bool AcceptsText => IsTextInput
                               || IsEditWindow
                               || IsTerminal
                               || ((HasCaret || IsCompatibleApp) && !IsNonTextControl);

    /// <summary>Kurzbeschreibung für das Log: welcher Akzeptanzpfad griff, sonst warum nicht.</summary>
    public string Describe()
    {
        // Follows the same order as Classify and AcceptsText so the log names the rule that
        // actually decided.
        if (IsPassword) return "password";
        if (IsOwnWindow) return "own-window";
        if (IsTerminal && !TerminalAllowed) return "terminal-not-allowed";
        if (IsUncertain) return "uncertain";
        if (!IsEnabled) return "disabled";
        if (IsReadOnly) return "read-only";
        if (IsTextInput) return "uia-text";
        if (IsEditWindow) return "edit-window";
        if (IsTerminal) return "terminal";
        if (IsNonTextControl) return "non-text-control";
        if (HasCaret) return "caret";
        // Reached only when no accepting path applied, so the text lists the paths that failed.
        if (!IsCompatibleApp) return "no-uia-text,no-edit-window,no-caret";
        return "compatible-app";
    }
}

/// <summary>
/// Eingabe der Schnellzugriffs-Filterung (§8.9.6).
/// </summary>
public readonly record struct QuickAccessInput(
    bool Enabled,
    DictationState Dictation,
    bool Latched,
    FocusTargetKind Focus,
    MicrophoneStatus Microphone = MicrophoneStatus.Available);
