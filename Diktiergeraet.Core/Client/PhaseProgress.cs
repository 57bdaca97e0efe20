namespace Diktiergeraet.Core.Client;

/// <summary>Die Phasenanzeige eines Diktats: was der Benutzer während der Verarbeitung sieht.
///
/// Meldet der Dienst seine Schritte, folgen «Übertrage …», «Erkenne Sprache …» und «Formatiere Text …»
/// aufeinander, und die Anzeige rückt nur vorwärts. Meldet er sie nicht, bleibt der allgemeine Text
/// «Wird verarbeitet …» bis zum Ende (§6.26).
/// </summary>
public sealed class PhaseProgress
{
    private readonly Lock _gate = new();
    /// <summary>
    /// 0 transfer, 1 recognising speech, 2 formatting; the value only ever rises.
    /// </summary>
    private int _rank;
    private bool _generic;

    /// <param name="serviceReportsPhases">Ob der Dienst seine Schritte meldet. Meldet er sie, beginnt der Text mit
    /// «Übertrage …». Meldet er sie nicht, bleibt der allgemeine Text «Wird verarbeitet …» bis zum Ende.</param>
    public PhaseProgress(bool serviceReportsPhases)
    {
        // Kein Schritt ist gewiss, solange der Dienst die Schritte noch nicht übermittelt. Ob er es tut,
        // wird mit der Antwort offenbar; der Weg, der bis dahin verstrichen ist, gehört zur Übertragung.
        _generic = !serviceReportsPhases;
    }

    /// <summary>Der erste angezeigte Text: mit einer Fortschrittsmitteilung beginnt die Übertragung, ohne sie
    /// läuft die Verarbeitung bereits (§6.26).</summary>
    public static string InitialText(bool serviceReportsPhases) =>
        serviceReportsPhases ? "Übertrage …" : "Wird verarbeitet …";

    /// <summary>Der Text, der jetzt gilt — auch für eine Anzeige, die erst später hinzukommt und den aktuellen
    /// Stand übernimmt.</summary>
    public string Text
    {
        get
        {
            using var _ = _gate.EnterScope();
            if (_generic) return "Wird verarbeitet …";
            return _rank switch
            {
                1 => "Erkenne Sprache …",
                2 => "Formatiere Text …",
                _ => "Übertrage …",
            };
        }
    }

    /// <summary>Eine Meldung des Dienstes übernehmen: true, wenn sich der Text dadurch ändert. Die Anzeige rückt
    /// nur vorwärts.</summary>
    public bool Report(string? phase)
    {
        // Unknown or null phases rank 0 and never change the display.
        var rank = phase switch { "TRANSCRIBING" => 1, "FORMATTING" => 2, _ => 0 };
        using var _ = _gate.EnterScope();
        // Once the generic text is shown, reports no longer change it, so the display cannot
        // switch between the two styles.
        if (_generic || rank <= _rank) return false;
        _rank = rank;
        return true;
    }

    /// <summary>Der Dienst meldet keine Schritte: solange noch kein Schritt gemeldet wurde, gilt fortan der
    /// allgemeine Text. Nach einer gemeldeten Phase fällt die Anzeige nicht zurück.
    /// Rückgabe: die Anzeige muss auffrischen.</summary>
    public bool RouteMissing()
    {
        using var _ = _gate.EnterScope();
        // Already showing a phase: a later notice that the service reports no steps leaves that
        // phase in place.
        if (_generic || _rank > 0) return false;
        _generic = true;
        return true;
    }
}
