namespace Diktiergeraet.Core.Client;

/// <summary>
/// Persists the session between client runs.
/// </summary>
public interface ISessionStore
{
    /// <summary>The persisted session.</summary>
    StoredSession Load();

    /// <summary>Replaces whatever is stored.</summary>
    void Save(StoredSession session);

    /// <summary>Deletes the stored session.</summary>
    void Clear();
}
