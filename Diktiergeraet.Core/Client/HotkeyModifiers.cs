namespace Diktiergeraet.Core.Client;

/// <summary>
/// Modifier keys for the rebindable hotkey. Flags so a binding can combine several.
/// </summary>
[Flags]
public enum HotkeyModifiers
{
    None = 0,
    /// <summary>
    /// Each member is a separate bit, so combinations such as Control | Shift stay distinguishable.
    /// </summary>
    Control = 1 << 1,
    Alt = 1 << 0,
    Shift = 1 << 2,
    Win = 1 << 3,
}
