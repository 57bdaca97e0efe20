using Diktiergeraet.Contracts;

namespace Diktiergeraet.Core.Formatting;

/// <summary>
/// Der Mundart-Wächter (SPEC-004 §18.2-§18.4).
/// Die <i>Zählzwillinge</i>: was die Eingabe trug und die Ausgabe nicht,
/// verrät <c>DIALECT_LOST</c>; was die Ausgabe trägt und die Eingabe nicht,
/// verrät <c>DIALECT_ADDED</c>. Reine Funktion über Zählern.
/// </summary>
public static class DialectGuard
{
    /// <summary>Der Code, wenn eine Mundartmarke aus gesprochenem Text verschwunden ist (SPEC-004 §18.3).</summary>
    public const string DialectLost = "DIALECT_LOST";

    /// <summary>Der Code, wenn die Ausgabe Mundartmarken trägt, die die Eingabe nicht hatte.</summary>
    public const string DialectAdded = "DIALECT_ADDED";

    /// <summary>Die Füllwörter als Mundartmarke (SPEC-004 §18.2).</summary>
    private static readonly string[] Particles = ["geh", "gell", "gö", "eh", "oida", "leiwand", "servus", "bisserl"];

    /// <summary>
    /// Die Mundartformen, deren Hinzukommen die Probe prüft: sie melden nur, wenn die Ausgabe
    /// mehr von der Form und zugleich weniger von ihrem <see cref="RuleBasedFormatter.DialectToStandard"/>-Wort trägt.
    /// </summary>
    private static readonly string[] UnambiguousForms = ["i", "mi", "di", "hob", "is", "net", "ned", "nix"];

    /// <summary>Die Wörterzählung eines Textes (groß-/kleingeschrieben unterschieden).</summary>
    private sealed record WordCounts(Dictionary<string, int> Values)
    {
        /// <summary>Die Anzahl eines Wortes — null, wo es fehlt.</summary>
        public int Of(string word) => Values.GetValueOrDefault(word);
    }

    /// <summary>
    /// Ob gesprochene Mundart geschützt wird: nicht im Geschäftsbrief und nicht im Terminal,
    /// wohl aber bei der Freitext-Übersteuerung und in den übrigen Kontexten.
    /// </summary>
    public static bool Protects(FormatterInput input)
    {
        // Explicit overrides decide without classification; otherwise the classified context
        // decides, and Chat as override also protects.
        return input.ModeOverride switch
        {
            ModeOverride.Business or ModeOverride.Technical => false,
            ModeOverride.Private => true,
            _ => ContextClassifier.Classify(input.Transcript, input.SourceAppHint, input.ModeOverride)
                is not (DictationContext.BusinessEmail or DictationContext.TechTask),
        };
    }

    /// <summary>Beide Zählproben, eine Warnung pro Code.</summary>
    public static IReadOnlyList<string> Check(string transcript, string formatted, bool protectSpoken)
    {
        var source = Counts(transcript);
        var output = Counts(formatted);
        var warnings = new List<string>();
        if (protectSpoken)
        {
            // A loss requires both fewer dialect forms and more of their standard word, so merely
            // dropping a word is not a replacement.
            var changed = RuleBasedFormatter.DialectToStandard.Any(
                pair => source.Of(pair.Key) > output.Of(pair.Key) && output.Of(pair.Value) > source.Of(pair.Value));
            // Each particle counts only its net losses; gains in one particle never offset losses
            // in another.
            var particles = Particles.Sum(p => Math.Max(0, source.Of(p) - output.Of(p)));
            // Dropped particles are tolerated up to the number of correction markers in the
            // transcript.
            if (changed || particles > SafetyValidator.CorrectionMarkerCount(TextTokens.Words(transcript)))
            {
                warnings.Add(DialectLost);
            }
        }

        // Additions are checked even when spoken dialect is not protected.
        if (Particles.Any(p => output.Of(p) > source.Of(p))
            || UnambiguousForms.Any(form => output.Of(form) > source.Of(form) && output.Of(RuleBasedFormatter.DialectToStandard[form]) < source.Of(RuleBasedFormatter.DialectToStandard[form])))
        {
            warnings.Add(DialectAdded);
        }

        return warnings;
    }

    /// <summary>
    /// Counting is case-sensitive, so "I" and "i" are tallied separately.
    /// </summary>
    private static WordCounts Counts(string text) => new(
        TextTokens.Words(text).GroupBy(w => w, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal));
}
