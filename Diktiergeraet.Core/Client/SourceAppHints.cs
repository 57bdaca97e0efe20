/*
 * Turns a process name and window title into the hint string sent to the server. The name is
 * trimmed and lower-cased, and an empty name yields UNKNOWN. A browser is classified by fragments
 * of its window title, any other process by the process table, and anything unmatched falls back
 * to DESKTOP_APP. IsTerminal is a separate exact-name check, which CompatibleApps uses to keep
 * terminals off its list.
 */
namespace Diktiergeraet.Core.Client;

/// <summary>
/// Maps a real process identity to the hint we send to the server (spec §22): browser contexts
/// are refined by the window title, so "chrome/WhatsApp" reaches WHATSAPP without ever being
/// parsed server-side as a browser.
/// </summary>
public static class SourceAppHints
{
    /// <summary>
    /// The first matching row wins, so order matters. Names of five or more characters also match
    /// as substrings, so "ms-teams" maps to CHAT, while short names such as "cmd", "olk" or "code"
    /// must match exactly.
    /// </summary>
    private static readonly (string Process, string Hint)[] ByProcess =
    [
        ("whatsapp", "WHATSAPP"), ("signal", "SIGNAL"), ("telegram", "TELEGRAM"),
        ("teams", "CHAT"), ("slack", "CHAT"), ("discord", "CHAT"),
        ("outlook", "OUTLOOK"), ("olk", "OUTLOOK"), ("hxoutlook", "OUTLOOK"), ("thunderbird", "EMAIL"),
        ("windowsterminal", "TERMINAL"), ("openconsole", "TERMINAL"), ("conhost", "TERMINAL"),
        ("powershell", "TERMINAL"), ("pwsh", "TERMINAL"), ("cmd", "TERMINAL"), ("wezterm", "TERMINAL"),
        ("alacritty", "TERMINAL"), ("mintty", "TERMINAL"),
        ("devenv", "IDE"), ("rider64", "IDE"), ("idea64", "IDE"), ("pycharm64", "IDE"), ("studio64", "IDE"), ("cursor", "IDE"),
        ("code", "VSCODE"), ("winword", "WORD"), ("onenote", "NOTES"), ("notepad", "NOTES"), ("obsidian", "NOTES"),
        ("chatgpt", "CHATGPT"), ("claude", "CLAUDE"),
    ];

    /// <summary>
    /// The first fragment found in the title decides, so "gmail" outranks "outlook" in a title
    /// containing both.
    /// </summary>
    private static readonly (string TitleFragment, string Hint)[] ByBrowserTitle =
    [
        ("whatsapp", "WHATSAPP"), ("telegram", "TELEGRAM"), ("signal", "SIGNAL"), ("messenger", "MESSENGER"),
        ("gmail", "GMAIL"), ("outlook", "OUTLOOK"), ("posteingang", "EMAIL"), ("webmail", "EMAIL"),
        ("chatgpt", "CHATGPT"), ("claude", "CLAUDE"), ("github", "CODE_EDITOR"),
        ("teams", "CHAT"), ("slack", "CHAT"),
    ];

    private static readonly string[] Browsers =
        ["chrome", "msedge", "firefox", "brave", "opera", "vivaldi", "arc"];

    /// <summary>Terminal hosts: windows where dictation must stay out by default (spec §22).</summary>
    private static readonly string[] Terminals =
    [
        "windowsterminal", "openconsole", "conhost", "powershell", "pwsh", "cmd",
        "wezterm", "wezterm-gui", "alacritty", "mintty", "wsl", "bash", "putty", "kitty",
    ];

    /// <summary>
    /// Exact match only, unlike From, so variants such as "wezterm-gui" need their own entry.
    /// </summary>
    public static bool IsTerminal(string processName) =>
        Terminals.Contains(processName.Trim().ToLowerInvariant(), StringComparer.Ordinal);

    public static string From(string processName, string windowTitle)
    {
        var process = processName.Trim().ToLowerInvariant();
        if (process.Length == 0) return "UNKNOWN";

        // Browsers are checked before the process table, so a title hint beats any process-name
        // match.
        if (Browsers.Contains(process, StringComparer.Ordinal))
        {
            var title = windowTitle.ToLowerInvariant();
            foreach (var (fragment, hint) in ByBrowserTitle)
                if (title.Contains(fragment, StringComparison.Ordinal)) return hint;
            return "BROWSER";
        }

        // For example, "pwsh" matches exactly and gives TERMINAL.
        foreach (var (name, hint) in ByProcess)
            if (process == name || (name.Length >= 5 && process.Contains(name, StringComparison.Ordinal)))
                return hint;

        return "DESKTOP_APP";
    }
}
