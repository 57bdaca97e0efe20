using Diktiergeraet.Core.Session;

namespace Diktiergeraet.Core.Client;

/// <summary>
/// Captures what currently has keyboard focus and lets a captured target be focused again.
/// </summary>
public interface ITargetProbe
{
    /// <summary>Captures the focused target, optionally comparing it against an earlier capture.</summary>
    Task<TargetSnapshot?> CaptureAsync(TargetSnapshot? reference = null);

    /// <summary>Whether the window a target was taken from still exists.</summary>
    bool WindowExists(TargetSnapshot target);

    /// <summary>Focuses a target taken earlier. False when that is not possible.</summary>
    Task<bool> TryRefocusAsync(TargetSnapshot target);

    /// <summary>A product name for a source window, or a fixed marker when unknown.</summary>
    string SourceAppHint(TargetSnapshot? target);
}
