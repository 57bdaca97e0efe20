/*
 * Turns a raw German dictation transcript into formatted text using only regular expressions and
 * fixed word tables. Format collapses whitespace, classifies the dictation context, resolves
 * spoken self-corrections and turns number words before units into digits. It then hands off to a
 * formatter for the context: business letter, chat, long thought, or plain text and lists. These
 * formatters share the helpers for list detection, capitalization and final punctuation. The class
 * keeps no instance state, only static regexes and word tables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Diktiergeraet.Contracts;

namespace Diktiergeraet.Core.Formatting;

// Backend building block: deterministic formatting without an LLM. Covers self-corrections, number/unit
// normalization, capitalization, punctuation, list detection, context-based structure as far as rules allow.
public sealed partial class RuleBasedFormatter
{
    [GeneratedRegex(@"\s+")] private static partial Regex Whitespace();
    /// <summary>
    /// Handles "X, nein, nicht X, Y": the repeated word must equal the first one (\k&lt;old&gt;);
    /// everything up to the next comma or sentence mark after the second comma becomes the replacement.
    /// </summary>
    [GeneratedRegex(@"(?<prep>\b(?:am|um|im|bis|ab|für|auf|in|mit)\s+)?\b(?<old>[\p{L}\d]+)\b(?<mid>[^,.;!?]*),?\s+nein,?\s+nicht\s+\k<old>\s*,\s*(?<new>[^,.;!?]+)", RegexOptions.IgnoreCase)]
    private static partial Regex CorrectionWithRepeat();
    /// <summary>
    /// Example: "am Montag, nein, Dienstag" captures oldprep "am ", old "Montag" and new
    /// "Dienstag". The replacement leaves out the trail group, so a comma after the new word is
    /// dropped too.
    /// </summary>
    [GeneratedRegex(@"\b(?<oldprep>(?:am|um|im|bis|ab|für|auf|in|mit)\s+)?(?<old>\p{L}+|\d+(?:,\d+)?)\s*,?\s+nein\s*,?\s+(?<prep>(?:am|um|im|bis|ab|für|auf|in|mit)\s+)?(?<new>\p{L}+|\d+(?:,\d+)?)\b(?<trail>\s*,)?", RegexOptions.IgnoreCase)]
    private static partial Regex CorrectionSameKind();
    /// <summary>
    /// The optional prev group lets NumberWordToDigits look at the word before the number. The
    /// pattern is case-sensitive, so the unit words match only when capitalized.
    /// </summary>
    [GeneratedRegex(@"(?<prev>\b\p{L}+\s+)?\b(?<num>\p{L}+)\s+(?<unit>Uhr|Euro|Cent|Prozent)\b")]
    private static partial Regex NumberBeforeUnit();
    /// <summary>
    /// The lookbehind only catches letters that follow a sentence mark and whitespace, so the very
    /// first letter of the text is handled separately by CapitalizeFirst.
    /// </summary>
    [GeneratedRegex(@"(?<=[.!?]\s+)\p{Ll}")] private static partial Regex SentenceStartLower();
    /// <summary>
    /// Matches a quote marker plus the text up to the next comma or sentence mark;
    /// StandardizeDialect leaves words inside these spans unchanged.
    /// </summary>
    [GeneratedRegex(@"\b(?:wortwörtlich|wörtlich|zitat)\b\s*[,:]?\s*[^,.;!?]+", RegexOptions.IgnoreCase)]
    private static partial Regex QuotedClause();
    [GeneratedRegex(@"\b\p{L}+\b")] private static partial Regex Word();
    /// <summary>
    /// Singleline lets rest run to the end of the text, and the salutation is limited to 60
    /// characters before its optional punctuation.
    /// </summary>
    [GeneratedRegex(@"^(?<sal>(?:Sehr geehrte[rs]?|Guten Tag|Grüß Gott|Hallo)\b[^,.!?\n]{0,60})[,.!]?\s+(?<rest>.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex SalutationLine();
    /// <summary>
    /// The body group is lazy, so the body ends at the first closing phrase from which the rest of
    /// the pattern still reaches the end of the text; a name of up to 60 characters may follow.
    /// </summary>
    [GeneratedRegex(@"^(?<body>.*?)[\s,.]*\b(?<close>Mit freundlichen Grüßen|Freundliche Grüße|Mit besten Grüßen|Beste Grüße|Viele Grüße|Liebe Grüße|Herzliche Grüße|Hochachtungsvoll)\b[\s,.]*(?<name>[^.!?\n]{0,60})\.?$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex ClosingLine();
    /// <summary>
    /// Matches only at the start of the text and only before a lowercase letter; Format rewrites
    /// the match to "Name, ".
    /// </summary>
    [GeneratedRegex(@"^(?<name>Synolin|Claude)\s+(?=\p{Ll})")] private static partial Regex AgentAddress();
    /// <summary>
    /// Example: "wir essen dann gehen" becomes "wir essen, dann gehen", while "und dann" and an
    /// existing comma are left alone.
    /// </summary>
    [GeneratedRegex(@"(?<!\bund)(?<![,;.:])\s+dann\s+")] private static partial Regex ThenWithoutComma();
    /// <summary>
    /// Splits on the whitespace after a sentence mark, so each piece keeps its own mark.
    /// </summary>
    [GeneratedRegex(@"(?<=[.!?])\s+")] private static partial Regex SentenceSplit();
    /// <summary>
    /// Anchored at the start, so it tests whether a whole sentence opens with a transition phrase.
    /// </summary>
    [GeneratedRegex(@"^(?:Das (?:zweite|dritte|vierte|nächste|letzte) (?:Thema|Problem)|Der (?:zweite|dritte|vierte|nächste|letzte) Punkt|Zweitens|Drittens|Außerdem|Zum anderen|Und dann|Abschließend|Zum Schluss)\b", RegexOptions.IgnoreCase)]
    private static partial Regex ParagraphStart();

    public FormatterOutput Format(FormatterInput input)
    {
        // Collapsing newlines and runs of spaces to single spaces keeps the later patterns'
        // whitespace handling predictable.
        var text = Whitespace().Replace(input.Transcript, " ").Trim();
        if (TextTokens.IsEmptyOrFiller(text))
        {
            return new FormatterOutput(string.Empty, DictationContext.Unknown, Confidence.High, new[] { WarningCode.EmptyTranscript });
        }

        var context = ContextClassifier.Classify(text, input.SourceAppHint, input.ModeOverride);
        // Literal mode skips corrections, number conversion and dialect handling; it only
        // capitalizes the first letter and finishes the sentence, but still reports the classified
        // context.
        if (input.ModeOverride == ModeOverride.Literal)
        {
            return new FormatterOutput(FinishSentence(CapitalizeFirst(text)), context, Confidence.High, new[] { WarningCode.None });
        }

        text = ApplySelfCorrections(text);
        // Checked after the corrections, so only a "nein" that no correction pattern used up
        // lowers the confidence.
        var incomplete = HasUnresolvedCorrection(text);
        // Runs after the corrections, so the corrected value is the one that gets converted.
        text = NumberBeforeUnit().Replace(text, NumberWordToDigits);

        string preview;
        switch (context)
        {
            case DictationContext.BusinessEmail: preview = FormatBusiness(text); break;
            // Example: "Claude mach das dann schick es" becomes "Claude, mach das, dann schick es"
            // before list or sentence formatting.
            case DictationContext.PrivateChat: preview = FormatPlainOrList(ThenWithoutComma().Replace(AgentAddress().Replace(text, "${name}, "), ", dann ")); break;
            case DictationContext.LongThought: preview = FormatLongThought(text); break;
            default: preview = FormatPlainOrList(text); break;
        }

        return incomplete
            ? new FormatterOutput(preview, context, Confidence.Medium, new[] { WarningCode.MeaningCheck })
            : new FormatterOutput(preview, context, Confidence.High, new[] { WarningCode.None });
    }

    /// <summary>
    /// Order matters: TryFormatList looks for these one after another, each after the previous
    /// match.
    /// </summary>
    private static readonly string[] ListMarkers =
    {
        "erstens", "zweitens", "drittens", "viertens", "fünftens", "sechstens", "siebtens", "achtens", "neuntens", "zehntens",
    };

    /// <summary>
    /// Keys are lowercase and looked up with a lowercased word; the "das" entry is applied only at
    /// positions flagged by ContextClassifier.DialectDes.
    /// </summary>
    internal static readonly Dictionary<string, string> DialectToStandard = new(StringComparer.Ordinal)
    {
        ["i"] = "ich",
        ["mi"] = "mich",
        ["di"] = "dich",
        ["wollt"] = "wollte",
        ["hab"] = "habe",
        ["hob"] = "habe",
        ["is"] = "ist",
        ["net"] = "nicht",
        ["ned"] = "nicht",
        ["nix"] = "nichts",
        ["des"] = "das",
        ["meld"] = "melde",
        ["schau"] = "schaue",
        ["wart"] = "warte",
        ["hätt"] = "hätte",
        ["könnt"] = "könnte",
        ["möcht"] = "möchte",
        ["wär"] = "wäre",
    };

    /// <summary>
    /// A trailing tag word turns the final sentence into a question in FinishSentence.
    /// </summary>
    private static readonly HashSet<string> QuestionTags = new(StringComparer.Ordinal) { "oder", "gell", "gö", "ge" };

    /// <summary>
    /// A preceding fraction keeps phrases such as "halb drei Uhr" as spoken.
    /// </summary>
    private static readonly HashSet<string> ClockFractions = new(StringComparer.Ordinal) { "halb", "viertel", "dreiviertel" };

    /// <summary>
    /// These forms also serve as articles, so they are never treated as numbers.
    /// </summary>
    private static readonly HashSet<string> AmbiguousOne = new(StringComparer.Ordinal) { "ein", "eine", "einen", "einem", "einer" };

    private enum TokenKind { None, Weekday, Month, Number }

    /// <summary>
    /// Gives a token a kind, so that a correction only applies when the old and the new word share
    /// a kind.
    /// </summary>
    private static TokenKind KindOf(string token)
    {
        var t = token.ToLowerInvariant();
        if (TextTokens.Weekdays.Contains(t)) return TokenKind.Weekday;
        if (TextTokens.Months.Contains(t)) return TokenKind.Month;
        if (AmbiguousOne.Contains(t) || !GermanNumbers.IsNumberLike(t)) return TokenKind.None;
        return TokenKind.Number;
    }

    private static string ApplySelfCorrections(string text)
    {
        // Runs before the simpler pattern so it gets the "nicht X" form first. Example: "am
        // Montag, nein, nicht Montag, Dienstag" becomes "am Dienstag".
        text = CorrectionWithRepeat().Replace(text, m =>
        {
            var replacement = m.Groups["new"].Value.Trim();
            var firstWord = TextTokens.Words(replacement).FirstOrDefault() ?? string.Empty;
            // The preposition is kept only if the replacement starts with a weekday, month or
            // number; the mid text is appended after the replacement.
            return (KindOf(firstWord) != TokenKind.None ? m.Groups["prep"].Value : string.Empty) + replacement + m.Groups["mid"].Value;
        });

        return CorrectionSameKind().Replace(text, m =>
        {
            var oldKind = KindOf(m.Groups["old"].Value);
            // Words of different or unknown kinds stay untouched, e.g. "Montag, nein, drei", so
            // HasUnresolvedCorrection then flags the result.
            if (oldKind == TokenKind.None || oldKind != KindOf(m.Groups["new"].Value))
            {
                return m.Value;
            }

            // A preposition spoken with the new word wins; otherwise the old one is carried over.
            return (m.Groups["prep"].Success ? m.Groups["prep"].Value : m.Groups["oldprep"].Value) + m.Groups["new"].Value;
        });
    }

    /// <summary>
    /// Skip(1) ignores a "nein" as the very first word.
    /// </summary>
    private static bool HasUnresolvedCorrection(string text) =>
        TextTokens.Words(text).Skip(1).Contains("nein");

    /// <summary>
    /// Example: "fünf Euro" becomes "5 Euro"; the prev word is copied back unchanged.
    /// </summary>
    private static string NumberWordToDigits(Match m)
    {
        var prev = m.Groups["prev"].Value.Trim().ToLowerInvariant();
        var number = m.Groups["num"].Value;
        // Any failed check or parse returns the original match text.
        if (ClockFractions.Contains(prev) || AmbiguousOne.Contains(number.ToLowerInvariant()) || !GermanNumbers.TryParseWord(number, out var value))
        {
            return m.Value;
        }

        return m.Groups["prev"].Value + value.ToString(CultureInfo.InvariantCulture) + " " + m.Groups["unit"].Value;
    }

    // Geschäftsbrief: Anrede-Zeile, Absatz, Gruß + Name, jeweils durch Leerzeile getrennt.
    private static string FormatBusiness(string text)
    {
        // Dialect is standardized first; then the salutation is cut from the front and the closing
        // from the end.
        text = StandardizeDialect(text);
        var salutation = "";
        var line = SalutationLine().Match(text);
        if (line.Success)
        {
            salutation = CapitalizeFirst(line.Groups["sal"].Value.Trim()) + ",";
            text = line.Groups["rest"].Value.Trim();
        }

        var closing = "";
        var end = ClosingLine().Match(text);
        if (end.Success)
        {
            var name = end.Groups["name"].Value.Trim();
            closing = CapitalizeFirst(end.Groups["close"].Value) + (name.Length > 0 ? "\n" + name : "");
            text = end.Groups["body"].Value.Trim();
        }

        // The body's first letter is capitalized only when no salutation was found.
        var body = text.Length > 0 ? FinishSentence(CapitalizeSentences(text, capitalizeFirst: salutation.Length == 0)) : "";
        // Empty parts are dropped, so no extra blank lines appear.
        return string.Join("\n\n", new[] { salutation, body, closing }.Where(p => p.Length > 0));
    }

    private static string StandardizeDialect(string text)
    {
        // Spans are collected first, because the replacement callback only sees positions in the
        // original text.
        var quoted = QuotedClause().Matches(text).Select(m => (m.Index, End: m.Index + m.Length)).ToList();
        var dialectDes = ContextClassifier.DialectDes().Matches(text).Select(m => m.Index).ToHashSet();
        return Word().Replace(text, m =>
        {
            // A word is kept if it lies in a quoted span, has no dialect entry, or is "des" at a
            // position not flagged as dialect.
            if (quoted.Any(q => m.Index >= q.Index && m.Index < q.End) ||
                !DialectToStandard.TryGetValue(m.Value.ToLowerInvariant(), out var replacement) ||
                (replacement == "das" && !dialectDes.Contains(m.Index)))
            {
                return m.Value;
            }

            // Keeps an initial capital, e.g. "I" becomes "Ich".
            return char.IsUpper(m.Value[0]) ? CapitalizeFirst(replacement) : replacement;
        });
    }

    private static string FormatLongThought(string text)
    {
        // A detected list wins over paragraph splitting.
        var list = TryFormatList(text);
        if (list.Length > 0)
        {
            return list;
        }

        var sentences = SentenceSplit().Split(FinishSentence(CapitalizeSentences(text, true)));
        var paragraphs = new List<List<string>> { new() };
        // With transition phrases, paragraphs break only at them. Without them, a break comes
        // after every three sentences once there are more than four; seven sentences give 3, 3 and
        // 1.
        var hasMarkers = sentences.Skip(1).Any(s => ParagraphStart().IsMatch(s));
        foreach (var sentence in sentences)
        {
            var current = paragraphs[paragraphs.Count - 1];
            if (current.Count > 0 && (hasMarkers ? ParagraphStart().IsMatch(sentence) : current.Count >= 3 && sentences.Length > 4))
            {
                paragraphs.Add(new List<string>());
            }

            paragraphs[paragraphs.Count - 1].Add(sentence);
        }

        return string.Join("\n\n", paragraphs.Select(p => string.Join(' ', p)));
    }

    private static string FormatPlainOrList(string text) => TryFormatList(text) is { Length: > 0 } list ? list : FinishSentence(CapitalizeSentences(text, capitalizeFirst: true));

    private static string TryFormatList(string text)
    {
        var markerMatches = new List<(int Start, int Length)>();
        var offset = 0;
        foreach (var marker in ListMarkers)
        {
            // Each marker is searched only after the previous match; the loop stops at the first
            // missing one, so "erstens … drittens" yields a single match.
            var match = Regex.Match(text[offset..], @"\b" + marker + @"\b", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                break;
            }

            markerMatches.Add((offset + match.Index, match.Length));
            offset += match.Index + match.Length;
        }

        // One marker alone is not treated as a list.
        if (markerMatches.Count < 2)
        {
            return string.Empty;
        }

        var result = new System.Text.StringBuilder();
        // Text before the first marker becomes a header, with a colon added when it ends in a
        // letter or digit.
        var prefix = text[..markerMatches[0].Start].Trim().TrimEnd(',');
        if (prefix.Length > 0)
        {
            prefix = CapitalizeSentences(prefix, capitalizeFirst: true);
            result.Append(char.IsLetterOrDigit(prefix[prefix.Length - 1]) ? prefix + ":" : prefix).Append('\n');
        }

        for (var index = 0; index < markerMatches.Count; index++)
        {
            var start = markerMatches[index].Start + markerMatches[index].Length;
            var end = index + 1 < markerMatches.Count ? markerMatches[index + 1].Start : text.Length;
            var item = text[start..end].Trim().Trim(',', '.', ';', ':').Trim();
            // Removes the "und" joining items: "erstens Brot und zweitens Milch" gives "1. Brot"
            // and "2. Milch".
            if (item.EndsWith(" und", StringComparison.OrdinalIgnoreCase))
            {
                item = item[..^4].TrimEnd(' ', ',');
            }

            result.Append(CultureInfo.InvariantCulture, $"{index + 1}. {CapitalizeFirst(item)}");
            if (index + 1 < markerMatches.Count)
            {
                result.Append('\n');
            }
        }

        return result.ToString();
    }

    // Capitalize first letter, but leave text starting with a number ("15 Euro") unchanged.
    private static string CapitalizeFirst(string text)
    {
        // The scan stops at the first letter or at a digit, so text such as "15 Euro" stays as it
        // is.
        for (var index = 0; index < text.Length; index++)
        {
            if (char.IsLetter(text[index]))
            {
                return char.IsLower(text[index])
                    ? text[..index] + char.ToUpper(text[index], CultureInfo.GetCultureInfo("de-AT")) + text[(index + 1)..]
                    : text;
            }

            if (char.IsDigit(text[index]))
            {
                break;
            }
        }

        return text;
    }

    private static string CapitalizeSentences(string text, bool capitalizeFirst)
    {
        // The de-AT culture is used for uppercasing.
        text = SentenceStartLower().Replace(text, m => m.Value.ToUpper(CultureInfo.GetCultureInfo("de-AT")));
        return capitalizeFirst ? CapitalizeFirst(text) : text;
    }

    private static string FinishSentence(string text)
    {
        text = text.TrimEnd();
        // Text that is empty or already ends in punctuation is returned as is.
        if (text.Length == 0 || !char.IsLetterOrDigit(text[text.Length - 1]))
        {
            return text;
        }

        var lastSpace = text.LastIndexOf(' ');
        var lastWord = text[(lastSpace + 1)..].ToLowerInvariant();
        // lastSpace > 0 ensures text comes before the tag: "das passt oder" becomes "das passt,
        // oder?".
        if (lastSpace > 0 && QuestionTags.Contains(lastWord))
        {
            var head = text[..lastSpace].TrimEnd();
            return (head.EndsWith(',') ? head : head + ",") + " " + text[(lastSpace + 1)..] + "?";
        }

        return text + ".";
    }
}
