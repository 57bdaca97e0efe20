using Diktiergeraet.Contracts;

namespace Diktiergeraet.Core.Formatting;

/// <summary>Die Eingabe der Formatierung (SPEC-004 §27.1.1).</summary>
/// <param name="Transcript">Der Eingabetext.</param>
/// <param name="SourceAppHint">Der gemeldete Quellprozess (nur ein Hinweis).</param>
/// <param name="ModeOverride">Die Übersteuerung des Modus (bei <see cref="ModeOverride.Auto"/> wird der Kontext erkannt).</param>
/// <param name="Locale">Das BCP-47-Kennzeichen der Sprache.</param>
public sealed record FormatterInput(
    string Transcript,
    string SourceAppHint,
    ModeOverride ModeOverride,
    string Locale);
