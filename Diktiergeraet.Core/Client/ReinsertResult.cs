namespace Diktiergeraet.Core.Client;

/// <summary>Outcome of trying to place a remembered result back into the focused target.</summary>
public enum ReinsertResult
{
    /// <summary>Text was placed back into the target.</summary>
    Inserted,

    /// <summary>Nothing recent is remembered to insert.</summary>
    Nothing,

    /// <summary>A dictation is in progress; nothing was touched.</summary>
    Busy,

    /// <summary>No writable target is focused.</summary>
    Blocked,

    /// <summary>The insert could not be carried out.</summary>
    Failed,
}
