namespace Diktiergeraet.Service.Accounts;

/// <summary>Ergebnis der Sitzungsprüfung: Zustand, Konto und Gerät.</summary>
internal readonly record struct SessionAuth(SessionState State, string AccountId, string DeviceId)
{
    /// <summary>
    /// Empty account and device IDs; only State carries meaning.
    /// </summary>
    public static SessionAuth Denied { get; } = new(SessionState.Unauthorized, "", "");
}
