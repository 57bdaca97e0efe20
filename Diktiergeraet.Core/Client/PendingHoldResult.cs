namespace Diktiergeraet.Core.Client;

/// <summary>Outcome of holding a pending recording.</summary>
public enum PendingHoldResult
{
    /// <summary>
    /// Stored is the only outcome where the take was kept.
    /// </summary>
    Stored,
    Full,
    Failed,
}
