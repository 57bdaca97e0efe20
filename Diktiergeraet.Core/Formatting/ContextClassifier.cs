using System.Text.RegularExpressions;
using Diktiergeraet.Contracts;

namespace Diktiergeraet.Core.Formatting;

/// <summary>
/// Der Kontext aus dem Text (SPEC-004 §9.2). Reine Funktion; eine gesetzte Übersteuerung für
/// Chat, Geschäftsbrief oder Terminal geht vor.
/// </summary>
public static partial class ContextClassifier
{
    /// <summary>Die Anreden am Textanfang.</summary>
    [GeneratedRegex(@"^\s*(Sehr geehrte[rs]?|Guten Tag|Grüß Gott)\b", RegexOptions.IgnoreCase)]
    internal static partial Regex Salutation();

    /// <summary>Die Grußformeln (SPEC-004 §6.7).</summary>
    [GeneratedRegex(@"\b(Mit freundlichen Grüßen|Freundliche Grüße|Mit besten Grüßen|Beste Grüße|Hochachtungsvoll)\b", RegexOptions.IgnoreCase)]
    internal static partial Regex FormalClosing();

    /// <summary>
    /// Die Höflichkeitsform (<c>Sie</c>, <c>Ihnen</c>, <c>Ihr…</c>) mitten im Satz, nach einem Wort,
    /// einer Ziffer oder einem Komma/Strichpunkt und Leerraum.
    /// </summary>
    [GeneratedRegex(@"(?<=[\p{L}\d,;]\s)(?:Sie|Ihnen|Ihr(?:e[mnrs]?)?)\b")]
    private static partial Regex FormalAddress();

    /// <summary>
    /// Die Titel und Anredewörter, gefolgt von Leerraum, Komma oder dem Textende.
    /// </summary>
    [GeneratedRegex(@"\b(?:Herr|Herrn|Frau|Magister|Doktor|Dr\.|Mag\.|Damen und Herren)(?=\s|,|$)")]
    private static partial Regex Title();

    /// <summary>
    /// Das mundartliche <c>des</c>, das nicht vor einem großgeschriebenen Wort steht
    /// (auch nicht mit einem Wort auf <c>-en</c> dazwischen).
    /// </summary>
    [GeneratedRegex(@"\b[Dd]es\b(?!\s+(?:\p{Ll}+en\s+)?\p{Lu})")]
    internal static partial Regex DialectDes();

    /// <summary>Was aussieht wie Code: ein Versalbezeichner mit <c>_</c> oder ein binnengroßes Wort.</summary>
    [GeneratedRegex(@"\b[A-Z][A-Z0-9]*_[A-Z0-9_]+\b|\b[a-z]+[A-Z][A-Za-z0-9]*\b")]
    private static partial Regex Identifier();

    /// <summary>Wo ein Satz endet.</summary>
    [GeneratedRegex(@"[.!?]+(?=\s|$)")]
    private static partial Regex SentenceEnd();

    /// <summary>Die starken Mundartwörter.</summary>
    private static readonly HashSet<string> StrongDialect = new(StringComparer.Ordinal)
    {
        "geh", "gell", "gö", "i", "mi", "di", "des", "net", "ned", "nix", "leiwand", "ur", "bisserl",
        "servus", "griaß", "eh", "oida", "wos", "hob", "mia", "na", "gibt's", "gibt’s", "passt's", "passt’s",
    };

    /// <summary>Die schwachen Mundarttreffer.</summary>
    private static readonly HashSet<string> WeakDialect = new(StringComparer.Ordinal)
    {
        "hab", "meld", "wart", "wollt", "schau", "a",
    };

    /// <summary>Die Du- und Euch-Formen der Anrede.</summary>
    private static readonly HashSet<string> InformalAddress = new(StringComparer.Ordinal)
    {
        "du", "dir", "dich", "dein", "deine", "deinem", "deinen", "deiner", "deines", "euch",
    };

    /// <summary>Die Geschäftsvokabeln als Wortanfang.</summary>
    private static readonly string[] BusinessPrefixes =
    [
        "angebot", "rechnung", "auftrag", "vertrag", "bestell", "liefer", "kunde", "kundin", "firma",
        "frist", "zahlung", "betrag", "unterlagen", "bezüglich", "betreffend", "hinsichtlich", "anbei",
        "gemäß", "mahnung", "kostenvoranschlag", "gutschrift", "buchhaltung", "bestätig",
    ];

    /// <summary>Die Quellhinweise auf Chat-Anwendungen.</summary>
    private static readonly HashSet<string> ChatHints = new(StringComparer.Ordinal)
    {
        "WHATSAPP", "MESSENGER", "SIGNAL", "TELEGRAM", "SMS", "CHAT",
    };

    /// <summary>Die Postfachhinweise.</summary>
    private static readonly HashSet<string> MailHints = new(StringComparer.Ordinal)
    {
        "OUTLOOK", "EMAIL", "GMAIL", "MAIL",
    };

    /// <summary>Die Arbeitsflächenhinweise.</summary>
    private static readonly HashSet<string> TechHints = new(StringComparer.Ordinal)
    {
        "CLAUDE_CODE", "TERMINAL", "IDE", "VSCODE", "CODE_EDITOR",
    };

