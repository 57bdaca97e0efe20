using System.Text.RegularExpressions;

namespace Diktiergeraet.Core.Learning;

/// <summary>
/// Patterns for spotting clause and sentence boundaries in transcribed German text.
/// </summary>
public static partial class LearningService
{
    // " dann " surrounded by whitespace that is neither part of "und dann" nor
    // directly preceded by a comma, semicolon, period or colon.
    [GeneratedRegex(@"(?<!\bund)(?<![,;.:])\s+dann\s+")]
    private static partial Regex ThenKeywordRegex();

    // Whitespace following a sentence-ending period, exclamation or question mark.
    [GeneratedRegex(@"(?<=[.!?])\s+")]
    private static partial Regex SentenceBoundaryRegex();
}
