namespace Diktiergeraet.Core.Client;

/// <summary>
/// The rebindable toggle hotkey, written as "Ctrl+Shift+Space": modifiers in a fixed order, then
/// one key. Valid is Ctrl, Alt or Win with a letter, digit, Space or navigation key, or any F-key.
/// </summary>
public sealed record Hotkey(HotkeyModifiers Modifiers, int VirtualKey, string KeyName)
{
    private static readonly (HotkeyModifiers Flag, string Name)[] ModifierNames =
        [(HotkeyModifiers.Control, "Ctrl"), (HotkeyModifiers.Alt, "Alt"), (HotkeyModifiers.Shift, "Shift"), (HotkeyModifiers.Win, "Win")];

    private static readonly Dictionary<int, string> NamedKeys = new()
    {
        [0x20] = "Space", [0x21] = "PageUp", [0x22] = "PageDown", [0x23] = "End", [0x24] = "Home", [0x2D] = "Insert",
    };

    public bool UsesAlt => Modifiers.HasFlag(HotkeyModifiers.Alt);

    /// <summary>The name of a Windows virtual-key code, or null for a key a hotkey cannot use.</summary>
    public static string? NameOf(int virtualKey) => virtualKey switch
    {
        >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => ((char)virtualKey).ToString(),
        >= 0x70 and <= 0x87 => $"F{virtualKey - 0x6F}",
        _ => NamedKeys.GetValueOrDefault(virtualKey),
    };

    public static bool TryParse(string? text, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out Hotkey? hotkey)
    {
        hotkey = null;
        var parts = (text ?? "").Split('+', StringSplitOptions.TrimEntries);
        var modifiers = HotkeyModifiers.None;
        foreach (var part in parts[..^1])
        {
            var flag = Array.Find(ModifierNames, m => m.Name.Equals(part, StringComparison.OrdinalIgnoreCase)).Flag;
            if (flag == HotkeyModifiers.None || modifiers.HasFlag(flag)) return false;
            modifiers |= flag;
        }
        var key = Enumerable.Range(0x20, 0x68).FirstOrDefault(vk => NameOf(vk) is { } name
            && name.Equals(parts[^1], StringComparison.OrdinalIgnoreCase));
        if (key == 0) return false;
        var functionKey = key is >= 0x70 and <= 0x87;
        if (!functionKey && (modifiers & (HotkeyModifiers.Control | HotkeyModifiers.Alt | HotkeyModifiers.Win)) == 0) return false;
        hotkey = new Hotkey(modifiers, key, NameOf(key)!);
        return true;
    }

    public override string ToString() =>
        string.Join('+', ModifierNames.Where(m => Modifiers.HasFlag(m.Flag)).Select(m => m.Name).Append(KeyName));
}
