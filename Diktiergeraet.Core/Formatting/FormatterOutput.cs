/*
 * Positional record carrying the formatted text together with its dictation context, a confidence
 * value and the warning codes raised.
 */
using Diktiergeraet.Contracts;

namespace Diktiergeraet.Core.Formatting;

public sealed record FormatterOutput(
    string FormattedText,
    DictationContext Context,
    Confidence Confidence,
    IReadOnlyList<WarningCode> WarningCodes);
