/*
 * Compares a raw German dictation transcript with its formatted rewrite and returns codes for
 * differences that could change meaning. Validate tokenizes both texts, strips list numbering from
 * the output, and counts self-correction markers in the source. It then runs five checks that
 * append codes to one shared list. The marker count serves as a tolerance, because spoken
 * corrections can legitimately drop numbers, dates or negations, and any marker disables the
 * shortening check. An empty result means no check fired.
 */
using System.Text.RegularExpressions;
namespace Diktiergeraet.Core.Formatting;
public static partial class SafetyValidator
{
    /// <summary>
    /// Codes Validate may return; each check adds a given code at most once per call.
    /// </summary>
    public const string NumberAdded = "NUMBER_ADDED";
    public const string NumberLost = "NUMBER_LOST";
    public const string DateAdded = "DATE_ADDED";
    public const string DateLost = "DATE_LOST";
    public const string NegationLost = "NEGATION_LOST";
    public const string NegationAdded = "NEGATION_ADDED";
    public const string Shortened = "SHORTENED";
    public const string Expanded = "EXPANDED";
    public const string PhraseAdded = "PHRASE_ADDED";
    public const string WordsAdded = "WORDS_ADDED";
    /// <summary>
    /// Matched as lowercase substrings of the whole text, and flagged only when the transcript
    /// lacks them.
    /// </summary>
    private static readonly string[] ForbiddenAdditions = ["mit freundlichen grüßen", "freundliche grüße", "beste grüße", "viele grüße", "liebe grüße", "herzliche grüße", "sehr geehrte", "betreff:", "zusammenfassung:", "```"];
    /// <summary>
    /// Compared ordinally against whole tokens; CountNegations additionally counts any token
    /// starting with kein.
    /// </summary>
    private static readonly HashSet<string> Negations = new(StringComparer.Ordinal)
    { "nicht", "net", "ned", "nit", "nie", "niemals", "nichts", "nix", "keinesfalls", "keineswegs" };
    /// <summary>
    /// Single-token markers; the two-word markers are counted through CountPhrase.
    /// </summary>
    private static readonly HashSet<string> CorrectionMarkers = new(StringComparer.Ordinal)
    { "nein", "korrektur", "beziehungsweise", "quatsch", "falsch", "sondern", "stattdessen" };
    /// <summary>
    /// Matches line-leading numbering such as "3. " or "12) ", so numbering added by formatting is
    /// not seen as new numbers or words.
    /// </summary>
    [GeneratedRegex(@"(?m)^\s*\d{1,2}[.)]\s")]
    private static partial Regex ListNumbering();
    /// <summary>
    /// Drops ":00" so an output time like 14:00 is compared as 14.
    /// </summary>
    [GeneratedRegex(@":00\b")]
    private static partial Regex FullHourSuffix();
    public static IReadOnlyList<string> Validate(string transcript, string formatted)
    {
        var violations = new List<string>();
        var source = TextTokens.Words(transcript);
        var output = TextTokens.Words(ListNumbering().Replace(formatted, ""));
        // For example, "nein, ich meine drei" gives 2, one for nein and one for the pair.
        var corrections = CorrectionMarkerCount(source);
        CheckNumbers(transcript, formatted, source, corrections, violations);
        CheckCalendarWords(source, output, corrections, violations);
        CheckNegations(source, output, corrections, violations);
        CheckLength(source, output, corrections, violations);
        CheckAdditions(transcript, formatted, source, output, violations);
        return violations;
    }
    internal static int CorrectionMarkerCount(List<string> sourceWords) =>
        sourceWords.Count(CorrectionMarkers.Contains) + CountPhrase(sourceWords, "ich", "meine") + CountPhrase(sourceWords, "besser", "gesagt");
    private static void CheckNumbers(string transcript, string formatted, List<string> sourceWords, int markers, List<string> violations)
    {
        var output = FullHourSuffix().Replace(ListNumbering().Replace(formatted, ""), "");
        // The accepted set includes spelled-out numbers, ambiguous forms of one, and the special
        // values added below, so output digits can be matched against spoken words.
        var accepted = GermanNumbers.ExtractValues(transcript, includeWords: true, includeAmbiguousOne: true);
        AddSpecialValues(sourceWords, accepted);
        // Only digit forms in the output are tested for being added; the loop stops at the first
        // hit.
        foreach (var value in GermanNumbers.ExtractValues(output, includeWords: false, includeAmbiguousOne: false))
            if (!accepted.Contains(value) && !(value.Contains(',') && value.Split(',').All(part => accepted.Contains(GermanNumbers.NormalizeDigits(part)) || accepted.Contains(part))))
            {
                violations.Add(NumberAdded);
                break;
            }
        // Ambiguous one is excluded here, so an article in the speech need not reappear as a
        // number.
        var sourceValues = GermanNumbers.ExtractValues(transcript, includeWords: true, includeAmbiguousOne: false);
        var present = GermanNumbers.ExtractValues(output, includeWords: true, includeAmbiguousOne: true);
        AddSpecialValues(TextTokens.Words(output), present);
        // ToArray takes a snapshot, because UnionWith changes the set being enumerated.
        foreach (var value in present.ToArray())
            if (value.Contains(','))
                present.UnionWith(value.Split(','));
        // A value counts as lost only if neither it nor all of its comma parts appear; one
        // correction tolerates one lost value.
        var lost = sourceValues.Count(v => !present.Contains(v) && !v.Split(',').All(present.Contains));
        if (lost > markers)
            violations.Add(NumberLost);
    }
    /// <summary>
    /// Adds ordinals, "X einhalb" halves as "X,5", and runs of spoken single digits joined
    /// together, e.g. "null eins sieben" gives 017 plus its normalized form.
    /// </summary>
    private static void AddSpecialValues(List<string> words, HashSet<string> values)
    {
        var run = new List<string>();
        void FlushRun()
        {
            // A lone digit forms no run; only two or more in a row are joined.
            if (run.Count >= 2)
            {
                var value = string.Concat(run);
                values.Add(value);
                values.Add(GermanNumbers.NormalizeDigits(value));
            }
            run.Clear();
        }
        foreach (var word in words)
        {
            if (GermanNumbers.TryParseOrdinal(word, out var ordinal))
                values.Add(ordinal.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (word.EndsWith("einhalb", StringComparison.Ordinal) || word == "anderthalb")
            {
                // "dreieinhalb" yields stem drei and so 3,5; anderthalb uses stem ein, giving 1,5
                // when TryParseWord accepts it.
                var stem = word == "anderthalb" ? "ein" : word[..^"einhalb".Length];
                if (GermanNumbers.TryParseWord(stem, out var half))
                    values.Add(half.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",5");
            }
            if (word.Length == 1 && char.IsDigit(word[0])) { run.Add(word); continue; }
            // Article forms of ein break a run instead of joining it as 1, as do non-numbers and
            // values outside 0–9.
            if (word is "ein" or "eine" or "einen" or "einem" or "einer" || !GermanNumbers.TryParseWord(word, out var value) || value is < 0 or > 9)
                FlushRun();
            else
                run.Add(value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        // Flushes a run that reaches the end of the words.
        FlushRun();
    }
    private static void CheckCalendarWords(List<string> sourceWords, List<string> outputWords, int markers, List<string> violations)
    {
        HashSet<string> Calendar(List<string> words) => [.. words.Where(w => TextTokens.Weekdays.Contains(w) || TextTokens.Months.Contains(w))];
        var source = Calendar(sourceWords);
        var output = Calendar(outputWords);
        // A new weekday or month is flagged regardless of markers; lost ones are tolerated up to
        // the marker count.
        if (output.Any(w => !source.Contains(w))) violations.Add(DateAdded);
        if (source.Count(w => !output.Contains(w)) > markers) violations.Add(DateLost);
    }
    private static void CheckNegations(List<string> sourceWords, List<string> outputWords, int markers, List<string> violations)
    {
        var sourceCount = CountNegations(sourceWords);
        var outputCount = CountNegations(outputWords);
        // A leading nein that vanishes from the output is flagged even though nein also raises the
        // marker count.
        var lostInitial = sourceWords.Count > 0 && sourceWords[0] == "nein" && !outputWords.Contains("nein");
        if (outputCount < sourceCount - markers || lostInitial) violations.Add(NegationLost);
        if (outputCount > sourceCount) violations.Add(NegationAdded);
    }
    private static void CheckLength(List<string> sourceWords, List<string> outputWords, int markers, List<string> violations)
    {
        var sourceCount = sourceWords.Count(w => !TextTokens.Fillers.Contains(w));
        // For example, 20 non-filler words with no markers require at least 12 output words.
        if (sourceCount >= 12 && markers == 0 && outputWords.Count < sourceCount * 0.6) violations.Add(Shortened);
        // For example, 10 source words allow up to 22 output words.
        if (outputWords.Count > sourceCount * 1.4 + 8) violations.Add(Expanded);
    }
    private static void CheckAdditions(
        string transcript,
        string formatted,
        List<string> sourceWords,
        List<string> outputWords,
        List<string> violations)
    {
        var sourceLower = transcript.ToLowerInvariant();
        var outputLower = formatted.ToLowerInvariant();
        if (ForbiddenAdditions.Any(p =>
                outputLower.Contains(p, StringComparison.Ordinal)
                && !sourceLower.Contains(p, StringComparison.Ordinal)))
            violations.Add(PhraseAdded);
        // Stems are the first four characters of each source word with at least three characters.
        var stems = sourceWords
            .Where(w => w.Length >= 3)
            .Select(w => w[..Math.Min(4, w.Length)])
            .ToHashSet(StringComparer.Ordinal);
        var substantive = outputWords
            .Where(w => w.Length >= 5 && !char.IsDigit(w[0]))
            .ToList();
        // An output word is unknown when no source stem prefixes it.
        var unknown = substantive.Count(w => !stems.Any(s => w.StartsWith(s, StringComparison.Ordinal)));
        // With 10 substantive words, 4 unknown ones exceed 3.5 and trigger; below four words, it
        // takes 3.
        if ((substantive.Count >= 4 && unknown > substantive.Count * 0.35)
            || (substantive.Count < 4 && unknown >= 3))
            violations.Add(WordsAdded);
    }
    private static int CountPhrase(List<string> words, string first, string second)
    {
        var count = 0;
        // The bound keeps i + 1 valid, so empty or one-word lists return 0.
        for (var i = 0; i + 1 < words.Count; i++)
            if (words[i] == first && words[i + 1] == second)
                count++;
        return count;
    }
    /// <summary>
    /// Each word counts at most once, so keinesfalls, both listed and prefixed by kein, adds 1.
    /// </summary>
    internal static int CountNegations(List<string> words) =>
        words.Count(w => Negations.Contains(w) || w.StartsWith("kein", StringComparison.Ordinal));
}
