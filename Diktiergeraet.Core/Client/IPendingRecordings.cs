namespace Diktiergeraet.Core.Client;

/// <summary>
/// Remembers dictations that are waiting to be sent.
/// </summary>
public interface IPendingRecordings
{
    /// <summary>
    /// Stores the take and reports whether it was kept.
    /// </summary>
    PendingHoldResult Hold(PendingCapture capture);

    /// <summary>Releases the held take with the given client session id.</summary>
    void Release(string clientSessionId);

    /// <summary>Drops the held take with the given client session id.</summary>
    void Remove(string clientSessionId);
}
