/*
 * Turns German number words and German-notation digit strings into canonical numeric values.
 * TryParseWord splits a word at "tausend" and passes each part to TryParseBelowThousand, which
 * splits again at "hundert" and resolves the rest from the Units and Tens tables or a
 * unit-und-tens compound. TryParseOrdinal strips an inflection ending and feeds the stem back into
 * TryParseWord. ExtractValues gathers digit tokens through NormalizeDigits and word tokens through
 * TryParseWord into one set of invariant strings, so "24" and "vierundzwanzig" give the same
 * entry.
 */
using System.Text.RegularExpressions;

namespace Diktiergeraet.Core.Formatting;

// Value-based German number extraction: "vierundzwanzig" yields the value 24.
// Digits in German notation ("18,30", "2.500") are also recognized.
public static partial class GermanNumbers
{
    /// <summary>
    /// Keys are lowercase and compared ordinally, so lookups rely on callers lowercasing first; the
    /// inflected "ein" forms let heads such as "einhundert" and "eintausend" resolve to 1.
    /// </summary>
    private static readonly Dictionary<string, int> Units = new(StringComparer.Ordinal)
    {
        ["null"] = 0, ["ein"] = 1, ["eins"] = 1, ["eine"] = 1, ["einen"] = 1,
        ["einem"] = 1, ["einer"] = 1, ["zwei"] = 2, ["zwo"] = 2, ["drei"] = 3, ["vier"] = 4,
        ["fünf"] = 5, ["sechs"] = 6, ["sieben"] = 7, ["acht"] = 8, ["neun"] = 9,
        ["zehn"] = 10, ["elf"] = 11, ["zwölf"] = 12, ["dreizehn"] = 13, ["vierzehn"] = 14,
        ["fünfzehn"] = 15, ["sechzehn"] = 16, ["siebzehn"] = 17, ["achtzehn"] = 18,
        ["neunzehn"] = 19,
    };

    private static readonly Dictionary<string, int> Tens = new(StringComparer.Ordinal)
    {
        ["zwanzig"] = 20, ["dreißig"] = 30, ["dreissig"] = 30, ["vierzig"] = 40,
        ["fünfzig"] = 50, ["sechzig"] = 60, ["siebzig"] = 70, ["achtzig"] = 80,
        ["neunzig"] = 90,
    };

    // "ein..."/"eine..." are also articles, so extraction excludes them
    // unless the caller opts in.
    private static readonly HashSet<string> AmbiguousOne = new(StringComparer.Ordinal)
    {
        "ein", "eine", "einen", "einem", "einer", "eins",
    };

    /// <summary>
    /// Stems whose ordinal is not the cardinal plus "t": "acht" already ends in "t", and "siebt"
    /// drops the "en" of "sieben". They are checked before the regular rules.
    /// </summary>
    private static readonly Dictionary<string, int> IrregularOrdinals = new(StringComparer.Ordinal)
    {
        ["erst"] = 1, ["dritt"] = 3, ["siebt"] = 7, ["acht"] = 8,
    };

    private static readonly string[] OrdinalEndings = ["en", "er", "em", "es", "e"];

    /// <summary>
    /// The first alternative takes dot-grouped numbers only when every group has three digits and
    /// no letter or digit touches either side; otherwise the second takes plain digits with an
    /// optional comma fraction, so "12.30" yields the two tokens "12" and "30".
    /// </summary>
    [GeneratedRegex(@"(?<![\p{L}\p{N}])\d{1,3}(?:\.\d{3})+(?:,\d+)?(?![\p{L}\p{N}])|\d+(?:,\d+)?")]
    private static partial Regex DigitToken();

    /// <summary>
    /// Letters only, so a spaced "zwei und zwanzig" yields the separate values 2 and 20.
    /// </summary>
    [GeneratedRegex(@"[\p{L}]+")]
    private static partial Regex WordToken();

    /// <summary>
    /// Example: "zweitausenddreihundertvierundfünfzig" splits into head "zwei" (multiplier 2000)
    /// and rest "dreihundertvierundfünfzig", read as 354, giving 2354. A bare "tausend" has an
    /// empty head and gives 1000; only the first "tausend" is split off, so a second one makes the
    /// parse fail.
    /// </summary>
    public static bool TryParseWord(string word, out long value)
    {
        value = 0;
        var w = word.ToLowerInvariant();
        if (w.Length == 0)
        {
            return false;
        }

        long multiplier = 0;
        var tausendIndex = w.IndexOf("tausend", StringComparison.Ordinal);
        if (tausendIndex >= 0)
        {
            var head = w[..tausendIndex];
            long multiplierValue = 1;
            if (head.Length > 0 && !TryParseBelowThousand(head, out multiplierValue))
            {
                return false;
            }

            multiplier = multiplierValue * 1000;
            w = w[(tausendIndex + "tausend".Length)..];
            // As after "hundert", a linking "und" is dropped, so "tausendundeins" reads as 1001.
            if (w.StartsWith("und", StringComparison.Ordinal) && w.Length > 3)
            {
                w = w[3..];
            }

            if (w.Length == 0)
            {
                value = multiplier;
                return true;
            }
        }

        if (!TryParseBelowThousand(w, out var below))
        {
            return false;
        }

        value = multiplier + below;
        return true;
    }

