/*
 * Splits transcripts into lowercase word tokens and holds lowercase word lists for weekdays,
 * months and spoken fillers; IsEmptyOrFiller combines Words with the filler set to spot
 * transcripts without content.
 */
namespace Diktiergeraet.Core.Formatting;

// Shared transcript tokenizers. Whole-word matching deliberately keeps "em"
// and "uh" fillers away from "Emma" and "schuh".
internal static class TextTokens
{
    // Unicode-aware words (ä/ö/ß included); apostrophes inside a word ("geht's").
    public static List<string> Words(string text)
    {
        var words = new List<string>();
        int start = -1;
        // Running to text.Length inclusive gives a final pass that flushes a word ending the
        // string.
        for (int i = 0; i <= text.Length; i++)
        {
            // An apostrophe stays inside a word only after a word has started and before a letter,
            // so "geht's" is one token while a leading or trailing apostrophe splits; digits and
            // underscores count as word characters.
            bool inWord = i < text.Length
                && (char.IsLetterOrDigit(text[i])
                    || text[i] == '_'
                    || ((text[i] == '\u0027' || text[i] == '\u2019')
                        && start >= 0
                        && i + 1 < text.Length
                        && char.IsLetter(text[i + 1])));
            if (inWord)
            {
                if (start < 0) start = i;
                continue;
            }

            if (start >= 0)
            {
                words.Add(text[start..i].ToLowerInvariant());
                start = -1;
            }
        }

        return words;
    }

    public static bool IsEmptyOrFiller(string transcript)
    {
        // True for empty or punctuation-only text and for filler-only text, e.g. "Ähm, äh..."
        // gives ["ähm", "äh"].
        var words = Words(transcript);
        return words.Count == 0 || words.All(Fillers.Contains);
    }

    /// <summary>
    /// Entries are lowercase to match Words output under ordinal comparison.
    /// </summary>
    public static readonly HashSet<string> Weekdays = new(StringComparer.Ordinal)
    {
        "montag", "dienstag", "mittwoch", "donnerstag",
        "freitag", "samstag", "sonnabend", "sonntag",
    };

    public static readonly HashSet<string> Months = new(StringComparer.Ordinal)
    {
        "januar", "jänner", "februar", "feber", "märz", "april", "mai", "juni",
        "juli", "august", "september", "oktober", "november", "dezember",
    };

    public static readonly HashSet<string> Fillers = new(StringComparer.Ordinal)
    {
        "ähm", "äh", "ähh", "öhm", "hm", "hmm", "mhm", "em", "ehm", "uh", "uhm",
    };
}
