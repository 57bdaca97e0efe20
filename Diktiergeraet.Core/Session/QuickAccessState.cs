namespace Diktiergeraet.Core.Session;

/// <summary>
/// User-facing Quick Access state.
/// </summary>
public enum QuickAccessState
{
    /// <summary>Quick Access is off.</summary>
    Aus,

    /// <summary>No usable text field.</summary>
    KeinTextfeld,

    /// <summary>Ready.</summary>
    Bereit,

    /// <summary>Recording.</summary>
    Aufnahme,

    /// <summary>Recording latched.</summary>
    Eingerastet,

    /// <summary>Processing.</summary>
    Verarbeitung,

    /// <summary>Error.</summary>
    Fehler,
}
