namespace Diktiergeraet.Core.Client;

/// <summary>The two dictation bar sizes.</summary>
public enum BarSize
{
    /// <summary>
    /// Compact is the smaller bar size.
    /// </summary>
    Compact,
    Normal,
}