    /// <summary>Die Quellhinweise auf Notiz- und Textprogramme.</summary>
    private static readonly HashSet<string> NoteHints = new(StringComparer.Ordinal)
    {
        "NOTES", "DOCUMENT", "WORD",
    };

    /// <summary>Die Namen von Assistenten als erstes Wort des Textes.</summary>
    private static readonly HashSet<string> AgentNames = new(StringComparer.Ordinal)
    {
        "felix", "claude", "codex",
    };

    /// <summary>Die technischen Wortanfänge.</summary>
    private static readonly string[] TechPrefixes =
    [
        "login", "datenbank", "deploy", "test", "commit", "android", "variable", "git", "api", "server",
        "build", "code", "bug", "repository", "branch", "skript", "script", "funktion", "klasse",
        "endpoint", "backend", "frontend", "dokumentation", "dotnet", "npm", "gradle", "docker", "json",
        "merge",
    ];

    /// <summary>
    /// Der Kontext: eine Übersteuerung für Chat, Geschäftsbrief oder Terminal geht vor; sonst
    /// entscheiden der Reihe nach Punktzahlen für Geschäftsbrief, Mundart und Technik, dann ein
    /// Chat-Hinweis und zuletzt die Textlänge.
    /// </summary>
    /// <param name="text">Der Eingabetext.</param>
    /// <param name="sourceAppHint">Der gemeldete Quellprozess (nur ein Hinweis).</param>
    /// <param name="mode">Die <see cref="ModeOverride"/>-Übersteuerung.</param>
    public static DictationContext Classify(string text, string sourceAppHint, ModeOverride mode)
    {
        switch (mode)
        {
            case ModeOverride.Private:
                return DictationContext.PrivateChat;
            case ModeOverride.Business:
                return DictationContext.BusinessEmail;
            case ModeOverride.Technical:
                return DictationContext.TechTask;
        }
        // Words are tokenised before the empty check; the later words[0] access relies on the
        // empty check returning for texts with no words.
        IReadOnlyList<string> words = TextTokens.Words(text);
        if (TextTokens.IsEmptyOrFiller(text))
        {
            return DictationContext.Unknown;
        }

        // Hints are compared upper-case and trimmed, so " outlook " matches the mail hint set.
        string source = sourceAppHint.Trim().ToUpperInvariant();
        bool salutation = Salutation().IsMatch(text);
        bool closing = FormalClosing().IsMatch(text);
        bool address = FormalAddress().IsMatch(text);
        // Example: salutation (3) plus "Rechnung" (1) gives 4; business prefixes contribute at
        // most 3, so vocabulary alone can reach the threshold only without dialect.
        var businessScore =
            (salutation ? 3 : 0)
            + (closing ? 2 : 0)
            + (address ? 2 : 0)
            + (Title().IsMatch(text) ? 1 : 0)
            + Math.Min(3, words.Count(w => BusinessPrefixes.Any(p => w.StartsWith(p, StringComparison.Ordinal))))
            + (MailHints.Contains(source) ? 1 : 0);
        // Plain "des" is excluded here because DialectDes counts it instead, using context to skip
        // the article before a noun.
        var strongWords = words.Count(w => w != "des" && StrongDialect.Contains(w));
        var dialectScore = strongWords + DialectDes().Matches(text).Count;
        var weakOnly = words.Count(WeakDialect.Contains);
        var hasChatHint = ChatHints.Contains(source);
        // Business wins before dialect, but without a formal marker any dialect word vetoes it.
        if (businessScore >= 3 && (salutation || closing || address || dialectScore == 0))
        {
            return DictationContext.BusinessEmail;
        }

        // Example: one dialect word (2) plus a chat hint (1) reaches 3; a single weak word never
        // counts without a strong one.
        if (dialectScore >= 1 && (dialectScore * 2) + weakOnly + (hasChatHint ? 1 : 0) + (words.Any(InformalAddress.Contains) ? 1 : 0) >= 3)
        {
            return DictationContext.PrivateChat;
        }

        // Identifiers weigh double; an agent name only scores as the first word of the text.
        var techScore = words.Count(w => TechPrefixes.Any(p => w.StartsWith(p, StringComparison.Ordinal)))
            + (Identifier().Matches(text).Count * 2)
            + (TechHints.Contains(source) ? 2 : 0)
            + (AgentNames.Contains(words[0]) ? 2 : 0);
        if (techScore >= 3)
        {
            return DictationContext.TechTask;
        }

        if (hasChatHint && words.Count > 8)
        {
            return DictationContext.PrivateChat;
        }

        // An unpunctuated tail counts as one more sentence; at least one sentence is assumed.
        var sentences = Math.Max(1, SentenceEnd().Matches(text.Trim()).Count + (EndsWithoutPunctuation(text) ? 1 : 0));
        // Note apps lower the free-text threshold from three sentences to two.
        if (sentences >= 3 || words.Count >= 30 || (NoteHints.Contains(source) && sentences >= 2))
        {
            return DictationContext.LongThought;
        }

        return DictationContext.ShortReply;
    }

    private static bool EndsWithoutPunctuation(string text)
    {
        var trimmed = text.TrimEnd();
        // Only a trailing '.', '!' or '?' counts as punctuated; an empty or blank text returns
        // false.
        return trimmed.Length > 0 && trimmed[trimmed.Length - 1] is not ('.' or '!' or '?');
    }
}
