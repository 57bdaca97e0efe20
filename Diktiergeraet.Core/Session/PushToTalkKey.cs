namespace Diktiergeraet.Core.Session;

/// <summary>
/// Keys the tray client reports. Anything not listed maps to <see cref="Other"/>.
/// </summary>
public enum PushToTalkKey
{
    /// <summary>Left Control.</summary>
    LeftControl,

    /// <summary>Right Control.</summary>
    RightControl,

    /// <summary>Left Windows key.</summary>
    LeftWindows,

    /// <summary>Right Windows key.</summary>
    RightWindows,

    /// <summary>Space.</summary>
    Space,

    /// <summary>Shift.</summary>
    Shift,

    /// <summary>Any other key.</summary>
    Other,
}
