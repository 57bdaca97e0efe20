namespace Diktiergeraet.Core.Session;

/// <summary>Maps a Windows virtual-key code to the key kinds this contract uses.</summary>
public static class PushToTalkKeys
{
    public static PushToTalkKey FromVirtualKey(int virtualKey)
    {
        // Both generic and side-specific codes of Control and Shift are accepted, because a key
        // may be reported either way; every Shift code maps to one kind.
        return virtualKey switch
        {
            ControlLeft or ControlGeneric => PushToTalkKey.LeftControl,
            ControlRight => PushToTalkKey.RightControl,
            WindowsLeft => PushToTalkKey.LeftWindows,
            WindowsRight => PushToTalkKey.RightWindows,
            SpaceKey => PushToTalkKey.Space,
            ShiftGeneric or ShiftLeft or ShiftRight => PushToTalkKey.Shift,
            _ => PushToTalkKey.Other
        };
    }

    /// <summary>
    /// 162 is the left-side Control code and 17 the generic one; both map to
    /// LeftControl, so the generic code cannot yield RightControl.
    /// </summary>
    private const int ControlLeft = 162;
    private const int ControlGeneric = 17;
    private const int ControlRight = 163;
    private const int WindowsLeft = 91;
    private const int WindowsRight = 92;
    private const int SpaceKey = 32;
    private const int ShiftGeneric = 16;
    private const int ShiftLeft = 160;
    private const int ShiftRight = 161;
}
