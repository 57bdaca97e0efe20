using System.Text.RegularExpressions;

namespace Diktiergeraet.Core.Ingestion;

/// <summary>
/// Patterns for recognising the German closing block at the end of a letter and a
/// leading name address in dictated text.
/// </summary>
public static partial class LetterSanitizer
{
    // Body text up to a known German closing phrase, followed by an optional short
    // name line (at most 60 characters without sentence punctuation or line break)
    // that runs to the end of the text.
    [GeneratedRegex(@"^(?<body>.*?)[\s,.]*\b(?<close>Mit freundlichen Grüßen|Freundliche Grüße|Mit besten Grüßen|Beste Grüße|Viele Grüße|Liebe Grüße|Herzliche Grüße|Hochachtungsvoll)\b[\s,.]*(?<name>[^.!?\n]{0,60})\.?$", RegexOptions.Singleline | RegexOptions.IgnoreCase)]
    private static partial Regex SignOffRegex();

    // A known name at the very start, followed by whitespace and a lowercase letter.
    [GeneratedRegex(@"^(?<name>Bruno|Claude)\s+(?=\p{Ll})")]
    private static partial Regex NameGreetingRegex();
}
