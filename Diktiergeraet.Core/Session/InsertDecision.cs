namespace Diktiergeraet.Core.Session;

/// <summary>
/// How a transcribed text is to be delivered.
/// </summary>
public enum InsertDecision
{
    /// <summary>Insert straight into the focused target.</summary>
    Insert,

    /// <summary>Bring the captured target forward, then insert.</summary>
    RefocusThenInsert,

    /// <summary>Keep the text for Preview.</summary>
    Preview,
}
