namespace Diktiergeraet.Core.Client;

/// <summary>How dictation is triggered while the tray client is running.</summary>
public enum ActivationMode
{
    /// <summary>Hold Ctrl+Win.</summary>
    HoldCtrlWin,

    /// <summary>A rebindable global hotkey.</summary>
    Hotkey,
}