    /// <summary>
    /// The hundreds head must be a Units word from 1 to 19, so "zwölfhundert" gives 1200 while
    /// "nullhundert" is rejected; the largest result is 1999.
    /// </summary>
    private static bool TryParseBelowThousand(string w, out long value)
    {
        value = 0;
        long prefix = 0;
        var hundertIndex = w.IndexOf("hundert", StringComparison.Ordinal);
        if (hundertIndex >= 0)
        {
            var head = w[..hundertIndex];
            int hundreds = 1;
            if (head.Length > 0 && !Units.TryGetValue(head, out hundreds))
            {
                return false;
            }

            if (hundreds is < 1 or > 19)
            {
                return false;
            }

            prefix = hundreds * 100;
            w = w[(hundertIndex + "hundert".Length)..];
            if (w.StartsWith("und", StringComparison.Ordinal) && w.Length > 3)
            {
                w = w[3..];
            }

            if (w.Length == 0)
            {
                value = prefix;
                return true;
            }
        }

        if (Units.TryGetValue(w, out var unit) || Tens.TryGetValue(w, out unit))
        {
            value = prefix + unit;
            return true;
        }

        // Compound "zweiundzwanzig", possibly within hundreds: "dreihunderteinundzwanzig".
        var undIndex = w.IndexOf("und", StringComparison.Ordinal);
        // Only units 1 to 9 may precede "und" and the right side must be a tens word:
        // "einundzwanzig" gives 1 + 20 = 21, whereas "zehnundzwanzig" fails; undIndex > 0 rejects
        // a word starting with "und".
        if (undIndex > 0
            && Units.TryGetValue(w[..undIndex], out var left)
            && left is >= 1 and <= 9
            && Tens.TryGetValue(w[(undIndex + 3)..], out var right))
        {
            value = prefix + right + left;
            return true;
        }

        return false;
    }

    // Ordinal words such as "dritte" or "zwanzigsten"; false means not an ordinal.
    public static bool TryParseOrdinal(string word, out long value)
    {
        value = 0;
        var w = word.ToLowerInvariant();
        var ending = OrdinalEndings.FirstOrDefault(e => w.EndsWith(e, StringComparison.Ordinal));
        if (ending is null)
        {
            return false;
        }

        // Example: "zwanzigsten" loses "en", leaving "zwanzigst", which the "-st" rule reads as
        // 20; "vierte" leaves "viert", which the "-t" rule reads as 4.
        var stem = w[..^ending.Length];
        if (IrregularOrdinals.TryGetValue(stem, out var irregular))
        {
            value = irregular;
            return true;
        }

        // "...zwanzigst"/"...hundertfünfundsiebzigst" keep "-st" attached.
        if (stem.EndsWith("st", StringComparison.Ordinal)
            && TryParseWord(stem[..^2], out var tensOrMore)
            && tensOrMore >= 20)
        {
            value = tensOrMore;
            return true;
        }

        // This rule accepts only 2 to 19, so 20 and up need "-st" and 1 comes only from the
        // irregular "erst".
        if (stem.EndsWith('t')
            && TryParseWord(stem[..^1], out var small)
            && small is >= 2 and < 20)
        {
            value = small;
            return true;
        }

        return false;
    }

    // "18,30" -> "18,30"; "2.500" -> "2500"; leading zeros dropped ("06" -> "6").
    public static string NormalizeDigits(string token)
    {
        // German thousands separator is a dot ("2.500"); normalize away.
        var noGrouping = token.Replace(".", "", StringComparison.Ordinal);
        // Only the part after the first comma counts as fraction and is kept verbatim, so "1,50"
        // stays "1,50" and "0,5" keeps a single "0" after trimming.
        var commaIndex = noGrouping.IndexOf(',');
        var intPart = commaIndex >= 0 ? noGrouping[..commaIndex] : noGrouping;
        var fracPart = commaIndex >= 0 ? noGrouping[commaIndex..] : "";
        intPart = intPart.TrimStart('0');
        return (intPart.Length == 0 ? "0" : intPart) + fracPart;
    }

    // All numeric values in `text`: digit tokens (canonicalized) plus German
    // number words and compounds. `includeAmbiguousOne` adds the article-like
    // forms of "ein".
    public static HashSet<string> ExtractValues(
        string text,
        bool includeWords = true,
        bool includeAmbiguousOne = false)
    {
        var values = new HashSet<string>(StringComparer.Ordinal);
        foreach (Match m in DigitToken().Matches(text))
        {
            values.Add(NormalizeDigits(m.Value));
        }

        if (!includeWords)
        {
            return values;
        }

        // Word values are whole numbers only; ordinals such as "dritte" fail TryParseWord and add
        // nothing, while compounds like "einundzwanzig" are not in AmbiguousOne and are always
        // parsed.
        foreach (Match m in WordToken().Matches(text))
        {
            var word = m.Value.ToLowerInvariant();
            if (!includeAmbiguousOne && AmbiguousOne.Contains(word))
            {
                continue;
            }

            if (TryParseWord(word, out var parsed))
            {
                values.Add(parsed.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        return values;
    }

    // Token that carries a numeric value (digit, or a number word/compound).
    public static bool IsNumberLike(string token) =>
        token.Length > 0 && (char.IsDigit(token[0]) || TryParseWord(token, out _));
}
