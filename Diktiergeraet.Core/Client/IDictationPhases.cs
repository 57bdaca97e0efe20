namespace Diktiergeraet.Core.Client;

/// <summary>
/// Reads the coarse phase of a dictation that is still waiting for its transcript.
/// </summary>
public interface IDictationPhases
{
    /// <summary>The current phase of the dictation with the given client session id; null when none is running.</summary>
    Task<string?> GetPhaseAsync(string clientSessionId, CancellationToken cancellationToken);
}
